/*
 * Keeps the save from loading until custom item prefabs are registered, remembers each player's
 * language, loads the loot tables and builds the fishing messages players are shown. A Harmony
 * prefix on the persistence load system pumps the item registry on each frame and skips the
 * original update until registration succeeds, the frame cap passes or an error is thrown.
 * LootTables parses and validates the loot file, resolving every item name to a prefab, and
 * commits the tables and the item map only when validation reports no errors. The message builders
 * pick Polish text when the language code is exactly "pl" and English otherwise; LegendMessages
 * reuses Messages for that check, for fish names and for region names.
 */
using System;
using System.Linq;
using BepInEx;
using DeepRising.Server.Fishing;
using DeepRising.Shared;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using ProjectM.Terrain;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Entities;
using VampireCommandFramework;
namespace DeepRising.Server
{
    /// <summary>
    /// Holds the save load until the custom item prefabs are registered, pumping the registry on every
    /// held frame. After <see cref="MaxFramesToWait"/> frames, or when pumping fails, the save loads anyway.
    /// </summary>
    [HarmonyPatch(typeof(LoadPersistenceSystemV2), nameof(LoadPersistenceSystemV2.OnUpdate))]
    static class HoldSaveLoadForCustomItems
    {
        /// <summary>
        /// Cap on held frames. The counter is incremented before the comparison, so the original
        /// update is skipped on 600 unregistered frames and allowed to run on the 601st call.
        /// </summary>
        private const int MaxFramesToWait = 600;

        /// <summary>
        /// Number of frames the load has been held so far; used for the cap and the log line, and
        /// never reset.
        /// </summary>
        private static int _framesWaited;
        /// <summary>
        /// Once set, the prefix lets every later update through untouched, so the hold happens at
        /// most once per process whether it ended in success, timeout or an exception.
        /// </summary>
        private static bool _done;

        /// <summary>
        /// Returning true lets Harmony run the original OnUpdate, and returning false skips it for
        /// this frame, which is what delays the save load.
        /// </summary>
        private static bool Prefix(LoadPersistenceSystemV2 __instance)
        {
            if (_done) return true;
            try
            {
                // Pumping comes before the check so that registration finishing during this very
                // call is seen at once and costs no extra held frame.
                CustomItems.CustomItemRegistry.Pump(__instance.World);
                if (CustomItems.CustomItemRegistry.ArePrefabsRegistered(__instance.World))
                {
                    _done = true;
                    Plugin.Logger.LogInfo($"Custom item prefabs ready after holding the save load for {_framesWaited} frame(s).");
                    return true;
                }
                // Pre-increment: with the cap at 600, the counter reaching 601 ends the hold.
                if (++_framesWaited > MaxFramesToWait)
                {
                    _done = true;
                    Plugin.Logger.LogError($"Custom item prefabs not registered after {MaxFramesToWait} frames; loading the save anyway.");
                    return true;
                }
                // Skips the save load step this frame; the prefix runs again on the next update
                // and pumps once more.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception from pumping or checking ends the hold for good, so a failing
                // registry cannot keep the save from loading.
                _done = true;
                Plugin.Logger.LogError($"Holding the save load for custom items failed: {ex}");
                return true;
            }
        }
    }

    /// <summary>
    /// Each player's language on the server, by platform id; English when none is known.
    /// </summary>
    internal static class PlayerLanguages
    {
        /// <summary>
        /// Keyed by platform id; entries are only added or overwritten, never removed, in the code
        /// shown here.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, string> Languages = new();

        /// <summary>
        /// Indexer assignment adds a new id or replaces the language stored for an existing one.
        /// </summary>
        public static void Set(ulong platformId, string language) => Languages[platformId] = language;

        /// <summary>
        /// An id that was never set yields "en", which every message builder treats as English.
        /// </summary>
        public static string Of(ulong platformId) => Languages.TryGetValue(platformId, out var language) ? language : "en";
    }

