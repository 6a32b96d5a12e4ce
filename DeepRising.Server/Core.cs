/*
 * Holds the server-side handles the rest of the code uses. Initialize finds the world named
 * "Server" and caches its prefab collection and script mapper. EntityManager, GameManager, prefab
 * lookups, clock reads and chat all depend on Initialize having run first. Prefab names resolved
 * by TryFindPrefab are cached for later calls. The day/night clock is located with a fresh entity
 * query on each read, and the Blood Moon helper rewrites that same component in place.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server;

internal static class Core
{
    /// <summary>
    /// Compared exactly against each world's name during Initialize.
    /// </summary>
    private const string ServerWorldName = "Server";

    private static ServerScriptMapper _scriptMapper;

    /// <summary>
    /// Only successful lookups are cached; a name that fails is queried again on every call.
    /// </summary>
    private static readonly Dictionary<string, PrefabGUID> PrefabsByName = new(StringComparer.Ordinal);

    /// <summary>
    /// Set only at the end of Initialize, so a throw leaves it false and a later call tries again.
    /// </summary>
    public static bool IsReady { get; private set; }

    public static World Server { get; private set; }

    public static EntityManager EntityManager => Server.EntityManager;

    public static PrefabCollectionSystem PrefabCollection { get; private set; }

    /// <summary>
    /// Requires Initialize to have set the script mapper first.
    /// </summary>
    public static ServerGameManager GameManager => _scriptMapper.GetServerGameManager();

    public static double ServerTime => GameManager.ServerTime;

    public static void Initialize()
    {
        // Once ready, repeat calls return immediately.
        if (IsReady)
        {
            return;
        }

        foreach (var world in World.s_AllWorlds)
        {
            if (world.Name == ServerWorldName)
            {
                Server = world;
                break;
            }
        }
        if (Server == null)
        {
            // Throws when no world has this name, and IsReady stays false.
            throw new InvalidOperationException($"World '{ServerWorldName}' not found.");
        }

        PrefabCollection = Server.GetExistingSystemManaged<PrefabCollectionSystem>();
        _scriptMapper = Server.GetExistingSystemManaged<ServerScriptMapper>();
        IsReady = true;
    }

    /// <summary>
    /// Unknown GUIDs fall back to their numeric hash as text.
    /// </summary>
    public static string PrefabName(PrefabGUID guid) =>
        PrefabCollection._PrefabLookupMap.TryGetName(guid, out var name) ? name : guid.GuidHash.ToString();

    public static bool TryFindPrefab(string name, out PrefabGUID guid)
    {
        // A null name is rejected before the cache lookup because dictionary keys cannot be null.
        if (name == null)
        {
            guid = default;
            return false;
        }
        if (PrefabsByName.TryGetValue(name, out guid))
        {
            return true;
        }
        if (!PrefabCollection._PrefabLookupMap.TryGetPrefabGuidWithName(name, ref guid, true))
        {
            return false;
        }
        PrefabsByName[name] = guid;
        return true;
    }

    /// <summary>
    /// Any failure to read the clock counts as day, and as no Blood Moon in IsBloodMoon.
    /// </summary>
    public static bool IsNight() => TryReadClock(out var clock, out _) && clock.TimeOfDay == TimeOfDay.Night;

    public static bool IsBloodMoon() => TryReadClock(out var clock, out _) && clock.IsBloodMoonDay();

    /// <summary>
    /// Makes today a Blood Moon day by moving the next Blood Moon day of the cycle to the current day,
    /// and reports the change.
    /// </summary>
    public static bool ForceBloodMoonToday(out string report)
    {
        report = "the day/night cycle could not be read";
        if (!TryReadClock(out var clock, out var holder))
        {
            return false;
        }
        // Sets NextBloodMoonDay to the current day count and writes the modified copy back to the
        // holder entity; clock is a struct copy, so without Write the game would not see the
        // change. The result is IsBloodMoonDay evaluated on that modified copy.
        var previousBloodMoonDay = clock.NextBloodMoonDay;
        var today = clock.TotalDays();
        clock.NextBloodMoonDay = today;
        holder.Write(clock);
        var now = clock.IsBloodMoonDay();
        report = $"day {today}, next Blood Moon day {previousBloodMoonDay} -> {today}, Blood Moon now: {now}";
        return now;
    }

    private static bool TryReadClock(out DayNightCycle clock, out Entity holder)
    {
        clock = default;
        holder = Entity.Null;
        try
        {
            // The query includes system entities; only the first match is used.
            var componentType = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<DayNightCycle>(), ComponentType.AccessMode.ReadOnly);
            var builder = new EntityQueryBuilder(Allocator.Temp)
                .AddAll(componentType).WithOptions(EntityQueryOptions.IncludeSystems);
            var query = EntityManager.CreateEntityQuery(ref builder);
            var entities = query.ToEntityArray(Allocator.Temp);
            // The finally block disposes the temporary array, query and builder on every path,
            // including the early return when nothing matches.
            try
            {
                if (entities.Length == 0)
                {
                    return false;
                }
                holder = entities[0];
                clock = holder.Read<DayNightCycle>();
                return true;
            }
            finally
            {
                entities.Dispose();
                query.Dispose();
                builder.Dispose();
            }
        }
        catch (Exception exception)
        {
            // The error is logged only once; later failures return false without logging.
            if (!_clockErrorLogged)
            {
                Plugin.Logger.LogError($"Could not read the day/night cycle; treating it as day: {exception.Message}");
            }
            _clockErrorLogged = true;
            return false;
        }
    }

    private static bool _clockErrorLogged;

    public static void SendMessage(User user, string text)
    {
        // The text is converted to a fixed 512-byte string before the chat call.
        FixedString512Bytes message = text;
        ServerChatUtils.SendSystemMessageToClient(EntityManager, user, ref message);
    }
}
