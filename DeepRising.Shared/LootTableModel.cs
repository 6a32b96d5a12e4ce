/*
 * Describes loot tables read from JSON, checks them, and answers the catch questions the tables
 * support. LootTableLoader.Parse turns the JSON text into a LootTableFile.
 * LootTableValidator.Validate walks that file and collects readable error strings instead of
 * throwing. At catch time, FindBiome picks a biome's table, and LootEntry.IsAvailable filters its
 * entries by rod tier, water and time of day; IsLegendaryAttempt adds the conditions a legendary
 * fish needs. HaulOf resolves the haul settings for a fish, which HaulRules turns into the rules
 * of the haul game and a running state.
 */
using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    // One entry of a loot table: a fish or a piece of junk, with what it takes to catch it.
    public sealed class LootEntry
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNamePl { get; set; }
        public FishRarity Rarity { get; set; }
        public string Item { get; set; }
        public CatchTime Time { get; set; }
        public WaterNeed Water { get; set; }
        /// <summary>
        /// Default 1; the validator rejects a negative weight.
        /// </summary>
        public float Weight { get; set; } = 1f;
        public int Quantity { get; set; } = 1;
        public int MinRodTier { get; set; } = 1;

        // Legendary fish only: the bait, the quality, the streak and the blood moon they need.
        public string Bait { get; set; }
        public int MinQuality { get; set; }
        public bool FullStreak { get; set; }
        public bool BloodMoon { get; set; }
        /// <summary>
        /// Default 0.25; the validator requires it to be above 0 and at most 1, but only on
        /// Legendary entries.
        /// </summary>
        public float Chance { get; set; } = 0.25f;
        public List<SpotEffect> SpotEffects { get; set; } = new List<SpotEffect>();
        public List<string> SpotAppearEffects { get; set; } = new List<string>();
        public LegendFight Fight { get; set; }
        public SpotRadiation Radiation { get; set; }

        // The entry's own haul, null takes the rarity's.
        public FishHaul Haul { get; set; }

        /// <summary>
        /// An entry is available only if the rod tier and the water both pass. Then a Night entry
        /// needs night, a Day entry needs daytime, and any other CatchTime value passes at either
        /// time.
        /// </summary>
        public bool IsAvailable(CatchContext context)
        {
            if (context.RodTier < MinRodTier) return false;
            if (!WaterRules.Satisfies(context.Water, Water)) return false;
            if (Time == CatchTime.Night) return context.IsNight;
            // Example: Time = Day with IsNight true gives false || false, so the entry is
            // unavailable; Time = Day with IsNight false gives true.
            return Time != CatchTime.Day || !context.IsNight;
        }

        /// <summary>
        /// The checks run cheapest first and stop at the first failure. A legendary attempt needs a
        /// Legendary entry at a legendary spot that is also available under IsAvailable. It then
        /// needs the minimum quality, a full streak and a blood moon where these are required, and
        /// finally the matching bait.
        /// </summary>
        public bool IsLegendaryAttempt(CatchContext context, int quality)
        {
            if (Rarity != FishRarity.Legendary || !context.IsLegendarySpot || !IsAvailable(context)) return false;
            if (quality < MinQuality) return false;
            if (FullStreak && !context.HasFullStreak) return false;
            if (BloodMoon && !context.IsBloodMoon) return false;
            // With no bait in the context the attempt fails. Otherwise the bait's item is compared
            // with the entry's Bait by ordinal comparison, ignoring case. The validator requires
            // Legendary entries to name a bait.
            return context.Bait != null && string.Equals(context.Bait.Item, Bait, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class SpotEffect
    {
        public string Prefab { get; set; }
        public float Seconds { get; set; } = 4f;
        public int Instances { get; set; } = 1;
    }

    public sealed class FightMonster
    {
        public string Prefab { get; set; }
        public int Count { get; set; } = 1;
    }

    public sealed class LegendFight
    {
        public List<FightWave> Waves { get; set; } = new List<FightWave>();
    }

    public sealed class FightWave
    {
        public float Seconds { get; set; } = 60f;
        public List<FightMonster> Monsters { get; set; } = new List<FightMonster>();
        public List<FightMonster> Hazards { get; set; } = new List<FightMonster>();
        public List<string> Effects { get; set; } = new List<string>();
    }

    public sealed class SpotRadiation
    {
        public string Prefab { get; set; }
        public float Radius { get; set; } = 20f;
    }

    // How one fish is hauled in: its timing and its limits.
    public sealed class FishHaul
    {
        public float Seconds { get; set; } = 10f;
        public float SlackSeconds { get; set; } = 10f;
        /// <summary>
        /// The validator requires a value above 0 and under 1.
        /// </summary>
        public float Zone { get; set; } = 0.26f;
        public float FishSpeed { get; set; } = 0.35f;

        /// <summary>
        /// The validator bounds this to above 0 and at most 120.
        /// </summary>
        public float TimeLimit { get; set; } = 45f;

        // The share of the seconds the haul takes in the sun.
        public float SunFactor { get; set; } = 0.5f;

        // Under this percent of its health the fish is too weak.
        public int MinHealthPercent { get; set; } = 25;

        // Beyond this distance the fish is too far.
        public float Reach { get; set; } = 15f;
    }

    public static class HaulRules
    {
        // In the sun the haul takes the sun factor of its seconds.
        public static float SecondsFor(FishHaul haul, bool inSun)
        {
            // Example: Seconds 10 and SunFactor 0.5 give 5 seconds in the sun and 10 elsewhere.
            // The validator keeps SunFactor in (0, 1], so the sun never lengthens a haul.
            return inSun ? haul.Seconds * haul.SunFactor : haul.Seconds;
        }

        // The rules of the haul's game, its seconds scaled by the gear.
        public static HaulGameRules GameFor(FishHaul haul, bool inSun, uint seed, float gearFactor = 1f)
        {
            // Only Seconds is scaled, first by the sun and then by gearFactor. Example: 10 s, sun
            // 0.5 and gear 1.2 give 6 s. The slack, zone, fish speed and time limit are copied
            // unchanged from the haul.
            return new HaulGameRules
            {
                Seed = seed,
                Seconds = SecondsFor(haul, inSun) * gearFactor,
                SlackSeconds = haul.SlackSeconds,
                Zone = haul.Zone,
                FishSpeed = haul.FishSpeed,
                TimeLimit = haul.TimeLimit
            };
        }

        // `healthShare` 1 is a fresh fish, 0 a spent one.
        public static HaulState StateOf(FishHaul haul, float healthShare, float distance)
        {
            const float Percent = 100f;
            // Weakness is checked before distance, so a weak fish out of reach reports TooWeak.
            // Example: a healthShare of 0.2 gives 20, which is under 25, so the fish is TooWeak.
            if (healthShare * Percent < haul.MinHealthPercent) return HaulState.TooWeak;
            // A distance exactly equal to Reach still counts as Holding.
            return distance > haul.Reach ? HaulState.TooFar : HaulState.Holding;
        }
    }

    public struct CatchContext
    {
        public bool IsNight;
        public bool IsBloodMoon;
        public bool HasFullStreak;
        public bool IsLegendarySpot;
        public BaitDefinition Bait;
        public int RodTier;
        public float RarityShift;
        public WaterType Water;

        public static CatchContext Unrestricted(bool isNight)
        {
            // RodTier is int.MaxValue so that every MinRodTier check passes. The other flags stay
            // false and Bait stays null, so IsLegendaryAttempt fails under this context.
            return new CatchContext { IsNight = isNight, RodTier = int.MaxValue, Water = WaterType.Silver };
        }
    }

    // A biome's general loot table: each rarity rolls its own entries by weight.
    // A rarity with chance 0 never drops there.
    public sealed class BiomeTable
    {
        public string Biome { get; set; }
        // Other names the biome is found by.
        public List<string> Aliases { get; set; } = new List<string>();
        public string DisplayName { get; set; }
        public string DisplayNamePl { get; set; }

        /// <summary>
        /// The validator requires these chances to sum to 1 within 0.001 and to contain no
        /// Legendary key.
        /// </summary>
        public Dictionary<FishRarity, float> RarityChances { get; set; } = new Dictionary<FishRarity, float>();

        public List<LootEntry> Fish { get; set; } = new List<LootEntry>();

        public List<LootEntry> Junk { get; set; } = new List<LootEntry>();

        // The groups of monsters a deep strike can bring up here, each with its weight.
        public List<DeepMonsterGroup> DeepMonsters { get; set; } = new List<DeepMonsterGroup>();
    }

    public sealed class LootTableFile
    {
        /// <summary>
        /// Validate compares SchemaVersion against this value. A file that never sets SchemaVersion
        /// keeps the int default of 0 and fails validation.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; }

        // The haul per rarity, <see cref="LootTableFile.HaulOf"/>'s fallback.
        public Dictionary<FishRarity, FishHaul> Hauls { get; set; } = new Dictionary<FishRarity, FishHaul>();

        // The fallback for a fish the drop entry does not carry its own haul for: the rarity's
        // rules (the drop file sets a haul only on what measures differ for).
        public FishHaul HaulOf(LootEntry fish)
        {
            // An entry's own haul wins. Otherwise the rarity's haul is used, and the result is
            // null when neither exists or Hauls is null.
            if (fish.Haul != null) return fish.Haul;
            FishHaul haul;
            return Hauls != null && Hauls.TryGetValue(fish.Rarity, out haul) ? haul : null;
        }

        public List<BiomeTable> Biomes { get; set; } = new List<BiomeTable>();

        /// <summary>
        /// Returns the first table, in list order, whose name or one of its aliases matches,
        /// ignoring case. Within each table the name is tested before the aliases. Null Aliases are
        /// treated as empty. Returns null when nothing matches.
        /// </summary>
        public BiomeTable FindBiome(string biome)
        {
            foreach (BiomeTable table in Biomes)
            {
                if (string.Equals(table.Biome, biome, StringComparison.OrdinalIgnoreCase)) return table;
                foreach (string alias in table.Aliases ?? new List<string>())
                {
                    if (string.Equals(alias, biome, StringComparison.OrdinalIgnoreCase)) return table;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches only the Fish lists, not Junk, and returns the first id match ignoring case.
        /// Fish ids are unique within a biome but not across biomes, so an id repeated in a later
        /// biome is never found.
        /// </summary>
        public LootEntry FindFish(string id)
        {
            foreach (BiomeTable table in Biomes)
            {
                foreach (LootEntry fish in table.Fish)
                {
                    if (string.Equals(fish.Id, id, StringComparison.OrdinalIgnoreCase)) return fish;
                }
            }
            return null;
        }
    }

    public static class LootTableLoader
    {
        public static LootTableFile Parse(string json)
        {
            // When the parser yields null, an empty LootTableFile stands in. Validate then reports
            // its schema version 0 and its missing biomes.
            return JsonFiles.Parse<LootTableFile>(json) ?? new LootTableFile();
        }
    }

    // The checks a loot table file has to pass: schema, rarity chances that sum to one and have
    // fish behind them, unique ids, and the settings each kind of entry may carry.
    public static class LootTableValidator
    {
        /// <summary>
        /// Float sums such as 0.7 + 0.2 + 0.1 may miss 1 by a tiny amount, so the sum is compared
        /// within this tolerance.
        /// </summary>
        private const float ChanceSumTolerance = 0.001f;
        private const float FullChance = 1f;

        /// <summary>
        /// Adds one message for each bound the haul breaks and never stops early, so all problems
        /// show at once.
        /// </summary>
        private static void ValidateHaul(string label, FishHaul haul, List<string> errors)
        {
            if (haul.Seconds <= 0f) errors.Add($"{label}: seconds of the haul must be above 0");
            if (haul.SlackSeconds <= 0f) errors.Add($"{label}: slackSeconds of the haul must be above 0");
            if (haul.Zone <= 0f || haul.Zone >= 1f) errors.Add($"{label}: zone of the haul must be above 0 and under 1");
            if (haul.FishSpeed < 0f) errors.Add($"{label}: fishSpeed of the haul must be 0 or more");
            if (haul.TimeLimit <= 0f || haul.TimeLimit > 120f) errors.Add($"{label}: timeLimit of the haul must be above 0 and at most 120");
            if (haul.SunFactor <= 0f || haul.SunFactor > 1f) errors.Add($"{label}: sunFactor of the haul must be above 0 and at most 1");
            if (haul.MinHealthPercent < 0 || haul.MinHealthPercent > 99) errors.Add($"{label}: minHealthPercent of the haul must be between 0 and 99");
            if (haul.Reach <= 0f) errors.Add($"{label}: reach of the haul must be above 0");
        }

        // itemExists checks a prefab name against the game's items, null skips the check.
        public static List<string> Validate(LootTableFile file, Func<string, bool> itemExists = null)
        {
            // All problems are collected; an empty list means the file passed.
            List<string> errors = new List<string>();
            foreach (KeyValuePair<FishRarity, FishHaul> hauled in file.Hauls ?? new Dictionary<FishRarity, FishHaul>())
            {
                // A null haul under a rarity key is reported rather than validated, which would
                // dereference it.
                if (hauled.Value == null) errors.Add($"hauls/{hauled.Key}: no haul");
                else ValidateHaul($"hauls/{hauled.Key}", hauled.Value, errors);
            }

            if (file.SchemaVersion != LootTableFile.CurrentSchemaVersion)
            {
                errors.Add($"schemaVersion is {file.SchemaVersion}, expected {LootTableFile.CurrentSchemaVersion}");
            }
            if (file.Biomes == null || file.Biomes.Count == 0)
            {
                errors.Add("no biomes defined");
                // Without biomes there is nothing further to check.
                return errors;
            }

            // Biome names and aliases share one case-insensitive set across all biomes. A name or
            // alias that repeats any earlier name or alias is therefore reported, which keeps
            // FindBiome unambiguous.
            HashSet<string> biomeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BiomeTable table in file.Biomes)
            {
                string where = $"biome '{table.Biome}'";
                if (string.IsNullOrWhiteSpace(table.Biome)) errors.Add("a biome has no name");
                else if (!biomeNames.Add(table.Biome))
                    errors.Add($"{where}: defined more than once");

                foreach (string alias in table.Aliases ?? new List<string>())
                {
                    if (!biomeNames.Add(alias))
                        errors.Add($"{where}: alias '{alias}' is already used by a biome");
                }
                // Fish ids are unique only within this biome, because the set is rebuilt for each
                // table.
                HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                float chanceSum = 0f;
                foreach (KeyValuePair<FishRarity, float> chance in table.RarityChances)
                {
                    if (chance.Key == FishRarity.Legendary)
                        errors.Add($"{where}: Legendary cannot have a rarity chance, it is gated by conditions");
                    if (chance.Value < 0f) errors.Add($"{where}: negative chance for {chance.Key}");
                    chanceSum += chance.Value;
                    // Only a rarity with a positive chance must have fish of that rarity with
                    // positive total weight; a zero-chance rarity may have none.
                    if (chance.Value > 0f && CatchRoller.TotalWeight(table.Fish, chance.Key) <= 0f)
                        errors.Add($"{where}: {chance.Key} has a chance but no fish with weight");
                }
                // Example: 0.6 + 0.3 + 0.0995 = 0.9995 passes, while 0.6 + 0.3 = 0.9 fails.
                if (Math.Abs(chanceSum - FullChance) > ChanceSumTolerance)
                    errors.Add($"{where}: rarity chances sum to {chanceSum}, expected {FullChance}");

                if (table.Junk == null || CatchRoller.TotalWeight(table.Junk, null) <= 0f)
                    errors.Add($"{where}: junk pool is empty");

                // Fish share the biome's id set. Junk receives null, so duplicate junk ids are not
                // reported.
                ValidateEntries(table.Fish, $"{where} fish", ids, itemExists, errors);
                ValidateEntries(table.Junk, $"{where} junk", null, itemExists, errors);
                ValidateMonsters(table.DeepMonsters, where, itemExists, errors);
            }
            return errors;
        }

        /// <summary>
        /// Group ids must be unique within a biome. A monster or loot prefab that is blank is
        /// reported even when prefabExists is null.
        /// </summary>
        private static void ValidateMonsters(List<DeepMonsterGroup> groups, string where, Func<string, bool> prefabExists, List<string> errors)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DeepMonsterGroup group in groups ?? new List<DeepMonsterGroup>())
            {
                string label = $"{where} deep monsters '{group.Id}'";
                if (string.IsNullOrWhiteSpace(group.Id)) errors.Add($"{where}: a group of deep monsters has no id");
                else if (!ids.Add(group.Id)) errors.Add($"{label}: duplicate id");
                if (group.Weight < 0f) errors.Add($"{label}: negative weight");
                if (group.Seconds <= 0f) errors.Add($"{label}: seconds must be above 0");
                if (group.Monsters == null || group.Monsters.Count == 0) errors.Add($"{label}: needs monsters");
                foreach (FightMonster monster in group.Monsters ?? new List<FightMonster>())
                {
                    if (monster.Count < 1) errors.Add($"{label}: count of '{monster.Prefab}' must be at least 1");
                    if (string.IsNullOrWhiteSpace(monster.Prefab) || (prefabExists != null && !prefabExists(monster.Prefab)))
                        errors.Add($"{label}: unknown monster prefab '{monster.Prefab}'");
                }
                foreach (MonsterLoot loot in group.Loot ?? new List<MonsterLoot>())
                {
                    if (string.IsNullOrWhiteSpace(loot.Item) || (prefabExists != null && !prefabExists(loot.Item)))
                        errors.Add($"{label}: unknown loot item prefab '{loot.Item}'");
                    // Example: min 0 fails, and min 2 with max 1 fails; min 1 with max 3 passes.
                    if (loot.Min < 1 || loot.Max < loot.Min) errors.Add($"{label}: loot '{loot.Item}' needs 1 <= min <= max");
                    if (loot.Chance <= 0f || loot.Chance > 1f) errors.Add($"{label}: chance of loot '{loot.Item}' must be above 0 and at most 1");
                }
            }
        }

        /// <summary>
        /// Merges the prefabs of timed spot effects with the appear effects. The result feeds both
        /// the existence check and the test that non-Legendary entries carry no spot effects.
        /// </summary>
        private static List<string> AllSpotEffects(LootEntry entry)
        {
            List<string> prefabs = new List<string>();
            foreach (SpotEffect one in entry.SpotEffects ?? new List<SpotEffect>()) prefabs.Add(one.Prefab);
            prefabs.AddRange(entry.SpotAppearEffects ?? new List<string>());
            return prefabs;
        }

        private static void ValidateEntries(List<LootEntry> entries, string where, HashSet<string> uniqueIds, Func<string, bool> itemExists, List<string> errors)
        {
            // A missing list is not an error here; for junk, the pool check in Validate reports
            // it.
            if (entries == null) return;
            foreach (LootEntry entry in entries)
            {
                string label = $"{where} '{entry.Id}'";
                if (string.IsNullOrWhiteSpace(entry.Id)) errors.Add($"{where}: entry without id");
                else if (uniqueIds != null && !uniqueIds.Add(entry.Id)) errors.Add($"{label}: duplicate id");
                if (entry.Weight < 0f) errors.Add($"{label}: negative weight");
                if (entry.Quantity < 1) errors.Add($"{label}: quantity must be at least 1");
                if (entry.MinRodTier < 1) errors.Add($"{label}: minRodTier must be at least 1");
                // Only Legendary entries may carry bait, conditions, spot effects, a fight,
                // radiation and a chance. Any other rarity carrying one of the gated settings is
                // reported by the else branch below.
                if (entry.Rarity == FishRarity.Legendary)
                {
                    if (string.IsNullOrWhiteSpace(entry.Bait)) errors.Add($"{label}: a Legendary fish needs a bait item");
                    else if (itemExists != null && !itemExists(entry.Bait)) errors.Add($"{label}: unknown bait item prefab '{entry.Bait}'");
                    foreach (SpotEffect effect in entry.SpotEffects ?? new List<SpotEffect>())
                    {
                        if (effect.Seconds <= 0f) errors.Add($"{label}: seconds of spot effect '{effect.Prefab}' must be above 0");
                        if (effect.Instances < 1) errors.Add($"{label}: instances of spot effect '{effect.Prefab}' must be at least 1");
                    }
                    foreach (string prefab in AllSpotEffects(entry))
                    {
                        // A spot effect prefab is checked only when a lookup is given; blank names
                        // are not reported here.
                        if (itemExists != null && !itemExists(prefab))
                            errors.Add($"{label}: unknown spot effect prefab '{prefab}'");
                    }
                    if (entry.Fight != null)
                    {
                        if (entry.Fight.Waves == null || entry.Fight.Waves.Count == 0) errors.Add($"{label}: a fight needs at least one wave");
                        int wave = 0;
                        foreach (FightWave one in entry.Fight.Waves ?? new List<FightWave>())
                        {
                            // Waves are numbered from 1 in messages.
                            string waveLabel = $"{label} wave {++wave}";
                            if (one.Seconds <= 0f) errors.Add($"{waveLabel}: seconds must be above 0");
                            if (one.Monsters == null || one.Monsters.Count == 0) errors.Add($"{waveLabel}: needs monsters");
                            // Hazards follow the same count and prefab rules as monsters, but a
                            // wave may have no hazards while it must have monsters.
                            List<FightMonster> all = new List<FightMonster>(one.Monsters ?? new List<FightMonster>());
                            all.AddRange(one.Hazards ?? new List<FightMonster>());
                            foreach (FightMonster monster in all)
                            {
                                if (monster.Count < 1) errors.Add($"{waveLabel}: count of '{monster.Prefab}' must be at least 1");
                                if (string.IsNullOrWhiteSpace(monster.Prefab) || (itemExists != null && !itemExists(monster.Prefab)))
                                    errors.Add($"{waveLabel}: unknown monster prefab '{monster.Prefab}'");
                            }
                            foreach (string prefab in one.Effects ?? new List<string>())
                            {
                                if (itemExists != null && !itemExists(prefab))
                                    errors.Add($"{waveLabel}: unknown effect prefab '{prefab}'");
                            }
                        }
                    }
                    if (entry.Radiation != null)
                    {
                        if (entry.Radiation.Radius <= 0f) errors.Add($"{label}: radius of the radiation must be above 0");
                        if (string.IsNullOrWhiteSpace(entry.Radiation.Prefab) || (itemExists != null && !itemExists(entry.Radiation.Prefab)))
                            errors.Add($"{label}: unknown radiation zone prefab '{entry.Radiation.Prefab}'");
                    }
                    // A legendary fish is brought in either by a fight or by a haul; carrying both
                    // is reported.
                    if (entry.Haul != null && entry.Fight != null)
                        errors.Add($"{label}: a fish has a fight or a haul, not both");
                    if (entry.Chance <= 0f || entry.Chance > 1f)
                        errors.Add($"{label}: chance must be above 0 and at most 1");

                }
                else if (!string.IsNullOrWhiteSpace(entry.Bait)
                         || entry.FullStreak || entry.BloodMoon
                         || entry.MinQuality > 0
                         || AllSpotEffects(entry).Count > 0
                         || entry.Fight != null
                         || entry.Radiation != null)
                    errors.Add($"{label}: bait, fullStreak, bloodMoon, minQuality, spot effects, fight and radiation apply to Legendary fish only");
                // A haul set on an entry is checked for every rarity, Legendary or not.
                if (entry.Haul != null) ValidateHaul(label, entry.Haul, errors);
                // Every entry, fish or junk, must name an item, which is checked against the
                // game's items when a lookup is given.
                if (string.IsNullOrWhiteSpace(entry.Item)) errors.Add($"{label}: no item");
                else if (itemExists != null && !itemExists(entry.Item)) errors.Add($"{label}: unknown item prefab '{entry.Item}'");
            }
        }
    }
}
