using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DeepRising.CustomItems;
using DeepRising.Server.Fishing;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server;

/// <summary>
/// Legendary fish hand out unique seals, and owning all of them grants the set bonus when the
/// catalog has one.
///
/// Whether a user <i>has</i> a seal lives in <see cref="PlayerProgress"/>. Whether the character
/// is <i>wearing</i> it is a buff, matched to the file after each grant and then once every ten seconds.
/// </summary>
internal static class Seals
{
    private const double CheckSeconds = 10;

    /// <summary>
    /// Starts at zero, so the first tick checks at once.
    /// </summary>
    private static double _nextCheck;

    /// <summary>
    /// Every landing passes through here, and only a legendary fish that yields a new seal does anything.
    /// </summary>
    public static void OnLanded(FishingSession session)
    {
        if (!Settings.LegendarySealsEnabled || session.Result.Entry.Rarity != FishRarity.Legendary)
        {
            return;
        }

        SealDefinition seal = SealOf(LootTables.ItemGuid(session.Result.Entry));

        if (seal == null || !Grant(session.PlatformId, seal))
        {
            return;
        }

        // Apply the new buff right away instead of waiting up to ten seconds for the next tick.
        CheckNow();

        // The seal is already saved at this point, so a failed read only skips the announcements.
        if (!session.UserEntity.TryRead(out User user))
        {
            return;
        }

        string language = PlayerLanguages.Of(session.PlatformId);
        string announcement = Messages.SealGained(seal, language);

        Core.SendMessage(user, announcement);
        Core.SendMessage(user, Protocol.BuildBanner(announcement));

        // Owned seals return early above, so this fires on the grant that completes the set.
        if (HasSet(session.PlatformId))
        {
            Core.SendMessage(user, Messages.SealSetGained(language));
        }

        Plugin.Logger.LogInfo($"[seals] {user.CharacterName} gained the seal {seal.Name}");
    }

    /// <summary>Whether the catalog has a set bonus and the user owns every seal.</summary>
    public static bool HasSet(ulong platformId)
    {
        if (!SealCatalog.HasSetBonus)
        {
            return false;
        }

        // OwnedBy yields each catalog seal at most once, so duplicate or differently cased names
        // in the file can't inflate the count.
        return OwnedBy(platformId).Count == SealCatalog.All.Length;
    }

    /// <returns><c>false</c> for a seal already owned: they never drop twice.</returns>
    public static bool Grant(ulong platformId, SealDefinition seal)
    {
        PlayerProgress progress = PlayerProgressStore.Get(platformId);
        // Older files may have no list yet.
        progress.Seals ??= new List<string>();

        if (Owns(progress, seal))
        {
            return false;
        }

        progress.Seals.Add(seal.Name);
        PlayerProgressStore.Save(platformId);
        return true;
    }

    /// <returns><c>false</c> when the user did not own the seal.</returns>
    public static bool Revoke(ulong platformId, SealDefinition seal)
    {
        PlayerProgress progress = PlayerProgressStore.Get(platformId);

        // Removes every case-insensitive match, so duplicates all go; nothing is saved when
        // nothing matched.
        if (progress.Seals == null || progress.Seals.RemoveAll(name => IsNameOf(seal, name)) == 0)
        {
            return false;
        }

        PlayerProgressStore.Save(platformId);
        return true;
    }

    public static List<SealDefinition> OwnedBy(ulong platformId)
    {
        List<SealDefinition> owned = new();
        PlayerProgress progress = PlayerProgressStore.Get(platformId);

        foreach (SealDefinition seal in SealCatalog.All)
        {
            if (Owns(progress, seal))
            {
                owned.Add(seal);
            }
        }

        return owned;
    }

    /// <summary>Brings the next check forward to the given time at the latest.</summary>
    public static void CheckSoon(double at)
    {
        // Only ever moves the check earlier; a later time leaves the schedule unchanged.
        _nextCheck = Math.Min(_nextCheck, at);
    }

    public static void Tick(double now)
    {
        if (now < _nextCheck)
        {
            return;
        }

        // Scheduled before checking, so a throw in CheckNow waits for the next interval instead of
        // retrying every tick.
        _nextCheck = now + CheckSeconds;
        CheckNow();
    }