    /// <summary>
    /// What happens around a legendary fishing spot, formatted in the player's language: the whisper
    /// before a spot appears, the appearing and the passing, the fight and the haul, and the landing of a legend.
    /// </summary>
    internal static class LegendMessages
    {
        /// <summary>
        /// Delegates to Messages so both classes agree: only the exact code "pl" gives Polish, and
        /// any other value, null included, falls back to English.
        /// </summary>
        private static bool IsPolish(string language) => Messages.IsPolish(language);

        /// <summary>The legend's name in a player's language.</summary>
        public static string NameOf(LootEntry entry, string language) => Messages.NameOf(entry, language);

        /// <summary>
        /// The minutes value is inserted as given; the Polish line shortens it to "min".
        /// </summary>
        public static string Foretold(BiomeTable table, LootEntry legend, int minutes, string language)
        {
            if (!IsPolish(language))
                return $"Anglers whisper: in {minutes} minutes a legendary fishing spot appears in {Messages.RegionName(table, language)}. {NameOf(legend, language)} waits there.";
            return $"Wędkarze szepczą: za {minutes} min w regionie {Messages.RegionName(table, language)} pojawi się legendarne łowisko. Czeka tam {NameOf(legend, language)}.";
        }

        public static string Appeared(BiomeTable table, LootEntry legend, string language)
        {
            if (!IsPolish(language))
                return $"A legendary fishing spot has appeared in {Messages.RegionName(table, language)}. {NameOf(legend, language)} is in these waters!";
            return $"Legendarne łowisko pojawiło się w regionie {Messages.RegionName(table, language)}. {NameOf(legend, language)} jest w tych wodach!";
        }

        public static string Gone(BiomeTable table, string language)
        {
            if (!IsPolish(language))
                return $"The legendary fishing spot of {Messages.RegionName(table, language)} has gone quiet.";
            return $"Legendarne łowisko w regionie {Messages.RegionName(table, language)} ucichło.";
        }

        public static string Landed(string angler, LegendarySite site, string language)
        {
            if (!IsPolish(language))
                return $"{angler} has landed the legend of {Messages.RegionName(site.Table, language)}: {NameOf(site.Legend, language)}!";
            return $"{angler} wyławia legendę regionu {Messages.RegionName(site.Table, language)}: {NameOf(site.Legend, language)}!";
        }

        /// <summary>
        /// The name shown in place of an angler whose name could not be found.
        /// </summary>
        public static string UnknownAngler(string language) =>
            IsPolish(language) ? "Wędkarz" : "An angler";

        /// <summary>The note when a player's cast lands on the legendary spot.</summary>
        public static string SpotCast(string language) =>
            IsPolish(language) ? "Te wody drżą. To legendarne łowisko." : "These waters stir. This is the legendary spot.";

        public static string Bite(LootEntry legend, string language) =>
            IsPolish(language) ? $"Legenda bierze twoją przynętę: {NameOf(legend, language)}!" : $"A legend takes your bait: {NameOf(legend, language)}!";

        public static string Missed(string language) =>
            IsPolish(language) ? "Coś ogromnego trąciło przynętę i odpłynęło." : "Something huge nosed your bait and was gone.";

        public static string FightStarted(LootEntry legend, string language)
        {
            if (!IsPolish(language))
                return $"{NameOf(legend, language)} is on your line and it does not come quietly. Kill what it sends, or the line snaps!";
            return $"{NameOf(legend, language)} jest na haczyku i nie podda się bez walki. Zabij to, co naśle, albo żyłka pęknie!";
        }

        /// <summary>
        /// Seconds are formatted with F0, so 29.6 is shown as "30" and 29.4 as "29".
        /// </summary>
        public static string FightWave(int wave, int waves, float seconds, string language)
        {
            if (!IsPolish(language))
                return $"Wave {wave} of {waves}: creatures come out of the depths. You have {seconds:F0} seconds.";
            return $"Fala {wave} z {waves}: z głębin wychodzą stwory. Masz {seconds:F0} s.";
        }

