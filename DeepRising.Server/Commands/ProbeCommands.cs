/*
 * Admin chat commands in the fishprobe group that change or inspect game and mod state for
 * testing. They cover blood quality, angler XP and level, items and unlocks, fishing spots and
 * legends, monsters, schools, the map, seals, the codex and recipes. Most commands check their
 * arguments first and throw the result of ctx.Error, which ends the command before anything
 * changes. Player progress is fetched with PlayerProgressStore.Get, changed in place and written
 * back with Save under the same platform id. The fx and fxclear commands share the static FxPlaced
 * list, and kit, stack and verify all finish through ReportBothSides.
 */
using System;
using System.Collections.Generic;
using DeepRising.Server.Commands;
using DeepRising.Server.Fishing;
using DeepRising.Server.Probe;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using DeepRising.CustomItems;
using DeepRising.Server;
using DeepRising.Shared;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Mathematics;
using Unity.Transforms;
using VampireCommandFramework;

namespace DeepRising.Server.Commands;

/// <summary>
/// Admin commands for learning how the game behaves.
/// </summary>
[CommandGroup("fishprobe")]
public static class ProbeCommands
{
    /// <summary>
    /// Bounds for the blood command, inclusive at both ends, so 1 and 100 are both accepted.
    /// </summary>
    const float MinBloodQuality = 1f;
    const float MaxBloodQuality = 100f;
    /// <summary>
    /// Search radius in metres for the blood command. It also seeds the nearest distance, so only a
    /// unit strictly closer than 15 m can be chosen.
    /// </summary>
    const float BloodProbeRadius = 15f;
    /// <summary>
    /// Upper limit for the stack command's amount, checked together with a lower limit of 1.
    /// </summary>
    const int MaxStackTestAmount = 100;
    const int MaxItemAmount = 1000;
    /// <summary>
    /// Prefab name used both to spawn a fishing spot and to recognise existing spots by their
    /// PrefabGUID hash in TryFindNearestSpot.
    /// </summary>
    const string FishingSpotPrefab = "Char_Fish_General";
    const int MaxFoundPrefabs = 25;
    /// <summary>
    /// Mode word for the legend command, compared case-insensitively. It is accepted either as the
    /// second argument or in place of the fish id.
    /// </summary>
    const string SureMode = "sure";
    /// <summary>
    /// Search radius in metres for the spot that a buff from the fx command is put on. Like
    /// BloodProbeRadius, it also seeds the nearest distance.
    /// </summary>
    const float FxSpotRadius = 40f;
    /// <summary>
    /// One whole level in percent. The level command accepts 0 to 99 and divides by this value to
    /// take a share of the XP to the next level.
    /// </summary>
    const int WholeLevelPercent = 100;
    /// <summary>
    /// Side of a map zone's reveal picture, in pixels. With one bit per pixel and eight bits per
    /// byte, a full picture needs 256 * 256 / 8 = 8192 bytes.
    /// </summary>
    const int RevealPictureSide = 256;
    const int BitsPerByte = 8;
    /// <summary>
    /// A packed byte with all eight of its pixel bits set, so every pixel it covers is marked as
    /// seen.
    /// </summary>
    const byte AllSeen = 0xFF;

    [Command("blood", usage: "<quality>", description: "Sets the blood quality of the nearest unit, prisoner or not.", adminOnly: true)]
    public static void Blood(ChatCommandContext ctx, float quality)
    {
        // Any quality outside 1-100 is refused before the entity search runs.
        if (quality < MinBloodQuality || quality > MaxBloodQuality)
        {
            throw ctx.Error($"Quality must be {MinBloodQuality}-{MaxBloodQuality}.");
        }

        if (!TryFindNearestBloodSource(ctx.Event.SenderCharacterEntity, out var source, out var distance))
        {
            throw ctx.Error($"No unit with blood within {BloodProbeRadius} m.");
        }

        // BloodConsumeSource is a struct read by value. Changing its BloodQuality has no effect
        // until the Write below stores the whole component back.
        var consume = source.Read<BloodConsumeSource>();
        var before = consume.BloodQuality;
        consume.BloodQuality = quality;
        source.Write(consume);

        // The component is read again after the write, so the reply shows what the entity now
        // holds, not just what was requested.
        var readBack = source.Read<BloodConsumeSource>().BloodQuality;
        // The message also reports whether the unit carries Imprisoned, since the command acts on
        // prisoners and free units alike.
        var message = $"{source.PrefabName()} at {distance:F1} m: blood quality {before:F0}% -> {readBack:F0}%, imprisoned: {source.Has<Imprisoned>()}";
        Plugin.Logger.LogInfo($"[probe blood] {message}");
        ctx.Reply(message);
    }

