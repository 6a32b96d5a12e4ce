/*
 * Builds and parses the tagged chat text that server and client exchange, along with the ".fish"
 * commands the client sends. Each server message starts with a fixed bracketed tag and continues
 * with fields split by '|'; inside a field, ';' separates records and '~' separates a record's own
 * fields. Each tagged message has a Build method and a TryParse that reverses it; the command
 * builders only produce text. Most TryParse methods compare the tag ordinally, demand an exact
 * field count and return false otherwise. Clean and CleanRecord strip separators from free text so
 * the counts hold. The class holds no state beyond constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DeepRising.Shared
{
    public static class Protocol
    {
        public const string HelloPrefix = "[DeepRising:hello] ";
        public const string ProbeInventoryMarker = "[DeepRising:probe-inventory]";
        private const string HelloSuffix = " - this server runs DeepRising; the matching client module is required.";

        // After the version the hello may carry the server's settings, up to the dash that
        // opens the suffix. A server older than that puts nothing after the version.
        private const string SettingsEnd = "-";
        /// <summary>
        /// Without settings the version is followed directly by the suffix, which opens with a
        /// space and a lone dash, so TryParseHello still stops at that space and HelloSettings
        /// finds nothing.
        /// </summary>
        public static string BuildHello(string serverVersion)
        {
            return HelloPrefix + serverVersion + HelloSuffix;
        }

        /// <summary>
        /// The version must hold no space, since TryParseHello stops at the first one, and settings
        /// must not contain a lone '-' word, since HelloSettings stops collecting there.
        /// </summary>
        public static string BuildHello(string serverVersion, string settings)
        {
            return HelloPrefix + serverVersion + " " + settings + HelloSuffix;
        }

        // Every new server cares about the language, so its command carries one.
        private const string BaitsCommand = ".fish baits ";
        public const string WholeList = "all";
        public const string English = "en";
        public const string Polish = "pl";
        public const string OnHookOnly = "hook";

        public static string BuildBaitListCommand(string language)
        {
            // With English this gives ".fish baits all en".
            return BaitsCommand + WholeList + " " + language;
        }

        public static string BuildBaitOnHookCommand(string language)
        {
            // With Polish this gives ".fish baits hook pl".
            return BaitsCommand + OnHookOnly + " " + language;
        }
        public const string BaitChoiceCommand = ".fish bait ";
        public const string RodCommand = ".fish rod";
        public const string NoBait = "off";
        private const string BaitOnHookPrefix = "[DeepRising:hook] ";
        private const string BaitLinePrefix = "[DeepRising:bait] ";
        public const string BaitListEnd = "[DeepRising:baits-end]";
        private const char FieldSeparator = '|';
        private const int BaitFields = 5;

        /// <summary>
        /// Writes the entry in the five-field form TrySplit reads, or the word off when the hook is
        /// empty.
        /// </summary>
        public static string BuildBaitOnHook(BaitListEntry? bait)
        {
            return BaitOnHookPrefix + (bait.HasValue ? Join(bait.Value) : NoBait);
        }

        // True also when nothing is on the hook.
        public static bool TryParseBaitOnHook(string message, out BaitListEntry? bait)
        {
            bait = null;
            if (message == null || !message.StartsWith(BaitOnHookPrefix, StringComparison.Ordinal)) return false;
            // The body is trimmed before the comparison with off, so trailing whitespace after the
            // tag does not hide the empty case.
            var body = message.Substring(BaitOnHookPrefix.Length).Trim();
            if (body == NoBait) return true;
            if (!TrySplit(body, out var entry)) return false;
            bait = entry;
            return true;
        }

        public static string BuildBaitLine(BaitListEntry bait)
        {
            return BaitLinePrefix + Join(bait);
        }

        public static bool TryParseBaitLine(string message, out BaitListEntry entry)
        {
            entry = default(BaitListEntry);
            if (message == null || !message.StartsWith(BaitLinePrefix, StringComparison.Ordinal)) return false;
            // Unlike the hook message, the body here is not trimmed before splitting.
            return TrySplit(message.Substring(BaitLinePrefix.Length), out entry);
        }

        public const string GearChoiceCommand = ".fish gear ";
        private const string GearOnRodPrefix = "[DeepRising:gear-on] ";
        private const string GearLinePrefix = "[DeepRising:gear] ";
        private const string BannerPrefix = "[DeepRising:banner] ";
        private const string SearchAreaPrefix = "[DeepRising:area] ";
        public const string SchoolAreaPrefix = "school:";
        private const int AreaFields = 5;

        public static string BuildGearOnRod(BaitListEntry? accessory)
        {
            // Gear reuses the bait entry layout and the off marker, so the same Join and TrySplit
            // serve both.
            return GearOnRodPrefix + (accessory.HasValue ? Join(accessory.Value) : NoBait);
        }

        // True also when nothing is on the rod.
        public static bool TryParseGearOnRod(string message, out BaitListEntry? accessory)
        {
            accessory = null;
            if (message == null || !message.StartsWith(GearOnRodPrefix, StringComparison.Ordinal)) return false;
            var body = message.Substring(GearOnRodPrefix.Length).Trim();
            if (body == NoBait) return true;
            if (!TrySplit(body, out var entry)) return false;
            accessory = entry;
            return true;
        }

        public static string BuildGearLine(BaitListEntry accessory)
        {
            return GearLinePrefix + Join(accessory);
        }

        public static bool TryParseGearLine(string message, out BaitListEntry entry)
        {
            entry = default(BaitListEntry);
            if (message == null || !message.StartsWith(GearLinePrefix, StringComparison.Ordinal)) return false;
            return TrySplit(message.Substring(GearLinePrefix.Length), out entry);
        }

        public static string BuildBanner(string text)
        {
            return BannerPrefix + text;
        }

        public static bool TryParseBanner(string message, out string text)
        {
            text = null;
            if (message == null || !message.StartsWith(BannerPrefix, StringComparison.Ordinal)) return false;
            text = message.Substring(BannerPrefix.Length);
            // Text after the tag is kept as written; an empty remainder returns false, with text
            // set to the empty string.
            return text.Length > 0;
        }

        private const string WaterNearPrefix = "[DeepRising:water-near] ";
        private const int NoWater = -1;
        private const string WaterPlacesPrefix = "[DeepRising:water] ";
        private const string WaterOtherPlacesPrefix = "[DeepRising:water-not] ";
        private const string WaterFishPrefix = "[DeepRising:water-fish] ";
        public const string WaterOutlinesEnd = "[DeepRising:waters-end]";
        private const int WaterPlacesFields = 4;
        private const int WaterFishFields = 3;
        private const char CornerSeparator = ';';
        private const char CoordinateSeparator = ',';
        private const int CoordinatesPerCorner = 2;
        public const int WaterPlacesPerLine = 36;

        // An outline goes in lines that each carry only their own corners.
        public static string BuildWaterPlaces(int water, int regionSlot, WaterType kind,
            IReadOnlyList<float> xs, IReadOnlyList<float> zs, int from, int count, bool others = false)
        {
            // Invariant culture keeps the minus sign and digits the same whatever locale either
            // side runs.
            var cult = CultureInfo.InvariantCulture;
            var points = new List<string>();
            // The loop stops at from + count or at the end of xs, whichever comes first, so a last
            // chunk may be short. zs is read at the same indices and needs at least as many
            // entries as xs. Each corner is rounded to whole units, so (12.6, -3.4) is written
            // 13,-3.
            for (int i = from; i < from + count && i < xs.Count; i++)
                points.Add(Math.Round(xs[i]).ToString(cult) + CoordinateSeparator + Math.Round(zs[i]).ToString(cult));
            // The layout is water|regionSlot|kind|corners, with corners separated by ';'; others
            // only swaps the tag.
            return (others ? WaterOtherPlacesPrefix : WaterPlacesPrefix)
                + string.Join(FieldSeparator.ToString(), water.ToString(cult), regionSlot.ToString(cult), ((int)kind).ToString(cult),
                    string.Join(CornerSeparator.ToString(), points));
        }

        public static bool TryParseWaterPlaces(string message, out int water, out int regionSlot, out WaterType kind,
            out float[] xs, out float[] zs, out bool others)
        {
            water = regionSlot = 0;
            kind = WaterType.Shallow;
            xs = zs = null;
            // others is decided first so that the prefix length removed below matches the tag that
            // was found. The two tags differ right after "water", so neither matches the other.
            others = message != null && message.StartsWith(WaterOtherPlacesPrefix, StringComparison.Ordinal);
            if (message == null || (!others && !message.StartsWith(WaterPlacesPrefix, StringComparison.Ordinal))) return false;
            var cult = CultureInfo.InvariantCulture;
            var fields = message.Substring((others ? WaterOtherPlacesPrefix : WaterPlacesPrefix).Length)
                .Trim().Split(FieldSeparator);
            if (fields.Length != WaterPlacesFields || !int.TryParse(fields[0], out water) || !int.TryParse(fields[1], out regionSlot) || !int.TryParse(fields[2], out int rawKind)) return false;
            // Empty entries are dropped, so a line with no corners parses to two empty arrays and
            // still returns true.
            var corners = fields[3].Split(new[] { CornerSeparator }, StringSplitOptions.RemoveEmptyEntries);
            var xList = new float[corners.Length];
            var zList = new float[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                var axes = corners[i].Split(CoordinateSeparator);
                // Each corner needs exactly an x and a z. One bad corner rejects the whole line
                // and leaves xs and zs null.
                if (axes.Length != CoordinatesPerCorner || !float.TryParse(axes[0], NumberStyles.Float, cult, out xList[i]) || !float.TryParse(axes[1], NumberStyles.Float, cult, out zList[i])) return false;
            }
            // The number is cast without a range check, so an unknown value comes through as an
            // undefined WaterType.
            kind = (WaterType)rawKind;
            xs = xList;
            zs = zList;
            return true;
        }

        public static string BuildWaterNear(WaterType? water)
        {
            // No water is written as -1, giving "[DeepRising:water-near] -1"; otherwise the enum's
            // number follows the tag.
            return WaterNearPrefix + (water.HasValue ? (int)water.Value : NoWater);
        }

        public static bool TryParseWaterNear(string message, out WaterType? water)
        {
            water = null;
            if (message == null || !message.StartsWith(WaterNearPrefix, StringComparison.Ordinal)) return false;
            if (!int.TryParse(message.Substring(WaterNearPrefix.Length).Trim(), out int kind)) return false;
            // Only -1 maps back to null; any other integer, including one outside the enum,
            // becomes a value.
            if (kind != NoWater) water = (WaterType)kind;
            return true;
        }

        public static string BuildWaterFish(int regionSlot, WaterType water, IEnumerable<string> items)
        {
            // Items are joined with ';' without cleaning, so an item must contain neither '|' nor
            // ';'.
            return WaterFishPrefix + string.Join(FieldSeparator.ToString(),
                regionSlot.ToString(), ((int)water).ToString(), string.Join(RecordSeparator.ToString(), items));
        }

        public static bool TryParseWaterFish(string message, out int regionSlot, out WaterType water, out string[] items)
        {
            regionSlot = 0;
            water = WaterType.Shallow;
            items = null;
            if (message == null || !message.StartsWith(WaterFishPrefix, StringComparison.Ordinal)) return false;
            var fields = message.Substring(WaterFishPrefix.Length).Trim().Split(FieldSeparator);
            if (fields.Length != WaterFishFields || !int.TryParse(fields[0], out regionSlot) || !int.TryParse(fields[1], out int kind)) return false;
            water = (WaterType)kind;
            // Empty entries are dropped, so an empty list arrives as an empty array, not null.
            items = fields[2].Split(new[] { RecordSeparator }, StringSplitOptions.RemoveEmptyEntries);
            return true;
        }

        public static string BuildSearchArea(string region, float x, float z, float radius, string legendItem)
        {
            var cult = CultureInfo.InvariantCulture;
            // F0 writes whole units, so 123.6 becomes 124. region and legendItem go in unchanged
            // and must not contain '|'.
            return SearchAreaPrefix + string.Join(FieldSeparator.ToString(),
                region, x.ToString("F0", cult), z.ToString("F0", cult), radius.ToString("F0", cult), legendItem);
        }

        public static bool TryParseSearchArea(string message, out string region, out float x, out float z,
            out float radius, out string legendItem)
        {
            region = null;
            legendItem = null;
            x = z = radius = 0f;
            if (message == null || !message.StartsWith(SearchAreaPrefix, StringComparison.Ordinal)) return false;
            var fields = message.Substring(SearchAreaPrefix.Length).Trim().Split(FieldSeparator);
            var cult = CultureInfo.InvariantCulture;
            if (fields.Length != AreaFields
                || !float.TryParse(fields[1], NumberStyles.Float, cult, out x)
                || !float.TryParse(fields[2], NumberStyles.Float, cult, out z)
                || !float.TryParse(fields[3], NumberStyles.Float, cult, out radius)) return false;
            // The text fields are assigned only after all three numbers parse, so on false region
            // and legendItem stay null.
            region = fields[0];
            legendItem = fields[4];
            return true;
        }

        private static string Join(BaitListEntry bait)
        {
            // Id and Item are written unchanged and must not contain '|', or the line no longer
            // splits into five fields. Label and Description pass through Clean.
            return string.Join(FieldSeparator.ToString(),
                bait.Id, bait.Owned, bait.Item, Clean(bait.Label), Clean(bait.Description));
        }

        private static bool TrySplit(string text, out BaitListEntry entry)
        {
            entry = default(BaitListEntry);
            var fields = text.Split(FieldSeparator);
            // Exactly five fields are required and the second must be an integer; the text fields
            // are taken as they come.
            if (fields.Length != BaitFields || !int.TryParse(fields[1], out var owned)) return false;
            entry = new BaitListEntry
            {
                Id = fields[0],
                Owned = owned,
                Item = fields[2],
                Label = fields[3],
                Description = fields[4]
            };
            return true;
        }

        private const string CodexCommand = ".fish codexdata ";
        private const string CodexRegionPrefix = "[DeepRising:cx-region] ";
        private const string CodexFishPrefix = "[DeepRising:cx-fish] ";
        public const string CodexEnd = "[DeepRising:cx-end]";
        private const char RecordSeparator = ';';
        private const char RecordFieldSeparator = '~';
        private const int CodexRegionFields = 6;
        private const int CodexFishFields = 9;
        private const string True = "1";
        private const string False = "0";
        /// <summary>
        /// The cap is counted in UTF-8 bytes over the joined records only; the tag, biome and '|'
        /// come on top of it.
        /// </summary>
        private const int MaxCodexRecordBytes = 380;

        public static string BuildCodexCommand(string language)
        {
            return CodexCommand + language;
        }

        public static string BuildCodexRegion(CodexRegionEntry region)
        {
            // Completeness travels as 1 or 0. Only Name is cleaned, so Biome must not hold '|'.
            return CodexRegionPrefix + string.Join(FieldSeparator.ToString(),
                region.Biome, Clean(region.Name), region.Known, region.Total, region.Complete ? True : False, region.BonusPoints);
        }

        public static bool TryParseCodexRegion(string message, out CodexRegionEntry region)
        {
            region = default(CodexRegionEntry);
            if (message == null || !message.StartsWith(CodexRegionPrefix, StringComparison.Ordinal)) return false;
            var fields = message.Substring(CodexRegionPrefix.Length).Split(FieldSeparator);
            // Known, total and bonus must be integers. The fifth field is compared rather than
            // parsed, so anything other than exactly 1 reads as not complete.
            if (fields.Length != CodexRegionFields || !int.TryParse(fields[2], out int known) || !int.TryParse(fields[3], out int total) || !int.TryParse(fields[5], out int bonus)) return false;
            region = new CodexRegionEntry
            {
                Biome = fields[0],
                Name = fields[1],
                Known = known,
                Total = total,
                Complete = fields[4] == True,
                BonusPoints = bonus
            };
            return true;
        }

        // A region's every fish, split so each message stays under the length cap.
        public static List<string> BuildCodexFishLines(string biome, IEnumerable<CodexFishEntry> fish)
        {
            var lines = new List<string>();
            var records = new StringBuilder();
            foreach (var entry in fish)
            {
                // Each fish is nine '~' fields. Only Name and Needs are cleaned, a null
                // FirstCaught becomes empty, and rarity travels as its number.
                var record = string.Join(RecordFieldSeparator.ToString(), entry.Id, entry.Item, CleanRecord(entry.Name),
                    (int)entry.Rarity, entry.Catches, entry.BestQuality, entry.FirstCaught ?? string.Empty,
                    entry.TrophyQuality, CleanRecord(entry.Needs));
                // The buffer is flushed when its bytes plus the new record plus one separator
                // would pass the cap. With 300 bytes buffered and a 90-byte record, 300 + 90 + 1 =
                // 391 > 380, so the 300 bytes go out and the record starts a new line. The Length
                // test means a single record above the cap still goes out alone on its own line.
                if (records.Length > 0 && Encoding.UTF8.GetByteCount(records.ToString()) + Encoding.UTF8.GetByteCount(record) + 1 > MaxCodexRecordBytes)
                {
                    lines.Add(CodexFishPrefix + biome + FieldSeparator + records);
                    records.Clear();
                }
                // The separator goes only between records, never before the first one on a line.
                if (records.Length > 0) records.Append(RecordSeparator);
                records.Append(record);
            }
            // An empty fish sequence yields an empty list and no lines.
            if (records.Length > 0) lines.Add(CodexFishPrefix + biome + FieldSeparator + records);
            return lines;
        }

        public static bool TryParseCodexFish(string message, out string biome, out List<CodexFishEntry> fish)
        {
            biome = null;
            fish = null;
            if (message == null || !message.StartsWith(CodexFishPrefix, StringComparison.Ordinal)) return false;
            var text = message.Substring(CodexFishPrefix.Length);
            int separator = text.IndexOf(FieldSeparator);
            // separator <= 0 rejects both a message with no '|' and an empty biome.
            if (separator <= 0) return false;
            biome = text.Substring(0, separator);
            fish = new List<CodexFishEntry>();
            // Empty parts are not removed, so an empty records field or a doubled ';' fails the
            // nine-field test.
            foreach (var part in text.Substring(separator + 1).Split(RecordSeparator))
            {
                var fields = part.Split(RecordFieldSeparator);
                // One malformed record returns false, but fish keeps the records added before it.
                // FirstCaught comes back as an empty string, not null, when none was sent.
                if (fields.Length != CodexFishFields
                    || !int.TryParse(fields[3], out int rarity) || !int.TryParse(fields[4], out int catches)
                    || !int.TryParse(fields[5], out int best) || !int.TryParse(fields[7], out int trophy)) return false;
                fish.Add(new CodexFishEntry
                {
                    Id = fields[0],
                    Item = fields[1],
                    Name = fields[2],
                    Rarity = (FishRarity)rarity,
                    Catches = catches,
                    BestQuality = best,
                    FirstCaught = fields[6],
                    TrophyQuality = trophy,
                    Needs = fields[8]
                });
            }
            return true;
        }

        private const string PageCommand = ".fish pagedata ";
        private const string PageRowPrefix = "[DeepRising:pg-row] ";
        public const string PageEnd = "[DeepRising:pg-end]";
        private const int PageRowFields = 8;

        public static string BuildPageCommand(string language)
        {
            return PageCommand + language;
        }

        public static string BuildPageRow(PageRow row)
        {
            // All text fields are cleaned and only Style travels as a number, so a row always
            // splits into exactly eight fields.
            return PageRowPrefix + string.Join(FieldSeparator.ToString(),
                Clean(row.Page), (int)row.Style, Clean(row.Icon), Clean(row.First), Clean(row.Second), Clean(row.Third),
                Clean(row.Button), Clean(row.Command));
        }

        public static bool TryParsePageRow(string message, out PageRow row)
        {
            row = default(PageRow);
            if (message == null || !message.StartsWith(PageRowPrefix, StringComparison.Ordinal)) return false;
            var fields = message.Substring(PageRowPrefix.Length).Split(FieldSeparator);
            // The body is not trimmed, and Style is cast without a range check.
            if (fields.Length != PageRowFields || !int.TryParse(fields[1], out int style)) return false;
            row = new PageRow
            {
                Page = fields[0],
                Style = (PageRowStyle)style,
                Icon = fields[2],
                First = fields[3],
                Second = fields[4],
                Third = fields[5],
                Button = fields[6],
                Command = fields[7]
            };
            return true;
        }

        public const string NamedIconPrefix = "icon:";

        private const string CellCommand = ".fish celldata ";
        private const string CellInfoPrefix = "[DeepRising:cell] ";
        private const int CellInfoFields = 2;

        public static string BuildCellCommand(string language)
        {
            return CellCommand + language;
        }

        public static string BuildCellInfo(string iconItem, IEnumerable<string> lines)
        {
            var cleanLines = new List<string>();
            // Lines are stripped of all three separators, so ';' can act as the line break and '|'
            // only splits off the icon.
            foreach (var line in lines) cleanLines.Add(CleanRecord(line));
            return CellInfoPrefix + Clean(iconItem) + FieldSeparator
                + string.Join(RecordSeparator.ToString(), cleanLines);
        }

        public static bool TryParseCellInfo(string message, out string iconItem, out string text)
        {
            iconItem = null;
            text = null;
            if (message == null || !message.StartsWith(CellInfoPrefix, StringComparison.Ordinal)) return false;
            var fields = message.Substring(CellInfoPrefix.Length).Split(FieldSeparator);
            // Exactly two fields are expected: the icon item and the joined lines.
            if (fields.Length != CellInfoFields) return false;
            iconItem = fields[0];
            // "Depth 3" and "Cold" travel as "Depth 3;Cold" and come back as "Depth 3" and "Cold"
            // on two lines.
            text = fields[1].Replace(RecordSeparator, '\n');
            return true;
        }

        // A paragraph never carries the record or field separator, so the value a tier or a
        // requirement contributes cannot end the line it is carried on early.
        private static string CleanRecord(string text)
        {
            return (text ?? string.Empty).Replace(FieldSeparator, ' ')
                .Replace(RecordSeparator, ' ').Replace(RecordFieldSeparator, ' ');
        }

        private static string Clean(string text)
        {
            return (text ?? string.Empty).Replace(FieldSeparator, ' ');
        }

        private const string HaulStartPrefix = "[DeepRising:haul] ";
        public const string HaulCalledOff = "[DeepRising:haul-off]";
        private const string HaulAnswerCommand = ".fish haul ";
        private const int HaulFields = 10;
        private const string ExactNumber = "R";
        public const string HaulPartMore = "more";
        public const string HaulPartLast = "done";

        // Every number is written exactly, so the client that checks the script runs the
        // same game that made it rather than a rounded copy of it.
        public static string BuildHaulStart(HaulGameRules rules, string fishItem, string hint,
            string pullLabel, string letGoLabel)
        {
            var cult = CultureInfo.InvariantCulture;
            // The order is seed, seconds, slack, zone, fish speed, time limit, then the four
            // cleaned texts; TryParseHaulStart reads the same positions.
            return HaulStartPrefix + string.Join(FieldSeparator.ToString(),
                rules.Seed.ToString(cult), rules.Seconds.ToString(ExactNumber, cult),
                rules.SlackSeconds.ToString(ExactNumber, cult), rules.Zone.ToString(ExactNumber, cult),
                rules.FishSpeed.ToString(ExactNumber, cult), rules.TimeLimit.ToString(ExactNumber, cult),
                Clean(fishItem), Clean(hint), Clean(pullLabel), Clean(letGoLabel));
        }

        public static bool TryParseHaulStart(string message, out HaulGameRules rules, out string fishItem,
            out string hint, out string pullLabel, out string letGoLabel)
        {
            rules = null;
            fishItem = hint = pullLabel = letGoLabel = null;
            if (message == null || !message.StartsWith(HaulStartPrefix, StringComparison.Ordinal)) return false;
            var fields = message.Substring(HaulStartPrefix.Length).Split(FieldSeparator);
            var cult = CultureInfo.InvariantCulture;
            const NumberStyles Floating = NumberStyles.Float;
            // The seed accepts plain digits only, with no sign or spaces. The floats accept what R
            // writes, exponent forms included.
            if (fields.Length != HaulFields
                || !uint.TryParse(fields[0], NumberStyles.None, cult, out uint seed)
                || !float.TryParse(fields[1], Floating, cult, out float seconds)
                || !float.TryParse(fields[2], Floating, cult, out float slack)
                || !float.TryParse(fields[3], Floating, cult, out float zone)
                || !float.TryParse(fields[4], Floating, cult, out float speed)
                || !float.TryParse(fields[5], Floating, cult, out float limit)) return false;
            rules = new HaulGameRules
            {
                Seed = seed,
                Seconds = seconds,
                SlackSeconds = slack,
                Zone = zone,
                FishSpeed = speed,
                TimeLimit = limit
            };
            // The four text fields come back as written, untrimmed.
            fishItem = fields[6];
            hint = fields[7];
            pullLabel = fields[8];
            letGoLabel = fields[9];
            return true;
        }

        public static bool TryParseHello(string message, out string serverVersion)
        {
            serverVersion = null;
            if (message == null || !message.StartsWith(HelloPrefix, StringComparison.Ordinal)) return false;
            var rest = message.Substring(HelloPrefix.Length);
            var split = rest.IndexOf(' ');
            // The version runs to the first space, or is the whole remainder when there is none;
            // an empty version returns false.
            serverVersion = split < 0 ? rest : rest.Substring(0, split);
            return serverVersion.Length > 0;
        }

        public static string HelloSettings(string hello)
        {
            // Returns an empty string, not null, when the text is not a hello.
            if (hello == null || !hello.StartsWith(HelloPrefix, StringComparison.Ordinal)) return string.Empty;
            var words = new System.Collections.Generic.List<string>();
            // Field 0 is the version; later words are collected until the lone '-'. "1.4 a=1 b=2 -
            // this server…" gives "a=1 b=2", and a hello without settings gives an empty string.
            var fields = hello.Substring(HelloPrefix.Length).Split(' ');
            for (int i = 1; i < fields.Length && fields[i] != SettingsEnd; i++) words.Add(fields[i]);
            return string.Join(" ", words);
        }

        // The answer is a run of steps written space-separated; the last part ends the script.
        public static string BuildHaulAnswer(string steps, bool last)
        {
            // With steps "x y" and last false, this gives ".fish haul more x y".
            return HaulAnswerCommand + (last ? HaulPartLast : HaulPartMore) + " " + steps;
        }
    }
}
