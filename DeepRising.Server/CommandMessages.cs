/*
 * Builds every chat line the .fish commands print, each as a pure string function of its arguments
 * and a language code. Polish is used when Messages.IsPolish accepts the code, and English
 * otherwise. Nothing is sent or stored here: callers pass in data they have already looked up,
 * such as accessories, codex entries, seals, bait and levels, and send the returned text
 * themselves. Shared pieces like CostOf, CodexRegionLine and DayOrNight are reused inside other
 * lines so the wording stays the same across commands.
 */
using System.Collections.Generic;
using DeepRising.CustomItems;
using DeepRising.Shared;

namespace DeepRising.Server;

/// <summary>Every chat line the .fish commands print.</summary>
internal static class CommandMessages
{
    /// <summary>
    /// Every language decision in this class goes through this check, so any code it rejects falls
    /// back to English.
    /// </summary>
    private static bool IsPolish(string language) => Messages.IsPolish(language);

    /// <summary>
    /// These command names are embedded in the help text of both languages, so changing one here
    /// changes what players are told to type.
    /// </summary>
    private const string BaitCommand = ".fish bait";
    private const string UpgradeCommand = ".fish upgrade";
    private const string GearCommand = ".fish gear";

    /// <summary>
    /// The language is chosen first, then the night flag; for example, Polish at night yields "noc"
    /// and English by day yields "day".
    /// </summary>
    private static string DayOrNight(bool isNight, string language) =>
        IsPolish(language) ? isNight ? "noc" : "dzień" : isNight ? "night" : "day";

