using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.CustomItems;

/// <summary>
/// The item registry's two halves.
///
/// ItemKeyLookup wraps two native references, a list of guids and a hash map
/// from guid to index into that list.
/// </summary>
internal static class NativeItemTable
{
    /// <summary>
    /// Raw pointers are copied out once by TryOpen. Nothing here re-reads the component or frees
    /// what the pointers reference.
    /// </summary>
    public struct Handle
    {
        internal unsafe byte* List;
        internal unsafe HashMapHeader* Map;

        public unsafe int Length { get { return *(int*)(List + ListLengthOffset); } }

        public unsafe int Capacity { get { return *(int*)(List + ListCapacityOffset); } }

        /// <summary>
        /// The list header's first 8 bytes hold the pointer to the item array.
        /// </summary>
        internal unsafe PrefabGUID* Items { get { return (PrefabGUID*)*(nint*)List; } }

        public unsafe PrefabGUID this[int index] { get { return Items[index]; } }
    }

    public const int NotFound = -1;

    /// <summary>
    /// List header layout: item pointer at byte 0, length at 8, capacity at 12. The map reference
    /// sits 8 bytes after the list reference in the component.
    /// </summary>
    private const int ListLengthOffset = 8;
    private const int ListCapacityOffset = 12;
    private const int ItemToIndexOffset = 8;

    public static unsafe bool TryOpen(World world, out Handle handle)
    {
        handle = default;
        var entityManager = world.EntityManager;
        var lookup = new ComponentType(Il2CppType.Of<ItemKeyLookup>(), ComponentType.AccessMode.ReadWrite);
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(lookup)
            .WithOptions(EntityQueryOptions.IncludeSystems);
        var query = entityManager.CreateEntityQuery(ref builder);
        var entities = query.ToEntityArray(Allocator.Temp);

        try
        {
            if (entities.Length == 0)
            {
                return false;
            }

            // The component's first 8 bytes are the list reference. The map reference follows at
            // ItemToIndexOffset.
            var raw = (byte*)entityManager.GetComponentDataRawRW(entities[0], lookup.TypeIndex);
            handle.List = *(byte**)raw;
            handle.Map = (HashMapHeader*)(*(nint*)(raw + ItemToIndexOffset));
            // Returns false for any null pointer as well, so a true result means Length, Items and
            // Map can be dereferenced.
            return handle.List != null && handle.Map != null && handle.Items != null;
        }
        finally
        {
            entities.Dispose();
            query.Dispose();
            builder.Dispose();
        }
    }

    /// <summary>
    /// Returns null when no entity has ItemKeyLookup, and an empty array when the list is empty.
    /// </summary>
    public static PrefabGUID[] Read(World world)
    {
        if (!TryOpen(world, out var table))
        {
            return null;
        }

        var guids = new PrefabGUID[table.Length];
        for (var i = 0; i < guids.Length; i++)
        {
            guids[i] = table[i];
        }

        return guids;
    }

    /// <summary>
    /// Only GuidHash is compared, and the first match wins.
    /// </summary>
    public static int IndexInList(Handle table, PrefabGUID guid)
    {
        for (var i = 0; i < table.Length; i++)
        {
            if (table[i].GuidHash == guid.GuidHash)
            {
                return i;
            }
        }

        return NotFound;
    }

    /// <summary>
    /// Finds a guid through the map's own buckets, independently of the scan over
    /// the list, and returns the list index stored as its value.
    /// </summary>
    public static unsafe int IndexInMap(Handle table, PrefabGUID guid)
    {
        var map = table.Map;
        var node = map->Buckets[BucketOf(map, guid)];
        // A negative Next ends the chain. The range check stops out-of-range nodes, and the step
        // bound stops a chain that loops back on itself.
        for (var steps = 0; node >= 0 && node < map->Capacity && steps <= map->Capacity; steps++)
        {
            if (map->Keys[node].GuidHash == guid.GuidHash)
            {
                // Values are ints packed at node * 4 bytes; SelfCheck confirms SizeOfTValue is 4.
                return *(int*)(map->Values + node * sizeof(int));
            }

            node = map->Next[node];
        }

        return NotFound;
    }

