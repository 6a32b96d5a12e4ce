using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DeepRising.CustomItems;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Client;

// the mod's brews and seals are buffs, and the game shows a buff on its bar through the
// ShowOnBuffBarData on its prefab. each mod buff gets a copy of its prefab's entries with its own
// name, description and icon. buffs already worn keep the data they were given, so they are swept too.
internal static class BrewBuffBar
{
    /// <summary>
    /// the live buffs are swept at most once a second.
    /// </summary>
    private const float SweepSeconds = 1f;
    /// <summary>
    /// at most 20 sweep reports are logged in a session, so the log does not fill with them.
    /// </summary>
    private const int MaxSweepReports = 20;

    private static float _nextSweep;
    private static int _sweepReports;
    /// <summary>
    /// once a sweep throws, this is set and never cleared here, so every later Tick returns at
    /// once.
    /// </summary>
    private static bool _sweepFailed;

    public static void Initialize()
    {
        CustomBrewRegistry.BuffBarWriter = Write;
    }

    public static void Tick()
    {
        if (_sweepFailed || Time.unscaledTime < _nextSweep)
        {
            return;
        }
        // the next time is set before any work, so an early return or a failure still waits a full
        // second.
        _nextSweep = Time.unscaledTime + SweepSeconds;

        try
        {
            var world = BaitState.World;
            if (world == null || !world.IsCreated)
            {
                return;
            }
            // the state of the mod's buffs in the world while the logging is on, written only when it changes.
            if (ClientSettings.BuffStateLog)
            {
                LogBuffsWhenChanged(world);
            }

            // and the live buffs that still carry the old data, checked once a second.
            if (Written.Count == 0)
            {
                return;
            }
            var changed = WriteToLiveBuffs(world);
            // the counter rises only when something changed, so the first 20 sweeps that changed
            // buffs are logged.
            if (changed > 0 && _sweepReports++ < MaxSweepReports)
            {
                Plugin.Verbose($"Buff bar: {changed} buffs on characters given their own name and icon.");
            }
        }
        catch (System.Exception ex)
        {
            _sweepFailed = true;
            Plugin.Logger.LogError($"Buff bar sweep failed: {ex}");
        }
    }

    // the buffs of the mod and the vanilla physical power potion that are in the world right now,
    // each named with its entity index.
    private static string _lastBuffState;

