/*
 * Scans an entity's components as raw memory for a guid or an entity reference and can overwrite
 * every hit. Find and FindEntity visit each component and buffer, get its byte size from SizeOf,
 * and compare every 4-byte-aligned word from its head. Each hit adds the component's name once, so
 * a name repeats when a component holds the value several times. SizeOf resolves a component's
 * type by full name through FindType and caches both its size and its name. Find reads names from
 * that cache, so SizeOf runs for each type before its name is looked up. ComponentNames lists an
 * entity's components without scanning.
 */
using Il2CppInterop.Runtime;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.CustomItems;

/// <summary>
/// Everything in a prefab that references a guid (or an entity).
/// There is no component index, and the guid sits at offset 0 of whichever struct holds it - so every
/// component is scanned at 4-byte stride from its head (only words aligned to the component head are
/// found).
/// </summary>
internal static class PrefabMemory
{
    private static readonly int GuidSize = 4;
    /// <summary>
    /// SizeOf gives this component size 0, so an entity's own PrefabGUID is never reported or
    /// replaced.
    /// </summary>
    private static readonly string OwnGuidComponent = typeof(PrefabGUID).FullName!;

    /// <summary>
    /// Misses are cached as null, so a failed lookup is not repeated.
    /// </summary>
    private static readonly Dictionary<string, Type?> TypesByName = new();

    /// <summary>
    /// Both caches are keyed by TypeIndex.Value and filled together by SizeOf.
    /// </summary>
    private static readonly Dictionary<int, int> Sizes = new();
    private static readonly Dictionary<int, string> Names = new();

    /// <summary>Every word holding <paramref name="guid" />, by component - and replaced with another.</summary>
    public static unsafe List<string> Find(EntityManager entityManager, Entity entity, PrefabGUID guid, PrefabGUID? replaceWith = null)
    {
        var found = new List<string>();
        NativeArray<ComponentType> types = entityManager.GetComponentTypes(entity);
        try
        {
            foreach (ComponentType type in types)
            {
                int size = SizeOf(type);
                // Tags, unsized types and excluded components come back as 0 and are skipped here.
                if (size < GuidSize)
                {
                    continue;
                }

                int length;
                byte* data;
                if (type.IsBuffer)
                {
                    // A buffer's byte length is element size times element count. For example, 3
                    // elements of 12 bytes give 36 bytes, scanned as 9 words.
                    length = size * entityManager.GetBufferLength(entity, type.TypeIndex);
                    if (length == 0)
                    {
                        continue;
                    }

                    // A writable pointer is requested only when a replacement is given; plain
                    // searches read through read-only access.
                    data = replaceWith != null
                        ? (byte*)entityManager.GetBufferRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetBufferRawRO(entity, type.TypeIndex);
                }
                else
                {
                    length = size;
                    data = replaceWith != null
                        ? (byte*)entityManager.GetComponentDataRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetComponentDataRawRO(entity, type.TypeIndex);
                }

                // The stride runs from the head across the whole buffer, so with 12-byte elements
                // each element is tested at its offsets 0, 4 and 8.
                for (int offset = 0; offset + GuidSize <= length; offset += GuidSize)
                {
                    if (*(int*)(data + offset) == guid.GuidHash)
                    {
                        // The name is present because SizeOf has just been called for this type.
                        found.Add(Names[type.TypeIndex.Value]);
                        if (replaceWith != null)
                        {
                            *(int*)(data + offset) = replaceWith.Value.GuidHash;
                        }
                    }
                }
            }
        }
        finally
        {
            types.Dispose();
        }

        return found;
    }