    [Command("catch", usage: "[seconds after bite]", description: "Simulates a hooked bite with that reaction time, without a fishing spot.", adminOnly: true)]
    public static void Catch(ChatCommandContext ctx, float secondsAfterBite = 0.35f)
    {
        // Zero is allowed and means a reaction at the instant of the bite. The 0.35 s default
        // applies when the argument is left out.
        if (secondsAfterBite < 0f)
        {
            throw ctx.Error("The reaction time cannot be negative.");
        }

        // The current game time is passed in, so the simulated bite and the reaction are timed
        // against the same clock. A false result means no catch table was found, and the reply
        // says so.
        if (!FishingSessions.SimulateCatch(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, secondsAfterBite, UnityEngine.Time.timeAsDouble))
        {
            throw ctx.Error("No catch table for your region and no fallback biome.");
        }
    }

    [Command("xp", usage: "<total xp>", description: "Sets your total angler XP, to test levels.", adminOnly: true)]
    public static void Xp(ChatCommandContext ctx, long totalXp)
    {
        if (totalXp < 0)
        {
            throw ctx.Error("XP cannot be negative.");
        }

        // Progress is keyed by the platform id, and the same id is used to Save the object that
        // Get returned after it has been changed.
        var platformId = ctx.Event.User.PlatformId;
        var progress = PlayerProgressStore.Get(platformId);
        progress.Xp = totalXp;
        // The stored name is refreshed from the current character name on every change, not only
        // when the record is created.
        progress.Name = ctx.Event.User.CharacterName.ToString();
        PlayerProgressStore.Save(platformId);
        // The reply recomputes the level from the XP just stored, so it shows how Progression maps
        // that total to a level under the current settings.
        ctx.Reply($"Angler XP set to {totalXp}: level {Progression.LevelForXp(totalXp, Settings.Leveling)}.");
    }

    [Command("level", usage: "<level> [percent of the way to the next]", description: "Sets your angler level, and how far into it you are, to test what the levels bring.", adminOnly: true)]
    public static void Level(ChatCommandContext ctx, int level, int percent = 0)
    {
        var maxLevel = Settings.Leveling.MaxLevel;
        // The upper bound comes from Settings.Leveling, so the accepted range follows the
        // configured maximum level.
        if (level < 1 || level > maxLevel)
        {
            throw ctx.Error($"The level must be 1-{maxLevel}.");
        }

        if (percent < 0 || percent >= WholeLevelPercent)
        {
            throw ctx.Error($"The percent must be 0-{WholeLevelPercent - 1}.");
        }

        // Starts from the XP total that begins the requested level, then adds a share of the gap
        // to the next level. For example, with totals of 1000 and 1600, 25 percent adds 600 * 25 /
        // 100 = 150, giving 1150.
        var totalXp = Progression.TotalXpForLevel(level, Settings.Leveling);
        // At the maximum level there is no next level to measure against, so the percent has no
        // effect there.
        if (level < maxLevel)
        {
            // The multiplication comes before the division, so small percents of a gap are not
            // lost to the division first.
            totalXp += (Progression.TotalXpForLevel(level + 1, Settings.Leveling) - totalXp) * percent / WholeLevelPercent;
        }

        var platformId = ctx.Event.User.PlatformId;
        var progress = PlayerProgressStore.Get(platformId);
        progress.Xp = totalXp;
        progress.Name = ctx.Event.User.CharacterName.ToString();
        PlayerProgressStore.Save(platformId);
        // The level is recomputed from the stored total instead of echoing the argument, so the
        // reply confirms that the total really falls in the requested level.
        ctx.Reply($"Angler level set to {Progression.LevelForXp(totalXp, Settings.Leveling)} ({totalXp} XP in all).");
    }

