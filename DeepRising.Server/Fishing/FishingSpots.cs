using System;
using System.Collections.Generic;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DeepRising.Server.Fishing;

// Fishing spots give a limited number of catches: after each catch the spot is respawned
// after a while, until its catches run out, unless spots are set to never run out.
internal static class FishingSpots
{
    // A catch count of this means spots never run out.
    public const int UnlimitedCatches = 0;

    // After a missed bite at a school the spot comes back soon if the game removed it.
    // We read whether a spot still stands by asking the game which ones stand, rather than
    // by tracking them.
    private const double MissedBiteReturnSeconds = 12;
    /// <summary>
    /// This distance is used with IsPendingNear, which measures in 3D, and with StandsNear, which
    /// measures only on the xz plane.
    /// </summary>
    private const float SameSpotDistance = 2f;

    public static void ReturnAfterMissedBite(Entity spot, PrefabGUID prefab, float3 position, double now)
    {
        // A player who bites twice spreads two respawns across one spot: settle for one.
        if (IsPendingNear(position, SameSpotDistance)) return;
        // The spot's remaining catches are carried over, and a spot never caught from starts at
        // Settings.SpotCatches. A miss uses up no catch.
        Pending.Add(new PendingSpot
        {
            Prefab = prefab,
            Position = position,
            CatchesLeft = CatchesLeft.TryGetValue(spot, out int left) ? left : Settings.SpotCatches,
            DueTime = now + MissedBiteReturnSeconds,
            OnlyIfGone = true
        });
    }

