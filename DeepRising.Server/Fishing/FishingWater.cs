using System.Collections.Generic;
using DeepRising.Shared;
using Unity.Mathematics;

namespace DeepRising.Server.Fishing;

// A body of water: the places fished in it, and the kind of water that makes it.
internal sealed class FishingWater
{
    public float3 Centre;
    public float Radius;
    public BiomeTable? Table;

    /// <summary>
    /// Recomputed on every read; the table's biome wins, and Region is used only without Table.
    /// </summary>
    public WaterType Type => WaterRules.TypeOf(Places.Count, Table?.Biome ?? Region, WaterBalance.Current);

    public readonly List<float3> Places = new();
    public string Region = string.Empty;
}