        /// <summary>
        /// The legend is on the line and has to be hauled in. <paramref name="inSun"/> adds that in full
        /// sun the haul runs shorter.
        /// </summary>
        public static string HaulStarted(LootEntry legend, bool inSun, string language)
        {
            // The base line is built first; the full-sun note is appended only when inSun is true.
            string note = IsPolish(language)
                ? $"{NameOf(legend, language)} jest na haczyku! Teraz trzeba go wyholować."
                : $"{NameOf(legend, language)} is on your line! Now haul it in.";
            if (!inSun) return note;
            return note + (IsPolish(language) ? " W pełnym słońcu hol jest krótszy." : " In full sun the haul is shorter.");
        }

        /// <summary>What keeping the haul going takes.</summary>
        public static string HaulHint(int minHealthPercent, string language) =>
            IsPolish(language)
                ? "Utrzymaj znacznik na rybie." + (minHealthPercent > 0 ? $" Zdrowie poniżej {minHealthPercent}% zrywa żyłkę." : "")
                : "Keep the marker on the fish." + (minHealthPercent > 0 ? $" Health under {minHealthPercent}% snaps the line." : "");

        /// <summary>The haul's short labels.</summary>
        public static string HaulPullLabel(string language) => IsPolish(language) ? "ciągnij" : "pull";

        public static string HaulLetGoLabel(string language) => IsPolish(language) ? "puść żyłkę" : "let go";

        /// <summary>
        /// The line snapped during the haul: the reason and the loss of the fish.
        /// </summary>
        public static string HaulLost(LootEntry legend, HaulLoss loss, int minHealthPercent, string language)
        {
            string fish = NameOf(legend, language);
            bool polish = IsPolish(language);
            // Each known loss gets its own reason; any HaulLoss value not listed falls to the
            // generic "broke free" line. Only TooWeak uses minHealthPercent, e.g. 25 gives "Health
            // under 25%".
            string reason = loss switch
            {
                HaulLoss.TooFar => polish ? "Za daleko od łowiska" : "Too far from the spot",
                HaulLoss.TooWeak => polish ? $"Zdrowie poniżej {minHealthPercent}%" : $"Health under {minHealthPercent}%",
                HaulLoss.LetGo => polish ? "Żyłka puszczona" : "The line was let go",
                HaulLoss.OutOfTime => polish ? "Hol trwał za długo" : "The haul took too long",
                _ => polish ? "Ryba się zerwała" : "The fish broke free",
            };
            return polish
                ? $"{reason} - żyłka pęka, a {fish} znika w głębinie."
                : $"{reason} - the line snaps and {fish} is gone into the deep.";
        }

        public static string FightLost(LootEntry legend, string language) =>
            IsPolish(language)
                ? $"Za wolno - żyłka pęka, a {NameOf(legend, language)} znika w głębinie."
                : $"Too slow - the line snaps and {NameOf(legend, language)} is gone into the deep.";
    }

    /// <summary>
    /// The loot tables: every entry's item is resolved to a prefab before the tables are used.
    /// An empty list means they loaded; otherwise the errors for the log.
    /// </summary>
    internal static class LootTables
    {
        /// <summary>
        /// Region name used when neither the character nor the user entity carries a
        /// CurrentWorldRegion component.
        /// </summary>
        private const string UnknownRegion = "Unknown";

        /// <summary>
        /// Replaced only at the end of a load that had no errors, so a failed reload leaves the
        /// previous tables and item map in use.
        /// </summary>
        public static LootTableFile Current { get; private set; }

        public static string FilePath => DataFiles.PathOf("loot_tables.json");