    /// <summary>
    /// Checks the layout the writes below rely on: the map's value size, its
    /// count against the list, its bucket capacity, and that every list entry
    /// is found at its own index through the map. Returns null when all hold.
    /// </summary>
    public static unsafe string SelfCheck(Handle table)
    {
        var map = table.Map;
        if (map->SizeOfTValue != sizeof(int))
        {
            return "map value size is " + map->SizeOfTValue + ", expected " + sizeof(int);
        }

        if (map->Count != table.Length)
        {
            return "map holds " + map->Count + " entries, list " + table.Length;
        }

        // BucketOf masks with BucketCapacity - 1, which lands in range only for a power of two;
        // 256 gives mask 255.
        if (!IsPowerOfTwo(map->BucketCapacity))
        {
            return "bucket capacity " + map->BucketCapacity + " is not a power of two";
        }

        for (var i = 0; i < table.Length; i++)
        {
            var found = IndexInMap(table, table[i]);
            if (found != i)
            {
                return "item at list index " + i + " is at " + found + " in the map";
            }
        }

        return null;
    }

    /// <summary>
    /// Whether both the list and the map have room for the given number of
    /// further items.
    /// </summary>
    public static unsafe bool HasRoomFor(Handle table, int extraItems)
    {
        // This compares AllocatedIndex rather than Count against Capacity, because Append always
        // takes the next slot from AllocatedIndex and never reuses freed slots.
        return table.Length + extraItems <= table.Capacity &&
               table.Map->AllocatedIndex + extraItems <= table.Map->Capacity;
    }

    /// <summary>
    /// Writes a guid into the next free list slot and the map, and returns the
    /// list index it was given.
    /// </summary>
    public static unsafe int Append(Handle table, PrefabGUID guid)
    {
        // Callers must first get true from HasRoomFor(table, 1). Nothing here checks room or
        // duplicates, so a guid already present gets a second entry in both halves.
        var index = table.Length;
        table.Items[index] = guid;
        *(int*)(table.List + ListLengthOffset) = index + 1;

        var map = table.Map;
        var slot = map->AllocatedIndex++;
        var bucket = BucketOf(map, guid);

        map->Keys[slot] = guid;
        *(int*)(map->Values + slot * sizeof(int)) = index;
        // The new node is pushed onto the front of its bucket's chain: it links to the old head,
        // then becomes the head.
        map->Next[slot] = map->Buckets[bucket];
        map->Buckets[bucket] = slot;
        map->Count++;

        return index;
    }

    public static bool IsSorted(Handle table)
    {
        // Ascending order with equal neighbours allowed; an empty or one-item list counts as
        // sorted.
        for (var i = 1; i < table.Length; i++)
        {
            if (table[i - 1].GuidHash > table[i].GuidHash)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Orders the list by guid hash and points every map value at its guid's
    /// new list position.
    /// </summary>
    public static unsafe void Sort(Handle table)
    {
        var count = table.Length;
        var hashes = new int[count];
        for (var i = 0; i < count; i++)
        {
            hashes[i] = table[i].GuidHash;
        }
        // Signed order, so -5 comes before 3, matching the signed comparison in IsSorted.
        Array.Sort(hashes);

        var positions = new Dictionary<int, int>(count);
        for (var i = 0; i < count; i++)
        {
            table.Items[i] = new PrefabGUID(hashes[i]);
            // With duplicate hashes the last position wins, so every map entry for that hash
            // points at the later index.
            positions[hashes[i]] = i;
        }

        var map = table.Map;
        // Map keys and chains stay as they are; only the values are rewritten to the new
        // positions.
        for (var bucket = 0; bucket < map->BucketCapacity; bucket++)
        {
            var node = map->Buckets[bucket];
            for (var steps = 0; node >= 0 && node < map->Capacity && steps <= map->Capacity; steps++)
            {
                int position;
                if (positions.TryGetValue(map->Keys[node].GuidHash, out position))
                {
                    *(int*)(map->Values + node * sizeof(int)) = position;
                }

                node = map->Next[node];
            }
        }
    }

    private static unsafe int BucketOf(HashMapHeader* map, PrefabGUID key)
    {
        // Negative hashes still give a bucket in range: -7 with 64 buckets gives 57.
        return key.GuidHash & (map->BucketCapacity - 1);
    }

    private static bool IsPowerOfTwo(int value)
    {
        // Zero and negatives are rejected, and 1 counts.
        return value > 0 && (value & (value - 1)) == 0;
    }

    /// <summary>
    /// The header of the game's native hash map, field for field.
    /// </summary>
    internal struct HashMapHeader
    {
        /// <summary>
        /// Fields are read through a cast pointer, so their order and sizes must match the native
        /// header exactly.
        /// </summary>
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
