/*
 * Assembles a flat list of PageRow values for a fishing window with several pages, and tags each
 * row with the name of its page so rows can be grouped by it. Build runs Level, Angler, Gear and
 * Records in that order, and each appends a heading and detail rows to one shared list, so the
 * order of the calls sets the order of the pages and of the rows within them. Each text is picked
 * between Polish and English from a flag worked out once in Build. Numbers meant for bars are
 * written with the invariant culture, so they read the same whatever the server's culture.
 */
using DeepRising.CustomItems;
using DeepRising.Server.Fishing;
using DeepRising.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Entities;

namespace DeepRising.Server;

// Builds the rows of every page the fishing window shows.
internal static class Pages
{
    /// <summary>
    /// Caps the leaderboard on the Records page: Take keeps at most this many players, and fewer
    /// when fewer players have any experience.
    /// </summary>
    private const int TopAnglerCount = 5;

    // every page, in the order the window shows them.
    public static List<PageRow> Build(ulong platformId, Entity character, Entity userEntity, string language)
    {
        // A single list is shared by all four page builders, and rows stay in the order they were
        // appended.
        var rows = new List<PageRow>();
        // Worked out once so each builder only checks a bool; language is still passed on for the
        // helpers that pick their own localised text.
        bool polish = Messages.IsPolish(language);
        Level(rows, platformId, language, polish);
        Angler(rows, platformId, character, userEntity, language, polish);
        Gear(rows, platformId, character, language, polish);
        Records(rows, platformId, language, polish);
        return rows;
    }

    // how far along the level is, and what each level brings.
    private static void Level(List<PageRow> rows, ulong platformId, string language, bool polish)
    {
        // The page name is also the grouping key, and every row built below carries it.
        string page = polish ? "Poziom" : "Level";
        PlayerProgress progress = PlayerProgressStore.Get(platformId);
        int level = Progression.LevelForXp(progress.Xp, Settings.Leveling);
        long toNext = Progression.XpToNextLevel(progress.Xp, Settings.Leveling);
        // Kept at 2 or more so that ShareOf's divisor, max - 1, is never zero.
        int maxLevel = Math.Max(2, Settings.Leveling.MaxLevel);
        // Maps a level, which may be fractional, onto 0..1 along levels 1..max. For example, with
        // max 50, level 25.5 gives 24.5 / 49 = 0.5. Values below 1 clamp to 0 and values past max
        // clamp to 1.
        static float ShareOf(float levels, int max) => Math.Clamp((levels - 1) / (max - 1), 0f, 1f);

        CultureInfo culture = CultureInfo.InvariantCulture;
        float share;
        string text;
        // A zero distance to the next level is treated as the top level: the bar is full and the
        // text shows only the total XP.
        if (toNext == 0)
        {
            share = 1f;
            text = polish ? $"Poziom maksymalny - razem {progress.Xp} PD" : $"Maximum level - {progress.Xp} XP in all";
        }
        else
        {
            // The size of the current level is rebuilt here from the leveling settings as base +
            // level * growth. For example, base 100, growth 50 and level 3 give 250. The floor of
            // 1 keeps the division below from hitting zero.
            long levelSize = Math.Max(1, Settings.Leveling.XpPerLevelBase + level * (long)Settings.Leveling.XpPerLevelGrowth);
            // This is the XP already earned inside the level. For example, levelSize 250 and
            // toNext 100 give 150, so share is 0.6. The floor of 0 covers a toNext larger than
            // levelSize.
            long left = Math.Max(0, levelSize - toNext);
            share = (float)left / levelSize;
            text = polish
                ? $"Do poziomu {level + 1}: {left} / {levelSize} PD - razem {progress.Xp} PD"
                : $"To level {level + 1}: {left} / {levelSize} XP - {progress.Xp} XP in all";
        }
        // Icon holds the level number. Second places the player on the whole 1..max track,
        // counting level plus share, so level 3 with share 0.6 and max 50 gives 2.6 / 49 ≈ 0.0531.
        // Button holds the fill inside the current level alone.
        rows.Add(new PageRow
        {
            Page = page,
            Style = PageRowStyle.Level,
            Icon = level.ToString(culture),
            First = polish ? "Poziom wędkarza" : "Angler level",
            Second = ShareOf(toNext == 0 ? maxLevel : level + share, maxLevel).ToString("0.####", culture),
            Third = text,
            Button = share.ToString("0.###", culture),
        });

        // Rewards already reached (level at or past the reward's level) get the Crown style, and
        // those still ahead get Milestone. Third puts each reward on the same 0..1 track as the
        // level bar.
        Heading(rows, page, polish ? "Co dają poziomy" : "What the levels bring");
        foreach (LevelReward reward in LevelRewards.All())
        {
            rows.Add(new PageRow
            {
                Page = page,
                Style = level < reward.Level ? PageRowStyle.Milestone : PageRowStyle.Crown,
                First = reward.Level.ToString(culture),
                Second = reward.TextIn(language),
                Third = ShareOf(reward.Level, maxLevel).ToString("0.####", culture),
            });
        }
    }

