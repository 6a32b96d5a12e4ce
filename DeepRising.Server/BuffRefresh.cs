/*
 * Takes the mod's brew and seal buffs off a character at its player's first message after joining,
 * then puts the brews back on with the age they had. OnUserConnected marks the player.
 * OnClientSpoke destroys the buffs and queues each brew in Pending, due half a second later. Tick
 * applies the queued brews through the debug buff event and stores their ages in Ages.
 * OnBrewStarted writes each age onto the new buff when it appears. Tick must be called regularly
 * with a rising clock. With Settings.BuffReport on, it also logs a per-character report and one
 * world report.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Entities;
using Il2CppInterop.Runtime;
using Unity.Collections;
using BepInEx.Logging;
using DeepRising.CustomItems;

namespace DeepRising.Server;

internal static class BuffRefresh
{
    /// <summary>
    /// Delay between taking the buffs off and putting the brews back. A message at now = 100.0
    /// makes the brews due at the first Tick with now &gt;= 100.5.
    /// </summary>
    private const double ReapplySeconds = 0.5;
    /// <summary>
    /// A character's report is written at the first Tick at least four seconds after the message
    /// that triggered the refresh.
    /// </summary>
    private const double ReportSeconds = 4.0;
    /// <summary>
    /// Set once the world report has run, even if it threw, so it is never attempted a second time.
    /// </summary>
    private static bool _worldReported;
    private const double WorldReportSeconds = 30.0;
    /// <summary>
    /// Below zero means not yet scheduled. The first Tick with reporting on sets it to now + 30,
    /// and a later Tick at or past that time runs the report.
    /// </summary>
    private static double _worldReportAt = -1;

    // Players who joined the server and have not sent a message yet.
    private static readonly HashSet<ulong> JustJoined = new();
    /// <summary>
    /// Brews taken off and waiting to be put back, removed by Tick once due.
    /// </summary>
    private static readonly List<PendingBrew> Pending = new();

    /// <summary>
    /// User and Character are needed to build the FromCharacter of the apply event. Age is the
    /// buff's age when it was taken off.
    /// </summary>
    private sealed class PendingBrew
    {
        public Entity User;
        public Entity Character;
        public PrefabGUID Buff;
        public float Age;
        public double DueTime;
    }

    // The age each buff still had on the character, by character and buff prefab. Filled when the buff is taken off
    // and read when it is put back on, because putting a buff on again starts its age over at zero.
    private static readonly Dictionary<(Entity, int), float> Ages = new();

    // Characters whose buffs are to be reported, and when.
    private static readonly List<(Entity Character, double At)> Reports = new();

    /// <summary>A player has joined. Their buffs are refreshed at the first message their client sends.</summary>
    public static void OnUserConnected(ulong platformId) => JustJoined.Add(platformId);

    /// <summary>At a player's first message after joining, takes the mod's brew and seal buffs off the character and
    /// puts the brews on again shortly after, with the age they had.</summary>
    public static void OnClientSpoke(ulong platformId, Entity user, Entity character, double now)
    {
        // Remove is true only the first time, so later messages from the same player do nothing.
        // The mark is spent even when the checks below return early.
        if (!JustJoined.Remove(platformId))
        {
            return;
        }
        if (character.Equals(Entity.Null) || !Core.EntityManager.Exists(character) || !character.Has<BuffBuffer>())
        {
            return;
        }
        if (Settings.BuffReport)
        {
            Reports.Add((character, now + ReportSeconds));
        }

        var removed = 0;
        foreach (var existing in character.ReadAll<BuffBuffer>())
        {
            if (!Core.EntityManager.Exists(existing.Entity))
            {
                continue;
            }
            // Seal buffs are removed but not queued. Only brews are put back here.
            var brew = BrewCatalog.IsBrewBuff(existing.PrefabGuid);
            if (!brew && !IsSealBuff(existing.PrefabGuid))
            {
                continue;
            }
            if (brew)
            {
                // A brew without an Age component is saved with age 0.
                Pending.Add(new PendingBrew
                {
                    User = user, Character = character, Buff = existing.PrefabGuid,
                    Age = existing.Entity.TryRead<Age>(out var age) ? age.Value : 0f,
                    DueTime = now + ReapplySeconds
                });
            }
			DestroyUtility.Destroy(Core.EntityManager, existing.Entity, DestroyDebugReason.TryRemoveBuff, null, 0);
            removed++;
        }
        if (removed > 0)
        {
            // The seals are left to Seals, which is asked to check at the same moment the brews
            // come due. This only happens when something was removed.
            Seals.CheckSoon(now + ReapplySeconds);
            if (Settings.LogFishingEvents)
			{
				Plugin.Logger.LogInfo($"[buff refresh] {removed} buffs of the mod taken off a player who joined, to be put on again");
			}
        }
    }

    /// <summary>Logs the mod's buffs on a character: each buff entity, its prefab, whether its asset differs from the
    /// stock potion's and its conversion state.</summary>
    private static void Report(Entity character)
    {
        var em = Core.EntityManager;
        if (!em.Exists(character) || !character.Has<BuffBuffer>())
        {
            return;
        }
        var prefabs = Core.Server.GetExistingSystemManaged<PrefabCollectionSystem>();
        // The stock potion's GUID is what the report compares every buff against, both by the GUID
        // carried and by the prefab's asset.
        Core.TryFindPrefab(BrewCatalog.SourceBuff, out var brew);
        var prefabEntities = prefabs._PrefabGuidToEntityMap;
        prefabEntities.TryGetValue(brew, out var brewSource);
        Plugin.Logger.LogInfo($"[buff report] source {Describe(brewSource)}");

        foreach (var buff in character.ReadAll<BuffBuffer>())
        {
            if (!em.Exists(buff.Entity))
            {
                continue;
            }
            buff.Entity.TryRead<PrefabGUID>(out var assigned);
            // A buff is reported when it is listed as a brew or seal, or when either its listed
            // GUID or the GUID its entity carries is the stock potion's.
            if (!BrewCatalog.IsBrewBuff(buff.PrefabGuid) && !IsSealBuff(buff.PrefabGuid) &&
                assigned.GuidHash != brew.GuidHash && buff.PrefabGuid.GuidHash != brew.GuidHash)
            {
                continue;
            }
            prefabEntities.TryGetValue(buff.PrefabGuid, out var source);
            prefabs._PrefabDataLookup.TryGetValue(buff.PrefabGuid, out var buffData);
            prefabs._PrefabDataLookup.TryGetValue(brew, out var potionData);
            Plugin.Logger.LogInfo(
                $"[buff report] listed as {Core.PrefabName(buff.PrefabGuid)}: buff {Describe(buff.Entity)}; prefab {Describe(source)}; " +
                $"asset of its own {!buffData.AssetGuid.Equals(potionData.AssetGuid)}, state {prefabs._PrefabLookupMap.GetConversionState(buff.PrefabGuid)}");
        }
    }

    /// <summary>The length of an entity's NetSnapshot buffer and the prefab its first four bytes name.</summary>
    private static unsafe string SnapshotHeader(Entity entity)
    {
        // Reads the first four bytes of the raw NetSnapshot buffer as an int and treats it as a
        // prefab GUID.
        var type = new ComponentType(Il2CppType.Of<ProjectM.Network.NetSnapshot>(), ComponentType.AccessMode.ReadWrite);
        if (!Core.EntityManager.HasComponent(entity, type))
        {
            return "(no buffer)";
        }
        var length = Core.EntityManager.GetBufferLength(entity, type.TypeIndex);
        // Guards the pointer read below. A buffer of 2 bytes is reported as "(2 bytes)" and is not
        // read.
        if (length < 4)
        {
            return $"({length} bytes)";
        }
        var raw = (int*)Core.EntityManager.GetBufferRawRO(entity, type.TypeIndex);
        return $"({length} bytes, naming {Core.PrefabName(new PrefabGUID(*raw))})";
    }

    private static string Describe(Entity entity)
    {
        if (entity.Equals(Entity.Null) || !Core.EntityManager.Exists(entity))
        {
            return "none";
        }
        var guid = entity.TryRead<PrefabGUID>(out var g) ? Core.PrefabName(g) : "no GUID";
        var snapshot = entity.TryRead<NetworkSnapshot>(out var s) ? s.Type.ToString() : "none";
        string components;
        // A failure to count components gives "?" rather than aborting the whole report line.
        try
        {
            components = Core.EntityManager.GetComponentCount(entity).ToString();
        }
        catch (Exception)
        {
            components = "?";
        }
		var prefab = entity.Has<Unity.Entities.Prefab>();
		return $"{entity.Index} carrying {guid}, snapshot {snapshot} {SnapshotHeader(entity)}, {components} components, prefab tag {prefab}";
	}

    /// <summary>
    /// True for the seal set buff or for any single seal's buff, compared by GUID hash.
    /// </summary>
    private static bool IsSealBuff(PrefabGUID guid)
    {
        if (guid.GuidHash == SealCatalog.SetBuffGuid.GuidHash)
        {
            return true;
        }
        foreach (var seal in SealCatalog.All)
        {
            if (seal.BuffGuid.GuidHash == guid.GuidHash)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Counts the mod's buffs and the stock potion buff in the world by the GUID they carry, and describes
    /// the prefabs of the potion and of the first seal. Run once per start.</summary>
    private static void ReportWorld()
    {
        Core.TryFindPrefab(BrewCatalog.SourceBuff, out var brew);
        // Every entity with both Buff and PrefabGUID. The temporary array and the query are
        // disposed in the finally even when counting throws.
        var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppType.Of<Buff>()),
            ComponentType.ReadOnly(Il2CppType.Of<PrefabGUID>()));
        var found = query.ToEntityArray(Allocator.Temp);
        // Sorted, so the logged counts appear in name order, for example "A x2, B x1".
        var byGuid = new System.Collections.Generic.SortedDictionary<string, int>();
        try
        {
            foreach (var entity in found)
            {
                if (!entity.TryRead<PrefabGUID>(out var guid))
                {
                    continue;
                }
                if (guid.GuidHash != brew.GuidHash && !BrewCatalog.IsBrewBuff(guid) && !IsSealBuff(guid))
                {
                    continue;
                }
                var name = Core.PrefabName(guid);
                byGuid[name] = byGuid.TryGetValue(name, out var c) ? c + 1 : 1;
            }
        }
        finally
        {
            found.Dispose();
            query.Dispose();
        }

        var report = new List<string>();
        foreach (var kvp in byGuid)
        {
            report.Add($"{kvp.Key} x{kvp.Value}");
        }
        Plugin.Logger.LogInfo($"[buff report] buffs in the world by the GUID they carry: {(report.Count == 0 ? "none" : string.Join(", ", report))}");
        var prefabs = Core.Server.GetExistingSystemManaged<PrefabCollectionSystem>();
        prefabs._PrefabGuidToEntityMap.TryGetValue(brew, out var potion);
        // Uses the first seal as the sample. An empty seal list throws here, which Tick catches
        // and logs as a warning.
        prefabs._PrefabGuidToEntityMap.TryGetValue(SealCatalog.All[0].BuffGuid, out var seals);
        Plugin.Logger.LogInfo($"[buff report] prefab of the potion: {Describe(potion)}");
        Plugin.Logger.LogInfo($"[buff report] prefab of {SealCatalog.All[0].BuffPrefabName}: {Describe(seals)}");
    }

    /// <summary>
    /// Runs the one-time world report, then the due character reports, then the due brew
    /// reapplications.
    /// </summary>
    public static void Tick(double now)
    {
        if (!_worldReported && Settings.BuffReport)
        {
            if (_worldReportAt < 0)
            {
                _worldReportAt = now + WorldReportSeconds;
            }
            else if (now >= _worldReportAt)
            {
                // The flag is set before the call, so a report that throws is logged once and not
                // retried.
                _worldReported = true;
                try
                {
                    ReportWorld();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning($"[buff report] failed: {e.Message}");
                }
            }
        }
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (var i = Reports.Count - 1; i >= 0; i--)
        {
            if (Reports[i].At > now)
            {
                continue;
            }
            var character = Reports[i].Character;
            Reports.RemoveAt(i);
            try
            {
                Report(character);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[buff report] failed: {e.Message}");
            }
        }
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var pending = Pending[i];
            if (pending.DueTime > now)
            {
                continue;
            }
            // The entry is dropped before the existence check, so a character or user that has
            // left is discarded and not retried.
            Pending.RemoveAt(i);
            if (!Core.EntityManager.Exists(pending.Character) || !Core.EntityManager.Exists(pending.User))
            {
                continue;
            }
            // The age is saved before the buff is applied, so it is already in place when the new
            // buff triggers OnBrewStarted.
            Ages[(pending.Character, pending.Buff.GuidHash)] = pending.Age;
            var from = new FromCharacter { User = pending.User, Character = pending.Character };
            var ev = new ApplyBuffDebugEvent { BuffPrefabGUID = pending.Buff, Who = pending.Character.Read<NetworkId>() };
            Core.Server.GetExistingSystemManaged<DebugEventsSystem>().ApplyBuff(from, ev);
        }
    }

    /// <summary>Carries a brew's saved age over to the buff that has just been put on again, because putting a buff
    /// on starts its age over at zero.</summary>
    public static void OnBrewStarted(Entity buff)
    {
        // Returns at once when no age is saved. The key uses the buff's target, which is the
        // character the age was saved under.
        if (Ages.Count == 0 || !buff.TryRead<Buff>(out var read) || !buff.TryRead<PrefabGUID>(out var guid))
        {
            return;
        }
        var key = (read.Target, guid.GuidHash);
        if (!Ages.TryGetValue(key, out var age))
        {
            return;
        }
        // Removed on use, so only the first restart of that brew on that character gets the saved
        // age. Later starts keep their own age.
        Ages.Remove(key);
        // The saved age is written only when the new buff has an Age component.
        if (buff.Has<Age>())
        {
            buff.Write(new Age { Value = age });
        }
    }
}
