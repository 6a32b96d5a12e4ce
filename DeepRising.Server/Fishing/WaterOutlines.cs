using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeepRising.Shared;
using ProjectM.Network;
using Unity.Mathematics;

namespace DeepRising.Server.Fishing;

/// <summary>
/// Tells a player which of a region's waters are special, so the client can mark them on the map and name the
/// fish that can be caught there. A player who does not yet sense water gets nothing at all.
///
/// The full layout goes once per player: the places of each water first, then for each kind of water in a
/// region the fish it holds. The names written come from the same loot tables the fishing itself runs, so the
/// two can never disagree about what a region holds.
/// </summary>
internal static class WaterOutlines
{
    /// <summary>
    /// Players sent the full layout on this connection; they get it no more until they reconnect.
    /// </summary>
    private static readonly HashSet<ulong> Told = new();
    private static List<string> _lines = new();
    private static string _linesFor;

    /// <summary>The type of water each player was last told they are near; null for plain water or none.</summary>
    private static readonly Dictionary<ulong, WaterType?> ToldNear = new();

    /// <summary>How far from the player a water counts as near.</summary>
    private const float NearReach = 15f;

    /// <summary>How often, in seconds, Prepare checks whether the waters have changed.</summary>
    private const double PrepareSeconds = 1d;

    private static double _nextPrepare;

    /// <summary>How many regions, in the table's order, get a slot in the markers. A region past them is left
    /// out of the markers.</summary>
    private const int RegionSlots = 10;

    /// <summary>How far from a marked water plain water counts as bordering it.</summary>
    private const float OthersReach = 40f;

    public static void OnUserConnected(ulong platformId)
    {
        // Both are forgotten on connect, so a returning player gets the layout and the near state
        // again.
        Told.Remove(platformId);
        ToldNear.Remove(platformId);
    }

    public static void TellNear(User user, float3 position, double now)
    {
        // A player who cannot sense water counts as near none, and shallow water counts as plain,
        // so both send null.
        var water = Progression.SensesWater(PlayerProgressStore.LevelOf(user.PlatformId)) ? FishingWaters.Near(position, NearReach, now) : null;
        var near = water is not null && water.Type != WaterType.Shallow ? (WaterType?)water.Type : null;
        // Only a change is sent; the first call for a player always sends, as nothing is stored
        // for them yet.
        if (ToldNear.TryGetValue(user.PlatformId, out var told) && told == near)
        {
            return;
        }

        ToldNear[user.PlatformId] = near;
        Core.SendMessage(user, Protocol.BuildWaterNear(near));
    }

    public static void Prepare(double now)
    {
        // _nextPrepare starts at zero, so the first call runs; after that it runs at most once per
        // PrepareSeconds.
        if (now < _nextPrepare)
        {
            return;
        }

        _nextPrepare = now + PrepareSeconds;

        // Lines rebuilds only when the waters have changed since it last ran.
        if (LootTables.Current is not null && FishingWaters.All(now).Count > 0)
        {
            // Building here ahead of time lets TellOnce usually find the lines already made.
            Lines(now);
        }
    }

    public static void TellOnce(User user, double now)
    {
        // Told.Add comes last, so a player without tables or the sense is not marked told and
        // still gets the layout once both hold.
        if (LootTables.Current is null || !Progression.SensesWater(PlayerProgressStore.LevelOf(user.PlatformId)) || !Told.Add(user.PlatformId))
        {
            return;
        }

        foreach (var line in Lines(now))
        {
            Core.SendMessage(user, line);
        }
    }

    /// <summary>What the waters are, to decide whether the lines written for them still fit.</summary>
    private static string Signature(List<FishingWater> waters)
    {
        var signature = new StringBuilder();
        // Only region, type and centre count; a change to places or radius alone does not rebuild
        // the lines. The int cast truncates, so centres at 12.9 and 12.1 both give 12.
        foreach (var water in waters)
        {
            // The water's region and type, and where its centre sits to the whole metre.
            signature.Append(SlotOf(water.Table)).Append((int)water.Type).Append((int)water.Centre.x).Append((int)water.Centre.z).Append(';');
        }

        return signature.ToString();
    }

