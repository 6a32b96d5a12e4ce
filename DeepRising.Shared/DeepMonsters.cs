using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    /// <summary>
    /// A group of monsters a deep strike can bring up in a region
    /// ("deepMonsters" in the loot table): its weight among the region's
    /// groups, the seconds the angler has to beat it, and its loot.
    /// </summary>
    public sealed class DeepMonsterGroup
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNamePl { get; set; }
        /// <summary>
        /// A weight of 0 or below keeps the group from ever being picked; the validator rejects
        /// only negatives.
        /// </summary>
        public float Weight { get; set; } = 1f;
        public float Seconds { get; set; } = 60f;
        public List<FightMonster> Monsters { get; set; } = new List<FightMonster>();
        public List<MonsterLoot> Loot { get; set; } = new List<MonsterLoot>();

        /// <summary>
        /// Polish only for "pl" and only when set; otherwise the display name, and the Id when that
        /// is null or empty.
        /// </summary>
        public string NameIn(string language)
        {
            if (language == "pl" && !string.IsNullOrEmpty(DisplayNamePl)) return DisplayNamePl;
            return string.IsNullOrEmpty(DisplayName) ? Id : DisplayName;
        }
    }

    /// <summary>One item a beaten group may give: between Min and Max of it, with its chance.</summary>
    public sealed class MonsterLoot
    {
        public string Item { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNamePl { get; set; }
        public int Min { get; set; } = 1;
        public int Max { get; set; } = 1;
        public float Chance { get; set; } = 1f;

        /// <summary>
        /// The same fallback as the group's, ending in the item prefab.
        /// </summary>
        public string NameIn(string language)
        {
            if (language == "pl" && !string.IsNullOrEmpty(DisplayNamePl)) return DisplayNamePl;
            return string.IsNullOrEmpty(DisplayName) ? Item : DisplayName;
        }
    }

    /// <summary>What a beaten group gave: the loot line and how many of it.</summary>
    public sealed class LootGrant
    {
        public MonsterLoot Loot;
        public int Amount;
    }

    /// <summary>The deep monsters' own rules.</summary>
    public sealed class DeepMonsterBalance
    {
        /// <summary>The chance a hooked catch is a group instead.</summary>
        public float Chance = 0.03f;

        /// <summary>The angler level from which monsters come up.</summary>
        public int AnglerLevel = 80;

        /// <summary>Angler XP for beating a group.</summary>
        public int Xp = 250;

        public static DeepMonsterBalance Current = new DeepMonsterBalance();
    }

    public static class DeepMonsterRules
    {
        /// <summary>
        /// The chance a catch brings up monsters: none below the level or in a
        /// region without groups, else the balance's chance scaled by the bait.
        /// </summary>
        public static float ChanceFor(DeepMonsterBalance balance, BiomeTable table, BaitDefinition bait, int level)
        {
            // A region without groups gives 0 whatever the level or bait.
            if (table?.DeepMonsters == null || table.DeepMonsters.Count == 0) return 0f;
            if (level < balance.AnglerLevel) return 0f;
            var multiplier = bait?.MonsterChanceMultiplier ?? 1f;
            // Clamped into a probability: 0.03 with a multiplier of 50 gives 1.5, read as 1; a
            // negative multiplier gives 0.
            return Math.Clamp(balance.Chance * multiplier, 0f, 1f);
        }

        /// <summary>One group by weight; null when there is none to pick.</summary>
        public static DeepMonsterGroup Pick(List<DeepMonsterGroup> groups, IRandomSource random)
        {
            if (groups == null) return null;
            float total = 0f;
            // Negative weights count as 0, so they never shrink the total.
            foreach (var group in groups) total += Math.Max(0f, group.Weight);
            if (total <= 0f) return null;
            // Each group takes a slice as wide as its weight. With weights 1 and 3 (total 4), a
            // roll of 2.5 passes the first (1.5 left) and lands in the second.
            var roll = (float)(random.NextDouble() * total);
            DeepMonsterGroup last = null;
            foreach (var group in groups)
            {
                if (group.Weight <= 0f) continue;
                last = group;
                roll -= group.Weight;
                if (roll < 0f) return group;
            }
            // When rounding leaves the roll unspent after the last group, the last group with
            // weight is taken rather than null.
            return last;
        }

        /// <summary>
        /// Each loot line by its chance, an amount between its min and max,
        /// scaled by the bait's loot multiplier; a line scaled to nothing gives
        /// nothing.
        /// </summary>
        public static List<LootGrant> RollLoot(DeepMonsterGroup group, float lootMultiplier, IRandomSource random)
        {
            var grants = new List<LootGrant>();
            // A null group or loot list gives no grants.
            foreach (var loot in group?.Loot ?? new List<MonsterLoot>())
            {
                if (random.NextDouble() >= loot.Chance) continue;
                // A Max below Min collapses to Min alone. Min 2 and Max 5 give a span of 4,
                // amounts 2 to 5.
                var span = Math.Max(0, loot.Max - loot.Min) + 1;
                // The Min keeps a roll that multiplies out to the whole span from going past Max.
                var amount = loot.Min + Math.Min(span - 1, (int)(random.NextDouble() * span));
                // Math.Round takes midpoints to even. An amount of 3 at 0.4 gives 1.2, so 1; an
                // amount of 1 at 0.4 gives 0, and the line is dropped.
                var scaled = (int)Math.Round(amount * lootMultiplier);
                if (scaled >= 1) grants.Add(new LootGrant { Loot = loot, Amount = scaled });
            }
            return grants;
        }
    }
}
