using System;
using System.Linq;

namespace DeepRising.Shared
{
    // The angler's level: every catch gives experience, and level by level the angler
    // learns new fishing tricks.
    public sealed class ProgressionBalance
    {
        // The top of the ladder; the XP needed per level grows by a fixed step.
        public int MaxLevel = 100;
        public float XpMultiplier = 1f;
        public int XpPerLevelBase = 50;
        /// <summary>
        /// With 50 and 10, level 2 needs 60 XP in total and level 100 needs 54,450.
        /// </summary>
        public int XpPerLevelGrowth = 10;

        // One quality point every so many levels, up to a cap.
        public int LevelsPerQualityPoint = 10;
        public int MaxLevelQualityPoints = 10;

        // The tricks: a longer reaction window, an easier Perfect.
        public int LongerReactionLevel = 20;
        public float LongerReactionFactor = 1.1f;
        public int EasierPerfectLevel = 60;

        // The levels at which the angler hears of legendary spots and senses the water.
        public int LegendaryNewsLevel = 100;
        public int WaterSenseLevel = 10;
        /// <summary>
        /// Only ever lowers the Perfect threshold; see ApplyLevel.
        /// </summary>
        public int EasierPerfectThreshold = 85;
    }

    public static class Progression
    {
        public static ProgressionBalance Levels = new ProgressionBalance();

        // The experience one catch gives: the rarity's base, scaled by the grade's multiplier
        // and the balance's, never negative.
        public static int BaseXpOf(FishRarity rarity)
        {
            switch (rarity)
            {
                case FishRarity.Uncommon: return 25;
                case FishRarity.Rare: return 60;
                case FishRarity.Legendary: return 250;
                default: return 10;
            }
        }

        public static int XpForCatch(CatchResult result, ProgressionBalance balance)
        {
            // Any outcome other than Fish gives no experience.
            if (result.Outcome != CatchOutcome.Fish) return 0;
            double raw = BaseXpOf(result.Entry.Rarity) * QualityCalculator.XpMultiplierOf(result.Grade) * balance.XpMultiplier;
            // Math.Round sends halves to even. A Weak common catch, 10 × 0.75 = 7.5, gives 8; a
            // Rare Excellent one gives 60 × 1.25 = 75.
            return Math.Max((int)Math.Round(raw), 0);
        }

        // The level's place on the ladder: 0 at level one, 60 at two, 130, 210, ... making the
        // next level get harder.
        public static long TotalXpForLevel(int level, ProgressionBalance balance)
        {
            // Levels outside 1..MaxLevel are clamped, and the sum is built in long so a large
            // MaxLevel can't overflow int.
            long steps = Math.Clamp(level, 1, balance.MaxLevel) - 1L;
            return steps * balance.XpPerLevelBase + balance.XpPerLevelGrowth * steps * (steps + 1L) / 2L;
        }

        public static int LevelForXp(long totalXp, ProgressionBalance balance)
        {
            int level = 1;
            // Walks up from level 1 and never passes MaxLevel; negative XP stays at level 1.
            while (level < balance.MaxLevel && totalXp >= TotalXpForLevel(level + 1, balance))
                level++;
            return level;
        }

        public static long XpToNextLevel(long totalXp, ProgressionBalance balance)
        {
            int level = LevelForXp(totalXp, balance);
            // Zero at the top level. For example, 100 XP is level 2, so 130 − 100 = 30 remain.
            return level >= balance.MaxLevel ? 0L : TotalXpForLevel(level + 1, balance) - totalXp;
        }

        public static bool SensesWater(int level) => level >= Levels.WaterSenseLevel;
        public static bool HearsOfLegendarySpots(int level) => level >= Levels.LegendaryNewsLevel;

        // How many quality points the angler's level has earned: one every
        // LevelsPerQualityPoint levels, at most the cap.
        public static int QualityPointsOf(int level)
        {
            // A spacing of 0 is read as 1 to avoid dividing by zero, and a negative cap is read as
            // 0. Level 35 with 10 per point gives 3.
            return Math.Clamp(level / Math.Max(1, Levels.LevelsPerQualityPoint),
                0, Math.Max(0, Levels.MaxLevelQualityPoints));
        }

        // What the angler's level changes in the duel: a longer reaction window and an easier
        // Perfect from their levels on. The base balance stays untouched.
        public static FishingBalance ApplyLevel(FishingBalance balance, int level)
        {
            FishingBalance earned = balance.Clone();
            if (level >= Levels.LongerReactionLevel) earned.MaxReactionSeconds *= Levels.LongerReactionFactor;
            // Min keeps a base threshold that is already below EasierPerfectThreshold from being
            // raised.
            if (level >= Levels.EasierPerfectLevel) earned.PerfectCatchThreshold = Math.Min(earned.PerfectCatchThreshold, Levels.EasierPerfectThreshold);
            return earned;
        }
    }

    // One row of the learning book: a fish, how often it was caught (known once caught), its
    // best quality and the day of the first catch, and what is still needed.
    public struct CodexFishEntry
    {
        public string Id;
        public string Item;
        public string Name;
        public FishRarity Rarity;
        public int Catches;
        public int BestQuality;
        public string FirstCaught;
        public int TrophyQuality;
        public string Needs;

        public bool IsKnown => Catches > 0;
    }
}