    /// <summary>
    /// Lists each source of catch quality points, then optional sections, and always ends with the
    /// last catch.
    /// </summary>
    private static void Angler(List<PageRow> rows, ulong platformId, Entity character, Entity userEntity, string language, bool polish)
    {
        string page = polish ? "Wędkarz" : "Angler";
        // Get returns the cached record after the first load, so reading it again here matches
        // what Level showed.
        PlayerProgress progress = PlayerProgressStore.Get(platformId);
        int level = Progression.LevelForXp(progress.Xp, Settings.Leveling);

        Heading(rows, page, polish ? "Jakość połowu teraz" : "Catch quality now");
        Row(rows, page, polish ? "Za poziom wędkarza" : "From the angler level",
            Points(Progression.QualityPointsOf(level)),
            polish
                ? $"+1 co {Progression.Levels.LevelsPerQualityPoint} poziomów, najwyżej +{Progression.Levels.MaxLevelQualityPoints}"
                : $"+1 every {Progression.Levels.LevelsPerQualityPoint} levels, at most +{Progression.Levels.MaxLevelQualityPoints}");

        // The icon falls back to the base rod item when the catalog has no entry for the best
        // tier.
        int rodTier = Rods.BestTierOf(character);
        Row(rows, page, polish ? "Za wędkę" : "From the rod",
            Points(RodCatalog.QualityPointsOf(rodTier)),
            Rods.NameOf(rodTier, language),
            RodCatalog.Find(rodTier)?.Item ?? RodCatalog.BaseItem);

        int streak = FishingSessions.StreakOf(platformId);
        Row(rows, page, polish ? "Za serię" : "From the streak",
            Points(QualityCalculator.StreakPoints(streak, Settings.Balance)),
            polish ? $"połowów z rzędu: {streak}" : $"catches in a row: {streak}");

        // When no bait definition matches the stored id, the row shows +0, the no-bait text and no
        // icon.
        BaitDefinition bait = Baits.Find(progress.Bait);
        Row(rows, page, polish ? "Za przynętę" : "From the bait",
            Points(bait?.QualityPoints ?? 0),
            bait == null ? (polish ? "bez przynęty" : "no bait") : bait.LabelIn(language), bait?.Item);

        // The out value is discarded. The codex row appears only when the character's surroundings
        // resolve to a loot table.
        BiomeTable table = LootTables.TableFor(character, userEntity, out _);
        if (table != null)
        {
            // Returns how many species of this region the player knows, and gives the region's
            // total through count.
            int known = CodexRules.KnownIn(table, progress.Codex, out int count);
            Row(rows, page, polish ? "Za kodeks regionu" : "From the codex of the region",
                Points(Codex.BonusPointsIn(table, platformId)),
                $"{Messages.RegionName(table, language)}: {known}/{count}");
        }

        // Stays null until the player has cast, and the row then says so in place of a water name.
        WaterType? water = FishingSessions.LastWaterOf(platformId);
        Row(rows, page, polish ? "Woda ostatniego rzutu" : "Water of the last cast",
            water == null ? (polish ? "jeszcze nie zarzucano" : "no cast yet") : WaterRules.NameOf(water.Value, language),
            polish
                ? $"głęboka: duże akweny (od {WaterBalance.Current.DeepWaterPlaces} miejsc na łowiska); srebrna: duże akweny regionów: {SilverRegions(language)}"
                : $"deep: large waters ({WaterBalance.Current.DeepWaterPlaces} places for spots or more); silver: large waters of: {SilverRegions(language)}");

        // With no active accessory, the row shows "none" and both its description and its icon
        // stay null.
        Accessory accessory = Accessories.ActiveOf(platformId, character);
        Row(rows, page, polish ? "Akcesorium na wędce" : "Accessory on the rod",
            accessory == null ? (polish ? "brak" : "none") : accessory.NameIn(language),
            accessory?.DescriptionIn(language),
            accessory?.Item);

        // Shown once the player reaches the configured level, or once any group has been beaten,
        // so an earned count stays visible at any level.
        if (level >= DeepMonsterBalance.Current.AnglerLevel || progress.DeepMonstersBeaten > 0)
        {
            Heading(rows, page, polish ? "Potwory z głębin" : "Monsters from the deep");
            Row(rows, page, polish ? "Pokonane grupy" : "Groups beaten",
                progress.DeepMonstersBeaten.ToString(),
                polish
                    ? "wychodzą czasem zamiast ryby, w każdym regionie inne i z innym łupem; skażona przynęta je wabi"
                    : "they come up in place of a fish now and then, each region its own with its own loot; tainted bait draws them");
        }

        // The roaming school is the same for everyone at once.
        if (Schools.TryGet(UnityEngine.Time.timeAsDouble, out FishingWater schoolWater, out int leftMinutes))
        {
            // When TryGet fails the whole school section is left out. When it succeeds with a null
            // schoolWater, leftMinutes is shown as the wait before the school may come.
            SchoolBalance balance = SchoolBalance.Current;
            // Decides whether the row says the school shows on the map or names the level from
            // which it will.
            bool seen = SchoolRules.ShowsOnMap(balance, level);
            Heading(rows, page, polish ? "Wędrująca ławica" : "The roaming school of fish");
            if (schoolWater != null)
            {
                Row(rows, page, Messages.RegionName(schoolWater.Table, language), polish ? $"zostanie jeszcze {leftMinutes} min" : $"stays for {leftMinutes} more min",
                    seen
                        ? (polish ? "widać ją na mapie" : "it shows on the map")
                        : (polish ? $"na mapie od poziomu {balance.MapLevel}" : $"on the map from level {balance.MapLevel}"));
            }
            else
            {
                // AppearChance is shown as a whole percent, so 0.25 becomes 25%.
                Row(rows, page, polish ? "Teraz jej nie ma" : "It is not here now",
                    polish ? $"za {leftMinutes} min może przyjść" : $"it may come in {leftMinutes} min",
                    polish
                        ? $"szansa {balance.AppearChance * 100F:0}% co {balance.IntervalMinutes} min, na {balance.DurationMinutes} min"
                        : $"a chance of {balance.AppearChance * 100F:0}% every {balance.IntervalMinutes} min, for {balance.DurationMinutes} min");
            }
            Row(rows, page, polish ? "W wodach, w których jest ławica" : "In the waters the school is in",
                SchoolMessages.Effect(language),
                polish ? "gdy odchodzi, łowiska tych wód znikają razem z nią" : "when it leaves, the spots of those waters are gone with it");
        }

        // The whole seals section depends on this setting; the count in the heading is owned seals
        // against catalog size.
        if (Settings.LegendarySealsEnabled)
        {
            List<SealDefinition> have = Seals.OwnedBy(platformId);
            Heading(rows, page, polish ? $"Pieczęcie {have.Count}/{SealCatalog.All.Length}" : $"Seals {have.Count}/{SealCatalog.All.Length}");
            foreach (SealDefinition seal in SealCatalog.All)
            {
                // Owned seals show their effects and the fish's icon. The others show a
                // placeholder and get no icon.
                bool owned = have.Contains(seal);
                Row(rows, page, SealCatalog.NameOf(seal, polish),
                    owned
                        ? SealCatalog.EffectsOf(seal, polish, highlighted: false)
                        : (polish ? "nie zdobyta" : "not gained yet"),
                    polish ? "za pierwszy połów legendarnej ryby rodziny" : "for the first catch of the family's Legendary fish",
                    owned ? seal.FishItemName : null);
            }
            // The set row uses a fixed icon key and appears only when Seals reports the full set.
            if (Seals.HasSet(platformId))
            {
                Row(rows, page, SealCatalog.SetName(polish), SealCatalog.SetDescription(polish, highlighted: false), icon: "icon:SealOfTheDeep");
            }
        }

        // Three cases follow: no catch yet, the fish escaped, or a catch. The early returns keep
        // this section last on the page.
        CatchSummary last = FishingSessions.LastCatchOf(platformId);
        Heading(rows, page, polish ? "Ostatni połów" : "Last catch");
        if (last == null)
        {
            Row(rows, page, CommandMessages.NoCatchYet(language));
            return;
        }
        if (last.Result.Outcome == CatchOutcome.Escaped)
        {
            Row(rows, page, CommandMessages.LastAttemptEscaped(language));
            return;
        }
        // The seconds are shown with two decimals, so 0.4567 becomes 0.46. The icon is the caught
        // entry's item when there is one.
        Row(rows, page, Messages.Catch(last.Result, language), polish ? $"zacięcie {last.SecondsAfterBite:F2} s po braniu" : $"hooked {last.SecondsAfterBite:F2}s after the bite", icon: last.Result.Entry?.Item);
    }

