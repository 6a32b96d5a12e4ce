/*
 * Adds custom items to each ECS world, step by step, from a Harmony prefix that calls Pump before
 * every PrefabCollectionSystem update. Each world's progress is a WorldProgress kept in a static
 * map under its sequence number. A pump moves the world on as far as the game allows: clone the
 * source prefabs, register brews, then recipes, then add the items to the native item table and
 * sort it, then names and icons on a client, then tech names, station recipes and a verification
 * report. Once the world is complete, later pumps only keep the brews going and restore the item
 * table if the game changed it. An exception outside the brew and tech-name steps stops all
 * further work in that world. Tooltip texts are written into Localization.LocalizedStrings under
 * each item's DescriptionKey.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using DeepRising.Probe;
using System.Runtime.InteropServices;
using DeepRising.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.CustomItems
{
    /// <summary>
    /// Adds the registered custom items to one world: clone of a vanilla item,
    /// entry in the item table, name and icon.
    ///
    /// The item table is kept sorted by guid hash; custom items missing from it
    /// are added and the table is sorted again.
    /// </summary>
    internal static class CustomItemRegistry
    {
        /// <summary>
        /// The number of vanilla items in the full item table.
        /// </summary>
        public const int KnownVanillaItemCount = 1083;

        /// <summary>
        /// True when the game's current language is Polish.
        /// </summary>
        internal static bool IsPolish()
        {
            // Reads the language on every call instead of caching it, so each name or description
            // is built in the language current at that moment.
            return string.Equals(Localization.CurrentLanguage, PolishLanguage, StringComparison.OrdinalIgnoreCase);
        }

        private const string PolishLanguage = "polish";
        private const string EnglishLanguage = "english";
        /// <summary>
        /// Its description template supplies the feeding text; TryBuildFeedDescription fills its
        /// {min}, {max}, {MiseryMin} and {MiseryMax} placeholders.
        /// </summary>
        private const string FeedDescriptionSourceItem = "FakeItem_FeedPrisoner_GoldenRiverBass";
        /// <summary>
        /// Converts between fractions and percent both ways: AsPercent multiplies 0.25 into "25%",
        /// and WriteFeedEffect divides a bonus of 25 into 0.25.
        /// </summary>
        private const float PercentPerUnit = 100f;
        /// <summary>
        /// Clones with a blood quality bonus copy the two blood quality buff references from this
        /// item's FeedPrisoner component.
        /// </summary>
        private const string BloodChangeBuffSourceItem = "FakeItem_FeedPrisoner_Corrupted";
        /// <summary>
        /// Wraps the numbers and names that the tooltip builders highlight.
        /// </summary>
        private const string HighlightOpen = "<color=#82C9D9>";
        private const string HighlightClose = "</color>";
        /// <summary>
        /// Set from outside. When true, table extension waits for ServerAnnouncedMod, and names,
        /// icons, tech names, client brew data and the name checks in Verify are done.
        /// </summary>
        public static bool IsClient;

        /// <summary>
        /// Client only: gives a custom item's icon. The source's icon is used when it
        /// returns null.
        /// </summary>
        public static Func<CustomItemDefinition, UnityEngine.Sprite, UnityEngine.Sprite> IconProvider;

        /// <summary>Client only: the world's server announced that it runs the mod.</summary>
        public static void ServerAnnouncedMod(World world) { ServerHasMod.Add(world.SequenceNumber); }
        /// <summary>
        /// Defaults to an empty delegate, so Report and IconOf can call it without a null check.
        /// </summary>
        public static Action<string> Log = delegate { };

        /// <summary>Client only: the worlds whose server runs the mod.</summary>
        private static readonly HashSet<ulong> ServerHasMod = new HashSet<ulong>();
        /// <summary>
        /// An entry is created by the first Pump that finds the prefab systems; no shown code
        /// removes entries.
        /// </summary>
        private static readonly Dictionary<ulong, WorldProgress> Worlds = new Dictionary<ulong, WorldProgress>();

        /// <summary>True once the world's custom prefabs and recipes are registered.</summary>
        public static bool ArePrefabsRegistered(World world)
        {
            WorldProgress progress;
            // Does not need the item table or the names. Brews count as done once they are either
            // registered or given up on, so a brew failure never holds this back.
            return Worlds.TryGetValue(world.SequenceNumber, out progress)
                && progress.PrefabsRegistered
                && progress.RecipesRegistered
                && (progress.BrewsRegistered || progress.BrewsFailed);
        }

        /// <summary>True once the world is complete and its brews are done with.</summary>
        public static bool IsReadyForBuffs(World world)
        {
            WorldProgress progress;
            // Complete covers prefabs, recipes, table and names; brews are checked on top of it.
            return Worlds.TryGetValue(world.SequenceNumber, out progress) && progress.Complete && (progress.BrewsRegistered || progress.BrewsFailed);
        }

        /// <summary>True once the item table, names and tooltips are extended too.</summary>
        public static bool IsComplete(World world)
        {
            WorldProgress progress;
            // Says nothing about brews, unlike IsReadyForBuffs.
            return Worlds.TryGetValue(world.SequenceNumber, out progress) && progress.Complete;
        }

        /// <summary>Runs the per-world work; call at the start of PrefabCollectionSystem.OnUpdate.</summary>
        public static void Pump(World world)
        {
            // Returns before any WorldProgress is made, so worlds without the prefab systems never
            // get an entry.
            if (HasPrefabSystems(world) == false) return;

            WorldProgress progress;
            if (Worlds.TryGetValue(world.SequenceNumber, out progress) == false)
            {
                // A new entry starts with every stage false and no wait reasons.
                Worlds[world.SequenceNumber] = progress = new WorldProgress();
            }

            // A failed world stays failed; not even the audit runs for it again.
            if (progress.Failed) return;

            // A server may always extend. A client may only do so after ServerAnnouncedMod for
            // this world; until then it stops after prefabs and brews, so IsComplete stays false.
            var mayExtendTable = !IsClient || ServerHasMod.Contains(world.SequenceNumber);
            try
            {
                var stopwatch = FrameTimings.Start();
                // The audit runs on every pump, completed worlds included, and reports each line
                // it returns.
                foreach (var line in PrefabCloner.Audit(world)) Report(world, "prefab audit: " + line);
                FrameTimings.Stop("items: audit", stopwatch);

                // After completion, only brews, which can be reset by SetGearBalance, and the item
                // table, which the game can change, still need work.
                if (progress.Complete)
                {
                    stopwatch = FrameTimings.Start();
                    PumpBrews(world, progress);
                    FrameTimings.Stop("items: brews", stopwatch);

                    stopwatch = FrameTimings.Start();
                    MaintainItemTable(world, progress);
                    FrameTimings.Stop("items: table", stopwatch);
                    return;
                }

                if (progress.PrefabsRegistered == false)
                {
                    // False means some source item is not ready yet; nothing has been cloned then,
                    // so the next pump simply tries again.
                    if (TryRegisterPrefabs(world) == false) return;
                    progress.PrefabsRegistered = true;
                    Report(world, $"{CustomItemCatalog.All.Length} custom item prefabs registered");
                }

                // Brews are pumped before the mayExtendTable gate, so they advance even on a
                // client whose server has not announced the mod.
                PumpBrews(world, progress);

                if (mayExtendTable == false) return;
                if (progress.RecipesRegistered == false)
                {
                    // Recipes must be registered before the table is extended; a false return
                    // retries on the next pump.
                    if (CustomRecipeRegistry.TryRegisterPrefabs(world, Trace) == false) return;
                    progress.RecipesRegistered = true;
                    Report(world, $"{CustomRecipeCatalog.All.Length} custom recipe prefabs registered");
                }

                if (progress.TableExtended == false)
                {
                    // A non-null result is a reason to wait, not an error; errors in the table
                    // code throw into the catch below.
                    var problem = TryExtendItemTable(world);
                    if (problem != null)
                    {
                        // Reports a wait reason only when it differs from the last one, so a
                        // steady wait is logged once rather than every frame.
                        if (problem != progress.LastWaitReason) Report(world, "item table not extended yet: " + problem);
                        progress.LastWaitReason = problem;
                        return;
                    }
                    progress.TableExtended = true;
                }

                if (progress.NamesRegistered == false)
                {
                    // Only a client keeps names and icons.
                    if (IsClient && TryRegisterNames(world) == false) return;
                    // On a server this flag is set without any work, since no names are kept
                    // there.
                    progress.NamesRegistered = true;
                }

                // A second brew pump, now that names are registered, lets a client's brew data
                // register in this same pass.
                PumpBrews(world, progress);

                // After the flags above, Complete is true, so the next pump takes the early branch
                // and these last steps run once per world from here.
                if (IsClient) RegisterTechNames(world);
                AddRecipesToStations(world);

                // The verification lines are reported once, when the world first completes.
                foreach (var line in Verify(world)) Report(world, line);
                foreach (var line in CustomRecipeRegistry.Verify(world)) Report(world, line);
            }
            catch (Exception exception)
            {
                // Any exception from the audit, prefab, recipe, table or name steps ends all work
                // in this world; brews and tech names catch their own.
                progress.Failed = true;
                Report(world, "FAILED, giving up in this world: " + exception);
            }
        }

        private static bool HasPrefabSystems(World world)
        {
            if (world == null || world.IsCreated == false) return false;
            var prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            // Both native maps must be created, because every later step reads them without
            // checking again.
            return prefabSystem != null && world.GetExistingSystemManaged<GameDataSystem>() != null && prefabSystem._PrefabGuidToEntityMap.IsCreated && prefabSystem._PrefabDataLookup.IsCreated;
        }

        /// <summary>
        /// Registers the tech names in the current language.
        /// </summary>
        private static void RegisterTechNames(World world)
        {
            try
            {
                // A failure here is only reported; it neither fails the world nor stops the rest
                // of the pump.
                foreach (var line in CustomRecipeRegistry.RegisterTechNames(world, IsPolish()))
                    Report(world, line);
            }
            catch (Exception exception)
            {
                Report(world, "tech names FAILED: " + exception);
            }
        }

        private static void PumpBrews(World world, WorldProgress progress)
        {
            // Once brews fail in a world they are not retried, but item work carries on.
            if (progress.BrewsFailed) return;
            try
            {
                PumpBrewStages(world, progress);
            }
            catch (Exception exception)
            {
                // IsReadyForBuffs and ArePrefabsRegistered treat this flag as brews being done.
                progress.BrewsFailed = true;
                Report(world, "brews FAILED, giving up on them in this world: " + exception);
            }
        }

        /// <summary>
        /// Registers the brew prefabs; on a client, their data follows once the item
        /// names are registered.
        /// </summary>
        private static void PumpBrewStages(World world, WorldProgress progress)
        {
            if (progress.BrewsRegistered == false)
            {
                // Returns null on success, otherwise a reason to wait, which is logged only when
                // it changes.
                var problem = CustomBrewRegistry.TryRegisterPrefabs(world, Trace);
                if (problem != null)
                {
                    if (problem != progress.LastBrewWaitReason) Report(world, "brews not registered yet: " + problem);
                    progress.LastBrewWaitReason = problem;
                    return;
                }
                // SetGearBalance can clear this flag, so this block runs again with the new
                // values.
                progress.BrewsRegistered = true;
                Report(world, $"{BrewCatalog.All.Length} brews registered");
                foreach (var line in CustomBrewRegistry.Verify(world)) Report(world, line);
            }

            // Client brew data waits until item names are registered.
            if (IsClient && progress.BrewDataRegistered == false && progress.NamesRegistered)
            {
                // The flag is set before the call, so an exception inside it goes to PumpBrews and
                // the data is not tried again.
                progress.BrewDataRegistered = true;
                foreach (var line in CustomBrewRegistry.RegisterClientData(world, Trace)) Report(world, line);
            }
        }

        /// <summary>
        /// Takes over the gear balance a server sent, refreshes the catalogs and has the
        /// world's brews built again when they were already registered.
        /// </summary>
        public static void SetGearBalance(GearBalance balance, World world)
        {
            // The catalogs are refreshed before any world check, so they take the new values even
            // when no world has progress yet.
            GearBalance.Current = balance;
            BrewCatalog.Refresh();
            SealCatalog.Refresh();
            CustomRecipeCatalog.Refresh();
            WorldProgress progress;
            // With no world, no progress or brews not yet registered, nothing is reset; the first
            // registration will then use the new values.
            if (world == null || Worlds.TryGetValue(world.SequenceNumber, out progress) == false || progress.BrewsRegistered == false) return;
            // Clearing the flag makes the next PumpBrews register the brews again with the
            // refreshed catalogs.
            progress.BrewsRegistered = false;
            Report(world, "the server's values differ from those the brews were built with; building them again");
        }

        /// <summary>
        /// Offers the finished recipes to the game's crafting and refining menus.
        /// Safe to call again - stations that opened later get the rest.
        /// </summary>
        public static void AddRecipesToStations(World world)
        {
            WorldProgress progress;
            // Does nothing until the recipes of this world are registered.
            if (Worlds.TryGetValue(world.SequenceNumber, out progress) == false || progress.RecipesRegistered == false) return;
            // Reports only non-zero counts, so repeated calls that add nothing stay quiet.
            var added = CustomRecipeRegistry.AddToStations(world, Trace);
            if (added > 0) Report(world, $"{added} recipe entries added to stations");
            var techs = CustomRecipeRegistry.AddTechsToVBloods(world, Trace);
            if (techs > 0) Report(world, $"{techs} tech entries added to V Bloods");
        }

        /// <summary>
        /// Clones each source item into a new entity, gives it the custom prefab guid
        /// and registers the result. Returns false while the game has not stored its
        /// prefabs yet.
        /// </summary>
        private static bool TryRegisterPrefabs(World world)
        {
            var entityManager = world.EntityManager;
            var prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            var guidsToPrefabs = prefabSystem._PrefabLookupMap;
            var itemDataLookup = world.GetExistingSystemManaged<GameDataSystem>().ItemHashLookupMap;
            var sourceGuid = default(PrefabGUID);

            // Every source item must be ready before any is cloned.
            foreach (var item in CustomItemCatalog.All)
            {
                // The first pass only checks: if any source item lacks a guid, a prefab entity,
                // prefab data or item data, it returns false before cloning anything, so no
                // half-registered set is left behind.
                if (guidsToPrefabs.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceGuid, false) == false ||
                    guidsToPrefabs.TryGetValueWithoutLogging(sourceGuid, out var sourcePrefabEntity) == false ||
                    prefabSystem._PrefabDataLookup.ContainsKey(sourceGuid) == false ||
                    itemDataLookup.ContainsKey(sourceGuid) == false)
                    return false;
            }

            foreach (var item in CustomItemCatalog.All)
            {
                // The second pass repeats lookups that the first pass showed will succeed.
                guidsToPrefabs.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceGuid, false);
                guidsToPrefabs.TryGetValueWithoutLogging(sourceGuid, out var sourcePrefabEntity);

                // A guid that already maps to an entity is reused rather than cloned again; every
                // step below likewise fills only what is missing.
                if (prefabSystem._PrefabGuidToEntityMap.TryGetValue(item.Guid, out var prefabEntity) == false)
                {
                    Trace($"[{world.Name}] cloning {item.SourceItemName} as {item.PrefabName}");
                    prefabEntity = PrefabCloner.Clone(world, sourcePrefabEntity, sourceGuid, item.Guid, item.PrefabName, false);
                }

                if (itemDataLookup.ContainsKey(item.Guid) == false)
                {
                    // Starts from a copy of the source's item data; the entity is redirected to
                    // the clone only when it named the source prefab, and any other entity is
                    // kept.
                    itemDataLookup.TryGetValue(sourceGuid, out ItemData itemData);
                    itemData.ItemTypeGUID = item.Guid;
                    if (itemData.Entity.Equals(sourcePrefabEntity))
                        itemData.Entity = prefabEntity;
                    itemDataLookup.TryAdd(item.Guid, itemData);
                }

                // The clone's own ItemData component was copied from the source and still names
                // the source's guid and entity until it is rewritten here.
                var cloneItemData = ReadItemDataComponent(entityManager, prefabEntity);
                if (cloneItemData.ItemTypeGUID.GuidHash != item.Guid.GuidHash || cloneItemData.Entity.Equals(sourcePrefabEntity))
                {
                    cloneItemData.ItemTypeGUID = item.Guid;
                    if (cloneItemData.Entity.Equals(sourcePrefabEntity))
                        cloneItemData.Entity = prefabEntity;
                    WriteItemDataComponent(entityManager, prefabEntity, cloneItemData);
                }

                // Items with a feeding effect get their FeedPrisoner values overwritten on the
                // clone.
                if (item.Feed != null)
                    WriteFeedEffect(world, prefabEntity, item.Feed);

                // Only positive levels are written; zero or less keeps the level copied from the
                // source.
                if (item.WeaponLevel > 0)
                    WriteWeaponLevel(entityManager, prefabEntity, item.WeaponLevel);
            }

            return true;
        }

        /// <summary>
        /// Sets the weapon level of a prefab that has a WeaponLevelSource component.
        /// </summary>
        private static unsafe void WriteWeaponLevel(EntityManager entityManager, Entity prefab, float level)
        {
            var type = new ComponentType(Il2CppType.Of<WeaponLevelSource>());
            // Prefabs without a WeaponLevelSource component are left unchanged.
            if (entityManager.HasComponent(prefab, type) == false) return;
            IntPtr pointer = (IntPtr)entityManager.GetComponentDataRawRO(prefab, type.TypeIndex);
            // Reads a copy through the read-only pointer, changes it, then writes the whole struct
            // back through a read-write pointer.
            var source = Marshal.PtrToStructure<WeaponLevelSource>(pointer);
            source.Level = level;
            Marshal.StructureToPtr(source, (IntPtr)entityManager.GetComponentDataRawRW(prefab, type.TypeIndex), false);
        }

        /// <summary>
        /// Rewrites the FeedPrisoner component a prefab was copied with, so a cloned
        /// vanilla item gets its own feeding effect.
        /// </summary>
        private static unsafe void WriteFeedEffect(World world, Entity prefab, PrisonerFeedEffect effect)
        {
            var entityManager = world.EntityManager;
            var type = new ComponentType(Il2CppType.Of<FeedPrisoner>());
            // The same read-write pointer is used to write the struct back at the end, after all
            // fields are set.
            IntPtr pointer = (IntPtr)entityManager.GetComponentDataRawRW(prefab, type.TypeIndex);
            var feed = Marshal.PtrToStructure<FeedPrisoner>(pointer);
            feed.RecoverHealth_Min = effect.HealthMin;
            feed.RecoverHealth_Max = effect.HealthMax;
            feed.RecoverMisery_Min = effect.MiseryReliefMin;
            feed.RecoverMisery_Max = effect.MiseryReliefMax;
            if (effect.BloodQualityBonus > 0)
            {
                // Example: a bonus of 25 gives 0.25, used as both minimum and maximum, so the
                // change in quality is always the same.
                var bonus = effect.BloodQualityBonus / PercentPerUnit;
                feed.AlterBloodQuality_Min = bonus;
                feed.AlterBloodQuality_Max = bonus;

                // The blood quality buffs are taken from an item that changes blood quality.
                var prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
                var source = default(PrefabGUID);
                // When the donor item or its component is missing, the buff references stay as the
                // clone copied them from its own source.
                if (prefabSystem._PrefabLookupMap.TryGetPrefabGuidWithName(BloodChangeBuffSourceItem, ref source, false) &&
                    prefabSystem._PrefabLookupMap.TryGetValueWithoutLogging(source, out var sourcePrefab) &&
                    entityManager.HasComponent(sourcePrefab, type))
                {
                    var donor = Marshal.PtrToStructure<FeedPrisoner>((IntPtr)entityManager.GetComponentDataRawRO(sourcePrefab, type.TypeIndex));
                    feed.BuffIncresaeBloodQualitySuccess = donor.BuffIncresaeBloodQualitySuccess;
                    feed.BuffIncresaeBloodQualityFail = donor.BuffIncresaeBloodQualityFail;
                }
            }
            Marshal.StructureToPtr(feed, pointer, false);
        }

        /// <summary>
        /// Reads the ItemData component of a prefab.
        /// </summary>
        private static unsafe ItemData ReadItemDataComponent(EntityManager entityManager, Entity prefab)
        {
            var type = new ComponentType(Il2CppType.Of<ItemData>());
            // Returns a copy; changes take effect only through WriteItemDataComponent.
            IntPtr pointer = (IntPtr)entityManager.GetComponentDataRawRO(prefab, type.TypeIndex);
            return Marshal.PtrToStructure<ItemData>(pointer);
        }

        private static unsafe void WriteItemDataComponent(EntityManager entityManager, Entity prefab, ItemData data)
        {
            var type = new ComponentType(Il2CppType.Of<ItemData>());
            IntPtr pointer = (IntPtr)entityManager.GetComponentDataRawRW(prefab, type.TypeIndex);
            Marshal.StructureToPtr(data, pointer, false);
        }

        /// <summary>
        /// Safe to call every pass: returns null once every custom item is in the
        /// table and the table is sorted, otherwise the reason it cannot be done yet.
        /// </summary>
        private static string TryExtendItemTable(World world)
        {
            var prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();

            // Until the game has made the table, this returns a wait reason instead of throwing.
            if (NativeItemTable.TryOpen(world, out var table) == false)
                return "the game has not created the table";

            var alreadyIn = 0;
            foreach (var item in CustomItemCatalog.All)
                if (NativeItemTable.IndexInList(table, item.Guid) != NativeItemTable.NotFound) alreadyIn++;
            // Example: with 5 catalog items of which 2 are already in the table, missing is 3.
            var missing = CustomItemCatalog.All.Length - alreadyIn;
            // The quick return that makes calling this on every pass cheap once the work is done.
            if (missing == 0 && NativeItemTable.IsSorted(table)) return null;

            // Example: a table of 1085 entries holding 2 custom items gives 1083 vanilla items.
            var vanilla = table.Length - alreadyIn;
            if (prefabSystem.GameDataInitialized == false)
                return $"game data is not initialized ({vanilla} vanilla items so far)";
            // Waits until the vanilla part matches KnownVanillaItemCount exactly, so custom items
            // are only added to a full table.
            if (vanilla != KnownVanillaItemCount)
                return $"it has {vanilla} vanilla items, the full table has {KnownVanillaItemCount}";

            var problem = NativeItemTable.SelfCheck(table);
            // Self-check and room failures throw, so Pump marks the world failed rather than
            // waiting.
            if (problem != null) throw new InvalidOperationException("item table self-check failed: " + problem);
            if (NativeItemTable.HasRoomFor(table, missing) == false)
                throw new InvalidOperationException($"item table has no room for {missing} more items");

            // Only missing guids are appended, so no guid is added twice, and the table is sorted
            // once after all appends.
            foreach (var item in CustomItemCatalog.All)
                if (NativeItemTable.IndexInList(table, item.Guid) == NativeItemTable.NotFound)
                    NativeItemTable.Append(table, item.Guid);
            NativeItemTable.Sort(table);

            // Checked again after sorting; an inconsistency throws as above.
            problem = NativeItemTable.SelfCheck(table);
            if (problem != null) throw new InvalidOperationException("item table is inconsistent after sorting: " + problem);

            Trace($"[{world.Name}] item table: {missing} custom items added to {vanilla} vanilla items and sorted");
            return null;
        }

        /// <summary>
        /// Scratch set shared by every MaintainItemTable call and cleared at its start.
        /// </summary>
        private static readonly HashSet<int> InTable = new HashSet<int>();

        /// <summary>
        /// Restores the item table when the game changed it: a custom item went
        /// missing or the table is no longer sorted by guid hash.
        /// </summary>
        private static void MaintainItemTable(World world, WorldProgress progress)
        {
            if (NativeItemTable.TryOpen(world, out var table) == false) return;
            var unchanged = true;
            InTable.Clear();
            {
                var count = table.Length;
                // One pass both collects every hash and checks the order: a hash smaller than the
                // one before it, such as 5 then 3, marks the table as changed; equal neighbours
                // count as sorted.
                for (var i = 0; i < count; i++)
                {
                    var hash = table[i].GuidHash;
                    if (i > 0 && table[i - 1].GuidHash > hash) unchanged = false;
                    InTable.Add(hash);
                }
            }
            foreach (var item in CustomItemCatalog.All)
                if (InTable.Contains(item.Guid.GuidHash) == false) unchanged = false;
            // An unchanged table costs only this scan; nothing is written.
            if (unchanged) return;

            // Reuses the extension code, which adds only what is missing and sorts again; its
            // exceptions reach Pump and fail the world.
            var problem = TryExtendItemTable(world);
            if (problem == null) Report(world, "the game changed the item table; custom items restored and table sorted");
            else if (problem != progress.LastWaitReason) Report(world, "the game changed the item table and it cannot be restored yet: " + problem);
            // Success stores null, so a later wait reason is reported again even if it matches an
            // earlier one.
            progress.LastWaitReason = problem;
        }

        /// <summary>
        /// Item names and icons are stored per prefab in the managed data registry.
        /// Needs the source item's entry to copy from; when the source has none, the
        /// item is skipped as long as the first catalog item's source has a name and icon.
        /// </summary>
        private static bool TryRegisterNames(World world)
        {
            var guidsToPrefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
            var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            var lookupMap = registry._DataLookupMap;
            var sourceGuid = default(PrefabGUID);

            foreach (var item in CustomItemCatalog.All)
            {
                // Items that already have an entry are skipped, so a retry carries on where an
                // earlier pass stopped.
                if (registry.GetOrDefaultWithoutLogging<ManagedItemData>(item.Guid) != null)
                    continue;

                // A source name that cannot be resolved yet makes the whole pass wait and retry.
                if (guidsToPrefabs.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceGuid, false) == false)
                    return false;

                var source = registry.GetOrDefaultWithoutLogging<ManagedItemData>(sourceGuid);
                if (source == null)
                {
                    // When the source has no entry but the first catalog item's source does, the
                    // registry is taken as loaded and this item is left without a name; otherwise
                    // the pass waits.
                    if (HasNameAndIcon(world, CustomItemCatalog.All[0].SourceItemName) == false) return false;
                    continue;
                }

                // Type registered for the source entry; the clone's entry uses the same one.
                Il2CppSystem.Type componentType = null;
                // Linear scan of the registry for a key with the source's guid whose value is item
                // data, to reuse its component type.
                foreach (var existing in lookupMap)
                {
                    if (existing.Key.PrefabGUID.GuidHash == sourceGuid.GuidHash && existing.Value != null && existing.Value.TryCast<ManagedItemData>() != null)
                    {
                        componentType = existing.Key.ComponentType;
                        break;
                    }
                }
                // Without the source's component type no key can be built, so the pass waits.
                if (componentType == null) return false;

                Trace($"[{world.Name}] registering name and icon of {item.PrefabName}");
                // The source's description is the fallback; each block below that applies replaces
                // it, and the last one wins: fish text with refining bonus, then OwnDescription,
                // then Brew, then Feed.
                var managedData = new ManagedItemData
                {
                    Icon = IconOf(item, source.Icon),
                    Name = new LocalizationKey(item.NameKey),
                    Description = source.Description
                };
                if (item.Description != null)
                {
                    // ApplyFishDescription runs first, because AppendRefineBonus appends to
                    // whatever description key is set at that moment.
                    ApplyFishDescription(world, item, managedData);
                    AppendRefineBonus(world, item, managedData);
                }
                if (item.OwnDescription != null)
                {
                    Localization.LocalizedStrings[item.DescriptionKey] = item.OwnDescription(IsPolish());
                    // Every replacement description is a key with no parameters, so the stored
                    // text is shown as it stands.
                    managedData.Description = new LocalizedStringBuilderBase { Key = new LocalizationKey(item.DescriptionKey), ParameterIndex = 0, ParameterCount = 0 };
                }
                if (item.Brew != null)
                {
                    Localization.LocalizedStrings[item.DescriptionKey] = BrewCatalog.DescriptionOf(item.Brew, IsPolish());
                    managedData.Description = new LocalizedStringBuilderBase { Key = new LocalizationKey(item.DescriptionKey), ParameterIndex = 0, ParameterCount = 0 };
                }
                // If the feed text cannot be built, the description set earlier stays.
                if (item.Feed != null && TryBuildFeedDescription(world, item.Feed, out var text))
                {
                    Localization.LocalizedStrings[item.DescriptionKey] = text;
                    managedData.Description = new LocalizedStringBuilderBase { Key = new LocalizationKey(item.DescriptionKey), ParameterIndex = 0, ParameterCount = 0 };
                }
                var key = new PrefabLookupKey { PrefabGUID = item.Guid, ComponentType = componentType };
                // The entry is keyed by the clone's guid and the component type found for the
                // source.
                Il2CppDictionary.AddWithUnboxedKey(lookupMap, key, managedData);
                // The name text is written under the item's own key, in the language current at
                // this moment.
                Localization.LocalizedStrings[item.NameKey] = DisplayNameOf(item);

                // The game must find the entry that was just added.
                if (registry.GetOrDefaultWithoutLogging<ManagedItemData>(item.Guid) == null)
                    throw new InvalidOperationException("the game does not find the name of " + item.PrefabName + " after it was added");
            }

            return true;
        }

        /// <summary>
        /// The Golden River Bass text with its recover numbers replaced by the values this
        /// item actually gives. The source is read from the live registry.
        /// </summary>
        private static bool TryBuildFeedDescription(World world, PrisonerFeedEffect effect, out string description)
        {
            description = null;
            var prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            var sourceGuid = default(PrefabGUID);

            // Every failure is reported and returns false, so the caller keeps the description it
            // already has.
            if (prefabSystem._PrefabLookupMap.TryGetPrefabGuidWithName(FeedDescriptionSourceItem, ref sourceGuid, false) == false)
            {
                Report(world, "feed description: source item not found");
                return false;
            }
            var source = registry.GetOrDefaultWithoutLogging<ManagedItemData>(sourceGuid);
            if (source == null)
            {
                Report(world, "feed description: source item has no managed data");
                return false;
            }

            // The template is the source description in the current language.
            var text = Localization.Get(source.Description.Key, false);
            if (string.IsNullOrEmpty(text))
            {
                Report(world, "feed description: the source description text is empty");
                return false;
            }

            // Fills health first, then misery; see FillRange for how the numbers are spliced in.
            var filled = FillRange(text, "min", "max", effect.HealthMin, effect.HealthMax);
            filled = FillRange(filled, "MiseryMin", "MiseryMax", effect.MiseryReliefMin, effect.MiseryReliefMax);
            // Any brace left means the template has a placeholder these two calls do not know, so
            // no description is built.
            if (filled.Contains("{"))
            {
                Report(world, $"feed description: unfilled template '{filled}' from '{text}'");
                return false;
            }

            // The blood quality and lasting notes are empty when they do not apply.
            description = filled + BloodQualityNote(effect) + LastingNote(effect);
            return true;
        }

        /// <summary>
        /// Takes the source item's description and, in Polish or English, puts the item's
        /// rarity word into its first colored part.
        /// </summary>
        private static void ApplyFishDescription(World world, CustomItemDefinition item, ManagedItemData managed)
        {
            var guidsToPrefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
            var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            var sourceGuid = default(PrefabGUID);

            // When the source or its entry is missing, the managed description is left as it was.
            if (guidsToPrefabs.TryGetPrefabGuidWithName(item.Description.SourceItem, ref sourceGuid, false) == false) return;
            var source = registry.GetOrDefaultWithoutLogging<ManagedItemData>(sourceGuid);
            if (source == null) return;
            // The source description is taken even when the rarity word cannot be put in below.
            managed.Description = source.Description;

            var word = IsPolish() ? item.Description.RarityWordPl : item.Description.RarityWord;
            // Rarity words exist only in Polish and English, so other languages keep the source
            // text unchanged.
            var wordsMatchLanguage = IsPolish() || string.Equals(Localization.CurrentLanguage, EnglishLanguage, StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(word) || wordsMatchLanguage == false) return;

            var text = Localization.Get(source.Description.Key, false);
            if (string.IsNullOrEmpty(text)) return;
            // Matches one colored span and captures its opening and closing tags.
            var tag = new Regex(@"(<color=[^>]*>)[^<]*(</color>)");
            if (tag.IsMatch(text) == false) return;

            // Only the first span's text is replaced: "<color=red>Common</color> fish" becomes
            // "<color=red>Rare</color> fish" when the word is "Rare".
            text = tag.Replace(text, match => match.Groups[1].Value + word + match.Groups[2].Value, 1);
            Localization.LocalizedStrings[item.DescriptionKey] = text;
            managed.Description = new LocalizedStringBuilderBase { Key = new LocalizationKey(item.DescriptionKey), ParameterIndex = 0, ParameterCount = 0 };
        }

        private static string LastingNote(PrisonerFeedEffect effect)
        {
            // Effects that do not last add no note.
            if (effect.Lasts == false) return string.Empty;
            var polish = IsPolish();
            var count = $"{HighlightOpen}{PrisonerEffectRules.Drawings}{HighlightClose}";
            var stacks = polish ? " Efekty różnych ryb działają razem." : " The effects of different fish hold side by side.";
            // Cases are tried in order: frozen misery first, then no health loss when the drain
            // factor is zero or less, then a reduced loss.
            if (effect.FreezesMisery)
                return (polish ? "\nPrzez " + count + " pobrań krwi cierpienie więźnia nie rośnie." : "\nFor " + count + " drawings of blood the prisoner's misery does not rise.") + stacks;
            if (effect.DrainHealthFactor <= 0f)
                return (polish ? "\nPrzez " + count + " pobrań krwi więzień nie traci zdrowia." : "\nFor " + count + " drawings of blood the prisoner loses no health.") + stacks;
            // Example: a drain factor of 0.75 saves AsPercent(0.25), shown as "25%".
            var saved = HighlightOpen + AsPercent(1f - effect.DrainHealthFactor) + HighlightClose;
            return (polish ? $"\nPrzez {count} pobrań krwi więzień traci o {saved} mniej zdrowia." : $"\nFor {count} drawings of blood the prisoner loses {saved} less health.") + stacks;
        }

        /// <summary>
        /// Names the refining bonus in the item's tooltip, highlighted the way the rarity
        /// and the blood quality note are.
        /// </summary>
        private static void AppendRefineBonus(World world, CustomItemDefinition item, ManagedItemData managed)
        {
            var recipe = CustomRecipeCatalog.RefiningOf(item.PrefabName);
            // Only refining recipes with a bonus item add a line.
            if (recipe == null || recipe.BonusItem == null) return;

            var guidsToPrefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
            var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            var bonusGuid = default(PrefabGUID);
            if (guidsToPrefabs.TryGetPrefabGuidWithName(recipe.BonusItem, ref bonusGuid, false) == false) return;
            var bonus = registry.GetOrDefaultWithoutLogging<ManagedItemData>(bonusGuid);
            var existing = Localization.Get(managed.Description.Key, false);
            // Needs the bonus item's name entry and a finished description text; text still
            // holding a placeholder is left alone.
            if (bonus == null || string.IsNullOrEmpty(existing) || existing.Contains("{")) return;

            var polish = IsPolish();
            var bonusName = HighlightOpen + Localization.Get(bonus.Name, false) + HighlightClose;
            // A chance of 1 or more leaves the chance out; 0.3 is shown as "30%".
            var line = recipe.BonusChance >= 1f
                ? polish ? "Przerób w prasie krwi daje też: " + bonusName + "." : "Refining it in the Blood Press also gives: " + bonusName + "."
                : polish ? $"Przerób w prasie krwi daje też z szansą {HighlightOpen}{AsPercent(recipe.BonusChance)}{HighlightClose}: {bonusName}."
                         : $"Refining it in the Blood Press also gives, with a chance of {HighlightOpen}{AsPercent(recipe.BonusChance)}{HighlightClose}: {bonusName}.";
            // Appends to the current text and stores it under the item's own key, so a later
            // rebuild starts from whatever key managed.Description holds then.
            Localization.LocalizedStrings[item.DescriptionKey] = existing + "\n" + line;
            managed.Description = new LocalizedStringBuilderBase { Key = new LocalizationKey(item.DescriptionKey), ParameterIndex = 0, ParameterCount = 0 };
        }

        private static string BloodQualityNote(PrisonerFeedEffect effect)
        {
            // Here the bonus is already in percent, so 25 is shown as "25%", unlike
            // WriteFeedEffect, which divides it by 100.
            if (effect.BloodQualityBonus <= 0f) return string.Empty;
            var bonus = $"{HighlightOpen}{effect.BloodQualityBonus:0}%{HighlightClose}";
            var tierCap = $"{HighlightOpen}{BloodQualityRules.RareFishCap:0}%{HighlightClose}";
            var cap = $"{HighlightOpen}{PercentPerUnit:0}%{HighlightClose}";
            // Items whose blood quality stays in its tier name the rare fish cap; others name the
            // overall cap of 100%.
            if (IsPolish())
            {
                if (effect.BloodQualityStaysInTier == false) return $"\nZwiększa jakość krwi więźnia o {bonus}, maksymalnie do {cap}.";
                return $"\nZwiększa jakość krwi więźnia o {bonus}, ale nie do następnego progu krwi ani powyżej {tierCap}.";
            }
            if (effect.BloodQualityStaysInTier == false) return $"\nRaises the prisoner's blood quality by {bonus}, up to {cap}.";
            return $"\nRaises the prisoner's blood quality by {bonus}, but not into the next blood tier nor above {tierCap}.";
        }

        /// <summary>Splices "{minName}-{maxName}" (or the same for one value) using the game's own template.</summary>
        private static string FillRange(string template, string minName, string maxName, float min, float max)
        {
            // Both ends are turned into rounded percent strings before anything is replaced.
            var lower = AsPercent(min);
            var upper = AsPercent(max);
            // Example: min and max of 0.1 both give "10%", so "{min} - {max}" becomes just "10%";
            // the dash may be a hyphen or an en dash, with or without spaces.
            if (lower == upper)
            {
                var range = @"\{" + minName + @"\}\s*[-–]\s*\{" + maxName + @"\}";
                template = Regex.Replace(template, range, upper, RegexOptions.IgnoreCase);
            }
            // Each placeholder is then replaced on its own, case-insensitively: min 0.1 and max
            // 0.2 turn "{min}-{max}" into "10%-20%".
            template = Regex.Replace(template, Regex.Escape("{" + minName + "}"), lower, RegexOptions.IgnoreCase);
            return Regex.Replace(template, Regex.Escape("{" + maxName + "}"), upper, RegexOptions.IgnoreCase);
        }

        private static string AsPercent(float fraction)
        {
            // Math.Round rounds halves to even, so a fraction of 0.125 gives "12%".
            return Math.Round(fraction * PercentPerUnit) + "%";
        }

        private static UnityEngine.Sprite IconOf(CustomItemDefinition item, UnityEngine.Sprite sourceIcon)
        {
            // Without a provider, or when it returns null or throws, the item keeps the source's
            // icon.
            if (IconProvider == null) return sourceIcon;
            try
            {
                return IconProvider(item, sourceIcon) ?? sourceIcon;
            }
            catch (Exception exception)
            {
                // Goes to Log directly, with no world prefix, since this helper has no world.
                Log("[custom items] icon of " + item.PrefabName + " failed, using the source's: " + exception);
                return sourceIcon;
            }
        }

        private static bool HasNameAndIcon(World world, string itemName)
        {
            var guidsToPrefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
            var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            var guid = default(PrefabGUID);
            // True only when the name resolves to a guid and the registry holds item data for it.
            return guidsToPrefabs.TryGetPrefabGuidWithName(itemName, ref guid, false) && registry.GetOrDefaultWithoutLogging<ManagedItemData>(guid) != null;
        }

        /// <summary>
        /// The name shown for a custom item: the Polish name when the language is Polish
        /// and the item has one, the English name otherwise.
        /// </summary>
        private static string DisplayNameOf(CustomItemDefinition item)
        {
            // An empty or missing Polish name falls back to the English one.
            if (IsPolish() == false || string.IsNullOrEmpty(item.DisplayNamePl)) return item.DisplayName;
            return item.DisplayNamePl;
        }

        /// <summary>Lines describing the world's item state.</summary>
        public static unsafe List<string> Verify(World world)
        {
            var lines = new List<string>();
            var entityManager = world.EntityManager;
            var prefabSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            var guidsToPrefabs = prefabSystem._PrefabLookupMap;
            var gameData = world.GetExistingSystemManaged<GameDataSystem>();

            // With no table, every item gets NotFound as its index and fails the table check.
            var hasTable = NativeItemTable.TryOpen(world, out var table);
            var passed = 0;
            var indices = new List<string>();
            var foundGuid = default(PrefabGUID);
            var sourceGuid = default(PrefabGUID);
            foreach (var item in CustomItemCatalog.All)
            {
                var problems = new List<string>();

                // Each check adds a reason instead of stopping, so one line lists every problem of
                // an item.
                var inPrefabMap = prefabSystem._PrefabGuidToEntityMap.TryGetValue(item.Guid, out var prefabEntity);
                if (inPrefabMap == false)
                    problems.Add("not in the prefab map");
                else if (entityManager.Exists(prefabEntity) == false)
                    problems.Add("prefab entity was destroyed");

                if (guidsToPrefabs.TryGetPrefabGuidWithName(item.PrefabName, ref foundGuid, false) == false || foundGuid.GuidHash != item.Guid.GuidHash)
                    problems.Add("not found by name");

                if (guidsToPrefabs.GetConversionState(item.Guid) != AssetConversionState.Converted)
                    problems.Add("not marked converted");

                ItemData sourceItemData = default;
                // hasSource gates the checks that compare with the source's item data.
                var hasSource = guidsToPrefabs.TryGetPrefabGuidWithName(item.SourceItemName, ref sourceGuid, false) && gameData.ItemHashLookupMap.TryGetValue(sourceGuid, out sourceItemData);
                if (gameData.ItemHashLookupMap.TryGetValue(item.Guid, out ItemData itemData) == false)
                {
                    problems.Add("no item data");
                }
                else
                {
                    if (itemData.ItemTypeGUID.GuidHash != item.Guid.GuidHash)
                        problems.Add("item data has another item type guid");
                    // The item data should name the clone when the source's data names a real
                    // entity and the clone exists; otherwise it should name the same entity as the
                    // source's data.
                    var expectedPrefab = hasSource && inPrefabMap && sourceItemData.Entity.Equals(Entity.Null) == false ? prefabEntity : sourceItemData.Entity;
                    if (hasSource && itemData.Entity.Equals(expectedPrefab) == false)
                        problems.Add("item data names another entity than it should");
                    if (hasSource && itemData.MaxAmount != sourceItemData.MaxAmount)
                        problems.Add("stack size differs from the source");
                }

                if (inPrefabMap && entityManager.Exists(prefabEntity))
                {
                    var cloneItemData = ReadItemDataComponent(entityManager, prefabEntity);
                    if (cloneItemData.ItemTypeGUID.GuidHash != item.Guid.GuidHash)
                        problems.Add("the prefab's own ItemData component still names the source item");
                    // The same rule for the clone's own component, which is read only when the
                    // clone entity exists.
                    var expectedPrefab = hasSource && sourceItemData.Entity.Equals(Entity.Null) == false ? prefabEntity : sourceItemData.Entity;
                    if (hasSource && cloneItemData.Entity.Equals(expectedPrefab) == false)
                        problems.Add("the prefab's own ItemData component names another entity than it should");
                }

                var onTable = hasTable ? NativeItemTable.IndexInList(table, item.Guid) : NativeItemTable.NotFound;
                var inMap = hasTable ? NativeItemTable.IndexInMap(table, item.Guid) : NativeItemTable.NotFound;
                // The item's index in the table list must match the index the table's map gives
                // for it.
                if (onTable == NativeItemTable.NotFound) problems.Add("not in the network item table");
                else if (inMap != onTable) problems.Add("table list says " + onTable + ", table map says " + inMap);
                // The index is recorded even when it is NotFound, so the summary shows every
                // item's slot.
                indices.Add(onTable.ToString());

                if (item.Feed != null && inPrefabMap && entityManager.Exists(prefabEntity))
                {
                    var type = new ComponentType(Il2CppType.Of<FeedPrisoner>());
                    if (entityManager.HasComponent(prefabEntity, type) == false)
                    {
                        problems.Add("no FeedPrisoner component");
                    }
                    else
                    {
                        var feed = Marshal.PtrToStructure<FeedPrisoner>((IntPtr)entityManager.GetComponentDataRawRO(prefabEntity, type.TypeIndex));
                        // Compares the four recover values exactly with the catalog values written
                        // by WriteFeedEffect.
                        if (feed.RecoverHealth_Min != item.Feed.HealthMin || feed.RecoverHealth_Max != item.Feed.HealthMax ||
                            feed.RecoverMisery_Min != item.Feed.MiseryReliefMin || feed.RecoverMisery_Max != item.Feed.MiseryReliefMax)
                            problems.Add("feeding values differ from the catalog");
                    }
                }

                // Names and icons are only kept on a client.
                if (IsClient && HasNameAndIcon(world, item.SourceItemName))
                {
                    var managed = gameData.ManagedDataRegistry.GetOrDefaultWithoutLogging<ManagedItemData>(item.Guid);
                    if (managed == null) problems.Add("no name and icon");
                    else
                    {
                        var name = Localization.Get(managed.Name, false);
                        // The name is compared in the current language, so a language change after
                        // registration shows up as a mismatch.
                        if (name != DisplayNameOf(item)) problems.Add("name is '" + name + "'");
                        if (managed.Icon == null) problems.Add("no icon");
                    }
                }

                if (problems.Count == 0) passed++;
                lines.Add("verify " + (problems.Count == 0 ? "PASS" : "FAIL") + " " + item.PrefabName + " [" + item.Guid.GuidHash + "] table index " + onTable + (problems.Count == 0 ? "" : ": " + string.Join("; ", problems)));
            }

            // Counts the items that passed and lists all custom item indices in catalog order.
            lines.Add("verify summary: " + passed + "/" + CustomItemCatalog.All.Length + " items OK; item table " + (hasTable ? table.Length.ToString() : "missing") + " items; " + "custom item indices [" + string.Join(",", indices) + "]");
            return lines;
        }

        private static void Report(World world, string message)
        {
            // Report goes to both sinks with a world prefix; Trace alone carries step-by-step
            // detail.
            var line = "[custom items, " + world.Name + "] " + message;
            Trace(line);
            Log(line);
        }

        public static Action<string> TraceSink;
        /// <summary>
        /// Does nothing while no sink is set.
        /// </summary>
        private static void Trace(string message) { TraceSink?.Invoke(message); }

        /// <summary>
        /// Runs the per-world work before each PrefabCollectionSystem update.
        ///</summary>
        [HarmonyPatch(typeof(PrefabCollectionSystem), nameof(PrefabCollectionSystem.OnUpdate))]
        private static class PrefabSystemPatch
        {
            /// <summary>
            /// A Harmony prefix runs before the original OnUpdate, so each world is pumped on every
            /// update of its PrefabCollectionSystem.
            /// </summary>
            private static void Prefix(PrefabCollectionSystem __instance)
            {
                Pump(__instance.World);
            }
        }

        /// <summary>
        /// One instance per world, changed only by Pump, its helpers and SetGearBalance.
        /// </summary>
        private sealed class WorldProgress
        {
            public bool PrefabsRegistered;
            public bool RecipesRegistered;
            public bool BrewsRegistered;
            public bool BrewDataRegistered;
            /// <summary>
            /// Kept apart from Failed, so a brew failure stops only brews.
            /// </summary>
            public bool BrewsFailed;
            /// <summary>
            /// Last brew wait reason reported, so the same reason is not logged again.
            /// </summary>
            public string LastBrewWaitReason;
            public bool TableExtended;
            public bool NamesRegistered;
            public bool Failed;
            /// <summary>
            /// Last table wait reason reported, shared by the extension step and MaintainItemTable;
            /// null after success.
            /// </summary>
            public string LastWaitReason;

            public bool Complete
            {
                // Brews are not part of completion; callers that need them check BrewsRegistered
                // or BrewsFailed as well.
                get { return PrefabsRegistered && RecipesRegistered && TableExtended && NamesRegistered; }
            }
        }
    }
}
