using System;
using System.Collections.Generic;
using DeepRising.Shared;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DeepRising.Server.Fishing;

// One fishing session per character. We watch the game's own fishing buffs
// to time the bite and the hook, and roll our own loot.
internal static class FishingSessions
{
    /// <summary>
    /// Once hooked, the game has this long to pull the fish in; after that the session is dropped
    /// and the fish counts as slipped off.
    /// </summary>
    private const float GameResponseTimeoutSeconds = 3f;
    /// <summary>
    /// Counted from BiteDueTime: how long a forced bite may go unapplied before the session is
    /// dropped.
    /// </summary>
    private const float BiteApplyTimeoutSeconds = 6f;
    /// <summary>
    /// Counted from BiteTime. A missed session stays this long so a late pull still finds it and is
    /// answered without a second escape.
    /// </summary>
    private const float MissedSessionSeconds = 12f;

    /// <summary>
    /// Keyed by the character entity's index and version, see Key.
    /// </summary>
    private static readonly Dictionary<long, FishingSession> ByCharacter = new();
    private static readonly Dictionary<ulong, int> Streaks = new();
    private static readonly Dictionary<ulong, CatchSummary> LastCatches = new();
    private static readonly HashSet<ulong> DebugUsers = new();
    /// <summary>
    /// Keys are gathered during Tick and removed after the loop, because a Dictionary cannot change
    /// while it is being enumerated. The list is reused between ticks.
    /// </summary>
    private static readonly List<long> Finished = new();
    private static readonly IRandomSource Random = new SystemRandomSource();
    private static readonly Dictionary<ulong, WaterType> LastWater = new();

    // Whether any session is in progress, so we only bother ticking when needed.
    public static bool HasSessions => ByCharacter.Count > 0;

    // How many fish in a row the player has brought up since they last lost one.
    public static int StreakOf(ulong platformId) =>
        Streaks.TryGetValue(platformId, out int streak) ? streak : 0;

    // What the player last cast, or null for someone who has not cast yet this visit.
    public static CatchSummary? LastCatchOf(ulong platformId) =>
        LastCatches.TryGetValue(platformId, out CatchSummary? summary) ? summary : null;

    public static void SetDebug(ulong platformId, bool enabled)
    {
        if (enabled) DebugUsers.Add(platformId);
        else DebugUsers.Remove(platformId);
    }

    // The game's fishing target buff appeared: a cast has begun. Start a session and time the bite ourselves.
    public static void OnTargetBuffSpawned(Entity buff, double now)
    {
        // Only buffs owned by a player character start a session.
        if (!buff.TryRead(out EntityOwner owner) || !owner.Owner.TryRead(out PlayerCharacter character)) return;

        long key = Key(owner.Owner);
        // A second target buff for a session we already started is not a new cast.
        if (ByCharacter.TryGetValue(key, out FishingSession existing) && existing.TargetBuff.Equals(buff)) return;

        // With no session the buff's trigger chance is left untouched, so the game's own fishing
        // runs as usual.
        FishingSession? session = CreateSession(owner.Owner, character.UserEntity, now, out string? region);
        if (session == null) return;

        session.TargetBuff = buff;
        session.Spot = buff.Read<Buff>().Target;
        // The spot needs both a position and a prefab. Without them the legendary site, water,
        // school and spot respawn are all skipped.
        if (session.Spot.TryRead(out Translation spot) && session.Spot.TryRead(out PrefabGUID spotPrefab))
        {
            session.SpotPosition = spot.Value;
            session.SpotPrefab = spotPrefab;
            session.HasSpotPosition = true;
        }

        // A legendary site replaces the region's table; other spots are learned, and their water and schools read.
        if (session.HasSpotPosition)
        {
            session.Site = LegendarySites.At(session.SpotPosition);
            if (session.Site != null) session.Table = session.Site.Table;
            if (session.Site != null) Notify(session, LegendMessages.SpotCast(PlayerLanguages.Of(session.PlatformId)));
            else if (!FishingSpots.IsArtificial(session.Spot)) KnownSpots.Learn(session.Table.Biome, session.SpotPosition);
            session.Water = FishingWaters.TypeAt(session.SpotPosition, now);
            TellWater(session);

            if (session.Site == null && Schools.IsAt(session.SpotPosition))
            {
                session.InSchool = true;
                Notify(session, SchoolMessages.Cast(PlayerLanguages.Of(session.PlatformId)));
            }
        }

        // Bait goes on before the bite delay is rolled, because the roll reads session.Bait.
        PutBaitOnTheHook(session);
        session.BiteDueTime = now + CatchRoller.RollBiteDelay(session.Balance, Random, session.Bait, Core.IsNight());
        // The game must never bite on its own. Tick raises the chance to always once BiteDueTime
        // passes.
        SetTriggerChance(buff, VanillaFishing.NeverTriggerChance);
        // This replaces any earlier session of the same character.
        ByCharacter[key] = session;

        Debug(session, $"cast in region {region}, table {session.Table.Biome}, angler level " +
                       $"{session.Level}: bite due in {session.BiteDueTime - now:F2}s");
    }

