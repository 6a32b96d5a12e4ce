using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    /// <summary>
    /// Reports fish that no player can land. It changes nothing in the file.
    /// </summary>
    public static class CatchabilityAudit
    {
        /// <summary>
        /// The best rod in this build. A fish needing more than this is a
        /// fish a player can never land.
        /// </summary>
        public const int BestRodTier = 4;

        /// <summary>
        /// Every table line checked against the region it stands in: the
        /// water its region has, the rod it needs, and the chance its region
        /// gives the line's own rarity -- a rarity the region gives nothing
        /// is a fish no cast there can name.
        /// </summary>
        public static List<string> Run(
            LootTableFile file,
            Func<BiomeTable, IEnumerable<WaterType>> watersOf)
        {
            var issues = new List<string>();
            // A null file or region list yields no issues.
            if (file?.Biomes == null) return issues;

            // The fish a player can actually catch, which a legendary's bait
            // must be one of.
            var reachable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var biome in file.Biomes)
            {
                // A null from watersOf counts as a region with no spots.
                var waters = new List<WaterType>(
                    watersOf(biome) ?? new List<WaterType>());
                foreach (var entry in biome.Fish ?? new List<LootEntry>())
                {
                    var where = entry.Id + " in " + biome.Biome;
                    var flagged = false;
                    // A region without spots flags every line once, with no separate water-type
                    // issue.
                    if (waters.Count == 0)
                    {
                        issues.Add($"{where}: the region has no fishing spots at all");
                        flagged = true;
                    }
                    else if (!HasWaterFor(waters, entry.Water))
                    {
                        issues.Add($"{where}: needs {entry.Water} water, and the " +
                                   "region has none");
                        flagged = true;
                    }
                    if (entry.MinRodTier > BestRodTier)
                    {
                        issues.Add($"{where}: needs a rod of tier {entry.MinRodTier}, " +
                                   $"and the best there is has tier {BestRodTier}");
                        flagged = true;
                    }
                    // Legendaries bite on their own chance, not through the weighted roll, so
                    // weight and rarity chance do not apply to them.
                    if (entry.Rarity != FishRarity.Legendary)
                    {
                        // A rolled line needs a weight and a rarity the
                        // region gives a chance to, or a cast's weighted
                        // pick cannot name it.
                        if (entry.Weight <= 0)
                        {
                            issues.Add($"{where}: its weight is 0");
                            flagged = true;
                        }
                        if (biome.RarityChances == null ||
                            !biome.RarityChances.TryGetValue(entry.Rarity, out var odds) ||
                            odds <= 0f)
                        {
                            issues.Add($"{where}: the region gives {entry.Rarity} " +
                                       "fish no chance");
                            flagged = true;
                        }
                        // Keyed by item, since a legendary's bait names an item. Only unflagged
                        // rolled lines count, and a catch in any region qualifies.
                        if (!flagged) reachable.Add(entry.Item);
                    }
                }
            }

            // A legendary's bait must be a fish that can be caught.
            foreach (var biome in file.Biomes)
            foreach (var entry in biome.Fish ?? new List<LootEntry>())
            {
                // This pass runs after every region has filled reachable, so a bait caught in
                // another region counts.
                if (entry.Rarity != FishRarity.Legendary) continue;
                if (string.IsNullOrEmpty(entry.Bait) || reachable.Contains(entry.Bait))
                    continue;
                issues.Add($"{entry.Id} in {biome.Biome}: its bait {entry.Bait} is " +
                           "no fish that can be caught");
            }
            return issues;
        }

        /// <summary>
        /// Whether any of the region's waters satisfies what the fish needs.
        /// </summary>
        private static bool HasWaterFor(List<WaterType> waters, WaterNeed need)
        {
            foreach (var water in waters)
                if (WaterRules.Satisfies(water, need))
                    return true;
            return false;
        }
    }
}
