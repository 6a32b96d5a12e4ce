/*
 * Writes diagnostic lines about custom items held in a world's inventories and about the world's
 * item table. The table is hashed slot by slot, so an item order that differs between worlds gives
 * a different hash. Every inventory buffer is then scanned, including those on disabled entities.
 * Each slot holding a catalogued custom item is listed with its table index and, on the client,
 * the name the client's UI would show. Slot lines stop after 60, but the totals in the final line
 * still count every slot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DeepRising.CustomItems;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Probe;

/// <summary>
/// Reads what the client's cache says it holds now and again, and whether the
/// install library's item table agrees with the server's in this world. The
/// mod's own reads and writes are unreadable from the logs, and when the two
/// index orders differ the client counts the wrong item while the server
/// holds the right one.
/// </summary>
internal static class InventoryProbe
{
    private const int MaxSlotLines = 60;
    /// <summary>
    /// These are the 32-bit FNV-1a offset basis and prime.
    /// </summary>
    private const uint FnvOffsetBasis = 2166136261;
    private const uint FnvPrime = 16777619;

    public static List<string> DescribeCustomItems(World world)
    {
        List<string> lines = new();
        EntityManager em = world.EntityManager;
        GameDataSystem data = world.GetExistingSystemManaged<GameDataSystem>();

        PrefabGUID[] table = NativeItemTable.Read(world);
        Dictionary<int, int> tableIndex = new();
        if (table == null)
        {
            lines.Add("item table: none in this world");
        }
        else
        {
            uint hash = FnvOffsetBasis;
            for (int slot = 0; slot < table.Length; slot++)
            {
                // If a guid appears twice, the later slot wins the index.
                tableIndex[table[slot].GuidHash] = slot;
                // FNV-1a applies the XOR before the multiply. The order of items changes the
                // result, so the same items in a different order give a different hash.
                hash = unchecked((hash ^ (uint)table[slot].GuidHash) * FnvPrime);
            }

            bool sorted = true;
            for (int slot = 1; slot < table.Length; slot++)
            {
                // Compares signed hashes in ascending order, so negative guids must come first for
                // the table to count as sorted.
                if (table[slot - 1].GuidHash > table[slot].GuidHash)
                {
                    sorted = false;
                }
            }

            lines.Add($"item table: {table.Length} items, order hash {hash:X8}, sorted by guid: {sorted}");
        }

        ComponentType inventory = ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<InventoryBuffer>());
        // Managed size of the struct, used as the step between slots when the raw buffer is read.
        int size = Marshal.SizeOf<InventoryBuffer>();

        EntityQueryBuilder builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(inventory)
            .WithOptions(EntityQueryOptions.IncludeDisabledEntities);

        EntityQuery query = em.CreateEntityQuery(ref builder);
        // The builder is only needed to create the query, so it is disposed straight away; the
        // query itself is disposed in the finally block.
        builder.Dispose();

        NativeArray<Entity> inventories = query.ToEntityArray(Allocator.Temp);
        try
        {
            int held = 0, amount = 0;
            foreach (Entity owner in inventories)
            {
                int slots = em.GetBufferLength(owner, inventory.TypeIndex);
                unsafe
                {
                    byte* buffer = (byte*)em.GetBufferRawRO(owner, inventory.TypeIndex);
                    for (int slot = 0; slot < slots; slot++)
                    {
                        // Copies each slot out of the read-only raw buffer; this is correct only
                        // while the managed layout of InventoryBuffer matches the native one.
                        InventoryBuffer item = Marshal.PtrToStructure<InventoryBuffer>((IntPtr)(buffer + slot * size));
                        CustomItemDefinition definition = CustomItemCatalog.Find(item.ItemType);
                        if (definition == null)
                        {
                            continue;
                        }

                        held++;
                        amount += item.Amount;
                        // Only the first 60 matches get a line, but held and amount keep counting
                        // past that.
                        if (held <= MaxSlotLines)
                        {
                            string tableSlot = tableIndex.TryGetValue(item.ItemType.GuidHash, out int at) ? at.ToString() : "none";
                            lines.Add($"inventory {owner.Index} slot {slot}: {definition.PrefabName} x{item.Amount}, table index {tableSlot}{DescribeUiName(data, item.ItemType)}");
                        }
                    }
                }
            }

            lines.Add($"{held} slots hold {amount} custom items in {inventories.Length} inventories");
        }
        finally
        {
            inventories.Dispose();
            query.Dispose();
        }

        return lines;
    }

    /// <summary>
    /// The client's own copy of the item's name and icon, which the item
    /// screen and the trade window draw from instead of from the server's.
    /// </summary>
    private static string DescribeUiName(GameDataSystem gameData, PrefabGUID guid)
    {
        if (!CustomItemRegistry.IsClient)
        {
            // Off the client, no UI data is looked up, and nothing is added to the line.
            return "";
        }

        try
        {
            ManagedItemData data = gameData.ManagedDataRegistry.GetOrDefaultWithoutLogging<ManagedItemData>(guid, null);
            // A null result marks an item whose client-side data is missing, so the UI has no name
            // or icon to draw.
            return data == null ? ", UI name: NONE" : $", UI name '{Stunlock.Localization.Localization.Get(data.Name, false)}', icon {data.Icon != null}";
        }
        catch (Exception e)
        {
            // An exception becomes text on the slot's line, so one failing item does not stop the
            // scan.
            return ", UI name check failed: " + e.GetType().Name;
        }
    }
}
