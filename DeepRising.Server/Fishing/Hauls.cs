using System;
using System.Collections.Generic;
using DeepRising.Shared;
using ProjectM;
using Unity.Mathematics;
using ProjectM.Network;
using ProjectM.Shared;
using Unity.Entities;
using Unity.Transforms;
using VampireCommandFramework;
using ProjectM.Gameplay.Systems;
using ProjectM.Terrain;
using ProjectM.Scripting;
using Stunlock.Core;
using Stunlock.Network;
using Stunlock.Localization;
using UnityEngine;

namespace DeepRising.Server.Fishing
{
//
// A haul: the server draws the game from a seed and sends it to the
// angler, then replays the angler's answer to decide whether the fish is
// landed. The fish is lost when the angler grows too weak, moves too far
// off, runs out of time or lets go.
//
internal sealed class HaulSession
{
	public FishingSession Angler;
	public FishHaul Haul;        // the cord, the seed and when the fish lets go
	public HaulGameRules Rules;  // the game, from the seed all over again
	public double StartedAt;
	public double Deadline;      // when the fish has won the line
	public LegendarySite Site;   // a site's legend, or none
	/// <summary>
	/// Pulls gather across partial answers and are replayed only once the last one arrives.
	/// </summary>
	public readonly List<int> Pulls = new List<int>();
}

internal static class Hauls
{
	/// <summary>
	/// There is at most one haul per angler. A new start replaces the old entry without losing it
	/// first.
	/// </summary>
	private static readonly Dictionary<ulong, HaulSession> ByAngler = new Dictionary<ulong, HaulSession>();
	private static readonly List<HaulSession> Running = new List<HaulSession>();
	private static readonly IRandomSource Random = new SystemRandomSource();
	private static double _nextTick;
	private const double TickSeconds = 0.25;
	/// <summary>
	/// Added to the game's time limit to cover the answer's travel. A 20 s game gives a deadline 23
	/// s after the start.
	/// </summary>
	private const double AnswerGraceSeconds = 3.0;
	private const double EarlyAnswerSeconds = 2.0;

	private const float NoChange = 1f;

	// A legend on the hook at its site opens the haul at once.
	public static bool TryStartForLegend(FishingSession session, double now)
	{
		var site = session.Site;
		// The hooked entry must be the site's own legend, and the site must be current and not
		// busy.
		if (!LegendarySites.CanHookLegend(site) || site.Legend.Haul == null || session.Result.Entry != site.Legend)
			return false;

		Start(session, site.Legend.Haul, site, now);
		return true;
	}

	public static bool TryStart(FishingSession session, double now)
	{
		var result = session.Result;
		if (result.Outcome != CatchOutcome.Fish || result.Entry == null)
			return false;

		// A Legendary fish does not start a haul here.
		if (result.Entry.Rarity == FishRarity.Legendary)
			return false;

		// Without a haul in the tables for this fish, no haul starts, and false is returned.
		var haul = LootTables.Current?.HaulOf(result.Entry);
		if (haul == null)
			return false;

		Start(session, haul, null, now);
		return true;
	}

