using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    /// <summary>
    /// What a catch needs beyond the casting, in the order a player would
    /// meet it: the spot, the water, the hour, the rod, then the rarity's own
    /// asks. One describer, so every screen says the same about what a fish
    /// needs.
    /// </summary>
    public static class CatchNeeds
    {
        /// <summary>How the clauses join.</summary>
        private const string Separator = "; ";

        /// <summary>
        /// Returns an empty string when the fish needs nothing. Only "pl" selects Polish; any other
        /// key gives English. The tables are used only to name a bait and may be null.
        /// </summary>
        public static string Describe(LootEntry fish, LootTableFile tables, string language)
        {
            var polish = language == "pl";
            var clauses = new List<string>();

            if (fish.Rarity == FishRarity.Legendary)
                clauses.Add(polish ? "legendarne łowisko" : "a legendary spot");

            var water = WaterRules.NameOf(fish.Water, language);
            // An empty water name adds no clause.
            if (water.Length > 0) clauses.Add(water);

            if (fish.Time == CatchTime.Night)
                clauses.Add(polish ? "tylko nocą" : "only at night");
            if (fish.Time == CatchTime.Day)
                clauses.Add(polish ? "tylko za dnia" : "only by day");

            // Tier 1 or below means any rod will do, so no clause is added.
            if (fish.MinRodTier > 1)
            {
                // The rod's own name, with "or better" unless no better rod
                // exists.
                var rod = RodCatalog.Find(fish.MinRodTier)?.NameIn(language)
                          ?? (polish ? $"wędka poziomu {fish.MinRodTier}" : $"a rod of tier {fish.MinRodTier}");
                // At tier 4 and above, "or better" is dropped because no better rod exists.
                var isBestRod = fish.MinRodTier >= CatchabilityAudit.BestRodTier;
                clauses.Add(isBestRod ? rod : rod + (polish ? " lub lepsza" : " or better"));
            }

            // These asks appear only for legendaries. On other rarities the same fields are not
            // described.
            if (fish.Rarity == FishRarity.Legendary)
            {
                if (!string.IsNullOrEmpty(fish.Bait))
                    clauses.Add((polish ? "przynęta: " : "bait: ")
                                + NameOfItem(fish.Bait, tables, language));
                if (fish.BloodMoon) clauses.Add(polish ? "Krwawy Księżyc" : "a Blood Moon");
                if (fish.FullStreak)
                    clauses.Add(polish ? "pełna seria połowów" : "a full streak of catches");
                if (fish.MinQuality > 0)
                    clauses.Add(polish
                        ? $"jakość połowu od {fish.MinQuality}"
                        : $"catch quality {fish.MinQuality} or more");
                if (fish.Fight != null)
                    clauses.Add(polish ? "walka o rybę" : "a fight for the fish");
                if (fish.Radiation != null)
                    clauses.Add(polish
                        ? "łowisko razi świętym promieniowaniem"
                        : "the spot burns with holy radiation");
            }

            // A haul is described for any rarity. The health part appears only when
            // MinHealthPercent is above 0.
            var haul = fish.Haul;
            if (haul != null)
                clauses.Add(polish
                    ? "hol: gra napięcia żyłki przy łowisku" +
                      (haul.MinHealthPercent > 0
                          ? $", zdrowie nie niżej niż {haul.MinHealthPercent}%"
                          : string.Empty)
                    : "a haul: the game of the line's tension by the spot" +
                      (haul.MinHealthPercent > 0
                          ? $", health not under {haul.MinHealthPercent}%"
                          : string.Empty));

            return string.Join(Separator, clauses);
        }

        /// <summary>
        /// A bait item's name from the tables' own lines, or the raw item
        /// when no line names it.
        /// </summary>
        private static string NameOfItem(string item, LootTableFile tables, string language)
        {
            // Matches the line's item, not its id. The first match across all regions wins, and a
            // line's display name falls back to its id.
            foreach (var biome in tables?.Biomes ?? new List<BiomeTable>())
            foreach (var entry in biome.Fish ?? new List<LootEntry>())
                if (string.Equals(entry.Item, item, StringComparison.OrdinalIgnoreCase))
                    return language == "pl"
                           && !string.IsNullOrEmpty(entry.DisplayNamePl)
                        ? entry.DisplayNamePl
                        : (string.IsNullOrEmpty(entry.DisplayName) ? entry.Id : entry.DisplayName);
            return item;
        }
    }
}
