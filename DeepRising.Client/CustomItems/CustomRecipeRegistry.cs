/*
 * Registers the custom catalogue recipes and techs into an ECS world by cloning game prefabs under
 * new guids and patching the copies. TryRegisterPrefabs first checks that every name the recipe
 * catalogue uses resolves, and returns false before changing anything if one does not. It then has
 * RegisterTechs clone the techs, and for each recipe it clones or reuses the prefab, rewrites its
 * data, requirements and outputs, and enters it into the game's lookup tables. AddTechsToVBloods,
 * AddToStations and RegisterTechNames are separate public passes over already registered prefabs,
 * and Verify reports on the result. MissingTechs and _originalsFailed are static, so their state
 * carries across worlds and calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.CustomItems;

/// <summary>
/// Registers the techs and recipes of the custom item catalogues. It clones the source prefabs
/// that the definitions point at under their new identity, puts each new recipe under its tech
/// and into the table of its station, and names the cloned techs.
/// </summary>
internal static class CustomRecipeRegistry
{
    /// <summary>
    /// Names of unlock techs that TryAddToTech could not find. Being a set, a name is listed once
    /// however many recipes use it. Nothing clears it, so Verify reports every miss seen since
    /// load, in sorted order.
    /// </summary>
    static readonly SortedSet<string> MissingTechs = new();

    /// <summary>
    /// Returns false only from the checking loop, so a false result means the world was left
    /// untouched. Once the second loop starts, every recipe is processed. An output count mismatch
    /// throws partway through, leaving the earlier recipes registered.
    /// </summary>
    public static bool TryRegisterPrefabs(World world, Action<string> trace)
    {
        var entityManager = world.EntityManager;
        var prefabCollectionSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookupMap = prefabCollectionSystem._PrefabLookupMap;
        var recipeData = world.GetExistingSystemManaged<GameDataSystem>().RecipeHashLookupMap;

        // Scratch target for lookups whose guid is not needed. Only whether the name resolves
        // matters here.
        var found = default(PrefabGUID);
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            var sourceGuid = default(PrefabGUID);
            // The source recipe must resolve both to a guid and to a prefab entity, or the whole
            // pass is abandoned.
            if (!prefabLookupMap.TryGetPrefabGuidWithName(recipe.SourceRecipeName, ref sourceGuid, false)
                || !prefabLookupMap.TryGetValueWithoutLogging(sourceGuid, out var sourceEntity))
                return false;
            // The source must also be a recipe the game knows, and the single input item must
            // resolve even when Inputs replaces it.
            if (!recipeData.ContainsKey(sourceGuid)
                || !prefabLookupMap.TryGetPrefabGuidWithName(recipe.InputItem, ref found, false))
                return false;
            foreach (var output in recipe.Outputs)
                if (!prefabLookupMap.TryGetPrefabGuidWithName(output.Item, ref found, false))
                    return false;
            // A null Inputs means the recipe only swaps the input item, so there is nothing to
            // check.
            foreach (var input in recipe.Inputs ?? Array.Empty<RecipeOutput>())
                if (!prefabLookupMap.TryGetPrefabGuidWithName(input.Item, ref found, false))
                    return false;
        }
        // Runs after the checks pass and before any recipe is cloned, so tech clones exist before
        // recipes are put under their techs.
        RegisterTechs(world, trace);
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            var sourceGuid = default(PrefabGUID);
            // Return values are ignored because the first loop already proved these names resolve.
            prefabLookupMap.TryGetPrefabGuidWithName(recipe.SourceRecipeName, ref sourceGuid, false);
            prefabLookupMap.TryGetValueWithoutLogging(sourceGuid, out var sourceEntity);
            var inputGuid = default(PrefabGUID);
            prefabLookupMap.TryGetPrefabGuidWithName(recipe.InputItem, ref inputGuid, false);
            // A prefab already filed under the recipe's guid is reused. Calling this again in the
            // same world re-patches the existing clone instead of cloning twice.
            var freshClone = !prefabCollectionSystem._PrefabGuidToEntityMap
                .TryGetValue(recipe.Guid, out var clone);
            if (freshClone)
            {
                trace($"[{world.Name}] cloning {recipe.SourceRecipeName} as {recipe.PrefabName}");
                clone = PrefabCloner.Clone(world, sourceEntity, sourceGuid, recipe.Guid, recipe.PrefabName, false);
            }

            // Read copies the component out, so the edits below take effect only through the Write
            // call further down.
            var data = Read<RecipeData>(entityManager, clone);
            // A clone whose data still points at the source entity is redirected to itself. Any
            // other value is left as cloned.
            if (data.Entity.Equals(sourceEntity))
                data.Entity = clone;
            data.Guid = recipe.Guid;
            // A recipe whose tech the game lacks stays open to everyone.
            if (recipe.UnlockTech != null)
                data.AlwaysUnlocked = !TryAddToTech(world, recipe, trace);
            Write(entityManager, clone, data);

            // Without Inputs, only the item of the first requirement changes. Its amount and any
            // further requirements stay as the source recipe had them. The source must have at
            // least one requirement.
            if (recipe.Inputs == null)
            {
                var requirement = ReadElement<RecipeRequirementBuffer>(entityManager, clone, 0);
                requirement.Guid = inputGuid;
                WriteElement(entityManager, clone, 0, requirement);
            }
            else
            {
                // Each cost entry starts from the clone's first requirement; the old
                // requirements are replaced.
                var first = ReadElement<RecipeRequirementBuffer>(entityManager, clone, 0);
                // The template has to be read before this Clear. For Inputs of two entries, the
                // buffer ends with exactly two requirements that share the template's other
                // fields.
                entityManager.GetBuffer<RecipeRequirementBuffer>(clone).Clear();
                var ingredient = default(PrefabGUID);
                for (var i = 0; i < recipe.Inputs.Length; i++)
                {
                    prefabLookupMap.TryGetPrefabGuidWithName(recipe.Inputs[i].Item, ref ingredient, false);
                    var entry = first;
                    entry.Guid = ingredient;
                    entry.Amount = recipe.Inputs[i].Amount;
                    entityManager.GetBuffer<RecipeRequirementBuffer>(clone).Add(entry);
                }
            }

            // The outputs fill the source recipe's output slots, one for one.
            var outputCount = BufferLength<RecipeOutputBuffer>(entityManager, clone);
            // For example, a source recipe with one output slot and a definition with two outputs
            // throws here, after the clone's data has already been written.
            if (outputCount != recipe.Outputs.Length)
                throw new InvalidOperationException(
                    $"{recipe.PrefabName} defines {recipe.Outputs.Length} outputs, its source recipe has {outputCount}");
            // Each slot i gets the guid and amount of Outputs[i], so the order of the definition's
            // outputs matches the source's slots.
            var output = default(PrefabGUID);
            for (var i = 0; i < outputCount; i++)
            {
                prefabLookupMap.TryGetPrefabGuidWithName(recipe.Outputs[i].Item, ref output, false);
                var element = ReadElement<RecipeOutputBuffer>(entityManager, clone, i);
                element.Guid = output;
                element.Amount = recipe.Outputs[i].Amount;
                WriteElement(entityManager, clone, i, element);
            }

            // An existing entry is not replaced, so on a rerun the table keeps the data from the
            // first registration.
            if (!recipeData.ContainsKey(recipe.Guid))
                recipeData.TryAdd(recipe.Guid, data);
            // Runs after requirements are final, because RegisterOriginals records the amounts now
            // in the clone's buffer.
            RegisterOriginals(world, recipe, clone, sourceGuid, data, trace);

            var outputGuid = default(PrefabGUID);
            // Only outputs that are catalogue custom items and have a prefab entity are handed to
            // PrefabMemory.Find, together with the source and new recipe guids.
            foreach (var recipeOutput in recipe.Outputs)
                if (prefabLookupMap.TryGetPrefabGuidWithName(recipeOutput.Item, ref outputGuid, false)
                    && prefabCollectionSystem._PrefabGuidToEntityMap
                        .TryGetValue(outputGuid, out var outputEntity)
                    && CustomItemCatalog.Find(outputGuid) != null)
                {
                    PrefabMemory.Find(entityManager, outputEntity, sourceGuid, recipe.Guid);
                }
        }

        return true;
    }

    /// <summary>
    /// Set by the first exception in RegisterOriginals. From then on that method returns at once
    /// for every recipe in every world, and nothing resets it.
    /// </summary>
    static bool _originalsFailed;

    /// <summary>
    /// Enters the new recipe into the game's record of loaded recipes: its craft duration, taken
    /// over from the source recipe, and the amounts of its requirements, so that the server's
    /// crafting settings apply to it as well.
    /// </summary>
    static void RegisterOriginals(World world, CustomRecipeDefinition recipe, Entity clone,
        PrefabGUID sourceGuid, RecipeData data, Action<string> trace)
    {
        if (_originalsFailed)
            return;
        try
        {
            // The duration record is keyed by recipe guid. It is only touched when it is allocated
            // and has no entry for this recipe yet.
            var durations = world.GetExistingSystemManaged<GameDataSystem>()._OriginalRecipeDurations;
            if (durations.IsCreated && !durations.ContainsKey(recipe.Guid))
            {
                // Prefers the duration recorded for the source recipe. If the source has none, it
                // falls back to the CraftDuration in the clone's RecipeData, which was copied from
                // the source.
                var sourceDuration = durations.TryGetValue(sourceGuid, out var duration) ? duration : data.CraftDuration;
                durations.TryAdd(recipe.Guid, sourceDuration);
            }

            // And the requirement amounts the server settings scale from.
            var setup = world.GetExistingSystemManaged<SetupServerSettings>();
            // Without the settings system or its allocated map, the durations stay recorded and
            // the amounts are skipped without a log.
            if (setup == null)
                return;
            var buffers = setup._OriginalRecipeRequirementBufferAmount;
            if (!buffers.IsCreated)
                return;
            // Zero when the clone has no requirement buffer, and then no key is added.
            var length = BufferLength<RecipeRequirementBuffer>(world.EntityManager, clone);
            for (var i = 0; i < length; i++)
            {
                // Keys are per entity and per buffer slot. A recipe with three requirements gets
                // three keys, indices 0 to 2.
                var key = new SetupServerSettings.PrefabBufferKey { Entity = clone, BufferIndex = i };
                // Amounts already recorded for a slot are kept, so a rerun does not overwrite them
                // with the current amounts.
                if (!buffers.ContainsKey(key))
                    buffers.TryAdd(key, ReadElement<RecipeRequirementBuffer>(world.EntityManager, clone, i).Amount);
            }
        }
        catch (Exception error)
        {
            // Setting the latch before logging means the failure is reported once, not once per
            // remaining recipe.
            _originalsFailed = true;
            trace($"[{world.Name}] the recipes could not be entered into the game's record of loaded recipes: {error.Message}");
            CustomItemRegistry.Log?.Invoke(
                $"[custom items, {world.Name}] recipes are not in the game's record of loaded recipes ({error.Message}); " +
                "the server's crafting settings will not apply to them");
        }
    }

    /// <summary>
    /// Clones a source tech for each custom tech that has no prefab yet, under the custom
    /// tech's own guid and name.
    /// </summary>
    static void RegisterTechs(World world, Action<string> trace)
    {
        // Techs are never rechecked after cloning, so a tech whose source name does not resolve is
        // skipped without a trace. Recipes that use it then end up in MissingTechs.
        var entityManager = world.EntityManager;
        var prefabCollectionSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookupMap = prefabCollectionSystem._PrefabLookupMap;
        var sourceGuid = default(PrefabGUID);
        foreach (var definition in CustomTechCatalog.All)
        {
            // A prefab already under the tech's guid means it was cloned earlier, which makes
            // repeated calls harmless.
            if (prefabCollectionSystem._PrefabGuidToEntityMap.TryGetValue(definition.Guid, out _))
                continue;
            if (!prefabLookupMap.TryGetPrefabGuidWithName(definition.SourceTechName, ref sourceGuid, false)
                || !prefabLookupMap.TryGetValueWithoutLogging(sourceGuid, out var source))
                continue;
            trace($"[{world.Name}] cloning {definition.SourceTechName} as {definition.PrefabName}");
            var clone = PrefabCloner.Clone(world, source, sourceGuid, definition.Guid, definition.PrefabName, false);
            var data = Read<TechData>(entityManager, clone);
            // Same redirect as for recipes: only a self-reference to the source is changed to
            // point at the clone.
            if (data.Entity.Equals(source))
                data.Entity = clone;
            data.Guid = definition.Guid;
            Write(entityManager, clone, data);
            // The clone teaches only the recipes that are added to it later.
            entityManager.GetBuffer<TechUnlockRecipeBuffer>(clone).Clear();
        }
    }

    /// <summary>
    /// Adds each registered custom tech to the unlock table of its V Blood unit, in every
    /// entity of that unit. Returns the additions.
    /// </summary>
    public static unsafe int AddTechsToVBloods(World world, Action<string> trace)
    {
        // Returns the number of buffer entries added across all matching entities. On a second
        // call in the same world this is zero, since existing entries are skipped.
        var entityManager = world.EntityManager;
        var prefabCollectionSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookupMap = prefabCollectionSystem._PrefabLookupMap;

        // Keyed by the unit's guid hash so that each queried entity needs a single dictionary
        // lookup.
        var techsByUnit = new Dictionary<int, List<PrefabGUID>>();
        foreach (var definition in CustomTechCatalog.All)
        {
            var unit = default(PrefabGUID);
            // Techs that RegisterTechs did not clone are left out, so no unit is given a tech
            // without a prefab.
            if (!prefabCollectionSystem._PrefabGuidToEntityMap.TryGetValue(definition.Guid, out _))
                continue;
            if (!prefabLookupMap.TryGetPrefabGuidWithName(definition.VBloodUnit, ref unit, false))
                continue;
            if (!techsByUnit.TryGetValue(unit.GuidHash, out var techs))
                techsByUnit[unit.GuidHash] = techs = new List<PrefabGUID>();
            techs.Add(definition.Guid);
        }
        // Nothing to hand out, so the entity query is not built at all.
        if (techsByUnit.Count == 0)
            return 0;

        var bufferType = new ComponentType(Il2CppType.Of<VBloodUnlockTechBuffer>());
        var guidType = new ComponentType(Il2CppType.Of<PrefabGUID>(),
            ComponentType.AccessMode.ReadOnly);
        // Prefab and disabled entities are included, so the unit's prefab template and inactive
        // copies also receive the techs, not only live units.
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(bufferType)
            .AddAll(guidType)
            .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);
        try
        {
            using var query = entityManager.CreateEntityQuery(ref builder);
            using var units = query.ToEntityArray(Allocator.Temp);
            var given = 0;
            foreach (var entity in units)
            {
                // Reads the entity's PrefabGUID straight from component memory through the
                // read-only type index.
                var unit = *(PrefabGUID*)entityManager.GetComponentDataRawRO(entity, guidType.TypeIndex);
                if (!techsByUnit.TryGetValue(unit.GuidHash, out var techs))
                    continue;
                // Built from the entity's buffer before any addition. A tech the unit already
                // lists is not added again.
                var existing = new HashSet<int>();
                var length = entityManager.GetBufferLength(entity, bufferType.TypeIndex);
                for (var i = 0; i < length; i++)
                    existing.Add(ReadElement<VBloodUnlockTechBuffer>(entityManager, entity, i).Guid.GuidHash);
                foreach (var tech in techs)
                {
                    if (existing.Contains(tech.GuidHash))
                        continue;
                    trace($"[{world.Name}] V Blood entity {entity.Index}: gives tech {tech.GuidHash}");
                    entityManager.GetBuffer<VBloodUnlockTechBuffer>(entity).Add(new VBloodUnlockTechBuffer { Guid = tech });
                    given++;
                }
            }

            return given;
        }
        finally
        {
            // The builder is disposed even when the query throws. The query and the entity array
            // are released by their using declarations.
            builder.Dispose();
        }
    }

    /// <summary>
    /// Names each cloned tech: writes its name and description into the text tables and files
    /// a ManagedTechData for it, built from the source tech's, under the component type the
    /// source's data is kept under. Returns the failures and a summary line.
    /// </summary>
    public static List<string> RegisterTechNames(World world, bool polish)
    {
        // Holds problem lines, and the last entry is always the summary line.
        var failures = new List<string>();
        var lookupMap = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        var registry = world.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
        var lookup = registry._DataLookupMap;
        var registered = 0;
        foreach (var tech in CustomTechCatalog.All)
        {
            // A tech that already has ManagedTechData counts as named and is not touched. Its text
            // is not rewritten, even if the polish flag differs from the earlier call.
            if (registry.GetOrDefaultWithoutLogging<ManagedTechData>(tech.Guid, null) != null)
            {
                registered++;
                continue;
            }
            var source = default(PrefabGUID);
            // A source tech name that does not resolve is skipped without a failure entry. It only
            // shows as a shortfall in the summary count.
            if (!lookupMap.TryGetPrefabGuidWithName(tech.SourceTechName, ref source, false))
                continue;
            var vanilla = registry.GetOrDefaultWithoutLogging<ManagedTechData>(source, null);
            if (vanilla == null)
            {
                failures.Add($"tech names: the game keeps no name for {tech.SourceTechName}");
                continue;
            }

            // Filed under the component type the source tech's data is kept under.
            Il2CppSystem.Type? componentType = null;
            // Scans the whole data map for the first entry under the source guid whose value is
            // ManagedTechData, and copies its component type.
            foreach (var entry in lookup)
            {
                if (entry.Key.PrefabGUID.GuidHash != source.GuidHash || entry.Value == null
                    || entry.Value.TryCast<ManagedTechData>() == null)
                    continue;
                componentType = entry.Key.ComponentType;
                break;
            }
            // With no such entry the tech is skipped silently, so the summary count drops again.
            if (componentType == null)
                continue;

            // Uses the icon item's ManagedItemData icon when the item resolves and has one.
            // Otherwise it falls back to the source tech's icon.
            var icon = vanilla.Icon;
            var iconItem = default(PrefabGUID);
            if (lookupMap.TryGetPrefabGuidWithName(tech.IconItem, ref iconItem, false))
                icon = registry.GetOrDefaultWithoutLogging<ManagedItemData>(iconItem, null)?.Icon ?? icon;

            // The polish flag chooses which language's strings go into the shared text table,
            // under the keys derived from the tech's guid.
            Localization.LocalizedStrings[tech.NameKey] = polish
                ? tech.DisplayNamePl : tech.DisplayName;
            Localization.LocalizedStrings[tech.DescriptionKey] = polish
                ? tech.DescriptionPl : tech.Description;
            // New name and description keys with no parameters. The icon and the three display
            // flags come from the source or the icon item.
            var data = new ManagedTechData
            {
                NameKey = new Stunlock.Localization.LocalizationKey(tech.NameKey),
                Description = new LocalizedStringBuilderBase
                {
                    Key = new Stunlock.Localization.LocalizationKey(tech.DescriptionKey),
                    ParameterIndex = 0,
                    ParameterCount = 0,
                },
                Icon = icon,
                OverrideHUDData = vanilla.OverrideHUDData,
                DisplayAsGenericUnlock = vanilla.DisplayAsGenericUnlock,
                DoNotDisplaySubRewards = vanilla.DoNotDisplaySubRewards,
            };
            // Filed under the new guid and the source's component type, so a lookup for the new
            // tech finds the same kind of entry the game uses for the source.
            Il2CppDictionary.AddWithUnboxedKey(lookup, new PrefabLookupKey
            {
                PrefabGUID = tech.Guid,
                ComponentType = componentType,
            }, data);
            registered++;
        }
        // For example, three catalogue techs of which two were named or already present give "tech
        // names: 2/3 techs named".
        failures.Add($"tech names: {registered}/{CustomTechCatalog.All.Length} techs named");
        return failures;
    }

    /// <summary>
    /// Puts the recipe into its tech's table of recipes it unlocks. Returns false when the game
    /// has no such tech.
    /// </summary>
    static bool TryAddToTech(World world, CustomRecipeDefinition recipe, Action<string> trace)
    {
        // Returns true when the recipe is in the tech's unlock table afterwards, whether it was
        // added now or was already there.
        var entityManager = world.EntityManager;
        var lookupMap = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        var unlockType = new ComponentType(Il2CppType.Of<TechUnlockRecipeBuffer>());
        var techGuid = default(PrefabGUID);
        // A missing name, entity or unlock buffer all count as the game lacking the tech.
        if (!lookupMap.TryGetPrefabGuidWithName(recipe.UnlockTech, ref techGuid, false)
            || !lookupMap.TryGetValueWithoutLogging(techGuid, out var tech)
            || !entityManager.HasComponent(tech, unlockType))
        {
            MissingTechs.Add(recipe.UnlockTech);
            return false;
        }

        var length = entityManager.GetBufferLength(tech, unlockType.TypeIndex);
        // Matching by guid hash keeps a rerun from adding the recipe a second time.
        for (var i = 0; i < length; i++)
            if (ReadElement<TechUnlockRecipeBuffer>(entityManager, tech, i).Guid.GuidHash == recipe.Guid.GuidHash)
                return true;
        trace($"[{world.Name}] {recipe.UnlockTech}: teaches {recipe.PrefabName}");
        entityManager.GetBuffer<TechUnlockRecipeBuffer>(tech).Add(new TechUnlockRecipeBuffer { Guid = recipe.Guid });
        return true;
    }

    /// <summary>
    /// Puts the catalog recipes into the recipe tables of their stations - the refinement table
    /// or the workstation table - in every entity carrying those buffers. Returns the additions.
    /// </summary>
    public static int AddToStations(World world, Action<string> trace)
    {
        // The result is the sum of both station kinds. Refinement entries are added unlocked and
        // enabled, while workstation entries set only the recipe guid and leave the other fields
        // at their defaults.
        return AddToStations<RefinementstationRecipesBuffer>(world, trace,
            StationRecipeList.Refinement, entry => entry.RecipeGuid,
            recipe => new RefinementstationRecipesBuffer
            {
                RecipeGuid = recipe,
                Unlocked = true,
                Disabled = false,
            }) +
            AddToStations<WorkstationRecipesBuffer>(world, trace,
                StationRecipeList.Workstation, entry => entry.RecipeGuid,
                recipe => new WorkstationRecipesBuffer { RecipeGuid = recipe });
    }

    /// <summary>
    /// Shared by both buffer kinds: recipeOf pulls the recipe guid out of an existing entry for the
    /// duplicate check, and entryFor builds the entry to append.
    /// </summary>
    static unsafe int AddToStations<T>(World world, Action<string> trace,
        StationRecipeList recipeList, Func<T, PrefabGUID> recipeOf,
        Func<PrefabGUID, T> entryFor) where T : unmanaged
    {
        var entityManager = world.EntityManager;
        var lookupMap = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;

        // station guid hash => the recipes it should offer.
        var targets = new Dictionary<int, List<PrefabGUID>>();
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            // Only recipes that belong to this buffer kind are gathered, so each call fills one
            // kind of table.
            if (recipe.RecipeList != recipeList)
                continue;
            foreach (var station in recipe.Stations)
            {
                var stationGuid = default(PrefabGUID);
                // Station names that do not resolve are skipped here. Verify reports them as
                // unavailable.
                if (!lookupMap.TryGetPrefabGuidWithName(station, ref stationGuid, false))
                    continue;
                if (!targets.TryGetValue(stationGuid.GuidHash, out var recipes))
                    targets[stationGuid.GuidHash] = recipes = new List<PrefabGUID>();
                // A recipe listing two stations is added to both of their lists.
                recipes.Add(recipe.Guid);
            }
        }
        // Returns before building a query when no recipe of this kind has a resolvable station.
        if (targets.Count == 0)
            return 0;

        var bufferType = new ComponentType(Il2CppType.Of<T>());
        var guidType = new ComponentType(
            Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly);
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(bufferType)
            .AddAll(guidType)
            .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);
        try
        {
            using var query = entityManager.CreateEntityQuery(ref builder);
            using var stations = query.ToEntityArray(Allocator.Temp);
            var additions = 0;
            foreach (var entity in stations)
            {
                // Each entity's PrefabGUID hash picks its list of recipes. Entities of other
                // prefabs are skipped.
                var guid = *(PrefabGUID*)entityManager.GetComponentDataRawRO(entity, guidType.TypeIndex);
                if (!targets.TryGetValue(guid.GuidHash, out var recipes))
                    continue;
                // Recipes the entity already offers are left alone, so calling the pass again adds
                // nothing.
                var existing = new HashSet<int>();
                var length = entityManager.GetBufferLength(entity, bufferType.TypeIndex);
                for (var i = 0; i < length; i++)
                    existing.Add(recipeOf(ReadElement<T>(entityManager, entity, i)).GuidHash);
                foreach (var recipe in recipes)
                {
                    if (existing.Contains(recipe.GuidHash))
                        continue;
                    trace($"[{world.Name}] station entity {entity.Index}: adding recipe {recipe.GuidHash}");
                    entityManager.GetBuffer<T>(entity).Add(entryFor(recipe));
                    additions++;
                }
            }

            // Returns the count of entries added over all entities of both matching prefabs and
            // copies.
            return additions;
        }
        finally
        {
            builder.Dispose();
        }
    }

    /// <summary>
    /// Looks in the buffer that matches the recipe's list: the workstation buffer for Workstation,
    /// and the refinement buffer for any other value. A station without that buffer counts as not
    /// offering it.
    /// </summary>
    static bool IsOffered(EntityManager entityManager, Entity station, CustomRecipeDefinition recipe)
    {
        if (recipe.RecipeList == StationRecipeList.Workstation)
        {
            var length = BufferLength<WorkstationRecipesBuffer>(entityManager, station);
            for (var i = 0; i < length; i++)
                if (ReadElement<WorkstationRecipesBuffer>(entityManager, station, i)
                    .RecipeGuid.GuidHash == recipe.Guid.GuidHash)
                    return true;
            return false;
        }

        var refineLength = BufferLength<RefinementstationRecipesBuffer>(entityManager, station);
        for (var i = 0; i < refineLength; i++)
            if (ReadElement<RefinementstationRecipesBuffer>(entityManager, station, i)
                .RecipeGuid.GuidHash == recipe.Guid.GuidHash)
                return true;

        return false;
    }

    /// <summary>What the TryRegisterPrefabs pass did, checked against the world's own tables.</summary>
    public static List<string> Verify(World world)
    {
        // One failure line per unhealthy recipe, followed by a summary line.
        var failures = new List<string>();
        var entityManager = world.EntityManager;
        var prefabCollectionSystem = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var prefabLookupMap = prefabCollectionSystem._PrefabLookupMap;
        var recipeData = world.GetExistingSystemManaged<GameDataSystem>().RecipeHashLookupMap;

        var healthy = 0;
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            var problems = new List<string>();
            // The guid must map to an entity that still exists in the world.
            if (!prefabCollectionSystem._PrefabGuidToEntityMap.TryGetValue(recipe.Guid, out var clone)
                || !entityManager.Exists(clone))
                problems.Add("no prefab");
            if (!recipeData.ContainsKey(recipe.Guid))
                problems.Add("not in the recipe table");

            // Only the station's prefab entity from the lookup map is checked, not the placed
            // copies that AddToStations also updates.
            foreach (var stationName in recipe.Stations)
            {
                var station = default(PrefabGUID);
                if (!prefabLookupMap.TryGetPrefabGuidWithName(stationName, ref station, false)
                    || !prefabLookupMap.TryGetValueWithoutLogging(station, out var stationEntity))
                    problems.Add($"station prefab {stationName} is not available");
                else if (!IsOffered(entityManager, stationEntity, recipe))
                    problems.Add($"not offered by {stationName}");
            }

            if (problems.Count == 0)
                healthy++;
            else
                failures.Add($"verify FAIL {recipe.PrefabName}: {string.Join("; ", problems)}");
        }

        // For example, four healthy recipes out of five give "4/5 recipes OK". The tail lists
        // every tech name in MissingTechs, which is collected across all calls.
        failures.Add($"verify summary: {healthy}/{CustomRecipeCatalog.All.Length} recipes OK" +
            (MissingTechs.Count > 0
                ? $"; open to everyone, the game has no tech {string.Join(", ", MissingTechs)}"
                : ""));
        return failures;
    }

    /// <summary>
    /// Copies the component out of entity memory through the read-only pointer. Changes to the
    /// returned value are not seen by the entity until Write copies it back.
    /// </summary>
    static unsafe T Read<T>(EntityManager entityManager, Entity entity) where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>());
        return Marshal.PtrToStructure<T>(
            (IntPtr)entityManager.GetComponentDataRawRO(entity, type.TypeIndex))!;
    }

    /// <summary>
    /// Overwrites the entity's component in place through the read-write pointer. It passes false
    /// so the old contents are not freed as a managed structure first.
    /// </summary>
    static unsafe void Write<T>(EntityManager entityManager, Entity entity, T value) where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>());
        Marshal.StructureToPtr(value,
            (IntPtr)entityManager.GetComponentDataRawRW(entity, type.TypeIndex), false);
    }

    /// <summary>
    /// Returns 0 instead of failing when the entity has no such buffer, so callers can loop without
    /// checking first.
    /// </summary>
    static int BufferLength<T>(EntityManager entityManager, Entity entity) where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>());
        return entityManager.HasComponent(entity, type)
            ? entityManager.GetBufferLength(entity, type.TypeIndex) : 0;
    }

    /// <summary>
    /// Finds element index by offsetting the raw buffer by index times the marshalled size. The
    /// caller must keep index below the buffer length, since nothing here checks it.
    /// </summary>
    static unsafe T ReadElement<T>(EntityManager entityManager, Entity entity, int index) where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>());
        var buffer = (byte*)entityManager.GetBufferRawRO(entity, type.TypeIndex);
        return Marshal.PtrToStructure<T>((IntPtr)(buffer + index * Marshal.SizeOf<T>()))!;
    }

    /// <summary>
    /// Writes element index in place with the same offset arithmetic as ReadElement, under the same
    /// requirement that index lies within the buffer.
    /// </summary>
    static unsafe void WriteElement<T>(EntityManager entityManager, Entity entity, int index, T value)
        where T : struct
    {
        var type = new ComponentType(Il2CppType.Of<T>());
        var buffer = (byte*)entityManager.GetBufferRawRW(entity, type.TypeIndex);
        Marshal.StructureToPtr(value, (IntPtr)(buffer + index * Marshal.SizeOf<T>()), false);
    }
}