	// The seed goes out with the start, so the angler's client runs the
	// very game the server replays.
	private static void Start(FishingSession session, FishHaul haul, LegendarySite site, double now)
	{
		var fish = session.Result.Entry;

		// Whether the angler stands in the sun changes the game.
		var inSun = session.Character.TryRead(out TakeDamageInSun sun) && sun.IsInSun;
		// Only a sun factor below 1 makes the chat line speak of a shorter haul.
		var shorterInSun = inSun && haul.SunFactor < 1f;

		// An equipped accessory with the reel effect changes the game's
		// gear factor.
		var gearFactor = session.Accessory != null && session.Accessory.Effect == AccessoryEffect.FasterBites
			? AccessoryRules.ReelHaulFactor : NoChange;

		// The seed covers the whole unsigned 32-bit range.
		var seed = (uint)(Random.NextDouble() * 4294967295.0);
		var rules = HaulRules.GameFor(haul, inSun, seed, gearFactor);

		// The hint and the labels go out in the angler's language.
		var language = PlayerLanguages.Of(session.PlatformId);
		var start = Protocol.BuildHaulStart(rules, fish.Item,
			LegendMessages.HaulHint(haul.MinHealthPercent, language),
			LegendMessages.HaulPullLabel(language),
			LegendMessages.HaulLetGoLabel(language));

		// The rules are read back from the message just built, so the
		// server plays exactly the game the angler receives.
		Protocol.TryParseHaulStart(start, out var sentRules, out _, out _, out _, out _);

		// The deadline uses the time limit read back from the sent message, not the one just
		// built.
		var hauling = new HaulSession
		{
			Angler = session,
			Haul = haul,
			Rules = sentRules,
			Site = site,
			StartedAt = now,
			Deadline = now + sentRules.TimeLimit + AnswerGraceSeconds
		};
		// A site's Haul points back at this session.
		ByAngler[session.PlatformId] = hauling;
		if (site != null) site.Haul = hauling;

		if (Settings.LogFishingEvents)
			Plugin.Logger.LogInfo($"[haul] started for {Messages.NameOf(fish)}{(site != null ? " at the legendary spot of " + site.Table.Biome : string.Empty)}: {sentRules.Seconds:F1} s on the fish, angler in the sun: {inSun}, gear factor {gearFactor:F2}");

		// The chat line first, then the start message for the client.
		Notify(session, language => LegendMessages.HaulStarted(fish, shorterInSun, language), banner: false);
		Notify(session, _ => start);
	}

	public static void Tick(double now)
	{
		if (ByAngler.Count == 0 || now < _nextTick)
			return;
		// Runs at most once every TickSeconds, and only while a haul is open.
		_nextTick = now + TickSeconds;

		// Run may remove sessions, so it walks a snapshot.
		Running.Clear();
		// Lose removes entries from ByAngler, so the walk is over a copy.
		Running.AddRange(ByAngler.Values);
		foreach (var haul in Running)
			Run(haul, now);
		Running.Clear();
	}

	private static void Run(HaulSession haul, double now)
	{
		var angler = haul.Angler;
		if (!Core.EntityManager.Exists(angler.Character) || !angler.Character.Has<Translation>() || !angler.Character.TryRead(out Health _))
		{
			Lose(haul, HaulLoss.AnglerGone);
			return;
		}

		// The angler's health and distance from the spot decide whether the
		// line holds.
		var health = angler.Character.Read<Health>();
		// A dead character, or a maximum health of zero or less, gives a ratio of 0 instead of a
		// division by zero.
		var ratio = health.IsDead || health.MaxHealth._Value <= 0f ? 0f : health.Value / health.MaxHealth._Value;

		// The distance stays 0 where neither a site nor a spot position is known, so such a haul
		// is never lost for distance.
		var distance = 0f;
		if (haul.Site != null)
		{
			var position = angler.Character.Read<Translation>();
			distance = math.distance(position.Value.xz, haul.Site.Position.xz);
		}
		else if (angler.HasSpotPosition)
		{
			var position = angler.Character.Read<Translation>();
			distance = math.distance(position.Value.xz, angler.SpotPosition.xz);
		}

		var state = HaulRules.StateOf(haul.Haul, ratio, distance);
		if (state == HaulState.TooWeak) { Lose(haul, HaulLoss.TooWeak); return; }
		// Weakness is checked before distance, and both before the deadline. Only the first loss
		// found is applied.
		if (state == HaulState.TooFar) { Lose(haul, HaulLoss.TooFar); return; }

		if (now >= haul.Deadline)
			Lose(haul, HaulLoss.OutOfTime);
	}

