using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Unity.Mathematics;
using UnityEngine;

namespace DeepRising.Server.Fishing;

/// <summary>
/// The fishing places the player has found, kept by biome and saved to disk.
///
/// Every biome can ship with a starting set inside the mod itself (known_spots.json, an embedded resource).
/// The places the player finds are added as they play. Everything that is known, shipped or found, is saved
/// to the mod's data file.
/// </summary>
internal static class KnownSpots
{
    /// <summary>
    /// Shipped and saved places use the same file name: the embedded resource and the data file.
    /// </summary>
    private const string FileName = "known_spots.json";
    /// <summary>
    /// Two places closer than this count as one, so a spot seen again is not stored twice.
    /// </summary>
    private const float SameSpotDistance = 6f;
    private const int MaxSpotsPerBiome = 200;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private sealed class StoredSpot
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    private static Dictionary<string, List<StoredSpot>> _spots;

    /// <summary>
    /// Loaded once, on first use; every member reads and writes through this one dictionary.
    /// </summary>
    private static Dictionary<string, List<StoredSpot>> Spots => _spots ??= Load();

    /// <summary>Every fishing place the mod ships with, over every biome.</summary>
    public static List<float3> BundledPlaces()
    {
        List<float3> places = [];
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(FileName);
            // A build without the embedded resource simply ships no places.
            if (stream == null) return places;

            using StreamReader reader = new(stream);
            foreach (KeyValuePair<string, List<StoredSpot>> biome in Parse(reader.ReadToEnd()))
                foreach (StoredSpot spot in biome.Value) places.Add(new float3(spot.X, spot.Y, spot.Z));
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Could not read the fishing spots that come with the mod: {ex.Message}");
        }
        return places;
    }

    /// <summary>How many places of this biome are stored, shipped or found.</summary>
    public static int StoredCountIn(string biome) => Spots.TryGetValue(biome, out List<StoredSpot> spots) ? spots.Count : 0;

    /// <summary>How many fishing places of this biome are known: the stored ones plus the ones
    /// already living in the water.</summary>
    public static int CountIn(string biome) => PlacesIn(biome).Count;

    /// <summary>Every known fishing place of a biome: the stored ones and any already living in
    /// the water.</summary>
    public static List<float3> PlacesIn(string biome)
    {
        List<float3> places = [];
        if (Spots.TryGetValue(biome, out List<StoredSpot> spots))
            foreach (StoredSpot spot in spots) places.Add(new float3(spot.X, spot.Y, spot.Z));
        // Places currently in the water are added on top of the stored ones, so this count can
        // exceed StoredCountIn.
        places.AddRange(FishingWaters.PlacesIn(biome, Time.timeAsDouble));
        return places;
    }

    /// <summary>
    /// Remember a place of this biome, if it is new. Returns whether it was new.
    /// </summary>
    public static bool Learn(string biome, float3 position)
    {
        if (!Spots.TryGetValue(biome, out List<StoredSpot> spots))
            Spots[biome] = spots = [];
        // A full biome refuses new places rather than replacing old ones.
        if (spots.Count >= MaxSpotsPerBiome) return false; // do not let the file grow without bound

        foreach (StoredSpot spot in spots)
            if (math.distance(new float3(spot.X, spot.Y, spot.Z), position) < SameSpotDistance)
                return false; // the same place, seen again

        spots.Add(new StoredSpot { X = position.x, Y = position.y, Z = position.z });
        // The whole dictionary is rewritten on every new place, shipped places included.
        Save();
        return true;
    }

    /// <summary>
    /// A place of a biome drawn with a roll already made.
    /// </summary>
    public static bool TryPick(string biome, double roll, out float3 position)
    {
        position = default;
        List<float3> places = PlacesIn(biome);
        if (places.Count == 0) return false;
        // The roll is expected in [0, 1); with 4 places, 0.5 gives index 2, and a roll of 1.0
        // would give 4, so it is clamped to 3.
        position = places[Math.Min((int)(roll * places.Count), places.Count - 1)];
        return true;
    }

    private static Dictionary<string, List<StoredSpot>> Load()
    {
        // Biome names match regardless of case once loaded.
        Dictionary<string, List<StoredSpot>> spots = new(StringComparer.OrdinalIgnoreCase);
        string path = DataFiles.PathOf(FileName);

        // A failure to read the saved file is logged, never propagated; the places are learned anew.
        try
        {
            if (File.Exists(path))
                foreach (KeyValuePair<string, List<StoredSpot>> biome in Parse(File.ReadAllText(path)))
                    spots[biome.Key] = biome.Value;
        }
        catch (Exception ex) { Plugin.Logger.LogError($"Could not read {path}; fishing spots will be learned anew: {ex.Message}"); }

        // Then the spots that come with the mod, for every biome that has none of its own.
        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(FileName))
                if (stream != null)
                    using (StreamReader reader = new(stream))
                        foreach (KeyValuePair<string, List<StoredSpot>> biome in Parse(reader.ReadToEnd()))
                            if (!spots.TryGetValue(biome.Key, out List<StoredSpot> known) || known.Count == 0)
                                spots[biome.Key] = biome.Value;
        }
        catch (Exception ex) { Plugin.Logger.LogError($"Could not read the fishing spots that come with the mod: {ex.Message}"); }

        return spots;
    }

    private static Dictionary<string, List<StoredSpot>> Parse(string json)
    {
        // A file holding just null reads as no places.
        return JsonSerializer.Deserialize<Dictionary<string, List<StoredSpot>>>(json, Options) ?? [];
    }

    private static void Save()
    {
        string path = DataFiles.PathOf(FileName);
        try
        {
            // The data folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(Spots, Options));
        }
        catch (Exception ex) { Plugin.Logger.LogError($"Could not write {path}: {ex.Message}"); }
    }
}
