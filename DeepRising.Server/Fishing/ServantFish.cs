using System;
using System.Collections.Generic;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server.Fishing;

/// <summary>
/// Writes the drop groups that missions roll afresh, leaving out every fish rarer than Settings.ServantRarityCap.
/// The game's own buffers are copied the first time this runs, so a group that needs no change gets its
/// original contents back and a later run always starts from what the game built.
/// </summary>
internal static class ServantFish
{
    /// <summary>The prefab name prefix of the drop groups that missions roll.</summary>
    private const string MissionGroupPrefix = "DG_Mission_";

    /// <summary>The game's own buffer of each mission group, by the group's entity, read before anything was
    /// written to it.</summary>
    private static readonly Dictionary<Entity, ItemDataDropGroupBuffer[]> Originals = new();

    /// <summary>
    /// Only fish rarer than the cap are left out of mission groups; every other mission entry is
    /// kept.
    /// </summary>
    public static void Apply()
    {
        try
        {
            // Without loot tables nothing is read or written, not even the copy of the game's
            // buffers.
            var tables = LootTables.Current;
            if (tables is null)
            {
                return;
            }

            // The copy is taken only while Originals is empty, so it holds the game's buffers from
            // before the first write. If no mission group is found, the search runs again on the
            // next call.
            if (Originals.Count == 0)
            {
                FindMissionGroups();
            }

            var cap = Settings.ServantRarityCap;

            // A fish listed more than once takes the rarity of its last entry.
            var rarities = new Dictionary<string, FishRarity>(StringComparer.OrdinalIgnoreCase);
            foreach (var biome in tables.Biomes)
            {
                foreach (var loot in biome.Fish)
                {
                    if (!string.IsNullOrEmpty(loot.Item))
                    {
                        rarities[loot.Item] = loot.Rarity;
                    }
                }
            }

            var wrote = 0;
            var keptOut = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Originals)
            {
                var entries = MissionLoot.Without(ToEntries(pair.Value), GroupOf, item =>
                {
                    // A fish found in no table is kept, as is one at or below the cap; only a
                    // listed fish rarer than the cap is left out.
                    var keep = !rarities.TryGetValue(item, out var rarity) || rarity <= cap;
                    if (!keep)
                    {
                        keptOut.Add(item);
                    }

                    return keep;
                });
                // A null result writes the saved copy back, which undoes anything an earlier run
                // left out of the group.
                var buffer = entries is null ? pair.Value : ToBuffer(pair.Key, entries);

                // Written before the skip so that unchanged groups are restored too; only
                // rewritten groups are counted and logged.
                Write(pair.Key, buffer);
                if (entries is null)
                {
                    continue;
                }

                wrote++;
                var shown = new List<string>();
                // Read back from the entity, so the log shows what the buffer really holds,
                // without any entry ToBuffer could not resolve.
                foreach (var element in pair.Key.ReadAll<ItemDataDropGroupBuffer>())
                {
                    shown.Add($"{Core.PrefabName(element.DropItemPrefab)} x{element.Quantity} w{element.Weight}");
                }
                if (Settings.LogFishingEvents)
                {
                    Plugin.Logger.LogInfo($"[servant fish] {Core.PrefabName(pair.Key.Read<PrefabGUID>())}: {string.Join(", ", shown)}");
                }
            }

            Plugin.Logger.LogInfo($"[servant fish] fish up to {cap} come from missions: {wrote} of {Originals.Count} mission groups written anew" + (keptOut.Count > 0 ? ", without " + string.Join(", ", keptOut) : string.Empty));
        }
        catch (Exception exception)
        {
            // Groups written before the failure keep their new contents, and the exception goes no
            // further.
            Plugin.Logger.LogError($"[servant fish] could not write the groups of the missions: {exception}");
        }
    }

    private static void FindMissionGroups()
    {
        // Drop groups are prefab entities, which a query skips unless IncludePrefab is set;
        // disabled ones are taken as well.
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(new ComponentType(Il2CppType.Of<ItemDataDropGroupBuffer>(), ComponentType.AccessMode.ReadOnly))
            .AddAll(new ComponentType(Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly))
            .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);
        var query = Core.EntityManager.CreateEntityQuery(ref builder);
        var groups = query.ToEntityArray(Allocator.Temp);

        try
        {
            foreach (var group in groups)
            {
                // The prefix match is ordinal, so case counts.
                if (Core.PrefabName(group.Read<PrefabGUID>()).StartsWith(MissionGroupPrefix, StringComparison.Ordinal))
                {
                    Originals[group] = group.ReadAll<ItemDataDropGroupBuffer>();
                }
            }
        }
        finally
        {
            // Disposed in finally so the temporary array and the query are freed even when a name
            // lookup throws.
            groups.Dispose();
            query.Dispose();
            builder.Dispose();
        }
    }

    /// <summary>The entries of the drop group with the given prefab name, or null when there is no such group.</summary>
    private static IReadOnlyList<DropEntry> GroupOf(string name)
    {
        // Null for a name that resolves to no prefab, to no entity, or to an entity without a drop
        // buffer.
        if (!Core.TryFindPrefab(name, out var prefab) || !Core.PrefabCollection._PrefabGuidToEntityMap.TryGetValue(prefab, out var entity) || !entity.Has<ItemDataDropGroupBuffer>())
        {
            return null;
        }

        // A mission group is read from the copy of the game's buffer, before this plugin wrote to it.
        return ToEntries(Originals.TryGetValue(entity, out var original) ? original : entity.ReadAll<ItemDataDropGroupBuffer>());
    }

    private static List<DropEntry> ToEntries(ItemDataDropGroupBuffer[] buffer)
    {
        var entries = new List<DropEntry>(buffer.Length);
        foreach (var element in buffer)
        {
            // DropTable becomes Group and Trash stays Trash; every other type becomes a plain
            // Item, and ToBuffer maps them back the same way.
            entries.Add(new DropEntry
            {
                Prefab = Core.PrefabName(element.DropItemPrefab), Quantity = element.Quantity, Weight = element.Weight, Kind = element.Type == DropItemType.DropTable ? DropKind.Group : element.Type == DropItemType.Trash ? DropKind.Trash : DropKind.Item
            });
        }

        return entries;
    }

    private static ItemDataDropGroupBuffer[] ToBuffer(Entity group, List<DropEntry> entries)
    {
        var buffer = new List<ItemDataDropGroupBuffer>(entries.Count);
        foreach (var entry in entries)
        {
            // An entry whose prefab name cannot be found is dropped, so the buffer may be shorter
            // than the entries.
            if (Core.TryFindPrefab(entry.Prefab, out var prefab))
            {
                buffer.Add(new ItemDataDropGroupBuffer
                {
                    Entity = group, DropItemPrefab = prefab, Quantity = entry.Quantity, Weight = entry.Weight, Type = entry.Kind == DropKind.Group ? DropItemType.DropTable : entry.Kind == DropKind.Trash ? DropItemType.Trash : DropItemType.Item
                });
            }
        }

        return buffer.ToArray();
    }

    private static void Write(Entity group, ItemDataDropGroupBuffer[] elements)
    {
        var buffer = Core.EntityManager.GetBuffer<ItemDataDropGroupBuffer>(group);
        // Cleared first, so the buffer ends up holding exactly the given elements; an empty array
        // leaves the group empty.
        buffer.Clear();
        foreach (var element in elements)
        {
            buffer.Add(element);
        }
    }
}