    /// <summary>
    /// Prefixes a plus sign, so 0 becomes "+0".
    /// </summary>
    private static string Points(int points) => "+" + points;

    /// <summary>
    /// Turns the configured region ids into localised region names. An id with no matching table,
    /// or no loot tables at all, is shown as is. An empty list gives "-".
    /// </summary>
    private static string SilverRegions(string language)
    {
        var names = new List<string>();
        foreach (string region in WaterBalance.Current.SilverWaterRegions)
        {
            BiomeTable table = LootTables.Current?.FindBiome(region);
            names.Add(table == null ? region : Messages.RegionName(table, language));
        }
        return names.Count == 0 ? "-" : string.Join(", ", names);
    }

    // Rods and accessories: whether the player carries each, otherwise who teaches the recipe
    // and what it costs at the bench.
    private static void Gear(List<PageRow> rows, ulong platformId, Entity character, string language, bool polish)
    {
        // Lists every rod and accessory, marking which is carried and which one is in use.
        string page = polish ? "Sprzęt" : "Gear";
        string bench = polish ? "stół do pracy z drewnem" : "Woodworking Bench";
        // A carried item shows carriedText. Otherwise the row names the teacher of the recipe and
        // the cost at the bench.
        string StateOf(bool carried, VBloodTeacher who, IEnumerable<ItemCost> cost, string carriedText)
        {
            if (carried) return carriedText;
            string name = who.NameIn(language);
            return (polish ? $"przepisu uczy {name}; " : $"{name} teaches the recipe; ") + bench + ": " + CommandMessages.CostOf(cost, language);
        }

        Heading(rows, page, polish ? "Wędki - liczy się najlepsza, jaką masz przy sobie" : "Rods - the best one you have with you counts");
        // All carried tiers are collected so each row can be marked. best is the tier that counts
        // for fishing and gets the "fish with it" text.
        HashSet<int> carried = Rods.TiersCarriedBy(character);
        int best = Rods.BestTierOf(character);
        string kept = polish ? "masz przy sobie" : "you have it with you";
        string fishing = polish ? "masz przy sobie - tą łowisz" : "you have it with you - you fish with it";

        // Tier 1 is handled apart from the catalog loop: it has no teacher, so when it is not
        // carried the row shows only the bench name.
        Row(rows, page, Rods.NameOf(1, language),
            polish ? "+0 do jakości połowu" : "+0 catch quality",
            carried.Contains(1) ? (best == 1 ? fishing : kept) : bench,
            RodCatalog.BaseItem);
        foreach (RodItem rod in RodCatalog.All)
        {
            Row(rows, page, rod.NameIn(language),
                polish ? $"+{rod.QualityPoints} do jakości połowu" : $"+{rod.QualityPoints} catch quality",
                StateOf(carried.Contains(rod.Tier), rod.Teacher, rod.Cost, best == rod.Tier ? fishing : kept),
                rod.Item);
        }

        // Same water row as on the Angler page.
        WaterType? water = FishingSessions.LastWaterOf(platformId);
        Row(rows, page, polish ? "Woda ostatniego rzutu" : "Water of the last cast",
            water == null ? (polish ? "jeszcze nie zarzucano" : "no cast yet") : WaterRules.NameOf(water.Value, language),
            polish
                ? $"głęboka: duże akweny (od {WaterBalance.Current.DeepWaterPlaces} miejsc na łowiska); srebrna: duże akweny regionów: {SilverRegions(language)}"
                : $"deep: large waters ({WaterBalance.Current.DeepWaterPlaces} places for spots or more); silver: large waters of: {SilverRegions(language)}");

        Heading(rows, page, polish ? "Akcesoria - jedno naraz, wybierasz w oknie przynęt" : "Accessories - one at a time, chosen in the bait window");
        // The match below uses ReferenceEquals, so the "on the rod" text appears only when
        // ActiveOf returns the catalog instance itself.
        Accessory on = Accessories.ActiveOf(platformId, character);
        foreach (Accessory accessory in AccessoryCatalog.All)
        {
            Row(rows, page, accessory.NameIn(language),
                accessory.DescriptionIn(language),
                StateOf(Accessories.CountOf(character, accessory) > 0, AccessoryCatalog.Teacher, accessory.Cost, ReferenceEquals(accessory, on) ? (polish ? "na wędce" : "on the rod") : kept),
                accessory.Item);
        }
    }

