using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeepRising.Shared
{
    /// <summary>What the codex keeps of one species: how often it was caught, its best quality, and the day of the first catch.</summary>
    public sealed class CodexEntry
    {
        public int Catches { get; set; }
        public int BestQuality { get; set; }
        /// <summary>
        /// Written in DateFormat with the invariant culture on the first catch, and never changed
        /// after.
        /// </summary>
        public string FirstCaught { get; set; }
    }

    /// <summary>A trophy: the best Perfect catch of a Rare or Legendary fish, with its day and region.</summary>
    public sealed class Trophy
    {
        public string Fish { get; set; }
        public int Quality { get; set; }
        public string Date { get; set; }
        public string Biome { get; set; }
    }

    /// <summary>The codex and the trophy hall.</summary>
    public static class CodexRules
    {
        public const string DateFormat = "yyyy-MM-dd";

        /// <summary>How many of the region's species are known, of total.</summary>
        public static int KnownIn(BiomeTable table, Dictionary<string, CodexEntry> codex, out int total)
        {
            // Every line counts toward total, Legendary included, though IsComplete leaves it out.
            // A null table gives 0 of 0.
            total = 0;
            int known = 0;
            foreach (var fish in table?.Fish ?? new List<LootEntry>())
            {
                total++;
                if (Knows(codex, fish.Id)) known++;
            }
            return known;
        }

        /// <summary>Whether every species of the region but the Legendary one is known.</summary>
        public static bool IsComplete(BiomeTable table, Dictionary<string, CodexEntry> codex)
        {
            // A null or empty table counts as complete.
            foreach (var fish in table?.Fish ?? new List<LootEntry>())
                if (fish.Rarity != FishRarity.Legendary && !Knows(codex, fish.Id))
                    return false;
            return true;
        }

        /// <summary>Adds a catch; true when it is the first of its species.</summary>
        public static bool Record(Dictionary<string, CodexEntry> codex, string fishId, int quality, DateTime now)
        {
            // Later catches only raise BestQuality and never touch FirstCaught.
            if (codex.TryGetValue(fishId, out var entry))
            {
                entry.Catches++;
                entry.BestQuality = Math.Max(entry.BestQuality, quality);
                return false;
            }
            codex[fishId] = new CodexEntry
            {
                Catches = 1,
                BestQuality = quality,
                FirstCaught = now.ToString(DateFormat, CultureInfo.InvariantCulture)
            };
            return true;
        }

        /// <summary>A Perfect catch of a Rare or Legendary fish.</summary>
        public static bool IsTrophy(CatchResult result) =>
            result != null && result.Outcome == CatchOutcome.Fish && result.Entry != null
            && result.Grade == CatchGrade.Perfect && result.Entry.Rarity >= FishRarity.Rare;

        /// <summary>Keeps the best trophy of each fish; true when this one is kept.</summary>
        public static bool TryAddTrophy(List<Trophy> trophies, Trophy trophy)
        {
            // Fish ids compare case-insensitively. A tie keeps the older trophy, and one trophy
            // per fish holds if it held before.
            for (int i = 0; i < trophies.Count; i++)
            {
                if (!string.Equals(trophies[i].Fish, trophy.Fish, StringComparison.OrdinalIgnoreCase)) continue;
                if (trophies[i].Quality >= trophy.Quality) return false;
                trophies[i] = trophy;
                return true;
            }
            trophies.Add(trophy);
            return true;
        }

        /// <summary>
        /// An entry with no catches counts as unknown.
        /// </summary>
        private static bool Knows(Dictionary<string, CodexEntry> codex, string fishId) =>
            codex != null && fishId != null && codex.TryGetValue(fishId, out var entry) && entry != null && entry.Catches > 0;
    }
}
