/*
 * Registers the "fish" chat command group, which serves three audiences. Admins get commands that
 * reload the config, loot and bait files, hand out fish or a pole, simulate catch rolls, mark
 * spots and toggle timing output. Players get commands that pick bait and rod gear and report
 * their codex, trophies, rankings and status. The client module gets commands whose replies are
 * built by Protocol in a form it reads. Most handlers take the sender's platform id, language and
 * character from the command context, then read shared state such as PlayerProgressStore,
 * LootTables.Current, Baits.Current and Settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeepRising.Probe;
using DeepRising.Server.Fishing;
using DeepRising.Server.Prison;
using DeepRising.Shared;
using ProjectM;
using ProjectM.Network;
using ProjectM.Terrain;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using VampireCommandFramework;

namespace DeepRising.Server.Commands;

/// <summary>
/// The CommandGroup attribute puts every command below under the fish group name, so each one is
/// reached as that name followed by the command name.
/// </summary>
[CommandGroup("fish")]
public static class FishCommands
{
    /// <summary>
    /// Used when the roll command is given no count; MaxRollCount caps how many rolls one command
    /// runs, since all of them run inside the single command call.
    /// </summary>
    private const int DefaultRollCount = 10_000;
    private const int MaxRollCount = 100_000;

    /// <summary>
    /// MaxGiveCount caps the give command. RollEntriesPerLine is how many fish shares Roll packs
    /// into one chat reply.
    /// </summary>
    private const int MaxGiveCount = 100;
    private const int RollEntriesPerLine = 4;

    /// <summary>
    /// Keyword for the codex command that switches it to the summary of every region; it is
    /// compared case-insensitively.
    /// </summary>
    private const string AllRegions = "all";

    /// <summary>
    /// How many anglers the top command ranks.
    /// </summary>
    private const int TopAnglerCount = 5;

    /// <summary>
    /// The on keyword for the debug command; it is also echoed in that command's reply.
    /// </summary>
    private const string On = "on";

    /// <summary>
    /// Besides the debug command, this keyword clears the chosen bait or gear, and it is passed to
    /// the bait and gear list headers.
    /// </summary>
    private const string Off = "off";

    /// <summary>
    /// Radius passed to PrisonerEffects.EffectsNear around the sender's Translation position in
    /// CellData.
    /// </summary>
    private const float CellReach = 6f;

    [Command("reload", description: "Reloads DeepRising.cfg, loot_tables.json and baits.json.", adminOnly: true)]
    public static void Reload(ChatCommandContext ctx)
    {
        // Settings are reloaded first, so the fallback biome printed in the loot table reply comes
        // from the new config.
        Settings.Reload();
        ctx.Reply("DeepRising.cfg reloaded.");

        // Load returns a list of messages; an empty list is treated as accepted, and the reply
        // then names every biome in LootTables.Current.
        var tableErrors = LootTables.Load();
        if (tableErrors.Count == 0)
        {
            ctx.Reply($"Biome tables: {string.Join(", ", LootTables.Current.Biomes.Select(biome => biome.Biome))}; fallback: '{Settings.FallbackBiome}'.");
        }
        else
        {
            ReplyRejected(ctx, "loot_tables.json", tableErrors);
        }

        // Baits are loaded whether or not the loot tables were accepted, so one bad file does not
        // block the other.
        var baitErrors = Baits.Load();
        if (baitErrors.Count == 0)
        {
            ctx.Reply($"Baits: {Baits.Current.Baits.Count}.");
        }
        else
        {
            ReplyRejected(ctx, "baits.json", baitErrors);
        }

        // ServantFish.Apply runs last, after both files were tried, whatever their outcome.
        ServantFish.Apply();
    }

    /// <summary>
    /// Sends one header line and then one chat reply per error, so ten errors produce eleven lines.
    /// </summary>
    private static void ReplyRejected(ChatCommandContext ctx, string fileName, List<string> errors)
    {
        ctx.Reply($"{fileName} was rejected (the previous version stays active):");
        foreach (var error in errors)
        {
            ctx.Reply($"- {error}");
        }
    }

    [Command("give", usage: "<player> <fish id> [count]", description: "Gives a fish from the loot table.", adminOnly: true)]
    public static void Give(ChatCommandContext ctx, string player, string fish, int count = 1)
    {
        // Current is null-conditional, so an unloaded table gives the same unknown-fish error as a
        // bad id.
        var entry = LootTables.Current?.FindFish(fish);
        if (entry == null)
        {
            // The known list is every fish id in every biome, in table order; an id present in
            // several biomes appears once for each.
            throw ctx.Error($"Unknown fish '{fish}'. Known: " + string.Join(", ", KnownFishIds()));
        }

        // The fish id is checked before the count, and the count before the player, so the first
        // failing check decides the error shown.
        if (count < 1 || count > MaxGiveCount)
        {
            throw ctx.Error($"Count must be 1-{MaxGiveCount}.");
        }

        // Looks the target up by character name among approved users; an offline name or a missing
        // character entity both end here.
        if (!TryFindCharacter(player, out var character))
        {
            throw ctx.Error($"Player '{player}' is not online.");
        }

        // Same path as the catch reward, so this tests the real inventory grant.
        var result = Core.GameManager.TryAddInventoryItem(character, LootTables.ItemGuid(entry), count);
        // On a failed result nothing is granted and the command ends with an error reply.
        if (!result.Success)
        {
            throw ctx.Error($"Could not add the items - is {player}'s inventory full?");
        }

        ctx.Reply($"Gave {count}x {Messages.NameOf(entry)} to {player}.");
    }

    [Command("pole", description: "Gives you a fishing pole, for testing on a fresh world.", adminOnly: true)]
    public static void Pole(ChatCommandContext ctx)
    {
        // Grants to the sender's own character, unlike give, which takes a target player.
        var result = Core.GameManager.TryAddInventoryItem(ctx.Event.SenderCharacterEntity, VanillaFishing.FishingPole, 1);
        if (!result.Success)
        {
            throw ctx.Error("Could not add the fishing pole - is your inventory full?");
        }

        ctx.Reply("Fishing pole added to your inventory.");
    }

    [Command("roll", usage: "<quality> [count] [biome]", description: "Simulates catches at a quality and prints the distribution, for your region or a named biome.", adminOnly: true)]
    public static void Roll(ChatCommandContext ctx, int quality, int count = DefaultRollCount, string? biome = null)
    {
        // With no biome argument the table follows the sender's current region, possibly through
        // the fallback biome; with one, FindBiome must match the name.
        BiomeTable table;
        if (biome == null)
        {
            // The region is only used to name the place in the error reply.
            table = LootTables.TableFor(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, out var region)
                ?? throw ctx.Error($"No catch table for your region ({region}) and no fallback biome.");
        }
        else
        {
            table = LootTables.Current?.FindBiome(biome) ?? throw ctx.Error($"No catch table named '{biome}'. Known: " + string.Join(", ", LootTables.Current?.Biomes.Select(known => known.Biome) ?? Enumerable.Empty<string>()));
        }

        // Quality and count are validated after the table lookup, so a bad biome name is reported
        // before a bad number.
        if (quality < 1 || quality > 100)
        {
            throw ctx.Error("Quality must be 1-100.");
        }

        if (count < 1 || count > MaxRollCount)
        {
            throw ctx.Error($"Count must be 1-{MaxRollCount}.");
        }

        // The situation is captured once, so every roll shares the night or day state and rod tier
        // at the moment the command ran.
        var situation = new CatchContext
        {
            IsNight = Core.IsNight(),
            RodTier = Rods.BestTierOf(ctx.Event.SenderCharacterEntity)
        };

        // A new random source is made per command, so two runs with equal arguments can print
        // different shares.
        var random = new SystemRandomSource();
        var catches = new Dictionary<string, int>();
        var junks = 0;
        var fish = 0;
        // Each junk roll is counted and skipped. Every other outcome adds its fish count and one
        // catch under the fish's display name.
        for (var roll = 0; roll < count; roll++)
        {
            var result = CatchRoller.Roll(table, quality, Settings.Balance, random, situation);
            if (result.Outcome == CatchOutcome.Junk)
            {
                junks++;
                continue;
            }

            // fish sums result.Count, which can exceed one per catch, while the per-name
            // dictionary counts catches, not fish.
            fish += result.Count;
            var name = Messages.NameOf(result.Entry!);
            // Keyed by display name, so two entries with the same name are merged into one share.
            catches[name] = catches.TryGetValue(name, out var current) ? current + 1 : 1;
        }

        // Example: 10000 rolls with 2500 junk give caught = 7500; if those catches held 9000 fish,
        // the summary shows 1.20 fish per catch.
        var caught = count - junks;
        var grade = QualityCalculator.GradeOf(quality, Settings.Balance);
        // The zero check on caught keeps an all-junk run from dividing by zero.
        ctx.Reply(
            $"{count} rolls at quality {quality} ({grade}) in {table.Biome}, {(situation.IsNight ? "night" : "day")}, rod tier {situation.RodTier}: " +
            $"fish {Share(caught, count)}, junk {Share(junks, count)}, {(caught == 0 ? 0f : (float)fish / caught):F2} fish per catch.");

        // Each name's share is against caught, not count, sorted from most to least frequent; ten
        // names come out as lines of 4, 4 and 2 entries.
        foreach (var line in catches.OrderByDescending(pair => pair.Value)
                     .Select(pair => pair.Key + " " + Share(pair.Value, caught))
                     .Chunk(RollEntriesPerLine))
        {
            ctx.Reply(string.Join(", ", line));
        }
    }

    [Command("debug", usage: "<on|off>", description: "Shows fishing loop timings in your chat.", adminOnly: true)]
    public static void Debug(ChatCommandContext ctx, string mode)
    {
        // Any mode other than on or off, in any letter case, is rejected before the stored setting
        // changes.
        var on = string.Equals(mode, On, StringComparison.OrdinalIgnoreCase);
        if (!on && !string.Equals(mode, Off, StringComparison.OrdinalIgnoreCase))
        {
            throw ctx.Error("Use 'on' or 'off'.");
        }

        // The flag is stored per player platform id.
        FishingSessions.SetDebug(ctx.Event.User.PlatformId, on);
        ctx.Reply("Fishing debug " + (on ? On : Off) + ".");
    }

    [Command("bait", usage: "[bait id|off]", description: "Picks the bait you fish with; one is spent on every cast. Without an argument lists the baits.")]
    public static void Bait(ChatCommandContext ctx, string id = "")
    {
        var steamId = ctx.Event.User.PlatformId;
        var progress = PlayerProgressStore.Get(steamId);
        var character = ctx.Event.SenderCharacterEntity;
        var language = PlayerLanguages.Of(steamId);

        // With no argument, lists the currently chosen bait in the header, then one line per
        // defined bait with how many the character carries.
        if (string.IsNullOrEmpty(id))
        {
            ctx.Reply(CommandMessages.BaitListHeader(Baits.Find(progress.Bait), Off, language));
            // With no bait file loaded only the header is sent.
            foreach (var entry in Baits.Current?.Baits ?? new List<BaitDefinition>())
            {
                ctx.Reply(CommandMessages.BaitListLine(entry, Baits.CountOf(character, entry), language));
            }

            return;
        }

        // The off keyword clears the stored choice and saves it at once.
        if (string.Equals(id, Off, StringComparison.OrdinalIgnoreCase))
        {
            progress.Bait = null;
            PlayerProgressStore.Save(steamId);
            ctx.Reply(Messages.BaitOff(language));
            return;
        }

        // An unknown id ends the command with a localized error, and the stored choice stays as it
        // was.
        var bait = Baits.Find(id) ?? throw ctx.Error(CommandMessages.UnknownBait(id, language));
        // Baits flagged as needing the monster level are refused below
        // DeepMonsterBalance.Current.AnglerLevel, before anything is stored.
        if (bait.NeedsMonsterLevel && PlayerProgressStore.LevelOf(steamId) < DeepMonsterBalance.Current.AnglerLevel)
        {
            throw ctx.Error(DeepMonsterMessages.BaitNeedsLevel(bait, DeepMonsterBalance.Current.AnglerLevel, language));
        }

        // Only the bait id is stored; owning none of it does not block the choice, and the reply
        // shows the carried count.
        progress.Bait = bait.Id;
        PlayerProgressStore.Save(steamId);
        ctx.Reply(Messages.BaitChosen(bait, Baits.CountOf(character, bait), language));
    }

    [Command("markspot", description: "Marks where you aim as a place a legendary spot of this region can appear. For regions where nobody can fish, such as Gloomrot.", adminOnly: true)]
    public static void MarkSpot(ChatCommandContext ctx)
    {
        // The table follows the sender's current region; a region with no table and no fallback
        // ends with an error.
        var table = LootTables.TableFor(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, out var region)
            ?? throw ctx.Error($"Region {region} has no catch table.");

        // Uses the aim position from EntityInput, not the character's own position, so the mark
        // goes where the admin points.
        var at = ctx.Event.SenderCharacterEntity.Read<EntityInput>().AimPosition;
        // The false reply covers two cases at once, an already known place or a region holding its
        // maximum, and does not say which.
        var learned = KnownSpots.Learn(table.Biome, at);
        // The region name is always given in English here.
        ctx.Reply(learned
            ? $"Marked {at.x:F0}, {at.z:F0} for {Messages.RegionName(table, "en")}; the region now has {KnownSpots.CountIn(table.Biome)} place(s)."
            : $"That place is already known, or {Messages.RegionName(table, "en")} has all the places it keeps ({KnownSpots.CountIn(table.Biome)}).");
    }

    [Command("rod", description: "Takes your fishing pole out of the inventory, or puts it back for the weapon you held. The client module has a key for it.")]
    public static void Rod(ChatCommandContext ctx)
    {
        // A null reply from Toggle sends nothing to chat.
        var reply = RodSwitch.Toggle(ctx.Event.SenderUserEntity, ctx.Event.SenderCharacterEntity, PlayerLanguages.Of(ctx.Event.User.PlatformId));
        if (reply != null)
        {
            ctx.Reply(reply);
        }
    }

    [Command("haul", usage: "<more|done> <steps>", description: "For the client module's haul of a fish: sends how the line was pulled, part by part, from which the server plays the haul over.")]
    public static void Haul(ChatCommandContext ctx, string part = "done", string steps = "-")
    {
        // Any part other than exactly "more", with case-sensitive matching, marks this answer as
        // the last one. The server time is passed along with the answer.
        Hauls.OnAnswer(ctx.Event.User.PlatformId, steps, last: !string.Equals(part, "more", StringComparison.Ordinal),
            UnityEngine.Time.timeAsDouble);
    }

    [Command("baits", usage: "[all|hook] [en|pl]", description: "For the client module's bait slot and window: sends your baits in a form it reads.")]
    public static void BaitList(ChatCommandContext ctx, string scope = "all", string language = "en")
    {
        // The try/finally makes Stop record the timing even if sending throws.
        var started = FrameTimings.Start();
        try
        {
            SendBaitList(ctx, scope, language);
        }
        finally
        {
            FrameTimings.Stop("cmd baits", started);
        }
    }

    /// <summary>
    /// Sends the bait on the hook and the gear on the rod first, then for any scope but hook the
    /// full bait and gear lists and the end marker.
    /// </summary>
    private static void SendBaitList(ChatCommandContext ctx, string scope, string language)
    {
        var user = ctx.Event.User;
        var character = ctx.Event.SenderCharacterEntity;
        // Storing the language here makes later replies built with PlayerLanguages.Of use the
        // language the client sent.
        PlayerLanguages.Set(user.PlatformId, language);
        BuffRefresh.OnClientSpoke(user.PlatformId, ctx.Event.SenderUserEntity, character, UnityEngine.Time.timeAsDouble);
        WaterOutlines.TellOnce(user, UnityEngine.Time.timeAsDouble);
        var active = Baits.Find(PlayerProgressStore.Get(user.PlatformId).Bait);
        // With no active bait, null is passed to BuildBaitOnHook, so the client still gets a hook
        // message.
        Core.SendMessage(user, Protocol.BuildBaitOnHook(active == null ? null : ListEntry(character, active, language)));
        var activeAccessory = Accessories.ActiveOf(user.PlatformId, character);
        Core.SendMessage(user, Protocol.BuildGearOnRod(activeAccessory == null ? null : GearEntry(character, activeAccessory, language)));
        // Nearby water outlines are only sent when the character has a Translation to measure
        // from.
        if (character.Has<Translation>())
        {
            WaterOutlines.TellNear(user, character.Read<Translation>().Value, UnityEngine.Time.timeAsDouble);
        }

        // Only hook, in any letter case, stops early; any other scope word gets the full list.
        if (string.Equals(scope, "hook", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var entry in Baits.Current?.Baits ?? new List<BaitDefinition>())
        {
            Core.SendMessage(user, Protocol.BuildBaitLine(ListEntry(character, entry, language)));
        }

        foreach (var accessory in AccessoryCatalog.All)
        {
            Core.SendMessage(user, Protocol.BuildGearLine(GearEntry(character, accessory, language)));
        }

        // BaitListEnd follows every bait line and every gear line.
        Core.SendMessage(user, Protocol.BaitListEnd);
    }

    /// <summary>
    /// Accessories reuse the bait list entry shape, with Owned counting the accessory in the
    /// character's inventory.
    /// </summary>
    private static BaitListEntry GearEntry(Entity character, Accessory accessory, string language)
        => new()
        {
            Id = accessory.Id,
            Owned = Accessories.CountOf(character, accessory),
            Item = accessory.Item,
            Label = accessory.NameIn(language),
            Description = accessory.DescriptionIn(language)
        };

    /// <summary>
    /// Baits needing the monster level get the level requirement text added to their description.
    /// </summary>
    private static BaitListEntry ListEntry(Entity character, BaitDefinition bait, string language)
        => new()
        {
            Id = bait.Id,
            Owned = Baits.CountOf(character, bait),
            Item = bait.Item,
            Label = bait.LabelIn(language),
            Description = bait.DescriptionIn(language)
                + (bait.NeedsMonsterLevel ? DeepMonsterMessages.FromLevel(DeepMonsterBalance.Current.AnglerLevel, language) : string.Empty)
        };

    /// <summary>
    /// Finds the bait whose Item equals the entry's Bait field, ignoring case; the first match
    /// wins, and the result is null when none match or no baits are loaded.
    /// </summary>
    private static BaitDefinition? BaitOf(LootEntry entry)
    {
        var baits = Baits.Current?.Baits ?? new List<BaitDefinition>();
        return baits.FirstOrDefault(bait => string.Equals(bait.Item, entry.Bait, StringComparison.OrdinalIgnoreCase));
    }

    [Command("celldata", usage: "[en|pl]", description: "For the client module's line in the cell window: sends what fish are at work on the prisoner of the cell you stand at.")]
    public static void CellData(ChatCommandContext ctx, string language = "en")
    {
        // CellData stores the language, collects effects near the sender, and sends exactly one
        // cell message, even with no effects.
        var user = ctx.Event.User;
        PlayerLanguages.Set(user.PlatformId, language);
        var effects = new List<string>();
        string? item = null;
        // Without a Translation on the character no position is known, so the message goes out
        // with no effects and a null item.
        if (ctx.Event.SenderCharacterEntity.TryRead<Translation>(out var standing))
        {
            // A null result from EffectsNear is treated as no effects.
            foreach (var effect in PrisonerEffects.EffectsNear(standing.Value, CellReach) ?? new List<CellEffect>())
            {
                // The ??= keeps the first non-null fish item, so with several effects the first
                // fish with an item is the one shown.
                item ??= PrisonerEffects.FishItemOf(effect.Fish);
                effects.Add(Messages.PrisonerEffectLine(
                    PrisonerEffects.FishName(effect.Fish, language),
                    effect.DrawsLeft,
                    effect.DrainHealthFactor,
                    effect.FreezesMisery,
                    language));
            }
        }

        Core.SendMessage(user, Protocol.BuildCellInfo(item, effects));
    }

    [Command("pagedata", usage: "[en|pl]", description: "For the client module's Fishing tab: sends its angler, gear and records pages in a form it reads.")]
    public static void PageData(ChatCommandContext ctx, string language = "en")
    {
        // Same timing wrapper as the baits command, under its own label.
        var started = FrameTimings.Start();
        try
        {
            SendPageData(ctx, language);
        }
        finally
        {
            FrameTimings.Stop("cmd pagedata", started);
        }
    }

    private static void SendPageData(ChatCommandContext ctx, string language)
    {
        var user = ctx.Event.User;
        PlayerLanguages.Set(user.PlatformId, language);
        // One message per page row, then PageEnd.
        foreach (var row in Pages.Build(user.PlatformId, ctx.Event.SenderCharacterEntity,
                     ctx.Event.SenderUserEntity, language))
        {
            Core.SendMessage(user, Protocol.BuildPageRow(row));
        }

        Core.SendMessage(user, Protocol.PageEnd);
    }

    [Command("codexdata", usage: "[en|pl]", description: "For the client module's codex page: sends your codex in a form it reads.")]
    public static void CodexData(ChatCommandContext ctx, string language = "en")
    {
        var user = ctx.Event.User;
        PlayerLanguages.Set(user.PlatformId, language);
        // For each biome, one region message is sent, followed by its fish lines; CodexEnd closes
        // the whole codex.
        var progress = PlayerProgressStore.Get(user.PlatformId);

        var codex = progress.Codex;
        var tables = LootTables.Current?.Biomes ?? new List<BiomeTable>();
        foreach (var table in tables)
        {
            // KnownIn returns how many of the table's fish the codex holds and gives the table's
            // size through total.
            var known = CodexRules.KnownIn(table, codex, out var total);
            Core.SendMessage(user, Protocol.BuildCodexRegion(new CodexRegionEntry
            {
                Biome = table.Biome,
                Name = Messages.RegionName(table, language),
                Known = known,
                Total = total,
                Complete = CodexRules.IsComplete(table, codex),
                BonusPoints = Settings.CodexBiomeBonusPoints
            }));

            var fish = new List<CodexFishEntry>();
            // Fish are sent in ascending Rarity order.
            foreach (var entry in table.Fish.OrderBy(each => each.Rarity))
            {
                // Uncaught fish go out with an empty name and zero stats, while their id, item and
                // rarity are still sent.
                var caught = codex.TryGetValue(entry.Id, out var codexEntry);
                // The trophy is the first one whose fish id matches, ignoring case; no match gives
                // a trophy quality of 0.
                var trophy = (progress.Trophies ?? new List<Trophy>()).FirstOrDefault(each => string.Equals(each.Fish, entry.Id, StringComparison.OrdinalIgnoreCase));
                fish.Add(new CodexFishEntry
                {
                    Id = entry.Id,
                    Item = entry.Item,
                    Name = caught ? Messages.NameOf(entry, language) : string.Empty,
                    Rarity = entry.Rarity,
                    Catches = caught ? codexEntry!.Catches : 0,
                    BestQuality = caught ? codexEntry!.BestQuality : 0,
                    FirstCaught = caught ? codexEntry!.FirstCaught : string.Empty,
                    TrophyQuality = trophy?.Quality ?? 0,
                    Needs = CatchNeeds.Describe(entry, LootTables.Current, language)
                });
            }

            // Protocol may split one biome's fish into several lines, and each line is sent
            // separately.
            foreach (var line in Protocol.BuildCodexFishLines(table.Biome, fish))
            {
                Core.SendMessage(user, line);
            }
        }

        Core.SendMessage(user, Protocol.CodexEnd);
    }

    [Command("gear", usage: "[id|off]", description: "Lists the rod accessories, puts one you carry on your rod, or takes it off.")]
    public static void Gear(ChatCommandContext ctx, string? id = null)
    {
        var steamId = ctx.Event.User.PlatformId;
        var language = PlayerLanguages.Of(steamId);
        var character = ctx.Event.SenderCharacterEntity;

        // With no argument, lists every accessory with its carried count and marks the one that is
        // the same object ActiveOf returned.
        if (id == null)
        {
            var active = Accessories.ActiveOf(steamId, character);
            ctx.Reply(CommandMessages.GearListHeader(active, Off, language));
            foreach (var accessory in AccessoryCatalog.All)
            {
                ctx.Reply(CommandMessages.GearListLine(accessory, Accessories.CountOf(character, accessory), ReferenceEquals(accessory, active), language));
            }

            return;
        }

        if (string.Equals(id, Off, StringComparison.OrdinalIgnoreCase))
        {
            // TakeOff's result is passed straight to the reply text.
            ctx.Reply(CommandMessages.GearTakenOff(Accessories.TakeOff(steamId), language));
            return;
        }

        // An unknown id gets a reply listing every accessory id rather than an error.
        var wanted = AccessoryCatalog.Find(id);
        if (wanted == null)
        {
            ctx.Reply(CommandMessages.GearUnknown(id, string.Join(", ", AccessoryCatalog.All.Select(each => each.Id)), language));
            return;
        }

        // TryPutOn returning false gives the not-carried reply.
        ctx.Reply(Accessories.TryPutOn(steamId, character, wanted)
            ? CommandMessages.GearPutOn(wanted, language)
            : CommandMessages.GearNotCarried(wanted, language));
    }

    [Command("codex", usage: "[region|all]", description: "Shows the species you have caught in your region, in a named one, or how far you are in every region.")]
    public static void CodexOf(ChatCommandContext ctx, string? region = null)
    {
        var steamId = ctx.Event.User.PlatformId;
        var language = PlayerLanguages.Of(steamId);
        var codex = PlayerProgressStore.Get(steamId).Codex;
        var tables = LootTables.Current?.Biomes ?? new List<BiomeTable>();
        var bonus = Settings.CodexBiomeBonusPoints;

        // The all keyword, in any letter case, prints one line per region and returns.
        if (string.Equals(region, AllRegions, StringComparison.OrdinalIgnoreCase))
        {
            ctx.Reply(CommandMessages.CodexAllHeader(codex.Count, language));
            foreach (var regionTable in tables)
            {
                var regionKnown = CodexRules.KnownIn(regionTable, codex, out var total);
                ctx.Reply("- " + CommandMessages.CodexRegionLine(regionTable, regionKnown, total, CodexRules.IsComplete(regionTable, codex), bonus, language));
            }

            return;
        }

        // A named region matches the first biome, in table order, whose name starts with the
        // argument, ignoring case; a short prefix can match an earlier biome than intended.
        var table = region == null
            ? LootTables.TableFor(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, out _)
            : tables.FirstOrDefault(each => each.Biome.StartsWith(region, StringComparison.OrdinalIgnoreCase));

        // The reply tells apart no table for the current region and an unknown name, which lists
        // the valid biomes.
        if (table == null)
        {
            ctx.Reply(region == null
                ? CommandMessages.CodexNoTable(language)
                : CommandMessages.CodexUnknownRegion(region, string.Join(", ", tables.Select(each => each.Biome)), language));
            return;
        }

        // Prints a header, then one line per fish, caught or not.
        var known = CodexRules.KnownIn(table, codex, out var size);
        ctx.Reply(CommandMessages.CodexHeader(table, known, size, CodexRules.IsComplete(table, codex), bonus, language));

        // Commonest first, so the rare ones the codex is really about sit at the bottom.
        foreach (var entry in table.Fish.OrderBy(each => each.Rarity))
        {
            ctx.Reply(codex.TryGetValue(entry.Id, out var record)
                ? CommandMessages.CodexKnown(entry, record, language)
                : CommandMessages.CodexUnknown(entry, language));
        }
    }

    [Command("trophies", description: "Shows your trophies: the best Perfect catch of each Rare and Legendary fish.")]
    public static void Trophies(ChatCommandContext ctx)
    {
        var steamId = ctx.Event.User.PlatformId;
        var language = PlayerLanguages.Of(steamId);
        // A null trophy list counts as empty, and the empty reply quotes the perfect catch
        // threshold.
        var trophies = PlayerProgressStore.Get(steamId).Trophies ?? new List<Trophy>();
        if (trophies.Count == 0)
        {
            ctx.Reply(CommandMessages.NoTrophies(Settings.Balance.PerfectCatchThreshold, language));
            return;
        }

        ctx.Reply(CommandMessages.TrophiesHeader(trophies.Count, language));
        // The best quality is listed first.
        foreach (var trophy in trophies.OrderByDescending(each => each.Quality))
        {
            // A trophy whose biome is no longer in the tables shows its raw biome id as the
            // region.
            var table = LootTables.Current?.FindBiome(trophy.Biome);
            var region = table == null ? trophy.Biome : Messages.RegionName(table, language);
            ctx.Reply(CommandMessages.TrophyLine(FishName(trophy.Fish, language), trophy, region, language));
        }
    }

    /// <summary>
    /// The server's best anglers, and who landed each Legendary fish first.
    /// </summary>
    [Command("top", description: "Shows the server's best anglers and who landed each Legendary fish first.")]
    public static void Top(ChatCommandContext ctx)
    {
        var language = PlayerLanguages.Of(ctx.Event.User.PlatformId);

        // Players with no XP are left out; the rest are ranked by XP, highest first, and cut to
        // TopAnglerCount.
        var anglers = PlayerProgressStore.All()
            .Select(pair => pair.Value)
            .Where(progress => progress.Xp > 0)
            .OrderByDescending(progress => progress.Xp)
            .Take(TopAnglerCount)
            .ToList();

        if (anglers.Count == 0)
        {
            ctx.Reply(CommandMessages.NoAnglersYet(language));
        }
        else
        {
            ctx.Reply(CommandMessages.TopAnglersHeader(language));
            for (var place = 0; place < anglers.Count; place++)
            {
                var angler = anglers[place];
                // The level is derived from total XP with the current leveling settings, not read
                // from storage.
                var level = Progression.LevelForXp(angler.Xp, Settings.Leveling);
                ctx.Reply(CommandMessages.TopAnglerLine(
                    place + 1,
                    string.IsNullOrEmpty(angler.Name) ? "?" : angler.Name,
                    level,
                    angler.Codex?.Count ?? 0,
                    angler.Trophies?.Count ?? 0,
                    language));
            }
        }

        // Gathers Legendary fish from every biome, keeping only the first entry per id, ignoring
        // case, so a fish shared by biomes is listed once.
        var legendaries = new List<LootEntry>();
        foreach (var table in LootTables.Current?.Biomes ?? new List<BiomeTable>())
        {
            foreach (var entry in table.Fish)
            {
                if (entry.Rarity == FishRarity.Legendary && !legendaries.Any(each => string.Equals(each.Id, entry.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    legendaries.Add(entry);
                }
            }
        }

        // With no Legendary fish in the tables, the first-catcher section is left out.
        if (legendaries.Count == 0)
        {
            return;
        }

        ctx.Reply(CommandMessages.FirstCatchersHeader(language));
        foreach (var fish in legendaries)
        {
            // Looked up by the fish id of the first entry kept; a fish with no record gets the
            // none line.
            if (ServerRecords.Current.FirstLegendaryCatches.TryGetValue(fish.Id, out var catcher))
            {
                ctx.Reply(CommandMessages.FirstCatcherLine(Messages.NameOf(fish, language), catcher.Name, catcher.Date, language));
            }
            else
            {
                ctx.Reply(CommandMessages.FirstCatcherNone(Messages.NameOf(fish, language), language));
            }
        }
    }

    /// <summary>
    /// Returns the display name of the first entry in any biome whose id matches, ignoring case,
    /// and falls back to the raw id.
    /// </summary>
    private static string FishName(string fishId, string language)
    {
        foreach (var table in LootTables.Current?.Biomes ?? new List<BiomeTable>())
        {
            foreach (var entry in table.Fish)
            {
                if (string.Equals(entry.Id, fishId, StringComparison.OrdinalIgnoreCase))
                {
                    return Messages.NameOf(entry, language);
                }
            }
        }

        return fishId;
    }

    [Command("status", description: "Shows your streak and last catch.")]
    public static void Status(ChatCommandContext ctx)
    {
        var steamId = ctx.Event.User.PlatformId;
        var language = PlayerLanguages.Of(steamId);

        // The table may be null; the region line is still sent, and the table-based lines below
        // are skipped.
        var table = LootTables.TableFor(ctx.Event.SenderCharacterEntity, ctx.Event.SenderUserEntity, out var region);
        ctx.Reply(CommandMessages.StatusRegion(region, table, Core.IsNight(), Core.IsBloodMoon(), language));

        // The legendary search line is sent only with a table and when HearsOfSpots allows it for
        // this player.
        var searching = table != null && LegendarySites.HearsOfSpots(steamId) ? LegendarySites.Describe(table, UnityEngine.Time.timeAsDouble, language) : null;
        if (searching != null)
        {
            ctx.Reply(searching);
        }

        // One needs line per Legendary fish in the current region, with its bait found through
        // BaitOf.
        foreach (var entry in table?.Fish ?? new List<LootEntry>())
        {
            if (entry.Rarity == FishRarity.Legendary)
            {
                ctx.Reply(CommandMessages.LegendNeeds(entry, BaitOf(entry), language));
            }
        }

        var bait = Baits.Find(PlayerProgressStore.Get(steamId).Bait);
        // With no chosen bait the carried count is passed as 0.
        ctx.Reply(CommandMessages.StatusBait(bait, bait == null ? 0 : Baits.CountOf(ctx.Event.SenderCharacterEntity, bait), language));

        var totalXp = PlayerProgressStore.Get(steamId).Xp;
        var level = Progression.LevelForXp(totalXp, Settings.Leveling);
        // Sends the level, total XP, XP still needed for the next level and the quality points the
        // level gives.
        ctx.Reply(CommandMessages.StatusLevel(level, totalXp, Progression.XpToNextLevel(totalXp, Settings.Leveling), Progression.QualityPointsOf(level), language));

        var rodTier = Rods.BestTierOf(ctx.Event.SenderCharacterEntity);
        // The rod line also receives RodCatalog's entry for the next tier up.
        ctx.Reply(CommandMessages.StatusRod(rodTier, RodCatalog.QualityPointsOf(rodTier), RodCatalog.Find(rodTier + 1), language));

        // In how far the region is known, and what finishing it pays.
        if (table != null)
        {
            var codex = PlayerProgressStore.Get(steamId).Codex;
            var known = CodexRules.KnownIn(table, codex, out var total);
            // The prefix is the only text chosen by language here; the rest comes from the shared
            // region line.
            ctx.Reply((Messages.IsPolish(language) ? "Kodeks - " : "Codex - ")
                + CommandMessages.CodexRegionLine(table, known, total, CodexRules.IsComplete(table, codex), Settings.CodexBiomeBonusPoints, language) + ".");
        }

        // The seal line shows owned seals against the size of the seal catalog, and appears only
        // when seals are enabled.
        if (Settings.LegendarySealsEnabled)
        {
            ctx.Reply(CommandMessages.StatusSeals(Seals.OwnedBy(steamId), CustomItems.SealCatalog.All.Length, language));
        }

        ctx.Reply(CommandMessages.StatusGear(Accessories.ActiveOf(steamId, ctx.Event.SenderCharacterEntity), language));

        var streak = FishingSessions.StreakOf(steamId);
        // The streak is shown with the quality points it adds under the current balance.
        ctx.Reply(CommandMessages.StatusStreak(streak, QualityCalculator.StreakPoints(streak, Settings.Balance), language));

        var last = FishingSessions.LastCatchOf(steamId);
        // Three cases: no catch yet, an escaped fish, or a landed catch with its seconds after the
        // bite.
        if (last == null)
        {
            ctx.Reply(CommandMessages.NoCatchYet(language));
        }
        else if (last.Result.Outcome == CatchOutcome.Escaped)
        {
            ctx.Reply(CommandMessages.LastAttemptEscaped(language));
        }
        else
        {
            ctx.Reply(CommandMessages.LastCatch(last.Result, last.SecondsAfterBite, language));
        }
    }

    /// <summary>
    /// Formats part over total as a percentage with one decimal, in the current culture; 2500 of
    /// 10000 gives 25.0 percent, and a zero total gives "0%".
    /// </summary>
    private static string Share(int part, int total) => total == 0 ? "0%" : $"{(float)part / total:P1}";

    /// <summary>
    /// Yields ids lazily across every biome in order; with no tables loaded it yields nothing.
    /// </summary>
    private static IEnumerable<string> KnownFishIds()
    {
        foreach (var known in LootTables.Current?.Biomes ?? new List<BiomeTable>())
        {
            foreach (var entry in known.Fish)
            {
                yield return entry.Id;
            }
        }
    }

    /// <summary>
    /// Walks the approved users, skipping null clients and ones without a User component, and stops
    /// at the first character name match, ignoring case.
    /// </summary>
    private static bool TryFindCharacter(string playerName, out Entity character)
    {
        character = Entity.Null;
        var userList = Core.Server.GetExistingSystemManaged<ServerBootstrapSystem>()._ApprovedUsersLookup;
        foreach (var client in userList)
        {
            if (client == null || !client.UserEntity.TryRead<User>(out var user))
            {
                continue;
            }

            if (string.Equals(user.CharacterName.ToString(), playerName, StringComparison.OrdinalIgnoreCase))
            {
                character = user.LocalCharacter.GetEntityOnServer();
                // A name match with no existing character returns false at once, without checking
                // further users.
                return Core.EntityManager.Exists(character);
            }
        }

        return false;
    }
}
