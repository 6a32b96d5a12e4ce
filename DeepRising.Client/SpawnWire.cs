using System;
using Stunlock.Core;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;
using HarmonyLib;
using Il2CppInterop.Runtime;
using DeepRising.CustomItems;

namespace DeepRising.Client;

/// <summary>
/// While the setting is on, logs the spawns the server sends for the custom brews and seals, and for the base
/// game's physical power potion buff, each with the name the server uses and the prefab the game finds for it.
/// Off by default so nobody's log grows.
/// </summary>
[HarmonyPatch(typeof(ReceivePacketSystem), nameof(ReceivePacketSystem.OnUpdate))]
internal static class SpawnWire
{
    /// <summary>The most lines written per world, since the same spawns keep arriving with every packet.</summary>
    private const int MaxLines = 40;

    /// <summary>
    /// The sequence number of the world the budget was last counted for. Each new world starts
    /// again at zero.
    /// </summary>
    private static ulong _world;
    private static int _written;

    private static unsafe void Postfix(ReceivePacketSystem __instance)
    {
        if (!ClientSettings.SpawnWireLog)
            return;
        try
        {
            NativeList<ReceivePacketSystem.EntityToSpawn> spawns = __instance._EntitiesToSpawn;
            if (!spawns.IsCreated || spawns.Length == 0)
                return;

            World world = __instance.World;
            if (world.SequenceNumber != _world)
            {
                _world = world.SequenceNumber; // A new world resets the budget.
                _written = 0;
            }
            if (_written >= MaxLines)
                return;

            PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            PrefabLookupMap lookup = prefabs._PrefabLookupMap;
            PrefabGUID warrior = default;
            lookup.TryGetPrefabGuidWithName("AB_Consumable_PhysicalPowerPotion_T01_Buff", ref warrior, false);
            ComponentType guidType = new(Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly);

            // The loop stops as soon as the budget is spent, even partway through a packet's
            // spawns.
            for (int i = 0; i < spawns.Length && _written < MaxLines; i++)
            {
                PrefabGUID guid = spawns[i].PrefabGUID;
                if (guid.GuidHash != warrior.GuidHash && !BrewCatalog.IsBrewBuff(guid) && !IsSeal(guid))
                    continue;

                lookup.TryGetName(guid, out string name);
                string found = "no prefab";
                if (prefabs._PrefabGuidToEntityMap.TryGetValue(guid, out Entity entity)
                    && world.EntityManager.Exists(entity))
                {
                    // Reads the prefab's own PrefabGUID raw. An entity without that component
                    // throws, and the catch below then silences this class until the next world.
                    PrefabGUID carried = *(PrefabGUID*)world.EntityManager.GetComponentDataRawRO(entity, guidType.TypeIndex);
                    lookup.TryGetName(carried, out string carriedName);
                    found = $"prefab entity {entity.Index} carrying {carriedName ?? carried.GuidHash.ToString()}";
                }

                _written++;
                Plugin.Logger.LogInfo($"[spawn wire] the server names {name ?? guid.GuidHash.ToString()} ({guid.GuidHash}); the game finds {found}");
            }
        }
        catch (Exception ex)
        {
            _written = MaxLines; // A broken read must not be retried on every packet forever.
            Plugin.Logger.LogWarning($"[spawn wire] failed: {ex.Message}");
        }
    }

    private static bool IsSeal(PrefabGUID guid)
    {
        // The set bonus buff counts as a seal, as well as each seal's own buff.
        if (guid.GuidHash == SealCatalog.SetBuffGuid.GuidHash)
            return true;
        foreach (SealDefinition seal in SealCatalog.All)
        {
            if (seal.BuffGuid.GuidHash == guid.GuidHash)
                return true;
        }
        return false;
    }
}
