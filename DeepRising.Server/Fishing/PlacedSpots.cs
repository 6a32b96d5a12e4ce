/*
 * Keeps a fishing spot at each bundled place, checking at most once every ten seconds. The first
 * Tick loads the places; every check then gathers the spot prefab's current positions and skips
 * any place with a spot or a pending spawn within 4 units. On the first completed round an empty
 * place is filled at once. Later, a place is first stamped with the time it was seen empty and is
 * filled only after it has stayed empty for the configured rest.
 */
using System.Collections.Generic;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;

namespace DeepRising.Server.Fishing;

/// <summary>Fishing spots kept at the bundled places. On the first round every
/// empty place gets its spot; after that a place that stays empty gets one back
/// once it has rested long enough.</summary>
internal static class PlacedSpots
{
    private static bool _firstRound = true;
    /// <summary>
    /// EmptySince of 0 means the place is not yet known to be empty; any sighting of a spot resets
    /// it to 0.
    /// </summary>
    private sealed class Place { public float3 Position; public double EmptySince; }

    private const string SpotPrefabName = "Char_Fish_General";
    private const double TickSeconds = 10;
    private const float SamePlaceDistance = 4;

    private static List<Place> _places;
    private static double _nextTick;

    public static void Tick(double now)
    {
        if (now < _nextTick) return;
        // With a call at now = 3, the next check runs at the first call with now of 13 or more.
        _nextTick = now + TickSeconds;

        if (_places == null)
        {
            _places = new List<Place>();
            foreach (float3 place in KnownSpots.BundledPlaces()) _places.Add(new Place { Position = place });
            Plugin.Logger.LogInfo($"[placed spots] {_places.Count} places are kept with a fishing spot.");
        }
        // Returning here skips clearing _firstRound, so the immediate fill waits until the prefab
        // is found.
        if (_places.Count == 0 || !Core.TryFindPrefab(SpotPrefabName, out var prefab)) return;

        var positions = SpotPositions(prefab);
        int put = 0;
        foreach (var place in _places)
        {
            if (IsNear(positions, place.Position) || FishingSpots.IsPendingNear(place.Position, SamePlaceDistance))
            { place.EmptySince = 0; continue; }
            if (!_firstRound)
            {
                // With a stamp at 100 and a rest of 300, the spot comes back on the first check at
                // or after 400.
                if (place.EmptySince == 0) { place.EmptySince = now; continue; }
                if (now - place.EmptySince < Settings.PlacedSpotRestSeconds) continue;
            }
            // A failed spawn keeps EmptySince, so the place is tried again on the next check.
            if (FishingSpots.TrySpawn(prefab, place.Position, out var spot))
            {
                FishingSpots.MarkArtificial(spot);
                place.EmptySince = 0;
                put++;
            }
        }
        _firstRound = false;
        if (put > 0 && Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[placed spots] {put} fishing spots put in place.");
    }

    private static bool IsNear(List<float3> positions, float3 place)
    {
        foreach (var position in positions)
            if (math.distance(position, place) <= SamePlaceDistance) return true;
        return false;
    }

    private static List<float3> SpotPositions(PrefabGUID prefab)
    {
        var positions = new List<float3>();
        // Only entities that also carry UnitRespawnTime are counted as spots.
        var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>()),
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<Unity.Transforms.Translation>()),
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<UnitRespawnTime>()));
        var entities = query.ToEntityArray(Unity.Collections.Allocator.Temp);
        try
        {
            foreach (var entity in entities)
                if (entity.Read<PrefabGUID>().GuidHash == prefab.GuidHash)
                    positions.Add(entity.Read<Unity.Transforms.Translation>().Value);
        }
        finally { entities.Dispose(); query.Dispose(); }
        return positions;
    }
}