    // No game fishing needed: roll a catch now, as if it had bitten this many seconds ago.
    public static bool SimulateCatch(Entity character, Entity userEntity, float secondsAfterBite, double now)
    {
        // This session is never stored in ByCharacter and has no spot, so it is never ticked and
        // no spot respawn follows.
        FishingSession? session = CreateSession(character, userEntity, now, out _);
        if (session == null) return false;

        // Setting Bitten with BiteTime in the past makes Hook measure secondsAfterBite as the
        // reaction time. With now 100 and 0.4 seconds, BiteTime is 99.6 and the hook lands 0.4s
        // after the bite.
        session.State = SessionState.Bitten;
        session.BiteTime = now - secondsAfterBite;
        Hook(session, now);
        Complete(session, now);
        return true;
    }

    // A new session for the character. Null if their region has no loot.
    private static FishingSession? CreateSession(Entity character, Entity userEntity,
        double now, out string? region)
    {
        BiomeTable? table = LootTables.TableFor(character, userEntity, out region);
        if (table == null) return null;

        ulong platformId = userEntity.Read<global::ProjectM.Network.User>().PlatformId;
        int level = PlayerProgressStore.LevelOf(platformId);
        Accessory? accessory = Accessories.ActiveOf(platformId, character);
        // Level bonuses apply first, then the accessory on top of the levelled balance.
        FishingBalance balance = AccessoryRules.Apply(Progression.ApplyLevel(Settings.Balance, level), accessory);

        return new FishingSession
        {
            Accessory = accessory,
            Character = character,
            UserEntity = userEntity,
            PlatformId = platformId,
            Table = table,
            Level = level,
            Balance = balance,
            State = SessionState.WaitingForBite,
            CastTime = now
        };
    }

    // The game moved the cast into its "ready" phase: this is the bite the player can
    // actually react to (the one that in vanilla would spawn the splash + "!").
    public static void OnReadyBuffSpawned(Entity buff, double now)
    {
        FishingSession? session = FindSession(buff);
        if (session == null) return;
        // A ready buff can arrive before our forced trigger, so WaitingForBite is accepted too.
        // Later states ignore repeats.
        if (session.State != SessionState.WaitingForBite && session.State != SessionState.BiteTriggered) return;

        session.State = SessionState.Bitten;
        session.BiteTime = now;

        // The chance goes back to never, so the buff cannot trigger a second bite while the player
        // reacts.
        if (Core.EntityManager.Exists(session.TargetBuff)) SetTriggerChance(session.TargetBuff, VanillaFishing.NeverTriggerChance);

        Debug(session, $"bite after {now - session.CastTime:F2}s ({now - session.BiteDueTime:F2}s after it was due), " +
                       $"hook within {session.Balance.MaxReactionSeconds:F2}s");
    }

