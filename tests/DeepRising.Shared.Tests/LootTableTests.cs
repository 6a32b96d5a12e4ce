/*
 * Checks LootTableLoader.Parse and LootTableValidator.Validate on the shared table and on variants
 * of it. Validate returns a list of error strings, each prefixed by the biome and, where one
 * applies, the section and id. The optional delegate says whether an item prefab exists. The valid
 * fixture gives an empty list, and the other tests break the table in one or more ways and look
 * for the matching messages.
 */
using System.Text.Json;
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Shared.Tests
{
    public class LootTableTests
    {
        [Fact]
        public void ParsesAndValidatesATable()
        {
            var file = Fixtures.Loot();
            // Accepting every item prefab leaves no errors on the fixture.
            Assert.Empty(LootTableValidator.Validate(file, item => true));

            // The lowercase alias finds FarbaneWoods.
            var farbane = file.FindBiome("farbane");
            Assert.Equal(0.2f, farbane.RarityChances[FishRarity.Uncommon]);
            var pike = file.FindFish("pike");
            Assert.Equal((FishRarity.Uncommon, WaterNeed.Deep), (pike.Rarity, pike.Water));
            Assert.Equal(CatchTime.Night, file.FindFish("owl").Time);
            Assert.Equal(8f, file.HaulOf(file.FindFish("eel")).Seconds);
            // Eel is Rare and the hauls give Rare 8 seconds; the Uncommon pike has no haul.
            Assert.Null(file.HaulOf(pike));
            Assert.Equal("Topielcy", farbane.DeepMonsters[0].NameIn("pl"));
            // Without a display name, the id is used as the name.
            Assert.Equal("crabs", farbane.DeepMonsters[1].NameIn("en"));
            // Without a Polish name, the loot falls back to its display name.
            Assert.Equal("Pearl", farbane.DeepMonsters[0].Loot[0].NameIn("pl"));
        }

        [Fact]
        public void RejectsABadTableWithItsErrors()
        {
            // Four faults at once: a Legendary rarity chance that also lifts the sum to 1.1, a
            // second perch, min above max, and a second drowned group.
            var json = Fixtures.LootJson
                .Replace(@"""Rare"": 0.1 }", @"""Rare"": 0.1, ""Legendary"": 0.1 }")
                .Replace(@"""id"": ""owl""", @"""id"": ""perch""")
                .Replace(@"""min"": 1, ""max"": 3", @"""min"": 3, ""max"": 1")
                .Replace(@"""id"": ""crabs""", @"""id"": ""drowned""");
            // The item check rejects only Item_Boot, so the junk entry is reported.
            var errors = LootTableValidator.Validate(LootTableLoader.Parse(json), item => item != "Item_Boot");

            Assert.Contains("biome 'FarbaneWoods': Legendary cannot have a rarity chance, it is gated by conditions", errors);
            Assert.Contains(errors, e => e.StartsWith("biome 'FarbaneWoods': rarity chances sum to 1.1"));
            Assert.Contains("biome 'FarbaneWoods' fish 'perch': duplicate id", errors);
            Assert.Contains("biome 'FarbaneWoods' junk 'boot': unknown item prefab 'Item_Boot'", errors);
            Assert.Contains("biome 'FarbaneWoods' deep monsters 'drowned': loot 'Item_Pearl' needs 1 <= min <= max", errors);
            Assert.Contains("biome 'FarbaneWoods' deep monsters 'drowned': duplicate id", errors);
        }

        [Fact]
        public void AnEmptyOrOldFileIsReported()
        {
            var errors = LootTableValidator.Validate(LootTableLoader.Parse(@"{ ""schemaVersion"": 0 }"));
            // Errors come in this order: the schema version first, then the missing biomes.
            Assert.Equal(new[] { "schemaVersion is 0, expected 1", "no biomes defined" }, errors);
        }

        [Fact]
        public void ARarityWithAChanceNeedsFishAndTheJunkPoolItsWeight()
        {
            var file = Fixtures.Loot();
            var farbane = file.Biomes[0];
            // Removing eel leaves Rare with its 0.1 chance and no fish.
            farbane.Fish.RemoveAll(each => each.Rarity == FishRarity.Rare);
            farbane.Junk[0].Weight = 0f;
            var errors = LootTableValidator.Validate(file);
            Assert.Contains("biome 'FarbaneWoods': Rare has a chance but no fish with weight", errors);
            // A junk pool whose only entry weighs 0 counts as empty.
            Assert.Contains("biome 'FarbaneWoods': junk pool is empty", errors);
        }

        [Fact]
        public void LegendaryOnlySettingsAreRefusedOnOtherFish()
        {
            var file = Fixtures.Loot();
            file.FindFish("perch").BloodMoon = true;
            file.FindFish("koi").Bait = null;
            var errors = LootTableValidator.Validate(file);
            Assert.Contains("biome 'FarbaneWoods' fish 'perch': bait, fullStreak, bloodMoon, minQuality, spot effects, fight and radiation apply to Legendary fish only", errors);
            Assert.Contains("biome 'FarbaneWoods' fish 'koi': a Legendary fish needs a bait item", errors);
        }

        [Fact]
        public void TextThatIsNotJsonThrows()
        {
            // ThrowsAny also accepts types derived from JsonException.
            Assert.ThrowsAny<JsonException>(() => LootTableLoader.Parse("{ \"biomes\": [ }"));
        }
    }
}
