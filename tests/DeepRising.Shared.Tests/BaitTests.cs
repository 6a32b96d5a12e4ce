/*
 * Parses a two-bait JSON text with BaitLoader and checks it with BaitValidator. First a file it
 * accepts is read, with lookups that ignore case and labels per language. Then edits break four
 * rules, and their messages must come back in this order.
 */
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Shared.Tests
{
    public class BaitTests
    {
        private const string Json = @"{
  ""schemaVersion"": 1,
  ""baits"": [
    { ""id"": ""worm"", ""displayName"": ""Worm"", ""displayNamePl"": ""Robak"", ""item"": ""Item_Worm"", ""qualityPoints"": 5,
      ""biteTimeMultiplier"": 0.8, ""nightBiteTimeMultiplier"": 0.5, ""attracts"": [ ""pike"" ], ""attractMultiplier"": 3 },
    { ""id"": ""tainted"", ""item"": ""Item_Tainted"", ""monsterChanceMultiplier"": 4, ""needsMonsterLevel"": true }
  ]
}";

        [Fact]
        public void ReadsAndChecksTheBaitsFile()
        {
            var file = BaitLoader.Parse(Json);
            // The two lambdas say whether an item exists and whether a fish id is known: here
            // every item exists and only pike is known.
            Assert.Empty(BaitValidator.Validate(file, item => true, fish => fish == "pike"));

            // Find ignores case, so WORM finds worm, and AttractsFish likewise accepts Pike.
            var worm = file.Find("WORM");
            Assert.Equal(("Robak", "Worm", 5), (worm.LabelIn("pl"), worm.LabelIn("en"), worm.QualityPoints));
            // At night the two multipliers combine: 0.8 × 0.5 = 0.4.
            Assert.Equal(0.4f, worm.BiteTimeMultiplierAt(isNight: true), 3);
            Assert.True(worm.AttractsFish("Pike"));
            var tainted = file.Find("tainted");
            // A bait with no displayName falls back to its id as Label.
            Assert.Equal(("tainted", 4f, true), (tainted.Label, tainted.MonsterChanceMultiplier, tainted.NeedsMonsterLevel));
        }

        [Fact]
        public void RejectsBadBaitsWithTheirErrors()
        {
            // The edits set the night multiplier to 0.05 and the attract multiplier to 0.5, and
            // give tainted the worm's item.
            var file = BaitLoader.Parse(Json.Replace("Item_Tainted", "Item_Worm").Replace("0.5,", "0.05,").Replace(": 3 }", ": 0.5 }"));
            // With null for the item check, no error about an unknown item appears, and no fish is
            // known.
            var errors = BaitValidator.Validate(file, null, fish => false);
            Assert.Equal(new[]
            {
                "bait 'worm': bite time multipliers must be at least 0.1",
                "bait 'worm': attractMultiplier must be at least 1",
                "bait 'worm': attracts unknown fish 'pike'",
                "bait 'tainted': item 'Item_Worm' is already another bait"
            }, errors);
        }
    }
}
