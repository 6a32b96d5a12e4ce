using System.Collections.Generic;
using ProjectM;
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

    /// <summary>
    /// Keyed by world sequence number, then by guid hash. A later clone with the same guid replaces
    /// the earlier entry.
    /// </summary>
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
        var prefabCollectionSystem = world.GetExistingSystemManaged<ProjectM.PrefabCollectionSystem>();

        // Instantiate does not carry the Prefab tag onto the copy, so it is added back to keep the
        // clone a prefab.
        var prefab = entityManager.Instantiate(source);
        entityManager.AddComponent(prefab, new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<Prefab>(), ComponentType.AccessMode.ReadWrite));
        var guidType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadWrite);
        *(PrefabGUID*)entityManager.GetComponentDataRawRW(prefab, guidType.TypeIndex) = newGuid;
        // TryAdd keeps an existing entry, so a repeated newGuid leaves the first entity in this
        // map while Made records the newest.
        prefabCollectionSystem._PrefabGuidToEntityMap.TryAdd(newGuid, prefab);

        if (!prefabCollectionSystem._PrefabDataLookup.ContainsKey(newGuid))
        {
            // If the source has no data, data stays default and the clone gets only the name, plus
            // the asset guid when that applies.
            prefabCollectionSystem._PrefabDataLookup.TryGetValue(sourceGuid, out var data);
            data.AssetName = new FixedString128Bytes(newName);
            if (ownAsset && !ShareSourceAsset)
            {
                // Every part is the guid hash, so hash 42 gives (42, 42, 42, 42).
                data.AssetGuid = new AssetGuid(newGuid.GuidHash, newGuid.GuidHash, newGuid.GuidHash, newGuid.GuidHash);
            }
            prefabCollectionSystem._PrefabDataLookup.TryAdd(newGuid, data);
        }

        var conversions = prefabCollectionSystem._PrefabLookupMap._ConversionStateLookup;
        if (!conversions.ContainsKey(newGuid))
        {
            conversions.TryAdd(newGuid, AssetConversionState.PARTIALLY_MODIFIED_USED);
        }

        if (!Made.TryGetValue(world.SequenceNumber, out var perWorld))
        {
            Made[world.SequenceNumber] = perWorld = new();
        }

        perWorld[newGuid.GuidHash] = prefab;
        return prefab;
    }

    /// <summary>
    /// Checks every clone made in this world and returns what has not been
    /// reported before: a clone whose entity is gone, and one whose NetSnapshot
    /// still named another prefab (it is renamed to its own guid).
    /// </summary>
    public static IEnumerable<string> Audit(World world)
    {
        // Audit writes as well as reads: NameInSnapshot overwrites stale snapshot names.
        var findings = new List<string>();
        if (!Made.TryGetValue(world.SequenceNumber, out var perWorld))
        {
            return findings;
        }

        if (!Reported.TryGetValue(world.SequenceNumber, out var reported))
        {
            Reported[world.SequenceNumber] = reported = new();
        }

        var entityManager = world.EntityManager;
        var lookup = world.GetExistingSystemManaged<ProjectM.PrefabCollectionSystem>()._PrefabLookupMap;
        foreach (var (hash, prefab) in perWorld)
        {
            var guid = new PrefabGUID(hash);
            if (!entityManager.Exists(prefab))
            {
                Report(lookup, reported, findings, guid, "its entity is gone");
            }
            else if (NameInSnapshot(entityManager, prefab, guid, out var named))
            {
                Report(lookup, reported, findings, guid, $"its network snapshot named {named}; now named by its own guid");
            }
        }

        return findings;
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
        // This compares the element count with 4, so a buffer of three elements is skipped.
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

    /// <summary>
    /// Adds a finding about the guid once, by the prefab's name where it has
    /// one.
    /// </summary>
    private static void Report(ProjectM.PrefabLookupMap lookup, HashSet<string> reported, List<string> findings,
        PrefabGUID guid, string what)
    {
        lookup.TryGetName(guid, out string name);
        var finding = (name ?? guid.GuidHash.ToString()) + ": " + what;
        // Findings are deduplicated per world by their exact text, so the same message is returned
        // only once.
        if (reported.Add(finding))
        {
            findings.Add(finding);
        }
    }
}
