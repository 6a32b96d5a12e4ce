/*
 * Counts how many of one item a character holds by adding up the stack amounts in its main
 * inventory. Returns 0 when no inventory entity is found, and changes nothing.
 */
using ProjectM;
using ProjectM.Gameplay.Systems;
using Stunlock.Core;
using Unity.Entities;

namespace DeepRising.Server;

// Reading a player's bag without touching it.
internal static class PlayerInventory
{
    private const int MainInventoryIndex = 0;

    public static int CountOf(Entity character, PrefabGUID item)
    {
        if (!InventoryUtilities.TryGetInventoryEntity(Core.GameManager, character, out Entity inventory, MainInventoryIndex))
        {
            return 0;
        }
        int have = 0;
        foreach (InventoryBuffer buffer in inventory.ReadAll<InventoryBuffer>())
        {
            // Matches on the GUID hash, so split stacks of the same item add up.
            if (buffer.ItemType.GuidHash == item.GuidHash)
            {
                have += buffer.Amount;
            }
        }
        return have;
    }
}
