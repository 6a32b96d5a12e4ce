/*
 * Maps item prefab hashes to fishing pole tiers and reports the tiers a character holds. The
 * lookup is built once, on first use: the default pole gets tier 1, each catalog rod gets its own
 * tier, and anything unlisted counts as 0. BestTierOf and TiersCarriedBy both check the wielded
 * weapon and then the main inventory, scoring each item through TierOf. NameOf turns a tier back
 * into a display name.
 */
using System;
using System.Collections.Generic;
using DeepRising.Shared;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Entities;

namespace DeepRising.Server;

/// <summary>
/// Fishing pole tiers by item: 0 is no pole, 1 the default pole, higher ones come from the rod catalog.
/// </summary>
internal static class Rods
{
    private const int MainInventoryIndex = 0;

    /// <summary>
    /// Stays null until first read. Prefabs that cannot be found are left out, so they score 0.
    /// </summary>
    private static Dictionary<int, int> _tiersByGuid;

    private static Dictionary<int, int> TiersByGuid => _tiersByGuid ??= BuildTiers();

    private static Dictionary<int, int> BuildTiers()
    {
        Dictionary<int, int> byGuid = new();

        if (Core.TryFindPrefab(RodCatalog.BaseItem, out PrefabGUID defaultRod))
        {
            byGuid[defaultRod.GuidHash] = 1;
        }

        foreach (RodItem rod in RodCatalog.All)
        {
            if (Core.TryFindPrefab(rod.Item, out PrefabGUID item))
            {
                // Catalog rods are written after the default pole, so a catalog rod with the same
                // hash replaces tier 1.
                byGuid[item.GuidHash] = rod.Tier;
            }
        }

        return byGuid;
    }

    /// <summary>0 = not a pole, 1 = default, higher = better.</summary>
    public static int TierOf(PrefabGUID item)
    {
        // An item missing from the map, such as a sword, returns 0.
        return TiersByGuid.TryGetValue(item.GuidHash, out int tier) ? tier : 0;
    }

    /// <summary>The best pole a character carries, wielded or in bags. Never below 1: everyone casts with something.</summary>
    public static int BestTierOf(Entity character)
    {
        int best = 0;

        if (character.TryRead(out Equipment equipment))
        {
            // The slot may be empty or hold a destroyed entity, so both cases are checked before
            // the prefab is read.
            Entity weapon = equipment.WeaponSlot.SlotEntity.GetEntityOnServer();

            if (!weapon.Equals(Entity.Null) && Core.EntityManager.Exists(weapon) &&
                weapon.TryRead(out PrefabGUID wielded))
            {
                best = TierOf(wielded);
            }
        }

        if (InventoryUtilities.TryGetInventoryEntity(Core.GameManager, character, out Entity bags, MainInventoryIndex))
        {
            InventoryBuffer[] items = bags.ReadAll<InventoryBuffer>();

            foreach (InventoryBuffer item in items)
            {
                // Bag items only raise the best tier. A tier-2 rod in the bags beats a wielded
                // tier-1 pole and gives 2.
                best = Math.Max(best, TierOf(item.ItemType));
            }
        }

        // A character with no pole at all still gets 1.
        return Math.Max(best, 1);
    }

    /// <summary>Every tier a character carries, wielded or in bags.</summary>
    public static HashSet<int> TiersCarriedBy(Entity character)
    {
        // Unlike BestTierOf, this has no floor of 1. The set is empty when nothing is carried, and
        // duplicate rods collapse into one entry.
        HashSet<int> tiers = new();

        if (character.TryRead(out Equipment equipment))
        {
            Entity weapon = equipment.WeaponSlot.SlotEntity.GetEntityOnServer();

            if (!weapon.Equals(Entity.Null) && Core.EntityManager.Exists(weapon) &&
                weapon.TryRead(out PrefabGUID wielded) && TierOf(wielded) > 0)
            {
                tiers.Add(TierOf(wielded));
            }
        }

        if (InventoryUtilities.TryGetInventoryEntity(Core.GameManager, character, out Entity bags, MainInventoryIndex))
        {
            InventoryBuffer[] items = bags.ReadAll<InventoryBuffer>();

            foreach (InventoryBuffer item in items)
            {
                if (TierOf(item.ItemType) > 0)
                {
                    tiers.Add(TierOf(item.ItemType));
                }
            }
        }

        return tiers;
    }

    public static string NameOf(int tier, string language)
    {
        RodItem rod = RodCatalog.Find(tier);

        if (rod != null)
        {
            return rod.NameIn(language);
        }

        // This fallback is used when the catalog has no rod for this tier.
        return Messages.IsPolish(language) ? "Wędka" : "Fishing Pole";
    }
}
