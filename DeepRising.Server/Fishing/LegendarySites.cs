using System;
using System.Collections.Generic;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DeepRising.Server.Fishing;

// The legendary spot: the one named fish of a region. It is foretold in chat a few
// minutes before it is due and appears at a known place of the biome. It rests there
// until it has been caught a set number of times or its time runs out. The regions
// that name no legendary fish have none and nothing is announced.
internal static class LegendarySites
{
    /// <summary>
    /// Keyed by region, so each region has at most one site.
    /// </summary>
    private static readonly Dictionary<string, LegendarySite> Active = new();
    /// <summary>
    /// Filled in the first time a tick sees a region, so the first appearance comes one full
    /// interval after that tick.
    /// </summary>
    private static readonly Dictionary<string, double> NextAppearance = new();
    // Regions already foretold in the current cycle, so the announcement is made once
    // and is not spammed while the countdown runs.
    private static readonly HashSet<string> Foretold = new();
    // Regions whose blood moon legend has already been served during the current blood moon.
    private static readonly HashSet<string> ServedThisBloodMoon = new();

    private static readonly IRandomSource Random = new SystemRandomSource();

    private const string SpotPrefabName = "Char_Fish_General";
    private const double TickSeconds = 2.0;
    private const double EffectTickSeconds = 0.25;
    private const double RetrySeconds = 60;
    private const double SecondsPerMinute = 60;
    private const float SiteRadius = 5f;          // a position this near a site belongs to it
    private const float WakeRadius = 80f;         // the spot is spawned only with a player this near
    private const double AreaRepeatSeconds = 15;  // how often the search area is sent while a site is active
    // The search area is centred up to this share of the search radius away from the spot.
    private const float SearchCentreOffsetShare = 0.7f;

    private static double _nextTick;
    private static double _nextEffectTick;
    private static double _nextAreaSend;

    // The fight's creatures are placed on ground in front of the angler.
    private const float MonsterDistance = 6f;    // metres from the angler, away from the water
    private const float MonsterDistanceStep = 1.5f;
    private const float MonsterSpacing = 2.5f;   // metres between the creatures
    private const string TilePartName = "Tile";
    // Components taken off a zone copy besides those whose names contain TilePartName.
    private static readonly string[] OtherZonePartsToDrop =
    {
        "ProjectM.DisableWhenNoPlayersInRange",
        "ProjectM.PlacementDestroyData",
        "Unity.Entities.SpawnTag",
        "Stunlock.Core.PrefabGUID",
    };

    public static LegendarySite At(float3 position)
    {
        foreach (var site in Active.Values)
        {
            // A full 3D distance: height counts as well.
            if (math.distance(site.Position, position) <= SiteRadius) return site;
        }
        return null;
    }

    // Whether the given site is the biome's current one. A bite's message is for one
    // site only; if it is relayed later and the biome's site has since changed, the
    // message is dropped rather than shown for the new one.
    public static bool IsActive(LegendarySite site)
    {
        // A reference comparison, so a site that was ended and replaced in the same region is no
        // longer active.
        return site != null && Active.TryGetValue(site.Table.Biome, out var s) && ReferenceEquals(s, site);
    }

