using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeepRising.Shared
{
    /// <summary>
    /// An accessory a player crafts and equips. Each one changes the catch
    /// differently.
    /// </summary>
    public sealed class Accessory
    {
        /// <summary>The persisted identifier of the accessory.</summary>
        public string Id;

        /// <summary>The crafted item the player receives.</summary>
        public string Item;

        public string Name;
        public string NamePl;

        /// <summary>The materials crafting the accessory costs.</summary>
        public List<ItemCost> Cost;

        /// <summary>What the accessory does while it is equipped.</summary>
        public AccessoryEffect Effect;

        /// <summary>
        /// The effect's description with its numbers, so the crafting menu can
        /// say what the accessory will do.
        /// </summary>
        public string Description
        {
            // This is computed on every read, so the menu text follows any change to
            // GearBalance.Current without a rebuild.
            get { return AccessoryRules.Describe(Effect, polish: false); }
        }

        public string DescriptionPl
        {
            get { return AccessoryRules.Describe(Effect, polish: true); }
        }

        /// <summary>
        /// Only the exact, case-sensitive key "pl" selects Polish. Every other key, null included,
        /// gets English.
        /// </summary>
        public string NameIn(string language) =>
            language == "pl" ? NamePl : Name;

        public string DescriptionIn(string language) =>
            language == "pl" ? DescriptionPl : Description;
    }

    /// <summary>
    /// How an equipped accessory changes the catch, with the factors read
    /// from the gear balance.
    /// </summary>
    public static class AccessoryRules
    {
        /// <summary>Percent per whole unit, the length the player reads in.</summary>
        private const float PercentPerUnit = 100f;

        /// <summary>The whole chance, the most a scaled chance may reach.</summary>
        private const float Certain = 1f;

        /// <summary>The wait for the first bite, kept this fraction of its length.</summary>
        public static float ReelBiteDelayFactor => GearBalance.Current.ReelBiteDelayFactor;

        /// <summary>The haul, kept this fraction of its length.</summary>
        public static float ReelHaulFactor => GearBalance.Current.ReelHaulFactor;

        /// <summary>How much shorter the haul is, in whole percent, for the player.</summary>
        public static int ReelHaulShorterByPercent =>
            (int)Math.Round((1f - ReelHaulFactor) * PercentPerUnit);

        /// <summary>The reaction window's scale under the float.</summary>
        public static float FloatReactionFactor => GearBalance.Current.FloatReactionFactor;

        /// <summary>The junk chance's scale under the magnet.</summary>
        public static float MagnetJunkFactor => GearBalance.Current.MagnetJunkFactor;

        /// <summary>The reel's cut to the wait for a bite, in whole percent.</summary>
        public static int ReelShorterByPercent =>
            (int)Math.Round((1f - ReelBiteDelayFactor) * PercentPerUnit);

        /// <summary>The float's longer window, in whole percent.</summary>
        public static int FloatLongerByPercent =>
            (int)Math.Round((FloatReactionFactor - 1f) * PercentPerUnit);

        /// <summary>
        /// What the accessory does, as the crafting menu describes it. Built
        /// from the same factors Apply uses, so the numbers a player reads are
        /// the numbers the balance runs on.
        /// </summary>
        public static string Describe(AccessoryEffect effect, bool polish)
        {
            switch (effect)
            {
                case AccessoryEffect.LongerReaction:
                    return polish
                        ? $"{FloatLongerByPercent}% więcej czasu na zacięcie"
                        : $"{FloatLongerByPercent}% more time to hook a bite";
                case AccessoryEffect.FasterBites:
                    return polish
                        ? $"czekanie na branie krótsze o {ReelShorterByPercent}%, " +
                          $"hol krótszy o {ReelHaulShorterByPercent}%"
                        : $"the wait for a bite is {ReelShorterByPercent}% shorter, " +
                          $"a haul {ReelHaulShorterByPercent}% shorter";
                case AccessoryEffect.LessJunk:
                    return polish
                        ? "mniej śmieci: spóźnione zacięcie nie zwiększa już szansy na śmieć"
                        : "less junk: a late hook no longer makes junk more likely";
                // This branch also covers MoreJunk and any effect value not matched above. The
                // format "0.##" shows at most two decimals and drops trailing zeros, so 1.5 reads
                // "1.5" and 2 reads "2". The Polish text swaps in a decimal comma, giving "1,5".
                default:
                    string scale = MagnetJunkFactor
                        .ToString("0.##", CultureInfo.InvariantCulture);
                    return polish
                        ? "więcej śmieci: śmieć trafia się " +
                          $"{scale.Replace('.', ',')} razy częściej, ryba rzadziej"
                        : $"more junk: junk comes up {scale} times as often, fish less often";
            }
        }

        /// <summary>
        /// The balance as an equipped accessory changes it, on a copy. Without
        /// an accessory the balance comes back as it is.
        /// </summary>
        public static FishingBalance Apply(FishingBalance balance, Accessory accessory)
        {
            // With no accessory this returns the caller's own instance, not a copy, so a caller
            // that writes to the result also changes the input.
            if (accessory == null) return balance;

            // The balance is cloned so that the caller's balance stays as it was and every
            // accessory starts from the unchanged values.
            FishingBalance result = balance.Clone();
            // An effect not listed here leaves the copy equal to the input.
            switch (accessory.Effect)
            {
                // The reel shortens the wait for a bite.
                case AccessoryEffect.FasterBites:
                    // Both bounds are scaled by the same factor, so with a positive factor the
                    // minimum stays at or below the maximum. For example, 4 to 10 seconds under
                    // 0.75 becomes 3 to 7.5 seconds.
                    result.MinBiteDelaySeconds *= ReelBiteDelayFactor;
                    result.MaxBiteDelaySeconds *= ReelBiteDelayFactor;
                    break;
                case AccessoryEffect.LongerReaction:
                    result.MaxReactionSeconds *= FloatReactionFactor;
                    break;
                case AccessoryEffect.LessJunk:
                    // Setting this to zero is what the sinker's description promises: a late hook
                    // adds no junk chance.
                    result.WeakCatchJunkChance = 0f;
                    break;
                // Worked example of the cap. With a BaseFishChance of 0.8 the junk chance is 0.2,
                // and a factor of 2 makes it 0.4, so the fish chance becomes 0.6. With a factor of
                // 6 the junk chance would be 1.2; it is held at 1, which leaves a fish chance of
                // 0.
                case AccessoryEffect.MoreJunk:
                    // The junk chance scaled up, never past certain junk.
                    result.BaseFishChance = Certain - Math.Min(
                        Certain,
                        (Certain - result.BaseFishChance) * MagnetJunkFactor);
                    break;
            }

            return result;
        }

        /// <summary>
        /// The active accessory, when it is a known one the player owns. An
        /// unknown or no longer owned accessory behaves as none rather than
        /// an error.
        /// </summary>
        public static Accessory ActiveOf(string activeId, ICollection<string> ownedIds)
        {
            var accessory = AccessoryCatalog.Find(activeId);
            // A null or empty id finds nothing, so no active accessory comes back as none here
            // rather than as an error.
            return accessory != null && Owns(ownedIds, accessory) ? accessory : null;
        }

        public static bool Owns(ICollection<string> ownedIds, Accessory accessory)
        {
            // A null owned set means nothing is owned. Ids are compared ignoring case, the same
            // way Find compares them. The accessory must not be null, since its Id is read.
            if (ownedIds == null) return false;
            foreach (var id in ownedIds)
                if (string.Equals(id, accessory.Id, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// The accessory recipes and their materials. Every accessory is taught
    /// by Finn's lesson.
    /// </summary>
    public static class AccessoryCatalog
    {
        /// <summary>The prefix of an accessory item's name.</summary>
        public const string ItemPrefix = "Item_DeepRising_Accessory_";

        /// <summary>Recipe materials.</summary>
        private const string FishBones = "Item_Ingredient_FishBone";
        private const string CopperIngot = "Item_Ingredient_Mineral_CopperIngot";
        private const string IronIngot = "Item_Ingredient_Mineral_IronBar";

        /// <summary>
        /// Every accessory and what its recipe asks for: the bone float,
        /// reel, sinker, and magnet.
        /// </summary>
        public static readonly Accessory[] All =
        {
            new Accessory
            {
                // The Id is what saves store. Renaming it makes saved active and owned ids stop
                // matching, and those accessories then act as none.
                Id = "float", Item = ItemPrefix + "Float",
                Name = "Bone Float", NamePl = "Spławik z kości",
                Cost = new List<ItemCost>
                {
                    new ItemCost
                    {
                        Item = FishBones, DisplayName = "Fish Bones",
                        DisplayNamePl = "Ość", Amount = 30
                    }
                },
                Effect = AccessoryEffect.LongerReaction
            },
            new Accessory
            {
                Id = "reel", Item = ItemPrefix + "Reel",
                Name = "Reel", NamePl = "Kołowrotek",
                Cost = new List<ItemCost>
                {
                    new ItemCost
                    {
                        Item = CopperIngot, DisplayName = "Copper Ingot",
                        DisplayNamePl = "Sztabka miedzi", Amount = 10
                    }
                },
                Effect = AccessoryEffect.FasterBites
            },
            new Accessory
            {
                Id = "sinker", Item = ItemPrefix + "Sinker",
                Name = "Sinker", NamePl = "Ciężarek",
                Cost = new List<ItemCost>
                {
                    new ItemCost
                    {
                        Item = IronIngot, DisplayName = "Iron Ingot",
                        DisplayNamePl = "Sztabka żelaza", Amount = 15
                    }
                },
                Effect = AccessoryEffect.LessJunk
            },
            new Accessory
            {
                Id = "magnet", Item = ItemPrefix + "Magnet",
                Name = "Magnet", NamePl = "Magnes",
                Cost = new List<ItemCost>
                {
                    new ItemCost
                    {
                        Item = IronIngot, DisplayName = "Iron Ingot",
                        DisplayNamePl = "Sztabka żelaza", Amount = 10
                    }
                },
                Effect = AccessoryEffect.MoreJunk
            },
        };

        /// <summary>Finn's lesson, which teaches the accessories.</summary>
        public static readonly VBloodTeacher Teacher = VBloodTeachers.Finn;

        public static Accessory Find(string id)
        {
            // Lookup ignores case and the first match wins, so ids in All must stay distinct even
            // when compared without case.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var accessory in All)
                if (string.Equals(accessory.Id, id, StringComparison.OrdinalIgnoreCase))
                    return accessory;
            return null;
        }
    }

    /// <summary>
    /// One fishing rod crafted from the tier below: the tier, its item, the
    /// V Blood whose lesson teaches the recipe, and what crafting it costs.
    /// </summary>
    public sealed class RodItem
    {
        /// <summary>The rod's tier; the base pole is tier 1.</summary>
        public int Tier;

        /// <summary>The crafted item the player equips.</summary>
        public string Item;

        public string Name;
        public string NamePl;

        /// <summary>Whose lesson teaches the recipe.</summary>
        public VBloodTeacher Teacher;

        /// <summary>The equipped pole's weapon level, on the game's own scale.</summary>
        public float WeaponLevel;

        /// <summary>Materials the recipe takes on craft.</summary>
        public List<ItemCost> Cost;

        /// <summary>
        /// The bonus this rod adds to a catch's quality points, read from the
        /// gear balance so a tuning pass changes it without a code edit.
        /// </summary>
        public int QualityPoints
        {
            // This is read from the balance on every access, so a tuning change applies without
            // rebuilding the catalog.
            get { return GearBalance.Current.RodQualityOf(Tier); }
        }

        /// <summary>Localized display name for the active language key.</summary>
        public string NameIn(string language) =>
            language == "pl" ? NamePl : Name;
    }

    /// <summary>
    /// The crafted rods, tiers 2 to 4, each taught by a V Blood and crafted
    /// from the rod of the tier below.
    /// </summary>
    public static class RodCatalog
    {
        /// <summary>The vanilla Fishing Pole, tier 1.</summary>
        public const string BaseItem = "Item_Weapon_FishingPole_T01";

        /// <summary>The prefix of a crafted rod item's name.</summary>
        public const string ItemPrefix = "Item_Weapon_DeepRising_FishingPole_T0";

        /// <summary>The prefix of this mod's fish items.</summary>
        private const string FishPrefix = "Item_Ingredient_Fish_DeepRising_";

        /// <summary>Each recipe takes one rod of the tier below.</summary>
        private const int OneRod = 1;

        /// <summary>
        /// Each tier's first cost is the rod of the tier below, so tiers must stay 2, 3, 4 in a
        /// chain. The item a recipe consumes must equal the Item of the rod before it.
        /// </summary>
        public static readonly RodItem[] All =
        {
            new RodItem
            {
                // The two-digit suffix completes the prefix "..._T0" to "..._T02". TierOf matches
                // this full name.
                Tier = 2, Item = ItemPrefix + "02",
                Name = "Iron Fishing Pole", NamePl = "Żelazna wędka",
                Teacher = VBloodTeachers.Quincey, WeaponLevel = 50,
                Cost = new List<ItemCost>
                {
                    new ItemCost
                    {
                        Item = BaseItem, DisplayName = "Fishing Pole",
                        DisplayNamePl = "Wędka", Amount = OneRod
                    },
                    new ItemCost
                    {
                        Item = "Item_Ingredient_Mineral_IronBar",
                        DisplayName = "Iron Ingot",
                        DisplayNamePl = "Sztabka żelaza", Amount = 8
                    },
                    new ItemCost
                    {
                        Item = "Item_Ingredient_Plank", DisplayName = "Plank",
                        DisplayNamePl = "Deska", Amount = 8
                    },
                    new ItemCost
                    {
                        Item = "Item_Ingredient_Thread_Coarse",
                        DisplayName = "Coarse Thread",
                        DisplayNamePl = "Szorstka nić", Amount = 8
                    },
                }
            },
            new RodItem
            {
                Tier = 3, Item = ItemPrefix + "03",
                Name = "Silk Fishing Pole", NamePl = "Jedwabna wędka",
                Teacher = VBloodTeachers.Ungora, WeaponLevel = 70,
                Cost = new List<ItemCost>
                {
                    new ItemCost
                    {
                        // This must equal the tier 2 rod's Item, or the recipe asks for an item no
                        // rod produces.
                        Item = ItemPrefix + "02",
                        DisplayName = "Iron Fishing Pole",
                        DisplayNamePl = "Żelazna wędka", Amount = OneRod
                    },
                    new ItemCost
                    {
                        Item = "Item_Ingredient_Silk", DisplayName = "Silk",
                        DisplayNamePl = "Jedwab", Amount = 8
                    },
                    new ItemCost
                    {
                        Item = "Item_Ingredient_ReinforcedPlank",
                        DisplayName = "Reinforced Plank",
                        DisplayNamePl = "Wzmocniona deska", Amount = 8
                    },
                    new ItemCost
                    {
                        Item = FishPrefix + "GravetoothPike",
                        DisplayName = "Gravetooth Pike",
                        DisplayNamePl = "Szczupak grobozęby", Amount = 3
                    },
                }
            },
            new RodItem
            {
                Tier = 4, Item = ItemPrefix + "04",
                Name = "Blood Fishing Pole", NamePl = "Krwawa wędka",
                Teacher = VBloodTeachers.Baron, WeaponLevel = 85,
                Cost = new List<ItemCost>
                {
                    new ItemCost
                    {
                        Item = ItemPrefix + "03",
                        DisplayName = "Silk Fishing Pole",
                        DisplayNamePl = "Jedwabna wędka", Amount = OneRod
                    },
                    new ItemCost
                    {
                        Item = "Item_Ingredient_Mineral_DarkSilverBar",
                        DisplayName = "Dark Silver Ingot",
                        DisplayNamePl = "Sztabka ciemnego srebra", Amount = 2
                    },
                    new ItemCost
                    {
                        Item = "Item_BloodEssence_T03_Primal",
                        DisplayName = "Primal Blood Essence",
                        DisplayNamePl = "Pierwotna esencja krwi", Amount = 1
                    },
                    new ItemCost
                    {
                        Item = FishPrefix + "EclipseKoi",
                        DisplayName = "Eclipse Koi",
                        DisplayNamePl = "Koi zaćmienia", Amount = 4
                    },
                }
            },
        };

        /// <summary>
        /// The base pole is not in All, so Find(1) returns null.
        /// </summary>
        public static RodItem Find(int tier)
        {
            foreach (var rod in All)
                if (rod.Tier == tier) return rod;
            return null;
        }

        /// <summary>The tier the given item is, zero when it is no rod this mod knows.</summary>
        public static int TierOf(string item)
        {
            // The base pole is checked on its own because All holds only crafted rods. Any other
            // unknown item, null included, gives 0.
            if (string.Equals(item, BaseItem, StringComparison.OrdinalIgnoreCase)) return 1;
            foreach (var rod in All)
                if (string.Equals(rod.Item, item, StringComparison.OrdinalIgnoreCase)) return rod.Tier;
            return 0;
        }

        /// <summary>
        /// The bonus a catch's quality points get from the rod it was caught
        /// with, read from the gear balance. Zero for anything not in the
        /// catalog.
        /// </summary>
        public static int QualityPointsOf(int tier)
        {
            // Because of that, tier 1 and any unknown tier both give 0 quality points.
            var rod = Find(tier);
            return rod == null ? 0 : rod.QualityPoints;
        }
    }

    /// <summary>
    /// What a met level grants, as the achievements list shows it.
    /// </summary>
    public sealed class LevelReward
    {
        public int Level;

        public string Text;
        public string TextPl;

        public string TextIn(string language) =>
            language == "pl" ? TextPl : Text;
    }

    public static class LevelRewards
    {
        /// <summary>Percent per whole unit, the length the player reads in.</summary>
        private const float PercentPerUnit = 100f;

        /// <summary>
        /// Worked example: a factor of 1.2 shows as 20. The rounding is the same as in
        /// AccessoryRules.
        /// </summary>
        private static int LongerByPercent =>
            (int)Math.Round((Progression.Levels.LongerReactionFactor - 1f) * PercentPerUnit);

        public static List<LevelReward> All()
        {
            // The list is built fresh on each call, so level numbers and percents follow the
            // current balance and the school's enabled flag.
            var rewards = new List<LevelReward>
            {
                new LevelReward
                {
                    Level = Progression.Levels.LongerReactionLevel,
                    Text = $"{LongerByPercent}% more time to hook a bite",
                    TextPl = $"{LongerByPercent}% więcej czasu na zacięcie"
                },
                new LevelReward
                {
                    Level = Progression.Levels.EasierPerfectLevel,
                    Text = $"A Perfect catch from quality " +
                           $"{Progression.Levels.EasierPerfectThreshold}",
                    TextPl = $"Perfekcyjny połów już od jakości " +
                             $"{Progression.Levels.EasierPerfectThreshold}"
                }
            };
            // The school's line shows only while the school is enabled.
            if (SchoolBalance.Current.Enabled)
                rewards.Add(new LevelReward
                {
                    Level = SchoolBalance.Current.MapLevel,
                    Text = "The roaming school of fish shows on the map when it comes",
                    TextPl = "Wędrującą ławicę widać na mapie, gdy przyjdzie"
                });
            // Unlike the school's line, this line is added whether or not anything else is
            // enabled.
            rewards.Add(new LevelReward
                {
                    Level = DeepMonsterBalance.Current.AnglerLevel,
                    Text = "Monsters from the deep come up in place of a catch now and " +
                           "then, each region its own, and tainted bait draws them",
                    TextPl = "Zamiast połowu wychodzą czasem potwory z głębin, w każdym " +
                             "regionie inne, a skażona przynęta je wabi"
                });
            rewards.Add(new LevelReward
                {
                    Level = Progression.Levels.WaterSenseLevel,
                    Text = "The map outlines deep and silver water, and by the bait " +
                           "slot you read what water you stand at",
                    TextPl = "Mapa pokazuje głęboką i srebrną wodę, a nad slotem " +
                             "przynęty widać, przy jakiej wodzie stoisz"
                });
            rewards.Add(new LevelReward
                {
                    Level = Progression.Levels.LegendaryNewsLevel,
                    Text = "You are told when and where a legendary spot rises, and the " +
                           "map shows where to look for it",
                    TextPl = "Dostajesz wieści o legendarnych łowiskach, a mapa pokazuje, " +
                             "gdzie ich szukać"
                });
            // Rewards are added in a fixed order, then sorted by level for display. List.Sort is
            // not stable, so rewards sharing a level may appear in either order.
            rewards.Sort((a, b) => a.Level.CompareTo(b.Level));
            return rewards;
        }
    }
}