        /// <summary>
        /// Case-insensitive map from item name to prefab, filled from the last successful load and
        /// read by ItemGuid.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, PrefabGUID> ItemGuids = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parses, then validates while resolving items, then commits; any step that produces
        /// errors returns them before Current or ItemGuids change.
        /// </summary>
        public static System.Collections.Generic.List<string> Load()
        {
            var errors = new System.Collections.Generic.List<string>();
            LootTableFile file;
            try
            {
                // A read or parse exception becomes a single error naming the file, and validation
                // is not attempted.
                file = LootTableLoader.Parse(DataFiles.ReadOrCreate("loot_tables.json"));
            }
            catch (Exception ex)
            {
                errors.Add($"loot_tables.json: {ex.Message}");
                return errors;
            }

            // Staging map so the live ItemGuids stays untouched until validation has passed.
            var guids = new System.Collections.Generic.Dictionary<string, PrefabGUID>(StringComparer.OrdinalIgnoreCase);
            // The validator calls this for each item name; a name Core.TryFindPrefab cannot
            // resolve returns false, and resolved ones are recorded for the commit.
            errors.AddRange(LootTableValidator.Validate(file, item =>
            {
                if (!Core.TryFindPrefab(item, out var guid)) return false;
                guids[item] = guid;
                return true;
            }));
            // Any validation error aborts the load with the tables already in use left unchanged.
            if (errors.Count > 0)
                return errors;

            // Clearing before copying drops items that are no longer in the file, while keeping
            // the same dictionary instance.
            ItemGuids.Clear();
            foreach (var pair in guids)
                ItemGuids[pair.Key] = pair.Value;
            Current = file;
            return errors;
        }

        /// <summary>The biome's table for this player; null when the tables did not load.</summary>
        public static BiomeTable TableFor(Entity character, Entity userEntity, out string region)
        {
            // The region is worked out first so the out parameter is set even when no tables are
            // loaded.
            region = RegionOf(character, userEntity);
            // With no tables, both lookups give null. Otherwise the region's own biome is used,
            // then the configured fallback biome; null if neither is found.
            return Current?.FindBiome(region) ?? Current?.FindBiome(Settings.FallbackBiome);
        }

        private static string RegionOf(Entity character, Entity userEntity)
        {
            // The character's component is read before the user entity's, so the character's
            // region wins when both have one.
            if (character.TryRead<CurrentWorldRegion>(out var worldRegion))
                return worldRegion.CurrentRegion.ToString();
            if (userEntity.TryRead<CurrentWorldRegion>(out var userRegion))
                return userRegion.CurrentRegion.ToString();
            return UnknownRegion;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an item not resolved by the last successful Load;
        /// entries in Current were all resolved then, so they are present.
        /// </summary>
        public static PrefabGUID ItemGuid(LootEntry entry) => ItemGuids[entry.Item];
    }

    /// <summary>What players are told about their fishing, in their language.</summary>
    internal static class Messages
    {
        /// <summary>
        /// Text put in front of fishing debug lines.
        /// </summary>
        public const string DebugPrefix = "[fish debug] ";

        /// <summary>
        /// RegionName stops reading a biome name at the first occurrence of this character.
        /// </summary>
        private const char RegionWordSeparator = '_';

        /// <summary>
        /// Ordinal equality with "pl": "PL" or "pl-PL" get English text.
        /// </summary>
        public static bool IsPolish(string language) => language == "pl";

        /// <summary>
        /// For each reason the Polish arm comes before the English one, since the when guard must
        /// be tested first; any other reason gets the "line slipped" text.
        /// </summary>
        public static string Escaped(EscapeReason reason, string language) => reason switch
        {
            EscapeReason.TooEarly when IsPolish(language) => "Ryba uciekła - zaciąłeś przed braniem.",
            EscapeReason.TooEarly => "The fish got away - you pulled before the bite.",
            EscapeReason.TooLate when IsPolish(language) => "Ryba uciekła - byłeś za wolny.",
            EscapeReason.TooLate => "The fish got away - you were too slow.",
            _ when IsPolish(language) => "Ryba uciekła - żyłka się ześlizgnęła.",
            _ => "The fish got away - the line slipped.",
        };

