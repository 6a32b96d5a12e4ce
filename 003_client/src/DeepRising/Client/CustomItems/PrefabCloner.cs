using System.Collections.Generic;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.CustomItems;

/// <summary>
/// Derives a new prefab from a live one.
/// </summary>
internal static class PrefabCloner
{
    /// <summary>
    /// When true, clones keep their source's asset guid even when asked for
    /// one of their own.
    /// </summary>
    public static bool ShareSourceAsset;

    private static readonly Dictionary<ulong, Dictionary<int, Entity>> Made = new();
    private static readonly Dictionary<ulong, HashSet<string>> Reported = new();

    /// <summary>
    /// Creates a prefab with a new guid and registers it with the prefab
    /// collection: the guid-to-entity map, the prefab data under the new name
    /// (with an asset guid of its own when ownAsset is set and sharing is off),
    /// and its conversion state.
    /// </summary>
    public static unsafe Entity Clone(World world, Entity source, PrefabGUID sourceGuid, PrefabGUID newGuid,
        string newName, bool ownAsset = false)
    {
        var entityManager = world.EntityManager;
        var lookup = world.GetExistingSystemManaged<ProjectM.PrefabCollectionSystem>();

        var prefab = entityManager.Instantiate(source);
        entityManager.AddComponent(prefab, new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<Prefab>(), ComponentType.AccessMode.ReadWrite));
        var guidType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadWrite);
        *(PrefabGUID*)entityManager.GetComponentDataRawRW(prefab, guidType.TypeIndex) = newGuid;
        lookup._PrefabGuidToEntityMap.TryAdd(newGuid, prefab);

        if (!lookup._PrefabDataLookup.ContainsKey(newGuid))
        {
            lookup._PrefabDataLookup.TryGetValue(sourceGuid, out var data);
            data.AssetName = new FixedString128Bytes(newName);
            if (ownAsset && !ShareSourceAsset)
            {
                data.AssetGuid = new AssetGuid(newGuid.GuidHash, newGuid.GuidHash, newGuid.GuidHash, newGuid.GuidHash);
            }
            lookup._PrefabDataLookup.TryAdd(newGuid, data);
        }

        var conversions = lookup._PrefabLookupMap._ConversionStateLookup;
        if (!conversions.ContainsKey(newGuid))
        {
            conversions.TryAdd(newGuid, AssetConversionState.DraftAsset);
        }

        if (!Made.TryGetValue(world.SequenceNumber, out var perWorld))
        {
            Made[world.SequenceNumber] = perWorld = new();
        }

        perWorld[newGuid.GuidHash] = prefab;
        return prefab;
    }

    /// <summary>
    /// Writes the guid into the first element of the prefab's NetSnapshot
    /// buffer, handing back the value found there in named. Returns false when
    /// the prefab has no such buffer, the buffer is shorter than four elements,
    /// or its first element already holds the guid.
    /// </summary>
    private static unsafe bool NameInSnapshot(EntityManager entityManager, Entity prefab, PrefabGUID guid, out int named)
    {
        named = 0;
        var type = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<NetSnapshot>(), ComponentType.AccessMode.ReadWrite);
        if (!entityManager.HasComponent(prefab, type))
        {
            return false;
        }

        var length = entityManager.GetBufferLength(prefab, type.TypeIndex);
        if (length < sizeof(int))
        {
            return false;
        }

        var guids = (int*)entityManager.GetBufferRawRW(prefab, type.TypeIndex);
        named = guids[0];
        if (named == guid.GuidHash)
        {
            return false;
        }

        guids[0] = guid.GuidHash;
        return true;
    }
}
