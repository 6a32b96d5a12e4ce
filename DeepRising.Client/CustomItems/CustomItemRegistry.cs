/*
 * Registers a catalog of custom items into each ECS world in stages, driven by a Harmony prefix
 * that calls Pump before every PrefabCollectionSystem update. Pump keeps a WorldProgress record
 * per world sequence number and moves it forward one stage at a time. The stages are: clone the
 * item prefabs and repoint their ItemData, register brews, register recipe prefabs, append the
 * custom guids to the native item table and sort it, then, on a client, add names, icons and
 * descriptions. A stage whose prerequisites are missing returns early and is retried on the next
 * update; an exception in the main stages marks the world failed, while a brew exception only
 * stops brews. Once a world is complete, each update re-checks the item table and restores it if
 * the game has changed it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DeepRising.CustomItems;
using DeepRising.Probe;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.CustomItems;

/// <summary>
/// All state is static and keyed by World.SequenceNumber, so one registry serves every world in the
/// process; no member takes a lock.
/// </summary>
internal static class CustomItemRegistry
{
    /// <summary>
    /// TryExtendItemTable compares this with the table's length minus the custom guids already in
    /// it; the table is only written when the two are equal, otherwise a wait reason is returned.
    /// </summary>
    public const int KnownVanillaItemCount = 1083;
    private const string PolishLanguage = "polish";
    private const string EnglishLanguage = "english";
    /// <summary>
    /// Prefab whose description text TryBuildFeedDescription uses as a template, filling its
    /// {min}/{max} and {MiseryMin}/{MiseryMax} placeholders.
    /// </summary>
    private const string FeedDescriptionSourceItem = "FakeItem_FeedPrisoner_GoldenRiverBass";
    /// <summary>
    /// Converts between stored fractions and shown percentages: 0.25 times 100 shows as 25%, and a
    /// BloodQualityBonus of 15 divided by 100 is written to FeedPrisoner as 0.15.
    /// </summary>
    private const float PercentPerUnit = 100f;
    /// <summary>
    /// Prefab whose FeedPrisoner component supplies the blood quality success and fail buffs copied
    /// into clones that raise blood quality.
    /// </summary>
    private const string BloodChangeBuffSourceItem = "FakeItem_FeedPrisoner_Corrupted";

    /// <summary>
    /// When false, Pump extends the table without waiting for an announcement, marks names done
    /// without registering any, skips tech names and client brew data, and Verify skips its name
    /// and icon checks.
    /// </summary>
    public static bool IsClient;
    /// <summary>
    /// Optional hook for an item's icon; IconOf uses the source's icon when this is null, returns
    /// null or throws.
    /// </summary>
    public static Func<CustomItemDefinition, Sprite, Sprite> IconProvider;
    /// <summary>
    /// Receives every Trace line, and through Report every report line as well; null turns tracing
    /// off.
    /// </summary>
    public static Action<string> TraceSink;
    /// <summary>
    /// Starts as a no-op so Report and IconOf can call it without a null check; assigning null
    /// would make those calls throw.
    /// </summary>
    public static Action<string> Log = _ => { };

    // Client side: the worlds whose server announced the mod, so their item table may be
    // extended and their recipes registered.
    public static void ServerAnnouncedMod(World world)
    {
        // A set, so a repeated announcement has no effect; entries are never removed here.
        ServerHasMod.Add(world.SequenceNumber);
    }

    // True once the item prefabs and the recipe prefabs are registered in that world, and the
    // brews are registered or have been given up on.
    public static bool ArePrefabsRegistered(World world)
    {
        // Failed brews count as finished, so a brew error cannot keep this false forever.
        return
            Worlds.TryGetValue(world.SequenceNumber, out WorldProgress progress) &&
            progress.PrefabsRegistered &&
            progress.RecipesRegistered &&
            (progress.BrewsRegistered || progress.BrewsFailed);
    }

    // True once the world is complete and the brews are registered or have been given up on.
    public static bool IsReadyForBuffs(World world)
    {
        return
            Worlds.TryGetValue(world.SequenceNumber, out WorldProgress progress) &&
            progress.Complete &&
            (progress.BrewsRegistered || progress.BrewsFailed);
    }

    // True once this world has every item prefab, recipe prefab, item table entry and name.
    public static bool IsComplete(World world)
    {
        return Worlds.TryGetValue(world.SequenceNumber, out WorldProgress progress) && progress.Complete;
    }

    /// <summary>
    /// Advances this world's registration as far as its prerequisites allow, then returns and
    /// leaves the rest for the next call. Because the prefix below calls it on every update, each
    /// stage must tolerate being tried again; the flags in WorldProgress keep finished stages from
    /// running twice.
    /// </summary>
    public static void Pump(World world)
    {
        if (!HasPrefabSystems(world))
        {
            // Menu and character select worlds have no prefab maps yet.
            return;
        }

        // The first sight of a world creates its record; records are kept for the life of the
        // process.
        if (!Worlds.TryGetValue(world.SequenceNumber, out WorldProgress progress))
        {
            Worlds[world.SequenceNumber] = progress = new WorldProgress();
        }

        // A failed world is skipped on every later update; nothing in this class clears Failed.
        if (progress.Failed)
        {
            return;
        }

        // On a client only once the server has announced the mod.
        bool mayExtendTable = !IsClient || ServerHasMod.Contains(world.SequenceNumber);

        try
        {
            long startedAt = FrameTimings.Start();
            // The audit runs on every update, completed worlds included, and each returned line is
            // reported every time.
            foreach (string line in PrefabCloner.Audit(world))
            {
                Report(world, "prefab audit: " + line);
            }
            FrameTimings.Stop("items: audit", startedAt);

            // After completion only brews and table maintenance run; recipes, names, tech names
            // and station entries are not repeated.
            if (progress.Complete)
            {
                startedAt = FrameTimings.Start();
                PumpBrews(world, progress);
                FrameTimings.Stop("items: brews", startedAt);
                startedAt = FrameTimings.Start();
                MaintainItemTable(world, progress);
                FrameTimings.Stop("items: table", startedAt);
                return;
            }

            if (!progress.PrefabsRegistered)
            {
                // TryRegisterPrefabs returns false before writing anything when a source item is
                // missing, so the next update simply starts the stage over.
                if (!TryRegisterPrefabs(world))
                {
                    return;
                }

                progress.PrefabsRegistered = true;
                Report(world, $"{CustomItemCatalog.All.Length} custom item prefabs registered");

            }

            // Brews are pumped before the mod check, so a server or a client whose server has not
            // announced the mod still registers them once the item prefabs exist.
            PumpBrews(world, progress);

            // A client whose server has not announced the mod stops here: no recipes, no table
            // changes and no names.
            if (!mayExtendTable)
            {
                return;
            }

            if (!progress.RecipesRegistered)
            {
                if (!CustomRecipeRegistry.TryRegisterPrefabs(world, Trace))
                {
                    return;
                }

                progress.RecipesRegistered = true;
                Report(world, $"{CustomRecipeCatalog.All.Length} custom recipe prefabs registered");
            }

            if (!progress.TableExtended)
            {
                string waitReason = TryExtendItemTable(world);
                if (waitReason != null)
                {
                    // Only a change of reason is reported, so a table that waits for many updates
                    // logs each distinct reason once.
                    if (waitReason != progress.LastWaitReason)
                    {
                        Report(world, "item table not extended yet: " + waitReason);
                    }
                    progress.LastWaitReason = waitReason;
                    return;
                }

                progress.TableExtended = true;
            }

            // On a server the flag is set without registering anything, which lets Complete become
            // true there.
            if (!progress.NamesRegistered)
            {
                // Names and icons only matter on a client.
                if (IsClient && !TryRegisterNames(world))
                {
                    return;
                }

                progress.NamesRegistered = true;
            }

            // This second pass lets the client brew data, which waits for NamesRegistered, be
            // registered in the same update that set the names.
            PumpBrews(world, progress);

            if (IsClient)
            {
                RegisterTechNames(world);
            }

            // Reached once per world: all four flags that make up Complete are now set, so later
            // updates return at the completed branch above.
            AddRecipesToStations(world);

            foreach (string line in Verify(world))
            {
                Report(world, line);
            }

            foreach (string line in CustomRecipeRegistry.Verify(world))
            {
                Report(world, line);
            }
        }
        catch (Exception e)
        {
            // Stages already finished stay marked; only further progress in this world stops.
            progress.Failed = true;
            Report(world, $"FAILED, giving up in this world: {e}");
        }
    }

    /// <summary>
    /// True only when the world exists and has both systems with both prefab maps allocated; a null
    /// or destroyed world counts as not ready.
    /// </summary>
    private static bool HasPrefabSystems(World world)
    {
        if (world == null || !world.IsCreated)
        {
            return false;
        }

        PrefabCollectionSystem prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (prefabSystem == null || world.GetExistingSystemManaged<GameDataSystem>() == null ||
            !prefabSystem._PrefabGuidToEntityMap.IsCreated || !prefabSystem._PrefabDataLookup.IsCreated)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Installs new balance values and refreshes the three catalogs that read them; world may be
    /// null, and then only the catalogs are refreshed. Clearing BrewsRegistered works even on a
    /// completed world, because the completed branch of Pump still calls PumpBrews, which then
    /// registers the brews again.
    /// </summary>
    public static void SetGearBalance(GearBalance balance, World world)
    {
        GearBalance.Current = balance;
        BrewCatalog.Refresh();
        SealCatalog.Refresh();
        CustomRecipeCatalog.Refresh();

        if (world != null && Worlds.TryGetValue(world.SequenceNumber, out WorldProgress progress) &&
            progress.BrewsRegistered)
        {
            // Brews whose components were built earlier would still use the old values.
            // Re-registering builds the components again with the new values.
            progress.BrewsRegistered = false;
            Report(world, "the server's values differ from those the brews were built with; building them again");
        }
    }

    private static void PumpBrews(World world, WorldProgress progress)
    {
        // Once failed, brews are never retried in this world, yet ArePrefabsRegistered and
        // IsReadyForBuffs still treat them as settled.
        if (progress.BrewsFailed)
        {
            return;
        }

        try
        {
            PumpBrewStages(world, progress);
        }
        catch (Exception e)
        {
            // A brew is optional content: a failure here must never take the fish, seal and
            // recipe registration down with it.
            progress.BrewsFailed = true;
            Report(world, $"brews FAILED, giving up on them in this world: {e}");
        }
    }

    /// <summary>
    /// Called once per world from Pump; a failure is reported and swallowed, so the world still
    /// completes without tech names and they are not tried again.
    /// </summary>
    private static void RegisterTechNames(World world)
    {
        try
        {
            foreach (string line in CustomRecipeRegistry.RegisterTechNames(world, IsPolish()))
            {
                Report(world, line);
            }
        }
        catch (Exception e)
        {
            Report(world, $"tech names FAILED: {e}");
        }
    }

    /// <summary>
    /// Two stages: the brew prefabs, retried on each call until CustomBrewRegistry returns no wait
    /// reason, and then, on a client, the brew data, which also waits for the item names.
    /// </summary>
    private static void PumpBrewStages(World world, WorldProgress progress)
    {
        if (!progress.BrewsRegistered)
        {
            string waitReason = CustomBrewRegistry.TryRegisterPrefabs(world, Trace);
            if (waitReason != null)
            {
                if (waitReason != progress.LastBrewWaitReason)
                {
                    Report(world, "brews not registered yet: " + waitReason);
                }
                progress.LastBrewWaitReason = waitReason;
                return;
            }

            progress.BrewsRegistered = true;
            Report(world, $"{BrewCatalog.All.Length} brews registered");
            foreach (string line in CustomBrewRegistry.Verify(world))
            {
                Report(world, line);
            }
        }

        // Client data waits for the item names and is registered once; only a client uses it.
        if (IsClient && !progress.BrewDataRegistered && progress.NamesRegistered)
        {
            // The flag is set before the call, so the data is tried at most once, even if the call
            // throws part way and PumpBrews marks brews failed.
            progress.BrewDataRegistered = true;
            foreach (string line in CustomBrewRegistry.RegisterClientData(world, Trace))
            {
                Report(world, line);
            }
        }
    }

    // Registered prefabs do not appear in a station's known recipes on their own.
    public static void AddRecipesToStations(World world)
    {
        if (!Worlds.TryGetValue(world.SequenceNumber, out WorldProgress progress) || !progress.RecipesRegistered)
        {
            return;
        }

        int added = CustomRecipeRegistry.AddToStations(world, Trace);
        if (added > 0)
        {
            Report(world, $"{added} recipe entries added to stations");
        }

        int tech = CustomRecipeRegistry.AddTechsToVBloods(world, Trace);
        if (tech > 0)
        {
            Report(world, $"{tech} tech entries added to V Bloods");
        }
    }

    /// <summary>
    /// Returns false, having changed nothing, if any catalog item's source lacks a name, an entity,
    /// prefab data or item data; otherwise it clones and patches every item and returns true. The
    /// second pass can run over a world that is partly done, since each step first checks whether
    /// its result is already there.
    /// </summary>
    private static bool TryRegisterPrefabs(World world)
    {
        EntityManager entityManager = world.EntityManager;
        PrefabCollectionSystem prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap prefabLookup = prefabSystem._PrefabLookupMap;
        NativeParallelHashMap<PrefabGUID, ItemData> itemLookup =
            world.GetExistingSystemManaged<GameDataSystem>().ItemHashLookupMap;

        // Phase 1, no mutation: every source item must be complete before anything is cloned.
        PrefabGUID sourceGuid = default;
        foreach (CustomItemDefinition item in CustomItemCatalog.All)
        {
            if (!prefabLookup.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceGuid, false) ||
                !prefabLookup.TryGetValueWithoutLogging(sourceGuid, out Entity sourceEntity) ||
                !prefabSystem._PrefabDataLookup.ContainsKey(sourceGuid) ||
                !itemLookup.ContainsKey(sourceGuid))
            {
                return false;
            }
        }

        // Resolved again; the phase 1 checks above have proven these lookups succeed.
        foreach (CustomItemDefinition item in CustomItemCatalog.All)
        {
            prefabLookup.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceGuid, false);
            prefabLookup.TryGetValueWithoutLogging(sourceGuid, out Entity sourceEntity);

            // A guid already in the prefab map keeps its existing entity instead of being cloned a
            // second time.
            if (!prefabSystem._PrefabGuidToEntityMap.TryGetValue(item.Guid, out Entity prefab))
            {
                Trace($"[{world.Name}] cloning {item.SourceItemName} as {item.PrefabName}");
                prefab = PrefabCloner.Clone(world, sourceEntity, sourceGuid, item.Guid, item.PrefabName, false);
            }

            // The data entry points at the clone where the source's pointed at the source.
            if (!itemLookup.ContainsKey(item.Guid))
            {
                // ItemData is a struct, so this is a copy of the source's entry and editing it
                // leaves the source's entry unchanged.
                ItemData data = itemLookup[sourceGuid];
                data.ItemTypeGUID = item.Guid;
                // Only an entry that points at the source entity is redirected to the clone; one
                // pointing at any other entity keeps it.
                if (data.Entity.Equals(sourceEntity))
                {
                    data.Entity = prefab;
                }
                itemLookup.TryAdd(item.Guid, data);
            }

            // The ItemData component on the prefab entity still holds the source's guid and
            // entity; it must name the clone instead.
            ItemData identity = ReadItemDataComponent(entityManager, prefab);
            // Written only while the guid differs or the entity is still the source's, so a rerun
            // over a patched clone writes nothing.
            if (identity.ItemTypeGUID.GuidHash != item.Guid.GuidHash ||
                identity.Entity.Equals(sourceEntity))
            {
                identity.ItemTypeGUID = item.Guid;
                if (identity.Entity.Equals(sourceEntity))
                {
                    identity.Entity = prefab;
                }
                WriteItemDataComponent(entityManager, prefab, identity);
            }

            // Items without feeding values keep the FeedPrisoner values copied from their source.
            if (item.Feed != null)
            {
                WriteFeedEffect(world, prefab, item.Feed);
            }

            // A level of zero or below leaves the weapon level copied from the source.
            if (item.WeaponLevel > 0f)
            {
                WriteWeaponLevel(entityManager, prefab, item.WeaponLevel);
            }
        }

        return true;
    }

    /// <summary>
    /// Copies the component out through the read-only pointer, sets Level, and writes the whole
    /// struct back through the read-write pointer; a prefab without WeaponLevelSource is left
    /// unchanged.
    /// </summary>
    private static void WriteWeaponLevel(EntityManager entityManager, Entity prefab, float level)
    {
        ComponentType componentType = new(Il2CppType.Of<WeaponLevelSource>(), ComponentType.AccessMode.ReadWrite);
        if (!entityManager.HasComponent(prefab, componentType))
        {
            return;
        }

        unsafe
        {
            IntPtr pointer = new(entityManager.GetComponentDataRawRO(prefab, componentType.TypeIndex));
            WeaponLevelSource source = Marshal.PtrToStructure<WeaponLevelSource>(pointer);
            source.Level = level;
            Marshal.StructureToPtr(source, new IntPtr(entityManager.GetComponentDataRawRW(prefab, componentType.TypeIndex)), false);
        }
    }

    // Writes the item's feeding values into the clone's FeedPrisoner component.
    private static void WriteFeedEffect(World world, Entity prefab, PrisonerFeedEffect effect)
    {
        EntityManager entityManager = world.EntityManager;
        ComponentType componentType = new(Il2CppType.Of<FeedPrisoner>(), ComponentType.AccessMode.ReadWrite);
        unsafe
        {
            nint pointer = new IntPtr(entityManager.GetComponentDataRawRW(prefab, componentType.TypeIndex));
            FeedPrisoner feed = Marshal.PtrToStructure<FeedPrisoner>(pointer);
            feed.RecoverHealth_Min = effect.HealthMin;
            feed.RecoverHealth_Max = effect.HealthMax;
            feed.RecoverMisery_Min = effect.MiseryReliefMin;
            feed.RecoverMisery_Max = effect.MiseryReliefMax;

            if (effect.BloodQualityBonus > 0f)
            {
                // A BloodQualityBonus of 15 gives 0.15 for both ends, so the change is a fixed
                // amount rather than a range.
                float strength = effect.BloodQualityBonus / PercentPerUnit;
                feed.AlterBloodQuality_Min = strength;
                feed.AlterBloodQuality_Max = strength;

                // The buffs that carry out the blood quality change come from an item that has them.
                PrefabLookupMap itemLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
                PrefabGUID buffItemGuid = default;
                // When the buff item is missing or lacks the component, the quality values are
                // still written, and the buff fields keep what the clone copied from its own
                // source.
                if (itemLookup.TryGetPrefabGuidWithName(BloodChangeBuffSourceItem, ref buffItemGuid, false) &&
                    itemLookup.TryGetValueWithoutLogging(buffItemGuid, out Entity buffItem) &&
                    entityManager.HasComponent(buffItem, componentType))
                {
                    FeedPrisoner standard = Marshal.PtrToStructure<FeedPrisoner>(
                        new IntPtr(entityManager.GetComponentDataRawRO(buffItem, componentType.TypeIndex)));
                    feed.BuffIncresaeBloodQualitySuccess = standard.BuffIncresaeBloodQualitySuccess;
                    feed.BuffIncresaeBloodQualityFail = standard.BuffIncresaeBloodQualityFail;
                }
            }

            Marshal.StructureToPtr(feed, pointer, false);
        }
    }

    /// <summary>
    /// Returns a copy of the component; changes reach the entity only through
    /// WriteItemDataComponent.
    /// </summary>
    private static ItemData ReadItemDataComponent(EntityManager entityManager, Entity prefab)
    {
        ComponentType componentType = new(Il2CppType.Of<ItemData>(), ComponentType.AccessMode.ReadWrite);
        unsafe
        {
            IntPtr pointer = new(entityManager.GetComponentDataRawRO(prefab, componentType.TypeIndex));
            return Marshal.PtrToStructure<ItemData>(pointer);
        }
    }

    private static void WriteItemDataComponent(EntityManager entityManager, Entity prefab, ItemData data)
    {
        ComponentType componentType = new(Il2CppType.Of<ItemData>(), ComponentType.AccessMode.ReadWrite);
        unsafe
        {
            IntPtr pointer = new(entityManager.GetComponentDataRawRW(prefab, componentType.TypeIndex));
            Marshal.StructureToPtr(data, pointer, false);
        }
    }

    // Returns null when every custom guid is in the table, or a short reason it cannot be yet.
    private static string TryExtendItemTable(World world)
    {
        PrefabCollectionSystem prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        NativeItemTable.Handle table;
        if (!NativeItemTable.TryOpen(world, out table))
        {
            return "the game has not created the table";
        }

        // Counts the custom guids already in the table; vanilla items are whatever remains of its
        // length.
        int customPresent = 0;
        foreach (CustomItemDefinition item in CustomItemCatalog.All)
        {
            if (NativeItemTable.IndexInList(table, item.Guid) != NativeItemTable.NotFound)
            {
                customPresent++;
            }
        }
        // With ten catalog items of which seven are already listed, missing is 3.
        int missing = CustomItemCatalog.All.Length - customPresent;

        // A table that holds every custom guid but is out of order goes on to be sorted; nothing
        // is appended twice, since the append loop checks each guid.
        if (missing == 0 && NativeItemTable.IsSorted(table))
        {
            return null; // Nothing to do
        }

        // Conditions before writing into the table: game data is initialized, the vanilla
        // item count is the known one, the self-check passes, and the buffer has room for
        // every missing guid. A wait reason is returned or an exception thrown otherwise.
        if (!prefabSystem.GameDataInitialized)
        {
            // A wait, not an error: the next update tries again.
            return $"game data is not initialized ({table.Length - customPresent} vanilla items so far)";
        }

        // With the known count of 1083 and three custom guids present, a table of length 1086
        // passes, while 1085 waits.
        int vanillaCount = table.Length - customPresent;
        if (vanillaCount != KnownVanillaItemCount)
        {
            return $"it has {vanillaCount} vanilla items, the full table has {KnownVanillaItemCount}";
        }

        // Exceptions, unlike wait reasons, reach Pump's handler and mark the whole world failed.
        string inconsistency = NativeItemTable.SelfCheck(table);
        if (inconsistency != null)
        {
            throw new InvalidOperationException("item table self-check failed: " + inconsistency);
        }

        if (!NativeItemTable.HasRoomFor(table, missing))
        {
            throw new InvalidOperationException($"item table has no room for {missing} more items");
        }

        foreach (CustomItemDefinition item in CustomItemCatalog.All)
        {
            if (NativeItemTable.IndexInList(table, item.Guid) == NativeItemTable.NotFound)
            {
                NativeItemTable.Append(table, item.Guid);
            }
        }

        // Sorting after the appends puts the new guids into order with the rest; the second
        // self-check confirms the result before success is returned.
        NativeItemTable.Sort(table);
        inconsistency = NativeItemTable.SelfCheck(table);
        if (inconsistency != null)
        {
            throw new InvalidOperationException("item table is inconsistent after sorting: " + inconsistency);
        }

        // Traced only, not reported, so it reaches TraceSink but not Log.
        Trace($"[{world.Name}] item table: {missing} custom items added to {vanillaCount} vanilla items and sorted");
        return null;
    }

    // Restores the custom items and the sort order when the game has changed the table.
    private static void MaintainItemTable(World world, WorldProgress progress)
    {
        if (!NativeItemTable.TryOpen(world, out NativeItemTable.Handle table))
        {
            return;
        }

        bool healthy = true;
        InTable.Clear();
        int length = table.Length;
        for (int i = 0; i < length; i++)
        {
            int hash = table[i].GuidHash;
            // Order means ascending GuidHash; equal neighbours still count as sorted.
            if (i > 0 && table[i - 1].GuidHash > hash)
            {
                healthy = false;
            }
            InTable.Add(hash);
        }
        foreach (CustomItemDefinition item in CustomItemCatalog.All)
        {
            if (!InTable.Contains(item.Guid.GuidHash))
            {
                healthy = false;
            }
        }
        if (healthy)
        {
            return;
        }

        string waitReason = TryExtendItemTable(world);
        if (waitReason == null)
        {
            Report(world, "the game changed the item table; custom items restored and table sorted");
        }
        else if (waitReason != progress.LastWaitReason)
        {
            Report(world, "the game changed the item table and it cannot be restored yet: " + waitReason);
        }

        // Storing null after a restore lets the next wait reason be reported even if it matches an
        // earlier one.
        progress.LastWaitReason = waitReason;
    }

    /// <summary>
    /// Returns false to be called again later; items that already have ManagedItemData are skipped,
    /// so each call resumes where the last one stopped.
    /// </summary>
    private static bool TryRegisterNames(World world)
    {
        PrefabLookupMap prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        ManagedDataRegistry registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
        Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object> dictionary =
            registry._DataLookupMap;

        PrefabGUID sourceNameGuid = default;
        foreach (CustomItemDefinition item in CustomItemCatalog.All)
        {
            if (registry.GetOrDefaultWithoutLogging<ManagedItemData>(item.Guid, null) != null)
            {
                continue;
            }

            if (!prefabLookup.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceNameGuid, false))
            {
                return false;
            }

            ManagedItemData source = registry.GetOrDefaultWithoutLogging<ManagedItemData>(sourceNameGuid, null);
            if (source == null)
            {
                // Without the source's data this item is skipped, but only once the first
                // item's source has its name and icon.
                if (!HasNameAndIcon(world, CustomItemCatalog.All[0].SourceItemName))
                {
                    return false;
                }
            }
            else
            {
                // No public (PrefabGUID, Type) overload exists on the registry, so find the
                // stored component type from the source guid's own entries.
                Il2CppSystem.Type componentType = null;
                // Scans the entire registry dictionary once for each item that still needs data.
                foreach (var pair in dictionary)
                {
                    PrefabGUID key = pair.Key.PrefabGUID;
                    if (key.GuidHash == sourceNameGuid.GuidHash &&
                        pair.Value != null &&
                        pair.Value.TryCast<ManagedItemData>() != null)
                    {
                        componentType = pair.Key.ComponentType;
                        break;
                    }
                }

                if (componentType == null)
                {
                    return false;
                }

                Trace($"[{world.Name}] registering name and icon of {item.PrefabName}");
                // Starts from the source's description; the blocks below may each replace it with
                // one stored under the item's own description key, and since they share that key,
                // the last one that applies wins: fish, refine bonus, own text, brew, feed.
                ManagedItemData data = new()
                {
                    Icon = IconOf(item, source.Icon),
                    Name = new LocalizationKey(item.NameKey),
                    Description = source.Description
                };
                if (item.Description != null)
                {
                    ApplyFishDescription(world, item, data);
                    // AppendRefineBonus reads the text of whatever description
                    // ApplyFishDescription left, so the note is added after the rarity-edited text
                    // when there is one.
                    AppendRefineBonus(world, item, data);
                }

                if (item.OwnDescription != null)
                {
                    Localization.LocalizedStrings[item.DescriptionKey] = item.OwnDescription(IsPolish());
                    data.Description = new LocalizedStringBuilderBase
                    {
                        Key = new LocalizationKey(item.DescriptionKey),
                        ParameterIndex = 0,
                        ParameterCount = 0
                    };
                }

                if (item.Brew != null)
                {
                    Localization.LocalizedStrings[item.DescriptionKey] =
                        BrewCatalog.DescriptionOf(item.Brew, IsPolish());
                    data.Description = new LocalizedStringBuilderBase
                    {
                        Key = new LocalizationKey(item.DescriptionKey),
                        ParameterIndex = 0,
                        ParameterCount = 0
                    };
                }

                if (item.Feed != null && TryBuildFeedDescription(world, item.Feed, out string feedDescription))
                {
                    Localization.LocalizedStrings[item.DescriptionKey] = feedDescription;
                    data.Description = new LocalizedStringBuilderBase
                    {
                        Key = new LocalizationKey(item.DescriptionKey),
                        ParameterIndex = 0,
                        ParameterCount = 0
                    };
                }

                PrefabLookupKey lookupKey = new()
                {
                    PrefabGUID = item.Guid,
                    ComponentType = componentType
                };
                // The entry is stored under the component type found above, so the registry lookup
                // below can find it; if it still cannot, the method throws.
                Il2CppDictionary.AddWithUnboxedKey(dictionary, lookupKey, data);

                Localization.LocalizedStrings[item.NameKey] = DisplayNameOf(item);

                if (registry.GetOrDefaultWithoutLogging<ManagedItemData>(item.Guid, null) == null)
                {
                    // This exception reaches Pump, which marks the whole world failed.
                    throw new InvalidOperationException(
                        $"the game does not find the name of {item.PrefabName} after it was added");
                }
            }
        }

        return true;
    }

    // Fills the feeding description of a source item with this item's own ranges and adds the
    // blood quality and lasting notes.
    private static bool TryBuildFeedDescription(World world, PrisonerFeedEffect effect, out string description)
    {
        description = null;
        PrefabLookupMap prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        ManagedDataRegistry registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;

        PrefabGUID sourceGuid = default;
        if (!prefabLookup.TryGetPrefabGuidWithName(FeedDescriptionSourceItem, ref sourceGuid, false))
        {
            Report(world, "feed description: source item not found");
            return false;
        }

        ManagedItemData source = registry.GetOrDefaultWithoutLogging<ManagedItemData>(sourceGuid, null);
        if (source == null)
        {
            Report(world, "feed description: source item has no managed data");
            return false;
        }

        // The template is the source item's localized description in the current language.
        string template = Localization.Get(source.Description.Key, false);
        if (string.IsNullOrEmpty(template))
        {
            Report(world, "feed description: the source description text is empty");
            return false;
        }

        // HealthMin 0.2 and HealthMax 0.3 turn "{min} - {max}" into "20% - 30%"; with 0.2 at both
        // ends it becomes "20%".
        string filled = FillRange(template, "min", "max", effect.HealthMin, effect.HealthMax);
        filled = FillRange(filled, "MiseryMin", "MiseryMax", effect.MiseryReliefMin, effect.MiseryReliefMax);
        // A leftover brace means the template has a placeholder not handled here; the method
        // returns false, and the item keeps the description set before.
        if (filled.Contains("{"))
        {
            Report(world, $"feed description: unfilled template '{filled}' from '{template}'");
            return false;
        }

        description = filled + BloodQualityNote(effect) + LastingNote(effect);
        return true;
    }

    // Numbers are colored so they read apart from the surrounding wording.
    private const string HighlightOpen = "<color=#82C9D9>";
    private const string HighlightClose = "</color>";

    /// <summary>
    /// Placeholder names match case-insensitively. Both ends are rounded to whole percents first,
    /// so nearly equal values can collapse into one.
    /// </summary>
    private static string FillRange(string template, string minName, string maxName, float min, float max)
    {
        // When both ends round to the same value, the template's range becomes that one value.
        string low = AsPercent(min);
        string high = AsPercent(max);
        if (low == high)
        {
            // Matches the min placeholder, optional spaces, a hyphen or an en dash, optional
            // spaces, then the max placeholder, and replaces all of it with the single value.
            string range = "\\{" + minName + "\\}\\s*[-–]\\s*\\{" + maxName + "\\}";
            template = Regex.Replace(template, range, high, RegexOptions.IgnoreCase);
        }

        template = Regex.Replace(
            template,
            Regex.Escape("{" + minName + "}"),
            low,
            RegexOptions.IgnoreCase);
        return Regex.Replace(
            template,
            Regex.Escape("{" + maxName + "}"),
            high,
            RegexOptions.IgnoreCase);
    }

    private static string AsPercent(float fraction)
    {
        // Math.Round defaults to rounding halves to even, so 0.125 becomes 12.5 and then 12%,
        // while 0.135 becomes 14%.
        return $"{Math.Round(fraction * PercentPerUnit)}%";
    }

    // Takes the description of the item's source, with the rarity word written into its first
    // color tag when the language is Polish or English.
    private static void ApplyFishDescription(
        World world,
        CustomItemDefinition item,
        ManagedItemData managed)
    {
        PrefabLookupMap prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        ManagedDataRegistry registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
        PrefabGUID sourceGuid = default;
        if (!prefabLookup.TryGetPrefabGuidWithName(item.Description.SourceItem, ref sourceGuid, false))
        {
            return;
        }

        ManagedItemData source = registry.GetOrDefaultWithoutLogging<ManagedItemData>(sourceGuid, null);
        if (source == null)
        {
            return;
        }

        managed.Description = source.Description;

        string wordToUse = IsPolish() ? item.Description.RarityWordPl : item.Description.RarityWord;
        // The rarity word exists only in Polish and English.
        bool languageFits = IsPolish() ||
            string.Equals(Localization.CurrentLanguage, EnglishLanguage, StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(wordToUse) || !languageFits)
        {
            return;
        }

        string text = Localization.Get(source.Description.Key, false);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Captures the opening and closing tags, so only the plain text between them is replaced;
        // the count of 1 limits this to the first tag in the text.
        Regex colorTag = new("(<color=[^>]*>)[^<]*(</color>)");
        if (!colorTag.IsMatch(text))
        {
            return;
        }

        // "<color=…>Common</color> bass" with the word "Rare" becomes "<color=…>Rare</color>
        // bass"; the tag itself is kept as it was.
        text = colorTag.Replace(text, match => match.Groups[1].Value + wordToUse + match.Groups[2].Value, 1);
        Localization.LocalizedStrings[item.DescriptionKey] = text;
        managed.Description = new LocalizedStringBuilderBase
        {
            Key = new LocalizationKey(item.DescriptionKey),
            ParameterIndex = 0,
            ParameterCount = 0
        };
    }

    /// <summary>
    /// Empty for effects that do not last. The wordings are checked in order: misery frozen, then
    /// no health loss (a factor of zero or below), then a reduced loss. A DrainHealthFactor of 0.4
    /// gives 1 − 0.4 = 0.6, shown as 60% less health.
    /// </summary>
    private static string LastingNote(PrisonerFeedEffect effect)
    {
        if (!effect.Lasts)
        {
            return string.Empty;
        }

        bool polish = IsPolish();

        // The number of blood draws the effect lasts.
        string times = $"{HighlightOpen}{PrisonerEffectRules.Drawings}{HighlightClose}";
        string stacks = polish
            ? " Efekty różnych ryb działają razem."
            : " The effects of different fish hold side by side.";

        if (effect.FreezesMisery)
        {
            return (polish
                       ? $"\nPrzez {times} pobrań krwi cierpienie więźnia nie rośnie."
                       : $"\nFor {times} drawings of blood the prisoner's misery does not rise.") + stacks;
        }

        if (effect.DrainHealthFactor <= 0)
        {
            return (polish
                       ? $"\nPrzez {times} pobrań krwi więzień nie traci zdrowia."
                       : $"\nFor {times} drawings of blood the prisoner loses no health.") + stacks;
        }

        string softer = $"{HighlightOpen}{AsPercent(1f - effect.DrainHealthFactor)}{HighlightClose}";
        return (polish
                   ? $"\nPrzez {times} pobrań krwi więzień traci o {softer} mniej zdrowia."
                   : $"\nFor {times} drawings of blood the prisoner loses {softer} less health.") + stacks;
    }

    // Only items with a refining recipe that gives a bonus item say anything.
    private static void AppendRefineBonus(World world, CustomItemDefinition item, ManagedItemData managed)
    {
        // Returns without changes for items with no refining recipe or with a recipe that has no
        // bonus item.
        CustomRecipeDefinition recipe = CustomRecipeCatalog.RefiningOf(item.PrefabName);
        if (recipe == null || recipe.BonusItem == null)
        {
            return;
        }

        PrefabLookupMap prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        ManagedDataRegistry registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
        PrefabGUID bonusGuid = default;
        if (!prefabLookup.TryGetPrefabGuidWithName(recipe.BonusItem, ref bonusGuid, false))
        {
            return;
        }

        ManagedItemData bonus = registry.GetOrDefaultWithoutLogging<ManagedItemData>(bonusGuid, null);
        string text = Localization.Get(managed.Description.Key, false);
        // A text with a brace is left alone, and so is an item whose bonus item has no managed
        // data; the description stays as it was.
        if (bonus == null || string.IsNullOrEmpty(text) || text.Contains("{"))
        {
            return;
        }

        bool polish = IsPolish();
        string bonusName = HighlightOpen + Localization.Get(bonus.Name, false) + HighlightClose;
        string note;
        // A chance of 1 or more reads as certain; 0.35 shows as "with a chance of 35%".
        if (recipe.BonusChance >= 1f)
        {
            note = polish
                ? "Przerób w prasie krwi daje też: " + bonusName + "."
                : "Refining it in the Blood Press also gives: " + bonusName + ".";
        }
        else
        {
            string chance = $"{HighlightOpen}{AsPercent(recipe.BonusChance)}{HighlightClose}";
            note = polish
                ? $"Przerób w prasie krwi daje też z szansą {chance}: {bonusName}."
                : $"Refining it in the Blood Press also gives, with a chance of {chance}: {bonusName}.";
        }

        // The note is stored under the item's description key, so a later block that writes the
        // same key replaces it.
        Localization.LocalizedStrings[item.DescriptionKey] = text + "\n" + note;
        managed.Description = new LocalizedStringBuilderBase
        {
            Key = new LocalizationKey(item.DescriptionKey),
            ParameterIndex = 0,
            ParameterCount = 0
        };
    }

    /// <summary>
    /// Empty for a bonus of zero or below. BloodQualityBonus is already a percentage here, shown
    /// with no decimals, so 15 reads 15%; unlike AsPercent, nothing is multiplied by 100.
    /// </summary>
    private static string BloodQualityNote(PrisonerFeedEffect effect)
    {
        if (effect.BloodQualityBonus <= 0f)
        {
            return string.Empty;
        }

        string bonus = $"{HighlightOpen}{effect.BloodQualityBonus:0}%{HighlightClose}";
        string tierCap = $"{HighlightOpen}{BloodQualityRules.RareFishCap:0}%{HighlightClose}";
        string fullCap = $"{HighlightOpen}{PercentPerUnit:0}%{HighlightClose}";

        if (IsPolish())
        {
            if (!effect.BloodQualityStaysInTier)
            {
                return $"\nZwiększa jakość krwi więźnia o {bonus}, maksymalnie do {fullCap}.";
            }
            return $"\nZwiększa jakość krwi więźnia o {bonus}, ale nie do następnego progu krwi ani powyżej {tierCap}.";
        }

        if (!effect.BloodQualityStaysInTier)
        {
            return $"\nRaises the prisoner's blood quality by {bonus}, up to {fullCap}.";
        }
        return $"\nRaises the prisoner's blood quality by {bonus}, but not into the next blood tier nor above {tierCap}.";
    }

    /// <summary>
    /// A case-insensitive match on the current language name; every Polish choice in this class
    /// goes through it.
    /// </summary>
    internal static bool IsPolish()
    {
        return string.Equals(Localization.CurrentLanguage, PolishLanguage, StringComparison.OrdinalIgnoreCase);
    }

    private static Sprite IconOf(CustomItemDefinition item, Sprite sourceIcon)
    {
        if (IconProvider == null)
        {
            return sourceIcon;
        }

        try
        {
            // A hook that returns null also falls back to the source's icon.
            return IconProvider(item, sourceIcon) ?? sourceIcon;
        }
        catch (Exception e)
        {
            Log($"[custom items] icon of {item.PrefabName} failed, using the source's: {e}");
            return sourceIcon;
        }
    }

    /// <summary>
    /// True when the named prefab exists and has managed item data; the name and icon inside that
    /// data are not checked.
    /// </summary>
    private static bool HasNameAndIcon(World world, string itemName)
    {
        PrefabLookupMap prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        ManagedDataRegistry registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
        PrefabGUID guid = default;
        return prefabLookup.TryGetPrefabGuidWithName(itemName, ref guid, false) &&
            registry.GetOrDefaultWithoutLogging<ManagedItemData>(guid, null) != null;
    }

    /// <summary>
    /// The Polish name is used only when the language is Polish and that name is not empty; in
    /// every other case the English name is used.
    /// </summary>
    private static string DisplayNameOf(CustomItemDefinition item)
    {
        if (!IsPolish() || string.IsNullOrEmpty(item.DisplayNamePl))
        {
            return item.DisplayName;
        }

        return item.DisplayNamePl;
    }

    // One PASS or FAIL line per custom item, then a summary line.
    public static List<string> Verify(World world)
    {
        List<string> lines = new();
        EntityManager entityManager = world.EntityManager;
        PrefabCollectionSystem prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap prefabLookup = prefabSystem._PrefabLookupMap;
        GameDataSystem gameData = world.GetExistingSystemManaged<GameDataSystem>();
        bool hasTable = NativeItemTable.TryOpen(world, out NativeItemTable.Handle table);
        int passed = 0;
        List<string> indices = new();
        PrefabGUID foundGuid = default;
        PrefabGUID sourceGuid = default;

        foreach (CustomItemDefinition item in CustomItemCatalog.All)
        {
            List<string> problems = new();

            bool hasPrefab = prefabSystem._PrefabGuidToEntityMap.TryGetValue(item.Guid, out Entity prefab);
            if (!hasPrefab)
            {
                problems.Add("not in the prefab map");
            }
            else if (!entityManager.Exists(prefab))
            {
                problems.Add("prefab entity was destroyed");
            }

            if (!prefabLookup.TryGetPrefabGuidWithName(item.PrefabName, ref foundGuid, false) ||
                foundGuid.GuidHash != item.Guid.GuidHash)
            {
                problems.Add("not found by name");
            }

            if (prefabLookup.GetConversionState(item.Guid) != AssetConversionState.Converted)
            {
                problems.Add("not marked converted");
            }

            ItemData sourceData = default;
            bool hasSource = prefabLookup.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceGuid, false) &&
                gameData.ItemHashLookupMap.TryGetValue(sourceGuid, out sourceData);
            // When the source's item data names a real entity and the clone exists, the clone's
            // entries should point at the clone; otherwise they should keep the source's entity.
            Entity expectedEntity = hasSource && hasPrefab && !sourceData.Entity.Equals(Entity.Null)
                ? prefab
                : sourceData.Entity;

            if (!gameData.ItemHashLookupMap.TryGetValue(item.Guid, out ItemData data))
            {
                problems.Add("no item data");
            }
            else
            {
                if (data.ItemTypeGUID.GuidHash != item.Guid.GuidHash)
                {
                    problems.Add("item data has another item type guid");
                }
                if (hasSource && !data.Entity.Equals(expectedEntity))
                {
                    problems.Add("item data names another entity than it should");
                }
                if (hasSource && data.MaxAmount != sourceData.MaxAmount)
                {
                    problems.Add("stack size differs from the source");
                }
            }

            if (hasPrefab && entityManager.Exists(prefab))
            {
                ItemData identity = ReadItemDataComponent(entityManager, prefab);
                if (identity.ItemTypeGUID.GuidHash != item.Guid.GuidHash)
                {
                    problems.Add("the prefab's own ItemData component still names the source item");
                }
                if (hasSource && !identity.Entity.Equals(expectedEntity))
                {
                    problems.Add("the prefab's own ItemData component names another entity than it should");
                }
            }

            // With no table both indices are NotFound; with one, the list and map positions must
            // agree.
            int listIndex = hasTable ? NativeItemTable.IndexInList(table, item.Guid) : NativeItemTable.NotFound;
            int mapIndex = hasTable ? NativeItemTable.IndexInMap(table, item.Guid) : NativeItemTable.NotFound;
            if (listIndex == NativeItemTable.NotFound)
            {
                problems.Add("not in the network item table");
            }
            else if (mapIndex != listIndex)
            {
                problems.Add($"table list says {listIndex}, table map says {mapIndex}");
            }
            // Every item adds an index, NotFound included, so the summary has exactly one entry
            // per catalog item.
            indices.Add(listIndex.ToString());

            if (item.Feed != null && hasPrefab && entityManager.Exists(prefab))
            {
                ComponentType componentType = new(Il2CppType.Of<FeedPrisoner>(), ComponentType.AccessMode.ReadWrite);
                if (!entityManager.HasComponent(prefab, componentType))
                {
                    problems.Add("no FeedPrisoner component");
                }
                else
                {
                    FeedPrisoner feed;
                    unsafe
                    {
                        feed = Marshal.PtrToStructure<FeedPrisoner>(
                            new IntPtr(entityManager.GetComponentDataRawRO(prefab, componentType.TypeIndex)));
                    }
                    // An exact comparison is enough, because WriteFeedEffect copied these fields
                    // straight from the catalog values.
                    if (feed.RecoverHealth_Min != item.Feed.HealthMin ||
                        feed.RecoverHealth_Max != item.Feed.HealthMax ||
                        feed.RecoverMisery_Min != item.Feed.MiseryReliefMin ||
                        feed.RecoverMisery_Max != item.Feed.MiseryReliefMax)
                    {
                        problems.Add("feeding values differ from the catalog");
                    }
                }
            }

            // Checked only on a client, and only when the item's source has managed data, which is
            // the same condition under which TryRegisterNames gives an item data.
            if (IsClient && HasNameAndIcon(world, item.SourceItemName))
            {
                ManagedItemData managed = gameData.ManagedDataRegistry.GetOrDefaultWithoutLogging<ManagedItemData>(item.Guid, null);
                if (managed == null)
                {
                    problems.Add("no name and icon");
                }
                else
                {
                    string name = Localization.Get(managed.Name, false);
                    if (name != DisplayNameOf(item))
                    {
                        problems.Add("name is '" + name + "'");
                    }
                    if (managed.Icon == null)
                    {
                        problems.Add("no icon");
                    }
                }
            }

            if (problems.Count == 0)
            {
                passed++;
            }

            lines.Add(
                $"verify {(problems.Count == 0 ? "PASS" : "FAIL")} {item.PrefabName} [{item.Guid.GuidHash}] table index {listIndex}" +
                (problems.Count == 0 ? "" : ": " + string.Join("; ", problems)));
        }

        string tableSize = hasTable ? table.Length.ToString() : "missing";
        lines.Add(
            $"verify summary: {passed}/{CustomItemCatalog.All.Length} items OK; item table {tableSize} items; " +
            $"custom item indices [{string.Join(",", indices)}]");
        return lines;
    }

    private static void Report(World world, string message)
    {
        // Every report carries the world's name and goes to both the trace sink and the log.
        string line = "[custom items, " + world.Name + "] " + message;
        Trace(line);
        Log(line);
    }

    private static void Trace(string message)
    {
        TraceSink?.Invoke(message);
    }

    /// <summary>
    /// Progress per world, keyed by sequence number; entries are never removed.
    /// </summary>
    private static readonly Dictionary<ulong, WorldProgress> Worlds = new();
    private static readonly HashSet<ulong> ServerHasMod = new();
    /// <summary>
    /// Scratch set for MaintainItemTable, cleared at the start of each use.
    /// </summary>
    private static readonly HashSet<int> InTable = new();

    /// <summary>
    /// Stage flags are only ever set to true, except BrewsRegistered, which SetGearBalance clears.
    /// LastWaitReason is shared by the first table extension in Pump and by later maintenance, so
    /// each reports only a change of reason.
    /// </summary>
    private sealed class WorldProgress
    {
        public bool PrefabsRegistered;
        public bool RecipesRegistered;
        public bool BrewsRegistered;
        public bool BrewDataRegistered;
        public bool BrewsFailed;
        public string LastBrewWaitReason;
        public bool TableExtended;
        public bool NamesRegistered;
        public bool Failed;
        public string LastWaitReason;

        /// <summary>
        /// Leaves brews out; callers that need brews settled check BrewsRegistered or BrewsFailed
        /// as well.
        /// </summary>
        public bool Complete =>
            PrefabsRegistered && RecipesRegistered && TableExtended && NamesRegistered;
    }

    /// <summary>
    /// A prefix runs before each PrefabCollectionSystem.OnUpdate in every world that has that
    /// system, menus included, which is why Pump first checks HasPrefabSystems.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PrefabCollectionSystem), "OnUpdate")]
    private static class PrefabSystemPatch
    {
        private static void Prefix(PrefabCollectionSystem __instance)
        {
            Pump(__instance.World);
        }
    }
}
