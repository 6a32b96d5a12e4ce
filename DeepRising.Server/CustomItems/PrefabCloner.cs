using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.CustomItems;

// Builds a custom prefab as a copy of an existing one (Instantiate of the source entity),
// then flips it to a prefab root, gives it our GUID and registers it in the prefab maps so that
// the prefab collection can find it.
internal static class PrefabCloner
{
    // Makes every clone share its source's AssetGuid, even where an own one is asked for.
    public static bool ShareSourceAsset;

    // Every clone: its entity, per world.
    private static readonly Dictionary<ulong, Dictionary<int, Entity>> Made = new();

    /// <summary>
    /// Findings already given, per world, so Audit repeats none of them.
    /// </summary>
    private static readonly Dictionary<ulong, HashSet<string>> Reported = new();

    /// <summary>
    /// Returns the clone and records it under the world and the new GUID hash. Cloning the same
    /// GUID twice repoints that record, while TryAdd keeps the first entity in the prefab map.
    /// </summary>
    public static Entity Clone(World world, Entity source, PrefabGUID sourceGuid, PrefabGUID newGuid, string newName, bool ownAsset = false)
    {
        EntityManager entityManager = world.EntityManager;
        var prefabCollectionSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();

        Entity prefab = entityManager.Instantiate(source);
        // Instantiate leaves the Prefab tag off the copy. Adding it back makes the clone a prefab
        // root, so normal queries skip it.
        entityManager.AddComponent(prefab, new ComponentType(Il2CppType.Of<Prefab>()));

        var guidType = new ComponentType(Il2CppType.Of<PrefabGUID>());
        // Until this write, the copy still carries the source's PrefabGUID.
        unsafe
        {
            *(PrefabGUID*)entityManager.GetComponentDataRawRW(prefab, guidType.TypeIndex) = newGuid;
        }
        prefabCollectionSystem._PrefabGuidToEntityMap.TryAdd(newGuid, prefab);

        // The clone's asset data is the source's under the new name; ownAsset, where wanted,
        // gives the prefab its own AssetGuid instead of sharing the source's.
        if (!prefabCollectionSystem._PrefabDataLookup.ContainsKey(newGuid))
        {
            // If the source has no asset data, data stays default and gets only the name (and the
            // AssetGuid below).
            prefabCollectionSystem._PrefabDataLookup.TryGetValue(sourceGuid, out ConvertedAssetData data);
            data.AssetName = new Unity.Collections.FixedString128Bytes(newName);
            if (ownAsset && !ShareSourceAsset)
            {
                // The new GUID hash fills all four parts of the AssetGuid.
                data.AssetGuid = new AssetGuid(newGuid.GuidHash, newGuid.GuidHash, newGuid.GuidHash, newGuid.GuidHash);
            }

            prefabCollectionSystem._PrefabDataLookup.TryAdd(newGuid, data);
        }

        // Give the clone a conversion state of its own.
        NativeParallelHashMap<PrefabGUID, AssetConversionState> conversionLookup = prefabCollectionSystem._PrefabLookupMap._ConversionStateLookup;
        if (!conversionLookup.ContainsKey(newGuid))
        {
            conversionLookup.TryAdd(newGuid, AssetConversionState.PARTIALLY_MODIFIED_USED);
        }

        // Clones are kept per world sequence number, so two worlds never mix their records.
        if (!Made.TryGetValue(world.SequenceNumber, out Dictionary<int, Entity> made))
        {
            made = new Dictionary<int, Entity>();
            Made[world.SequenceNumber] = made;
        }

        made[newGuid.GuidHash] = prefab;
        return prefab;
    }

    // What changed in the world's clones since the last look: an entity gone, or a network snapshot
    // naming another prefab (named by the clone's own guid again). Each finding is given once.
    public static IEnumerable<string> Audit(World world)
    {
        var findings = new List<string>();
        // A world with no clones has nothing to report.
        if (!Made.TryGetValue(world.SequenceNumber, out Dictionary<int, Entity> made))
        {
            return findings;
        }

        if (!Reported.TryGetValue(world.SequenceNumber, out HashSet<string> reported))
        {
            reported = new HashSet<string>();
            Reported[world.SequenceNumber] = reported;
        }

        EntityManager entityManager = world.EntityManager;
        PrefabLookupMap lookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        foreach (KeyValuePair<int, Entity> clone in made)
        {
            var guid = new PrefabGUID(clone.Key);
            // A missing entity is reported first; only a live clone has its snapshot checked.
            if (!entityManager.Exists(clone.Value))
            {
                Report(lookup, reported, findings, guid, "its entity is gone");
            }
            else if (NameInSnapshot(entityManager, clone.Value, guid, out int named))
            {
                Report(lookup, reported, findings, guid, $"its network snapshot named {named}; now named by its own guid");
            }
        }

        return findings;
    }

    // Rewrites the first word of the clone's NetSnapshot buffer to the new guid.
    // Returns whether it was changed; `named` is the word it held before.
    private static unsafe bool NameInSnapshot(EntityManager entityManager, Entity prefab, PrefabGUID guid, out int named)
    {
        named = 0;
        var netSnapshotType = new ComponentType(Il2CppType.Of<NetSnapshot>());
        // The length is in buffer elements. Fewer than 4 are left unread.
        if (!entityManager.HasComponent(prefab, netSnapshotType) || entityManager.GetBufferLength(prefab, netSnapshotType.TypeIndex) < 4)
        {
            return false;
        }

        var head = (int*)entityManager.GetBufferRawRW(prefab, netSnapshotType.TypeIndex);
        named = *head;

        // Already its own GUID: nothing changed, nothing to report.
        if (named == guid.GuidHash)
        {
            return false;
        }

        *head = guid.GuidHash;
        return true;
    }

    // Adds a finding about `guid` once, by the prefab's name where it has one.
    private static void Report(PrefabLookupMap lookup, HashSet<string> reported, List<string> findings, PrefabGUID guid, string what)
    {
        // When no name comes back, the finding uses the GUID number.
        lookup.TryGetName(guid, out string name);
        string finding = (name ?? guid.GuidHash.ToString()) + ": " + what;
        // Identical text is given once per world. A different earlier value in the snapshot makes
        // a new text, so it is reported again.
        if (reported.Add(finding))
        {
            findings.Add(finding);
        }
    }
}