    /// <summary>
    /// Makes each connected character's seal buffs match their file: missing ones are applied,
    /// unwanted ones removed, and with the feature disabled all of them go.
    /// </summary>
    public static void CheckNow()
    {
        EntityQuery query = Core.EntityManager.CreateEntityQuery(ComponentType.ReadOnly(Il2CppType.Of<User>()));
        NativeArray<Entity> users = query.ToEntityArray(Allocator.Temp);

        try
        {
            foreach (Entity userEntity in users)
            {
                User user = userEntity.Read<User>();

                if (!user.IsConnected)
                {
                    continue;
                }

                Entity character = user.LocalCharacter.GetEntityOnServer();

                // Skips users whose character hasn't spawned or can't carry buffs.
                if (character.Equals(Entity.Null) || !Core.EntityManager.Exists(character) ||
                    !character.Has<BuffBuffer>())
                {
                    continue;
                }

                Match(userEntity, character, PlayerProgressStore.Get(user.PlatformId));
            }
        }
        finally
        {
            users.Dispose();
            query.Dispose();
        }
    }

    private static void Match(Entity user, Entity character, PlayerProgress progress)
    {
        // One snapshot serves every seal and the set buff, so buffs applied in this pass aren't
        // seen until the next check.
        BuffBuffer[] buffs = character.ReadAll<BuffBuffer>();
        int owned = 0;

        foreach (SealDefinition seal in SealCatalog.All)
        {
            // Disabled counts the seals as gone, so the set bonus goes with them, too.
            bool wanted = Settings.LegendarySealsEnabled && Owns(progress, seal);

            if (wanted)
            {
                owned++;
            }

            Match(user, character, buffs, seal.BuffGuid, wanted);
        }

        // An unresolved or disabled seal keeps the set buff off, because owned then falls short.
        Match(user, character, buffs, SealCatalog.SetBuffGuid,
            SealCatalog.HasSetBonus && owned == SealCatalog.All.Length);
    }

    private static void Match(Entity user, Entity character, BuffBuffer[] buffs,
        PrefabGUID buffGuid, bool wanted)
    {
        Entity existing = Entity.Null;

        // With several buffs of the same prefab, only the last one found is removed per pass.
        foreach (BuffBuffer buff in buffs)
        {
            if (buff.PrefabGuid.GuidHash == buffGuid.GuidHash)
            {
                existing = buff.Entity;
            }
        }

        if (wanted && existing.Equals(Entity.Null))
        {
            FromCharacter from = new()
            {
                User = user,
                Character = character,
            };

            ApplyBuffDebugEvent ev = new()
            {
                BuffPrefabGUID = buffGuid,
                Who = character.Read<NetworkId>(),
            };

            Core.Server.GetExistingSystemManaged<DebugEventsSystem>().ApplyBuff(from, ev);
            return;
        }

        if (!wanted && !existing.Equals(Entity.Null))
        {
            // A buffer entry can point at an entity that no longer exists.
            if (Core.EntityManager.Exists(existing))
            {
                DestroyUtility.Destroy(Core.EntityManager, existing, DestroyDebugReason.TryRemoveBuff, null, 0);
            }
        }
    }

    private static SealDefinition SealOf(PrefabGUID fishItem)
    {
        foreach (SealDefinition seal in SealCatalog.All)
        {
            // Seals whose fish item name doesn't resolve never match; the first matching seal in
            // catalog order wins.
            if (Core.TryFindPrefab(seal.FishItemName, out PrefabGUID guid) && guid.GuidHash == fishItem.GuidHash)
            {
                return seal;
            }
        }

        return null;
    }

    /// <summary>
    /// Names compare ignoring case, so entries differing only in case count as the same seal.
    /// </summary>
    private static bool Owns(PlayerProgress progress, SealDefinition seal)
    {
        if (progress.Seals == null)
        {
            return false;
        }

        foreach (string name in progress.Seals)
        {
            if (IsNameOf(seal, name))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsNameOf(SealDefinition seal, string name)
    {
        return string.Equals(seal.Name, name, StringComparison.OrdinalIgnoreCase);
    }
}
