/*
 * Feeds game events into the fishing code through Harmony prefixes. Newly spawned buffs are sorted
 * by prefab into session callbacks or brew starts, and started casts of the fishing draw cast
 * notify sessions. FishingScheduler is a Unity component whose Update runs the per-frame ticks of
 * the fishing subsystems in a fixed order and times each stage through FrameTimings. Every entry
 * point returns early until Core.IsReady and logs exceptions instead of rethrowing them. All
 * timestamps come from Time.timeAsDouble.
 */
using System;
using DeepRising.CustomItems;
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using VampireCommandFramework;

namespace DeepRising.Server.Fishing;

internal static class FishingPatches
{
    /// <summary>
    /// Reads the spawn query before the original OnUpdate runs, so it sees the buffs that the
    /// system is about to process.
    /// </summary>
    private static void HandleSpawnedBuffs(EntityQuery query)
    {
        // Skips allocating an array when the query has nothing.
        if (query.IsEmptyIgnoreFilter) return;
        // The temporary array is disposed in finally, even if a callback throws.
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            // One timestamp is shared by all buffs handled in this pass.
            var now = Time.timeAsDouble;
            foreach (var entity in entities)
            {
                // Entities without a PrefabGUID are skipped. Prefabs are compared by GuidHash, and
                // the first matching branch handles the entity.
                if (!entity.TryRead<PrefabGUID>(out var prefab)) continue;
                if (prefab.GuidHash == VanillaFishing.TargetBuff.GuidHash)
                    FishingSessions.OnTargetBuffSpawned(entity, now);
                else if (prefab.GuidHash == VanillaFishing.ReadyBuff.GuidHash)
                    FishingSessions.OnReadyBuffSpawned(entity, now);
                else if (prefab.GuidHash == VanillaFishing.DrawTravelToTarget.GuidHash)
                    FishingSessions.OnTravelToTargetSpawned(entity, now);
                else if (BrewCatalog.IsBrewBuff(prefab))
                    Brews.OnBrewStarted(entity);
            }
        }
        finally { entities.Dispose(); }
    }

    /// <summary>
    /// Returns false when the entity has no PrefabGUID.
    /// </summary>
    private static bool IsPrefab(Entity entity, PrefabGUID prefab)
        => entity.TryRead<PrefabGUID>(out var actual) && actual.GuidHash == prefab.GuidHash;

    [HarmonyPatch(typeof(BuffSystem_Spawn_Server), nameof(BuffSystem_Spawn_Server.OnUpdate))]
    private static class BuffSpawnPatch
    {
        private static void Prefix(BuffSystem_Spawn_Server __instance)
        {
            if (!Core.IsReady) return;
            // The exception is caught inside the prefix, so the original OnUpdate still runs after
            // a failure.
            try { HandleSpawnedBuffs(__instance._Query); }
            catch (Exception error) { Plugin.Logger.LogError($"Fishing buff handling failed: {error}"); }
        }
    }

    [HarmonyPatch(typeof(AbilityRunScriptsSystem), nameof(AbilityRunScriptsSystem.OnUpdate))]
    private static class AbilityCastPatch
    {
        private static void Prefix(AbilityRunScriptsSystem __instance)
        {
            if (!Core.IsReady) return;
            try
            {
                // Only casts whose ability entity is the draw cast prefab notify sessions, and
                // they pass the casting character.
                var started = __instance._OnCastStartedQuery.ToEntityArray(Allocator.Temp);
                try
                {
                    foreach (var entity in started)
                    {
                        var cast = entity.Read<AbilityCastStartedEvent>();
                        if (IsPrefab(cast.Ability, VanillaFishing.DrawCast))
                            FishingSessions.OnDrawCastStarted(cast.Character, Time.timeAsDouble);
                    }
                }
                finally { started.Dispose(); }
            }
            catch (Exception error) { Plugin.Logger.LogError($"Fishing cast handling failed: {error}"); }
        }
    }

}

public class FishingScheduler : MonoBehaviour
{
    /// <summary>
    /// Takes a native pointer, as Il2Cpp-backed components require, and passes it to the base
    /// class.
    /// </summary>
    public FishingScheduler(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Sessions and spots tick only when they have work, and every other stage ticks every frame.
    /// Each stage is timed under its own label. An exception in one stage skips the rest of that
    /// frame, EndFrame included.
    /// </summary>
    private void Update()
    {
        if (!Core.IsReady) return;
        try
        {
            var started = DeepRising.Probe.FrameTimings.Start();
            if (FishingSessions.HasSessions) FishingSessions.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("sessions", started);
            started = DeepRising.Probe.FrameTimings.Start();
            if (FishingSpots.HasPending) FishingSpots.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("spots", started);
            started = DeepRising.Probe.FrameTimings.Start();
            LegendarySites.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("legendary sites", started);
            started = DeepRising.Probe.FrameTimings.Start();
            Hauls.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("hauls", started);
            started = DeepRising.Probe.FrameTimings.Start();
            DeepMonsters.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("deep monsters", started);
            started = DeepRising.Probe.FrameTimings.Start();
            Schools.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("schools", started);
            started = DeepRising.Probe.FrameTimings.Start();
            WaterOutlines.Prepare(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("water outlines", started);
            started = DeepRising.Probe.FrameTimings.Start();
            PlacedSpots.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("placed spots", started);
            started = DeepRising.Probe.FrameTimings.Start();
            RecipeUnlocks.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("recipe unlocks", started);
            started = DeepRising.Probe.FrameTimings.Start();
            BuffRefresh.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("buff refresh", started);
            started = DeepRising.Probe.FrameTimings.Start();
            RefineBonuses.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("refine bonuses", started);
            started = DeepRising.Probe.FrameTimings.Start();
            Seals.Tick(Time.timeAsDouble);
            DeepRising.Probe.FrameTimings.Stop("seals", started);
            // Reached only when no stage threw, and closes the frame's timings under "server".
            DeepRising.Probe.FrameTimings.EndFrame("server");
        }
        catch (Exception error) { Plugin.Logger.LogError($"Fishing tick failed: {error}"); }
    }
}
