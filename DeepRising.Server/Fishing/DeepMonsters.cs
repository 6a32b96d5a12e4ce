/*
 * Runs deep-monster encounters, in which a group of creatures is spawned near the angler and must
 * be killed before a deadline. TryStart, reached from a fishing session by a random roll, and
 * Summon, reached from a command, both pick a group and pass it to Start. Start spawns the
 * creatures and records an Encounter in the shared static list. A player has at most one
 * encounter, because both entry points check IsFighting first. Tick, run every frame by the
 * scheduler, drops dead creatures and rewards the player once none remain, or removes the
 * survivors when the deadline passes. Messages reach only connected users.
 */
using System;
using System.Collections.Generic;
using DeepRising.Probe;
using DeepRising.Shared;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using VampireCommandFramework;

namespace DeepRising.Server.Fishing;

internal static class DeepMonsters
{
    /// <summary>
    /// One live fight: its owner, the group, the bait's loot multiplier, an absolute deadline, and
    /// the creatures still alive.
    /// </summary>
    private sealed class Encounter
    {
        public ulong PlatformId;
        public Entity UserEntity;
        public Entity Character;
        public DeepMonsterGroup Group;
        public float LootMultiplier;
        /// <summary>
        /// Start time plus group.Seconds, in the same clock as the now value passed to Tick.
        /// </summary>
        public double Deadline;
        /// <summary>
        /// Tick prunes dead entities from this list, and an empty list means the group is beaten.
        /// </summary>
        public readonly List<Entity> Monsters = new();
    }

    private static readonly IRandomSource Random = new SystemRandomSource();
    /// <summary>
    /// Shared by every player and scanned linearly, so IsFighting costs one pass per call.
    /// </summary>
    private static readonly List<Encounter> Encounters = new();

    public static bool TryStart(FishingSession session, double now)
    {
        // No monster appears while the session is at a legendary site or while the player already
        // has an encounter.
        if (session.Site != null || IsFighting(session.PlatformId)) return false;
        var chance = DeepMonsterRules.ChanceFor(
            DeepMonsterBalance.Current, session.Table, session.Bait, session.Level);
        // The chance is a probability: 0.05 succeeds when NextDouble is below 0.05, about one time
        // in twenty, and a value of zero or less never succeeds.
        if (chance <= 0f || Random.NextDouble() >= chance) return false;
        var group = DeepMonsterRules.Pick(session.Table.DeepMonsters, Random);
        if (group == null) return false;

        // Creatures gather around the character's current position, or around the spot if the
        // character has no Translation. The water point is the spot when it is known, otherwise
        // the angler's own position.
        var angler = session.Character.TryRead<Translation>(out var at) ? at.Value : session.SpotPosition;
        var water = session.HasSpotPosition ? session.SpotPosition : angler;
        // A session with no bait gives a loot multiplier of 1.
        if (!Start(session.PlatformId, session.UserEntity, session.Character, group,
                session.Bait?.MonsterLootMultiplier ?? 1f, angler, water, now)) return false;
        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo(
                $"[deep monsters] {session.Table.Biome}: {group.Id} came up for {session.PlatformId}, chance was {chance:P0}");
        return true;
    }

    /// <summary>Command path: put a named group up from the deep for the caller; the region's own
    /// group when the name is empty. Failure text, or null once it is up.</summary>
    public static string Summon(Entity character, Entity userEntity, string groupId, double now)
    {
        // Summoning is refused if the caller already has an encounter, so the one-per-player rule
        // holds on this path too.
        var platformId = userEntity.Read<User>().PlatformId;
        if (IsFighting(platformId)) return "A group is already up for you.";

        DeepMonsterGroup group = null;
        if (!string.IsNullOrEmpty(groupId))
        {
            // Searches every biome, comparing ids without regard to case; if several groups share
            // an id, the last match wins. Null tables and lists count as empty.
            foreach (var table in LootTables.Current?.Biomes ?? new List<BiomeTable>())
                foreach (var candidate in table.DeepMonsters ?? new List<DeepMonsterGroup>())
                    if (string.Equals(candidate.Id, groupId, StringComparison.OrdinalIgnoreCase)) group = candidate;
            if (group == null) return "No group of deep monsters is called " + groupId + ".";
        }
        else
        {
            // With no name, the group comes from the table for the caller's location. The out
            // region is used only in the failure text.
            group = DeepMonsterRules.Pick(
                LootTables.TableFor(character, userEntity, out var region)?.DeepMonsters, Random);
            if (group == null) return "Region " + region + " has no deep monsters; name a group.";
        }

        var angler = character.Read<Translation>().Value;
        // The caller's aim position serves as the water point, falling back to the character's own
        // position when there is no EntityInput.
        var water = character.TryRead<EntityInput>(out var input) ? input.AimPosition : angler;
        // Summoned groups always use a loot multiplier of 1.
        return Start(platformId, userEntity, character, group, 1f, angler, water, now)
            ? null
            : "None of the group's creatures could be put into the world.";
    }

