using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DeepRising.Shared;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace DeepRising.Server.Fishing;

/// <summary>Schools of fish: from time to time a roll decides whether a school
/// comes to one of the fishing waters for a while. While it is there, its water
/// is marked on the map for players of a high enough level, everyone is told
/// when it comes and leaves, and a fishing spot is kept in it while players are
/// near. One school at a time.</summary>
internal static class Schools
{
    private const string SpotPrefabName = "Char_Fish_General";
    private const double TickSeconds = 5;
    /// <summary>
    /// The circle is sent again every AreaRepeatSeconds, so a player who connects later gets it
    /// within that time.
    /// </summary>
    private const double AreaRepeatSeconds = 20;
    private const double SecondsPerMinute = 60;
    private const float KeepSpotRange = 70;
    private const string AreaName = "school:world";
    /// <summary>
    /// Read on every use, so a changed balance applies on the next call.
    /// </summary>
    private static DeepRising.Shared.SchoolBalance Balance => DeepRising.Shared.SchoolBalance.Current;

    private static FishingWater _water;
    /// <summary>
    /// Kept after the school leaves so the next place chosen can avoid it.
    /// </summary>
    private static FishingWater _lastWater;
    private static double _leavesAt;
    /// <summary>
    /// All times start at 0, so the first Tick rolls at once, as soon as fishing waters exist.
    /// </summary>
    private static double _nextRollAt;
    private static double _nextTick;
    private static double _nextAreaSend;

    /// <summary>Is a spot at this place within a school's range right now.</summary>
    public static bool IsAt(float3 spotPosition)
    {
        if (!Balance.Enabled || _water == null) return false;
        // Distance on the ground plane only; height is ignored.
        return SchoolRules.IsInSchool(math.distance(_water.Centre.xz, spotPosition.xz), _water.Radius);
    }

    /// <summary>The school currently there, or the time left to the next roll if none is.</summary>
    public static bool TryGet(double now, out FishingWater water, out int minutes)
    {
        water = _water;
        minutes = 0;
        if (!Balance.Enabled) return false;
        // Time until leaving while a school is there, otherwise until the next roll.
        var when = _water != null ? _leavesAt : _nextRollAt;
        // Rounded up: 61 s left gives 2 min; a time already passed gives 0.
        minutes = (int)Math.Ceiling(Math.Max(0, when - now) / SecondsPerMinute);
        return true;
    }

    /// <summary>Sends a school off right away, to a random water.</summary>
    public static bool ComeNow(double now)
    {
        if (!Balance.Enabled) return false;
        // The old school leaves first and players are told; if Come then finds no water with a
        // table, no school is left.
        if (_water != null) Leave();
        return Come(now);
    }

    /// <summary>Makes the school depart right away.</summary>
    public static bool LeaveNow()
    {
        if (_water == null) return false;
        Leave();
        return true;
    }

    public static void Tick(double now)
    {
        // Checked on every call, outside the TickSeconds throttle, so Come's reset of
        // _nextAreaSend sends the circle on the very next call.
        if (now >= _nextAreaSend && _water != null && Balance.Enabled)
        {
            _nextAreaSend = now + AreaRepeatSeconds;
            SendArea();
        }
        if (now < _nextTick) return;
        _nextTick = now + TickSeconds;

        if (!Balance.Enabled)
        {
            // Switching the school off while fish present would strand its circle on the map.
            if (_water != null) Leave();
            return;
        }
        // Leaving is checked before the roll, so a new school can come on the same tick the old
        // one left.
        if (_water != null && now >= _leavesAt) Leave();
        if (now >= _nextRollAt)
        {
            // Fishing waters that exist only once world data is loaded; a roll then would be wasted.
            if (FishingWaters.All(now).Count == 0) return;
            // Advanced only once waters exist, so until then the roll is retried every tick.
            // IntervalMinutes 0 gives a roll every 60 s. The timer also advances while a school is
            // there, and that roll always decides no.
            _nextRollAt = now + Math.Max(1, Balance.IntervalMinutes) * SecondsPerMinute;
            bool comes = _water == null && SchoolRules.Comes(Balance, Random);
            if (Settings.LogFishingEvents)
                Plugin.Logger.LogInfo($"[school] decided: {(comes ? "it comes" : "no school this time")}");
            if (comes) Come(now);
        }
        if (_water != null) KeepSpot();
    }

