/*
 * Resolves which rod accessory a player's character has on. The chosen accessory's id is kept in
 * the player's stored progress, keyed by platform id. ActiveOf reads that choice and returns it
 * only while the character's inventory still holds the item. TryPutOn records a choice only for an
 * item the character carries, and TakeOff clears it; both save the progress store at once.
 */
#nullable enable

using DeepRising.Shared;
using Stunlock.Core;
using Unity.Entities;

namespace DeepRising.Server;

// The rod accessory a player wears; it only counts while the item is in the inventory.
internal static class Accessories
{
    public static int CountOf(Entity character, Accessory accessory)
    {
        // An item name that resolves to no prefab counts as zero carried, so that accessory can
        // neither be put on nor stay active.
        if (!Core.TryFindPrefab(accessory.Item, out PrefabGUID item))
        {
            return 0;
        }

        return PlayerInventory.CountOf(character, item);
    }

    public static Accessory? ActiveOf(ulong platformId, Entity character)
    {
        Accessory? accessory = AccessoryCatalog.Find(PlayerProgressStore.Get(platformId).Accessory);
        if (accessory is null || CountOf(character, accessory) <= 0)
        {
            return null;
        }

        return accessory;
    }

    public static bool TakeOff(ulong platformId)
    {
        PlayerProgress progress = PlayerProgressStore.Get(platformId);
        // Clearing a choice that is already empty returns false and skips the save.
        if (string.IsNullOrEmpty(progress.Accessory))
        {
            return false;
        }

        progress.Accessory = null;
        PlayerProgressStore.Save(platformId);
        return true;
    }

    public static bool TryPutOn(ulong platformId, Entity character, Accessory accessory)
    {
        // A zero count refuses and leaves any stored choice as it was.
        if (CountOf(character, accessory) == 0)
        {
            return false;
        }

        PlayerProgressStore.Get(platformId).Accessory = accessory.Id;
        PlayerProgressStore.Save(platformId);
        return true;
    }
}
