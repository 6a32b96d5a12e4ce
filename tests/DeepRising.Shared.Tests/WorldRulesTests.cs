/*
 * Tests the world rules: water kind by size and region, and which water kinds meet a fish's need.
 * Also tests the audit of fish that no cast can reach and the deep monster chance, group pick and
 * loot roll. Finally it tests the removal of withheld items from mission drops. The randomized
 * rules draw from an IRandomSource, so Draws fixes their outcomes. The audit and mission loot take
 * delegates that supply the waters per biome, the drop groups and the allowed items.
 */
using System.Collections.Generic;
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Shared.Tests
{
    public class WorldRulesTests
    {
        [Fact]
        public void AWatersKindFollowsItsSizeAndRegion()
        {
            // Spaces around region names are trimmed, as the match on SilverlightHills shows.
            var balance = new WaterBalance { SilverWaterRegions = WaterBalance.ParseRegions(" SilverlightHills , ,Other") };
            Assert.Equal(WaterType.Shallow, WaterRules.TypeOf(12, "SilverlightHills", balance));
            // Size 12 stays Shallow even in a silver region, while 13 there is Silver; the region
            // name matches ignoring case.
            Assert.Equal(WaterType.Silver, WaterRules.TypeOf(13, "silverlighthills", balance));
            Assert.Equal(WaterType.Deep, WaterRules.TypeOf(20, "FarbaneWoods", balance));

            // Silver water meets a need for Deep, but Deep does not meet a need for Silver, and
            // any water meets Any.
            Assert.True(WaterRules.Satisfies(WaterType.Silver, WaterNeed.Deep));
            Assert.False(WaterRules.Satisfies(WaterType.Deep, WaterNeed.Silver));
            Assert.True(WaterRules.Satisfies(WaterType.Shallow, WaterNeed.Any));
            // Any has no name, and names come in English or Polish.
            Assert.Equal(("", "deep water", "srebrna"), (WaterRules.NameOf(WaterNeed.Any, "en"), WaterRules.NameOf(WaterNeed.Deep, "en"), WaterRules.NameOf(WaterType.Silver, "pl")));
        }

        [Fact]
        public void TheAuditFindsFishNoCastCanName()
        {
            var file = Fixtures.Loot();
            var issues = CatchabilityAudit.Run(file, biome => new[] { WaterType.Shallow });
            // With only shallow water, pike is the one fish reported; owl's night time and eel's
            // rod tier raise nothing.
            Assert.Equal(new[] { "pike in FarbaneWoods: needs Deep water, and the region has none" }, issues);
            file.FindFish("eel").MinRodTier = 5;
            // A rod tier of 5 makes eel uncatchable, so koi, baited with eel, is reported too.
            Assert.Contains("koi in FarbaneWoods: its bait Item_Eel is no fish that can be caught", CatchabilityAudit.Run(file, biome => new[] { WaterType.Deep }));
            // A fresh table with deep water reports nothing.
            Assert.Empty(CatchabilityAudit.Run(Fixtures.Loot(), biome => new[] { WaterType.Deep }));
        }

        [Fact]
        public void DeepMonstersComeFromTheirLevelWithTheBaitsChance()
        {
            var table = Fixtures.Farbane();
            var balance = new DeepMonsterBalance();
            var tainted = new BaitDefinition { MonsterChanceMultiplier = 4f };
            Assert.Equal(0f, DeepMonsterRules.ChanceFor(balance, table, tainted, 79));
            // Quality 79 gives no chance and 80 gives one. The bait's multiplier 4 turns the 0.03
            // found without bait into 0.12.
            Assert.Equal(0.12f, DeepMonsterRules.ChanceFor(balance, table, tainted, 80), 5);
            Assert.Equal(0.03f, DeepMonsterRules.ChanceFor(balance, table, null, 80), 5);
            // A biome with no deep monsters gives 0.
            Assert.Equal(0f, DeepMonsterRules.ChanceFor(balance, new BiomeTable(), tainted, 100));
            balance.Chance = 0.5f;
            // 0.5 times 4 is capped at 1.
            Assert.Equal(1f, DeepMonsterRules.ChanceFor(balance, table, tainted, 100));
        }

        [Fact]
        public void AGroupIsPickedByWeightAndRollsItsLoot()
        {
            var groups = Fixtures.Farbane().DeepMonsters;
            Assert.Equal("drowned", DeepMonsterRules.Pick(groups, new Draws(0.74)).Id);
            // Weights 3 and 1 put the cut at three quarters of the draw: 0.74 picks drowned and
            // 0.76 picks crabs.
            Assert.Equal("crabs", DeepMonsterRules.Pick(groups, new Draws(0.76)).Id);
            // A null list yields null.
            Assert.Null(DeepMonsterRules.Pick(null, new Draws(0.5)));

            var drowned = groups[0];
            var grants = DeepMonsterRules.RollLoot(drowned, 2f, new Draws(0.4, 0.99));
            // 0.4 passes the 0.5 chance and 0.99 takes the top of 1 to 3. The multiplier 2 then
            // doubles 3 to 6.
            Assert.Equal(("Item_Pearl", 6), (grants[0].Loot.Item, grants[0].Amount));
            // A draw of 0.5 does not pass a 0.5 chance.
            Assert.Empty(DeepMonsterRules.RollLoot(drowned, 1f, new Draws(0.5)));
            // A multiplier of 0 gives nothing even when the chance passes.
            Assert.Empty(DeepMonsterRules.RollLoot(drowned, 0f, new Draws(0.1, 0)));
        }

        [Fact]
        public void AMissionLosesAWithheldItemAndItsGroupUnfolds()
        {
            var groups = new Dictionary<string, IReadOnlyList<DropEntry>>
            {
                ["fishes"] = new[]
                {
                    new DropEntry { Prefab = "Item_Perch", Quantity = 1, Weight = 3, Kind = DropKind.Item },
                    new DropEntry { Prefab = "Item_Koi", Quantity = 1, Weight = 1, Kind = DropKind.Item }
                }
            };
            var mission = new[]
            {
                new DropEntry { Prefab = "fishes", Quantity = 1, Weight = 4, Kind = DropKind.Group },
                new DropEntry { Prefab = "Item_Rope", Quantity = 2, Weight = 1, Kind = DropKind.Trash }
            };
            // The last delegate tells which items may be given; Item_Koi may not.
            var granted = MissionLoot.Without(mission, name => groups.TryGetValue(name, out var g) ? g : null, item => item != "Item_Koi");
            // Koi's share goes to perch, so the group's weight 4 becomes perch's alone. Weights
            // come back scaled by 100, giving 400 and 100.
            Assert.Equal(new[] { ("Item_Perch", 400, DropKind.Item), ("Item_Rope", 100, DropKind.Trash) },
                granted.ConvertAll(each => (each.Prefab, each.Weight, each.Kind)));
            // When nothing is withheld, the result is null.
            Assert.Null(MissionLoot.Without(mission, name => groups.TryGetValue(name, out var g) ? g : null, item => true));
        }
    }
}
