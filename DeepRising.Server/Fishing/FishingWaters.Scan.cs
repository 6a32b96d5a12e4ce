using System.Collections.Generic;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Terrain;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DeepRising.Server.Fishing
{
internal static partial class FishingWaters
{
	// Two places this close or closer lie in the same water.
	private const float SameWaterDistance = 25f;

	//
	// Reads the waters from the world: every fishing spot the game itself
	// keeps is a place, places lying near one another make one water, and
	// a water lies in the region whose outline holds most of its places.
	//
	private static List<FishingWater> Scan()
	{
		var places = GamePlaces();
		var regions = RegionPolygons();

		// Each place joins the water of every earlier place near it.
		var waterOf = new int[places.Count];
		// waterOf is a union-find forest. Each place starts as its own root, and every pair is
		// tested once, so n places cost n(n-1)/2 distance tests.
		for (var i = 0; i < places.Count; i++)
		{
			waterOf[i] = i;
			// Joining carries through chains. Places 20 apart in a row make one water even where
			// its two ends lie 40 apart.
			for (var j = 0; j < i; j++)
				if (math.distance(places[i].xz, places[j].xz) <= SameWaterDistance)
					Join(waterOf, i, j);
		}

		// A water is made for the first place of each root, so a water never has zero places.
		var byRoot = new Dictionary<int, FishingWater>();
		var waters = new List<FishingWater>();
		for (var i = 0; i < places.Count; i++)
		{
			var root = Root(waterOf, i);
			if (!byRoot.TryGetValue(root, out var water))
			{
				byRoot[root] = water = new FishingWater();
				waters.Add(water);
			}
			water.Places.Add(places[i]);
		}

		foreach (var water in waters)
		{
			var sum = float3.zero;
			foreach (var p in water.Places) sum += p;
			// The centre is the mean of the places. The radius is the farthest place from it
			// across the ground, so a water of one place has radius 0.
			water.Centre = sum / water.Places.Count;
			foreach (var p in water.Places)
				water.Radius = math.max(water.Radius, math.distance(p.xz, water.Centre.xz));

			water.Region = RegionOf(water.Places, regions);
			// A water outside every region, or found while no tables are loaded, has no table.
			water.Table = water.Region.Length > 0 ? LootTables.Current?.FindBiome(water.Region) : null;
		}
		return waters;
	}

	/// <summary>
	/// Path halving: each step points a place at its grandparent, which shortens later lookups.
	/// </summary>
	private static int Root(int[] waterOf, int i)
	{
		while (waterOf[i] != i) i = waterOf[i] = waterOf[waterOf[i]];
		return i;
	}

	private static void Join(int[] waterOf, int a, int b)
	{
		// Joining two places that share a root writes the root onto itself and changes nothing.
		waterOf[Root(waterOf, a)] = Root(waterOf, b);
	}

	// Where the game's own fishing spots stand; the ones the plugin placed are left out.
	private static List<float3> GamePlaces()
	{
		var places = new List<float3>();
		// Without the spot prefab no places are found, so the scan yields no waters.
		if (!Core.TryFindPrefab(SpotPrefabName, out PrefabGUID spot))
			return places;

		var query = Core.EntityManager.CreateEntityQuery(new[]
		{
			ComponentType.ReadOnly(Il2CppType.Of<PrefabGUID>()),
			ComponentType.ReadOnly(Il2CppType.Of<Translation>()),
			ComponentType.ReadOnly(Il2CppType.Of<UnitRespawnTime>())
		});
		// The temporary array and the query are both disposed even when a read throws.
		var entities = query.ToEntityArray(Allocator.Temp);
		try
		{
			// Spots the plugin spawned, such as legendary sites, are marked artificial and left
			// out here, so they never become waters.
			foreach (var entity in entities)
				if (entity.Read<PrefabGUID>().GuidHash == spot.GuidHash && !FishingSpots.IsArtificial(entity))
					places.Add(entity.Read<Translation>().Value);
		}
		finally { entities.Dispose(); query.Dispose(); }
		return places;
	}

	// The outline of each region of the world, as the game draws them.
	private static List<RegionPolygon> RegionPolygons()
	{
		var regions = new List<RegionPolygon>();
		var query = Core.EntityManager.CreateEntityQuery(new[]
		{
			ComponentType.ReadOnly(Il2CppType.Of<WorldRegionPolygon>()),
			ComponentType.ReadOnly(Il2CppType.Of<WorldRegionPolygonVertex>())
		});
		var entities = query.ToEntityArray(Allocator.Temp);
		try
		{
			foreach (var entity in entities)
			{
				var vertices = entity.ReadAll<WorldRegionPolygonVertex>();
				var polygon = new RegionPolygon
				{
					Region = entity.Read<WorldRegionPolygon>().WorldRegion.ToString(),
					Xs = new float[vertices.Length],
					Zs = new float[vertices.Length]
				};
				for (var i = 0; i < vertices.Length; i++)
				{
					polygon.Xs[i] = vertices[i].VertexPos.x;
					// A vertex position is two-dimensional; its y holds the world z.
					polygon.Zs[i] = vertices[i].VertexPos.y;
				}
				regions.Add(polygon);
			}
		}
		finally { entities.Dispose(); query.Dispose(); }
		return regions;
	}

	// The region whose outlines hold most of the places, or none.
	private static string RegionOf(List<float3> places, List<RegionPolygon> regions)
	{
		var counts = new Dictionary<string, int>();
		var best = string.Empty;
		foreach (var region in regions)
		{
			// One region may have several outlines. Counts add up across them, and a missing entry
			// starts at 0.
			counts.TryGetValue(region.Region, out var inside);
			foreach (var p in places)
				if (Polygons.Contains(region.Xs, region.Zs, p.x, p.z))
					inside++;
			counts[region.Region] = inside;
			// Only a strictly higher count replaces the best, so on a tie the first region to
			// reach that count keeps it. Where no place lies inside any outline, the result is
			// empty.
			if (inside > 0 && (best.Length == 0 || inside > counts[best]))
				best = region.Region;
		}
		return best;
	}
}
}