    // Catch quality from hook timing, rod, bait, angler level, codex and streak.
    private static int QualityAt(FishingSession session, float accuracy, int rodTier) =>
        QualityCalculator.Compute(new QualityInputs
        {
            HookAccuracy = accuracy,
            RodPoints = RodCatalog.QualityPointsOf(rodTier),
            BaitPoints = session.Bait?.QualityPoints ?? 0,
            AnglerLevelPoints = Progression.QualityPointsOf(session.Level),
            CodexPoints = Codex.BonusPointsIn(session.Table, session.PlatformId),
            StreakCatches = StreakOf(session.PlatformId)
        }, session.Balance);

    private static CatchResult Roll(FishingSession session, int quality, int rodTier, IRandomSource random)
    {
        FishingBalance balance = session.Balance;

        var context = new CatchContext
        {
            IsNight = Core.IsNight(),
            IsBloodMoon = Core.IsBloodMoon(),
            RodTier = rodTier,
            HasFullStreak = QualityCalculator.StreakPoints(StreakOf(session.PlatformId), balance)
                            >= balance.StreakMaxPoints,
            Bait = session.Bait,
            RarityShift = session.InSchool ? SchoolBalance.Current.RarityShift : 0f,
            Water = session.Water,
            // Only a legendary site where the legend can be hooked lets the roll reach it.
            IsLegendarySpot = LegendarySites.CanHookLegend(session.Site)
        };

        CatchResult result = CatchRoller.Roll(session.Table, quality, balance, random, context);

        // A sure site always gives its legend when it can be hooked, counted as a legendary attempt.
        if (session.Site is { Sure: true } sure && LegendarySites.CanHookLegend(session.Site))
            result = new CatchResult
            {
                Outcome = CatchOutcome.Fish,
                Quality = quality,
                Grade = result.Grade,
                Entry = sure.Legend,
                Count = 1,
                LegendaryAttempt = sure.Legend
            };

        return result;
    }

    // The player started the draw cast: that is the hook.
    public static void OnDrawCastStarted(Entity character, double now)
    {
        if (!ByCharacter.TryGetValue(Key(character), out FishingSession session)) return;
        // Only the first draw cast counts. A later one would reset the hook time and reroll the
        // catch.
        if (session.State == SessionState.Hooked) return;
        Hook(session, now);
    }

    // The fish has been pulled in. This is the last reliable trace of the catch.
    public static void OnTravelToTargetSpawned(Entity buff, double now)
    {
        FishingSession? session = FindSession(buff);
        if (session == null) return;

        // The game drops its own loot when the fish arrives. We drop our own loot instead.
        if (buff.TryReadFirst(out DropFromTablesOnGameplayEvent job))
        {
            job.DropTrigger = global::ProjectM.Shared.DropTriggerType.Yield; // Don't drop the game's loot.
            buff.WriteFirst(job);
        }

        // No draw cast was seen: take the arrival as the hook.
        if (session.State != SessionState.Hooked)
        {
            Plugin.Logger.LogWarning("Fish pulled in without an observed draw cast; using arrival time as hook time.");
            Hook(session, now);
        }

        // Complete runs before the spot bookkeeping and the session removal below.
        Complete(session, now);

        // Strongholds keep their own catch tally, and endless spots never run down.
        if (LegendarySites.IsActive(session.Site))
        {
            CatchResult result = session.Result;
            // A catch counts as landed only when it is a fish, its entry is the site's legend
            // itself, and the site is not busy.
            bool legendLanded = result.Outcome == CatchOutcome.Fish
                && ReferenceEquals(result.Entry, session.Site!.Legend)
                && !session.Site.Busy;
            LegendarySites.OnCatch(session.Site, session.UserEntity.Read<global::ProjectM.Network.User>().CharacterName.ToString(), legendLanded, now);
        }
        else if (session.HasSpotPosition)
            FishingSpots.OnCatch(session.Spot, session.SpotPrefab, session.SpotPosition, now,
                session.InSchool && Schools.IsAt(session.SpotPosition));
        // The session is removed here, so the Hooked timeout in Tick never fires for a fish that
        // arrived.
        ByCharacter.Remove(Key(session.Character));
    }

