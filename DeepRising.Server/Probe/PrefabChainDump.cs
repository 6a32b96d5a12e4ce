using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using DeepRising.CustomItems;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server.Probe;

/// <summary>
///     Writes down what the game itself defines, from the live world it loaded: the prefab, each of its components with the managed type the game gave it and the values those hold, then
///     each prefab that prefab refers to, one step further along the chain, and possibly one further again.
/// </summary>
internal static class PrefabChainDump
{
    /// <summary>How many steps along the chain are followed unless a <see cref="DepthPrefix" /> argument asks for another number</summary>
    private const int DefaultFollowDepth = 1;
    /// <summary>
    /// Followed by a whole number. "depth=0" dumps only the named prefabs; "depth=2" follows the
    /// chain two steps.
    /// </summary>
    private const string DepthPrefix = "depth=";

    /// <summary>An argument of its own that lists the stats the prefabs being looked for might be changing</summary>
    private const string StatScanPrefix = "stats=";

    /// <summary>The separator between the stats in a <see cref="StatScanPrefix" /> argument, and between the prefabs in a <see cref="ReferrersPrefix" /> one</summary>
    private const char StatSeparator = '+';

    /// <summary>An argument of its own that looks up the prefabs referring to every prefab it names, and dumps each of those too</summary>
    private const string ReferrersPrefix = "refs=";

    /// <summary>An argument of its own giving text to look for, case-insensitively, in the prefabs' names</summary>
    private const string NamesPrefix = "names=";

    /// <summary>How many prefabs one run of the dump writes down in depth, before stopping and saying so</summary>
    private const int MaxPrefabs = 60;

    /// <summary>How deep into nested values the dump goes before writing one out as its type</summary>
    private const int MaxNestingDepth = 3;

    /// <summary>How many elements of a buffer component the dump writes down out of its possibly many: a recipe's outputs are a handful</summary>
    private const int MaxBufferElements = 24;

    /// <summary>The separator between prefab names in one of those arguments</summary>
    private const char NameSeparator = ',';

