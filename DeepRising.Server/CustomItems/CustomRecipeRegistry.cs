/*
 * Builds custom crafting content inside one ECS world from the recipe and tech catalogs.
 * TryRegisterPrefabs first checks that every name each recipe uses resolves, and returns false
 * before anything is cloned if one does not. It then clones the custom techs. For each recipe it
 * clones or reuses the recipe prefab, rewrites its RecipeData, requirement and output buffers,
 * enters it in the recipe table and original-value tables, and links it to its unlock tech.
 * AddTechsToVBloods and AddToStations append the new techs and recipes to V Blood and station
 * buffers, RegisterTechNames gives the techs display data, and Verify reports what is in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.CustomItems;

/// <summary>
/// Turns each custom recipe entry into a recipe: a clone of its source recipe, with its own prefab name
/// and GUID, its own inputs and outputs, and its unlock tech. The recipe is also added to its tech and
/// to the recipe lists of its stations.
/// </summary>
internal static class CustomRecipeRegistry
{
    /// <summary>
    /// Returns false, with nothing cloned, when a recipe's source recipe, input item, output item
    /// or listed input is unknown, or the source is not in the recipe table; otherwise true. On a
    /// second run, clones found by GUID are reused and table entries already present are skipped,
    /// while the buffer contents are rewritten.
    /// </summary>
    public static bool TryRegisterPrefabs(World world, Action<string> trace)
    {
        var entityManager = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookup = prefabs._PrefabLookupMap;
        var recipeTable = world.GetExistingSystemManaged<GameDataSystem>().RecipeHashLookupMap;

        foreach (var recipe in CustomRecipeCatalog.All)
        {
            var sourceGuid = default(PrefabGUID);
            var found = default(PrefabGUID);
            // found is scratch space; only whether each name resolves matters here. A prefab that
            // is not in the recipe table is rejected as a source.
            if (!prefabLookup.TryGetPrefabGuidWithName(recipe.SourceRecipeName, ref sourceGuid)
                || !prefabLookup.TryGetValueWithoutLogging(sourceGuid, out var sourceEntity)
                || !recipeTable.ContainsKey(sourceGuid)
                || !prefabLookup.TryGetPrefabGuidWithName(recipe.InputItem, ref found))
            {
                return false;
            }

            foreach (var output in recipe.Outputs)
            {
                if (!prefabLookup.TryGetPrefabGuidWithName(output.Item, ref found))
                {
                    return false;
                }
            }
            foreach (var input in recipe.Inputs ?? [])
            {
                if (!prefabLookup.TryGetPrefabGuidWithName(input.Item, ref found))
                {
                    return false;
                }
            }
        }

        // Techs are cloned before any recipe is linked to its unlock tech by name in TryAddToTech.
        RegisterTechs(world, trace);

        foreach (var recipe in CustomRecipeCatalog.All)
        {
            var sourceGuid = default(PrefabGUID);
            var input = default(PrefabGUID);
            // These lookups already succeeded in the check loop above, so their results are not
            // tested again.
            prefabLookup.TryGetPrefabGuidWithName(recipe.SourceRecipeName, ref sourceGuid);
            prefabLookup.TryGetValueWithoutLogging(sourceGuid, out var source);
            prefabLookup.TryGetPrefabGuidWithName(recipe.InputItem, ref input);

            // An entity already under the recipe's GUID is reused, so a rerun edits that clone
            // instead of making another.
            if (!prefabs._PrefabGuidToEntityMap.TryGetValue(recipe.Guid, out var clone))
            {
                trace($"[{world.Name}] cloning {recipe.SourceRecipeName} as {recipe.PrefabName}");
                clone = PrefabCloner.Clone(world, source, sourceGuid, recipe.Guid, recipe.PrefabName);
            }

            var data = Read<RecipeData>(entityManager, clone);
            // The cloned RecipeData may still point at the source entity; only that value is
            // redirected to the clone, and any other value is kept.
            if (data.Entity.Equals(source))
            {
                data.Entity = clone;
            }
            data.Guid = recipe.Guid;
            // With no UnlockTech, the AlwaysUnlocked flag copied from the source stays as it is.
            if (recipe.UnlockTech != null)
            {
                // A recipe whose tech the game does not have is opened to everyone.
                data.AlwaysUnlocked = !TryAddToTech(world, recipe, trace);
            }
            // This same data value is later stored in the recipe table and passed to
            // RegisterOriginals, so both see the new Guid and flags.
            Write(entityManager, clone, data);

            // Without inputs of its own, the recipe keeps its source's, with the first slot's item replaced.
            if (recipe.Inputs == null)
            {
                // Precondition: the source recipe has at least one requirement element, since slot
                // 0 is read without a length check. The slot's amount stays the source's.
                var requirement = ReadElement<RecipeRequirementBuffer>(entityManager, clone, 0);
                requirement.Guid = input;
                WriteElement(entityManager, clone, 0, requirement);
            }
            else
            {
                // The first source slot serves as a template, so fields other than Guid and Amount
                // carry over to every new slot. Example: two inputs with amounts 4 and 2 give
                // exactly two rows, each a copy of the template with its own item and amount.
                var template = ReadElement<RecipeRequirementBuffer>(entityManager, clone, 0);
                // Clearing first drops the source's other requirements and keeps a rerun from
                // appending duplicates.
                entityManager.GetBuffer<RecipeRequirementBuffer>(clone).Clear();
                for (var i = 0; i < recipe.Inputs.Length; i++)
                {
                    var item = default(PrefabGUID);
                    prefabLookup.TryGetPrefabGuidWithName(recipe.Inputs[i].Item, ref item);
                    var slot = template;
                    slot.Guid = item;
                    slot.Amount = recipe.Inputs[i].Amount;
                    entityManager.GetBuffer<RecipeRequirementBuffer>(clone).Add(slot);
                }
            }

            // Outputs are edited in place rather than rebuilt, so the catalog count must equal the
            // source's. A mismatch throws instead of returning false, after earlier recipes and
            // this clone have already been changed.
            var outputCount = BufferLength<RecipeOutputBuffer>(entityManager, clone);
            if (outputCount != recipe.Outputs.Length)
            {
                throw new InvalidOperationException(
                    $"{recipe.PrefabName} defines {recipe.Outputs.Length} outputs, its source recipe has {outputCount}");
            }
            // Each output row keeps its other fields and takes the catalog item and amount at the
            // same index; for example, source row 1 becomes Outputs[1].
            for (var i = 0; i < outputCount; i++)
            {
                var item = default(PrefabGUID);
                prefabLookup.TryGetPrefabGuidWithName(recipe.Outputs[i].Item, ref item);
                var output = ReadElement<RecipeOutputBuffer>(entityManager, clone, i);
                output.Guid = item;
                output.Amount = recipe.Outputs[i].Amount;
                WriteElement(entityManager, clone, i, output);
            }

            // The table entry is added only once; on a rerun the stored value is not replaced by
            // the newly written data.
            if (!recipeTable.ContainsKey(recipe.Guid))
            {
                recipeTable.TryAdd(recipe.Guid, data);
            }
            // Runs after the requirement buffer is rebuilt, because it records one amount per
            // current slot.
            RegisterOriginals(world, recipe, clone, sourceGuid, data, trace);

            // For each output that resolves to a loaded prefab and is a custom item,
            // PrefabMemory.Find is given the source and clone recipe GUIDs. Outputs that fail
            // either lookup are skipped without a message.
            foreach (var output in recipe.Outputs)
            {
                var item = default(PrefabGUID);
                if (!prefabLookup.TryGetPrefabGuidWithName(output.Item, ref item))
                {
                    continue;
                }
                if (!prefabs._PrefabGuidToEntityMap.TryGetValue(item, out var outputEntity))
                {
                    continue;
                }
                if (CustomItemCatalog.Find(item) != null)
                {
                    PrefabMemory.Find(entityManager, outputEntity, sourceGuid, recipe.Guid);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Set after the first failure, so the failure is reported once.
    /// </summary>
    private static bool _originalsFailed;

    /// <summary>
    /// Records the clone's craft duration and requirement amounts in the game's tables of original
    /// values, so the server's crafting settings apply to it too.
    /// </summary>
    private static void RegisterOriginals(World world, CustomRecipeDefinition recipe, Entity clone,
        PrefabGUID sourceGuid, RecipeData data, Action<string> trace)
    {
        // The flag is static, so after one exception no later recipe in any world tries again, and
        // the message below appears once per process.
        if (_originalsFailed)
        {
            return;
        }
        try
        {
            var durations = world.GetExistingSystemManaged<GameDataSystem>()._OriginalRecipeDurations;
            // IsCreated guards against a table that was never allocated; an entry already present
            // is left alone.
            if (durations.IsCreated && !durations.ContainsKey(recipe.Guid))
            {
                // The source's recorded original duration is preferred. The clone's current
                // CraftDuration, copied from the source, is the fallback.
                var duration = durations.TryGetValue(sourceGuid, out var from) ? from : data.CraftDuration;
                durations.TryAdd(recipe.Guid, duration);
            }

            var serverSettings = world.GetExistingSystemManaged<SetupServerSettings>();
            // A missing settings system or table ends the method quietly, with the duration
            // already recorded.
            if (serverSettings == null)
            {
                return;
            }
            var requirements = serverSettings._OriginalRecipeRequirementBufferAmount;
            if (!requirements.IsCreated)
            {
                return;
            }
            // One key per requirement slot of the clone; for example, three inputs give keys for
            // indices 0, 1 and 2, each storing that slot's current amount.
            var slots = BufferLength<RecipeRequirementBuffer>(world.EntityManager, clone);
            for (var i = 0; i < slots; i++)
            {
                var key = new SetupServerSettings.PrefabBufferKey { Entity = clone, BufferIndex = i };
                if (!requirements.ContainsKey(key))
                {
                    requirements.TryAdd(key, ReadElement<RecipeRequirementBuffer>(world.EntityManager, clone, i).Amount);
                }
            }
        }
        catch (Exception e)
        {
            // The exception is caught so registration of the remaining recipes goes on, only
            // without these table entries.
            _originalsFailed = true;
            trace($"[{world.Name}] the recipes could not be entered into the game's record of loaded recipes: {e.Message}");
            // Log may be null, in which case only the trace message is produced.
            CustomItemRegistry.Log?.Invoke(
                $"[custom items, {world.Name}] recipes are not in the game's record of loaded recipes ({e.Message}); the server's crafting settings will not apply to them");
        }
    }

    /// <summary>
    /// Clones each custom tech from its source tech, unless it already exists, and empties the clone's
    /// recipe list.
    /// </summary>
    private static void RegisterTechs(World world, Action<string> trace)
    {
        var entityManager = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookup = prefabs._PrefabLookupMap;

        foreach (var tech in CustomTechCatalog.All)
        {
            // A tech whose GUID already has an entity is skipped entirely, so a rerun neither
            // clones nor clears it.
            if (prefabs._PrefabGuidToEntityMap.TryGetValue(tech.Guid, out _))
            {
                continue;
            }
            var sourceGuid = default(PrefabGUID);
            if (!prefabLookup.TryGetPrefabGuidWithName(tech.SourceTechName, ref sourceGuid)
                || !prefabLookup.TryGetValueWithoutLogging(sourceGuid, out var source))
            {
                // An unknown source tech is skipped without a trace message.
                continue;
            }
            trace($"[{world.Name}] cloning {tech.SourceTechName} as {tech.PrefabName}");
            var clone = PrefabCloner.Clone(world, source, sourceGuid, tech.Guid, tech.PrefabName);
            var data = Read<TechData>(entityManager, clone);
            if (data.Entity.Equals(source))
            {
                data.Entity = clone;
            }
            data.Guid = tech.Guid;
            Write(entityManager, clone, data);
            // The clone starts out teaching nothing; TryAddToTech then adds recipes to it one at a
            // time.
            entityManager.GetBuffer<TechUnlockRecipeBuffer>(clone).Clear();
        }
    }

    /// <summary>
    /// Adds each custom tech to the unlock list of the V Blood it names, on prefabs and instances alike.
    /// </summary>
    /// <returns>How many entries were added.</returns>
    public static unsafe int AddTechsToVBloods(World world, Action<string> trace)
    {
        var entityManager = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookup = prefabs._PrefabLookupMap;

        // Techs are grouped by V Blood GuidHash, so each entity needs a single dictionary lookup.
        // Only techs whose clone exists are included, and unknown V Blood names are skipped.
        var byVBlood = new Dictionary<int, List<PrefabGUID>>();
        foreach (var tech in CustomTechCatalog.All)
        {
            if (!prefabs._PrefabGuidToEntityMap.TryGetValue(tech.Guid, out _))
            {
                continue;
            }
            var vBlood = default(PrefabGUID);
            if (prefabLookup.TryGetPrefabGuidWithName(tech.VBloodUnit, ref vBlood))
            {
                if (!byVBlood.TryGetValue(vBlood.GuidHash, out var techs))
                {
                    byVBlood[vBlood.GuidHash] = techs = [];
                }
                techs.Add(tech.Guid);
            }
        }
        // With nothing to add, the method returns before building a query.
        if (byVBlood.Count == 0)
        {
            return 0;
        }

        var techBuffer = new ComponentType(Il2CppType.Of<VBloodUnlockTechBuffer>(), ComponentType.AccessMode.ReadWrite);
        var techGuid = new ComponentType(Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly);
        // IncludePrefab and IncludeDisabledEntities make the query return the V Blood prefabs as
        // well as spawned and disabled instances, so all of them receive the techs.
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(techBuffer)
            .AddAll(techGuid)
            .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);
        var query = entityManager.CreateEntityQuery(ref builder);
        var entities = query.ToEntityArray(Allocator.Temp);

        var given = 0;
        try
        {
            foreach (var entity in entities)
            {
                // PrefabGUID is read straight through the raw component pointer.
                var guid = *(PrefabGUID*)entityManager.GetComponentDataRawRO(entity, techGuid.TypeIndex);
                if (!byVBlood.TryGetValue(guid.GuidHash, out var techs))
                {
                    continue;
                }

                // Existing hashes are gathered first, so a tech already present from an earlier
                // run is not added twice.
                var existing = new HashSet<int>();
                var length = entityManager.GetBufferLength(entity, techBuffer.TypeIndex);
                for (var i = 0; i < length; i++)
                {
                    existing.Add(ReadElement<VBloodUnlockTechBuffer>(entityManager, entity, i).Guid.GuidHash);
                }
                foreach (var tech in techs)
                {
                    if (existing.Contains(tech.GuidHash))
                    {
                        continue;
                    }
                    trace($"[{world.Name}] V Blood entity {entity.Index}: gives tech {tech.GuidHash}");
                    // given counts additions per entity; for example, one tech added to a prefab
                    // and two instances counts as 3.
                    var buffer = entityManager.GetBuffer<VBloodUnlockTechBuffer>(entity);
                    buffer.Add(new VBloodUnlockTechBuffer { Guid = tech });
                    given++;
                }
            }
        }
        finally
        {
            // Disposed in the reverse of creation order, even if a read throws.
            entities.Dispose();
            query.Dispose();
            builder.Dispose();
        }
        return given;
    }

    /// <summary>
    /// Gives each custom tech a name, a description and a sprite in the game's managed data, based on
    /// its source tech's entry.
    /// </summary>
    public static List<string> RegisterTechNames(World world, bool polish)
    {
        var report = new List<string>();
        var prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
        var lookup = registry._DataLookupMap;

        var named = 0;
        foreach (var tech in CustomTechCatalog.All)
        {
            // A tech that already has ManagedTechData counts as named and is left unchanged.
            if (registry.GetOrDefaultWithoutLogging<ManagedTechData>(tech.Guid) != null)
            {
                named++;
                continue;
            }
            var sourceGuid = default(PrefabGUID);
            // An unknown source name is skipped without a report line; only the summary count
            // shows it.
            if (!prefabLookup.TryGetPrefabGuidWithName(tech.SourceTechName, ref sourceGuid))
            {
                continue;
            }
            var sourceData = registry.GetOrDefaultWithoutLogging<ManagedTechData>(sourceGuid);
            if (sourceData == null)
            {
                report.Add($"tech names: the game keeps no name for {tech.SourceTechName}");
                continue;
            }

            // The key carries the component type the source tech's entry was stored under.
            Il2CppSystem.Type componentType = null;
            // Linear scan of the whole map; the first entry for the source GUID that holds
            // ManagedTechData supplies the component type.
            foreach (var pair in lookup)
            {
                if (pair.Key.PrefabGUID.GuidHash == sourceGuid.GuidHash && pair.Value != null
                    && pair.Value.TryCast<ManagedTechData>() != null)
                {
                    componentType = pair.Key.ComponentType;
                    break;
                }
            }
            // With no matching key, the tech is skipped and appears only as a shortfall in the
            // summary.
            if (componentType == null)
            {
                continue;
            }

            // The source tech's sprite, unless the icon item has one of its own.
            var icon = sourceData.Icon;
            var iconItem = default(PrefabGUID);
            if (prefabLookup.TryGetPrefabGuidWithName(tech.IconItem, ref iconItem))
            {
                var iconData = registry.GetOrDefaultWithoutLogging<ManagedItemData>(iconItem);
                // The source sprite is kept when the icon item has no managed data or a null Icon.
                icon = iconData?.Icon ?? icon;
            }

            // The strings go into the global localization table under keys derived from the tech
            // GUID: Polish when polish is true, English otherwise. Later writes overwrite earlier
            // ones.
            Stunlock.Localization.Localization.LocalizedStrings[tech.NameKey] = polish ? tech.DisplayNamePl : tech.DisplayName;
            Stunlock.Localization.Localization.LocalizedStrings[tech.DescriptionKey] = polish ? tech.DescriptionPl : tech.Description;
            // Only the name, description and icon are new; the HUD and display flags are copied
            // from the source entry.
            var managed = new ManagedTechData
            {
                NameKey = new LocalizationKey(tech.NameKey),
                Description = new LocalizedStringBuilderBase { Key = new LocalizationKey(tech.DescriptionKey), ParameterIndex = 0, ParameterCount = 0 },
                Icon = icon,
                OverrideHUDData = sourceData.OverrideHUDData,
                DisplayAsGenericUnlock = sourceData.DisplayAsGenericUnlock,
                DoNotDisplaySubRewards = sourceData.DoNotDisplaySubRewards,
            };
            // Keyed by the new tech GUID, paired with the component type found for the source
            // entry.
            Il2CppDictionary.AddWithUnboxedKey(lookup,
                new PrefabLookupKey { PrefabGUID = tech.Guid, ComponentType = componentType }, managed);
            named++;
        }
        // For example, 3/4 when one tech's source could not be resolved or had no managed data.
        report.Add($"tech names: {named}/{CustomTechCatalog.All.Length} techs named");
        return report;
    }

    /// <summary>
    /// Techs the game does not have. Not an error: the recipe is still made, and opened to everyone
    /// rather than to no one, and the list is said once.
    /// </summary>
    private static readonly SortedSet<string> MissingTechs = [];

    /// <summary>
    /// Returns true when the named tech exists with a recipe-unlock buffer and lists the recipe,
    /// whether added here or already there. Otherwise it records the tech name in MissingTechs and
    /// returns false, which the caller turns into AlwaysUnlocked.
    /// </summary>
    private static bool TryAddToTech(World world, CustomRecipeDefinition recipe, Action<string> trace)
    {
        var entityManager = world.EntityManager;
        var prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;

        var buffer = new ComponentType(Il2CppType.Of<TechUnlockRecipeBuffer>(), ComponentType.AccessMode.ReadWrite);
        var techGuid = default(PrefabGUID);
        if (!prefabLookup.TryGetPrefabGuidWithName(recipe.UnlockTech, ref techGuid)
            || !prefabLookup.TryGetValueWithoutLogging(techGuid, out var techEntity)
            || !entityManager.HasComponent(techEntity, buffer))
        {
            MissingTechs.Add(recipe.UnlockTech);
            return false;
        }

        var length = entityManager.GetBufferLength(techEntity, buffer.TypeIndex);
        // Matching by GuidHash keeps reruns from adding the same recipe twice.
        for (var i = 0; i < length; i++)
        {
            var row = ReadElement<TechUnlockRecipeBuffer>(entityManager, techEntity, i);
            if (row.Guid.GuidHash == recipe.Guid.GuidHash)
            {
                return true;
            }
        }
        trace($"[{world.Name}] {recipe.UnlockTech}: teaches {recipe.PrefabName}");
        var rows = entityManager.GetBuffer<TechUnlockRecipeBuffer>(techEntity);
        rows.Add(new TechUnlockRecipeBuffer { Guid = recipe.Guid });
        return true;
    }

    /// <summary>
    /// Adds each recipe to the recipe lists of its stations, on prefabs and instances alike.
    /// </summary>
    public static int AddToStations(World world, Action<string> trace)
    {
        // Sum of two passes. Refinement stations get entries marked Unlocked and not Disabled;
        // workstations get only the recipe GUID. Each recipe goes only through the pass that
        // matches its RecipeList.
        return AddToStations(world, trace,
            StationRecipeList.Refinement, entry => entry.RecipeGuid,
            recipe => new RefinementstationRecipesBuffer { RecipeGuid = recipe, Unlocked = true, Disabled = false })
            + AddToStations(world, trace,
            StationRecipeList.Workstation, entry => entry.RecipeGuid,
            recipe => new WorkstationRecipesBuffer { RecipeGuid = recipe });
    }

    /// <summary>
    /// Generic over the station buffer element: recipeOf reads an entry's recipe GUID for the
    /// duplicate check, and entryFor builds a new entry. T is constrained to unmanaged because
    /// elements are read from raw buffer memory.
    /// </summary>
    private static unsafe int AddToStations<T>(World world, Action<string> trace, StationRecipeList recipeList,
        Func<T, PrefabGUID> recipeOf, Func<PrefabGUID, T> entryFor) where T : unmanaged
    {
        var entityManager = world.EntityManager;
        var prefabLookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;

        // A recipe with several stations is listed under each of them. Station names that do not
        // resolve are skipped here without a message; Verify reports them.
        var byStation = new Dictionary<int, List<PrefabGUID>>();
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            if (recipe.RecipeList != recipeList)
            {
                continue;
            }
            foreach (var station in recipe.Stations)
            {
                var stationGuid = default(PrefabGUID);
                if (prefabLookup.TryGetPrefabGuidWithName(station, ref stationGuid))
                {
                    if (!byStation.TryGetValue(stationGuid.GuidHash, out var recipes))
                    {
                        byStation[stationGuid.GuidHash] = recipes = [];
                    }
                    recipes.Add(recipe.Guid);
                }
            }
        }
        if (byStation.Count == 0)
        {
            return 0;
        }

        var buffer = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        var guid = new ComponentType(Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly);
        // Prefabs and disabled entities are included, so both station prefabs and placed stations
        // are updated.
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(buffer)
            .AddAll(guid)
            .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);
        var query = entityManager.CreateEntityQuery(ref builder);
        var entities = query.ToEntityArray(Allocator.Temp);

        var added = 0;
        try
        {
            foreach (var entity in entities)
            {
                var prefabGuid = *(PrefabGUID*)entityManager.GetComponentDataRawRO(entity, guid.TypeIndex);
                if (!byStation.TryGetValue(prefabGuid.GuidHash, out var wanted))
                {
                    continue;
                }

                // Duplicates are checked per entity by recipe GuidHash; a station that already
                // offers A and is meant to offer A and B gets only B.
                var offered = new HashSet<int>();
                var length = entityManager.GetBufferLength(entity, buffer.TypeIndex);
                for (var i = 0; i < length; i++)
                {
                    offered.Add(recipeOf(ReadElement<T>(entityManager, entity, i)).GuidHash);
                }
                foreach (var recipe in wanted)
                {
                    if (offered.Contains(recipe.GuidHash))
                    {
                        continue;
                    }
                    trace($"[{world.Name}] station entity {entity.Index}: adding recipe {recipe.GuidHash}");
                    var stationBuffer = entityManager.GetBuffer<T>(entity);
                    stationBuffer.Add(entryFor(recipe));
                    added++;
                }
            }
        }
        finally
        {
            entities.Dispose();
            query.Dispose();
            builder.Dispose();
        }
        return added;
    }

    /// <summary>
    /// Whether the station's recipe list holds the recipe.
    /// </summary>
    private static bool IsOffered(EntityManager entityManager, Entity station, CustomRecipeDefinition recipe)
    {
        // Only the prefab entity named in the catalog is checked, not placed instances. A station
        // without the buffer has length 0 and yields false.
        if (recipe.RecipeList == StationRecipeList.Workstation)
        {
            var length = BufferLength<WorkstationRecipesBuffer>(entityManager, station);
            for (var i = 0; i < length; i++)
            {
                var entry = ReadElement<WorkstationRecipesBuffer>(entityManager, station, i);
                if (entry.RecipeGuid.GuidHash == recipe.Guid.GuidHash)
                {
                    return true;
                }
            }
            return false;
        }
        var refineLength = BufferLength<RefinementstationRecipesBuffer>(entityManager, station);
        for (var i = 0; i < refineLength; i++)
        {
            var entry = ReadElement<RefinementstationRecipesBuffer>(entityManager, station, i);
            if (entry.RecipeGuid.GuidHash == recipe.Guid.GuidHash)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks each recipe's prefab, its entry in the recipe table and its stations, and reports the
    /// failures and a summary.
    /// </summary>
    public static List<string> Verify(World world)
    {
        var report = new List<string>();
        var entityManager = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookup = prefabs._PrefabLookupMap;
        var recipeTable = world.GetExistingSystemManaged<GameDataSystem>().RecipeHashLookupMap;

        var passed = 0;
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            var problems = new List<string>();

            // Exists also catches a GUID map entry whose entity has been destroyed.
            if (!prefabs._PrefabGuidToEntityMap.TryGetValue(recipe.Guid, out var clone) || !entityManager.Exists(clone))
            {
                problems.Add("no prefab");
            }
            if (!recipeTable.ContainsKey(recipe.Guid))
            {
                problems.Add("not in the recipe table");
            }
            // A station counts against the recipe both when its name does not resolve and when it
            // lacks the recipe.
            foreach (var station in recipe.Stations)
            {
                var stationGuid = default(PrefabGUID);
                if (!prefabLookup.TryGetPrefabGuidWithName(station, ref stationGuid)
                    || !prefabLookup.TryGetValueWithoutLogging(stationGuid, out var stationEntity))
                {
                    problems.Add($"station prefab {station} is not available");
                }
                else if (!IsOffered(entityManager, stationEntity, recipe))
                {
                    problems.Add($"not offered by {station}");
                }
            }

            if (problems.Count == 0)
            {
                passed++;
            }
            else
            {
                report.Add($"verify FAIL {recipe.PrefabName}: {string.Join("; ", problems)}");
            }
        }

        // MissingTechs is static and sorted, so it names every tech missed by any TryAddToTech
        // call in the process, once each, in name order.
        report.Add($"verify summary: {passed}/{CustomRecipeCatalog.All.Length} recipes OK" +
            (MissingTechs.Count > 0 ? $"; open to everyone, the game has no tech {string.Join(", ", MissingTechs)}" : ""));
        return report;
    }

    /// <summary>
    /// Reads and writes structs the codebase does not bind, at the address the entity manager exposes.
    /// </summary>
    private static unsafe T Read<T>(EntityManager entityManager, Entity entity) where T : struct
    {
        // The component is copied out with Marshal; changes reach the entity only through Write.
        // The ComponentType serves only to get the TypeIndex.
        var type = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        return Marshal.PtrToStructure<T>((IntPtr)entityManager.GetComponentDataRawRO(entity, type.TypeIndex));
    }

    private static unsafe void Write<T>(EntityManager entityManager, Entity entity, T value) where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        // fDeleteOld is false, so the old bytes are simply overwritten in place.
        Marshal.StructureToPtr(value, (IntPtr)entityManager.GetComponentDataRawRW(entity, type.TypeIndex), false);
    }

    private static int BufferLength<T>(EntityManager entityManager, Entity entity) where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        // Returns 0 when the entity lacks the buffer, so callers' loops do nothing instead of
        // throwing.
        return entityManager.HasComponent(entity, type) ? entityManager.GetBufferLength(entity, type.TypeIndex) : 0;
    }

    private static unsafe T ReadElement<T>(EntityManager entityManager, Entity entity, int index) where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        // Element i sits at base + i * Marshal.SizeOf<T>(); with 16-byte elements, index 2 starts
        // 32 bytes in. The index is not checked, so callers keep it below the buffer length.
        var buffer = (byte*)entityManager.GetBufferRawRO(entity, type.TypeIndex);
        return Marshal.PtrToStructure<T>((IntPtr)(buffer + (index * Marshal.SizeOf<T>())));
    }

    private static unsafe void WriteElement<T>(EntityManager entityManager, Entity entity, int index, T value)
        where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        // Writes use the RW pointer, with the same offset arithmetic and the same index
        // precondition as ReadElement.
        var buffer = (byte*)entityManager.GetBufferRawRW(entity, type.TypeIndex);
        Marshal.StructureToPtr(value, (IntPtr)(buffer + (index * Marshal.SizeOf<T>())), false);
    }
}