    public static void Tick(double now)
    {
        // Without tables nothing runs, not even the effects of sites already standing.
        if (LootTables.Current == null) return;

        // The spots' effects are kept due on a shorter timer than the rest.
        if (now >= _nextEffectTick && Active.Count > 0)
        {
            _nextEffectTick = now + EffectTickSeconds;
            var nearby = PlayerPositions();
            foreach (var site in Active.Values) KeepEffects(site, now, nearby);
        }

        // The search area is re-sent every so often while a site is active.
        if (now >= _nextAreaSend && Active.Count > 0)
        {
            _nextAreaSend = now + AreaRepeatSeconds;
            foreach (var site in Active.Values)
            {
                var centre = site.SearchCentre;
                var region = site.Table.Biome;
                var legendItem = site.Legend.Item;
                Broadcast(_ => Protocol.BuildSearchArea(
                    region, centre.x, centre.z, Settings.LegendarySearchRadius, legendItem), spotNews: true);
            }
        }

        if (now < _nextTick) return;
        _nextTick = now + TickSeconds;
        var bloodMoon = Core.IsBloodMoon();
        // Cleared on any tick without a blood moon, so the next blood moon serves each region
        // again.
        if (!bloodMoon) ServedThisBloodMoon.Clear();

        // The player positions are read only when an active site needs them, and then
        // once per tick.
        List<NearbyPlayer> players = null;
        foreach (var table in LootTables.Current.Biomes)
        {
            var legend = LegendOf(table);
            if (legend == null) continue; // A region that names no legendary fish has no legendary spot.

            if (Active.TryGetValue(table.Biome, out var site))
            {
                // A site that is still busy outlives its time. It ends on the first tick after it
                // is no longer busy.
                if (now >= site.ExpiresAt && !site.Busy)
                {
                    End(site);
                    Broadcast(language => LegendMessages.Gone(table, language), spotNews: true);
                    continue;
                }
                // Read lazily, so a tick with no active site skips the query altogether.
                players ??= PlayerPositions();
                KeepSpot(site, now, players);
                if (site.Fight != null) RunFight(site, now);
                continue;
            }

            // Blood moon legendary spot: appears only during a blood moon, once per
            // blood moon, and is not subject to the regular cadence below.
            if (legend.BloodMoon)
            {
                // A failed appearance leaves the region unserved, so it is tried again on every
                // tick while the blood moon lasts. Blood moon legends never get a NextAppearance.
                if (bloodMoon
                    && !ServedThisBloodMoon.Contains(table.Biome)
                    && TryAppear(table, legend, now))
                {
                    ServedThisBloodMoon.Add(table.Biome);
                }
                continue;
            }

            // The first appearance comes one interval after the first tick that sees the region.
            if (!NextAppearance.TryGetValue(table.Biome, out var next))
                NextAppearance[table.Biome] = next = now + Settings.LegendarySpotIntervalMinutes * SecondsPerMinute;

            // The chat announcement goes out a few minutes before the appearance,
            // once per cycle, and only where the biome has a place to appear at.
            var foretoldAt = next - Settings.LegendaryAnnounceMinutes * SecondsPerMinute;
            // Foretold.Add fails for a region already foretold. With the appearance due at 60 min
            // and 5 announce minutes, the announcement goes out on the first tick from 55 min on.
            if (Settings.LegendaryAnnounceMinutes > 0 && now >= foretoldAt && now < next
                && KnownSpots.CountIn(table.Biome) > 0 && Foretold.Add(table.Biome))
            {
                Broadcast(
                    language => LegendMessages.Foretold(
                        table, legend, Settings.LegendaryAnnounceMinutes, language),
                    banner: true, spotNews: true);
            }

            if (now < next) continue;

            // When no place can be picked, the appearance is tried again after RetrySeconds.
            Foretold.Remove(table.Biome);
            // Foretold is cleared at the due time whether or not a place was found. On failure the
            // next try comes after RetrySeconds.
            NextAppearance[table.Biome] = TryAppear(table, legend, now)
                ? now + Settings.LegendarySpotIntervalMinutes * SecondsPerMinute
                : now + RetrySeconds;
        }
    }

    // Places a legendary spot at the given position. A fish id picks the region that
    // holds that legendary fish; with sure set, any hooked catch there is the legend.
    public static string ForceAppear(BiomeTable regionTable, string fishId, bool sure, float3 position, double now)
    {
        var table = regionTable;
        var legend = table == null ? null : LegendOf(table);
        if (!string.IsNullOrEmpty(fishId))
        {
            table = null;
            legend = null;
            // With a fish id the given region table is ignored. The last region that holds a
            // legend of that id wins.
            foreach (var candidate in LootTables.Current.Biomes)
            {
                foreach (var entry in candidate.Fish)
                {
                    if (entry.Rarity == FishRarity.Legendary && string.Equals(entry.Id, fishId, StringComparison.OrdinalIgnoreCase))
                    {
                        table = candidate;
                        legend = entry;
                    }
                }
            }
        }
        if (legend == null)
        {
            return string.IsNullOrEmpty(fishId) ? "This region has no legendary fish; name one." : $"No legendary fish '{fishId}'.";
        }
        // An existing site of that region is ended first, so its spot, fight creatures and
        // radiation zone do not linger.
        if (Active.TryGetValue(table.Biome, out var replaced)) End(replaced);
        Appear(table, legend, position, now);
        // Set after Appear, because Appear makes a new site object.
        Active[table.Biome].Sure = sure;
        return $"Legendary spot of {Messages.NameOf(legend)} ({table.Biome}) placed at {position.x:F0}, {position.z:F0}" +
               (sure ? "; any hooked catch there is the legend." : "; the fish's own conditions apply.");
    }