    /// <summary>
    /// Shows the server leaderboard, the first catcher of each Legendary fish and the player's own
    /// trophies.
    /// </summary>
    private static void Records(List<PageRow> rows, ulong platformId, string language, bool polish)
    {
        string page = polish ? "Rekordy" : "Records";

        Heading(rows, page, polish ? "Najlepsi wędkarze serwera" : "The server's best anglers");
        // All() goes through every player file on disk, loading each one through the store's
        // cache. Players with zero XP are dropped. OrderByDescending is stable, so ties keep the
        // order of the files.
        List<PlayerProgress> top = PlayerProgressStore.All()
            .Select(pair => pair.Value)
            .Where(progress => progress.Xp > 0)
            .OrderByDescending(progress => progress.Xp)
            .Take(TopAnglerCount)
            .ToList();
        if (top.Count == 0)
        {
            Row(rows, page, CommandMessages.NoAnglersYet(language));
        }
        for (int i = 0; i < top.Count; i++)
        {
            // A missing codex or trophy list counts as zero, and an empty name is shown as "?".
            int fish = top[i].Codex?.Count ?? 0;
            int trophies = top[i].Trophies?.Count ?? 0;
            Row(rows, page, $"{i + 1}. {(String.IsNullOrEmpty(top[i].Name) ? "?" : top[i].Name)}",
                polish ? $"poziom {Progression.LevelForXp(top[i].Xp, Settings.Leveling)}" : $"level {Progression.LevelForXp(top[i].Xp, Settings.Leveling)}",
                polish ? $"gatunków: {fish}, trofeów: {trophies}" : $"species: {fish}, trophies: {trophies}");
        }

        // Gathers Legendary fish from every biome, keeping the first entry for each id compared
        // case-insensitively, so a fish found in several regions is listed once.
        var legendaries = new List<LootEntry>();
        foreach (BiomeTable table in LootTables.Current?.Biomes ?? new List<BiomeTable>())
        foreach (LootEntry entry in table.Fish)
        {
            if (entry.Rarity == FishRarity.Legendary && !legendaries.Any(each => String.Equals(each.Id, entry.Id, StringComparison.OrdinalIgnoreCase)))
            {
                legendaries.Add(entry);
            }
        }
        // The heading is added only when some Legendary fish exist, while the loop below simply
        // does nothing on an empty list.
        if (legendaries.Count > 0)
        {
            Heading(rows, page, polish ? "Pierwsi łowcy legendarnych ryb" : "First to land each Legendary fish");
        }
        foreach (LootEntry entry in legendaries)
        {
            // For a fish not yet caught, Third is null and the holder text says nobody has caught
            // it yet.
            bool caught = ServerRecords.Current.FirstLegendaryCatches.TryGetValue(entry.Id, out FirstCatch first);
            Row(rows, page, Messages.NameOf(entry, language), caught ? first.Name : (polish ? "jeszcze nikt" : "nobody yet"), caught ? first.Date : null, entry.Item);
        }

        // A missing trophy list is read as empty, so the heading shows 0 and the row explaining
        // what a trophy is appears.
        List<Trophy> mine = PlayerProgressStore.Get(platformId).Trophies ?? new List<Trophy>();
        Heading(rows, page, polish ? $"Twoje trofea ({mine.Count})" : $"Your trophies ({mine.Count})");
        if (mine.Count == 0)
        {
            Row(rows, page, polish ? $"Trofeum to perfekcyjny połów (jakość {Settings.Balance.PerfectCatchThreshold}+) rzadkiej albo legendarnej ryby." : $"A trophy is a Perfect catch (quality {Settings.Balance.PerfectCatchThreshold}+) of a Rare or Legendary fish.");
        }
        // The player's trophies are listed best quality first.
        foreach (Trophy trophy in mine.OrderByDescending(each => each.Quality))
        {
            // A fish id missing from the loot tables is shown raw with no icon. An unknown biome
            // is shown by its stored id.
            LootEntry entry = EntryOf(trophy.Fish);
            BiomeTable table = LootTables.Current?.FindBiome(trophy.Biome);
            Row(rows, page, entry == null ? trophy.Fish : Messages.NameOf(entry, language),
                polish ? $"jakość {trophy.Quality}" : $"quality {trophy.Quality}", $"{trophy.Date}, {(table == null ? trophy.Biome : Messages.RegionName(table, language))}", entry?.Item);
        }
    }