	// An angler's answer has to parse, fit in the time that was given, and
	// is then replayed against the server's game.
	public static void OnAnswer(ulong platformId, string input, bool last, double now)
	{
		if (!ByAngler.TryGetValue(platformId, out var haul))
			return;

		// The answer may hold at most one pull per tick left of the game.
		var stepLimit = (int)(haul.Rules.TimeLimit * HaulGame.StepsPerSecond);
		// The budget shrinks by the pulls already taken. With a 20 s limit at 10 steps a second
		// there are 200 steps, and a first answer of 120 leaves 80 for the rest.
		if (!HaulInput.TryParse(input, stepLimit - haul.Pulls.Count, out var pulled))
		{
			Plugin.Logger.LogWarning($"[haul] an answer that cannot be read, of {input?.Length ?? 0} characters after {haul.Pulls.Count} steps");
			// An unreadable answer ends the haul as if the angler had let go.
			Lose(haul, HaulLoss.LetGo);
			return;
		}
		haul.Pulls.AddRange(pulled);
		// A partial answer is only stored; nothing is decided yet.
		if (!last)
			return;

		// The pulls are replayed from the haul's rules. An answer that came
		// back sooner than the game can be played is not landed.
		var outcome = HaulGame.Replay(haul.Rules, haul.Pulls, out var used);
		// The play time counts only the steps the replay used. Pulls after the end of the game add
		// nothing.
		var played = used * (double)HaulGame.StepSeconds;
		var waited = now - haul.StartedAt;

		if (Settings.LogFishingEvents)
			Plugin.Logger.LogInfo($"[haul] answer of {haul.Pulls.Count} steps, {outcome} after {played:F1} s of play, {waited:F1} s after the start");

		// An answer may come back at most EarlyAnswerSeconds sooner than its play time. With 30 s
		// of play, an answer 27 s after the start fails, and one at 28 s is landed.
		if (outcome == HaulOutcome.Boated && waited < played - EarlyAnswerSeconds)
		{
			Plugin.Logger.LogWarning("[haul] the haul came back sooner than it can be played; not landed");
			outcome = HaulOutcome.LineBreak;
		}

		if (outcome != HaulOutcome.Boated)
		{
			// Any outcome with no loss of its own is counted as too far.
			Lose(haul, outcome == HaulOutcome.LetGo ? HaulLoss.LetGo
				: outcome == HaulOutcome.TimedOut ? HaulLoss.OutOfTime
				: outcome == HaulOutcome.LineBreak ? HaulLoss.LineBreak
				: HaulLoss.TooFar);
			return;
		}

		// Removed before landing, so a later tick or answer finds no haul.
		ByAngler.Remove(platformId);
		if (haul.Site != null)
			LegendarySites.OnLegendHauledIn(haul.Site, haul.Angler);
		else
			FishingSessions.Land(haul.Angler);
	}

	private static void Lose(HaulSession haul, HaulLoss loss)
	{
		var angler = haul.Angler;
		var fish = angler.Result.Entry;
		var minHealthPercent = haul.Haul.MinHealthPercent;
		// Removed first, so a haul already lost on this tick is not lost again by a later tick or
		// answer.
		ByAngler.Remove(angler.PlatformId);

		if (Settings.LogFishingEvents)
			Plugin.Logger.LogInfo($"[haul] {Messages.NameOf(fish)} lost, {loss}");

		// The client is told the haul is off, then the reason goes out in
		// the angler's language - as a banner too at a legendary site.
		Notify(angler, _ => Protocol.HaulCalledOff);
		Notify(angler, language => LegendMessages.HaulLost(fish, loss, minHealthPercent, language), haul.Site != null);
		FishingSessions.OnHaulLost(angler);

		if (haul.Site != null)
			LegendarySites.OnLegendHaulLost(haul.Site);
	}

	// Sends a message, in the angler's language, to a connected angler,
	// and optionally the same line as a banner.
	private static void Notify(FishingSession angler, Func<string, string> text, bool banner = false)
	{
		// A gone or disconnected user gets nothing, and nothing is kept for later.
		if (!Core.EntityManager.Exists(angler.UserEntity) || !angler.UserEntity.TryRead(out User user) || !user.IsConnected)
			return;
		var line = text(PlayerLanguages.Of(user.PlatformId));
		Core.SendMessage(user, line);
		if (banner) Core.SendMessage(user, Protocol.BuildBanner(line));
	}
}
}