    // The ids of all legendary fish of the current loot tables.
    public static List<string> LegendIds()
    {
        var ids = new List<string>();
        foreach (var table in LootTables.Current?.Biomes ?? new List<BiomeTable>())
        {
            foreach (var entry in table.Fish)
                if (entry.Rarity == FishRarity.Legendary) ids.Add(entry.Id);
        }
        return ids;
    }

    // What a player is told of the region's legendary spot; null where the biome has
    // none or nothing is known yet.
    public static string Describe(BiomeTable table, double now, string language)
    {
        if (LegendOf(table) == null) return null;
        if (Active.TryGetValue(table.Biome, out var site))
        {
            // Remaining catches are shown only when catches are limited.
            return CommandMessages.LegendarySpotActive((site.ExpiresAt - now) / SecondsPerMinute,
                Settings.SpotCatches - site.Catches, Settings.SpotCatches != FishingSpots.UnlimitedCatches, language);
        }
        if (LegendOf(table).BloodMoon) return CommandMessages.LegendarySpotWithBloodMoon(language);
        if (KnownSpots.CountIn(table.Biome) == 0) return CommandMessages.LegendarySpotNoPlaces(language);
        // A region that no tick has seen yet has no due time, and nothing is described.
        return NextAppearance.TryGetValue(table.Biome, out var next)
            ? CommandMessages.LegendarySpotDue(Math.Max(0, next - now) / SecondsPerMinute, language)
            : null;
    }

    public static void OnCatch(LegendarySite site, string angler, bool legendLanded, double now)
    {
        // Calls for a site that has been ended or replaced are ignored.
        if (!IsActive(site)) return;
        // A catch while the site is busy only delays the next spot; it neither ends
        // the site nor counts towards its catches.
        if (site.Busy)
        {
            // While busy, only the respawn of the spot is put off.
            site.NextSpawnAt = now + Settings.SpotRespawnSeconds;
            return;
        }

        if (legendLanded)
        {
            End(site);
            Broadcast(
                language => LegendMessages.Landed(angler, site, language), banner: true);
            return;
        }

        // Only catches other than the legend count. With SpotCatches at 3, the third such catch
        // ends the site.
        site.Catches++;
        if (Settings.SpotCatches != FishingSpots.UnlimitedCatches && site.Catches >= Settings.SpotCatches)
        {
            End(site);
            Broadcast(language => LegendMessages.Gone(site.Table, language), spotNews: true);
            return;
        }

        site.NextSpawnAt = now + Settings.SpotRespawnSeconds;
    }

    private static LootEntry LegendOf(BiomeTable table)
    {
        // Only the first legendary entry in table order is the region's legend.
        foreach (var entry in table.Fish)
        {
            if (entry.Rarity == FishRarity.Legendary) return entry;
        }

        return null;
    }

    // Places the legendary spot at a random known place of the biome; false leaves it
    // for a later try.
    private static bool TryAppear(BiomeTable table, LootEntry legend, double now)
    {
        // On false nothing changes, and the caller decides when to try again.
        if (!KnownSpots.TryPick(table.Biome, Random.NextDouble(), out var position)) return false;
        Appear(table, legend, position, now);
        return true;
    }

    // Where the search area for this site is centred, near enough to the site that the
    // searched circle holds it.
    private static float3 SearchCentreFor(float3 spot)
    {
        // The offset is at most SearchCentreOffsetShare of the radius, so the spot always lies
        // inside the searched circle. With a radius of 100, the centre lies within 70 of the spot
        // and the spot stays at least 30 from the edge.
        var angle = (float)(Random.NextDouble() * 2.0 * Math.PI);
        var distance = (float)Random.NextDouble() * Settings.LegendarySearchRadius * SearchCentreOffsetShare;
        return spot + new float3(math.cos(angle), 0f, math.sin(angle)) * distance;
    }

