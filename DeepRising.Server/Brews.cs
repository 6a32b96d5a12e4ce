/*
 * Ends the other brews on a character when a new one starts, so only one kind of brew is active at
 * a time. The new buff first goes to BuffRefresh, which puts back any age saved while the brew was
 * being reapplied. Then every other live brew buff on the buff's target whose prefab differs from
 * the new one is destroyed.
 */
using Unity.Entities;
using DeepRising.CustomItems;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using System;
using Unity.Collections;

namespace DeepRising.Server;

/// <summary>Brew rules that can only be enforced on the server.</summary>
internal static class Brews
{
    public static void OnBrewStarted(Entity started)
    {
        BuffRefresh.OnBrewStarted(started);
        if (!started.TryRead<Buff>(out var buff) || !Core.EntityManager.Exists(buff.Target))
        {
            return;
        }
        foreach (var existing in buff.Target.ReadAll<BuffBuffer>())
        {
            // Skipped: the new buff itself, anything that is not a brew, entities already gone,
            // and buffs of the same prefab as the new one.
            if (existing.Entity.Equals(started) ||
                !BrewCatalog.IsBrewBuff(existing.PrefabGuid) ||
                !Core.EntityManager.Exists(existing.Entity) ||
                existing.PrefabGuid.GuidHash == started.Read<PrefabGUID>().GuidHash)
            {
                continue;
            }
            DestroyUtility.Destroy(Core.EntityManager, existing.Entity, DestroyDebugReason.TryRemoveBuff, null, 0);
            if (Settings.LogFishingEvents)
            {
				Plugin.Logger.LogInfo($"[brews] {Core.PrefabName(existing.PrefabGuid)} ended by {started.PrefabName()}");
            }
        }
    }
}