    /// <summary>
    ///     Writes the requested prefabs to a file at the given path, and every prefab each of those refers to, as many steps along the chain as the depth allows, breadth-first and
    ///     without writing any prefab down twice.
    /// </summary>
    public static void Write(string path, string prefabNames)
    {
        var output = new StringBuilder();
        var followDepth = DefaultFollowDepth;
        var toFollow = new Queue<(PrefabGUID Guid, int Depth)>();
        var followed = new HashSet<int>();

        // Stat, name and referrer sections are written as soon as their argument is read, so they
        // come before every prefab dump. "depth=" takes effect wherever it appears, because
        // followDepth is only read after all arguments are parsed.
        foreach (var argument in prefabNames.Split(NameSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (argument.StartsWith(StatScanPrefix, StringComparison.OrdinalIgnoreCase))
            {
                AppendStatScan(output, argument[StatScanPrefix.Length..]);
                continue;
            }

            if (argument.StartsWith(NamesPrefix, StringComparison.OrdinalIgnoreCase))
            {
                AppendNames(output, argument[NamesPrefix.Length..]);
                continue;
            }

            if (argument.StartsWith(ReferrersPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Referrers start at step 0, just like prefabs named directly.
                foreach (var referrer in AppendReferrers(output, argument[ReferrersPrefix.Length..]))
                    if (followed.Add(referrer.GuidHash))
                        toFollow.Enqueue((referrer, 0));

                continue;
            }

            if (argument.StartsWith(DepthPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A value that does not parse leaves the depth as it was. A negative value follows
                // nothing.
                if (int.TryParse(argument[DepthPrefix.Length..], out var depthGiven)) followDepth = depthGiven;
                continue;
            }

            if (!Core.TryFindPrefab(argument, out var guid))
            {
                output.AppendLine($"! no prefab named '{argument}'");
                continue;
            }

            // Keyed by hash, so a prefab named twice is queued once.
            if (followed.Add(guid.GuidHash)) toFollow.Enqueue((guid, 0));
        }

        var dumped = 0;

        // The cap counts every prefab taken from the queue, including the requested ones and any
        // unconverted ones.
        while (toFollow.Count > 0 && dumped < MaxPrefabs)
        {
            var (guid, depth) = toFollow.Dequeue();
            dumped++;

            var referenced = new List<PrefabGUID>();
            AppendPrefab(output, guid, depth, referenced);

            // The references of a prefab at the last allowed step are gathered but not queued.
            // With depth=1, prefabs at step 0 queue their references at step 1, and those queue
            // nothing. Because of the followed set, a cycle where A names B and B names A still
            // dumps each prefab once.
            if (depth < followDepth)
                foreach (var next in referenced)
                    if (followed.Add(next.GuidHash))
                        toFollow.Enqueue((next, depth + 1));
        }

        // Counts only what was left in the queue; references of prefabs never dumped are not
        // included.
        if (toFollow.Count > 0) output.AppendLine($"! stopped at {MaxPrefabs} prefabs, {toFollow.Count} more were referenced");

        // Must run after the prefab loop, because TypesByName is filled as components are written.
        // The cache is static, so it also holds types resolved in earlier runs.
        AppendEnums(output);
        File.WriteAllText(path, output.ToString());

        Plugin.Logger.LogInfo($"Prefab chain dump: {dumped} prefabs -> {path}");
    }

    /// <summary>Writes down every prefab changing any of the named stats, with how it changes them</summary>
    private static void AppendStatScan(StringBuilder output, string statNames)
    {
        // Stat names are compared with the StatType enum's name, ignoring case.
        var wanted = new HashSet<string>(statNames.Split(StatSeparator), StringComparer.OrdinalIgnoreCase);

        // Without IncludePrefab, Unity queries skip prefab entities, and disabled ones are skipped
        // as well.
        var builder = new EntityQueryBuilder(Allocator.Temp)
                     .AddAll(new ComponentType(Il2CppType.Of<ModifyUnitStatBuff_DOTS>(), ComponentType.AccessMode.ReadOnly))
                     .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);

        var query = Core.EntityManager.CreateEntityQuery(ref builder);

        var prefabs = query.ToEntityArray(Allocator.Temp);
        // A sorted set, so identical lines from different buffer entries appear once.
        var lines = new SortedSet<string>(StringComparer.Ordinal);

        try
        {
            foreach (var prefab in prefabs)
            foreach (var stat in prefab.ReadAll<ModifyUnitStatBuff_DOTS>())
            {
                if (!wanted.Contains(stat.StatType.ToString())) continue;
                lines.Add($"  {stat.StatType} {stat.ModificationType} {stat.Value.ToString(CultureInfo.InvariantCulture)} cap={stat.AttributeCapType} <- {prefab.PrefabName()}");
            }
        }
        finally
        {
            prefabs.Dispose();
            query.Dispose();
            builder.Dispose();
        }

        output.AppendLine($"=== prefabs that change {statNames}: {lines.Count}");

        foreach (var line in lines) output.AppendLine(line);
    }

    /// <summary>Writes down every prefab whose name contains the text, with the level and the health it comes with where it has them</summary>
    private static void AppendNames(StringBuilder output, string text)
    {
        var builder = new EntityQueryBuilder(Allocator.Temp)
                     .AddAll(new ComponentType(Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly))
                     .AddAll(new ComponentType(Il2CppType.Of<Prefab>(), ComponentType.AccessMode.ReadOnly))
                     .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);

        var query = Core.EntityManager.CreateEntityQuery(ref builder);

        var prefabs = query.ToEntityArray(Allocator.Temp);
        var lines = new SortedSet<string>(StringComparer.Ordinal);

        try
        {
            foreach (var prefab in prefabs)
            {
                var name = prefab.PrefabName();
                if (!name.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;

                // Level and health are appended before the line is added, so they take part in
                // sorting and de-duplication.
                if (prefab.TryRead(out UnitLevel level)) name += $" level {level.Level._Value}";
                if (prefab.TryRead(out Health health)) name += $" health {health.MaxHealth._Value:0}";

                lines.Add(name);
            }
        }
        finally
        {
            prefabs.Dispose();
            query.Dispose();
            builder.Dispose();
        }

        output.AppendLine($"=== prefabs with '{text}' in the name: {lines.Count}");

        foreach (var line in lines) output.AppendLine($"  {line}");
    }

    /// <summary>
    ///     Writes down every prefab holding any of the named prefabs, as <see cref="DeepRising.CustomItems.PrefabMemory" /> finds them, and returns those prefabs so that they are
    ///     dumped too
    /// </summary>
    private static List<PrefabGUID> AppendReferrers(StringBuilder output, string prefabNames)
    {
        var sought = new List<PrefabGUID>();
        var referrers = new List<PrefabGUID>();

        foreach (var name in prefabNames.Split(StatSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Core.TryFindPrefab(name, out var guid)) sought.Add(guid);
            else output.AppendLine($"! no prefab named '{name}'");
        }

        var builder = new EntityQueryBuilder(Allocator.Temp)
                     .AddAll(new ComponentType(Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly))
                     .AddAll(new ComponentType(Il2CppType.Of<Prefab>(), ComponentType.AccessMode.ReadOnly))
                     .WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities);

        var query = Core.EntityManager.CreateEntityQuery(ref builder);

        var prefabs = query.ToEntityArray(Allocator.Temp);

        try
        {
            // Every sought prefab scans every prefab, so the cost is sought × searched.
            foreach (var prey in sought)
            {
                var referring = new SortedSet<string>(StringComparer.Ordinal);

                foreach (var suspect in prefabs)
                {
                    var held = PrefabMemory.Find(Core.EntityManager, suspect, prey);
                    if (held.Count == 0) continue;

                    referring.Add($"  {suspect.PrefabName()} in {string.Join(", ", new SortedSet<string>(held))}");
                    // A prefab that names several sought prefabs is returned once for each. Write
                    // drops the repeats through its followed set.
                    referrers.Add(suspect.Read<PrefabGUID>());
                }

                output.AppendLine($"=== prefabs that name {Core.PrefabName(prey)}: {referring.Count} (of {prefabs.Length} searched)");

                foreach (var line in referring) output.AppendLine(line);
            }
        }
        finally
        {
            prefabs.Dispose();
            query.Dispose();
            builder.Dispose();
        }

        return referrers;
    }

    /// <summary>Writes down every enumeration type the fields of the components met with in the run are declared as, and the value each of its members is</summary>
    private static void AppendEnums(StringBuilder output)
    {
        var enums = new SortedDictionary<string, Type>(StringComparer.Ordinal);

        foreach (var type in TypesByName.Values)
        {
            // Names that resolved to no type are cached as null and skipped here.
            if (type == null) continue;

            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (field.FieldType.IsEnum)
                    enums[field.FieldType.FullName] = field.FieldType;
        }

        output.AppendLine();

        foreach (var (name, type) in enums)
        {
            var members = new List<string>();

            foreach (var value in Enum.GetValues(type)) members.Add($"{value}={Convert.ToInt64(value)}");

            output.AppendLine($"enum {name}: {string.Join(", ", members)}");
        }
    }

    /// <summary>Writes down what one prefab is, gathering the GUIDs of the prefabs its components refer to into <paramref name="referenced" /></summary>
    private static void AppendPrefab(StringBuilder output, PrefabGUID guid, int depth, List<PrefabGUID> referenced)
    {
        var mapped = Core.PrefabCollection._PrefabLookupMap.TryGetValueWithoutLogging(guid, out var prefab);
        output.AppendLine();
        output.AppendLine($"=== {Core.PrefabName(guid)} [{guid.GuidHash}] (step {depth}){(mapped ? "" : " (not converted)")}");
        // An unconverted prefab gets only its header and adds no references.
        if (!mapped) return;

        var types = Core.EntityManager.GetComponentTypes(prefab, Allocator.Temp);

        try
        {
            var sorted = new List<ComponentType>();

            foreach (var type in types) sorted.Add(type);

            // Sorted by full type name, so the component order is stable between runs.
            sorted.Sort((a, b) => string.CompareOrdinal(NameOf(a), NameOf(b)));

            // Each component has its own try, so one unreadable component does not stop the rest.
            foreach (var type in sorted)
                try
                {
                    AppendComponent(output, prefab, type, referenced);
                }
                catch (Exception exception)
                {
                    output.AppendLine($"  {NameOf(type)}: ! {exception.GetType().Name}: {exception.Message}");
                }
        }
        finally
        {
            types.Dispose();
        }
    }

    private static string NameOf(ComponentType type) => type.GetManagedType()?.FullName ?? type.TypeIndex.ToString();

    /// <summary>Components left out of the dump, matched by any part of their name</summary>
    private static readonly string[] NoiseNames =
    [
        "NetSnapshot",
        "SnapshotFrameChanged",
        "UpToDateUserBitMask",
        "SyncToUser",
        "Unity.Transforms."
    ];

    /// <summary>The type each component's name resolves to in an assembly of the game's definitions, or null, cached so a name is resolved and walked only once</summary>
    private static readonly Dictionary<string, Type?> TypesByName = new();

    private static unsafe void AppendComponent(StringBuilder output, Entity prefab, ComponentType type, List<PrefabGUID> referenced)
    {
        var name = NameOf(type);

        // Matching is case-sensitive and on any part of the name. "Unity.Transforms." drops the
        // whole namespace.
        foreach (var noise in NoiseNames)
            if (name.Contains(noise, StringComparison.Ordinal))
                return;

        // These kinds have no per-entity data to read through the raw accessors, so only the name
        // is written.
        if (type.IsZeroSized || type.IsManagedComponent || type.IsSharedComponent || type.IsChunkComponent)
        {
            output.AppendLine($"  {name}");
            return;
        }

        var managed = FindType(name);

        // PtrToStructure copies only into a value type. Its layout has to match the component's
        // data for the fields to be meaningful.
        if (managed == null || !managed.IsValueType)
        {
            output.AppendLine($"  {name}: (no readable type)");
            return;
        }

        var manager = Core.EntityManager;

        if (!type.IsBuffer)
        {
            var address = manager.GetComponentDataRawRO(prefab, type.TypeIndex);
            output.AppendLine($"  {name}: {Format(Marshal.PtrToStructure(new IntPtr(address), managed), 0, referenced)}");
        }
        else
        {
            // A buffer lives in memory of its own, reached through its own pointer rather than being the component's data
            var count = manager.GetBufferLength(prefab, type.TypeIndex);

            if (count == 0)
            {
                output.AppendLine($"  {name}[]: empty");
                return;
            }

            // Elements are found at i × elementSize. With an 8-byte element, element 3 starts 24
            // bytes into the buffer.
            var elementSize = Marshal.SizeOf(managed);
            var buffer = (byte*)manager.GetBufferRawRO(prefab, type.TypeIndex);

            for (var i = 0; i < count && i < MaxBufferElements; i++)
                output.AppendLine($"  {name}[{i}]: {Format(Marshal.PtrToStructure(new IntPtr(buffer + i * elementSize), managed), 0, referenced)}");

            // With 30 elements, 24 are written, followed by "6 more".
            if (count > MaxBufferElements) output.AppendLine($"  {name}: {count - MaxBufferElements} more");
        }
    }

    /// <summary>Looks up a type by its full name in the loaded assemblies, remembering the answer</summary>
    private static Type? FindType(string fullName)
    {
        // Misses are cached as null too, so a name that fails to resolve is never searched for
        // again.
        if (TypesByName.TryGetValue(fullName, out var type)) return type;

        Type? found = null;

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                found = assembly.GetType(fullName);
            }
            catch
            {
                // Some assemblies throw when asked for types they cannot resolve the members of - skip to the next rather than stop at the first
            }

            // The first assembly that defines the name is used.
            if (found != null) break;
        }