    /// <summary>
    /// A standing spot is any entity with a prefab, a position and a respawn time whose prefab
    /// matches within the distance. The query and array are disposed even when reading throws.
    /// </summary>
    private static bool StandsNear(PrefabGUID prefab, float3 position, float distance)
    {
        EntityQuery query = Core.EntityManager.CreateEntityQuery(new[]
        {
            ComponentType.ReadOnly(Il2CppType.Of<PrefabGUID>()),
            ComponentType.ReadOnly(Il2CppType.Of<Translation>()),
            ComponentType.ReadOnly(Il2CppType.Of<UnitRespawnTime>())
        });
        NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (Entity entity in entities)
            {
                if (entity.Read<PrefabGUID>().GuidHash != prefab.GuidHash) continue;
                float3 at = entity.Read<Translation>().Value;
                if (math.distance(at.xz, position.xz) <= distance) return true;
            }
        }
        finally { entities.Dispose(); query.Dispose(); }
        return false;
    }

    private struct PendingSpot
    {
        public PrefabGUID Prefab;
        public float3 Position;
        public int CatchesLeft;
        public double DueTime;
        // Respawn only if the spot is no longer standing.
        public bool OnlyIfGone;
    }

    private static readonly List<PendingSpot> Pending = new();
    private static readonly Dictionary<Entity, int> CatchesLeft = new();

    // Spots placed by the plugin rather than the world, so they are not learned as known spots.
    private static readonly HashSet<Entity> Artificial = new();

    public static bool HasPending => Pending.Count > 0;

    public static bool IsPendingNear(float3 position, float distance)
    {
        foreach (PendingSpot pending in Pending)
            if (math.distance(pending.Position, position) <= distance)
                return true;
        return false;
    }

    // Removes pending and standing spots of a prefab within a distance of a point, except
    // those spared. Returns how many standing spots were removed.
    public static int RemoveNear(PrefabGUID prefab, float3 centre, float distance,
        Func<float3, bool> spare)
    {
        // The list is walked backwards so RemoveAt does not shift entries still to be checked.
        for (int i = Pending.Count - 1; i >= 0; i--)
            if (math.distance(Pending[i].Position.xz, centre.xz) <= distance
                && !spare(Pending[i].Position))
                Pending.RemoveAt(i);
        EntityQuery query = Core.EntityManager.CreateEntityQuery(new[]
        {
            ComponentType.ReadOnly(Il2CppType.Of<PrefabGUID>()),
            ComponentType.ReadOnly(Il2CppType.Of<Translation>()),
            ComponentType.ReadOnly(Il2CppType.Of<UnitRespawnTime>())
        });
        NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
        int removed = 0;
        try
        {
            foreach (Entity entity in entities)
            {
                if (entity.Read<PrefabGUID>().GuidHash != prefab.GuidHash) continue;
                var place = entity.Read<Translation>().Value;
                if (math.distance(place.xz, centre.xz) > distance || spare(place)) continue;
                // The destroyed entity's catch count and artificial mark are dropped with it.
                CatchesLeft.Remove(entity);
                Artificial.Remove(entity);
                ProjectM.Shared.DestroyUtility.Destroy(Core.EntityManager, entity);
                removed++;
            }
        }
        finally { entities.Dispose(); query.Dispose(); }
        return removed;
    }

    public static void MarkArtificial(Entity spot) => Artificial.Add(spot);
    public static bool IsArtificial(Entity spot) => Artificial.Contains(spot);

    public static void OnCatch(Entity spot, PrefabGUID prefab, float3 position, double now, bool endless = false)
    {
        // The count moves off the old entity, and the respawned one receives it in Tick.
        int left = CatchesLeft.TryGetValue(spot, out int count) ? count : Settings.SpotCatches;
        CatchesLeft.Remove(spot);

        // With SpotCatches 3, the first catch leaves 2 and queues a respawn. The third catch
        // leaves 0, and the spot does not come back. Unlimited or endless spots never count down.
        bool unlimited = endless || Settings.SpotCatches == UnlimitedCatches;
        if (!unlimited) left--;
        if (!unlimited && left <= 0) return;

        Pending.Add(new PendingSpot
        {
            Prefab = prefab,
            Position = position,
            CatchesLeft = left,
            DueTime = now + Settings.SpotRespawnSeconds
        });
    }

    public static void Tick(double now)
    {
        // Walked backwards for the same reason as the first loop in RemoveNear.
        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            if (Pending[i].DueTime > now) continue;

            PendingSpot due = Pending[i];
            Pending.RemoveAt(i);
            // This is checked at due time: if the game has put the spot back itself, no second one
            // is spawned.
            if (due.OnlyIfGone && StandsNear(due.Prefab, due.Position, SameSpotDistance))
                continue;

            if (TrySpawn(due.Prefab, due.Position, out Entity spot))
            {
                // Stale entries are swept only after a successful spawn, before the new entity's
                // count is added.
                ForgetGoneSpots();
                CatchesLeft[spot] = due.CatchesLeft;
                if (Settings.LogFishingEvents)
                {
                    Plugin.Logger.LogInfo($"[fishing spot] respawned at {due.Position.x:F1}, {due.Position.z:F1}; catches left: " +
                                          $"{(Settings.SpotCatches == UnlimitedCatches ? "unlimited" : due.CatchesLeft.ToString())}");
                }
            }
            // Else: the prefab is unknown. The spot is simply not respawned.
        }
    }

    // Spawns a spot at a position.
    public static bool TrySpawn(PrefabGUID prefabGuid, float3 position, out Entity spot)
    {
        spot = Entity.Null;

        NativeParallelHashMap<PrefabGUID, Entity> map = Core.PrefabCollection._PrefabGuidToEntityMap;
        if (!map.TryGetValue(prefabGuid, out Entity prefab)) return false;

        EntityManager entityManager = Core.EntityManager;
        // The copy starts wherever the prefab sits.
        spot = entityManager.Instantiate(prefab);

        // The prefab may sit at an entirely different place in the world, so the position
        // has to be written everywhere the game reads one.
        spot.Write(new Translation { Value = position });
        if (spot.Has<LocalTransform>())
        {
            var transform = spot.Read<LocalTransform>();
            transform.Position = position;
            spot.Write(transform);
        }
        if (spot.Has<ProjectM.SpawnTransform>())
        {
            var spawn = spot.Read<ProjectM.SpawnTransform>();
            spawn.Position = position;
            spot.Write(spawn);
        }
        if (spot.Has<ProjectM.LastTranslation>())
            spot.Write(new ProjectM.LastTranslation { Value = position });

        return true;
    }

    // Spots that are no longer in the world. Their count must not grow over time.
    private static void ForgetGoneSpots()
    {
        List<Entity>? gone = null;
        foreach (KeyValuePair<Entity, int> pair in CatchesLeft)
        {
            // Gone entities are collected first and removed afterwards, because the dictionary
            // cannot change while being enumerated. The list is created only when something is
            // gone.
            if (!Core.EntityManager.Exists(pair.Key)) (gone ??= new List<Entity>()).Add(pair.Key);
        }

        if (gone == null) return;
        foreach (Entity entity in gone) CatchesLeft.Remove(entity);
    }
}