    /// <summary>
    /// Linear search over all biomes that returns the first entry whose id matches
    /// case-insensitively. Returns null when nothing matches or no loot tables are loaded.
    /// </summary>
    private static LootEntry EntryOf(string fishId)
    {
        foreach (BiomeTable table in LootTables.Current?.Biomes ?? new List<BiomeTable>())
        foreach (LootEntry entry in table.Fish)
        {
            if (String.Equals(entry.Id, fishId, StringComparison.OrdinalIgnoreCase)) return entry;
        }
        return null;
    }

    /// <summary>
    /// A section row carries only its heading text in First.
    /// </summary>
    private static void Heading(List<PageRow> rows, string page, string text) => rows.Add(new PageRow { Page = page, Style = PageRowStyle.Section, First = text });

    /// <summary>
    /// Clamps the share to 0..1 and writes it with three decimals in the invariant culture.
    /// </summary>
    private static void Bar(List<PageRow> rows, string page, string label, float share, string text) => rows.Add(new PageRow { Page = page, Style = PageRowStyle.Bar, First = label, Second = Math.Clamp(share, 0f, 1f).ToString("0.###", CultureInfo.InvariantCulture), Third = text });

    // The command is only kept when the row has a button to carry it out.
    private static void Row(List<PageRow> rows, string page, string first, string second = null, string third = null, string icon = null, string button = null, string command = null) => rows.Add(new PageRow { Page = page, Style = PageRowStyle.Row, Icon = icon, First = first, Second = second, Third = third, Button = button, Command = button == null ? null : command });
}