    [Command("item", usage: "<prefab name> [amount]", description: "Gives you any item by its prefab name, e.g. to pay for an upgrade.", adminOnly: true)]
    public static void Item(ChatCommandContext ctx, string prefabName, int amount = 1)
    {
        if (amount < 1 || amount > MaxItemAmount)
        {
            throw ctx.Error($"Amount must be 1-{MaxItemAmount}.");
        }

        // Core.TryFindPrefab resolves the name to a prefab id. An unknown name is refused before
        // the inventory is touched.
        if (!Core.TryFindPrefab(prefabName, out var prefab))
        {
            throw ctx.Error($"No prefab named '{prefabName}'.");
        }

        // The reply reports the game's result value for the add attempt, whether it succeeded or
        // not.
        var response = Core.GameManager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, prefab, amount);
        ctx.Reply($"{amount}x {prefabName}: {response.Result}.");
    }

    [Command("unlock", description: "Unlocks all research, V Bloods and journal steps for you, so stations can be built on a test world.", adminOnly: true)]
    public static void Unlock(ChatCommandContext ctx)
    {
        // All three unlocks go through the game's DebugEventsSystem on behalf of the caller's user
        // and character entities.
        var debug = Core.Server.GetExistingSystemManaged<DebugEventsSystem>();
        var from = new FromCharacter { User = ctx.Event.SenderUserEntity, Character = ctx.Event.SenderCharacterEntity };
        debug.UnlockAllResearch(from);
        debug.UnlockAllVBloods(from);
        debug.CompleteAllAchievements(from);
        ctx.Reply("Research, V Bloods and journal unlocked.");
    }

    [Command("spot", description: "Spawns a fishing spot where you aim, water or not, to test fishing away from the game's spots.", adminOnly: true)]
    public static void Spot(ChatCommandContext ctx)
    {
        // AimPosition is read from the character's input, so the spot appears where the player is
        // currently pointing, whether or not that is water.
        var target = ctx.Event.SenderCharacterEntity.Read<EntityInput>().AimPosition;
        // Both a failed prefab lookup and a failed spawn lead to the same error.
        if (!Core.TryFindPrefab(FishingSpotPrefab, out var prefab) || !FishingSpots.TrySpawn(prefab, target, out var spot))
        {
            throw ctx.Error($"No prefab named '{FishingSpotPrefab}'.");
        }

        // The new spot is marked as artificial right after it spawns.
        FishingSpots.MarkArtificial(spot);
        var message = $"Fishing spot spawned at {target.x:F1}, {target.y:F1}, {target.z:F1}.";
        Plugin.Logger.LogInfo($"[probe spot] {message}");
        ctx.Reply(message);
    }

    [Command("tile", usage: "[label]", description: "Logs what the server knows about the terrain where you aim, to learn how water differs from land.", adminOnly: true)]
    public static void Tile(ChatCommandContext ctx, string label = "")
    {
        var character = ctx.Event.SenderCharacterEntity;
        var aimed = character.Read<EntityInput>().AimPosition;
        var position = character.Read<Translation>().Value;
        var world = Core.GameManager.TileWorld;
        // Gameplay height is looked up both at the aim point and at the character, with
        // mustBeInBounds false. When a lookup fails, the message shows "none" for that height.
        var aimedOnGround = world.TryGetGameplayHeight(ref aimed, out var aimedGround, mustBeInBounds: false);
        var hereOnGround = world.TryGetGameplayHeight(ref position, out var hereGround, mustBeInBounds: false);
        var message = $"'{label}': aim {aimed.x:F1}, {aimed.y:F2}, {aimed.z:F1}; gameplay height at aim {(aimedOnGround ? aimedGround.ToString("F2") : "none")}, collision {CollisionAt(aimed)}; "
            + $"you {position.x:F1}, {position.y:F2}, {position.z:F1}; gameplay height at you {(hereOnGround ? hereGround.ToString("F2") : "none")}, collision {CollisionAt(position)}";
        Plugin.Logger.LogInfo($"[probe tile] {message}");
        ctx.Reply(message);
    }

    /// <summary>
    /// Terrain.CollisionAt returns null where there is no tile, and that case is shown as "no
    /// tile".
    /// </summary>
    static string CollisionAt(float3 position) => Terrain.CollisionAt(position)?.ToString() ?? "no tile";

    [Command("legend", usage: "[fish id] [sure]", description: "Puts a legendary fishing spot where you aim: your region's, or the named fish's anywhere. With 'sure' any hooked catch there is the legend.", adminOnly: true)]
    public static void Legend(ChatCommandContext ctx, string fishId = "", string mode = "")
    {
        // Lets ".fishprobe legend sure" work without a fish id: a first argument equal to "sure"
        // is moved into mode and the fish id is emptied.
        if (string.Equals(fishId, SureMode, StringComparison.OrdinalIgnoreCase))
        {
            mode = fishId;
            fishId = string.Empty;
        }

        var sure = string.Equals(mode, SureMode, StringComparison.OrdinalIgnoreCase);
        // The catch table is chosen by the caller's region. The region name is discarded here, and
        // LegendarySites.ForceAppear gets the table together with the optional fish id.
        var table = LootTables.TableFor(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, out _);
        var aimed = ctx.Event.SenderCharacterEntity.Read<EntityInput>().AimPosition;
        ctx.Reply(LegendarySites.ForceAppear(table, fishId, sure, aimed, UnityEngine.Time.timeAsDouble));
        // A second reply lists every legend id, so the caller can see which ids the fish argument
        // accepts.
        ctx.Reply("Legendary fish: " + string.Join(", ", LegendarySites.LegendIds()) + ".");
    }

    [Command("find", usage: "<part of a prefab name>", description: "Lists prefabs whose name contains the text, to look for effects to try.", adminOnly: true)]
    public static void Find(ChatCommandContext ctx, string text)
    {
        var collection = Core.PrefabCollection;
        // Names are looked up by guid in _PrefabLookupMap, while the guids are taken from the keys
        // of _PrefabDataLookup.
        var map = collection._PrefabLookupMap;
        // GetKeyArray allocates a native array with Allocator.Temp. The finally block disposes it
        // even if a lookup throws partway through.
        var keys = collection._PrefabDataLookup.GetKeyArray(Unity.Collections.Allocator.Temp);
        var found = new List<string>();
        try
        {
            foreach (var guid in keys)
            {
                // The match is a case-insensitive substring test, so "fish" also finds names such
                // as "Char_Fish_General".
                if (map.TryGetName(guid, out var name) && name.Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(name);
                }
            }
        }
        finally
        {
            keys.Dispose();
        }

        // The names are sorted ordinally, so the first 25 shown are stable from one call to the
        // next.
        found.Sort(StringComparer.Ordinal);
        // The total count is always reported. The ", first 25" note is added only when there are
        // more matches than are listed.
        ctx.Reply($"{found.Count} prefabs contain '{text}'{(found.Count > MaxFoundPrefabs ? $", first {MaxFoundPrefabs}" : "")}:");
        for (var index = 0; index < found.Count && index < MaxFoundPrefabs; index++)
        {
            ctx.Reply(found[index]);
        }
    }

    [Command("fx", usage: "<prefab name>", description: "Tries an effect on the nearest fishing spot: a buff is put on the spot, anything else is placed where you aim.", adminOnly: true)]
    public static void Fx(ChatCommandContext ctx, string prefabName)
    {
        // The name must resolve to a guid and the guid to a prefab entity. The entity is needed to
        // test whether the prefab carries a Buff component.
        if (!Core.TryFindPrefab(prefabName, out var guid) || !Core.PrefabCollection._PrefabGuidToEntityMap.TryGetValue(guid, out var prefab))
        {
            throw ctx.Error($"No prefab named '{prefabName}'.");
        }

        var character = ctx.Event.SenderCharacterEntity;
        // Prefabs with a Buff component are applied to the nearest fishing spot. Every other
        // prefab is spawned as an entity at the aim point.
        if (prefab.Has<Buff>())
        {
            if (!TryFindNearestSpot(character, out var spot, out var distance))
            {
                throw ctx.Error($"No fishing spot within {FxSpotRadius} m; make one with .fishprobe spot.");
            }

            // The debug event is sent as if the spot itself were the character, and Who names the
            // spot by its NetworkId, so the buff lands on the spot.
            var from = new FromCharacter { User = ctx.Event.SenderUserEntity, Character = spot };
            var applyBuff = new ApplyBuffDebugEvent { BuffPrefabGUID = guid, Who = spot.Read<NetworkId>() };
            Core.Server.GetExistingSystemManaged<DebugEventsSystem>().ApplyBuff(from, applyBuff);
            ctx.Reply($"Buff {prefabName} put on the fishing spot {distance:F0} m away.");
        }
        else
        {
            var aimed = character.Read<EntityInput>().AimPosition;
            // FishingSpots.TrySpawn is reused here for any prefab guid, not just fishing spots.
            if (!FishingSpots.TrySpawn(guid, aimed, out var placed))
            {
                throw ctx.Error($"Could not place '{prefabName}'.");
            }

            // Placed entities are remembered so that fxclear can destroy them. Buffs are not
            // recorded, because they live on the spot.
            FxPlaced.Add(placed);
            ctx.Reply($"{prefabName} placed where you aim; .fishprobe fxclear removes it.");
        }

        Plugin.Logger.LogInfo($"[probe fx] {prefabName}, buff: {prefab.Has<Buff>()}");
    }

    /// <summary>
    /// Shared by fx and fxclear. As a static field, it holds entities from every caller until
    /// fxclear empties it.
    /// </summary>
    static readonly List<Unity.Entities.Entity> FxPlaced = new();

    [Command("fxclear", description: "Removes what .fishprobe fx placed in the world.", adminOnly: true)]
    public static void FxClear(ChatCommandContext ctx)
    {
        var destroyed = 0;
        foreach (var entity in FxPlaced)
        {
            // An entity may already be gone, so only entities that still exist are destroyed and
            // counted.
            if (Core.EntityManager.Exists(entity))
            {
                ProjectM.Shared.DestroyUtility.Destroy(Core.EntityManager, entity);
                destroyed++;
            }
        }

        // The list is emptied whether or not each entity still existed, so no stale entities are
        // carried into the next clear.
        FxPlaced.Clear();
        ctx.Reply($"Removed {destroyed} placed effect(s). Buffs on a spot go with the spot.");
    }

    /// <summary>
    /// Finds the fishing spot closest to the character, strictly within FxSpotRadius. On failure,
    /// nearest stays Entity.Null and nearestDistance stays at the radius.
    /// </summary>
    static bool TryFindNearestSpot(Unity.Entities.Entity character, out Unity.Entities.Entity nearest, out float nearestDistance)
    {
        nearest = Unity.Entities.Entity.Null;
        nearestDistance = FxSpotRadius;
        // Without the fishing spot prefab there is no hash to compare against, so the search
        // returns false at once.
        if (!Core.TryFindPrefab(FishingSpotPrefab, out var spotType))
        {
            return false;
        }

        var origin = character.Read<Translation>().Value;
        // The query requires PrefabGUID, Translation and UnitRespawnTime. Only entities with all
        // three are scanned, and the loop then keeps those whose prefab hash matches the spot
        // prefab.
        var query = Core.EntityManager.CreateEntityQuery(Unity.Entities.ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<PrefabGUID>()), Unity.Entities.ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<Translation>()), Unity.Entities.ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<UnitRespawnTime>()));
        var entities = query.ToEntityArray(Unity.Collections.Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                if (entity.Read<PrefabGUID>().GuidHash != spotType.GuidHash)
                {
                    continue;
                }

                // The strict less-than means a spot exactly at the radius is ignored. Between
                // equally distant spots, the first one found wins.
                var distance = math.distance(origin, entity.Read<Translation>().Value);
                if (distance < nearestDistance)
                {
                    nearest = entity;
                    nearestDistance = distance;
                }
            }
        }
        finally
        {
            // Both the Temp entity array and the query are disposed in finally, so they are
            // released even if a Read throws.
            entities.Dispose();
            query.Dispose();
        }

        return !nearest.Equals(Unity.Entities.Entity.Null);
    }

    [Command("monster", usage: "[group id]", description: "Brings a group of monsters from the deep up at you: the group of that id from loot_tables.json (toads, worm, drowned, ...), or one of your region. Where you aim counts as the water.", adminOnly: true)]
    public static void Monster(ChatCommandContext ctx, string group = "")
    {
        // DeepMonsters.Summon returns null on success. Otherwise it returns a reason, which
        // becomes the error shown to the caller.
        var refusal = DeepMonsters.Summon(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, group, UnityEngine.Time.timeAsDouble);
        if (refusal != null)
        {
            throw ctx.Error(refusal);
        }
    }

    [Command("school", usage: "[come|leave]", description: "Says where the roaming school of fish is, or when it may come; with come it comes at once to another water, with leave it leaves.", adminOnly: true)]
    public static void School(ChatCommandContext ctx, string action = "")
    {
        var now = UnityEngine.Time.timeAsDouble;
        // "come" and "leave" are acted on first, and an unknown action is simply ignored. In every
        // case that does not fail, the command ends by reporting the school's current state.
        if (string.Equals(action, "come", StringComparison.OrdinalIgnoreCase) && !Schools.ComeNow(now))
        {
            throw ctx.Error("The school has nowhere to come to: schools are off, or no water of the game lies in a region with a catch table.");
        }

        if (string.Equals(action, "leave", StringComparison.OrdinalIgnoreCase) && !Schools.LeaveNow())
        {
            throw ctx.Error("There is no school to leave.");
        }

        // TryGet returning false means schools are off. When it succeeds with a null water, there
        // is no school now, and minutes tells when that will be decided.
        if (!Schools.TryGet(now, out var water, out var minutes))
        {
            throw ctx.Error("Schools are off.");
        }

        // The reply also gives the number of waters the game has, so an empty result can be told
        // apart from a map with nothing to choose from.
        var waters = FishingWaters.All(now).Count;
        ctx.Reply(water == null
            ? $"No school now; whether one comes is decided in {minutes} min. The game has {waters} waters."
            : $"The school is in {Messages.RegionName(water.Table, "en")} at {water.Centre.x:F0}, {water.Centre.z:F0} " +
              $"({water.Places.Count} places for spots within {water.Radius:F0} m); it leaves in {minutes} min. The game has {waters} waters.");
    }

    [Command("revealmap", description: "Uncovers the whole map for you, to look at what the mod draws on it. You see it after you join again.", adminOnly: true)]
    public static void RevealMap(ChatCommandContext ctx)
    {
        var entities = Core.EntityManager;
        // The user entity carries one buffer element per map zone. Each element points to a zone
        // entity that holds that zone's packed reveal bits.
        var zones = entities.GetBuffer<UserMapZoneElement>(ctx.Event.SenderUserEntity);
        var revealed = 0;
        for (var index = 0; index < zones.Length; index++)
        {
            var zoneEntity = zones[index].UserZoneEntity.GetEntityOnServer();
            // Zone entities that no longer exist, or that have no reveal buffer, are skipped and
            // not counted.
            if (!entities.Exists(zoneEntity) || !zoneEntity.Has<UserMapZonePackedRevealElement>())
            {
                continue;
            }

            var pixels = entities.GetBuffer<UserMapZonePackedRevealElement>(zoneEntity);
            // A non-empty buffer keeps its current length. An empty one is sized for a full
            // picture: 256 * 256 / 8 = 8192 bytes.
            var needed = pixels.Length > 0 ? pixels.Length : RevealPictureSide * RevealPictureSide / BitsPerByte;
            // The buffer is cleared and refilled with all-set bytes, so every pixel of the zone
            // reads as seen.
            pixels.Clear();
            for (var pixel = 0; pixel < needed; pixel++)
            {
                pixels.Add(new UserMapZonePackedRevealElement { PackedPixel = AllSeen });
            }

            revealed++;
        }

        ctx.Reply($"Uncovered {revealed} of your maps. Leave the server and join again to see it.");
    }

    [Command("bloodmoon", description: "Makes today a Blood Moon day, to test what only bites then.", adminOnly: true)]
    public static void BloodMoon(ChatCommandContext ctx)
    {
        // Core.ForceBloodMoonToday reports what it did through note, which is both logged and sent
        // to the caller.
        Core.ForceBloodMoonToday(out var note);
        Plugin.Logger.LogInfo($"[probe bloodmoon] {note}");
        ctx.Reply(note);
    }

    [Command("brews", usage: "[amount]", description: "Gives you that many of every brew.", adminOnly: true)]
    public static void BrewKit(ChatCommandContext ctx, int amount = 1)
    {
        var given = 0;
        // Only catalog definitions with a Brew part are given. The count is of kinds whose add
        // succeeded, not of items.
        foreach (var definition in CustomItemCatalog.All)
        {
            if (definition.Brew != null && Core.GameManager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, definition.Guid, amount).Success)
            {
                given++;
            }
        }

        ctx.Reply($"Gave {amount}x each of {given} brews.");
    }

    [Command("brewrecipes", usage: "[tier]", description: "Teaches you the brew recipes of that tier (all tiers without it), as defeating their V Blood would.", adminOnly: true)]
    public static void BrewRecipes(ChatCommandContext ctx, int tier = 0)
    {
        string tech = null;
        // Keeps the unlock tech of the last brew whose tier matches. With the default tier 0, a
        // null tech means all tiers are taught.
        foreach (var brew in BrewCatalog.All)
        {
            if (brew.Tier == tier)
            {
                tech = brew.UnlockTech;
            }
        }

        if (tier != 0 && tech == null)
        {
            ctx.Reply($"There is no brew tier {tier}.");
            return;
        }

        var count = 0;
        // For all tiers, each distinct unlock tech is taught once. Otherwise only the single tech
        // found above is taught.
        foreach (var unlockTech in tier == 0 ? BrewCatalog.All.Select(brew => brew.UnlockTech).Distinct() : new[] { tech })
        {
            var taught = RecipeUnlocks.Teach(ctx.Event.SenderUserEntity, unlockTech);
            // Once RecipeUnlocks.Teach returns a negative value (the user's progression was not
            // found), the count stays at -1 for the rest of the loop.
            count = taught < 0 || count < 0 ? -1 : count + taught;
        }

        ctx.Reply(count < 0 ? "Your progression was not found." : $"Taught {count} brew recipes.");
    }

    [Command("seal", usage: "<Hunt|Blood|Shadow|Slaughter|all|none>", description: "Gives you that seal (all of them, or takes them all), as a first Legendary catch would.", adminOnly: true)]
    public static void Seal(ChatCommandContext ctx, string name)
    {
        var platformId = ctx.Event.User.PlatformId;
        var takeAll = string.Equals(name, "none", StringComparison.OrdinalIgnoreCase);
        var grantAll = string.Equals(name, "all", StringComparison.OrdinalIgnoreCase);
        // The lookup runs even for "all" and "none". A name that matches none of the three is
        // refused before any seal changes.
        var named = SealCatalog.Find(name);
        if (!takeAll && !grantAll && named == null)
        {
            ctx.Reply($"There is no seal '{name}'.");
            return;
        }

        var changed = 0;
        // Every catalog seal is visited: "none" revokes each one, "all" grants each one, and a
        // single name grants only the seal that matches it.
        foreach (var seal in SealCatalog.All)
        {
            if (takeAll)
            {
                // Revoke and Grant return whether something changed, so seals that were already
                // absent or already held are not counted.
                changed += Seals.Revoke(platformId, seal) ? 1 : 0;
            }
            else if (grantAll || seal == named)
            {
                changed += Seals.Grant(platformId, seal) ? 1 : 0;
            }
        }

        // Seals.CheckNow runs once after all grants or revokes, not after each change.
        Seals.CheckNow();
        ctx.Reply(takeAll ? $"Took {changed} seals." : $"Gave {changed} seals.");
    }

    [Command("codex", usage: "<fill|clear>", description: "fill: enters every species of your region but the Legendary one into your codex; clear: empties your codex and trophies.", adminOnly: true)]
    public static void CodexProbe(ChatCommandContext ctx, string action)
    {
        var platformId = ctx.Event.User.PlatformId;
        var progress = PlayerProgressStore.Get(platformId);
        if (string.Equals(action, "clear", StringComparison.OrdinalIgnoreCase))
        {
            progress.Codex.Clear();
            // Trophies may be null, so the null-conditional call skips clearing it in that case,
            // while the codex is cleared directly.
            progress.Trophies?.Clear();
            PlayerProgressStore.Save(platformId);
            ctx.Reply("Codex and trophies emptied.");
            return;
        }

        if (!string.Equals(action, "fill", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Reply("Use fill or clear.");
            return;
        }

        // The table is chosen by the caller's current region. The region name is returned too, so
        // a missing table can be named in the reply.
        var table = LootTables.TableFor(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, out var region);
        if (table == null)
        {
            ctx.Reply($"No catch table for {region}.");
            return;
        }

        var entered = 0;
        foreach (var entry in table.Fish)
        {
            // Legendary species and species already in the codex are skipped, so filling twice
            // does not overwrite existing entries.
            if (entry.Rarity != FishRarity.Legendary && !progress.Codex.ContainsKey(entry.Id))
            {
                // Each new species is recorded with a count of 1 at the current UTC time, through
                // the same CodexRules.Record used for entries.
                CodexRules.Record(progress.Codex, entry.Id, 1, DateTime.UtcNow);
                entered++;
            }
        }

        PlayerProgressStore.Save(platformId);
        // The reply checks completeness against the region's table, showing whether every species
        // but the legend counts toward completing the codex.
        ctx.Reply($"Entered {entered} species of {table.Biome}; complete: {CodexRules.IsComplete(table, progress.Codex)}.");
    }

    [Command("lockall", description: "Takes every unlocked tech, recipe and building from you, as on a new character; log in again to see it. Cannot be undone.", adminOnly: true)]
    public static void LockAll(ChatCommandContext ctx)
    {
        var removed = RecipeUnlocks.ForgetEverything(ctx.Event.SenderUserEntity);
        // A negative count from RecipeUnlocks.ForgetEverything means the caller's progression
        // entity was not found.
        ctx.Reply(removed < 0 ? "Your progression was not found." : $"Removed {removed} unlocked techs, recipes and buildings. Log in again to see it.");
    }

    [Command("kit", description: "Gives you one of every custom fish.", adminOnly: true)]
    public static void Kit(ChatCommandContext ctx)
    {
        var given = 0;
        foreach (var definition in CustomItemCatalog.All)
        {
            // Definitions with a Feed or Brew part are skipped, so only the plain custom fish are
            // handed out, one of each.
            if (definition.Feed != null || definition.Brew != null)
            {
                continue;
            }

            var response = Core.GameManager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, definition.Guid, 1);
            // Each add attempt is logged with its slot and result, so a failed add can be matched
            // to its item in the server log.
            Plugin.Logger.LogInfo($"[verify kit] {definition.PrefabName}: success={response.Success}, result={response.Result}, slot={response.Slot}");
            if (response.Success)
            {
                given++;
            }
        }

        ctx.Reply($"Gave {given} custom fish.");
        // After the items are given, custom item and inventory state is written to the server log.
        ReportBothSides(ctx);
    }

    [Command("stack", usage: "<amount>", description: "Gives you that many of the first custom item, to test stacking.", adminOnly: true)]
    public static void Stack(ChatCommandContext ctx, int amount)
    {
        if (amount < 1 || amount > MaxStackTestAmount)
        {
            throw ctx.Error($"Amount must be 1-{MaxStackTestAmount}.");
        }

        // Always uses the catalog's first definition, so the stacking test runs on the same item
        // every time.
        var definition = CustomItemCatalog.All[0];
        var response = Core.GameManager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, definition.Guid, amount);
        // RemainingAmount is logged, showing how much of the stack did not fit.
        Plugin.Logger.LogInfo($"[verify stack] {amount}x {definition.PrefabName}: success={response.Success}, result={response.Result}, remaining={response.RemainingAmount}");
        ctx.Reply($"Gave {amount}x {definition.DisplayName}: {response.Result}.");
        ReportBothSides(ctx);
    }

    [Command("servanttimers", usage: "<on|off>", description: "off: a servant's mission is over at once (the game's own setting for tests); on: missions take their time again. Lasts until the server stops.", adminOnly: true)]
    public static void ServantTimersCommand(ChatCommandContext ctx, string mode)
    {
        // Any text other than "on" or "off", in any letter case, is refused.
        var timersOn = string.Equals(mode, "on", StringComparison.OrdinalIgnoreCase);
        if (!timersOn && !string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase))
        {
            throw ctx.Error("Use on or off.");
        }

        // The flag is inverted: ServantTimers.TrySet receives true when the caller chose "off",
        // which is the case where missions finish at once.
        if (!ServantTimers.TrySet(!timersOn))
        {
            throw ctx.Error("The server has no debug settings to change.");
        }

        ctx.Reply(timersOn ? "Servant missions take their time again." : "Servant missions are over at once; send a servant and collect at the coffin.");
    }

    [Command("verify", description: "Writes the state of every custom item and inventory to the server and client logs.", adminOnly: true)]
    public static void Verify(ChatCommandContext ctx)
    {
        ReportBothSides(ctx);
        ctx.Reply("Custom item state written to the server log; the client module writes its own.");
    }

    /// <summary>
    /// Logs the custom item registry check and then a description of custom items in inventories,
    /// both taken from the server world.
    /// </summary>
    static void ReportBothSides(ChatCommandContext ctx)
    {
        foreach (var line in CustomItemRegistry.Verify(Core.Server))
        {
            Plugin.Logger.LogInfo($"[verify] {line}");
        }

        foreach (var line in DeepRising.Probe.InventoryProbe.DescribeCustomItems(Core.Server))
        {
            Plugin.Logger.LogInfo($"[verify inventory] {line}");
        }

        // Ends with Protocol.ProbeInventoryMarker sent as a chat reply to the caller, the only
        // output of this method that reaches the chat.
        ctx.Reply(Protocol.ProbeInventoryMarker);
    }

    /// <summary>
    /// Finds the unit with a BloodConsumeSource closest to the character, strictly within
    /// BloodProbeRadius. The caller's own character is excluded even if it has blood.
    /// </summary>
    static bool TryFindNearestBloodSource(Unity.Entities.Entity character, out Unity.Entities.Entity nearest, out float nearestDistance)
    {
        nearest = Unity.Entities.Entity.Null;
        nearestDistance = BloodProbeRadius;
        var origin = character.Read<Translation>().Value;
        var query = Core.EntityManager.CreateEntityQuery(Unity.Entities.ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<BloodConsumeSource>()), Unity.Entities.ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<Translation>()));
        var entities = query.ToEntityArray(Unity.Collections.Allocator.Temp);
        try
        {
            foreach (var entity in entities)
            {
                // Without this check, the caller's own character, which is always at distance 0,
                // could be chosen when it carries blood.
                if (entity.Equals(character))
                {
                    continue;
                }

                var distance = math.distance(origin, entity.Read<Translation>().Value);
                if (distance < nearestDistance)
                {
                    nearest = entity;
                    nearestDistance = distance;
                }
            }
        }
        finally
        {
            // The Temp array and the query are both disposed in finally, so they are released on
            // every exit path.
            entities.Dispose();
            query.Dispose();
        }

        return !nearest.Equals(Unity.Entities.Entity.Null);
    }
}
