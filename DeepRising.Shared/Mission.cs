using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    // A mission's loot with the items that are not allowed taken out: what remains keeps its
    // share of the drawing, nothing is created.
    public static class MissionLoot
    {
        // Weights are scaled by this before a group is split into its entries, so that small
        // shares still get a weight of their own.
        public const int WeightScale = 100;

        // An entry taken out of a group keeps at least this weight.
        private const int LeastWeight = 1;

        // NULL when nothing was withheld and the mission stays as it is. A group that holds a
        // withheld item unfolds into its entries, each with its share of the group's weight.
        // A group that is not there, or that withholds nothing, keeps its entry.
        public static List<DropEntry> Without(IReadOnlyList<DropEntry> mission, Func<string, IReadOnlyList<DropEntry>> groupOf,
            Func<string, bool> allowed)
        {
            // A fresh visited set for each top-level group. When the group can't be opened or
            // withholds nothing, its single entry stays, and anything TryLayOpen left in opened is
            // ignored.
            List<DropEntry> granted = new List<DropEntry>();
            bool withheld = false;
            foreach (DropEntry entry in mission)
            {
                if (entry.Kind != DropKind.Group)
                {
                    if (entry.Kind == DropKind.Item && !allowed(entry.Prefab)) withheld = true;
                    else Add(granted, entry.Prefab, entry.Quantity, entry.Weight * WeightScale, entry.Kind);
                    continue;
                }
                List<(DropEntry Entry, double Share)> opened = new List<(DropEntry, double)>();
                bool taken = false;
                if (!TryLayOpen(entry.Prefab, 1, groupOf, allowed, opened, ref taken,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase)) || !taken)
                {
                    Add(granted, entry.Prefab, entry.Quantity, entry.Weight * WeightScale, DropKind.Group);
                    continue;
                }
                withheld = true;
                double sum = 0;
                foreach ((DropEntry _, double share) in opened) sum += share;
                // Everything in the group was withheld, so the group's entry disappears.
                if (sum <= 0) continue;
                // Kept shares are scaled back up to the group's full weight. For a group of weight
                // 3 (300 scaled) with kept shares 0.5 and 0.25: 300 × 0.5 / 0.75 = 200 and 100.
                foreach ((DropEntry one, double share) in opened)
                    Add(granted, one.Prefab, one.Quantity,
                        Math.Max(LeastWeight, (int)Math.Round(entry.Weight * WeightScale * share / sum)), one.Kind);
            }
            // On null the caller keeps the original mission with its unscaled weights.
            return withheld ? granted : null;
        }

        // Every allowed entry in the group, with its share of the whole: each group splits its
        // share by the weights of its entries. False when the group or one of its nested groups
        // is not there or has no weight, or when a group names itself.
        private static bool TryLayOpen(string group, double share, Func<string, IReadOnlyList<DropEntry>> groupOf,
            Func<string, bool> allowed, List<(DropEntry Entry, double Share)> into, ref bool taken, HashSet<string> open)
        {
            IReadOnlyList<DropEntry> entries = groupOf(group);
            if (entries == null || !open.Add(group)) return false;
            long sum = 0;
            foreach (DropEntry one in entries) sum += Math.Max(0, one.Weight);
            if (sum <= 0) return false;
            foreach (DropEntry one in entries)
            {
                double portion = share * Math.Max(0, one.Weight) / sum;
                if (one.Kind == DropKind.Group)
                {
                    if (TryLayOpen(one.Prefab, portion, groupOf, allowed, into, ref taken, open)) continue;
                    return false;
                }
                // A withheld item's portion still counts in sum. The caller renormalises over the
                // kept shares, which spreads that portion across the rest.
                if (one.Kind == DropKind.Item && !allowed(one.Prefab)) taken = true;
                else into.Add((one, portion));
            }
            // Unmarked on the way out, so a group reached through two branches is not taken for a
            // cycle.
            open.Remove(group);
            return true;
        }

        private static void Add(List<DropEntry> group, string prefab, int quantity, int weight, DropKind kind)
        {
            for (int i = 0; i < group.Count; i++)
            {
                DropEntry held = group[i];
                // Same kind, same quantity and same prefab (ignoring case) merge into one entry
                // with the summed weight.
                if (held.Kind == kind && held.Quantity == quantity && string.Equals(held.Prefab, prefab, StringComparison.OrdinalIgnoreCase))
                {
                    held.Weight += weight;
                    // Written back so the sum lands in the list whether DropEntry is a struct or a
                    // class.
                    group[i] = held;
                    return;
                }
            }
            group.Add(new DropEntry { Prefab = prefab, Quantity = quantity, Weight = weight, Kind = kind });
        }
    }
}
