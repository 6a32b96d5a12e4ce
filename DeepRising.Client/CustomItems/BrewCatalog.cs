/*
 * Defines every brew the mod adds and turns the balance values into each brew's stats, essence
 * cost and duration. Build runs once, when All is first initialised, and adds four families of
 * three tiers. Each brew gets four consecutive prefab numbers counted up from one base, so the
 * order brews are added fixes every number. Each brew is stored in Makers beside its stat
 * function, so Refresh can later run Fill again with fresh balance values. The lookup and text
 * methods at the end read the finished All array to build item descriptions and effect lines in
 * English or Polish.
 */
using System.Collections.Generic;
using DeepRising.Shared;
using ProjectM;
using Stunlock.Core;

namespace DeepRising.CustomItems;

/// <summary>The stat an active brew buff holds.</summary>
internal struct BrewStat
{
    public UnitStatType Stat;
    public float Value;

    /// <summary>How the value reads: a percent, flat points, or immunity.</summary>
    public BrewStatUnit Unit;

    /// <summary>
    /// Stat, amount and unit are stored exactly as given; Percent values are fractions, so 0.25
    /// reads as 25%.
    /// </summary>
    public BrewStat(UnitStatType stat, float value, BrewStatUnit unit)
    {
        Stat = stat;
        Value = value;
        Unit = unit;
    }
}

/// <summary>
/// One brew: its item, ingredients, effect, look and prefab numbers.
/// </summary>
internal sealed class BrewDefinition
{
    public string Name;
    public BrewFamily Family;
    public int Tier;
    public string DisplayName;
    public string DisplayNamePl;
    public string Fish;
    public string EssenceItem;
    public int EssenceAmount;
    public float DurationSeconds;
    public bool PersistsThroughDeath;
    public string UnlockTech;

    /// <summary>The family's stat bundle for this tier, from the balance.</summary>
    public BrewStat[] Stats;

    /// <summary>The vial's own color, so brews read apart across a table.</summary>
    public IconTint IconTint;

    public PrefabGUID GroupGuid;
    public PrefabGUID CastGuid;
    public PrefabGUID ActivateGuid;
    public PrefabGUID BuffGuid;

    /// <summary>
    /// These names derive from Name, so each tier gets its own prefabs: Name "Hunt1" gives
    /// "Item_Consumable_DeepRising_Brew_Hunt1".
    /// </summary>
    public string ItemPrefabName => BrewCatalog.ItemPrefabPrefix + Name;
    public string GroupPrefabName => BrewCatalog.AbilityPrefabPrefix + Name + "_AbilityGroup";
    public string CastPrefabName => BrewCatalog.AbilityPrefabPrefix + Name + "_Cast";
    public string ActivatePrefabName => BrewCatalog.AbilityPrefabPrefix + Name + "_Activate";
    public string BuffPrefabName => BrewCatalog.AbilityPrefabPrefix + Name + "_Buff";
}

/// <summary>
/// The four brew families, three tiers each.
/// </summary>
internal static class BrewCatalog
{
    private const int FirstGuid = 1146181585;
    /// <summary>
    /// One prefab number each for the group, cast, activate and buff prefabs, in that order.
    /// </summary>
    private const int PrefabsPerBrew = 4;

    public const string ItemPrefabPrefix = "Item_Consumable_DeepRising_Brew_";
    public const string AbilityPrefabPrefix = "AB_Consumable_DeepRising_Brew_";
    public const string SourceItem = "Item_Consumable_PhysicalPowerPotion_T01";
    public const string SourceGroup = "AB_Consumable_PhysicalPowerPotion_T01_AbilityGroup";
    public const string SourceCast = "AB_Consumable_PhysicalPowerPotion_T01_Cast";
    public const string SourceActivate = "AB_Consumable_PhysicalPowerPotion_T01_Activate";
    public const string SourceBuff = "AB_Consumable_PhysicalPowerPotion_T01_Buff";

    /// <summary>
    /// Blood Essence is the same item in the server's table and this one, so
    /// it needs no guard of its own.
    /// </summary>
    private const string BloodEssence = "Item_BloodEssence_T01";

    private const int TierCount = 3;
    private const float SecondsPerMinute = 60f;
    private const int PersistingTier = 3;
    private const float ImmunityPoints = 1000f;
    private const float PercentPerUnit = 100f;
    private const string HighlightOpen = "<color=#82C9D9>";
    private const string HighlightClose = "</color>";

    /// <summary>
    /// Tier is 1-based; a tier outside 1 to 3 throws IndexOutOfRangeException.
    /// </summary>
    public static string TierNumeral(int tier) => TierNumerals[tier - 1];

    /// <summary>
    /// Read where the brews are made, so anything a stat writes onto the item
    /// tooltip comes from the same place in both worlds; changes apply to
    /// brews made after them, since an ability prefab is read once.
    /// </summary>
    private static GearBalance Values => GearBalance.Current;

