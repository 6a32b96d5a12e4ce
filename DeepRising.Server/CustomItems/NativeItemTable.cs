/*
 * Reads and edits the game's item table in place through raw pointers. The table is a list of item
 * guids plus a hash map from guid to list index, both reached through the ItemKeyLookup component.
 * TryOpen fills a Handle with the two pointers, and every other method works on live memory
 * through that Handle, so edits take effect at once. Append never grows either store, so
 * HasRoomFor must hold before it is called. SelfCheck tests that the list and the map agree, and
 * Sort reorders the list and then repoints every map value to match.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.CustomItems;

/// <summary>
/// The game's item table - the list of every item prefab GUID, and the hash map from GUID to its index
/// in that list. New items are registered by appending to both halves.
/// The ItemKeyLookup singleton holds a pointer to the list and a pointer to the map header.
/// </summary>
internal static class NativeItemTable
{
    public const int NotFound = -1;

    /// <summary>
    /// Handle reads the item pointer at offset 0 of the list header, its length at 8 and its
    /// capacity at 12.
    /// </summary>
    private const int ListLengthOffset = 8;
    private const int ListCapacityOffset = 12;
    /// <summary>
    /// The lookup component holds the list pointer at offset 0 and the map header pointer at this
    /// offset.
    /// </summary>
    private const int ItemToIndexOffset = 8;

    public static unsafe bool TryOpen(World world, out Handle handle)
    {
        handle = default;
        EntityManager entityManager = world.EntityManager;
        var lookupType = new ComponentType(Il2CppType.Of<ItemKeyLookup>(), ComponentType.AccessMode.ReadWrite);

        var builder = new EntityQueryBuilder(Allocator.Temp);
        builder = builder.AddAll(lookupType);
        // IncludeSystems lets the query also match entities that belong to systems.
        builder = builder.WithOptions(EntityQueryOptions.IncludeSystems);
        EntityQuery query = entityManager.CreateEntityQuery(ref builder);
        NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            if (entities.Length == 0)
            {
                return false;
            }

            // Only the first matching entity is used.
            byte* lookup = (byte*)entityManager.GetComponentDataRawRW(entities[0], lookupType.TypeIndex);
            handle.List = *(byte**)lookup;
            handle.Map = *(HashMapHeader**)(lookup + ItemToIndexOffset);
            // Items is read through List, and the && short-circuit reads it only once List is
            // non-null. A false result can leave the handle partly filled.
            return handle.List != null && handle.Map != null && handle.Items != null;
        }
        finally
        {
            // The temporary allocations are disposed on every path, including the early false
            // return.
            entities.Dispose();
            query.Dispose();
            builder.Dispose();
        }
    }

    public static PrefabGUID[] Read(World world)
    {
        if (!TryOpen(world, out Handle table))
        {
            // A table that cannot be opened gives null rather than an empty array.
            return null;
        }

        var items = new PrefabGUID[table.Length];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = table[i];
        }

        return items;
    }

    public static int IndexInList(Handle table, PrefabGUID guid)
    {
        // Linear scan comparing hashes; the first match wins.
        for (int i = 0; i < table.Length; i++)
        {
            if (table[i].GuidHash == guid.GuidHash)
            {
                return i;
            }
        }

        return NotFound;
    }

    public static unsafe int IndexInMap(Handle table, PrefabGUID guid)
    {
        HashMapHeader* map = table.Map;
        // BucketOf masks the hash with BucketCapacity - 1, which is why SelfCheck requires a power
        // of two. For example, hash 0x1234 with 256 buckets lands in bucket 0x34.
        int entry = map->Buckets[BucketOf(map, guid)];
        // The chain walk stops at a negative Next, at an entry outside Capacity, or after Capacity
        // + 1 steps, so a broken or cyclic chain still ends.
        for (int steps = 0; entry >= 0 && entry < map->Capacity && steps <= map->Capacity; steps++)
        {
            if (map->Keys[entry].GuidHash == guid.GuidHash)
            {
                // Values is a raw byte pool; entry n's int value starts at byte n * 4.
                return *(int*)(map->Values + entry * sizeof(int));
            }

            entry = map->Next[entry];
        }

        return NotFound;
    }

    // Null when the list and the map agree, otherwise what is wrong.
    public static unsafe string SelfCheck(Handle table)
    {
        HashMapHeader* map = table.Map;
        // Every read and write treats a value as an int, so any other value size would misread the
        // whole map.
        if (map->SizeOfTValue != sizeof(int))
        {
            return $"map value size is {map->SizeOfTValue}, expected {sizeof(int)}";
        }

        if (map->Count != table.Length)
        {
            return $"map holds {map->Count} entries, list {table.Length}";
        }

        if (!IsPowerOfTwo(map->BucketCapacity))
        {
            return $"bucket capacity {map->BucketCapacity} is not a power of two";
        }

        // Each list index must map back to itself. This check walks one chain per item.
        for (int i = 0; i < table.Length; i++)
        {
            int mapped = IndexInMap(table, table[i]);
            if (mapped != i)
            {
                return $"item at list index {i} is at {mapped} in the map";
            }
        }

        return null;
    }

    public static unsafe bool HasRoomFor(Handle table, int extraItems)
    {
        // Append uses one list slot and one map pool slot per item, so both are checked.
        return table.Length + extraItems <= table.Capacity
            && table.Map->AllocatedIndex + extraItems <= table.Map->Capacity;
    }

    public static unsafe int Append(Handle table, PrefabGUID guid)
    {
        int index = table.Length;
        table.Items[index] = guid;
        *(int*)(table.List + ListLengthOffset) = index + 1;

        HashMapHeader* map = table.Map;
        // New entries always come from the end of the pool (AllocatedIndex); the free list is not
        // consulted.
        int entry = map->AllocatedIndex++;
        int bucket = BucketOf(map, guid);
        map->Keys[entry] = guid;
        *(int*)(map->Values + entry * sizeof(int)) = index;
        // Pushes the entry at the head of its bucket chain. If bucket 5 held entry 9, the new
        // entry's Next becomes 9 and bucket 5 now points at it.
        map->Next[entry] = map->Buckets[bucket];
        map->Buckets[bucket] = entry;
        map->Count++;
        return index;
    }

    public static bool IsSorted(Handle table)
    {
        // Ascending by GuidHash; equal neighbours count as sorted.
        for (int i = 1; i < table.Length; i++)
        {
            if (table[i - 1].GuidHash > table[i].GuidHash)
            {
                return false;
            }
        }

        return true;
    }

    // Sorts the list and points every map entry at its item's new index.
    public static unsafe void Sort(Handle table)
    {
        int length = table.Length;
        var hashes = new int[length];
        for (int i = 0; i < length; i++)
        {
            hashes[i] = table[i].GuidHash;
        }

        // Only hashes are sorted, and each list slot is rebuilt as a PrefabGUID from its hash.
        System.Array.Sort(hashes);

        var newIndex = new Dictionary<int, int>(length);
        for (int i = 0; i < length; i++)
        {
            table.Items[i] = new PrefabGUID(hashes[i]);
            // If a hash occurs twice, the later index overwrites the earlier one.
            newIndex[hashes[i]] = i;
        }

        HashMapHeader* map = table.Map;
        // Walks every bucket chain with the same bounds as IndexInMap and sets each entry's value
        // to its key's sorted position. Keys that are not in the list keep their old value.
        for (int bucket = 0; bucket < map->BucketCapacity; bucket++)
        {
            int entry = map->Buckets[bucket];
            for (int steps = 0; entry >= 0 && entry < map->Capacity && steps <= map->Capacity; steps++)
            {
                if (newIndex.TryGetValue(map->Keys[entry].GuidHash, out int index))
                {
                    *(int*)(map->Values + entry * sizeof(int)) = index;
                }

                entry = map->Next[entry];
            }
        }
    }

    private static unsafe int BucketOf(HashMapHeader* map, PrefabGUID key)
    {
        return key.GuidHash & (map->BucketCapacity - 1);
    }

    private static bool IsPowerOfTwo(int value)
    {
        return value > 0 && (value & (value - 1)) == 0;
    }

    public struct Handle
    {
        internal unsafe byte* List;
        internal unsafe HashMapHeader* Map;

        public unsafe int Length => *(int*)(List + ListLengthOffset);

        public unsafe int Capacity => *(int*)(List + ListCapacityOffset);

        internal unsafe PrefabGUID* Items => *(PrefabGUID**)List;

        public unsafe PrefabGUID this[int index] => Items[index];
    }

    /// <summary>
    /// Read directly through a pointer, so the field order and sizes must match the native header
    /// exactly.
    /// </summary>
    internal struct HashMapHeader
    {
        public unsafe byte* Values;
        public unsafe PrefabGUID* Keys;
        public unsafe int* Next;
        public unsafe int* Buckets;
        public int Count;
        public int Capacity;
        public int Log2MinGrowth;
        public int BucketCapacity;
        public int AllocatedIndex;
        public int FirstFreeIdx;
        public int SizeOfTValue;
    }
}
