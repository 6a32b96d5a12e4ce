/*
 * FishingSession is a plain mutable record of one player's current cast: the player, the target
 * buff and spot, the bait, the biome table, the level, the state and its timestamps. CatchSummary
 * pairs a catch result with a delay measured from the bite.
 */
using DeepRising.Shared;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DeepRising.Server.Fishing;

internal sealed class FishingSession
{
    public Entity Character;
    public Entity UserEntity;
    public ulong PlatformId;
    public Entity TargetBuff;
    public Entity Spot;
    public BaitDefinition Bait;
    public PrefabGUID SpotPrefab;
    /// <summary>
    /// Meaningful only when HasSpotPosition is true; otherwise deep monsters fall back to the
    /// character's position.
    /// </summary>
    public float3 SpotPosition;
    public bool HasSpotPosition;
    /// <summary>
    /// A non-null Site prevents a deep monster from starting for this session.
    /// </summary>
    public LegendarySite Site;
    public BiomeTable Table;
    public int Level;
    public FishingBalance Balance;
    public SessionState State;
    public double CastTime;
    public double BiteDueTime;
    public double BiteTime;
    public double HookTime;
    public CatchResult Result;
    public Accessory Accessory;
    public bool InSchool;
    public WaterType Water;
}

internal sealed class CatchSummary
{
    public CatchResult Result;
    public float SecondsAfterBite;
}