        public static string InventoryFull(string language) =>
            IsPolish(language) ? "Masz pełny ekwipunek - połów przepadł." : "Your inventory is full - the catch was lost.";

        public static string WaterCast(WaterType water, string language) =>
            IsPolish(language)
                ? "Zarzucasz tutaj w wodę: " + WaterRules.NameOf(water, language) + "."
                : "The water here: " + WaterRules.NameOf(water, language) + ".";

        public static string BaitOff(string language) =>
            IsPolish(language) ? "Łowisz teraz bez przynęty." : "You now fish without bait.";

        public static string BaitChosen(BaitDefinition bait, int owned, string language) =>
            IsPolish(language)
                ? $"Łowisz teraz na: {bait.LabelIn(language)} ({bait.DescriptionIn(language)}); każdy rzut zużywa jedną. Masz ich {owned}."
                : $"You now fish with {bait.LabelIn(language)} ({bait.DescriptionIn(language)}); one is spent on every cast. You carry {owned}.";

        public static string OutOfBait(BaitDefinition bait, string language) =>
            IsPolish(language)
                ? "Skończyła ci się przynęta (" + bait.LabelIn(language) + "); ten rzut jest bez przynęty."
                : "You are out of " + bait.LabelIn(language) + "; this cast goes without bait.";