    private static void Appear(BiomeTable table, LootEntry legend, float3 position, double now)
    {
        // This overwrites any site of the region without ending it, so callers end an existing one
        // first. NextSpawnAt = now lets the spot spawn as soon as a player is near.
        Active[table.Biome] = new LegendarySite
        {
            Table = table,
            Legend = legend,
            Position = position,
            SearchCentre = SearchCentreFor(position),
            ExpiresAt = now + Settings.LegendarySpotDurationMinutes * SecondsPerMinute,
            Spot = Entity.Null,
            NextSpawnAt = now
        };
        _nextAreaSend = now; // the search area goes out with the notice, not a repeat later
        StartRadiation(Active[table.Biome]);

        Plugin.Logger.LogInfo($"[legendary spot] {table.Biome}: appeared at {position.x:F1}, {position.y:F1}, {position.z:F1} for {Messages.NameOf(legend)}");
        Broadcast(language => LegendMessages.Appeared(table, legend, language), banner: true, spotNews: true);
    }

    private static void End(LegendarySite site)
    {
        // Removed from Active first, so IsActive is false for any later message about this site.
        // Its fight creatures and hazards are destroyed too.
        Active.Remove(site.Table.Biome);
        if (site.Fight != null) RemoveMonsters(site.Fight);
        site.Fight = null;
        site.Haul = null;
        // The site's radiation zone goes with it.
        EndRadiation(site);
        if (IsThere(site.Spot))
            DestroyUtility.Destroy(Core.EntityManager, site.Spot, DestroyDebugReason.None);
    }

    // Whether the site's spot entity still exists.
    private static bool IsThere(Entity spot) =>
        !spot.Equals(Entity.Null) && Core.EntityManager.Exists(spot);

    // Spawns the site's spot again when it is gone, due and a player is near.
    private static void KeepSpot(LegendarySite site, double now, List<NearbyPlayer> players)
    {
        // Spawned only when the old spot is gone, the respawn time has come and a player is within
        // WakeRadius.
        if (IsThere(site.Spot) || now < site.NextSpawnAt) return;

        var awake = false;
        foreach (var player in players)
        {
            // A full 3D distance, like SiteRadius.
            if (math.distance(player.Position, site.Position) <= WakeRadius) awake = true;
        }
        if (!awake || !Core.TryFindPrefab(SpotPrefabName, out var prefab)) return;

        if (FishingSpots.TrySpawn(prefab, site.Position, out var spot))
        {
            site.Spot = spot;
            // A new spot starts its effects and its appearance effects anew.
            site.AppearEffectsDone = false;
            site.Effects.Clear();
            // Marked artificial so the scan of the waters does not count this spot as a place of
            // its own.
            FishingSpots.MarkArtificial(spot);
        }
    }

    // Keeps the legend's spot effects due on the spot while a player is near.
    private static void KeepEffects(LegendarySite site, double now, List<NearbyPlayer> players)
    {
        if (!IsThere(site.Spot) || !site.Spot.Has<NetworkId>()) return;
        NearbyPlayer? nearest = null;
        foreach (var player in players)
        {
            // The source is the last player within WakeRadius, in query order.
            if (math.distance(player.Position, site.Position) <= WakeRadius) nearest = player;
        }
        if (nearest == null) return;
        var source = nearest.Value;

        foreach (var effect in site.Legend.SpotEffects ?? new())
        {
            if (!Core.TryFindPrefab(effect.Prefab, out var buff)) continue;
            if (!site.Effects.TryGetValue(effect.Prefab, out var turn)) site.Effects[effect.Prefab] = turn = new EffectTurn();
            if (now < turn.NextAt) continue;
            if (turn.Pending == 0)
            {
                // At least one instance per round, applied one per effect tick. With 3 instances
                // and 10 seconds, a buff lands at t, t+0.25 and t+0.5, and the next round starts
                // at t+10.
                turn.Pending = Math.Max(1, effect.Instances);
                turn.StartedAt = now;
            }
            Apply(site.Spot, buff, source);
            if (--turn.Pending <= 0) turn.NextAt = turn.StartedAt + effect.Seconds;
        }

        // Once, when the spot is there.
        if (site.AppearEffectsDone) return;
        // Reset by KeepSpot, so each newly spawned spot gets its appearance effects once.
        site.AppearEffectsDone = true;
        foreach (var name in site.Legend.SpotAppearEffects ?? new())
        {
            if (Core.TryFindPrefab(name, out var buff)) Apply(site.Spot, buff, source);
        }
    }

