/*
 * Writes a text report on prefabs whose names contain any of the filter words. CollectPrefabNames
 * gathers the matching names with their guids, sorted ordinally. Write then resolves each guid to
 * its prefab entity and, where that succeeds, appends the sorted component type names, the drop
 * table entries and the detailed values from ComponentDump. WriteAllNames separately lists every
 * named prefab. Both walks take a temporary key array and dispose it in a finally block.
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
    /// Fishing prefab dump: lists every prefab whose name matches one of the
    /// filters, with its component types, drop tables and the detailed
    /// component values from ComponentDump.
    /// </summary>
    static class FishingPrefabDump
    {
        /// <summary>
        /// Each filter is tested as a case-insensitive substring anywhere in the name, and a match
        /// on any one filter is enough.
        /// </summary>
        static readonly string[] NameFilters = { "Fish", "Bait", "BloodPress", "Prison", "Devourer" };

        public static void Write(string path)
        {
            // Keyed by name, so entries come out in ordinal name order.
            SortedDictionary<string, PrefabGUID> matches = CollectPrefabNames();
            var output = new StringBuilder();
            output.AppendLine($"# {matches.Count} prefabs matching {string.Join(", ", NameFilters)}");
            PrefabLookupMap lookup = Core.PrefabCollection._PrefabLookupMap;
            foreach (KeyValuePair<string, PrefabGUID> entry in matches)
            {
                // A guid with no entity in the lookup map still gets its header line, marked "(not
                // converted)", but no details.
                bool converted = lookup.TryGetValueWithoutLogging(entry.Value, out Entity prefab);
                output.AppendLine($"{entry.Key} [{entry.Value.GuidHash}]{(converted ? "" : " (not converted)")}");
                if (!converted)
                {
                    continue;
                }

                // One try per prefab: a throw in any section adds a "!" line and skips that
                // prefab's remaining sections. Lines already appended stay, and the next prefab
                // continues.
                try
                {
                    AppendComponents(output, prefab);
                    AppendDropTables(output, prefab);
                    ComponentDump.Append(output, prefab);
                }
                catch (Exception exception)
                {
                    output.AppendLine($"    ! {exception.GetType().Name}: {exception.Message}");
                }
            }

            // Replaces any existing file at the path with the whole report in one write.
            File.WriteAllText(path, output.ToString());
            Plugin.Logger.LogInfo($"Fishing prefab dump: {matches.Count} prefabs -> {path}");
        }

        /// <summary>
        /// Writes every prefab guid that resolves to a name, one per line,
        /// sorted ordinally.
        /// </summary>
        public static void WriteAllNames(string path)
        {
            // Lines start with the name, so the ordinal set sorts by name and then by hash.
            // Identical lines collapse into one.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            PrefabLookupMap lookup = Core.PrefabCollection._PrefabLookupMap;
            // Temp allocation released in the finally block even if a lookup throws.
            NativeArray<PrefabGUID> guids = Core.PrefabCollection._PrefabDataLookup.GetKeyArray(Allocator.Temp);
            try
            {
                foreach (PrefabGUID guid in guids)
                {
                    // Guids that resolve to no name are left out.
                    if (lookup.TryGetName(guid, out string name))
                    {
                        names.Add($"{name} [{guid.GuidHash}]");
                    }
                }
            }
            finally
            {
                guids.Dispose();
            }

            File.WriteAllLines(path, names);
        }

        /// <summary>
        /// Walks the prefab data lookup and keeps each named prefab whose name
        /// matches one of the filters.
        /// </summary>
        private static SortedDictionary<string, PrefabGUID> CollectPrefabNames()
        {
            var names = new SortedDictionary<string, PrefabGUID>(StringComparer.Ordinal);
            PrefabLookupMap lookup = Core.PrefabCollection._PrefabLookupMap;
            NativeArray<PrefabGUID> guids = Core.PrefabCollection._PrefabDataLookup.GetKeyArray(Allocator.Temp);
            try
            {
                foreach (PrefabGUID guid in guids)
                {
                    if (lookup.TryGetName(guid, out string name) && MatchesFilter(name))
                    {
                        // The indexer overwrites, so when two guids share a name, the one later in
                        // key order is kept.
                        names[name] = guid;
                    }
                }
            }
            finally
            {
                guids.Dispose();
            }

            return names;
        }

        private static bool MatchesFilter(string name)
        {
            foreach (string filter in NameFilters)
            {
                if (name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lists the prefab's component types by managed type name, falling back
        /// to the type index where no managed type exists.
        /// </summary>
        private static void AppendComponents(StringBuilder output, Entity prefab)
        {
            NativeArray<ComponentType> types = Core.EntityManager.GetComponentTypes(prefab, Allocator.Temp);
            try
            {
                var names = new List<string>();
                foreach (ComponentType type in types)
                {
                    // Falls back to the numeric type index when no managed type is returned.
                    names.Add(type.GetManagedType()?.Name ?? type.TypeIndex.ToString());
                }

                // Ordinal sort makes component lists comparable between prefabs.
                names.Sort(StringComparer.Ordinal);
                output.AppendLine($"    components: {string.Join(", ", names)}");
            }
            finally
            {
                types.Dispose();
            }
        }

        private static void AppendDropTables(StringBuilder output, Entity prefab)
        {
            // Table references print name and trigger; per-item entries print item, type, rate and
            // quantity. A missing buffer prints nothing.
            if (prefab.Has<DropTableBuffer>())
            {
                foreach (DropTableBuffer entry in Core.EntityManager.GetBuffer<DropTableBuffer>(prefab))
                {
                    output.AppendLine($"    drop table: {Core.PrefabName(entry.DropTableGuid)} trigger={entry.DropTrigger}");
                }
            }

            if (prefab.Has<DropTableDataBuffer>())
            {
                foreach (DropTableDataBuffer entry in Core.EntityManager.GetBuffer<DropTableDataBuffer>(prefab))
                {
                    output.AppendLine($"    drop: {Core.PrefabName(entry.ItemGuid)} type={entry.ItemType} rate={entry.DropRate} qty={entry.Quantity}");
                }
            }
        }
    }
}