    // Called once per frame: handles bites that time out and sessions the game ended on its own.
    public static void Tick(double now)
    {
        foreach (KeyValuePair<long, FishingSession> pair in ByCharacter)
        {
            FishingSession session = pair.Value;
            switch (session.State)
            {
                case SessionState.WaitingForBite:
                    // The game cancelled the cast before the fish ever bit.
                    if (!Core.EntityManager.Exists(session.TargetBuff))
                    {
                        Debug(session, "cancelled before the bite");
                        Finished.Add(pair.Key);
                    }
                    else if (now >= session.BiteDueTime)
                    {
                        // The bite is handed to the game, and the session then waits for its ready
                        // buff in OnReadyBuffSpawned.
                        SetTriggerChance(session.TargetBuff, VanillaFishing.AlwaysTriggerChance);
                        session.State = SessionState.BiteTriggered;
                    }
                    break;

                case SessionState.BiteTriggered:
                    // Some spots never apply our trigger: give up quietly rather than leaking the session.
                    if (now > session.BiteDueTime + BiteApplyTimeoutSeconds)
                    {
                        Debug(session, "bite was triggered but the game never applied it");
                        Finished.Add(pair.Key);
                    }
                    break;

                case SessionState.Bitten:
                    if (now > session.BiteTime + session.Balance.MaxReactionSeconds)
                    {
                        Debug(session, "no hook before the fish escaped");
                        Escape(session, EscapeReason.TooLate);
                        // The session is kept as Missed rather than ended, so a late pull is still
                        // matched to it.
                        session.State = SessionState.Missed;
                    }
                    break;

                case SessionState.Missed:
                    if (now > session.BiteTime + MissedSessionSeconds) Finished.Add(pair.Key);
                    break;

                case SessionState.Hooked:
                    // Drawing must have happened quickly. If the game then sits there, give up.
                    if (now > session.HookTime + GameResponseTimeoutSeconds)
                    {
                        // A fish on the line that never arrived has slipped off.
                        if (session.Result.Outcome != CatchOutcome.Escaped)
                        {
                            Debug(session, "hooked, but the game never pulled the fish in");
                            Escape(session, EscapeReason.LineSlipped);
                        }
                        Finished.Add(pair.Key);
                    }
                    break;
            }
        }

        foreach (long key in Finished) ByCharacter.Remove(key);
        Finished.Clear();
    }

    private static void Hook(FishingSession session, double now)
    {
        session.HookTime = now;
        // Reaction time is measured from BiteTime, which only a bite sets.
        float seconds = (float)(now - session.BiteTime);

        // Inside the reaction window the catch is rolled; anything else loses the fish.
        FishingBalance balance = session.Balance;
        // TryGetHookAccuracy fails outside the reaction window, which sends a late hook to the
        // escape below.
        if (session.State == SessionState.Bitten
            && QualityCalculator.TryGetHookAccuracy(seconds, balance, out float accuracy))
        {
            int tier = Rods.BestTierOf(session.Character);
            int quality = QualityAt(session, accuracy, tier);
            session.Result = Roll(session, quality, tier, Random);
            AnnounceLegend(session);
            Debug(session, $"hook {seconds:F2}s after bite, accuracy {accuracy:P0}, quality {quality}, " +
                           $"{(Core.IsNight() ? "night" : "day")}, rod tier {tier}");
        }
        else if (session.State == SessionState.Missed)
        {
            // The fish was already gone and its escape already counted.
            Debug(session, $"pull {seconds:F2}s after bite, long after the fish escaped");
            session.Result = CatchResult.Escaped();
        }
        else
        {
            // Reaching here while neither Bitten nor Missed means no bite has happened yet.
            bool tooEarly = session.State != SessionState.Bitten;
            Debug(session, tooEarly ? "pulled before the bite" : $"hook {seconds:F2}s after bite was too late");
            session.Result = CatchResult.Escaped();
            Escape(session, tooEarly ? EscapeReason.TooEarly : EscapeReason.TooLate);
        }

        // This is recorded on every hook, escape or not, so LastCatchOf reflects the latest pull.
        LastCatches[session.PlatformId] = new CatchSummary
        {
            Result = session.Result,
            SecondsAfterBite = seconds
        };
        // The state is set last because the branches above read it as it was before the hook.
        session.State = SessionState.Hooked;
    }