    private static void Apply(Entity spot, PrefabGUID buff, NearbyPlayer source)
    {
        // The buff goes on the spot by its NetworkId, with the spot as the character and the
        // player's user as the sender. Callers make sure the spot has a NetworkId.
        var fromCharacter = new FromCharacter { User = source.UserEntity, Character = spot };
        var debugEvent = new ApplyBuffDebugEvent { BuffPrefabGUID = buff, Who = spot.Read<NetworkId>() };
        Core.Server.GetExistingSystemManaged<DebugEventsSystem>().ApplyBuff(fromCharacter, debugEvent);
    }

    private static List<NearbyPlayer> PlayerPositions()
    {
        var result = new List<NearbyPlayer>();
        var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppType.Of<PlayerCharacter>()),
            ComponentType.ReadOnly(Il2CppType.Of<Translation>()));
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                result.Add(new NearbyPlayer
                {
                    Position = entity.Read<Translation>().Value,
                    UserEntity = entity.Read<PlayerCharacter>().UserEntity,
                    Character = entity
                });
            }
        }
        finally
        {
            entities.Dispose(); query.Dispose();
        }
        return result;
    }

    // Whether a character hears when a legendary spot appears, from its stored level.
    public static bool HearsOfSpots(ulong platformId) =>
        Progression.HearsOfLegendarySpots(PlayerProgressStore.LevelOf(platformId));

    // Sends every connected player the message in their own language. With spotNews
    // set, a legendary-spot message reaches only characters that hear of them.
    public static void Broadcast(Func<string, string> text, bool banner = false, bool spotNews = false)
    {
        var query = Core.EntityManager.CreateEntityQuery(ComponentType.ReadOnly(Il2CppType.Of<User>()));
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                var user = entity.Read<User>();
                if (!user.IsConnected) continue;
                // Players below the level for spot news get no legendary-spot messages.
                if (spotNews && !HearsOfSpots(user.PlatformId)) continue;
                var line = text(PlayerLanguages.Of(user.PlatformId));
                Core.SendMessage(user, line);
                if (banner) Core.SendMessage(user, Protocol.BuildBanner(line));
            }
        }
        finally
        {
            entities.Dispose(); query.Dispose();
        }
    }

    // A bite at the site ended without a catch: the site is gone.
    public static void OnMissedBite(LegendarySite site)
    {
        // A busy site is kept; the missed bite changes nothing.
        if (!IsActive(site) || site.Busy) return;

        End(site);
        Broadcast(language => LegendMessages.Gone(site.Table, language), spotNews: true);
    }

    // Whether the given site's fish may be hooked now: it is current and not busy.
    public static bool CanHookLegend(LegendarySite site) => IsActive(site) && !site.Busy;

    // A hook on the legend starts its fight where its legendary definition has one.
    public static bool TryStartFight(FishingSession session, double now)
    {
        var site = session.Site;
        if (!CanHookLegend(site) || site.Legend.Fight == null
            || !ReferenceEquals(session.Result.Entry, site.Legend)) return false;

        // This only starts while the site can be hooked. Its Fight then stands until the site
        // ends.
        site.Fight = new LegendFightState { Angler = session };
        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[legend fight] {site.Table.Biome}: started for {Messages.NameOf(site.Legend)}");
        NotifyAngler(site.Fight, language => LegendMessages.FightStarted(site.Legend, language));
        StartWave(site, now);
        return true;
    }

    private static void StartWave(LegendarySite site, double now)
    {
        var fight = site.Fight;
        var waves = site.Legend.Fight.Waves;
        // Waves are counted from 1, so the first call takes Wave from 0 to 1. At least one wave
        // must be defined.
        fight.Wave++;
        var wave = waves[fight.Wave - 1];
        fight.Deadline = now + wave.Seconds;
        fight.WaveEffectsPending = true;
        fight.HazardsAligned = false;
        // The previous wave's hazards go before the new ones are placed.
        Remove(fight.Hazards);

        // The creatures are placed around the angler, or the site when the angler has no position.
        var angler = fight.Angler.Character.TryRead<Translation>(out var translation)
            ? translation.Value : site.Position;
        // One count across creatures and hazards, so each takes its own sideways slot.
        var placed = 0;
        foreach (var kind in wave.Monsters)
        {
            placed = Place(kind, site, angler, placed, fight.Monsters);
        }
        foreach (var hazard in wave.Hazards ?? new())
        {
            placed = Place(hazard, site, angler, placed, fight.Hazards);
        }

        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo(
                $"[legend fight] {site.Table.Biome}: wave {fight.Wave} of {waves.Count}, {fight.Monsters.Count} creatures");
        NotifyAngler(fight, language => LegendMessages.FightWave(fight.Wave, waves.Count, wave.Seconds, language));
    }

    private static void RunFight(LegendarySite site, double now)
    {
        var fight = site.Fight;
        var waves = site.Legend.Fight.Waves;
        var wave = waves[fight.Wave - 1];

        // The wave's effects land on the spot itself once it is there to take them.
        if (fight.WaveEffectsPending && !site.Spot.Equals(Entity.Null)
            && Core.EntityManager.Exists(site.Spot) && site.Spot.Has<NetworkId>())
        {
            // Cleared only once the spot can take effects. Until then the wave's effects wait, and
            // are checked again on each 2 s tick.
            fight.WaveEffectsPending = false;
            var source = new NearbyPlayer { UserEntity = fight.Angler.UserEntity, Character = fight.Angler.Character };
            foreach (var effect in wave.Effects ?? new())
            {
                if (Core.TryFindPrefab(effect, out var buff)) Apply(site.Spot, buff, source);
            }
        }

        // The hazards take the creatures' side once per wave.
        if (!fight.HazardsAligned)
        {
            fight.HazardsAligned = true;
            AlignHazards(fight);
        }

        // Destroyed or dead creatures drop out. A wave with no creatures is won on the next tick.
        fight.Monsters.RemoveAll(monster => !IsAlive(monster));

        if (fight.Monsters.Count == 0)
        {
            if (fight.Wave < waves.Count)
            {
                StartWave(site, now);
            }
            else
            {
                var angler = fight.Angler;
                // The name is read before End and Land, for the announcement afterwards.
                var name = angler.UserEntity.TryRead<User>(out var user) ? user.CharacterName.ToString() : null;
                End(site);
                FishingSessions.Land(angler);
                Broadcast(language =>
                        LegendMessages.Landed(name ?? LegendMessages.UnknownAngler(language), site, language),
                    banner: true);
            }
            return;
        }

        // The deadline counts only while creatures remain. Clearing the last wave on the deadline
        // tick still wins.
        if (now < fight.Deadline) return;

        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo(
                $"[legend fight] {site.Table.Biome}: lost in wave {fight.Wave} with {fight.Monsters.Count} creatures left");
        NotifyAngler(fight, language => LegendMessages.FightLost(site.Legend, language));
        End(site);
        Broadcast(language => LegendMessages.Gone(site.Table, language), spotNews: true);
    }

    // Gives the wave's hazards the team and faction of the last existing creature.
    private static void AlignHazards(LegendFightState fight)
    {
        var source = Entity.Null;
        foreach (var monster in fight.Monsters)
        {
            if (Core.EntityManager.Exists(monster)) source = monster;
        }
        // With no creature left, the hazards keep their own team. HazardsAligned is already set,
        // so this is not tried again in the same wave.
        if (source.Equals(Entity.Null)) return;

        foreach (var hazard in fight.Hazards)
        {
            if (!Core.EntityManager.Exists(hazard)) continue;
            if (source.Has<Team>() && hazard.Has<Team>()) hazard.Write(source.Read<Team>());
            if (source.Has<TeamReference>() && hazard.Has<TeamReference>()) hazard.Write(source.Read<TeamReference>());
            if (source.Has<FactionReference>() && hazard.Has<FactionReference>()) hazard.Write(source.Read<FactionReference>());
        }
    }

    // Places one kind's creatures on ground near the angler; returns the running count.
    private static int Place(FightMonster kind, LegendarySite site, float3 angler, int placed, List<Entity> into)
    {
        if (!Core.TryFindPrefab(kind.Prefab, out var prefab)) return placed;
        // The count goes up even when a spawn fails, so later creatures keep their own slots.
        for (int i = 0; i < kind.Count; i++)
        {
            if (FishingSpots.TrySpawn(prefab, GroundNear(angler, site.Position, placed), out var creature))
                into.Add(creature);
            placed++;
        }
        return placed;
    }

    // A place on walkable ground in front of the angler, away from the water, spread
    // sideways by index. Where there is no ground it comes closer step by step; the
    // angler's own position is the last resort.
    internal static float3 GroundNear(float3 angler, float3 water, int index)
    {
        var away = angler - water;
        away.y = 0;
        // Where the angler stands straight above the water point, +x is taken as away.
        away = math.lengthsq(away) > 0 ? math.normalize(away) : new float3(1, 0, 0);
        var side = new float3(-away.z, 0, away.x);
        // Integer slots alternate around the centre. Index 0 gives 0, 1 gives +2.5, 2 gives -2.5,
        // 3 gives +5, and 4 gives -5.
        var shift = (index + 1) / 2 * (index % 2 == 0 ? -1 : 1) * MonsterSpacing;

        // Tries 6, 4.5, 3 and 1.5 metres out; 0 is never tried.
        for (var forward = MonsterDistance; forward > 0; forward -= MonsterDistanceStep)
        {
            var at = angler + away * forward + side * shift;
            if (Terrain.IsWalkable(at)) return at;
        }
        return angler;
    }

    internal static void Remove(List<Entity> creatures)
    {
        foreach (var creature in creatures)
        {
            if (Core.EntityManager.Exists(creature))
                DestroyUtility.Destroy(Core.EntityManager, creature, DestroyDebugReason.None);
        }
        creatures.Clear();
    }

    // Whether a creature is still in the fight. One without health to read counts as
    // alive while it exists.
    internal static bool IsAlive(Entity monster) =>
        Core.EntityManager.Exists(monster)
        && (!monster.TryRead<Health>(out var health) || (health.Value > 0 && !health.IsDead));

    private static void RemoveMonsters(LegendFightState fight)
    {
        Remove(fight.Monsters);
        Remove(fight.Hazards);
    }

    // Tells the angler alone about a fight moment in chat.
    private static void NotifyAngler(LegendFightState fight, Func<string, string> text)
    {
        if (!Core.EntityManager.Exists(fight.Angler.UserEntity)) return;
        if (!fight.Angler.UserEntity.TryRead<User>(out var user) || !user.IsConnected) return;

        Core.SendMessage(user, text(PlayerLanguages.Of(user.PlatformId)));
    }

    // ------------------------------------------------------------------ radiation

    // Places the legend's radiation zone at the site, where the legend has one.
    private static void StartRadiation(LegendarySite site)
    {
        var radiation = site.Legend.Radiation;
        if (radiation == null) return;

        try
        {
            // A zone that fails leaves the site without radiation. The site still appears.
            site.Radiation = MakeZone(radiation, site.Position);
            if (!site.Radiation.Equals(Entity.Null) && Settings.LogFishingEvents)
                Plugin.Logger.LogInfo($"[legendary spot] {site.Table.Biome}: {radiation.Prefab} within {radiation.Radius:F0} m of the spot");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[legendary spot] {site.Table.Biome}: no radiation, {e}");
        }
    }

    // Copies the game's zone prefab to the position, without its tile parts and the
    // parts listed in OtherZonePartsToDrop, with the radiation's radius.
    internal static Entity MakeZone(SpotRadiation radiation, float3 position)
    {
        // The prefab must be a radial zone with a LocalToWorld and hit spheres to copy.
        if (!Core.TryFindPrefab(radiation.Prefab, out var prefab)
            || !Core.PrefabCollection._PrefabGuidToEntityMap.TryGetValue(prefab, out var template)
            || !template.Has<RadialZone_Environment_Data>()
            || !template.Has<LocalToWorld>()
            || !template.TryReadFirst<RadialZone_Environment_HitSpheres>(out var hitSpheres))
        {
            Plugin.Logger.LogError($"[legendary spot] '{radiation.Prefab}' is no zone of the game's.");
            return Entity.Null;
        }

        var entityManager = Core.EntityManager;
        // Dropping the PrefabGUID and the tile parts is what lets RemoveStrayZones find these
        // copies later.
        var zone = entityManager.Instantiate(template);
        var types = entityManager.GetComponentTypes(zone, Allocator.Temp);
        try
        {
            foreach (var type in types)
            {
                // A type without a managed name is kept.
                var name = type.GetManagedType()?.FullName ?? string.Empty;
                if (name.Contains(TilePartName, StringComparison.Ordinal) || Array.IndexOf(OtherZonePartsToDrop, name) >= 0)
                    entityManager.RemoveComponent(zone, type);
            }
        }
        finally
        {
            types.Dispose();
        }

        // Only the first hit sphere is rewritten: centred on the zone, with the radiation's
        // radius.
        hitSpheres.Offset = float3.zero;
        hitSpheres.Radius = radiation.Radius;
        zone.WriteFirst(hitSpheres);
        // LocalToWorld is always written. Translation and LocalTransform are written only where
        // the copy has them.
        zone.Write(new LocalToWorld { Value = float4x4.Translate(position) });
        if (zone.Has<Translation>()) zone.Write(new Translation { Value = position });
        if (zone.Has<LocalTransform>())
        {
            var transform = zone.Read<LocalTransform>();
            transform.Position = position;
            zone.Write(transform);
        }
        return zone;
    }

    private static void EndRadiation(LegendarySite site)
    {
        // Safe to call when the zone is already gone or was never made.
        if (!site.Radiation.Equals(Entity.Null) && Core.EntityManager.Exists(site.Radiation))
            Core.EntityManager.DestroyEntity(site.Radiation);
        site.Radiation = Entity.Null;
    }

    // Destroys the radial zones that carry neither a tile model nor a PrefabGUID, the
    // zone copies, and returns how many there were.
    public static int RemoveStrayZones()
    {
        // Disabled entities are included. The zones of active sites match as well and are
        // destroyed with the rest.
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(new ComponentType(Il2CppType.Of<RadialZone_Environment_Data>(), ComponentType.AccessMode.ReadOnly))
            .AddNone(new ComponentType(Il2CppType.Of<global::ProjectM.Tiles.TileModel>(), ComponentType.AccessMode.ReadOnly))
            .AddNone(new ComponentType(Il2CppType.Of<PrefabGUID>(), ComponentType.AccessMode.ReadOnly))
            .WithOptions(EntityQueryOptions.IncludeDisabledEntities);
        var query = Core.EntityManager.CreateEntityQuery(ref builder);
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                Core.EntityManager.DestroyEntity(entity);
            }
            return entities.Length;
        }
        finally
        {
            entities.Dispose(); query.Dispose(); builder.Dispose();
        }
    }

    // A legend hauled in: the angler lands it; where the site is still the biome's current one, the site ends and
    // everyone hears of it.
    public static void OnLegendHauledIn(LegendarySite site, FishingSession angler)
    {
        var name = angler.UserEntity.TryRead<User>(out var user) ? user.CharacterName.ToString() : null;
        // Read before End. The angler lands the fish either way, but only a current site is ended
        // and announced.
        var current = IsActive(site);
        if (current) End(site);
        FishingSessions.Land(angler);
        if (current)
            Broadcast(language => LegendMessages.Landed(name ?? LegendMessages.UnknownAngler(language), site, language),
                banner: true);
    }

    // A haul of the legend was lost: the site ends the way a missed bite ends it, but
    // only when the site is still the one the haul belongs to.
    public static void OnLegendHaulLost(LegendarySite site)
    {
        // A stale site, whether ended or replaced, is left alone.
        if (!IsActive(site)) return;

        End(site);
        Broadcast(language => LegendMessages.Gone(site.Table, language), spotNews: true);
    }

    private struct NearbyPlayer
    {
        public float3 Position;
        public Entity UserEntity;
        public Entity Character;
    }
}