    /// <summary>Brings a school to one of the waters that have a fish table and tells every player.</summary>
    private static bool Come(double now)
    {
        var waters = new List<FishingWater>();
        foreach (var water in FishingWaters.All(now))
            if (water.Table != null) waters.Add(water);
        if (waters.Count == 0) return false;
        // The place is chosen with the last one passed along, so the rules can keep it from repeating.
        int last = _lastWater == null ? -1 : IndexOf(waters, _lastWater);
        int chosen = SchoolRules.NextPlace(waters.Count, last, Random);
        _water = _lastWater = waters[chosen];
        // DurationMinutes 0 keeps the school for 60 s.
        _leavesAt = now + Math.Max(1, Balance.DurationMinutes) * SecondsPerMinute;
        Plugin.Logger.LogInfo(
            $"[school] came to {_water.Table.Biome} at {_water.Centre.x:F0}, {_water.Centre.z:F0} " +
            $"(water {chosen + 1} of {waters.Count}, {_water.Places.Count} places, " +
            $"radius {_water.Radius:F0} m) for {Balance.DurationMinutes} min");
        var table = _water.Table;
        int minutes = Balance.DurationMinutes;
        // The map circle and the line about it come from one rule, so the two
        // cannot disagree.
        ForEachUser(user =>
        {
            bool onMap = SchoolRules.ShowsOnMap(Balance, PlayerProgressStore.LevelOf(user.PlatformId));
            string message = SchoolMessages.Came(table, minutes, onMap, PlayerLanguages.Of(user.PlatformId));
            Core.SendMessage(user, message);
            Core.SendMessage(user, Protocol.BuildBanner(message));
        });
        // Has the circle sent on the next Tick.
        _nextAreaSend = 0;
        return true;
    }

    private static void Leave()
    {
        // _water is cleared before the spots go and players are told, so IsAt stops matching at
        // once. A school must be present: water is used without a null check.
        var water = _water;
        _water = null;
        int removed = 0;
        if (Core.TryFindPrefab(SpotPrefabName, out var prefab))
            removed = FishingSpots.RemoveNear(prefab, water.Centre, water.Radius + 8,
                position => LegendarySites.At(position) != null);
        Plugin.Logger.LogInfo($"[school] left {water.Table.Biome}; {removed} fishing spots went with it");
        ForEachUser(user => Core.SendMessage(user, SchoolMessages.Left(water.Table, PlayerLanguages.Of(user.PlatformId))));
    }

    private static int IndexOf(List<FishingWater> waters, FishingWater water)
    {
        // A water whose centre is within 8 m counts as the last one, so a rebuilt list still
        // matches; -1 when none does.
        for (int i = 0; i < waters.Count; i++) if (ReferenceEquals(waters[i], water) || math.distance(waters[i].Centre, water.Centre) < 8) return i;
        return -1;
    }

