/*
 * Checks how the gear balance travels from server to client inside the hello line, and how
 * comma-separated gear numbers parse. Also checks rod quality by tier and the codex and trophy
 * rules over the shared Farbane table. The codex is a case-insensitive dictionary owned by the
 * test and filled by CodexRules.Record; KnownIn, IsComplete and the trophy rules then read it or
 * the hall list.
 */
using System;
using System.Collections.Generic;
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Shared.Tests
{
    public class GearAndCodexTests
    {
        [Fact]
        public void TheGearBalanceGoesThroughTheHelloAndBack()
        {
            var server = new GearBalance { BrewYieldBonus = new[] { 0.15f, 0.25f, 1f / 3f }, SealResistance = 12.5f, RodQualityPoints = new[] { 6f, 11f, 20f }, MagnetJunkFactor = 3f };
            var hello = Protocol.BuildHello("0.1.0", server.ToWire());
            // The whole hello, settings included, is expected to stay below 512 bytes in UTF-8.
            Assert.True(System.Text.Encoding.UTF8.GetByteCount(hello) < 512);

            var announced = GearBalance.FromWire(Protocol.HelloSettings(hello));
            Assert.Equal(server.ToWire(), announced.ToWire());
            // RodQualityOf(4) gives 20, the third of the three rod points, so tier 4 takes the
            // last value.
            Assert.Equal((1f / 3f, 12.5f, 3f, 20), (announced.BrewYieldBonus[2], announced.SealResistance, announced.MagnetJunkFactor, announced.RodQualityOf(4)));
        }

        [Fact]
        public void AnOlderServerOrAnUnreadableWordKeepsTheDefaults()
        {
            var defaults = new GearBalance().ToWire();
            // A hello built without settings stands for an older server, and its empty settings
            // must give the defaults.
            Assert.Equal(defaults, GearBalance.FromWire(Protocol.HelloSettings(Protocol.BuildHello("0.1.0"))).ToWire());
            Assert.Equal(defaults, GearBalance.FromWire(defaults.Replace("1.15", "x")).ToWire());
            // Three numbers without the expected layout are refused as a whole rather than filling
            // part of the balance.
            Assert.Equal(defaults, GearBalance.FromWire("1 2 3").ToWire());
        }

        [Fact]
        public void GearNumbersParseAndRodsGetTheirPoints()
        {
            // Spaces around values and a trailing space are tolerated. The count must match the
            // expected 3 exactly, and only commas separate values.
            Assert.True(GearBalance.TryParse("30, 60,120 ", 3, out var values));
            Assert.Equal(new[] { 30f, 60f, 120f }, values);
            Assert.False(GearBalance.TryParse("30, 60", 3, out _));
            Assert.False(GearBalance.TryParse("30; 60; 90", 3, out _));

            var gear = new GearBalance();
            // With the default points, tiers 1 and 5 get 0, while tiers 2 and 4 get 5 and 15.
            Assert.Equal((0, 5, 15, 0), (gear.RodQualityOf(1), gear.RodQualityOf(2), gear.RodQualityOf(4), gear.RodQualityOf(5)));
        }

        [Fact]
        public void TheCodexKeepsSpeciesAndCompletesWithoutTheLegendary()
        {
            var table = Fixtures.Farbane();
            // The ignore-case comparer of the dictionary makes perch and PERCH one entry.
            var codex = new Dictionary<string, CodexEntry>(StringComparer.OrdinalIgnoreCase);
            var day = new DateTime(2025, 3, 4);
            // Record returns true only for a species not yet in the codex.
            Assert.True(CodexRules.Record(codex, "perch", 40, day));
            Assert.False(CodexRules.Record(codex, "PERCH", 70, day.AddDays(1)));
            Assert.False(CodexRules.Record(codex, "perch", 50, day.AddDays(2)));
            // Three catches are counted, the best quality 70 is kept over the later 50, and the
            // first day is kept as 2025-03-04.
            Assert.Equal((3, 70, "2025-03-04"), (codex["perch"].Catches, codex["perch"].BestQuality, codex["perch"].FirstCaught));

            Assert.Equal(1, CodexRules.KnownIn(table, codex, out var total));
            // The total counts all five fish of the table, the Legendary koi included.
            Assert.Equal(5, total);
            foreach (var id in new[] { "owl", "pike" }) CodexRules.Record(codex, id, 10, day);
            Assert.False(CodexRules.IsComplete(table, codex));
            CodexRules.Record(codex, "eel", 10, day);
            // Completion needs perch, owl, pike and eel but not the Legendary koi, though KnownIn
            // still counts four of five.
            Assert.True(CodexRules.IsComplete(table, codex));
            Assert.Equal(4, CodexRules.KnownIn(table, codex, out _));
        }

        [Fact]
        public void ATrophyIsThePerfectCatchOfARareFishAndOnlyTheBestIsKept()
        {
            var file = Fixtures.Loot();
            CatchResult Caught(string id, CatchGrade grade) => new CatchResult { Outcome = CatchOutcome.Fish, Entry = file.FindFish(id), Grade = grade };
            Assert.True(CodexRules.IsTrophy(Caught("eel", CatchGrade.Perfect)));
            Assert.True(CodexRules.IsTrophy(Caught("koi", CatchGrade.Perfect)));
            Assert.False(CodexRules.IsTrophy(Caught("pike", CatchGrade.Perfect)));
            // A trophy needs a Perfect grade on a Rare or Legendary fish; the Uncommon pike and an
            // Excellent eel do not qualify.
            Assert.False(CodexRules.IsTrophy(Caught("eel", CatchGrade.Excellent)));

            var hall = new List<Trophy>();
            Assert.True(CodexRules.TryAddTrophy(hall, new Trophy { Fish = "eel", Quality = 92 }));
            // Trophies are one per fish, matched ignoring case; a lower quality for a fish already
            // in the hall is refused.
            Assert.False(CodexRules.TryAddTrophy(hall, new Trophy { Fish = "EEL", Quality = 91 }));
            Assert.True(CodexRules.TryAddTrophy(hall, new Trophy { Fish = "eel", Quality = 97, Date = "2025-03-05" }));
            Assert.True(CodexRules.TryAddTrophy(hall, new Trophy { Fish = "koi", Quality = 90 }));
            // The better eel replaced the first one in place, taking its date, so the hall holds
            // the eel and the koi.
            Assert.Equal((2, 97, "2025-03-05"), (hall.Count, hall[0].Quality, hall[0].Date));
        }
    }
}