    private static int SlotOf(BiomeTable table)
    {
        if (table is null || LootTables.Current is null)
        {
            return -1;
        }

        var slot = LootTables.Current.Biomes.IndexOf(table);
        // A table not in the list gets -1 from IndexOf and keeps it; the eleventh region, index
        // 10, also gets -1.
        return slot < RegionSlots ? slot : -1;
    }

    private static List<string> Lines(double now)
    {
        var waters = FishingWaters.All(now);
        var signature = Signature(waters);
        // The cached list itself is returned, not a copy.
        if (signature == _linesFor)
        {
            return _lines;
        }

        var lines = new List<string>();
        var regions = new HashSet<(int, WaterType)>();
        var waterIndex = 0;
        var written = 0;
        foreach (var water in waters)
        {
            var slot = SlotOf(water.Table);
            // Waters outside the region slots and shallow waters take no index, so indices run 0,
            // 1, 2 over the marked waters only.
            if (slot < 0 || water.Type == WaterType.Shallow)
            {
                continue;
            }

            var xs = new List<float>();
            var zs = new List<float>();
            foreach (var place in water.Places)
            {
                xs.Add(place.x);
                zs.Add(place.z);
            }

            // If WaterPlacesPerLine were 10, 25 places would go in three lines starting at 0, 10
            // and 20.
            for (var from = 0; from < xs.Count; from += Protocol.WaterPlacesPerLine)
            {
                lines.Add(Protocol.BuildWaterPlaces(waterIndex, slot, water.Type, xs, zs, from, Protocol.WaterPlacesPerLine, false));
            }

            // Places of plain water bordering this one, sent flagged so the outline can leave them out.
            var beyond = new List<float>();
            var beyondZ = new List<float>();
            foreach (var other in waters)
            {
                // The centre distance is a quick bound checked before comparing every pair of
                // places.
                if (other.Type != WaterType.Shallow || math.distance(other.Centre.xz, water.Centre.xz) > other.Radius + water.Radius + OthersReach)
                {
                    continue;
                }

                foreach (var place in other.Places)
                {
                    var near = false;
                    foreach (var mine in water.Places)
                    {
                        // A shallow place may be sent for each marked water it borders.
                        near |= math.distance(mine.xz, place.xz) <= OthersReach;
                    }

                    if (near)
                    {
                        beyond.Add(place.x);
                        beyondZ.Add(place.z);
                    }
                }
            }

            for (var from = 0; from < beyond.Count; from += Protocol.WaterPlacesPerLine)
            {
                lines.Add(Protocol.BuildWaterPlaces(waterIndex, slot, water.Type, beyond, beyondZ, from, Protocol.WaterPlacesPerLine, true));
            }

            written += beyond.Count;

            // A water with no places still takes an index and marks its region and kind.
            waterIndex++;
            regions.Add((slot, water.Type));
        }

        // The fish to be caught in each kind of water of a region, written once per region and kind rather
        // than once per water.
        foreach (var kind in regions)
        {
            var catchable = new List<string>();
            foreach (var fish in LootTables.Current.Biomes[kind.Item1].Fish)
            {
                // Legendary fish and fish whose need is WaterNeed.Any are never named here.
                if (fish.Rarity != FishRarity.Legendary && fish.Water != WaterNeed.Any && WaterRules.Satisfies(kind.Item2, fish.Water))
                {
                    catchable.Add(fish.Item);
                }
            }

            lines.Add(Protocol.BuildWaterFish(kind.Item1, kind.Item2, catchable));
        }

        // The end line always closes the lines, even when no water is marked.
        lines.Add(Protocol.WaterOutlinesEnd);
        // Both are set only once the lines are finished, so a throw while building leaves the old
        // cache in place.
        _lines = lines;
        _linesFor = signature;
        Plugin.Logger.LogInfo($"[water outlines] {waterIndex} waters named for the map in {lines.Count} lines, of {regions.Count} kinds of water in their regions; {written} places of shallow waters near them are told too, for the outlines to leave out");
        return lines;
    }
}