        /// <summary>
        /// The region's name as the player hears it: the table's own Polish name in their language,
        /// otherwise the English one, and when the table has none, the biome's name up to its first
        /// separator with its words spaced apart.
        /// </summary>
        public static string RegionName(BiomeTable table, string language = "en")
        {
            if (IsPolish(language) && !string.IsNullOrEmpty(table.DisplayNamePl))
                return table.DisplayNamePl;
            if (!string.IsNullOrEmpty(table.DisplayName))
                return table.DisplayName;
            // With no display name, the biome name is spaced at its capitals up to the separator,
            // e.g. "FarbaneWoods_North" becomes "Farbane Woods"; a name starting with the
            // separator gives an empty string.
            var sb = new System.Text.StringBuilder();
            foreach (var c in table.Biome)
            {
                if (c == RegionWordSeparator) break;
                // A space goes before every uppercase letter except the first character, so
                // consecutive capitals are split too: "ABC" becomes "A B C".
                if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// In Polish any grade other than the three listed reads "Perfekcyjny"; in English the
        /// enum's own name is used.
        /// </summary>
        public static string GradeName(CatchGrade grade, string language) => IsPolish(language)
            ? grade switch { CatchGrade.Weak => "Słaby", CatchGrade.Good => "Dobry", CatchGrade.Excellent => "Świetny", _ => "Perfekcyjny" }
            : grade.ToString();

        /// <summary>The line also carries the angler experience the catch was worth, when any.</summary>
        public static string Catch(CatchResult result, string language, int xp = 0)
        {
            // Count then name, e.g. 3 of a fish gives "3x " followed by its name.
            string what = $"{result.Count}x {NameOf(result.Entry, language)}";
            string grade = GradeName(result.Grade, language);
            if (IsPolish(language))
            {
                // A junk catch never mentions experience, even when xp is above zero.
                if (result.Outcome == CatchOutcome.Junk)
                    return $"{grade} połów (jakość {result.Quality}): tylko śmieci - {what}.";
                // xp of zero or below leaves the experience note out.
                return xp <= 0
                    ? $"{grade} połów (jakość {result.Quality}): {what}."
                    : $"{grade} połów (jakość {result.Quality}): {what}. +{xp} PD wędkarza.";
            }
            if (result.Outcome == CatchOutcome.Junk)
                return $"{grade} catch (quality {result.Quality}): only junk - {what}.";
            return xp <= 0
                ? $"{grade} catch (quality {result.Quality}): {what}."
                : $"{grade} catch (quality {result.Quality}): {what}. +{xp} angler XP.";
        }

        /// <summary>What an effect's parts cost or spare (health, misery) in the player's language.</summary>
        public static string PrisonerEffectText(float drainHealthFactor, bool freezesMisery, string language)
        {
            bool polish = IsPolish(language);
            // A misery freeze takes precedence over the health factor, whatever its value.
            if (freezesMisery)
                return polish ? "cierpienie nie rośnie" : "misery does not rise";
            if (drainHealthFactor <= 0f)
                return polish ? "pobranie krwi nie zabiera zdrowia" : "a drawing of blood takes no health";
            // The factor is the share of health still taken, e.g. 0.25 gives (1 - 0.25) * 100 =
            // 75, shown as "75% less health".
            int steadied = (int)Math.Round((1f - drainHealthFactor) * 100);
            return polish ? $"pobranie krwi zabiera o {steadied}% mniej zdrowia" : $"a drawing of blood takes {steadied}% less health";
        }

        /// <summary>One recorded effect's line: the fish, the drawings left and what the effect does.</summary>
        public static string PrisonerEffectLine(string fish, int drawsLeft, float drainHealthFactor, bool freezesMisery, string language)
        {
            bool polish = IsPolish(language);
            // Same order as PrisonerEffectText (misery freeze, then no health loss, then the
            // percentage), with shorter wording for a list line.
            string part = freezesMisery
                ? polish ? "cierpienie nie rośnie" : "misery does not rise"
                : drainHealthFactor <= 0f
                    ? polish ? "bez utraty zdrowia" : "no loss of health"
                    : polish ? $"utrata zdrowia -{(int)Math.Round((1f - drainHealthFactor) * 100)}%" : $"loss of health -{(int)Math.Round((1f - drainHealthFactor) * 100)}%";
            return polish ? $"{fish} ({drawsLeft} pobrań): {part}" : $"{fish} ({drawsLeft} drawings): {part}";
        }

        public static string PrisonerEffectBegan(string fish, CustomItems.PrisonerFeedEffect effect, string language)
        {
            // The effect text is shared with PrisonerEffectText; the number of drawings comes from
            // PrisonerEffectRules.Drawings, not from the effect.
            string part = PrisonerEffectText(effect.DrainHealthFactor, effect.FreezesMisery, language);
            return IsPolish(language)
                ? $"Więzień nakarmiony ({fish}): {part} przez {PrisonerEffectRules.Drawings} pobrań krwi."
                : $"The prisoner is fed ({fish}): {part} for {PrisonerEffectRules.Drawings} drawings of blood.";
        }

        /// <summary>The players who drew blood hear how the recorded effects stand after the drawing.</summary>
        public static string PrisonerEffectsAfterDrawing(System.Collections.Generic.List<(string Fish, int DrawsLeft)> left, System.Collections.Generic.List<string> ended, string language)
        {
            // Effects still running are listed first, then ended ones, joined with "; "; with both
            // lists empty the result is only the heading and a full stop.
            bool polish = IsPolish(language);
            var parts = new System.Collections.Generic.List<string>();
            foreach (var (fish, drawsLeft) in left)
                parts.Add(polish ? $"{fish} - zostało pobrań: {drawsLeft}" : $"{fish} - drawings left: {drawsLeft}");
            foreach (var fish in ended)
                parts.Add(polish ? fish + " - efekt się skończył" : fish + " - the effect has ended");
            return (polish ? "Ryby więźnia: " : "The prisoner's fish: ") + string.Join("; ", parts) + ".";
        }

        /// <summary>
        /// In Polish any rarity other than the three listed reads "legendarna"; in English the enum
        /// name is lowercased.
        /// </summary>
        public static string RarityName(FishRarity rarity, string language) => IsPolish(language)
            ? rarity switch
            {
                FishRarity.Common => "pospolita",
                FishRarity.Uncommon => "niezwykła",
                FishRarity.Rare => "rzadka",
                _ => "legendarna",
            }
            : rarity.ToString().ToLowerInvariant();

        /// <summary>
        /// known and total are shown as given, e.g. 4 and 9 give "4/9".
        /// </summary>
        public static string CodexNewSpecies(LootEntry entry, BiomeTable table, int known, int total, string language) =>
            IsPolish(language)
                ? $"Nowy gatunek w kodeksie: {NameOf(entry, language)}. {RegionName(table, language)}: {known}/{total}."
                : $"New species in your codex: {NameOf(entry, language)}. {RegionName(table, language)}: {known}/{total}.";

        public static string CodexRegionComplete(BiomeTable table, int points, string language) =>
            IsPolish(language)
                ? $"Kodeks regionu {RegionName(table, language)} jest kompletny: +{points} do jakości połowu w tym regionie, na stałe."
                : $"Your codex of {RegionName(table, language)} is complete: +{points} catch quality in this region, for good.";

        public static string TrophyGained(LootEntry entry, int quality, string language) =>
            IsPolish(language)
                ? $"Trofeum do kodeksu: {NameOf(entry, language)}, jakość {quality}."
                : $"A trophy for your codex: {NameOf(entry, language)}, quality {quality}.";

        public static string FirstOnServer(string player, LootEntry entry, string language) =>
            IsPolish(language)
                ? player + " jako pierwszy na serwerze łowi legendarną rybę: " + NameOf(entry, language) + "!"
                : player + " is the first on the server to land the Legendary " + NameOf(entry, language) + "!";

        /// <summary>
        /// The seal's name and effects come from SealCatalog in the chosen language.
        /// </summary>
        public static string SealGained(CustomItems.SealDefinition seal, string language)
        {
            bool polish = IsPolish(language);
            string name = CustomItems.SealCatalog.NameOf(seal, polish);
            string effects = CustomItems.SealCatalog.EffectsOf(seal, polish, false);
            return polish
                ? $"Zdobywasz {name}: {effects}. Zostaje na zawsze."
                : $"You gain the {name}: {effects}. It stays for good.";
        }

        public static string SealSetGained(string language)
        {
            bool polish = IsPolish(language);
            string setName = CustomItems.SealCatalog.SetName(polish);
            return polish
                ? "Masz komplet pieczęci. Zdobywasz " + setName + ": " + CustomItems.SealCatalog.SetDescription(polish, false)
                : "You have every seal. You gain the " + setName + ": " + CustomItems.SealCatalog.SetDescription(polish, false);
        }

        /// <summary>
        /// Only exact matches add a note; because of the else-if, a level equal to both constants
        /// would get only the longer-reaction note.
        /// </summary>
        public static string LevelUp(int level, string language)
        {
            bool polish = IsPolish(language);
            string unlocked = "";
            if (level == Progression.Levels.LongerReactionLevel)
                unlocked = polish ? " Masz teraz więcej czasu na zacięcie." : " You now have more time to hook a bite.";
            else if (level == Progression.Levels.EasierPerfectLevel)
                unlocked = polish ? " Perfekcyjny połów wymaga teraz mniejszej jakości." : " Perfect catches now need less quality.";
            return (polish ? $"Poziom wędkarza {level}!" : $"Angler level {level}!") + unlocked;
        }

        /// <summary>
        /// The Id is used when DisplayName is null or empty.
        /// </summary>
        public static string NameOf(LootEntry entry) =>
            string.IsNullOrEmpty(entry.DisplayName) ? entry.Id : entry.DisplayName;

        /// <summary>
        /// The Polish name is used only when the language is Polish and that name is set; otherwise
        /// this falls back to the English name or the Id.
        /// </summary>
        public static string NameOf(LootEntry entry, string language) =>
            IsPolish(language) && !string.IsNullOrEmpty(entry.DisplayNamePl) ? entry.DisplayNamePl : NameOf(entry);
    }
}
