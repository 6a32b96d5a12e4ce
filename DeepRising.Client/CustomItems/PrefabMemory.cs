/*
 * Scans the raw bytes of an entity's unmanaged components and buffers for a prefab guid hash or an
 * Entity reference. It returns the full type name of each component holding a match and, when
 * given a replacement, overwrites the match in place. Find and FindEntity share the same walk and
 * differ only in the value compared and how many bytes they read. ComponentNames lists types
 * without scanning. SizeOf decides which types can be scanned, resolving them through FindType by
 * reflection. Sizes, names and resolved types are cached in static dictionaries that persist
 * across calls and entities.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.CustomItems;

/// <summary>
/// The read side of prefab integrity, for asking "what holds this guid" of an
/// entity's components, and optionally rewriting what is found.
/// </summary>
internal static class PrefabMemory
{
    /// <summary>
    /// Names every component of the entity that holds the guid in one of its
    /// four-byte slots, rewriting each match when replaceWith is given.
    /// </summary>
    public static unsafe List<string> Find(EntityManager entityManager, Entity entity, PrefabGUID guid,
        PrefabGUID? replaceWith = null)
    {
        var hits = new List<string>();
        var types = entityManager.GetComponentTypes(entity, Allocator.Temp);
        try
        {
            foreach (var type in types)
            {
                // Types with an unknown size, or smaller than four bytes, are skipped. This
                // includes the entity's own PrefabGUID component, which SizeOf reports as zero.
                var size = SizeOf(type);
                if (size < GuidSize)
                {
                    continue;
                }

                var whole = size;
                byte* bytes;
                if (type.IsBuffer)
                {
                    // For a buffer, SizeOf gives one element's size, so the scanned span is size
                    // times element count; an empty buffer is skipped.
                    whole = size * entityManager.GetBufferLength(entity, type.TypeIndex);
                    if (whole == 0)
                    {
                        continue;
                    }

                    // The read-write pointer is requested only when rewriting; a plain search
                    // stays read-only.
                    bytes = replaceWith != null
                        ? (byte*)entityManager.GetBufferRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetBufferRawRO(entity, type.TypeIndex);
                }
                else
                {
                    bytes = replaceWith != null
                        ? (byte*)entityManager.GetComponentDataRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetComponentDataRawRO(entity, type.TypeIndex);
                }

                // Steps through the bytes four at a time from the start, so any aligned int equal
                // to the hash counts as a hit, whatever field holds it; a 12-byte component is
                // checked at offsets 0, 4 and 8.
                for (var offset = 0; offset + GuidSize <= whole; offset += GuidSize)
                {
                    if (*(int*)(bytes + offset) != guid.GuidHash)
                    {
                        continue;
                    }

                    // Names was filled by the SizeOf call above for this type; a component is
                    // listed once per matching slot, so it can appear more than once.
                    hits.Add(Names[type.TypeIndex.Value]);
                    if (replaceWith != null)
                    {
                        *(int*)(bytes + offset) = replaceWith.Value.GuidHash;
                    }
                }
            }
        }
        finally
        {
            types.Dispose();
        }

        return hits;
    }

    /// <summary>
    /// The same walk for native Entity references, matched on index and
    /// version, rewriting each match when replaceWith is given.
    /// </summary>
    public static unsafe List<string> FindEntity(EntityManager entityManager, Entity entity, Entity wanted,
        Entity? replaceWith = null)
    {
        var found = new List<string>();
        var components = entityManager.GetComponentTypes(entity, Allocator.Temp);
        try
        {
            foreach (var type in components)
            {
                var size = SizeOf(type);
                if (size < sizeof(Entity))
                {
                    continue;
                }

                var whole = size;
                byte* elements;
                if (type.IsBuffer)
                {
                    whole = size * entityManager.GetBufferLength(entity, type.TypeIndex);
                    if (whole == 0)
                    {
                        continue;
                    }

                    elements = replaceWith != null
                        ? (byte*)entityManager.GetBufferRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetBufferRawRO(entity, type.TypeIndex);
                }
                else
                {
                    elements = replaceWith != null
                        ? (byte*)entityManager.GetComponentDataRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetComponentDataRawRO(entity, type.TypeIndex);
                }

                // Reads an Entity-sized window at every four-byte step, so with an eight-byte
                // Entity a 16-byte component is checked at offsets 0, 4 and 8.
                for (var offset = 0; offset + sizeof(Entity) <= whole; offset += GuidSize)
                {
                    var value = (Entity*)(elements + offset);
                    // Index and version must both match, so a reference to an older entity whose
                    // index was reused is not reported.
                    if (value->Index != wanted.Index || value->Version != wanted.Version)
                    {
                        continue;
                    }

                    found.Add(Names[type.TypeIndex.Value]);
                    if (replaceWith != null)
                    {
                        *value = replaceWith.Value;
                    }
                }
            }
        }
        finally
        {
            components.Dispose();
        }

        return found;
    }

    /// <summary>
    /// Every component the entity carries by managed type name, sorted
    /// ordinally.
    /// </summary>
    public static List<string> ComponentNames(EntityManager entityManager, Entity entity)
    {
        var names = new List<string>();
        var components = entityManager.GetComponentTypes(entity, Allocator.Temp);
        try
        {
            foreach (var type in components)
            {
                // Falls back to the numeric type index when the type has no managed counterpart.
                names.Add(type.GetManagedType()?.FullName ?? type.TypeIndex.Value.ToString());
            }
        }
        finally
        {
            components.Dispose();
        }

        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>
    /// Cached per type index, zeros included, and records the type's name in Names on the first
    /// call.
    /// </summary>
    private static int SizeOf(ComponentType type)
    {
        var index = type.TypeIndex.Value;
        if (Sizes.TryGetValue(index, out var known))
        {
            return known;
        }

        var size = 0;
        var managed = type.GetManagedType()?.FullName;
        Names[index] = managed ?? index.ToString();
        // Only components that are unmanaged, non-shared, non-chunk and non-empty, and that
        // resolve to a value type, get a size. PrefabGUID itself stays at zero, so a search never
        // reports or rewrites the entity's own guid.
        if (managed != null && managed != OwnGuidComponent &&
            !type.IsZeroSized && !type.IsManagedComponent && !type.IsSharedComponent && !type.IsChunkComponent)
        {
            var t = FindType(managed);
            if (t != null && t.IsValueType)
            {
                try
                {
                    // An ArgumentException from sizing leaves the size at 0, so that type is never
                    // scanned.
                    size = System.Runtime.CompilerServices.RuntimeHelpers.SizeOf(t.TypeHandle);
                }
                catch (ArgumentException)
                {
                }
            }
        }

        Sizes[index] = size;
        return size;
    }

    private static Type FindType(string fullName)
    {
        // Misses are cached as null too, so a name with no matching type never triggers a second
        // assembly scan.
        if (TypesByName.TryGetValue(fullName, out var known))
        {
            return known;
        }

        Type found = null;
        // The first loaded assembly that defines the name wins; assemblies that throw during the
        // lookup are skipped.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                found = assembly.GetType(fullName, false);
            }
            catch
            {
                continue;
            }

            if (found != null)
            {
                break;
            }
        }

        TypesByName[fullName] = found;
        return found;
    }

    private static readonly int GuidSize = 4;
    private static readonly string OwnGuidComponent = typeof(PrefabGUID).FullName;
    private static readonly Dictionary<string, Type> TypesByName = new();
    private static readonly Dictionary<int, int> Sizes = new();
    private static readonly Dictionary<int, string> Names = new();
}
