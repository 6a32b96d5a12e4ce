/*
 * Records a landed fish in the player's saved progress. It updates the species entry, announces a
 * species seen for the first time, and announces a region whose codex has just been completed. It
 * adds a trophy for catches that qualify, saves the progress, and for a Legendary fish tries to
 * claim the server-wide first-catch record and broadcast it. Whether the region was complete is
 * read before the catch is recorded, so the completion message fires only on the catch that
 * finishes the region. BonusPointsIn reads the same stored codex to grant the region's bonus.
 */
using System;
using System.Collections.Generic;
using DeepRising.Server.Fishing;
using DeepRising.Shared;
using ProjectM.Network;
using ProjectM.Terrain;

namespace DeepRising.Server;

/// <summary>
/// What the codex remembers: every species and the best take of it, along with its region's trophy
/// hall.
/// </summary>
internal static class Codex
{
    public static void OnLanded(FishingSession session)
    {
        var result = session.Result;
        // Only fish outcomes count; any other outcome leaves progress untouched.
        if (result.Outcome != CatchOutcome.Fish)
        {
            return;
        }
        // Without a readable User component there is nobody to message, so nothing is recorded
        // either.
        if (!session.UserEntity.TryRead(out User user))
        {
            return;
        }

        var progress = PlayerProgressStore.Get(session.PlatformId);
        // Stored progress may lack these collections; codex keys ignore case, so ids that differ
        // only in case share one entry.
        progress.Codex ??= new Dictionary<string, CodexEntry>(StringComparer.OrdinalIgnoreCase);
        progress.Trophies ??= [];

        var language = PlayerLanguages.Of(session.PlatformId);
        var now = DateTime.UtcNow;
        // Taken before Record so the step from incomplete to complete can be detected below.
        var wasComplete = CodexRules.IsComplete(session.Table, progress.Codex);
        // A true result from Record triggers the new-species message; KnownIn also outputs the
        // table's species total for that message.
        if (CodexRules.Record(progress.Codex, result.Entry.Id, result.Quality, now))
        {
            Core.SendMessage(user, Messages.CodexNewSpecies(result.Entry, session.Table,
                CodexRules.KnownIn(session.Table, progress.Codex, out var totalSpecies), totalSpecies, language));
        }

        if (!wasComplete && CodexRules.IsComplete(session.Table, progress.Codex))
        {
            var complete = Messages.CodexRegionComplete(session.Table, Settings.CodexBiomeBonusPoints, language);
            Core.SendMessage(user, complete);
            Core.SendMessage(user, Protocol.BuildBanner(complete));
        }

        if (CodexRules.IsTrophy(result))
        {
            var trophy = new Trophy
            {
                Fish = result.Entry.Id,
                Quality = result.Quality,
                Date = now.ToString("yyyy-MM-dd"),
                Biome = session.Table?.Biome,
            };
            if (CodexRules.TryAddTrophy(progress.Trophies, trophy))
            {
                Core.SendMessage(user, Messages.TrophyGained(result.Entry, result.Quality, language));
            }
        }

        // Saves the codex and trophy changes made above before the first-catch check runs.
        PlayerProgressStore.Save(session.PlatformId);
        // The broadcast happens only when TryRecordFirst reports this as the first landing; the
        // message is built per recipient through the callback, using the character name captured
        // here.
        if (result.Entry.Rarity == FishRarity.Legendary &&
            ServerRecords.TryRecordFirst(result.Entry.Id, user.CharacterName.ToString(), session.PlatformId, now))
        {
            // Written once per legend, the day someone lands it first.
            var name = user.CharacterName.ToString();
            LegendarySites.Broadcast(each => Messages.FirstOnServer(name, result.Entry, each));
        }
    }

    /// <summary>The per-region bonus a player's completed codex earns them; 0 while it is not done.</summary>
    public static int BonusPointsIn(BiomeTable table, ulong platformId) =>
        CodexRules.IsComplete(table, PlayerProgressStore.Get(platformId).Codex) ? Settings.CodexBiomeBonusPoints : 0;
}
