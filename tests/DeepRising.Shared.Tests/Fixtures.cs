/*
 * Supplies a scripted random source and one small loot table shared by the tests. Draws hands out
 * fixed numbers, so weighted picks and loot rolls land on known results. Fixtures parses the JSON
 * text again on each call, so a test may change the returned table without affecting later calls.
 */
using System.Collections.Generic;
using DeepRising.Shared;

namespace DeepRising.Shared.Tests
{
    // Draws the given numbers in turn, then repeats the last one.
    internal sealed class Draws : IRandomSource
    {
        /// <summary>
        /// Numbers still to hand out, in the order given.
        /// </summary>
        private readonly Queue<double> _next;
        /// <summary>
        /// Starts at 0, so a Draws built with no numbers returns 0 on every call.
        /// </summary>
        private double _last;

        public Draws(params double[] values) => _next = new Queue<double>(values);

        /// <summary>
        /// The assignment inside the condition records each dequeued number, so once the queue is
        /// empty the last one is repeated.
        /// </summary>
        public double NextDouble() => _next.Count > 0 ? _last = _next.Dequeue() : _last;
    }

    internal static class Fixtures
    {
        /// <summary>
        /// One biome, FarbaneWoods, with the alias Farbane. It has five fish (koi is the Legendary
        /// one and needs Item_Eel as bait), one junk item and two deep monster groups weighted 3
        /// and 1; the rarity chances sum to 1.
        /// </summary>
        public const string LootJson = @"{
  ""schemaVersion"": 1,
  ""hauls"": { ""Rare"": { ""seconds"": 8 } },
  ""biomes"": [
    {
      ""biome"": ""FarbaneWoods"",
      ""aliases"": [ ""Farbane"" ],
      ""rarityChances"": { ""Common"": 0.7, ""Uncommon"": 0.2, ""Rare"": 0.1 },
      ""fish"": [
        { ""id"": ""perch"", ""item"": ""Item_Perch"", ""weight"": 10 },
        { ""id"": ""owl"", ""item"": ""Item_Owlfish"", ""time"": ""Night"", ""weight"": 10 },
        { ""id"": ""pike"", ""item"": ""Item_Pike"", ""rarity"": ""Uncommon"", ""water"": ""Deep"", ""weight"": 5 },
        { ""id"": ""eel"", ""item"": ""Item_Eel"", ""rarity"": ""Rare"", ""minRodTier"": 2, ""quantity"": 2 },
        { ""id"": ""koi"", ""item"": ""Item_Koi"", ""rarity"": ""Legendary"", ""bait"": ""Item_Eel"", ""chance"": 0.5 }
      ],
      ""junk"": [ { ""id"": ""boot"", ""item"": ""Item_Boot"" } ],
      ""deepMonsters"": [
        { ""id"": ""drowned"", ""displayName"": ""The Drowned"", ""displayNamePl"": ""Topielcy"", ""weight"": 3, ""seconds"": 90,
          ""monsters"": [ { ""prefab"": ""CHAR_Drowned"", ""count"": 2 } ],
          ""loot"": [ { ""item"": ""Item_Pearl"", ""displayName"": ""Pearl"", ""min"": 1, ""max"": 3, ""chance"": 0.5 } ] },
        { ""id"": ""crabs"", ""weight"": 1, ""seconds"": 60, ""monsters"": [ { ""prefab"": ""CHAR_Crab"" } ] }
      ]
    }
  ]
}";

        public static LootTableFile Loot() => LootTableLoader.Parse(LootJson);

        public static BiomeTable Farbane() => Loot().Biomes[0];
    }
}