        TypesByName[fullName] = found;
        return found;
    }

    /// <summary>Writes down one managed value, following the fields of nested structures a few levels down and noting any prefab a GUID names</summary>
    private static string Format(object? value, int depth, List<PrefabGUID> referenced)
    {
        switch (value)
        {
            case null:
                return "null";
            case PrefabGUID guid:
                // A zero hash is written as "-" and never recorded, so an empty GUID is never
                // followed.
                if (guid.GuidHash == 0) return "-";

                // Every nonzero GUID reached is queued as a reference, including the prefab's own
                // PrefabGUID component. The followed set already holds that one, so it is not
                // dumped again.
                referenced.Add(guid);
                return Core.PrefabName(guid);
            case Entity entity:
                // Only the entity's index is written; entities are not followed.
                return $"Entity({entity.Index})";
        }

        var type = value.GetType();

        if (type.IsPrimitive || type.IsEnum) return value.ToString()!;
        // The top-level value is at depth 0. A struct found at depth 3 is written as its type name
        // alone.
        if (!type.IsValueType || depth >= MaxNestingDepth) return type.Name;

        var members = new List<string>();

        // Only public instance fields are written. A struct with none falls back to its type name.
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            members.Add(field.Name + "=" + Format(field.GetValue(value), depth + 1, referenced));

        return members.Count == 0 ? type.Name : "{" + string.Join(", ", members) + "}";
    }
}