    /// <summary>
    /// Records the encounter only if at least one creature spawned. Otherwise it logs a warning,
    /// sends no message and returns false.
    /// </summary>
    private static bool Start(
        ulong platformId, Entity userEntity, Entity character, DeepMonsterGroup group, float lootMultiplier,
        float3 angler, float3 water, double now)
    {
        var encounter = new Encounter
        {
            PlatformId = platformId,
            UserEntity = userEntity,
            Character = character,
            Group = group,
            LootMultiplier = lootMultiplier,
            Deadline = now + group.Seconds,
        };
        // Counts every attempted copy, failed spawns included, so each copy gets its own placement
        // slot; entries of 2 and 3 creatures use slots 0 to 4.
        var index = 0;
        foreach (var entry in group.Monsters)
        {
            // An entry whose prefab is not found is skipped whole, and index does not advance for
            // it.
            if (!Core.TryFindPrefab(entry.Prefab, out var prefab)) continue;
            for (var copy = 0; copy < entry.Count; copy++)
            {
                if (FishingSpots.TrySpawn(
                        prefab, LegendarySites.GroundNear(angler, water, index), out var entity))
                    encounter.Monsters.Add(entity);
                index++;
            }
        }
        if (encounter.Monsters.Count == 0)
        {
            Plugin.Logger.LogWarning(
                $"[deep monsters] {group.Id}: none of its creatures could be put into the world; the catch is landed instead.");
            return false;
        }
        Encounters.Add(encounter);
        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo(
                $"[deep monsters] {group.Id}: {encounter.Monsters.Count} creatures put into the world for {platformId}");
        // The appearance text goes out both as chat and as a banner.
        Tell(encounter, language => DeepMonsterMessages.Appeared(group, language), banner: true);
        return true;
    }

    public static bool IsFighting(ulong platformId)
    {
        foreach (var encounter in Encounters)
            if (encounter.PlatformId == platformId) return true;
        return false;
    }

    public static void Tick(double now)
    {
        // Walks backwards so that RemoveAt does not shift entries not yet visited.
        for (var index = Encounters.Count - 1; index >= 0; index--)
        {
            var encounter = Encounters[index];
            encounter.Monsters.RemoveAll(monster => !LegendarySites.IsAlive(monster));
            // Checked before the deadline, so killing the last creature on the tick the time runs
            // out still counts as a win.
            if (encounter.Monsters.Count == 0)
            {
                Encounters.RemoveAt(index);
                Reward(encounter);
            }
            else if (now >= encounter.Deadline)
            {
                Encounters.RemoveAt(index);
                // Survivors are removed from the world, and the player gets no loot and no XP.
                LegendarySites.Remove(encounter.Monsters);
                if (Settings.LogFishingEvents)
                    Plugin.Logger.LogInfo(
                        $"[deep monsters] {encounter.Group.Id}: not beaten in time by {encounter.PlatformId}");
                Tell(encounter, language => DeepMonsterMessages.WentBack(encounter.Group, language));
            }
        }
    }

    /// <summary>
    /// Rolls loot, tries to place it in the character's inventory, and always adds XP and the
    /// beaten count, even when the character no longer exists.
    /// </summary>
    private static void Reward(Encounter encounter)
    {
        var grants = DeepMonsterRules.RollLoot(encounter.Group, encounter.LootMultiplier, Random);
        // allFit starts true only when nothing was rolled or the character exists. If grants
        // remain for a missing character, it is false and the inventory-full note follows.
        var allFit = grants.Count == 0 || Core.EntityManager.Exists(encounter.Character);
        if (Core.EntityManager.Exists(encounter.Character))
            foreach (var grant in grants)
            {
                // If any grant fails, whether its prefab is missing or it does not fit, allFit
                // becomes false, but the remaining grants are still tried.
                allFit &= Core.TryFindPrefab(grant.Loot.Item, out var item)
                          && Core.GameManager.TryAddInventoryItem(
                              encounter.Character, item, grant.Amount).Success;
            }

        // The level is computed before and after the XP is added, to detect a level-up; a negative
        // configured XP value is clamped to 0.
        var progress = PlayerProgressStore.Get(encounter.PlatformId);
        var levelBefore = Progression.LevelForXp(progress.Xp, Settings.Leveling);
        var xp = Math.Max(0, DeepMonsterBalance.Current.Xp);
        progress.Xp += xp;
        progress.DeepMonstersBeaten++;
        PlayerProgressStore.Save(encounter.PlatformId);
        var levelAfter = Progression.LevelForXp(progress.Xp, Settings.Leveling);

        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo(
                $"[deep monsters] {encounter.Group.Id}: beaten by {encounter.PlatformId}, {grants.Count} kinds of loot, all given: {allFit}");
        Tell(encounter, language => DeepMonsterMessages.Beaten(encounter.Group, grants, xp, language),
            banner: true);
        // Follows the beaten message, so the player first sees what was rolled and then that
        // something did not arrive.
        if (!allFit) Tell(encounter, Messages.InventoryFull);
        if (levelAfter > levelBefore)
            Tell(encounter, language => Messages.LevelUp(levelAfter, language));
    }

    /// <summary>
    /// Does nothing when the user entity is gone, lacks a User, or is disconnected. The text is
    /// built in the player's language, and a banner repeats the same message through
    /// Protocol.BuildBanner.
    /// </summary>
    private static void Tell(Encounter encounter, Func<string, string> text, bool banner = false)
    {
        if (!Core.EntityManager.Exists(encounter.UserEntity)
            || !encounter.UserEntity.TryRead<User>(out var user) || !user.IsConnected) return;
        var message = text(PlayerLanguages.Of(user.PlatformId));
        Core.SendMessage(user, message);
        if (banner) Core.SendMessage(user, Protocol.BuildBanner(message));
    }
}
