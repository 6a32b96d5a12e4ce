using System.Collections.Generic;
using DeepRising.Shared;
using Unity.Entities;
using Unity.Mathematics;

namespace DeepRising.Server.Fishing;

/// <summary>
/// Timing for one effect of a site, kept by effect name in LegendarySite.Effects.
/// </summary>
internal sealed class EffectTurn
{
    public double NextAt;
    public int Pending;
    public double StartedAt;
}

/// <summary>
/// A legendary fish of a biome: where it is, the entity spawned for it, and the fight or haul
/// running on it.
/// </summary>
internal sealed class LegendarySite
{
    public BiomeTable Table;
    public LootEntry Legend;

    /// <summary>Where the fish is.</summary>
    public float3 Position;
    /// <summary>The place the search is centred on.</summary>
    public float3 SearchCentre;
    public double ExpiresAt;

    /// <summary>The fish: Entity.Null until it appears, then the spawned entity.</summary>
    public Entity Spot;
    public double NextSpawnAt;
    public int Catches;
    public bool AppearEffectsDone;
    /// <summary>
    /// One timing record per effect name, so each effect keeps its own schedule.
    /// </summary>
    public readonly Dictionary<string, EffectTurn> Effects = new();

    /// <summary>The radiation aura around a spawned fish - Entity.Null when none is active.</summary>
    public Entity Radiation = Entity.Null;

    /// <summary>The fight while the player has the fish on its health bar; null otherwise.</summary>
    public LegendFightState Fight;

    /// <summary>The haul the fish trap is running for this fish, if any.</summary>
    public HaulSession Haul;

    public bool Sure;

    /// <summary>True while a fight or a haul is running on this fish.</summary>
    public bool Busy => Fight != null || Haul != null;
}
