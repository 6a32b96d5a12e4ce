using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    /// <summary>
    /// Rolls the wait for a bite and what a hook brings up, from a region's
    /// table and what the cast stands in: the hour, the water, the rod, the
    /// bait and the school.
    /// </summary>
    public static class CatchRoller
    {
        /// <summary>
        /// Legendary is never rolled here; legendaries bite only through their own attempt in Roll.
        /// </summary>
        private static readonly FishRarity[] RolledRarities = { FishRarity.Common, FishRarity.Uncommon, FishRarity.Rare };

        /// <summary>The weight of the lines of one rarity, or of every line when none is named.</summary>
        public static float TotalWeight(List<LootEntry> entries, FishRarity? rarity)
        {
            float total = 0f;
            foreach (var entry in entries ?? new List<LootEntry>())
                if (rarity == null || entry.Rarity == rarity.Value)
                    total += Math.Max(0f, entry.Weight);
            return total;
        }

        /// <summary>Seconds until the bite: between the balance's bounds, scaled by the bait at this hour.</summary>
        public static double RollBiteDelay(FishingBalance balance, IRandomSource random, BaitDefinition bait, bool isNight)
        {
            // Uniform in [Min, Max). For 10 to 30 s, a roll of 0.5 gives 20 s; a bait at 0.8 by
            // day and 0.5 at night then gives 8 s.
            double delay = balance.MinBiteDelaySeconds
                           + random.NextDouble() * (balance.MaxBiteDelaySeconds - balance.MinBiteDelaySeconds);
            return delay * (bait?.BiteTimeMultiplierAt(isNight) ?? 1f);
        }

        /// <summary>
        /// What the hook brings up, always junk or a fish. A legendary the
        /// cast meets every condition for bites first, with its own chance;
        /// then fish or junk (a Weak hook makes junk likelier), then the
        /// rarity, with the grade, the school and the bait moving chance out
        /// of Common into the rarer ones, then the line by weight.
        /// </summary>
        public static CatchResult Roll(BiomeTable table, int quality, FishingBalance balance, IRandomSource random, CatchContext context)
        {
            var grade = QualityCalculator.GradeOf(quality, balance);
            var result = new CatchResult { Quality = quality, Grade = grade };

            // Only the first legendary in table order whose conditions all hold gets an attempt
            // this cast.
            foreach (var fish in table.Fish ?? new List<LootEntry>())
                if (fish.IsLegendaryAttempt(context, quality))
                {
                    result.LegendaryAttempt = fish;
                    break;
                }
            // A failed attempt falls through to the ordinary roll rather than ending the cast.
            if (result.LegendaryAttempt != null && random.NextDouble() < result.LegendaryAttempt.Chance)
                return Caught(result, CatchOutcome.Fish, result.LegendaryAttempt);

            // With a base of 0.7 and a Weak penalty of 0.2, a Weak hook lands a fish on 0.5 of
            // casts and junk otherwise.
            var fishChance = balance.BaseFishChance - (grade == CatchGrade.Weak ? balance.WeakCatchJunkChance : 0f);
            if (random.NextDouble() < fishChance)
            {
                // The sum is not clamped here; RollRarity limits it to between 0 and Common's
                // chance.
                var shift = QualityCalculator.RarityShiftOf(grade) + context.RarityShift + (context.Bait?.RarityShift ?? 0f);
                var rarity = RollRarity(table, context, shift, random);
                // When no rarity or line is open, the cast drops through to junk rather than
                // coming up empty.
                if (rarity != null)
                {
                    var line = Pick(table.Fish, rarity, context, random);
                    if (line != null) return Caught(result, CatchOutcome.Fish, line);
                }
            }

            var junk = Pick(table.Junk, null, context, random);
            // With no open junk line either, the result stays Escaped with no entry and a count of
            // 0.
            return junk == null ? result : Caught(result, CatchOutcome.Junk, junk);
        }

        private static CatchResult Caught(CatchResult result, CatchOutcome outcome, LootEntry entry)
        {
            result.Outcome = outcome;
            result.Entry = entry;
            result.Count = entry.Quantity;
            return result;
        }

        // The region's rarity chances among the rarities a line is open for,
        // the shift moved out of Common into the rarer ones by their share.
        private static FishRarity? RollRarity(BiomeTable table, CatchContext context, float shift, IRandomSource random)
        {
            var chances = new float[RolledRarities.Length];
            for (int i = 0; i < RolledRarities.Length; i++)
            {
                float chance;
                // A rarity with no line able to bite at this cast gets no chance, so the roll
                // never lands on an empty rarity.
                if (table.RarityChances != null && table.RarityChances.TryGetValue(RolledRarities[i], out chance)
                    && chance > 0f && WeightOf(table.Fish, RolledRarities[i], context) > 0f)
                    chances[i] = chance;
            }

            float rarer = 0f;
            for (int i = 1; i < chances.Length; i++) rarer += chances[i];
            // Moved is capped at Common's chance. For 0.6/0.3/0.1 and a shift of 0.2: 0.4,
            // 0.3+0.2·0.3/0.4 = 0.45, 0.1+0.2·0.1/0.4 = 0.15. The total stays 1. With no rarer
            // chance, nothing moves.
            var moved = Math.Min(Math.Max(0f, shift), chances[0]);
            if (rarer > 0f && moved > 0f)
            {
                chances[0] -= moved;
                for (int i = 1; i < chances.Length; i++) chances[i] += moved * chances[i] / rarer;
            }

            float total = 0f;
            foreach (var chance in chances) total += chance;
            if (total <= 0f) return null;
            // The chances need not add to 1, since the roll is scaled by their total.
            var roll = (float)(random.NextDouble() * total);
            for (int i = 0; i < chances.Length; i++)
            {
                if (chances[i] <= 0f) continue;
                roll -= chances[i];
                if (roll < 0f) return RolledRarities[i];
            }
            // Reached only through float rounding; the last open rarity takes the remainder.
            for (int i = chances.Length - 1; i >= 0; i--)
                if (chances[i] > 0f) return RolledRarities[i];
            return null;
        }

        private static float WeightOf(List<LootEntry> entries, FishRarity rarity, CatchContext context)
        {
            float total = 0f;
            foreach (var entry in entries ?? new List<LootEntry>())
                if (entry.Rarity == rarity) total += LineWeight(entry, context);
            return total;
        }

        // A line's weight for this cast: nothing where it cannot bite, more
        // where the bait attracts it.
        private static float LineWeight(LootEntry entry, CatchContext context)
        {
            // Legendaries weigh nothing here, so an ordinary pick never returns one.
            if (entry.Rarity == FishRarity.Legendary || !entry.IsAvailable(context)) return 0f;
            var weight = Math.Max(0f, entry.Weight);
            // An AttractMultiplier of 2 turns a weight of 5 into 10 for an attracted fish only.
            if (context.Bait != null && context.Bait.AttractsFish(entry.Id)) weight *= context.Bait.AttractMultiplier;
            return weight;
        }

        private static LootEntry Pick(List<LootEntry> entries, FishRarity? rarity, CatchContext context, IRandomSource random)
        {
            var open = new List<LootEntry>();
            float total = 0f;
            foreach (var entry in entries ?? new List<LootEntry>())
            {
                if (rarity != null && entry.Rarity != rarity.Value) continue;
                var weight = LineWeight(entry, context);
                if (weight <= 0f) continue;
                open.Add(entry);
                total += weight;
            }
            if (open.Count == 0) return null;
            var roll = (float)(random.NextDouble() * total);
            foreach (var entry in open)
            {
                // Recomputes the same weight as the first pass, so both passes must stay identical
                // for the pick to follow the weights.
                roll -= LineWeight(entry, context);
                if (roll < 0f) return entry;
            }
            // Reached only through float rounding.
            return open[open.Count - 1];
        }
    }
}
