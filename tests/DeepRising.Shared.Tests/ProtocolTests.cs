/*
 * Round-trips chat line types through their Build and TryParse pairs. These cover bait and gear
 * lists, water places, banners, search areas, codex cells, page rows, codex regions and fish, the
 * haul start and answer, and the hello. Each TryParse is expected to give back what was built,
 * except where the format rounds coordinates or turns separator characters into spaces. The codex
 * fish test also checks that a long list is split into several lines, each below 512 bytes.
 */
using System.Collections.Generic;
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Shared.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// The pipe in the label shows how separators inside text survive the round trip.
        /// </summary>
        private static readonly BaitListEntry Worm = new BaitListEntry
        {
            Id = "worm", Owned = 12, Item = "Item_Worm", Label = "Worm | fat", Description = "Bites sooner"
        };

        [Fact]
        public void BaitAndGearLinesComeBackAsSent()
        {
            Assert.True(Protocol.TryParseBaitLine(Protocol.BuildBaitLine(Worm), out var bait));
            // The pipe in the label comes back as a space, leaving three spaces.
            Assert.Equal(("worm", 12, "Item_Worm", "Worm   fat"), (bait.Id, bait.Owned, bait.Item, bait.Label));
            Assert.True(Protocol.TryParseGearLine(Protocol.BuildGearLine(Worm), out var gear));
            // The gear line also carries the description.
            Assert.Equal("Bites sooner", gear.Description);

            Assert.True(Protocol.TryParseBaitOnHook(Protocol.BuildBaitOnHook(Worm), out var onHook));
            Assert.Equal(12, onHook.Value.Owned);
            // Null builds a line that still parses, giving null for nothing on the hook.
            Assert.True(Protocol.TryParseBaitOnHook(Protocol.BuildBaitOnHook(null), out var nothing));
            Assert.Null(nothing);
            Assert.True(Protocol.TryParseGearOnRod(Protocol.BuildGearOnRod(null), out var noGear));
            Assert.Null(noGear);
            // A gear line is not accepted as a bait line.
            Assert.False(Protocol.TryParseBaitLine(Protocol.BuildGearLine(Worm), out _));
        }

        [Fact]
        public void WaterLinesComeBackAsSent()
        {
            // Of the positions, the two from index 1 are sent, so 1.4 and -5 are left out.
            var line = Protocol.BuildWaterPlaces(3, 1, WaterType.Silver, new[] { 1.4f, 10f, 20f }, new[] { -5f, 7f, 9.6f }, 1, 2, others: true);
            Assert.True(Protocol.TryParseWaterPlaces(line, out var water, out var slot, out var kind, out var xs, out var zs, out var others));
            Assert.Equal((3, 1, WaterType.Silver, true), (water, slot, kind, others));
            Assert.Equal(new[] { 10f, 20f }, xs);
            // Coordinates come back rounded to whole numbers, so 9.6 becomes 10.
            Assert.Equal(new[] { 7f, 10f }, zs);

            Assert.True(Protocol.TryParseWaterNear(Protocol.BuildWaterNear(WaterType.Deep), out var near));
            Assert.Equal(WaterType.Deep, near);
            Assert.True(Protocol.TryParseWaterNear(Protocol.BuildWaterNear(null), out var none));
            Assert.Null(none);

            Assert.True(Protocol.TryParseWaterFish(Protocol.BuildWaterFish(2, WaterType.Deep, new[] { "Item_Pike", "Item_Eel" }), out var region, out var kindOf, out var items));
            Assert.Equal((2, WaterType.Deep), (region, kindOf));
            Assert.Equal(new[] { "Item_Pike", "Item_Eel" }, items);
        }

        [Fact]
        public void BannerAreaCellAndPageLinesComeBackAsSent()
        {
            Assert.True(Protocol.TryParseBanner(Protocol.BuildBanner("A legend rises"), out var banner));
            Assert.Equal("A legend rises", banner);
            // An empty banner text does not parse.
            Assert.False(Protocol.TryParseBanner(Protocol.BuildBanner(string.Empty), out _));

            Assert.True(Protocol.TryParseSearchArea(Protocol.BuildSearchArea("Farbane", 10.4f, -20f, 160f, "Item_Koi"), out var area, out var x, out var z, out var radius, out var legend));
            // The x of 10.4 comes back rounded to 10.
            Assert.Equal(("Farbane", 10f, -20f, 160f, "Item_Koi"), (area, x, z, radius, legend));

            Assert.True(Protocol.TryParseCellInfo(Protocol.BuildCellInfo("Item_Eel", new[] { "first; line", "second" }), out var icon, out var text));
            // The semicolon becomes a space, and the lines are joined with a newline.
            Assert.Equal(("Item_Eel", "first  line\nsecond"), (icon, text));

            var row = new PageRow { Page = "Level", Style = PageRowStyle.Crown, First = "20", Second = "More time", Third = "0.2", Command = ".fish x" };
            Assert.True(Protocol.TryParsePageRow(Protocol.BuildPageRow(row), out var back));
            // The icon, never set, comes back as an empty string; Third is not compared.
            Assert.Equal(("Level", PageRowStyle.Crown, "20", "More time", "", ".fish x"), (back.Page, back.Style, back.First, back.Second, back.Icon, back.Command));
            // Row is the default style.
            Assert.Equal(PageRowStyle.Row, default(PageRow).Style);
        }

        [Fact]
        public void CodexLinesComeBackAsSentWithinTheLengthCap()
        {
            var region = new CodexRegionEntry { Biome = "FarbaneWoods", Name = "Farbane Woods", Known = 3, Total = 5, Complete = true, BonusPoints = 5 };
            Assert.True(Protocol.TryParseCodexRegion(Protocol.BuildCodexRegion(region), out var back));
            // All fields come back, so the entries compare equal.
            Assert.Equal(region, back);

            var fish = new List<CodexFishEntry>();
            // Twelve long entries are more than one line can hold.
            for (int i = 0; i < 12; i++)
                fish.Add(new CodexFishEntry { Id = "fish" + i, Item = "Item_Fish" + i, Name = "Fish; " + i, Rarity = FishRarity.Rare, Catches = i, Needs = "deep water; only at night" });
            var lines = Protocol.BuildCodexFishLines("FarbaneWoods", fish);
            Assert.True(lines.Count > 1);
            var heard = new List<CodexFishEntry>();
            foreach (var line in lines)
            {
                // Each line must stay below 512 bytes in UTF-8.
                Assert.True(System.Text.Encoding.UTF8.GetByteCount(line) < 512);
                Assert.True(Protocol.TryParseCodexFish(line, out var biome, out var part));
                Assert.Equal("FarbaneWoods", biome);
                heard.AddRange(part);
            }
            Assert.Equal(12, heard.Count);
            // The semicolon in the name becomes a space, and an entry with catches counts as
            // known.
            Assert.Equal(("fish11", "Fish  11", FishRarity.Rare, 11, true), (heard[11].Id, heard[11].Name, heard[11].Rarity, heard[11].Catches, heard[11].IsKnown));
        }

        [Fact]
        public void TheHaulStartCarriesEveryNumberExactly()
        {
            // The largest seed and a fraction with no exact decimal form check that no number is
            // rounded.
            var rules = new HaulGameRules { Seed = uint.MaxValue, Seconds = 7f / 3f, SlackSeconds = 10f, Zone = 0.26f, FishSpeed = 0.35f, TimeLimit = 45f };
            Assert.True(Protocol.TryParseHaulStart(Protocol.BuildHaulStart(rules, "Item_Koi", "Keep on", "pull", "let go"),
                out var back, out var item, out var hint, out var pull, out var letGo));
            // Seconds of 7/3 compares exactly, so floats are written in a form that reads back to
            // the same value.
            Assert.Equal((rules.Seed, rules.Seconds, rules.Zone, rules.FishSpeed, rules.TimeLimit), (back.Seed, back.Seconds, back.Zone, back.FishSpeed, back.TimeLimit));
            Assert.Equal(("Item_Koi", "Keep on", "pull", "let go"), (item, hint, pull, letGo));
            // A negative seed is refused.
            Assert.False(Protocol.TryParseHaulStart("[DeepRising:haul] -1|1|1|1|1|1|a|b|c|d", out _, out _, out _, out _, out _));
            // An answer that is not the last is sent as .fish haul more followed by the steps.
            Assert.Equal(".fish haul more 00FF", Protocol.BuildHaulAnswer("00FF", last: false));
        }

        [Fact]
        public void TheHelloCarriesVersionAndSettings()
        {
            var hello = Protocol.BuildHello("0.1.0", "a,b c");
            Assert.True(Protocol.TryParseHello(hello, out var version));
            // The settings can hold commas and spaces and still come back whole.
            Assert.Equal(("0.1.0", "a,b c"), (version, Protocol.HelloSettings(hello)));
            // A hello without settings has empty settings.
            Assert.Equal(string.Empty, Protocol.HelloSettings(Protocol.BuildHello("0.1.0")));
            // A line with another tag is not a hello.
            Assert.False(Protocol.TryParseHello("[DeepRising:bait] x", out _));
        }
    }
}