    /// <summary>Keeps at least one spot in the school's water while players are around,
    /// so they can see where it is. The fish and its bites come either way.</summary>
    private static void KeepSpot()
    {
        if (_water == null || !Core.TryFindPrefab(SpotPrefabName, out var prefab)) return;
        bool playerNear = false;
        foreach (float3 player in PlayerPositions())
            if (math.distance(player.xz, _water.Centre.xz) <= _water.Radius + KeepSpotRange) playerNear = true;
        if (!playerNear) return;
        float reach = _water.Radius + 8;
        // A spawn still pending counts as a spot, so a second one is not queued before the first
        // appears.
        if (FishingSpots.IsPendingNear(_water.Centre, reach)) return;
        foreach (float3 spot in SpotPositions(prefab))
            if (math.distance(spot.xz, _water.Centre.xz) <= reach && LegendarySites.At(spot) == null)
                return;
        // Min keeps the index at most Count - 1 whatever NextDouble returns; Places must not be
        // empty.
        var place = _water.Places[Math.Min((int)(Random.NextDouble() * _water.Places.Count), _water.Places.Count - 1)];
        if (FishingSpots.TrySpawn(prefab, place, out _) && Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[school] fishing spot put at {place.x:F0}, {place.z:F0}");
    }

    private static List<float3> PlayerPositions()
    {
        var positions = new List<float3>();
        var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<PlayerCharacter>()),
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<Unity.Transforms.Translation>()));
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
                positions.Add(entity.Read<Unity.Transforms.Translation>().Value);
        }
        finally { entities.Dispose(); query.Dispose(); }
        return positions;
    }

    private static List<float3> SpotPositions(PrefabGUID prefab)
    {
        var positions = new List<float3>();
        var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>()),
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<Unity.Transforms.Translation>()),
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<UnitRespawnTime>()));
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
                if (entity.Read<PrefabGUID>().GuidHash == prefab.GuidHash)
                    positions.Add(entity.Read<Unity.Transforms.Translation>().Value);
        }
        finally { entities.Dispose(); query.Dispose(); }
        return positions;
    }

    /// <summary>Sends the school's map circle to every connected player allowed to see it.</summary>
    private static void SendArea()
    {
        string line = Protocol.BuildSearchArea(AreaName, _water.Centre.x, _water.Centre.z,
            SchoolRules.MapRadius(_water.Radius), IconOf(_water.Table));
        ForEachUser(user =>
        {
            // A player under the level the rule asks for does not get a circle on the map.
            if (SchoolRules.ShowsOnMap(Balance, PlayerProgressStore.LevelOf(user.PlatformId)))
                Core.SendMessage(user, line);
        });
    }

    private static void ForEachUser(Action<User> action)
    {
        var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<User>()));
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                var user = entity.Read<User>();
                // Only connected users get messages or circles.
                if (!user.IsConnected) continue;
                action(user);
            }
        }
        finally { entities.Dispose(); query.Dispose(); }
    }

    /// <summary>
    /// One source for every roll, place choice and spot position.
    /// </summary>
    private static readonly IRandomSource Random = new SystemRandomSource();

    /// <summary>The picture a school's line points at: its commonest catch, or the first
    /// fish if there is none.</summary>
    private static string IconOf(DeepRising.Shared.BiomeTable table)
    {
        // The first common entry in table order wins; an empty table gives an empty string.
        foreach (var entry in table.Fish)
            if (entry.Rarity == FishRarity.Common) return entry.Item;
        return table.Fish.Count > 0 ? table.Fish[0].Item : string.Empty;
    }
}

/// <summary>The lines a school sends to players, in Polish or English.</summary>
internal static class SchoolMessages
{
    /// <summary>Turns the balance's rarity shift into points, so the line cannot keep a wrong number.</summary>
    private const float PercentPerUnit = 100;

    /// <summary>
    /// Any language other than exactly "pl" gets English.
    /// </summary>
    private static bool IsPolish(string language) => language == "pl";
    /// <summary>
    /// RarityShift 0.15 gives "15" and 0.125 gives "12.5"; at most one decimal, always written with
    /// a dot.
    /// </summary>
    private static string Points => (DeepRising.Shared.SchoolBalance.Current.RarityShift * PercentPerUnit)
        .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The message a player sees when a school comes.</summary>
    public static string Came(BiomeTable table, int minutes, bool onMap, string language)
    {
        var region = Messages.RegionName(table, language);
        if (IsPolish(language))
            return $"Ławica przyszła: {region}, na {minutes} min." + (onMap ? " Zobaczysz ją na mapie." : string.Empty);
        return $"A school of fish has come: {region}, for {minutes} min." + (onMap ? " The map shows where." : string.Empty);
    }

    /// <summary>The message when a school goes away and takes its spots with it.</summary>
    public static string Left(BiomeTable table, string language)
    {
        if (IsPolish(language))
            return $"Ławica odeszła ({Messages.RegionName(table, language)}); łowiska, przy których była, zniknęły razem z nią.";
        return $"The school of fish has left ({Messages.RegionName(table, language)}); the spots it was at are gone with it.";
    }

    /// <summary>The line when a cast lands in the school.</summary>
    public static string Cast(string language)
    {
        if (IsPolish(language))
            return $"Zarzucasz w ławicę: rzadsze ryby +{Points} p.p., a łowisko się nie wyczerpuje.";
        return $"You cast into the school: rarer fish +{Points} points, and the spot does not run out.";
    }

    /// <summary>The short description of the school's effect.</summary>
    public static string Effect(string language)
    {
        if (IsPolish(language))
            return $"rzadsze ryby +{Points} p.p., łowiska się nie wyczerpują";
        return $"rarer fish +{Points} points, the spots do not run out";
    }
}