    // The water the player last cast into, or null before their first cast.
    public static WaterType? LastWaterOf(ulong platformId) =>
        LastWater.TryGetValue(platformId, out WaterType water) ? water : null;

    // Tell the player what water they cast into, but only when it differs from their last
    // cast. A first cast into calm water says nothing.
    private static void TellWater(FishingSession session)
    {
        bool known = LastWater.TryGetValue(session.PlatformId, out WaterType before);
        // The water is stored before the check, so a silent first cast still counts as known.
        LastWater[session.PlatformId] = session.Water;
        if (known ? before == session.Water : session.Water == WaterType.Shallow) return;

        Notify(session, Messages.WaterCast(session.Water,
            PlayerLanguages.Of(session.PlatformId)));
    }

    private static void AnnounceLegend(FishingSession session)
    {
        LootEntry? attempt = session.Result.LegendaryAttempt;
        if (attempt == null) return;

        // Landed only when the result's entry is that same LootEntry instance.
        bool landed = ReferenceEquals(session.Result.Entry, attempt);
        Debug(session, $"legendary attempt on {attempt.Id}: bit {landed}");
        string language = PlayerLanguages.Of(session.PlatformId);
        Notify(session, landed
            ? LegendMessages.Bite(attempt, language)
            : LegendMessages.Missed(language));
    }

    /// <summary>
    /// A lost haul ends the streak like an escape, but no message is sent from here.
    /// </summary>
    public static void OnHaulLost(FishingSession session)
    {
        Streaks.Remove(session.PlatformId);
        LastCatches[session.PlatformId] = new CatchSummary { Result = CatchResult.Escaped() };
    }

    private static void Complete(FishingSession session, double now)
    {
        if (session.Result.Outcome == CatchOutcome.Escaped) return;

        // The first special catch that takes over ends the landing here. Land runs only when none
        // does, and the order decides which one wins.
        if (LegendarySites.TryStartFight(session, now)) return;
        if (Hauls.TryStartForLegend(session, now)) return;
        if (DeepMonsters.TryStart(session, now)) return;
        if (Hauls.TryStart(session, now)) return;

        Land(session);
    }

    // The chosen bait goes on the hook if the player still carries some; otherwise they
    // are told they ran out.
    private static void PutBaitOnTheHook(FishingSession session)
    {
        BaitDefinition? bait = Baits.Find(PlayerProgressStore.Get(session.PlatformId).Bait);
        if (bait == null) return;

        if (Baits.TrySpend(session.Character, bait))
        {
            session.Bait = bait;
            Debug(session, $"bait {bait.Id} spent, {Baits.CountOf(session.Character, bait)} left");
        }
        else
        {
            Notify(session, Messages.OutOfBait(bait, LanguageOf(session)));
        }
    }

    // The fish is landed: it goes into the inventory, the streak grows and experience is earned.
    public static void Land(FishingSession session)
    {
        CatchResult result = session.Result;
        // The streak grows even when the inventory is full.
        Streaks[session.PlatformId] = StreakOf(session.PlatformId) + 1;

        AddItemResponse added = Core.GameManager.TryAddInventoryItem(session.Character,
            LootTables.ItemGuid(result.Entry), result.Count);
        int xp = Progression.XpForCatch(result, Settings.Leveling);

        Notify(session, Messages.Catch(result, LanguageOf(session), xp));
        Debug(session, $"landed {result.Count}x {result.Entry.Id} ({result.Outcome}, {result.Grade}), streak {StreakOf(session.PlatformId)}, " +
                       $"xp +{xp}, added to inventory: {added.Success}");

        // With a full inventory the item is not added, yet experience is still awarded below.
        if (!added.Success) Notify(session, Messages.InventoryFull(LanguageOf(session)));
        if (xp > 0) AwardXp(session, xp);

        Codex.OnLanded(session);
        Seals.OnLanded(session);
    }