    /// <summary>
    /// Formats each cost as "amount x label" and joins them with commas; costs of 3 of one item and
    /// 1 of another give "3x A, 1x B", with labels in the requested language. An empty sequence
    /// gives an empty string.
    /// </summary>
    public static string CostOf(IEnumerable<ItemCost> costs, string language)
    {
        var parts = new List<string>();
        foreach (var cost in costs)
        {
            parts.Add($"{cost.Amount}x {cost.LabelIn(language)}");
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// A null accessory is shown as none/brak; off is the word the player types to remove it and is
    /// inserted verbatim after the gear command.
    /// </summary>
    public static string GearListHeader(Accessory active, string off, string language) => IsPolish(language)
        ? $"Akcesorium na wędce: {(active == null ? "brak" : active.NameIn(language))}. Załóż: {GearCommand} <id>, zdejmij: {GearCommand} {off}. " +
            "Akcesoria robi się na stole do pracy z drewnem:"
        : $"Accessory on your rod: {(active == null ? "none" : active.NameIn(language))}. Put on with {GearCommand} <id>, take off with " +
            $"{GearCommand} {off}. Accessories are made at the Woodworking Bench:";

    /// <summary>
    /// Status priority is on the rod, then carried, then the recipe. An active accessory that is
    /// also carried shows only "on the rod", and the teacher and cost appear only when the
    /// accessory is neither active nor carried.
    /// </summary>
    public static string GearListLine(Accessory accessory, int carried, bool active, string language)
    {
        var polish = IsPolish(language);
        // The same catalog-wide teacher is named for every accessory line.
        var teacher = AccessoryCatalog.Teacher.NameIn(language);
        var status = active ? polish ? "na wędce" : "on the rod"
            : carried > 0 ? polish ? "masz przy sobie" : "you carry it"
            : polish ? $"przepisu uczy {teacher}: {CostOf(accessory.Cost, language)}" : $"{teacher} teaches the recipe: {CostOf(accessory.Cost, language)}";
        return $"- {accessory.Id}: {accessory.NameIn(language)} - {accessory.DescriptionIn(language)} ({status})";
    }

    /// <summary>
    /// known is a preformatted list inserted as given.
    /// </summary>
    public static string GearUnknown(string id, string known, string language) => IsPolish(language)
        ? $"Nie ma akcesorium '{id}'. Dostępne: {known}."
        : $"There is no accessory '{id}'. There are: {known}.";

    public static string GearNotCarried(Accessory accessory, string language) => IsPolish(language)
        ? $"Nie masz przy sobie: {accessory.NameIn(language)}. Robi się je na stole do pracy z drewnem."
        : $"You do not carry a {accessory.NameIn(language)}. It is made at the Woodworking Bench.";

    public static string GearPutOn(Accessory accessory, string language) => IsPolish(language)
        ? $"Na wędce: {accessory.NameIn(language)} - {accessory.DescriptionIn(language)}."
        : $"On your rod: the {accessory.NameIn(language)} - {accessory.DescriptionIn(language)}.";

    public static string GearTakenOff(bool hadOne, string language) => IsPolish(language)
        ? hadOne ? "Akcesorium zdjęte z wędki." : "Na wędce nie ma akcesorium."
        : hadOne ? "Accessory taken off the rod." : "There is no accessory on your rod.";

    public static string StatusGear(Accessory active, string language) => IsPolish(language)
        ? active != null ? $"Akcesorium: {active.NameIn(language)} - {active.DescriptionIn(language)}." : "Akcesorium: brak."
        : active != null ? $"Accessory: {active.NameIn(language)} - {active.DescriptionIn(language)}." : "Accessory: none.";

    /// <summary>
    /// Shared with CodexHeader; the completion suffix with the bonus points appears only when
    /// complete is true. For example, known 7, total 7, complete and points 5 give "&lt;region&gt;:
    /// 7/7, complete: +5 quality".
    /// </summary>
    public static string CodexRegionLine(BiomeTable table, int known, int total, bool complete, int points, string language) =>
        $"{Messages.RegionName(table, language)}: {known}/{total}" +
        (complete ? IsPolish(language) ? $", komplet: +{points} do jakości" : $", complete: +{points} quality" : string.Empty);

    /// <summary>
    /// Both languages add the note that the Legendary fish does not count toward completion.
    /// </summary>
    public static string CodexHeader(BiomeTable table, int known, int total, bool complete, int points, string language) => IsPolish(language)
        ? "Kodeks - " + CodexRegionLine(table, known, total, complete, points, language) + ". Legendarna ryba nie jest potrzebna do kompletu."
        : "Codex - " + CodexRegionLine(table, known, total, complete, points, language) + ". The Legendary fish is not needed to complete it.";

    /// <summary>
    /// Catches, best quality and first-catch date come straight from the stored CodexEntry and are
    /// printed in their default string form.
    /// </summary>
    public static string CodexKnown(LootEntry entry, CodexEntry codex, string language) => IsPolish(language)
        ? $"- {Messages.NameOf(entry, language)} ({Messages.RarityName(entry.Rarity, language)}): połowów {codex.Catches}, najlepsza jakość {codex.BestQuality}, pierwszy {codex.FirstCaught}"
        : $"- {Messages.NameOf(entry, language)} ({Messages.RarityName(entry.Rarity, language)}): {codex.Catches} catches, best quality {codex.BestQuality}, first on {codex.FirstCaught}";

    /// <summary>
    /// An uncaught species hides its name but still shows its rarity in the requested language.
    /// </summary>
    public static string CodexUnknown(LootEntry entry, string language) =>
        $"- ??? ({Messages.RarityName(entry.Rarity, language)})";

    public static string CodexUnknownRegion(string name, string known, string language) => IsPolish(language)
        ? $"Nie ma regionu '{name}'. Regiony: {known}."
        : $"There is no region '{name}'. Regions: {known}.";

    public static string CodexNoTable(string language) => IsPolish(language)
        ? "W tym regionie nie ma tabeli połowów. Podaj region albo 'all'."
        : "This region has no catch table. Name a region, or 'all'.";

    public static string CodexAllHeader(int species, string language) => IsPolish(language)
        ? $"Kodeks - gatunków złowionych: {species}. Regiony:"
        : $"Codex - species caught: {species}. Regions:";

    /// <summary>
    /// threshold is only printed here; whether a catch counts as a trophy is decided elsewhere.
    /// </summary>
    public static string NoTrophies(int threshold, string language) => IsPolish(language)
        ? $"Nie masz jeszcze trofeów. Trofeum to perfekcyjny połów (jakość {threshold}+) rzadkiej albo legendarnej ryby."
        : $"You have no trophies yet. A trophy is a Perfect catch (quality {threshold}+) of a Rare or Legendary fish.";

    public static string TrophiesHeader(int count, string language) => IsPolish(language)
        ? $"Sala trofeów ({count}):"
        : $"Trophy hall ({count}):";

    public static string TrophyLine(string fishName, Trophy trophy, string regionName, string language) => IsPolish(language)
        ? $"- {fishName}: jakość {trophy.Quality}, {trophy.Date}, {regionName}"
        : $"- {fishName}: quality {trophy.Quality}, {trophy.Date}, {regionName}";

    public static string TopAnglersHeader(string language) =>
        IsPolish(language) ? "Najlepsi wędkarze:" : "Best anglers:";

    /// <summary>
    /// place is printed as given, so the caller decides whether ranking starts at 1.
    /// </summary>
    public static string TopAnglerLine(int place, string name, int level, int species, int trophies, string language) => IsPolish(language)
        ? $"{place}. {name} - poziom {level}, gatunków {species}, trofeów {trophies}"
        : $"{place}. {name} - level {level}, {species} species, {trophies} trophies";

    public static string NoAnglersYet(string language) =>
        IsPolish(language) ? "Nikt jeszcze nic nie złowił." : "Nobody has caught anything yet.";

    public static string FirstCatchersHeader(string language) =>
        IsPolish(language) ? "Pierwsi łowcy legendarnych ryb:" : "First to land each Legendary fish:";

    /// <summary>
    /// Both languages use the same layout, so language is not consulted.
    /// </summary>
    public static string FirstCatcherLine(string fishName, string player, string date, string language) =>
        $"- {fishName}: {player}, {date}";

    public static string FirstCatcherNone(string fishName, string language) =>
        IsPolish(language) ? $"- {fishName}: jeszcze nikt" : $"- {fishName}: nobody yet";

    /// <summary>
    /// An empty owned list returns the short "none (0/total)" line; otherwise each seal is listed
    /// with its name and its effects.
    /// </summary>
    public static string StatusSeals(List<SealDefinition> owned, int total, string language)
    {
        var polish = IsPolish(language);
        if (owned.Count == 0)
        {
            return polish ? $"Pieczęcie: brak (0/{total})." : $"Seals: none (0/{total}).";
        }

        var parts = new List<string>();
        foreach (var seal in owned)
        {
            parts.Add(SealCatalog.NameOf(seal, polish) + " (" + SealCatalog.EffectsOf(seal, polish, false) + ")");
        }
        // The set suffix appears only when the owned count equals total and the catalog has a set
        // bonus; with 3 of 4 seals owned, the line ends after the seal list with no set text.
        var set = owned.Count == total && SealCatalog.HasSetBonus
            ? (polish ? " Komplet: " : " The set: ") + SealCatalog.SetName(polish) + ", " + SealCatalog.SetMultiplierText(polish) + "."
            : string.Empty;
        return $"{(polish ? "Pieczęcie" : "Seals")} {owned.Count}/{total}: {string.Join("; ", parts)}.{set}";
    }

    public static string NoPole(string language) =>
        IsPolish(language) ? "Nie masz wędki w ekwipunku." : "You carry no fishing pole.";

    public static string InventoryUnreadable(string language) =>
        IsPolish(language) ? "Nie udało się odczytać twojego ekwipunku." : "Your inventory could not be read.";

    /// <summary>
    /// names is inserted as given, in either language.
    /// </summary>
    public static string GearMigrated(string names, string language) =>
        IsPolish(language) ? $"Wędki i akcesoria są teraz przedmiotami. Za to, co miałeś kupione, dostajesz: {names}."
            : $"Rods and accessories are items now. For what you had bought you receive: {names}.";

    /// <summary>
    /// A null onHook shows none/brak; off is the token the player types to clear the bait.
    /// </summary>
    public static string BaitListHeader(BaitDefinition onHook, string off, string language) => IsPolish(language)
        ? $"Przynęta na haczyku: {(onHook == null ? "brak" : onHook.LabelIn(language))}. Wybierz: {BaitCommand} <id> albo {BaitCommand} {off}:"
        : $"Bait on your hook: {(onHook == null ? "none" : onHook.LabelIn(language))}. Pick one with {BaitCommand} <id>, or {BaitCommand} {off}:";

    public static string BaitListLine(BaitDefinition bait, int owned, string language) => IsPolish(language)
        ? $"- {bait.Id}: {bait.LabelIn(language)} - {bait.DescriptionIn(language)} (masz {owned})"
        : $"- {bait.Id}: {bait.LabelIn(language)} - {bait.DescriptionIn(language)} (you carry {owned})";

    public static string UnknownBait(string id, string language) => IsPolish(language)
        ? $"Nie ma przynęty '{id}'. {BaitCommand} wypisze wszystkie."
        : $"No bait '{id}'. Use {BaitCommand} to list them.";

    /// <summary>
    /// Without a catch table, the raw region string replaces the localized name and the line notes
    /// that base-game fishing applies.
    /// </summary>
    public static string StatusRegion(string region, BiomeTable table, bool isNight, bool isBloodMoon, string language)
    {
        var name = table == null ? region : Messages.RegionName(table, language);
        return IsPolish(language)
            ? $"Region: {name}, {DayOrNight(isNight, language)}{(isBloodMoon ? ", Krwawy Księżyc" : "")}" +
              (table == null ? "; brak tabeli połowów (łowienie jak w podstawowej grze)." : ".")
            : $"Region: {name}, {DayOrNight(isNight, language)}{(isBloodMoon ? ", Blood Moon" : "")}" +
              (table == null ? "; no catch table (base game fishing)." : ".");
    }

    /// <summary>
    /// Minutes use format F0, so 12.6 prints as 13; the count of remaining catches is shown only
    /// when limited is true.
    /// </summary>
    public static string LegendarySpotActive(double minutesLeft, int catchesLeft, bool limited, string language) => IsPolish(language)
        ? $"Gdzieś w tym regionie jest legendarne łowisko, jeszcze przez {minutesLeft:F0} min" + (limited ? $"; zostało w nim połowów: {catchesLeft}." : ".")
        : $"A legendary spot is somewhere in this region for another {minutesLeft:F0} min" + (limited ? $", with {catchesLeft} catch(es) left in it." : ".");

    public static string LegendarySpotWithBloodMoon(string language) => IsPolish(language)
        ? "Legendarne łowisko tego regionu pojawia się z Krwawym Księżycem."
        : "The legendary spot of this region appears with the Blood Moon.";

    public static string LegendarySpotNoPlaces(string language) => IsPolish(language)
        ? "Nie znam jeszcze żadnego łowiska w tym regionie; połów tu ryby, a legendarne łowisko będzie mogło się pojawić."
        : "No fishing spot of this region is known yet; fish here and a legendary spot can appear.";

    /// <summary>
    /// Also rounded to whole minutes with F0.
    /// </summary>
    public static string LegendarySpotDue(double minutes, string language) => IsPolish(language)
        ? $"Następne legendarne łowisko tego regionu pojawi się za {minutes:F0} min."
        : $"The next legendary spot of this region is due in {minutes:F0} min.";

    /// <summary>
    /// Lists the legend's requirements in a fixed order: rod tier and bait always, then night or
    /// day, Blood Moon, full streak and minimum quality when each applies.
    /// </summary>
    public static string LegendNeeds(LootEntry entry, BaitDefinition bait, string language)
    {
        var polish = IsPolish(language);
        // Without a bait definition, the entry's raw bait string is shown; with one, its label and
        // the command that selects it.
        var baitLabel = bait == null ? entry.Bait : $"{bait.LabelIn(language)} ({BaitCommand} {bait.Id})";
        var needs = new List<string>();
        needs.Add(polish ? $"wędki poziomu {entry.MinRodTier}" : $"rod tier {entry.MinRodTier}");
        needs.Add(polish ? "przynęty: " + baitLabel : "bait " + baitLabel);
        // A time that is neither Night nor Day adds no time requirement.
        if (entry.Time == CatchTime.Night)
        {
            needs.Add(polish ? "nocy" : "night");
        }
        if (entry.Time == CatchTime.Day)
        {
            needs.Add(polish ? "dnia" : "day");
        }
        if (entry.BloodMoon)
        {
            needs.Add(polish ? "Krwawego Księżyca" : "a Blood Moon");
        }
        if (entry.FullStreak)
        {
            needs.Add(polish ? "pełnej serii" : "a full streak");
        }
        // A minimum quality of zero or below is treated as no requirement and left out.
        if (entry.MinQuality > 0)
        {
            needs.Add(polish ? $"jakości połowu {entry.MinQuality}+" : $"catch quality {entry.MinQuality}+");
        }
        var name = Messages.NameOf(entry, language);
        return polish
            ? $"Legenda tych wód: {name} - bierze tylko na legendarnym łowisku i wymaga: {string.Join(", ", needs)}."
            : $"Legend of these waters: {name} - bites only in a legendary spot, and needs {string.Join(", ", needs)}.";
    }

    public static string StatusBait(BaitDefinition bait, int owned, string language)
    {
        // With no bait selected, the line points the player to the bait list instead of showing a
        // count.
        if (bait == null)
        {
            return IsPolish(language) ? "Przynęta: brak (.fish bait wypisze wszystkie)." : "Bait: none (.fish bait lists them).";
        }
        return IsPolish(language)
            ? $"Przynęta: {bait.LabelIn(language)} - {bait.DescriptionIn(language)}; masz {owned}."
            : $"Bait: {bait.LabelIn(language)} - {bait.DescriptionIn(language)}; you carry {owned}.";
    }

    /// <summary>
    /// A toNext of 0 is treated as the maximum level, and the next-level text is replaced
    /// accordingly.
    /// </summary>
    public static string StatusLevel(int level, long xp, long toNext, int qualityPoints, string language) => IsPolish(language)
        ? $"Poziom wędkarza {level} ({xp} PD, {(toNext == 0 ? "poziom maksymalny" : toNext + " PD do następnego poziomu")}); " +
          $"+{qualityPoints} do jakości za poziom."
        : $"Angler level {level} ({xp} XP, {(toNext == 0 ? "maximum level" : toNext + " XP to the next level")}); " +
          $"+{qualityPoints} quality from level.";

    /// <summary>
    /// A null next rod means the current tier is the best there is; otherwise the next rod's name
    /// and its teacher are shown.
    /// </summary>
    public static string StatusRod(int tier, int qualityPoints, RodItem next, string language)
    {
        var current = Rods.NameOf(tier, language);
        return IsPolish(language)
            ? $"Wędka: {current} (poziom {tier}, +{qualityPoints} do jakości). " + (next == null
                ? "Lepszej nie ma."
                : $"Następna: {next.NameIn(language)}, przepisu uczy {next.Teacher.NameIn(language)}, stół do pracy z drewnem.")
            : $"Rod: {current} (tier {tier}, +{qualityPoints} quality). " + (next == null
                ? "There is none better."
                : $"Next: {next.NameIn(language)}, {next.Teacher.NameIn(language)} teaches the recipe, Woodworking Bench.");
    }

    public static string StatusStreak(int streak, int qualityPoints, string language) => IsPolish(language)
        ? $"Seria: {streak} połowów (+{qualityPoints} do jakości)."
        : $"Streak: {streak} catches (+{qualityPoints} quality).";

    public static string NoCatchYet(string language) =>
        IsPolish(language) ? "W tej sesji nie było jeszcze połowu." : "No catch yet this session.";

    public static string LastAttemptEscaped(string language) =>
        IsPolish(language) ? "Ostatnia próba: ryba uciekła." : "Last attempt: the fish got away.";

    /// <summary>
    /// secondsAfterBite is printed with two decimals, so 0.4567 becomes "0.46".
    /// </summary>
    public static string LastCatch(CatchResult result, float secondsAfterBite, string language) => IsPolish(language)
        ? $"Ostatni połów: {Messages.Catch(result, language)} Zacięcie {secondsAfterBite:F2} s po braniu."
        : $"Last catch: {Messages.Catch(result, language)} Hooked {secondsAfterBite:F2}s after the bite.";
}
