using System;
using System.Collections.Generic;
using DeepRising.Shared;
using Stunlock.Core;
using Unity.Entities;


namespace DeepRising.Server;

/// <summary>The server's copy of the bait file.</summary>
internal static class Baits
{
    public static BaitFile? Current { get; private set; }

    /// <summary>Reads baits.json, creating it when it is missing. Empty on success; on failure this keeps the baits
    /// the server already had.</summary>
    public static List<string> Load()
    {
        var errors = new List<string>();
        BaitFile file;
        try
        {
            file = BaitLoader.Parse(DataFiles.ReadOrCreate("baits.json"));
        }
        catch (Exception e)
        {
            // A parse error stops here, leaving Current unchanged.
            errors.Add($"baits.json: {e.Message}");
            return errors;
        }

        // Item prefab names are resolved to GUIDs while the file is validated.
        var guids = new Dictionary<string, PrefabGUID>(StringComparer.OrdinalIgnoreCase);
        // Fish names are checked only once loot tables are loaded; before that every fish is
        // accepted.
        errors.AddRange(BaitValidator.Validate(file, item =>
        {
            if (!Core.TryFindPrefab(item, out var guid))
            {
                return false;
            }
            guids[item] = guid;
            return true;
        }, fish => LootTables.Current is null || LootTables.Current.FindFish(fish) is not null));
        if (errors.Count > 0)
        {
            return errors;
        }

        // The lookup is replaced only after validation passes, so a failed reload leaves both it
        // and Current as they were.
        ItemGuids.Clear();
        foreach (var kvp in guids)
        {
            ItemGuids[kvp.Key] = kvp.Value;
        }
        Current = file;
        return errors;
    }

    public static BaitDefinition? Find(string? id) => string.IsNullOrEmpty(id) ? null : Current?.Find(id);

    /// <summary>
    /// A bait whose item never resolved to a GUID counts as zero.
    /// </summary>
    public static int CountOf(Entity character, BaitDefinition bait) =>
        ItemGuids.TryGetValue(bait.Item, out var item) ? PlayerInventory.CountOf(character, item) : 0;

    /// <summary>Takes one of the bait out of a character's inventory. True when there was one to take.</summary>
    public static bool TrySpend(Entity character, BaitDefinition bait)
    {
        // Counting first means no removal is attempted when the character holds none of the bait.
        if (!ItemGuids.TryGetValue(bait.Item, out var item) || PlayerInventory.CountOf(character, item) < 1)
        {
            return false;
        }
        return Core.GameManager.TryRemoveInventoryItem(character, item, 1);
    }

    private static readonly Dictionary<string, PrefabGUID> ItemGuids = new(StringComparer.OrdinalIgnoreCase);
}