    /// <summary>The same scan for a reference to <paramref name="wanted" /> instead of a guid.</summary>
    public static unsafe List<string> FindEntity(EntityManager entityManager, Entity entity, Entity wanted, Entity? replaceWith = null)
    {
        var found = new List<string>();
        NativeArray<ComponentType> types = entityManager.GetComponentTypes(entity);
        try
        {
            foreach (ComponentType type in types)
            {
                int size = SizeOf(type);
                // An Entity is an 8-byte Index and Version pair, so smaller components cannot hold
                // one.
                if (size < sizeof(Entity))
                {
                    continue;
                }

                int length;
                byte* data;
                if (type.IsBuffer)
                {
                    length = size * entityManager.GetBufferLength(entity, type.TypeIndex);
                    if (length == 0)
                    {
                        continue;
                    }

                    data = replaceWith != null
                        ? (byte*)entityManager.GetBufferRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetBufferRawRO(entity, type.TypeIndex);
                }
                else
                {
                    length = size;
                    data = replaceWith != null
                        ? (byte*)entityManager.GetComponentDataRawRW(entity, type.TypeIndex)
                        : (byte*)entityManager.GetComponentDataRawRO(entity, type.TypeIndex);
                }

                // The 8-byte windows step by 4 and overlap, so each aligned word is tested both as
                // an Index and as a Version.
                for (int offset = 0; offset + sizeof(Entity) <= length; offset += GuidSize)
                {
                    var reference = (Entity*)(data + offset);
                    // Both Index and Version must match; a stale reference to a reused index does
                    // not count.
                    if (reference->Index == wanted.Index && reference->Version == wanted.Version)
                    {
                        found.Add(Names[type.TypeIndex.Value]);
                        if (replaceWith != null)
                        {
                            *reference = replaceWith.Value;
                        }
                    }
                }
            }
        }
        finally
        {
            types.Dispose();
        }

        return found;
    }

    public static List<string> ComponentNames(EntityManager entityManager, Entity entity)
    {
        var names = new List<string>();
        NativeArray<ComponentType> types = entityManager.GetComponentTypes(entity);
        try
        {
            foreach (ComponentType type in types)
            {
                // Types with no managed type are listed by their type index number.
                names.Add(type.GetManagedType()?.FullName ?? type.TypeIndex.Value.ToString());
            }
        }
        finally
        {
            types.Dispose();
        }

        // Ordinal comparison gives an order that does not depend on culture.
        names.Sort(string.CompareOrdinal);
        return names;
    }

    // The unmanaged size of a component as it lies in memory, 0 for tags, managed, shared and chunk components and
    // for anything without a size. Also records the component's name.
    private static int SizeOf(ComponentType type)
    {
        int key = type.TypeIndex.Value;
        if (Sizes.TryGetValue(key, out int known))
        {
            return known;
        }

        // A size of 0 is cached as well, so an excluded or unsized type stays unscanned on later
        // calls.
        int size = 0;
        string? name = type.GetManagedType()?.FullName;
        // The name is recorded before any filtering, so even skipped types have an entry.
        Names[key] = name ?? key.ToString();
        if (name != null && name != OwnGuidComponent && !type.IsZeroSized && !type.IsManagedComponent
            && !type.IsSharedComponent && !type.IsChunkComponent)
        {
            Type? managed = FindType(name);
            if (managed != null && managed.IsValueType)
            {
                try
                {
                    // RuntimeHelpers.SizeOf returns the value type's unmanaged size and throws
                    // ArgumentException for types it cannot size.
                    size = System.Runtime.CompilerServices.RuntimeHelpers.SizeOf(managed.TypeHandle);
                }
                catch (ArgumentException)
                {
                    // no size - left unscanned
                }
            }
        }

        Sizes[key] = size;
        return size;
    }

    private static Type? FindType(string fullName)
    {
        if (TypesByName.TryGetValue(fullName, out Type? cached))
        {
            return cached;
        }

        Type? found = null;
        // Assemblies are searched in the AppDomain's load order, and the first one defining the
        // name wins.
        foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                found = assembly.GetType(fullName);
            }
            catch
            {
                // dynamic and broken assemblies throw on type lookup
            }

            if (found != null)
            {
                break;
            }
        }

        // Null results are cached too.
        TypesByName[fullName] = found;
        return found;
    }
}
