using ProjectM.Shared;
using Stunlock.Core;

namespace DeepRising.Server.Fishing;

/// <summary>
/// Values and prefabs of the game's own fishing that the fishing code works with.
/// </summary>
internal static class VanillaFishing
{
    /// <summary>A drop trigger type under which the fishing drop tables find nothing.</summary>
    public const DropTriggerType SuppressedDropTrigger = (DropTriggerType)7;

    /// <summary>What the game receives when DeepRising decides for the bite.</summary>
    public const float NeverTriggerChance = 0f;

    /// <summary>A trigger chance that always fires.</summary>
    public const float AlwaysTriggerChance = 1f;

    /// <summary>The pair of buffs a cast leaves on the character.</summary>
    public static readonly PrefabGUID TargetBuff = new(-272166760), ReadyBuff = new(1753229314);

    /// <summary>The cast that opens the line and its travel into the water.</summary>
    public static readonly PrefabGUID DrawCast = new(-849143290), DrawTravelToTarget = new(-1130746976);

    /// <summary>The fishing pole.</summary>
    public static readonly PrefabGUID FishingPole = new(1302850112);
}
