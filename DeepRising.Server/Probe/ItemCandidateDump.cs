/*
 * Reports every item and how often other prefabs reference it. A single pass over the prefab keys
 * records which guids are items. For each guid that resolves to an entity, it tallies references
 * from five buffer kinds into Usage records keyed by GuidHash. A second pass formats one line per
 * item and splits the lines into unobtainable and obtainable sections, each sorted ordinally.
 * Counts come only from resolved prefabs, and the header states how many those were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server.Probe
{
    /// <summary>
    /// Lists every item in the build and whether anything provides it.
    ///
    /// The ItemHashLookupMap holds every item; every converted prefab is walked
    /// for the items it references through drops, recipe outputs, recipe inputs
    /// and trader offers. Recipe inputs are counted but do not make an item
    /// obtainable, so the report splits the items into those no drop, recipe
    /// or trader provides and those that are obtainable.
    /// </summary>
    static class ItemCandidateDump
    {
        /// <summary>
        /// Tallies buffer entries, not distinct prefabs: a prefab listing an item twice adds 2.
        /// </summary>
        private sealed class Usage
        {
            public int Drops;
            public int RecipeOutputs;
            public int RecipeInputs;
            public int Trades;

            /// <summary>
            /// Recipe inputs are excluded, so drops=0, recipeOut=0, trades=0, recipeIn=3 is not
            /// obtainable.
            /// </summary>
            public bool Obtainable => Drops + RecipeOutputs + Trades > 0;
        }

        public static void Write(string path)
        {
            PrefabLookupMap lookup = Core.PrefabCollection._PrefabLookupMap;
            // This map decides which guids count as items.
            NativeParallelHashMap<PrefabGUID, ItemData> items =
                Core.Server.GetExistingSystemManaged<GameDataSystem>().ItemHashLookupMap;

            var usage = new Dictionary<int, Usage>();
            var itemGuids = new List<PrefabGUID>();
            int inPrefabs = 0;
            int scanned = 0;

            NativeArray<PrefabGUID> guids = Core.PrefabCollection._PrefabDataLookup.GetKeyArray(Allocator.Temp);
            try
            {
                foreach (PrefabGUID guid in guids)
                {
                    scanned++;
                    // Membership is checked before the entity lookup, so items with no converted
                    // entity are still reported.
                    if (items.ContainsKey(guid))
                    {
                        itemGuids.Add(guid);
                    }

                    if (!lookup.TryGetValueWithoutLogging(guid, out Entity prefab))
                    {
                        continue;
                    }

                    inPrefabs++;
                    // Both this buffer and DropTableDataBuffer add to Drops, so one item can gain
                    // drops from both.
                    foreach (ItemDataDropGroupBuffer drop in prefab.ReadAll<ItemDataDropGroupBuffer>())
                    {
                        UsageOf(usage, drop.DropItemPrefab).Drops++;
                    }

                    foreach (DropTableDataBuffer drop in prefab.ReadAll<DropTableDataBuffer>())
                    {
                        UsageOf(usage, drop.ItemGuid).Drops++;
                    }

                    foreach (RecipeOutputBuffer entry in prefab.ReadAll<RecipeOutputBuffer>())
                    {
                        UsageOf(usage, entry.Guid).RecipeOutputs++;
                    }

                    // Inputs are tallied for display only.
                    foreach (RecipeRequirementBuffer entry in prefab.ReadAll<RecipeRequirementBuffer>())
                    {
                        UsageOf(usage, entry.Guid).RecipeInputs++;
                    }

                    foreach (TradeOutput entry in prefab.ReadAll<TradeOutput>())
                    {
                        UsageOf(usage, entry.Item).Trades++;
                    }
                }
            }
            finally
            {
                guids.Dispose();
            }

            var lines = new List<(bool Obtainable, string Line)>();
            foreach (PrefabGUID guid in itemGuids)
            {
                // The guid was added only after ContainsKey returned true, so the boolean result
                // is not checked.
                items.TryGetValue(guid, out ItemData data);
                // Creates a zero record for items never referenced; these print all zeros and land
                // in the unobtainable section.
                Usage count = UsageOf(usage, guid);
                // The raw hash stands in when no name resolves.
                string name = lookup.TryGetName(guid, out string resolved) ? resolved : guid.GuidHash.ToString();
                lines.Add((count.Obtainable,
                    $"{name} [{guid.GuidHash}] type={data.ItemType} category={data.ItemCategory} stack={data.MaxAmount} " +
                    $"drops={count.Drops} recipeOut={count.RecipeOutputs} recipeIn={count.RecipeInputs} trades={count.Trades}"));
            }

            var output = new StringBuilder();
            output.AppendLine($"# {itemGuids.Count} items; references counted over {inPrefabs} of {scanned} prefabs (the rest are not converted yet)");
            output.AppendLine($"# NOT OBTAINABLE through drops, recipes or traders: {lines.Count(line => !line.Obtainable)}");
            // Sorting by the whole line orders the section by name first, since each line begins
            // with it.
            foreach ((bool obtainable, string line) in lines.Where(line => !line.Obtainable).OrderBy(line => line.Line, StringComparer.Ordinal))
            {
                output.AppendLine(line);
            }

            output.AppendLine("# OBTAINABLE");
            foreach ((bool obtainable, string line) in lines.Where(line => line.Obtainable).OrderBy(line => line.Line, StringComparer.Ordinal))
            {
                output.AppendLine(line);
            }

            File.WriteAllText(path, output.ToString());
            Plugin.Logger.LogInfo($"Item candidate dump: {itemGuids.Count} items -> {path}");
        }

        /// <summary>
        /// Creates a record on first use, keyed by the integer hash.
        /// </summary>
        private static Usage UsageOf(Dictionary<int, Usage> usage, PrefabGUID guid)
        {
            if (!usage.TryGetValue(guid.GuidHash, out Usage count))
            {
                usage[guid.GuidHash] = count = new Usage();
            }

            return count;
        }
    }
}
