/*
 * Exercises the shared catch logic with fixed random numbers. Roll feeds a list of draws through a
 * Draws fixture into CatchRoller.Roll on the Farbane table, so each case settles the outcome it
 * checks. The cases cover the conditions a fish needs (time, water, rod tier), bait attraction,
 * rarity shifts from grade, junk on weak hooks and legendary attempts. They also cover bite delay,
 * quality sums and grade thresholds, hook accuracy over the window and XP per catch.
 */
using System.Linq;
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Shared.Tests
{
    public class CatchTests
    {
        /// <summary>
        /// One default balance is shared by every case, so the numbers below follow from its
        /// defaults.
        /// </summary>
        private static readonly FishingBalance Balance = new FishingBalance();

        /// <summary>
        /// The draws are passed in order, so each roll's random choices are fixed by the test.
        /// </summary>
        private static CatchResult Roll(CatchContext context, int quality, params double[] draws) =>
            CatchRoller.Roll(Fixtures.Farbane(), quality, Balance, new Draws(draws), context);

        private static string IdOf(CatchResult result) => result.Entry?.Id;

        [Fact]
        public void ARollHonoursTimeWaterRodBaitAndRarityChances()
        {
            var dayShallowBaseRod = new CatchContext { RodTier = 1, Water = WaterType.Shallow };
            // Only the perch bites by day in shallow water with the base rod, whatever the rarity roll.
            Assert.Equal("perch", IdOf(Roll(dayShallowBaseRod, 60, 0.1, 0.99, 0.99)));

            var nightDeepIronRod = new CatchContext { IsNight = true, RodTier = 2, Water = WaterType.Deep };
            // Quality 60 grades Good, which lies in the 50 to 74 band shown by the GradeOf check
            // below.
            var eel = Roll(nightDeepIronRod, 60, 0.1, 0.99, 0);
            Assert.Equal(("eel", CatchOutcome.Fish, 2, CatchGrade.Good), (IdOf(eel), eel.Outcome, eel.Count, eel.Grade));
            // Only the second draw changes, from 0.99 to 0.75, and the pick moves from eel to
            // pike.
            Assert.Equal("pike", IdOf(Roll(nightDeepIronRod, 60, 0.1, 0.75, 0)));

            // At night perch and owl weigh the same; a bait that attracts the owl tips the line.
            var night = new CatchContext { IsNight = true, RodTier = 1 };
            // With perch and owl weighing the same, a third draw of 0.4 lands on the perch.
            Assert.Equal("perch", IdOf(Roll(night, 60, 0.1, 0, 0.4)));
            night.Bait = new BaitDefinition { Attracts = { "owl" }, AttractMultiplier = 3f };
            // Tripling the owl's weight through the bait moves the same 0.4 draw onto the owl.
            Assert.Equal("owl", IdOf(Roll(night, 60, 0.1, 0, 0.4)));
        }

        [Fact]
        public void TheGradeSchoolAndBaitMoveChanceOutOfCommon()
        {
            var deep = new CatchContext { RodTier = 1, Water = WaterType.Deep };
            Assert.Equal("perch", IdOf(Roll(deep, 10, 0.1, 0.7, 0)));
            // Same draws, only quality differs: the higher grade lifts the pick from perch to
            // pike.
            Assert.Equal("pike", IdOf(Roll(deep, 95, 0.1, 0.7, 0)));
            deep.RarityShift = 0.05f;
            deep.Bait = new BaitDefinition { RarityShift = 0.05f };
            // The context's shift and the bait's shift of 0.05 each let quality 10 reach the pike
            // that quality 95 got.
            Assert.Equal("pike", IdOf(Roll(deep, 10, 0.1, 0.7, 0)));
        }

        [Fact]
        public void AWeakHookBringsJunkMoreOften()
        {
            var context = new CatchContext { RodTier = 1 };
            // A first draw of 0.65 at quality 20, graded Weak, brings the boot as junk.
            var weak = Roll(context, 20, 0.65, 0, 0);
            Assert.Equal(("boot", CatchOutcome.Junk, CatchGrade.Weak), (IdOf(weak), weak.Outcome, weak.Grade));
            // The same draw at quality 60 brings a fish, so the junk chance depends on the grade.
            Assert.Equal(CatchOutcome.Fish, Roll(context, 60, 0.65, 0, 0).Outcome);
        }

        [Fact]
        public void ALegendaryBitesWithItsChanceWhenEveryConditionIsMet()
        {
            var spot = new CatchContext { RodTier = 1, IsLegendarySpot = true, Bait = new BaitDefinition { Item = "item_eel" } };
            // A legendary spot baited with the eel item tries the koi, and a first draw of 0.4
            // lands it.
            var bit = Roll(spot, 60, 0.4);
            Assert.Equal(("koi", "koi", CatchOutcome.Fish), (IdOf(bit), bit.LegendaryAttempt?.Id, bit.Outcome));

            // At 0.6 the koi is missed, yet LegendaryAttempt still names it, and the remaining
            // draws roll an ordinary perch.
            var missed = Roll(spot, 60, 0.6, 0.1, 0, 0);
            Assert.Equal(("perch", "koi"), (IdOf(missed), missed.LegendaryAttempt?.Id));

            spot.Bait = new BaitDefinition { Item = "Item_Worm" };
            // With a bait item that doesn't match, no legendary attempt is made at all.
            Assert.Null(Roll(spot, 60, 0.4, 0.1, 0, 0).LegendaryAttempt);
        }

        [Fact]
        public void TheBiteDelayLiesBetweenTheBoundsScaledByTheBait()
        {
            // A draw of 0.5 with no bait gives 8 s.
            Assert.Equal(8.0, CatchRoller.RollBiteDelay(Balance, new Draws(0.5), null, isNight: false), 5);
            var bait = new BaitDefinition { BiteTimeMultiplier = 0.8f, NightBiteTimeMultiplier = 0.5f };
            // The same draw with the bait at night is scaled by 0.8 × 0.5: 8 × 0.4 = 3.2 s.
            Assert.Equal(3.2, CatchRoller.RollBiteDelay(Balance, new Draws(0.5), bait, isNight: true), 5);
        }

        [Fact]
        public void QualityAddsItsPartsAndGradesByThreshold()
        {
            var inputs = new QualityInputs { HookAccuracy = 0.5f, RodPoints = 10, BaitPoints = 5, AnglerLevelPoints = 3, CodexPoints = 5, StreakCatches = 3 };
            // Accuracy 0.5 is worth 30 points and three streak catches 6, added to rod 10, bait 5,
            // level 3 and codex 5.
            Assert.Equal(30 + 10 + 5 + 3 + 5 + 6, QualityCalculator.Compute(inputs, Balance));
            inputs.StreakCatches = 50;
            inputs.HookAccuracy = 2f;
            // Out-of-range inputs are not added in full: accuracy 2 and 50 streak catches give 93.
            Assert.Equal(93, QualityCalculator.Compute(inputs, Balance));

            // Each value sits on a threshold edge, so 50, 75 and 90 are the lowest scores of Good,
            // Excellent and Perfect.
            Assert.Equal(new[] { CatchGrade.Weak, CatchGrade.Good, CatchGrade.Excellent, CatchGrade.Perfect },
                new[] { 49, 50, 75, 90 }.Select(q => QualityCalculator.GradeOf(q, Balance)));
        }

        [Fact]
        public void HookAccuracyFadesAfterThePerfectPartAndEndsWithTheWindow()
        {
            // A hook at 0.2 lies in the perfect part and earns full accuracy.
            Assert.True(QualityCalculator.TryGetHookAccuracy(0.2f, Balance, out var full));
            // At 0.775 accuracy has faded to half.
            Assert.True(QualityCalculator.TryGetHookAccuracy(0.775f, Balance, out var half));
            // At 1.3 the window has ended and no accuracy is given.
            Assert.False(QualityCalculator.TryGetHookAccuracy(1.3f, Balance, out _));
            Assert.Equal((1f, 0.5f), (full, (float)System.Math.Round(half, 3)));
        }

        [Fact]
        public void OnlyAFishEarnsXpByRarityAndGrade()
        {
            var eel = Fixtures.Loot().FindFish("eel");
            var levels = new ProgressionBalance();
            // A Perfect eel earns 90 XP under default ProgressionBalance.
            Assert.Equal(90, Progression.XpForCatch(new CatchResult { Outcome = CatchOutcome.Fish, Entry = eel, Grade = CatchGrade.Perfect }, levels));
            // An escaped catch earns nothing.
            Assert.Equal(0, Progression.XpForCatch(CatchResult.Escaped(), levels));
        }
    }
}