    /// <summary>
    /// returns without logging when the vanilla potion's prefab cannot be found. Disabled buff
    /// entities are included, and the sorted list makes the same set give the same text whatever
    /// the query order.
    /// </summary>
    private static unsafe void LogBuffsWhenChanged(World world)
    {
        var entityManager = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;

        PrefabGUID potion = default;
        if (!prefabs.TryGetPrefabGuidWithName(BrewCatalog.SourceBuff, ref potion, false))
        {
            return;
        }

        var known = new HashSet<int> { potion.GuidHash };
        known.Add(SealCatalog.SetBuffGuid.GuidHash);
        foreach (var brew in BrewCatalog.All)
        {
            known.Add(brew.BuffGuid.GuidHash);
        }
        foreach (var seal in SealCatalog.All)
        {
            known.Add(seal.BuffGuid.GuidHash);
        }

        var guidType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly);
        var buffType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<Buff>(), ComponentType.AccessMode.ReadOnly);
        var builder = new EntityQueryBuilder(Allocator.Temp).AddAll(buffType).AddAll(guidType)
            .WithOptions(EntityQueryOptions.IncludeDisabledEntities);
        var buffQuery = entityManager.CreateEntityQuery(ref builder);
        var buffEntities = buffQuery.ToEntityArray(Allocator.Temp);
        var buffs = new List<string>();
        try
        {
            foreach (var buffEntity in buffEntities)
            {
                // the query requires PrefabGUID, so every entity has the component read here.
                var guid = *(PrefabGUID*)entityManager.GetComponentDataRawRO(buffEntity, guidType.TypeIndex);
                if (known.Contains(guid.GuidHash))
                {
                    prefabs.TryGetName(guid, out var gameName);
                    // the hash stands in when no name comes back; the entity index makes a
                    // reapplied buff count as a change.
                    buffs.Add($"{gameName ?? guid.GuidHash.ToString()}@{buffEntity.Index}");
                }
            }
        }
        finally
        {
            buffEntities.Dispose();
            buffQuery.Dispose();
            builder.Dispose();
        }
        buffs.Sort(string.CompareOrdinal);
        var worn = buffs.Count == 0 ? "none" : string.Join(", ", buffs);
        if (worn == _lastBuffState)
        {
            return;
        }
        _lastBuffState = worn;
        var summary = "buffs of the mod in the world: " + worn;
        Plugin.Logger.LogInfo("[buff state] " + summary);
        File.AppendAllText(
            System.IO.Path.Combine(Paths.BepInExRootPath, StateFileName),
            $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} {summary}{System.Environment.NewLine}");
    }

    /// <summary>
    /// buff guid hash to the one data object written on that buff's prefab; the sweep hands the
    /// same object to each live buff.
    /// </summary>
    private static readonly Dictionary<int, ShowOnBuffBarData> Written = new();

    // the file in the BepInEx folder the buff state is appended to.
    private const string StateFileName = "DeepRising.buffbar.txt";

    /// <summary>
    /// called through CustomBrewRegistry.BuffBarWriter. Written is cleared first, so only buffs
    /// written in this run are swept. Returns a summary such as "3/4 brews".
    /// </summary>
    private static string Write(World world)
    {
        Written.Clear();
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
        var polish = CustomItemRegistry.IsPolish();

        var written = 0;
        PrefabGUID item = default;
        foreach (var brew in BrewCatalog.All)
        {
            if (!prefabs.TryGetPrefabGuidWithName(brew.ItemPrefabName, ref item, false))
            {
                continue;
            }
            var data = registry.GetOrDefaultWithoutLogging<ManagedItemData>(item, null);
            if (data == null)
            {
                continue;
            }
            // the name, description and icon as the brew's item carries them.
            if (WriteEntries(world, brew.BuffGuid, data.Name, data.Description, data.Icon, true))
            {
                written++;
            }
        }
        var sealWritten = 0;

        // the icons of the seals' pieces, which make up the set's icon below.
        var pieces = new List<Sprite>();
        PrefabGUID fish = default;
        foreach (var seal in SealCatalog.All)
        {
            if (!prefabs.TryGetPrefabGuidWithName(seal.FishItemName, ref fish, false))
            {
                continue;
            }
            var fishData = registry.GetOrDefaultWithoutLogging<ManagedItemData>(fish, null);
            if (fishData == null)
            {
                continue;
            }
            // the icon is collected as soon as the fish item is found, even if the seal's entries
            // then cannot be written.
            pieces.Add(fishData.Icon);

            // the seal's name and description put into the localization table under its own keys.
            Localization.LocalizedStrings[seal.NameKey] = SealCatalog.NameOf(seal, polish);
            Localization.LocalizedStrings[seal.DescriptionKey] = SealCatalog.DescriptionOf(seal, Localization.Get(fishData.Name, false), polish);
            // no parameters, so the description is the text just put under the seal's key.
            var description = new LocalizedStringBuilderBase
            {
                Key = new LocalizationKey(seal.DescriptionKey),
                ParameterIndex = 0,
                ParameterCount = 0,
            };
            if (WriteEntries(world, seal.BuffGuid, new LocalizationKey(seal.NameKey), description,
                    fishData.Icon, false))
            {
                sealWritten++;
            }
        }
        var setWritten = false;
        PrefabGUID setItem = default;
        if (prefabs.TryGetPrefabGuidWithName(SealCatalog.SetIconItem, ref setItem, false))
        {
            var setItemData = registry.GetOrDefaultWithoutLogging<ManagedItemData>(setItem, null);
            if (setItemData != null)
            {
                Localization.LocalizedStrings[SealCatalog.SetNameKey] = SealCatalog.SetName(polish);
                Localization.LocalizedStrings[SealCatalog.SetDescriptionKey] = SealCatalog.SetDescription(polish, true);
                var description = new LocalizedStringBuilderBase
                {
                    Key = new LocalizationKey(SealCatalog.SetDescriptionKey),
                    ParameterIndex = 0,
                    ParameterCount = 0,
                };
                // the set's icon quartered from the pieces, the item's own where that cannot be made.
                var icon = CustomIcons.Quartered(SealCatalog.SetIconName, pieces.ToArray()) ?? setItemData.Icon;
                setWritten = WriteEntries(world, SealCatalog.SetBuffGuid, new LocalizationKey(SealCatalog.SetNameKey), description, icon, false);
            }
        }

        // and the buffs that were already on a character when this ran.
        var touched = WriteToLiveBuffs(world);

        return $"buff bar: entries written for {written}/{BrewCatalog.All.Length} brews, "
            + $"{sealWritten}/{SealCatalog.All.Length} seals, the seal set: {setWritten}; "
            + $"{touched} buffs already on characters put right";
    }

    // a copy of each of the prefab's bar entries with the given header, description and icon,
    // set on the prefab and kept for the sweep of the live buffs.
    private static bool WriteEntries(World world, PrefabGUID buffGuid, LocalizationKey header, LocalizedStringBuilderBase description, Sprite icon, bool runsOut)
    {
        var entityManager = world.EntityManager;
        var showType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<ShowOnBuffBarData>(), ComponentType.AccessMode.ReadWrite);
        if (!world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(buffGuid, out var prefab)
            || !entityManager.HasComponent(prefab, showType))
        {
            return false;
        }
        var original = entityManager.GetComponentObject<ShowOnBuffBarData>(prefab);
        if (original == null || original.Entries == null)
        {
            return false;
        }

        var entries = new Il2CppSystem.Collections.Generic.List<ShowOnBuffBarData.Entry>();
        foreach (var entry in original.Entries)
        {
            var copy = entry.MemberwiseClone().Cast<ShowOnBuffBarData.Entry>();
            copy.Header = header;
            copy.Description = description;
            copy.Icon = icon;
            copy.UseParentNameAndDescription = false;
            if (!runsOut)
            {
                // a seal has no lifetime to show.
                copy.DisplayLifetime = false;
                copy.HideLifetimeText = true;
            }
            entries.Add(copy);
        }

        // one object per prefab; the sweep recognises live buffs already given it by its pointer.
        var replaced = new ShowOnBuffBarData { Entries = entries };
        entityManager.SetComponentObject(prefab, showType, replaced);
        Written[buffGuid.GuidHash] = replaced;
        return true;
    }

    // the live buffs of the mod that do not carry the written data get it. returns how many were put right.
    private static unsafe int WriteToLiveBuffs(World world)
    {
        var entityManager = world.EntityManager;
        var showType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<ShowOnBuffBarData>(), ComponentType.AccessMode.ReadWrite);
        var guidType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly);
        var buffType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<Buff>(), ComponentType.AccessMode.ReadOnly);
        var builder = new EntityQueryBuilder(Allocator.Temp).AddAll(buffType).AddAll(guidType).AddAll(
            new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<ShowOnBuffBarData>(), ComponentType.AccessMode.ReadOnly))
            .WithOptions(EntityQueryOptions.IncludeDisabledEntities);
        var query = entityManager.CreateEntityQuery(ref builder);
        var entities = query.ToEntityArray(Allocator.Temp);
        var touched = 0;
        try
        {
            foreach (var entity in entities)
            {
                var guid = *(PrefabGUID*)entityManager.GetComponentDataRawRO(entity, guidType.TypeIndex);
                // buffs the mod did not write, or without the component, are left as they are.
                if (!Written.TryGetValue(guid.GuidHash, out var wanted) || !entityManager.HasComponent(entity, showType))
                {
                    continue;
                }
                var data = entityManager.GetComponentObject<ShowOnBuffBarData>(entity);
                // the native pointers are compared, since each read may hand back a different
                // managed wrapper for the same object.
                if (data != null && data.Pointer == wanted.Pointer)
                {
                    continue;
                }
                entityManager.SetComponentObject(entity, showType, wanted);
                touched++;
            }
        }
        finally
        {
            // the temp array, query and builder are freed even when the loop throws.
            entities.Dispose();
            query.Dispose();
            builder.Dispose();
        }
        return touched;
    }
}
