using System;
using System.Collections.Generic;
using System.IO;
using DeepRising.Shared;
using ProjectM.Gameplay.Systems;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DeepRising.Server.Fishing
{
//
// The waters of the world where fishing spots lie, each with its places,
// its region and its type: shallow, deep or silver.
//
internal static partial class FishingWaters
{
	// The prefab each fishing spot is made from.
	private const string SpotPrefabName = "Char_Fish_General";

	private static List<FishingWater> _waters;
	private static LootTableFile _tablesAtScan;
	private static double _nextScan;
	private const double RetrySeconds = 15.0;
	private const float WaterMargin = 3f;
	private const string ListFileName = "DeepRising.waters.txt";

	// The list of every water. It is scanned again when the catch tables
	// change, and an empty scan is retried after a while.
	public static List<FishingWater> All(double now)
	{
		// A reference comparison: loading other tables forces a new scan even when the waters are
		// already known.
		var rescan = _waters != null && _tablesAtScan != LootTables.Current;
		// && binds before ||. A non-empty list is kept until the tables change, and an empty one
		// is read again once _nextScan has passed.
		if (_waters == null || rescan || _waters.Count == 0 && now >= _nextScan)
		{
			// This is set before the scan, so a scan that throws also waits RetrySeconds before
			// the next try.
			_nextScan = now + RetrySeconds;
			try
			{
				// Recorded before Scan, so after a failed scan the same tables do not force a
				// rescan on every call.
				_tablesAtScan = LootTables.Current;
				_waters = Scan();

				if (_waters.Count > 0)
				{
					var places = 0;
					var fished = 0;
					foreach (var water in _waters) { places += water.Places.Count; if (water.Table != null) fished++; }
					Plugin.Logger.LogInfo($"[waters] {_waters.Count} waters with {places} places for fishing spots; {fished} lie in a region with a catch table.");

					if (Settings.DumpFishingPrefabs)
						WriteList();
					Audit();
				}
			}
			catch (Exception ex)
			{
				// An empty list here is retried after RetrySeconds, through the empty-list branch
				// above.
				_waters = new List<FishingWater>();
				Plugin.Logger.LogWarning($"[waters] the game's waters could not be read: {ex.Message}");
			}
		}
		return _waters ?? new List<FishingWater>();
	}

	//
	// Checks each table against the waters that are there and reports, by
	// region, how many waters of each type there are.
	//
	private static void Audit()
	{
		if (LootTables.Current == null)
			return;

		var stuck = CatchabilityAudit.Run(LootTables.Current, table =>
		{
			var found = new List<WaterType>();
			foreach (var w in _waters)
				if (w.Table == table)
					found.Add(w.Type);

			// A region with no waters found but with stored spots counts
			// as having shallow water.
			if (found.Count == 0 && KnownSpots.StoredCountIn(table.Biome) > 0)
				found.Add(WaterType.Shallow);

			return found;
		});

		var byRegion = new SortedDictionary<string, int[]>(); // region -> [shallow, deep, silver]
		foreach (var w in _waters)
		{
			// A water without a table is counted under its own region name, or under "no region".
			var region = w.Table?.Biome ?? (w.Region.Length > 0 ? w.Region : "no region");
			if (!byRegion.TryGetValue(region, out var c)) byRegion[region] = c = new int[3];
			// The array has three slots, so each type's numeric value must be 0, 1 or 2, in the
			// order shallow, deep, silver.
			c[(int)w.Type]++;
		}

		var parts = new List<string>();
		foreach (var kv in byRegion)
			parts.Add($"{kv.Key} {kv.Value[0]}/{kv.Value[1]}/{kv.Value[2]}");
		Plugin.Logger.LogInfo($"[waters] shallow/deep/silver waters by region: {string.Join(", ", parts)}");

		if (stuck.Count == 0)
			Plugin.Logger.LogInfo("[waters] every fish of the catch tables can be caught: its region has the water it needs, a rod lands it, and every Legendary fish has a bait that can be caught.");
		else
			foreach (var line in stuck)
				Plugin.Logger.LogWarning($"[waters] cannot be caught - {line}");
	}

	// The water under a position, within a small margin of one of its
	// places - or none.
	public static FishingWater At(float3 position, double now)
	{
		return Near(position, WaterMargin, now);
	}

	//
	// The water nearest to a position, within the given reach of one of
	// its places.
	//
	public static FishingWater Near(float3 position, float reach, double now)
	{
		FishingWater best = null;
		// Only places within reach count. Because of the strict > below, a later place at an equal
		// distance takes over.
		var nearest = reach;
		foreach (var w in All(now))
		{
			// This skips waters whose circle, widened by reach, cannot hold the position. With
			// radius 10 and reach 3, a position 14 from the centre is skipped.
			if (math.distance(w.Centre.xz, position.xz) > w.Radius + reach)
				continue;

			foreach (var p in w.Places)
			{
				var d = math.distance(p.xz, position.xz);
				if (d > nearest) continue;
				nearest = d;
				best = w;
			}
		}
		return best;
	}

	// The type of the water under a position.
	public static WaterType TypeAt(float3 position, double now)
	{
		// Where no water lies within WaterMargin, the position counts as shallow.
		return At(position, now)?.Type ?? WaterType.Shallow;
	}

	private sealed class RegionPolygon
	{
		public string Region;
		public float[] Xs;
		public float[] Zs;
	}

	// Writes every water, one line each, to a list file.
	private static void WriteList()
	{
		var lines = new List<string>
		{
			"region\tx\ty\tz\tplaces\tradius\ttype"
		};
		foreach (var water in _waters)
			lines.Add($"{water.Region}\t{water.Centre.x:F0}\t{water.Centre.y:F1}\t{water.Centre.z:F0}\t{water.Places.Count}\t{water.Radius:F0}\t{water.Type}");
		// The file in the BepInEx root is overwritten by every scan that finds waters.
		File.WriteAllLines(Path.Combine(BepInEx.Paths.BepInExRootPath, ListFileName), lines);
	}

	// The places of every water whose catch table is of the given region.
	public static List<float3> PlacesIn(string biome, double now)
	{
		var result = new List<float3>();
		// Regions are matched without regard to case.
		foreach (var water in All(now))
			if (water.Table != null && string.Equals(water.Table.Biome, biome, StringComparison.OrdinalIgnoreCase))
				result.AddRange(water.Places);
		return result;
	}

}
}
