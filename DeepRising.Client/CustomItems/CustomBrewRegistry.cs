/*
 * Clones a potion's four prefabs (ability group, cast, activation, buff) once per brew, points
 * every reference among them and the brew's item at the brew's own guids, then rewrites the buff's
 * stat modifiers and duration on every call. Seal and set buffs are cloned from the potion's buff
 * alone, lose their lifetime and persist through death. TryRegisterPrefabs returns a waiting
 * message until the sources and brew items can be looked up, so it is repeated until it returns
 * null. Verify reads back the same guids, names, links, stats and durations, and
 * RegisterClientData hands the buff bar entries to the BuffBarWriter delegate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;

namespace DeepRising.CustomItems;

/// <summary>
/// Makes each brew's prefabs: the ability group, cast, activation and buff of the potion it is made from,
/// cloned under the brew's own names and numbers and linked to one another and to the brew's item. The buff
/// holds the brew's stats for its duration. The seals' buffs and the set's are cloned from the same potion
/// buff and hold for good.
/// </summary>
internal static class CustomBrewRegistry
{
    /// <summary>
    /// Position of the buff in SourceNames and in each brew's own arrays; in the linked list it
    /// sits one place further on, because the item comes first.
    /// </summary>
    private const int BuffIndex = 3;

    /// <summary>
    /// Client only: puts the brews' and seals' names, descriptions and icons on their buff bar entries and says
    /// what it did.
    /// </summary>
    public static Func<World, string> BuffBarWriter;

    /// <summary>
    /// Same order as each brew's own guids and names (group, cast, activate, buff), so index k
    /// pairs a source with its clone.
    /// </summary>
    private static readonly string[] SourceNames =
    {
        BrewCatalog.SourceGroup, BrewCatalog.SourceCast, BrewCatalog.SourceActivate, BrewCatalog.SourceBuff
    };

    /// <summary>
    /// Clones what is missing and writes every brew's links, stats and duration and every seal's stats again,
    /// so a changed balance reaches prefabs that exist already. Returns null when done, otherwise what it waits for.
    /// </summary>
    public static string TryRegisterPrefabs(World world, Action<string> trace)
    {
        var entityManager = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var lookup = prefabs._PrefabLookupMap;

        // Every source must resolve both by name and to an entity before anything is cloned; the
        // first missing one returns its message and nothing is changed on this call.
        var sources = new PrefabGUID[SourceNames.Length];
        var sourceEntities = new Entity[SourceNames.Length];
        for (var i = 0; i < SourceNames.Length; i++)
        {
            if (!lookup.TryGetPrefabGuidWithName(SourceNames[i], ref sources[i], false)
                || !lookup.TryGetValueWithoutLogging(sources[i], out sourceEntities[i]))
            {
                return "the game has no " + SourceNames[i] + " yet";
            }
        }

        // Each brew's item must already have an entity, since it heads the list of entities whose
        // references are rewritten.
        var items = new Entity[BrewCatalog.All.Length];
        for (var i = 0; i < items.Length; i++)
        {
            var item = default(PrefabGUID);
            if (!lookup.TryGetPrefabGuidWithName(BrewCatalog.All[i].ItemPrefabName, ref item, false)
                || !prefabs._PrefabGuidToEntityMap.TryGetValue(item, out items[i]))
            {
                return BrewCatalog.All[i].ItemPrefabName + " is not registered yet";
            }
        }

        for (var i = 0; i < items.Length; i++)
        {
            var brew = BrewCatalog.All[i];
            PrefabGUID[] own = { brew.GroupGuid, brew.CastGuid, brew.ActivateGuid, brew.BuffGuid };
            string[] names = { brew.GroupPrefabName, brew.CastPrefabName, brew.ActivatePrefabName, brew.BuffPrefabName };

            // The item sits at index 0 and the clones at 1 to 4, in the order of own.
            var linked = new List<Entity> { items[i] };
            for (var k = 0; k < own.Length; k++)
            {
                // CloneOnce hands back a clone that already exists, so later calls only rewrite
                // links and stats; only the buff (k == BuffIndex) is cloned as a buff.
                linked.Add(CloneOnce(world, sourceEntities[k], sources[k], own[k], names[k], k == BuffIndex, trace));
            }

            // Each of them names the brew's own prefabs where the potion's named the potion's.
            foreach (var entity in linked)
            {
                for (var k = 0; k < own.Length; k++)
                {
                    // This runs only after all four clones are made or found, and every source
                    // guid is looked for in every entity, the item included.
                    PrefabMemory.Find(entityManager, entity, sources[k], own[k]);
                }
            }

            // BuffIndex + 1 because the item holds slot 0: with BuffIndex 3 this is linked[4], the
            // buff clone.
            var buff = linked[BuffIndex + 1];
            WriteStats(entityManager, buff, brew.Stats);
            var lifeTime = Type<LifeTime>();
            // A buff without LifeTime has no duration to write, so DurationSeconds is only applied
            // where the component exists.
            if (entityManager.HasComponent(buff, lifeTime))
            {
                // Read copies the component out of entity memory, so the new duration only lands
                // once Write copies it back.
                var life = Read<LifeTime>(entityManager, buff);
                life.Duration = brew.DurationSeconds;
                Write(entityManager, buff, life);
            }
            // Persistence is only added here, never removed.
            if (brew.PersistsThroughDeath)
            {
                KeepThroughDeath(entityManager, buff);
            }
        }

        foreach (var seal in SealCatalog.All)
        {
            // Every seal buff is cloned from the potion's buff, whatever the seal's family.
            RegisterLastingBuff(world, sourceEntities[BuffIndex], sources[BuffIndex], seal.BuffGuid, seal.BuffPrefabName, seal.Stats, trace);
        }
        // The set buff is registered the same way, its stats built by SealCatalog.SetStats().
        RegisterLastingBuff(world, sourceEntities[BuffIndex], sources[BuffIndex], SealCatalog.SetBuffGuid,
            SealCatalog.SetBuffPrefabName, SealCatalog.SetStats(), trace);
        // Null tells the caller every prefab is in place and needs no further attempt.
        return null;
    }

    /// <summary>A buff that holds its stats until it is taken off, through death too.</summary>
    private static void RegisterLastingBuff(World world, Entity source, PrefabGUID sourceGuid, PrefabGUID guid, string name,
        BrewStat[] stats, Action<string> trace)
    {
        var entityManager = world.EntityManager;
        var buff = CloneOnce(world, source, sourceGuid, guid, name, true, trace);
        WriteStats(entityManager, buff, stats);
        var lifeTime = Type<LifeTime>();
        // With LifeTime removed the buff has no duration left to run out.
        if (entityManager.HasComponent(buff, lifeTime))
        {
            entityManager.RemoveComponent(buff, lifeTime);
        }
        KeepThroughDeath(entityManager, buff);
    }

    /// <summary>The prefab of that guid, cloned from the source the first time. Buffs get an asset of their own, so the
    /// game tells them apart from the potion's.</summary>
    private static Entity CloneOnce(World world, Entity source, PrefabGUID sourceGuid, PrefabGUID guid, string name, bool isBuff,
        Action<string> trace)
    {
        // The guid-to-entity map alone decides whether a clone exists; a guid already there is
        // returned as it stands, whatever name is passed.
        if (world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(guid, out var clone))
        {
            return clone;
        }
        trace($"[{world.Name}] cloning {name}");
        return PrefabCloner.Clone(world, source, sourceGuid, guid, name, isBuff);
    }

    private static void KeepThroughDeath(EntityManager entityManager, Entity buff)
    {
        var persists = Type<Buff_Persists_Through_Death>();
        // Checked first so repeated registrations do not add the component again.
        if (!entityManager.HasComponent(buff, persists))
        {
            entityManager.AddComponent(buff, persists);
        }
    }

    /// <summary>One stat modifier per stat, each a copy of the potion's first.</summary>
    private static void WriteStats(EntityManager entityManager, Entity buff, BrewStat[] stats)
    {
        // The potion's first modifier is the template for every row, so a buff with none cannot be
        // written; the exception escapes TryRegisterPrefabs to its caller.
        if (Length<ModifyUnitStatBuff_DOTS>(entityManager, buff) == 0)
        {
            throw new InvalidOperationException("the potion's buff changes no stat to copy");
        }
        // Taken before Clear empties the buffer; each row copies the template's other fields and
        // changes only stat type and value, and an empty stats array leaves the buffer empty.
        var template = ReadElement<ModifyUnitStatBuff_DOTS>(entityManager, buff, 0);
        var buffer = entityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(buff);
        buffer.Clear();
        foreach (var stat in stats)
        {
            var row = template;
            row.StatType = stat.Stat;
            row.Value = stat.Value;
            buffer.Add(row);
        }
    }

    /// <summary>Checks each brew's and seal's prefabs; a line for each failure and a summary.</summary>
    public static List<string> Verify(World world)
    {
        var report = new List<string>();
        var entityManager = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var lookup = prefabs._PrefabLookupMap;

        var brewsPassed = 0;
        foreach (var brew in BrewCatalog.All)
        {
            var problems = new List<string>();
            PrefabGUID[] own = { brew.GroupGuid, brew.CastGuid, brew.ActivateGuid, brew.BuffGuid };
            string[] names = { brew.GroupPrefabName, brew.CastPrefabName, brew.ActivatePrefabName, brew.BuffPrefabName };
            for (var k = 0; k < own.Length; k++)
            {
                CheckPrefab(world, own[k], names[k], problems);
            }

            var item = default(PrefabGUID);
            // The item fails when it has no guid by that name, no entity, or no reference to the
            // brew's ability group; all three give the same message.
            if (!lookup.TryGetPrefabGuidWithName(brew.ItemPrefabName, ref item, false)
                || !prefabs._PrefabGuidToEntityMap.TryGetValue(item, out var itemEntity)
                || PrefabMemory.Find(entityManager, itemEntity, brew.GroupGuid).Count == 0)
            {
                problems.Add("its item does not name its ability group");
            }
            // Stats and duration are only checked where the buff exists, a missing buff being
            // reported already by CheckPrefab.
            if (prefabs._PrefabGuidToEntityMap.TryGetValue(brew.BuffGuid, out var buff) && entityManager.Exists(buff))
            {
                CheckStats(entityManager, buff, brew.Stats, problems);
                if (entityManager.HasComponent(buff, Type<LifeTime>()) && Read<LifeTime>(entityManager, buff).Duration != brew.DurationSeconds)
                {
                    problems.Add("its buff lasts another time");
                }
            }

            if (problems.Count == 0)
            {
                brewsPassed++;
            }
            else
            {
                report.Add($"verify FAIL {brew.ItemPrefabName}: {string.Join("; ", problems)}");
            }
        }

        var sealsPassed = 0;
        // Seals and the set buff are checked as one list, so the summary's seal total is
        // SealCatalog.All.Length plus one.
        var seals = new List<(PrefabGUID Guid, string Name, BrewStat[] Stats)>();
        foreach (var seal in SealCatalog.All)
        {
            seals.Add((seal.BuffGuid, seal.BuffPrefabName, seal.Stats));
        }
        seals.Add((SealCatalog.SetBuffGuid, SealCatalog.SetBuffPrefabName, SealCatalog.SetStats()));
        foreach (var seal in seals)
        {
            var problems = new List<string>();
            CheckPrefab(world, seal.Guid, seal.Name, problems);
            if (prefabs._PrefabGuidToEntityMap.TryGetValue(seal.Guid, out var buff) && entityManager.Exists(buff))
            {
                CheckStats(entityManager, buff, seal.Stats, problems);
            }

            if (problems.Count == 0)
            {
                sealsPassed++;
            }
            else
            {
                report.Add($"verify FAIL {seal.Name}: {string.Join("; ", problems)}");
            }
        }

        // The summary is always the report's last line, after any failure lines.
        report.Add($"verify summary: {brewsPassed}/{BrewCatalog.All.Length} brews OK, {sealsPassed}/{seals.Count} seal buffs OK");
        return report;
    }

    private static void CheckPrefab(World world, PrefabGUID guid, string name, List<string> problems)
    {
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var found = default(PrefabGUID);
        // A guid missing from the map, or mapped to an entity that no longer exists, fails first;
        // only then must the name lead back to the same guid hash.
        if (!prefabs._PrefabGuidToEntityMap.TryGetValue(guid, out var entity) || !world.EntityManager.Exists(entity))
        {
            problems.Add("no prefab " + name);
        }
        else if (!prefabs._PrefabLookupMap.TryGetPrefabGuidWithName(name, ref found, false) || found.GuidHash != guid.GuidHash)
        {
            problems.Add(name + " not found by name");
        }
    }

    private static void CheckStats(EntityManager entityManager, Entity buff, BrewStat[] stats, List<string> problems)
    {
        var count = Length<ModifyUnitStatBuff_DOTS>(entityManager, buff);
        // A different count fails without reading rows; otherwise rows are compared in order, so
        // the same stats in another order also fail.
        var same = count == stats.Length;
        for (var i = 0; same && i < count; i++)
        {
            var row = ReadElement<ModifyUnitStatBuff_DOTS>(entityManager, buff, i);
            same = row.StatType == stats[i].Stat && row.Value == stats[i].Value;
        }
        if (!same)
        {
            problems.Add("its buff holds other stats than the catalog's");
        }
    }

    /// <summary>Client only: the buffs' entries on the buff bar, once the items have their names and icons.</summary>
    public static List<string> RegisterClientData(World world, Action<string> trace)
    {
        if (BuffBarWriter == null)
        {
            // Without a writer the client entries are reported as unwritten instead of failing.
            return new List<string> { "buff bar: nothing writes the brews' entries" };
        }
        trace($"[{world.Name}] writing the buff bar entries of the brews and seals");
        return new List<string> { BuffBarWriter(world) };
    }

    /// <summary>
    /// A read-write component type built from the il2cpp type, used both for component checks and
    /// for raw type indices.
    /// </summary>
    private static ComponentType Type<T>() => new(Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);

    private static unsafe T Read<T>(EntityManager entityManager, Entity entity) where T : struct
    {
        // The component's bytes are read through a read-only raw pointer and marshalled into a
        // managed copy.
        return Marshal.PtrToStructure<T>((IntPtr)entityManager.GetComponentDataRawRO(entity, Type<T>().TypeIndex));
    }

    private static unsafe void Write<T>(EntityManager entityManager, Entity entity, T value) where T : struct
    {
        // Passing false overwrites the component's bytes without freeing anything they held.
        Marshal.StructureToPtr(value, (IntPtr)entityManager.GetComponentDataRawRW(entity, Type<T>().TypeIndex), false);
    }

    private static int Length<T>(EntityManager entityManager, Entity entity) where T : struct
    {
        var type = Type<T>();
        // A missing buffer counts as length zero rather than failing.
        return entityManager.HasComponent(entity, type) ? entityManager.GetBufferLength(entity, type.TypeIndex) : 0;
    }

    private static unsafe T ReadElement<T>(EntityManager entityManager, Entity entity, int index) where T : struct
    {
        var buffer = (byte*)entityManager.GetBufferRawRO(entity, Type<T>().TypeIndex);
        // The index times the marshalled element size gives the byte offset: index 2 of a 40-byte
        // element reads at offset 80; callers keep the index below Length.
        return Marshal.PtrToStructure<T>((IntPtr)(buffer + (index * Marshal.SizeOf<T>())));
    }
}