    /// <summary>
    /// The Brew I each teacher's shop sells first. The other two go to live
    /// traders through the register when the mod is installed.
    /// </summary>
    public static readonly (int Tier, VBloodTeacher Teacher)[] Teachers =
    {
        (1, VBloodTeachers.Finn),
        (2, VBloodTeachers.Raziel),
        (3, VBloodTeachers.Henry)
    };

    /// <summary>
    /// Field initializers run in declaration order, so TierNumerals and Makers must stay above All;
    /// Build reads both, and a null Makers would throw while the class initialises.
    /// </summary>
    private static readonly string[] TierNumerals = { "I", "II", "III" };
    private static readonly List<(BrewDefinition Brew, System.Func<int, BrewStat[]> StatsOfTier)> Makers = new();

    /// <summary>All brews, in the order their prefab numbers are allotted.</summary>
    public static readonly BrewDefinition[] All = Build();

    /// <summary>
    /// Linear search returning the first brew with that item prefab name, or null if none matches.
    /// </summary>
    public static BrewDefinition FindByItem(string itemPrefabName)
    {
        foreach (BrewDefinition brew in All)
        {
            if (brew.ItemPrefabName == itemPrefabName)
            {
                return brew;
            }
        }

        return null;
    }

    /// <summary>
    /// Brews are added Hunt first, so this returns the Hunt brew of the tier, or null for a tier
    /// outside 1 to 3.
    /// </summary>
    public static BrewDefinition FirstOfTier(int tier)
    {
        foreach (BrewDefinition brew in All)
        {
            if (brew.Tier == tier)
            {
                return brew;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the numeric hash is compared; any other PrefabGUID data is ignored.
    /// </summary>
    public static bool IsBrewBuff(PrefabGUID guid)
    {
        foreach (BrewDefinition brew in All)
        {
            if (brew.BuffGuid.GuidHash == guid.GuidHash)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The catalog in prefab-number order: family grouped, tier inside.
    /// Family order sets where the brews sit in the crafting table's recipe page.
    /// </summary>
    private static BrewDefinition[] Build()
    {
        List<BrewDefinition> brews = new();

        void AddFamily(BrewFamily family, string name, string displayName, string displayNamePl,
            float hue, string[] fish, System.Func<int, BrewStat[]> statsOfTier)
        {
            for (int tier = 0; tier < TierCount; tier++)
            {
                // Each brew takes the next block of four numbers. The first Hunt brew gets offsets
                // 0 to 3, and the first Blood brew, fourth added, gets 12 to 15. Reordering or
                // inserting a family moves the numbers of every brew after it.
                int firstGuid = FirstGuid + brews.Count * PrefabsPerBrew;
                BrewDefinition brew = new()
                {
                    Name = name + (tier + 1),
                    Family = family,
                    Tier = tier + 1,
                    DisplayName = displayName + " " + TierNumerals[tier],
                    DisplayNamePl = displayNamePl + " " + TierNumerals[tier],
                    Fish = fish[tier],
                    EssenceItem = BloodEssence,
                    PersistsThroughDeath = tier + 1 >= PersistingTier,
                    UnlockTech = CustomTechCatalog.BrewTechName(tier + 1),
                    IconTint = new IconTint(hue, 1f),
                    GroupGuid = new PrefabGUID(firstGuid),
                    CastGuid = new PrefabGUID(firstGuid + 1),
                    ActivateGuid = new PrefabGUID(firstGuid + 2),
                    BuffGuid = new PrefabGUID(firstGuid + 3)
                };
                brews.Add(brew);
                // Kept so Refresh can rebuild this brew's stats, essence and duration without
                // making new objects or prefab numbers.
                Makers.Add((brew, statsOfTier));
                Fill(brew, statsOfTier);
            }
        }

        AddFamily(BrewFamily.Hunt, "Hunt", "Brew of the Hunt", "Wywar Łowów",
            0.27f, new[] { "AshgillPerch", "GravetoothPike", "OldMossback" },
            tier => new[] { new BrewStat(UnitStatType.ResourceYield, Values.BrewYieldBonus[tier], BrewStatUnit.Percent) });

        AddFamily(BrewFamily.Blood, "Blood", "Brew of Blood", "Wywar Krwi",
            0.98f, new[] { "VeinfinMinnow", "CrimsonEel", "CrimsonMatriarch" },
            tier => new[] { new BrewStat(UnitStatType.BloodDrainReductionFactor, Values.BrewBloodDrainReduction[tier], BrewStatUnit.Percent) });

        AddFamily(BrewFamily.Shadow, "Shadow", "Brew of Shadow", "Wywar Cienia",
            0.74f, new[] { "DuskscaleCarp", "EclipseKoi", "ArgentLeviathan" },
            tier => new[]
            {
                Resistance(UnitStatType.SunResistance, Values.BrewSunResistance[tier]),
                Resistance(UnitStatType.HolyResistance, Values.BrewHolyResistance[tier]),
                Resistance(UnitStatType.GarlicResistance, Values.BrewGarlicResistance[tier])
            });

        AddFamily(BrewFamily.Slaughter, "Slaughter", "Brew of Slaughter", "Wywar Mordu",
            0.60f, new[] { "IronjawChub", "StormgillSturgeon", "Voltfang" },
            tier => new[]
            {
                new BrewStat(UnitStatType.PhysicalPower, Values.BrewPowerBonus[tier], BrewStatUnit.Percent),
                new BrewStat(UnitStatType.SpellPower, Values.BrewPowerBonus[tier], BrewStatUnit.Percent)
            });

        return brews.ToArray();
    }

    /// <summary>
    /// A resistance point worth 1000 or more is total immunity, because that
    /// bucket's damage is consumed outright and never falls to reduction.
    /// </summary>
    private static BrewStat Resistance(UnitStatType stat, float points) =>
        new(stat, points, points >= ImmunityPoints ? BrewStatUnit.Immunity : BrewStatUnit.Points);

    private static void Fill(BrewDefinition brew, System.Func<int, BrewStat[]> statsOfTier)
    {
        int i = brew.Tier - 1;
        // Math.Round rounds halves to even, and the result is clamped to at least one. A balance
        // value of 0.3 gives 1, and 2.5 gives 2.
        brew.EssenceAmount = System.Math.Max(1, (int)System.Math.Round(Values.BrewEssenceAmount[i]));
        // Balance minutes become seconds: 5 becomes 300.
        brew.DurationSeconds = Values.BrewDurationMinutes[i] * SecondsPerMinute;
        brew.Stats = statsOfTier(i);
    }

    /// <summary>Recompute after the balance changes, for brews made from here on.</summary>
    public static void Refresh()
    {
        // Reading All makes sure Build has run and Makers holds every brew before the loop.
        _ = All;
        // The same BrewDefinition objects are updated in place, so anything already holding one
        // sees the new values.
        foreach ((BrewDefinition brew, System.Func<int, BrewStat[]> statsOfTier) in Makers)
        {
            Fill(brew, statsOfTier);
        }
    }

    public static string DescriptionOf(BrewDefinition brew, bool polish)
    {
        List<string> effects = new();
        foreach (BrewStat stat in brew.Stats)
        {
            effects.Add(EffectText(stat, polish));
        }

        // Minutes are rounded to whole numbers and highlighted: 600 seconds shows as "10".
        string minutes = $"{HighlightOpen}{brew.DurationSeconds / SecondsPerMinute:0}{HighlightClose}";
        if (polish)
        {
            return $"Wywar z ryby i esencji krwi. {string.Join(", ", effects)} przez {minutes} min." +
                (brew.PersistsThroughDeath ? " Działa dalej po śmierci." : " Kończy się wraz ze śmiercią.") +
                " Naraz działa tylko jeden wywar.";
        }

        return $"A brew of fish and blood essence. {string.Join(", ", effects)} for {minutes} minutes." +
            (brew.PersistsThroughDeath ? " It lasts through death." : " It ends with death.") +
            " Only one brew is active at a time.";
    }

    public static string Highlight(string text) => HighlightOpen + text + HighlightClose;

    private static string EffectText(BrewStat stat, bool polish) => EffectText(stat, polish, true);

    /// <summary>
    /// Percent values are multiplied by 100 and shown to one decimal place, so 0.125 reads
    /// "+12.5%". Blood drain alone gets a minus sign, because its stat is a reduction. Points are
    /// rounded to whole numbers.
    /// </summary>
    public static string EffectText(BrewStat stat, bool polish, bool highlighted)
    {
        string open = highlighted ? HighlightOpen : string.Empty;
        string close = highlighted ? HighlightClose : string.Empty;
        string name = StatName(stat.Stat, polish);
        switch (stat.Unit)
        {
            case BrewStatUnit.Percent:
                string sign = stat.Stat == UnitStatType.BloodDrainReductionFactor ? "-" : "+";
                return $"{name} {open}{sign}{stat.Value * PercentPerUnit:0.#}%{close}";
            case BrewStatUnit.Immunity:
                return $"{name}: {open}{(polish ? "niewrażliwość" : "immunity")}{close}";
            default:
                return $"{name} {open}+{stat.Value:0}{close}";
        }
    }

    /// <summary>
    /// Stats with no name here fall back to their enum name, untranslated.
    /// </summary>
    private static string StatName(UnitStatType stat, bool polish) => stat switch
    {
        UnitStatType.ResourceYield => polish ? "Zbiór surowców" : "Resource yield",
        UnitStatType.BloodDrainReductionFactor => polish ? "Zużycie krwi" : "Blood drain",
        UnitStatType.SunResistance => polish ? "Odporność na słońce" : "Sun resistance",
        UnitStatType.HolyResistance => polish ? "Odporność na świętość" : "Holy resistance",
        UnitStatType.GarlicResistance => polish ? "Odporność na czosnek" : "Garlic resistance",
        UnitStatType.SilverResistance => polish ? "Odporność na srebro" : "Silver resistance",
        UnitStatType.PhysicalPower => polish ? "Moc fizyczna" : "Physical power",
        UnitStatType.SpellPower => polish ? "Moc zaklęć" : "Spell power",
        _ => stat.ToString()
    };
}
