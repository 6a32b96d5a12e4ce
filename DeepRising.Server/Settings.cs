/*
 * Binds every setting of the mod to one BepInEx configuration file and passes the values on to the
 * server code that reads them. Bind must run first. It creates the file and binds every entry.
 * Through BindGear it reads the gear numbers once into CustomItemRegistry. It sets the start-only
 * switches on FrameTimings and PrefabCloner, then calls Apply. Apply copies the entries into the
 * shared balance instances, clamping some of them, and publishes those instances to
 * Progression.Levels and the static Current fields. Reload re-reads the file and runs Apply again,
 * so only values that pass through Apply or the properties below follow a reload.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using DeepRising.CustomItems;
using DeepRising.Probe;
using DeepRising.Shared;

namespace DeepRising.Server;

// The mod's settings, created with the defaults when the file does not exist.
internal static class Settings
{
    /// <summary>
    /// Section names that group the keys in the file. An entry is found by its section and key
    /// together, so changing one of these strings binds a new entry with its default, and the value
    /// already stored under the old section is no longer read.
    /// </summary>
    private const string FishingSection = "Fishing";
    private const string LegendarySection = "Legendary";
    private const string QualitySection = "Quality";
    private const string ProgressionSection = "Progression";
    private const string BrewsSection = "Brews";
    private const string SealsSection = "Seals";
    private const string GearSection = "Gear";
    private const string MonstersSection = "DeepMonsters";
    private const string SchoolsSection = "Schools";
    private const string WatersSection = "Waters";
    private const string ServantsSection = "Servants";
    /// <summary>
    /// Texts appended directly to the gear descriptions in BindGear; each starts with a space
    /// because it follows the description's own last sentence.
    /// </summary>
    private const string PerTier = " One value for each tier, first to third, separated by commas.";
    private const string AtStart = " Read when the server starts; the client module is told on joining.";

    private const string DebugSection = "Debug";
    /// <summary>
    /// Default of the FallbackBiome entry. Per that entry's description, it is the name of a
    /// region's catch table.
    /// </summary>
    private const string DefaultFallbackBiome = "FarbaneWoods";

    /// <summary>
    /// Set once in Bind and kept for Reload. Every entry below is null until Bind has run, so any
    /// property or Reload used before Bind throws a NullReferenceException.
    /// </summary>
    private static ConfigFile _file;
    private static ConfigEntry<float> _baseFishChance;
    private static ConfigEntry<float> _weakCatchJunkChance;
    private static ConfigEntry<float> _perfectReactionSeconds;
    private static ConfigEntry<float> _maxReactionSeconds;
    private static ConfigEntry<float> _minBiteDelaySeconds;
    private static ConfigEntry<float> _maxBiteDelaySeconds;
    private static ConfigEntry<int> _spotCatches;
    private static ConfigEntry<float> _spotRespawnSeconds;
    private static ConfigEntry<float> _placedSpotRestSeconds;
    private static ConfigEntry<int> _legendarySpotIntervalMinutes;
    private static ConfigEntry<int> _legendarySpotDurationMinutes;
    private static ConfigEntry<int> _legendaryAnnounceMinutes;
    private static ConfigEntry<int> _legendarySearchRadius;
    private static ConfigEntry<bool> _legendarySealsEnabled;
    /// <summary>
    /// Read in two ways: live through the SealSetMultiplier property, and copied once into the
    /// GearBalance in BindGear. After a Reload the property returns the new value while the
    /// GearBalance keeps the one read at start.
    /// </summary>
    private static ConfigEntry<float> _sealSetMultiplier;
    private static ConfigEntry<int> _hookAccuracyMaxPoints;
    private static ConfigEntry<int> _streakPointsPerCatch;
    private static ConfigEntry<int> _streakMaxPoints;
    private static ConfigEntry<int> _perfectCatchThreshold;
    private static ConfigEntry<int> _anglerMaxLevel;
    private static ConfigEntry<float> _anglerXpMultiplier;
    private static ConfigEntry<int> _xpPerLevelBase;
    private static ConfigEntry<int> _xpPerLevelGrowth;
    private static ConfigEntry<int> _codexBiomeBonusPoints;
    private static ConfigEntry<string> _fallbackBiome;
    private static ConfigEntry<FishRarity> _servantRarityCap;
    private static ConfigEntry<bool> _logFishingEvents;
    private static ConfigEntry<bool> _dumpFishingPrefabs;
    private static ConfigEntry<string> _dumpPrefabChain;
    private static ConfigEntry<bool> _probeRadiationZone;
    private static ConfigEntry<bool> _probeCommands;
    private static ConfigEntry<bool> _buffReport;
    private static ConfigEntry<bool> _traceFile;
    /// <summary>
    /// Only read in Bind, where its value is handed to PrefabCloner.ShareSourceAsset, so a Reload
    /// does not change the cloner.
    /// </summary>
    private static ConfigEntry<bool> _clonesShareSourceAsset;

    /// <summary>
    /// Shared instances whose references never change. Apply overwrites their fields in place, so
    /// any code that holds one of them sees the new values after a Reload without fetching it
    /// again.
    /// </summary>
    public static readonly FishingBalance Balance = new();
    public static readonly ProgressionBalance Leveling = new();
    public static readonly DeepMonsterBalance Monsters = new();
    public static readonly SchoolBalance SchoolValues = new();
    public static readonly WaterBalance WaterValues = new();

    /// <summary>
    /// Entries bound later in Bind. Apply copies them into Leveling, Monsters, SchoolValues and
    /// WaterValues.
    /// </summary>
    private static ConfigEntry<int> _levelsPerQualityPoint;
    private static ConfigEntry<int> _maxLevelQualityPoints;
    private static ConfigEntry<int> _longerReactionLevel;
    private static ConfigEntry<float> _longerReactionFactor;
    private static ConfigEntry<int> _easierPerfectLevel;
    private static ConfigEntry<int> _legendaryNewsLevel;
    private static ConfigEntry<int> _waterSenseLevel;
    private static ConfigEntry<int> _easierPerfectThreshold;
    private static ConfigEntry<float> _deepMonsterChance;
    private static ConfigEntry<int> _deepMonsterLevel;
    private static ConfigEntry<int> _deepMonsterXp;
    private static ConfigEntry<bool> _schoolsEnabled;
    private static ConfigEntry<int> _schoolIntervalMinutes;
    private static ConfigEntry<float> _schoolAppearChance;
    private static ConfigEntry<int> _schoolDurationMinutes;
    private static ConfigEntry<float> _schoolRarityShift;
    private static ConfigEntry<int> _schoolMapLevel;
    private static ConfigEntry<int> _deepWaterPlaces;
    private static ConfigEntry<string> _silverWaterRegions;

    /// <summary>
    /// Returned as stored in the file, with no trimming or check against the known tables.
    /// </summary>
    public static string FallbackBiome => _fallbackBiome.Value;
    public static FishRarity ServantRarityCap => _servantRarityCap.Value;
    public static bool LogFishingEvents => _logFishingEvents.Value;
    /// <summary>
    /// Negative values are read as 0, which the entry defines as no limit, so SpotCatches = -3
    /// behaves like 0.
    /// </summary>
    public static int SpotCatches => Math.Max(0, _spotCatches.Value);
    /// <summary>
    /// Negative times are read as 0 here and in SpotRespawnSeconds.
    /// </summary>
    public static float PlacedSpotRestSeconds => Math.Max(0, _placedSpotRestSeconds.Value);
    public static float SpotRespawnSeconds => Math.Max(0, _spotRespawnSeconds.Value);
    /// <summary>
    /// Floored at one minute, so 0 or a negative value reads as 1. An interval of 0 therefore gives
    /// a legendary spot every minute, not never.
    /// </summary>
    public static int LegendarySpotIntervalMinutes => Math.Max(1, _legendarySpotIntervalMinutes.Value);
    public static int LegendarySpotDurationMinutes => Math.Max(1, _legendarySpotDurationMinutes.Value);
    /// <summary>
    /// Floored at 0 rather than 1, because 0 is a meaningful value for the announcement.
    /// </summary>
    public static int LegendaryAnnounceMinutes => Math.Max(0, _legendaryAnnounceMinutes.Value);
    /// <summary>
    /// A radius below 1 reads as 1, so the map circle always has some size.
    /// </summary>
    public static int LegendarySearchRadius => Math.Max(1, _legendarySearchRadius.Value);
    public static int CodexBiomeBonusPoints => Math.Max(0, _codexBiomeBonusPoints.Value);
    public static bool LegendarySealsEnabled => _legendarySealsEnabled.Value;
    /// <summary>
    /// Passed through unclamped, unlike most numeric properties here.
    /// </summary>
    public static float SealSetMultiplier => _sealSetMultiplier.Value;

    // Developer settings.
    public static bool DumpFishingPrefabs => _dumpFishingPrefabs.Value;

    // Names of prefabs whose components are logged in full, the prefabs they
    // refer to in turn, and so on.
    public static string DumpPrefabChain => _dumpPrefabChain.Value;
    /// <summary>
    /// These developer properties read their entry on each access, so after a Reload they return
    /// the file's new value.
    /// </summary>
    public static bool ProbeRadiationZone => _probeRadiationZone.Value;
    public static bool ProbeCommands => _probeCommands.Value;
    public static bool BuffReport => _buffReport.Value;
    public static bool TraceFile => _traceFile.Value;

    /// <summary>
    /// Binds all entries from the file at path, then runs the dependent steps in order. BindGear
    /// needs _sealSetMultiplier, and Apply needs every entry bound, so both come after the
    /// bindings.
    /// </summary>
    public static void Bind(string path)
    {
        // With saveOnInit the file is written as soon as it is constructed. Each entry then
        // appears with its default when Bind first creates it.
        _file = new ConfigFile(path, saveOnInit: true);

        _baseFishChance = _file.Bind(FishingSection, "BaseFishChance", 0.75f,
            "Chance of a fish (instead of junk) after a hook inside the window.");
        _weakCatchJunkChance = _file.Bind(FishingSection, "WeakCatchJunkChance", 0.15f,
            "Extra chance of junk on a Weak catch.");
        _perfectReactionSeconds = _file.Bind(FishingSection, "PerfectReactionSeconds", 0.35f,
            "A hook this soon after the bite (or sooner) gets full accuracy. Includes the player's ping.");
        _maxReactionSeconds = _file.Bind(FishingSection, "MaxReactionSeconds", 1.2f,
            "Accuracy falls to zero at this time after the bite; later the fish escapes.");
        _minBiteDelaySeconds = _file.Bind(FishingSection, "MinBiteDelaySeconds", 4.0f, "Shortest wait for a bite.");
        _maxBiteDelaySeconds = _file.Bind(FishingSection, "MaxBiteDelaySeconds", 12.0f, "Longest wait for a bite.");
        _spotCatches = _file.Bind(FishingSection, "SpotCatches", 5,
            "How many fish one fishing spot gives before it disappears. 1 is the base game; 0 means no limit.");
        _spotRespawnSeconds = _file.Bind(FishingSection, "SpotRespawnSeconds", 3f,
            "How long after a catch the spot reappears in the same place, while it has catches left.");
        _placedSpotRestSeconds = _file.Bind(FishingSection, "PlacedSpotRestSeconds", 720f,
            "In regions where the game has no fishing spots (Gloomrot) the mod keeps spots of its own. How long one of them stays away after it was fished out.");
        _legendarySpotIntervalMinutes = _file.Bind(LegendarySection, "LegendarySpotIntervalMinutes", 120,
            "How often a legendary fishing spot appears in each region that has a legendary fish. The one of a Blood Moon fish appears with the Blood Moon instead.");
        _legendarySpotDurationMinutes = _file.Bind(LegendarySection, "LegendarySpotDurationMinutes", 30,
            "How long a legendary spot stays when nobody lands its fish.");
        _legendaryAnnounceMinutes = _file.Bind(LegendarySection, "LegendaryAnnounceMinutes", 5,
            "How long before it appears a legendary spot is announced in chat; 0 announces it only when it is there.");
        _legendarySearchRadius = _file.Bind(LegendarySection, "LegendarySearchRadius", 160,
            "Radius in metres of the circle the client module draws on the map for a legendary spot; the spot is somewhere inside it.");
        _legendarySealsEnabled = _file.Bind(LegendarySection, "LegendarySealsEnabled", true,
            "Whether the first catch of a Legendary fish gives its family's Seal, a small bonus that stays for good. Off also takes the bonus from players who have a Seal, until it is on again.");
        _sealSetMultiplier = _file.Bind(LegendarySection, "SealSetMultiplier", 1.5f,
            "By how much the Seals of a player who has all four are multiplied. 1 or less gives nothing for the set. Read when the server starts.");
        // Stored as the FishRarity enum, so the file holds the name of a member of that enum.
        _servantRarityCap = _file.Bind(ServantsSection, "ServantRarityCap", FishRarity.Rare,
            "The rarest fish servants bring back from their missions; rarer ones are taken out of what a mission can give, so that they are fished for by hand. Rare or Legendary leaves the missions as the game has them.");
        // Kept in the Fishing section even though it is bound here among the legendary and servant
        // entries.
        _fallbackBiome = _file.Bind(FishingSection, "FallbackBiome", DefaultFallbackBiome,
            "Catches use the table named after the player's world region (FarbaneWoods, DunleyFarmlands, ...). In a region without a table this one is used; leave empty to keep the base game's fishing there.");

        // Quality entries, copied into Balance by Apply without any clamping.
        _hookAccuracyMaxPoints = _file.Bind(QualitySection, "HookAccuracyMaxPoints", 60,
            "Quality points for a hook in the centre of the window.");
        _streakPointsPerCatch = _file.Bind(QualitySection, "StreakPointsPerCatch", 2,
            "Quality points per catch in a row without an escape.");
        _streakMaxPoints = _file.Bind(QualitySection, "StreakMaxPoints", 10, "Cap on streak points.");
        _perfectCatchThreshold = _file.Bind(QualitySection, "PerfectCatchThreshold", 90,
            "Quality needed for a Perfect catch.");

        // Progression entries, copied into Leveling by Apply. Only some of them are clamped there.
        _anglerMaxLevel = _file.Bind(ProgressionSection, "AnglerMaxLevel", 100, "Highest angler level.");
        _anglerXpMultiplier = _file.Bind(ProgressionSection, "AnglerXpMultiplier", 1f, "Multiplier on all angler XP.");
        _xpPerLevelBase = _file.Bind(ProgressionSection, "XpPerLevelBase", 50,
            "XP for the next level is XpPerLevelBase + level * XpPerLevelGrowth. Levels are derived from total XP, so changing this re-levels everyone.");
        _xpPerLevelGrowth = _file.Bind(ProgressionSection, "XpPerLevelGrowth", 10, "See XpPerLevelBase.");
        _codexBiomeBonusPoints = _file.Bind(ProgressionSection, "CodexBiomeBonusPoints", 5,
            "Quality points in a region for a player who has caught every species of it but the Legendary one.");

        _logFishingEvents = _file.Bind(DebugSection, "LogFishingEvents", false,
            "Log every step of the fishing loop to the BepInEx log.");
        _dumpFishingPrefabs = _file.Bind(DebugSection, "DumpFishingPrefabs", false,
            "On world load, write the game's fishing prefabs (BepInEx/DeepRising.probe.txt) and every item with how it is obtained (BepInEx/DeepRising.items.txt).");
        _dumpPrefabChain = _file.Bind(DebugSection, "DumpPrefabChain", string.Empty,
            "On world load, write every component of these prefabs (names separated by commas) and of the prefabs they refer to, to BepInEx/DeepRising.chain.txt. For the mod's development.");
        // Only the value is kept; the entry itself is not stored. A Reload therefore cannot switch
        // frame timings on or off.
        FrameTimings.Enabled = _file.Bind(DebugSection, "FrameTimings", false,
            "For the mod's development: writes to the log the server frames in which the mod took long or the whole frame was long, and every minute how long each part of the mod takes. Read when the server starts.").Value;
        // Sends each timing line to the plugin's logger at info level. It is set only here, once
        // per Bind.
        FrameTimings.Log = line => Plugin.Logger.LogInfo(line);
        _probeCommands = _file.Bind(DebugSection, "ProbeCommands", false,
            "For the mod's development: allows the research commands (.fishprobe: test items, unlocks, effects, servant timers, verify and more) to admins. Some of them change characters and the world for good.");
        _buffReport = _file.Bind(DebugSection, "BuffReport", false,
            "For the mod's development: writes to the log what the server holds of the buffs of the mod, 30 s after start and a few seconds after each player joins.");
        _traceFile = _file.Bind(DebugSection, "TraceFile", false,
            "For the mod's development or a bug report: writes each step of registering the mod's items to BepInEx/DeepRising.trace.txt as it happens, so the last line survives a crash of the server. Read when the server starts.");
        _probeRadiationZone = _file.Bind(DebugSection, "ProbeRadiationZone", false,
            "On world load, put the zone of a legendary spot's radiation down at the middle of the world, to see in the log that the game takes it and that a save leaves it out. For the mod's development.");

        // The level-based entries are bound after the Debug section. The order of the Bind calls
        // does not affect Apply, which runs only after all of them.
        _levelsPerQualityPoint = _file.Bind(ProgressionSection, "LevelsPerQualityPoint", 10,
            "An angler gets one catch quality point for every this many levels.");
        _maxLevelQualityPoints = _file.Bind(ProgressionSection, "MaxLevelQualityPoints", 10,
            "Cap on the quality points of the angler level.");
        _longerReactionLevel = _file.Bind(ProgressionSection, "LongerReactionLevel", 20,
            "From this angler level on there is more time to hook a bite.");
        _longerReactionFactor = _file.Bind(ProgressionSection, "LongerReactionFactor", 1.1f,
            "By how much the time to hook a bite (MaxReactionSeconds) is multiplied from LongerReactionLevel on.");
        _easierPerfectLevel = _file.Bind(ProgressionSection, "EasierPerfectLevel", 60,
            "From this angler level on a Perfect catch needs less quality.");
        _easierPerfectThreshold = _file.Bind(ProgressionSection, "EasierPerfectThreshold", 85,
            "Quality needed for a Perfect catch from EasierPerfectLevel on, if that is less than PerfectCatchThreshold.");
        _waterSenseLevel = _file.Bind(ProgressionSection, "WaterSenseLevel", 10,
            "From this angler level on a player sees where deep and silver water is: its outlines on the map, and what water they stand at by the bait slot. Below it only the cast says what water it landed in. 1 shows everybody.");
        _legendaryNewsLevel = _file.Bind(ProgressionSection, "LegendaryNewsLevel", 100,
            "From this angler level on a player is told of legendary spots: the news in chat and on the screen, and the search area on the map. Below it they hear nothing of them, though they can still fish at one they find. 1 tells everybody.");

        // Monster entries, copied raw into Monsters by Apply and published as
        // DeepMonsterBalance.Current.
        _deepMonsterChance = _file.Bind(MonstersSection, "DeepMonsterChance", 0.03f,
            "Chance that a hooked catch is a group of monsters from the deep instead, in a region whose catch table has them (\"deepMonsters\" in loot_tables.json). A bait can multiply it. 0 for no monsters.");
        _deepMonsterLevel = _file.Bind(MonstersSection, "DeepMonsterLevel", 80,
            "The angler level from which monsters come up, and from which the tainted bait can be used.");
        _deepMonsterXp = _file.Bind(MonstersSection, "DeepMonsterXp", 250, "Angler XP for beating a group.");

        // School entries. Apply clamps the interval, the duration and the two chances before
        // publishing them.
        _schoolsEnabled = _file.Bind(SchoolsSection, "RoamingSchoolsEnabled", true,
            "One school of fish roams the world. Every so often it may come to one water, in any region: for a while that water's fishing spots give rarer fish and do not run out. When it leaves, those spots are gone with it.");
        _schoolIntervalMinutes = _file.Bind(SchoolsSection, "RoamingSchoolIntervalMinutes", 30,
            "How often it is decided whether the school comes.");
        _schoolAppearChance = _file.Bind(SchoolsSection, "SchoolAppearChance", 0.5f,
            "The chance, each time it is decided, that the school comes (0.5 = every other time).");
        _schoolDurationMinutes = _file.Bind(SchoolsSection, "SchoolDurationMinutes", 10,
            "How long the school stays in the water it came to.");
        _schoolRarityShift = _file.Bind(SchoolsSection, "SchoolRarityShift", 0.05f,
            "Chance moved out of Common fish into rarer ones for a catch in the school (0.05 = 5 points), as the catch grade does.");
        _schoolMapLevel = _file.Bind(SchoolsSection, "SchoolMapLevel", 40,
            "The angler level from which the school shows on the map.");

        // Water entries. Apply floors the place count at 1 and turns the region list into
        // WaterBalance's parsed form.
        _deepWaterPlaces = _file.Bind(WatersSection, "DeepWaterPlaces", 13,
            "The game knows no depth of water, only how large a water is. A water with this many places for fishing spots or more is deep water; fish whose entry in loot_tables.json says \"water\": \"Deep\" bite only there.");
        _silverWaterRegions = _file.Bind(WatersSection, "SilverWaterRegions", "SilverlightHills",
            "The regions, by the names of their catch tables and separated by commas, whose deep waters are silver water; fish with \"water\": \"Silver\" bite only there.");

        // Must follow the binding of _sealSetMultiplier, whose value goes into the GearBalance
        // built there.
        BindGear();

        // Bound after the gear numbers, and its value is set on PrefabCloner before Apply runs.
        _clonesShareSourceAsset = _file.Bind(DebugSection, "ClonesShareSourceAsset", false,
            "For the mod's development: the buffs of brews and seals are left with the asset of the potion they are cloned from. Read when the server starts.");
        PrefabCloner.ShareSourceAsset = _clonesShareSourceAsset.Value;

        // Runs last, so every entry it reads exists, and the balance instances are filled before
        // Bind returns.
        Apply();
    }

    // The numbers of the brews, the Seals, the fishing poles, the reel, the
    // bone float and the magnet, read when the server starts. A value that does
    // not parse keeps the default and says so in the log as a warning.
    private static void BindGear()
    {
        // Three comma-separated values, first to third tier. A value that does
        // not match the pattern keeps the default, and the log says so.
        float[] Tiers(string section, string key, string defaults, int count, string description)
        {
            // The defaults string is both the entry's default text and the fallback parsed when
            // the stored text fails.
            var entry = _file.Bind(section, key, defaults, description + PerTier + AtStart);
            // When TryParse reports failure, the default text is parsed instead. The entry in the
            // file keeps the bad text, because nothing writes to entry.Value here, so the warning
            // repeats on every start until the file is edited.
            if (!GearBalance.TryParse(entry.Value, count, out var values))
            {
                Plugin.Logger.LogWarning($"{key} = \"{entry.Value}\" is not {count} numbers separated by commas; using {defaults}.");
                GearBalance.TryParse(defaults, count, out values);
            }

            // Values are returned as parsed, without the floor at zero that One applies.
            return values;
        }

        // One value, never below zero.
        float One(string section, string key, float value, string description) =>
            Math.Max(0f, _file.Bind(section, key, value, description + AtStart).Value);

        // Built once and handed to CustomItemRegistry. BindGear runs only from Bind, so these
        // numbers stay as read at start across any Reload. Brews and Seals both use the keys
        // HuntYieldBonus and BloodDrainReduction, but in different sections, so they are separate
        // entries. Every single value passes through One, which reads a negative as 0, so
        // MagnetJunkFactor = -1 becomes 0.
        CustomItemRegistry.SetGearBalance(new GearBalance
        {
            BrewDurationMinutes = Tiers(BrewsSection, "DurationMinutes", "30, 60, 120", 3, "How long a brew lasts, in minutes."),
            BrewEssenceAmount = Tiers(BrewsSection, "EssenceAmount", "30, 60, 100", 3, "How much Blood Essence a brew takes to make, beside its fish."),
            BrewYieldBonus = Tiers(BrewsSection, "HuntYieldBonus", "0.1, 0.2, 0.3", 3, "Brew of the Hunt: resource yield, as a fraction (0.1 is +10%)."),
            BrewBloodDrainReduction = Tiers(BrewsSection, "BloodDrainReduction", "0.1, 0.2, 0.3", 3, "Brew of Blood: by how much blood drains slower, as a fraction (0.1 is -10%)."),
            BrewSunResistance = Tiers(BrewsSection, "ShadowSunResistance", "25, 50, 75", 3, "Brew of Shadow: sun resistance, in points."),
            BrewHolyResistance = Tiers(BrewsSection, "ShadowHolyResistance", "25, 50, 100", 3, "Brew of Shadow: holy resistance, in points."),
            BrewGarlicResistance = Tiers(BrewsSection, "ShadowGarlicResistance", "25, 50, 1000", 3, "Brew of Shadow: garlic resistance, in points; 1000 or more reads as immunity."),
            BrewPowerBonus = Tiers(BrewsSection, "SlaughterPowerBonus", "0.05, 0.1, 0.15", 3, "Brew of Slaughter: physical and spell power, as a fraction (0.05 is +5%)."),
            SealYieldBonus = One(SealsSection, "HuntYieldBonus", 0.05f, "Seal of the Hunt: resource yield, as a fraction (0.05 is +5%)."),
            SealBloodDrainReduction = One(SealsSection, "BloodDrainReduction", 0.05f, "Seal of Blood: by how much blood drains slower, as a fraction."),
            SealResistance = One(SealsSection, "ShadowResistance", 10f, "Seal of Shadow: sun, holy, garlic and silver resistance, in points."),
            SealPowerBonus = One(SealsSection, "SlaughterPowerBonus", 0.03f, "Seal of Slaughter: physical and spell power, as a fraction."),
            SealSetMultiplier = _sealSetMultiplier.Value,
            RodQualityPoints = Tiers(GearSection, "RodQualityPoints", "5, 10, 15", 3, "Catch quality points of the Iron, Silk and Blood Fishing Pole."),
            ReelBiteDelayFactor = One(GearSection, "ReelBiteDelayFactor", 0.7f, "Reel: the wait for a bite, as a share of the usual wait (0.7 is 30% shorter)."),
            ReelHaulFactor = One(GearSection, "ReelHaulFactor", 0.7f, "Reel: the haul of a fish that has one, as a share of its usual length (0.7 is 30% shorter)."),
            FloatReactionFactor = One(GearSection, "FloatReactionFactor", 1.15f, "Bone Float: the time to hook a bite, as a multiple of the usual time (1.15 is 15% longer)."),
            MagnetJunkFactor = One(GearSection, "MagnetJunkFactor", 2f, "Magnet: how many times as often a catch is junk."),
        }, null);
    }

    /// <summary>
    /// Re-reads the file into the existing entries and copies them out again. It needs Bind to have
    /// run. The gear numbers, FrameTimings.Enabled and PrefabCloner.ShareSourceAsset keep their
    /// start values.
    /// </summary>
    public static void Reload()
    {
        _file.Reload();
        Apply();
    }

    /// <summary>
    /// Copies the current entry values into the shared balance instances and publishes them. It is
    /// called from Bind and from Reload.
    /// </summary>
    private static void Apply()
    {
        // The fishing numbers are copied exactly as the file holds them; nothing here compares
        // MinBiteDelaySeconds with MaxBiteDelaySeconds or PerfectReactionSeconds with
        // MaxReactionSeconds.
        Balance.BaseFishChance = _baseFishChance.Value;
        Balance.WeakCatchJunkChance = _weakCatchJunkChance.Value;
        Balance.PerfectReactionSeconds = _perfectReactionSeconds.Value;
        Balance.MaxReactionSeconds = _maxReactionSeconds.Value;
        Balance.MinBiteDelaySeconds = _minBiteDelaySeconds.Value;
        Balance.MaxBiteDelaySeconds = _maxBiteDelaySeconds.Value;
        Balance.HookAccuracyMaxPoints = _hookAccuracyMaxPoints.Value;
        Balance.StreakPointsPerCatch = _streakPointsPerCatch.Value;
        Balance.StreakMaxPoints = _streakMaxPoints.Value;
        Balance.PerfectCatchThreshold = _perfectCatchThreshold.Value;

        Leveling.MaxLevel = _anglerMaxLevel.Value;
        Leveling.XpMultiplier = _anglerXpMultiplier.Value;
        Leveling.XpPerLevelBase = _xpPerLevelBase.Value;
        Leveling.XpPerLevelGrowth = _xpPerLevelGrowth.Value;
        // Floored at 1, so 0 or a negative reads as 1, which gives one quality point per level up
        // to MaxLevelQualityPoints.
        Leveling.LevelsPerQualityPoint = Math.Max(1, _levelsPerQualityPoint.Value);
        Leveling.MaxLevelQualityPoints = Math.Max(0, _maxLevelQualityPoints.Value);
        Leveling.LongerReactionLevel = _longerReactionLevel.Value;
        // Only negatives are raised to 0; a factor between 0 and 1 passes through unchanged.
        Leveling.LongerReactionFactor = Math.Max(0, _longerReactionFactor.Value);
        Leveling.EasierPerfectLevel = _easierPerfectLevel.Value;
        Leveling.LegendaryNewsLevel = _legendaryNewsLevel.Value;
        Leveling.WaterSenseLevel = _waterSenseLevel.Value;
        Leveling.EasierPerfectThreshold = _easierPerfectThreshold.Value;
        // The same Leveling instance is assigned on every Apply; the assignment matters only for
        // the first.
        Progression.Levels = Leveling;

        Monsters.Chance = _deepMonsterChance.Value;
        Monsters.AnglerLevel = _deepMonsterLevel.Value;
        Monsters.Xp = _deepMonsterXp.Value;
        // Publishes the shared Monsters instance for readers of DeepMonsterBalance.Current.
        DeepMonsterBalance.Current = Monsters;

        SchoolValues.Enabled = _schoolsEnabled.Value;
        SchoolValues.IntervalMinutes = Math.Max(1, _schoolIntervalMinutes.Value);
        // Both chances are clamped to the range 0 to 1. An AppearChance of 1.5 reads as 1, so the
        // school comes at every decision.
        SchoolValues.AppearChance = Math.Clamp(_schoolAppearChance.Value, 0f, 1f);
        SchoolValues.DurationMinutes = Math.Max(1, _schoolDurationMinutes.Value);
        SchoolValues.RarityShift = Math.Clamp(_schoolRarityShift.Value, 0f, 1f);
        SchoolValues.MapLevel = _schoolMapLevel.Value;
        // Published after all of its fields are set.
        SchoolBalance.Current = SchoolValues;

        // Floored at 1 place. ParseRegions builds the region set anew from the comma-separated
        // text on each Apply.
        WaterValues.DeepWaterPlaces = Math.Max(1, _deepWaterPlaces.Value);
        WaterValues.SilverWaterRegions = WaterBalance.ParseRegions(_silverWaterRegions.Value);
        WaterBalance.Current = WaterValues;
    }
}
