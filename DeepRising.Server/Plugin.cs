/*
 * Sets up a mod on the dedicated server in two stages. Load checks that it runs on the server,
 * binds settings, routes registry logging and tracing, applies every Harmony patch in the
 * assembly, adds the fishing scheduler and registers chat commands. The world-dependent work waits
 * for a postfix on the persistence-load system, which runs OnWorldLoaded once. That method
 * registers custom items and recipes, loads loot tables and baits, and writes optional probe logs
 * and dump files under the BepInEx root. The static Logger and Harmony fields are shared by both
 * stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using DeepRising.CustomItems;
using DeepRising.Server.Commands;
using DeepRising.Server.Fishing;
using DeepRising.Server.Probe;
using DeepRising.Shared;
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using VampireCommandFramework;

namespace DeepRising.Server;

[BepInPlugin("valrenix.deeprising.server", "DeepRising.Server", "0.1.0")]
[BepInDependency("gg.deca.VampireCommandFramework")]
public class Plugin : BasePlugin
{
    private const string ProbeDumpFileName = "DeepRising.probe.txt";
    private const string ItemDumpFileName = "DeepRising.items.txt";
    private const string PrefabNamesFileName = "DeepRising.prefabs.txt";
    private const string TraceFileName = "DeepRising.trace.txt";
    private const string ChainDumpFileName = "DeepRising.chain.txt";

    internal static ManualLogSource Logger;
    internal static Harmony Harmony;

    public override void Load()
    {
        Logger = Log;

        // Outside the server this returns before Harmony is created, so Harmony stays null and
        // Unload relies on its null-conditional call.
        if (Application.productName != "VRisingServer")
        {
            Log.LogWarning($"DeepRising.Server only runs on the dedicated server; skipping on '{Application.productName}'.");
            return;
        }

        Settings.Bind(Path.Combine(Paths.ConfigPath, "DeepRising.cfg"));

        if (Settings.TraceFile)
        {
            string tracePath = Path.Combine(Paths.BepInExRootPath, TraceFileName);
            // Emptying the file at each load keeps only this session's lines, and the sink then
            // appends one line per call.
            File.WriteAllText(tracePath, string.Empty);
            CustomItemRegistry.TraceSink = line => File.AppendAllText(tracePath, line + Environment.NewLine);
        }

        CustomItemRegistry.IsClient = false;
        CustomItemRegistry.Log = line => Log.LogInfo(line);

        Harmony = new Harmony("valrenix.deeprising.server");
        // This also applies WorldLoadedPatch below, which is the only path into OnWorldLoaded.
        Harmony.PatchAll(Assembly.GetExecutingAssembly());

        AddComponent<FishingScheduler>();

        CommandRegistry.Middlewares.Add(new ProbeCommandsSwitch());
        CommandRegistry.RegisterAll();

        Log.LogInfo($"DeepRising.Server 0.1.0 loaded.");
    }

    public override bool Unload()
    {
        Harmony?.UnpatchSelf();
        return true;
    }

    private static void OnWorldLoaded()
    {
        // This runs first because every later step reads Core.Server or Core.EntityManager.
        Core.Initialize();

        // The items first, then their recipes at the stations.
        CustomItemRegistry.Pump(Core.Server);
        CustomItemRegistry.AddRecipesToStations(Core.Server);

        // An incomplete registration is logged but does not stop the rest of the setup.
        if (CustomItemRegistry.IsComplete(Core.Server))
        {
            // Only the final line of the item check is logged, while every recipe line is logged.
            Logger.LogInfo(CustomItemRegistry.Verify(Core.Server).Last());
            foreach (string line in CustomRecipeRegistry.Verify(Core.Server))
                Logger.LogInfo(line);
        }
        else
        {
            Logger.LogError("Custom items are not fully registered; see the lines above. Fish from this mod will not work.");
        }

        RodSwitch.RepairAll();

        // An empty problem list means the table was accepted.
        List<string> problems = LootTables.Load();
        if (problems.Count == 0)
            Logger.LogInfo($"Loot table loaded from {LootTables.FilePath}; fallback biome: '{Settings.FallbackBiome}'.");
        else
            Logger.LogError($"Loot table rejected, fishing stays vanilla until it is fixed:\n- {string.Join("\n- ", problems)}");

        problems = Baits.Load();
        if (problems.Count > 0)
            Logger.LogError($"Baits rejected, none can be used until it is fixed:\n- {string.Join("\n- ", problems)}");

        ServantFish.Apply();

        // The return value is a count of removed zones, and zero logs nothing.
        int strayZones = LegendarySites.RemoveStrayZones();
        if (strayZones > 0)
            Logger.LogInfo($"[legendary spot] took {strayZones} zones of spots that are gone out of the world.");

        // After the loot table, which is what names the zones to probe.
        if (Settings.ProbeRadiationZone)
            ProbeRadiationZone();

        if (!string.IsNullOrWhiteSpace(Settings.DumpPrefabChain))
            PrefabChainDump.Write(Path.Combine(Paths.BepInExRootPath, ChainDumpFileName), Settings.DumpPrefabChain);

        if (Settings.DumpFishingPrefabs)
        {
            FishingPrefabDump.Write(Path.Combine(Paths.BepInExRootPath, ProbeDumpFileName));
            ItemCandidateDump.Write(Path.Combine(Paths.BepInExRootPath, ItemDumpFileName));
            FishingPrefabDump.WriteAllNames(Path.Combine(Paths.BepInExRootPath, PrefabNamesFileName));
        }
    }

    // Builds the radiation zone of every loot entry that has one and logs its radius, debuff,
    // position and the components it carries.
    private static void ProbeRadiationZone()
    {
        // When no table is loaded, the empty fallback list means no zones are built.
        foreach (BiomeTable table in LootTables.Current?.Biomes ?? new())
        foreach (LootEntry fish in table.Fish)
        {
            if (fish.Radiation == null)
                continue;

            // Each zone is built at the world origin, and a null entity is skipped rather than
            // read.
            Entity zone = LegendarySites.MakeZone(fish.Radiation, float3.zero);
            if (zone.Equals(Entity.Null))
                continue;

            var parts = new List<string>();
            var types = Core.EntityManager.GetComponentTypes(zone, Allocator.Temp);
            foreach (var type in types)
                parts.Add(type.GetManagedType()?.Name ?? type.TypeIndex.ToString());
            // The Temp-allocated array is released once its type names are copied into parts.
            types.Dispose();

            // The TryReadFirst result is ignored, so when the component is missing, hitSpheres
            // keeps its default and the logged radius comes from that default.
            zone.TryReadFirst(out RadialZone_Environment_HitSpheres hitSpheres);
            PrefabGUID debuff = zone.Read<RadialZone_Environment_Data>().Debuff;

            // Column c3 of the LocalToWorld matrix holds its translation, so c3.xyz is the zone's
            // position.
            Logger.LogInfo($"[radiation probe] {fish.Id}: zone of {fish.Radiation.Prefab}, radius {hitSpheres.Radius}, debuff {Core.PrefabName(debuff)}, " +
                           $"at {zone.Read<LocalToWorld>().Value.c3.xyz}; parts: {string.Join(", ", parts)}");
        }
    }

    // The world-load work runs once, however often this system updates.
    [HarmonyPatch(typeof(SpawnTeamSystem_OnPersistenceLoad), nameof(SpawnTeamSystem_OnPersistenceLoad.OnUpdate))]
    private static class WorldLoadedPatch
    {
        private static bool _done;

        private static void Postfix()
        {
            if (_done)
                return;
            // The flag is set before the call, so an exception does not cause the work to retry on
            // every later update.
            _done = true;

            try
            {
                OnWorldLoaded();
            }
            catch (Exception e)
            {
                // A throw skips every step after the one that failed, and the full exception is
                // logged.
                Logger.LogError($"Initialization failed: {e}");
            }
        }
    }
}