    private static void AwardXp(FishingSession session, int xp)
    {
        PlayerProgress progress = PlayerProgressStore.Get(session.PlatformId);
        // Levels are compared before and after, so one message follows a level up. It shows the
        // final level even if several were gained.
        int levelBefore = Progression.LevelForXp(progress.Xp, Settings.Leveling);
        progress.Xp += xp;
        if (session.UserEntity.TryRead(out global::ProjectM.Network.User user))
            progress.Name = user.CharacterName.ToString();
        PlayerProgressStore.Save(session.PlatformId);

        int levelAfter = Progression.LevelForXp(progress.Xp, Settings.Leveling);
        if (levelAfter > levelBefore) Notify(session, Messages.LevelUp(levelAfter, LanguageOf(session)));
    }

    // The fish got away: the streak ends and the player is told why.
    private static void Escape(FishingSession session, EscapeReason reason)
    {
        Streaks.Remove(session.PlatformId);
        LastCatches[session.PlatformId] = new CatchSummary { Result = CatchResult.Escaped() };
        Notify(session, Messages.Escaped(reason, LanguageOf(session)));

        // Only a late hook counts as a missed bite at a legendary site.
        if (reason == EscapeReason.TooLate) LegendarySites.OnMissedBite(session.Site);

        // A school keeps its spot after a missed bite.
        if (session.InSchool && session.HasSpotPosition && Schools.IsAt(session.SpotPosition))
            FishingSpots.ReturnAfterMissedBite(session.Spot, session.SpotPrefab, session.SpotPosition, UnityEngine.Time.timeAsDouble);
    }

    // The session a fishing buff belongs to: by its owner, or else by the spot it targets.
    private static FishingSession? FindSession(Entity buff)
    {
        // The owner is checked first. The spot scan below is linear and returns the first session
        // found on that spot.
        if (buff.TryRead(out EntityOwner owner) && ByCharacter.TryGetValue(Key(owner.Owner), out FishingSession session))
            return session;

        if (!buff.TryRead(out Buff buffData)) return null;
        foreach (FishingSession candidate in ByCharacter.Values)
        {
            if (candidate.Spot.Equals(buffData.Target)) return candidate;
        }
        return null;
    }

    private static void SetTriggerChance(Entity buff, float chance)
    {
        if (!buff.TryRead(out Script_CreateGameplayEventOnTickRandomChance_DataServer trigger)) return;
        trigger.EventTriggerChance = chance;
        // With no increase per try, the chance stays exactly at the value set.
        trigger.EventTriggerChanceIncreasePerTry = 0f;
        buff.Write(trigger);
    }

    private static string LanguageOf(FishingSession session) => PlayerLanguages.Of(session.PlatformId);

    private static void Notify(FishingSession session, string message)
    {
        if (session.UserEntity.TryRead(out global::ProjectM.Network.User user))
            Core.SendMessage(user, message);
    }

    // Written to the server's own log when fishing events are logged (filter with [fishing).
    // Shown in-game only to players who turned fishing debug on, so other players never see it.
    private static void Debug(FishingSession session, string message)
    {
        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[fishing {session.PlatformId}] {message}");

        if (DebugUsers.Contains(session.PlatformId))
            Notify(session, "[fish debug] " + message);
    }

    /// <summary>
    /// Index goes in the high 32 bits and version in the low. The uint cast stops a negative
    /// version from sign-extending over the index. Index 5 with version 2 gives 0x0000000500000002.
    /// </summary>
    private static long Key(Entity entity) => ((long)entity.Index << 32) | (uint)entity.Version;
}
