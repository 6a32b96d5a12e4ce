/*
 * Defines the four permanent seal buffs and a buff for the complete set, with their names,
 * descriptions and stat bonuses. Build fixes each seal's family, display names, fish and a guid
 * counted up from FirstGuid. Stat magnitudes are copied from the live GearBalance table when
 * built, so Refresh must run after that table changes. SetStats recomputes the set buff's stats on
 * every call from the seals' current stats and the set multiplier. The text helpers choose English
 * or Pl strings by the polish flag.
 */
#nullable enable

using DeepRising.Shared;
using ProjectM;
using UnitStatType = ProjectM.UnitStatType;
using Stunlock.Core;

namespace DeepRising.CustomItems;

/// <summary>
/// One seal. Name is its family's enum name and forms the buff prefab name; BuffGuid derives both
/// localization keys.
/// </summary>
internal sealed class SealDefinition
{
    public string Name = null!;
    public BrewFamily Family;
    public string DisplayName = null!;
    public string DisplayNamePl = null!;
    public string Fish = null!;
    public BrewStat[] Stats = null!;
    public PrefabGUID BuffGuid;

    /// <summary>
    /// For example, family Hunt gives Buff_DeepRising_Seal_Hunt.
    /// </summary>
    public string BuffPrefabName => SealCatalog.BuffPrefabPrefix + Name;
    public string FishItemName => CustomItemCatalog.FishPrefabPrefix + Fish;
    /// <summary>
    /// The text keys follow BuffGuid, so changing a seal's guid changes its keys.
    /// </summary>
    public AssetGuid NameKey => CustomItemDefinition.NameKeyOf(BuffGuid);
    public AssetGuid DescriptionKey => CustomItemDefinition.DescriptionKeyOf(BuffGuid);
}

// The four Seals of the Deep - permanent buffs, one per Legendary fish and brew family.
internal static class SealCatalog
{
    /// <summary>
    /// Seals get FirstGuid through FirstGuid + 3 in the order Build adds them.
    /// </summary>
    private const int FirstGuid = 1146183585;

    public const string BuffPrefabPrefix = "Buff_DeepRising_Seal_";

    // The buff for the complete collection of seals.
    public const string SetBuffPrefabName = "Buff_DeepRising_Seal_Complete";
    public const string SetDisplayName = "Seal of the Deep";
    public const string SetDisplayNamePl = "Pieczęć Głębin";

    public const float DefaultSetMultiplier = 1.5f;
    private const float NoBonusMultiplier = 1f;
    private static GearBalance Values => GearBalance.Current;

    // The multiplier on the full set, from the live balance table.
    public static float SetMultiplier => Values.SealSetMultiplier;
    /// <summary>
    /// A multiplier of 1 or less means there is no set bonus.
    /// </summary>
    public static bool HasSetBonus => SetMultiplier > NoBonusMultiplier;

    public static AssetGuid SetNameKey => CustomItemDefinition.NameKeyOf(SetBuffGuid);
    public static AssetGuid SetDescriptionKey => CustomItemDefinition.DescriptionKeyOf(SetBuffGuid);

    public static BrewStat[] SetStats()
    {
        // The extra part of the multiplier, applied to the four seals' stats.
        float extra = System.Math.Max(0f, SetMultiplier - NoBonusMultiplier);
        var stats = new List<BrewStat>();
        foreach (SealDefinition seal in All)
        {
            foreach (BrewStat stat in seal.Stats)
            {
                // Only the excess over 1 scales each stat. A multiplier of 1.5 gives extra 0.5, so
                // a 10 percent seal stat becomes a 5 percent set stat. A multiplier below 1 clamps
                // extra to 0, making every set stat 0.
                stats.Add(new BrewStat(stat.Stat, stat.Value * extra, stat.Unit));
            }
        }

        return stats.ToArray();
    }

    /// <summary>
    /// The set buff's guid is fixed on its own and is not counted from FirstGuid.
    /// </summary>
    public static readonly PrefabGUID SetBuffGuid = new(1146183685);

    public const string SetIconName = "SealOfTheDeep";
    public const string SetIconItem = "Item_Consumable_DeepRising_Brew_Hunt3";

    /// <summary>
    /// Build reads GearBalance.Current through StatsOf, so the balance table must be available when
    /// this class is first used.
    /// </summary>
    public static readonly SealDefinition[] All = Build();

    public static string SetName(bool polish) => polish ? SetDisplayNamePl : SetDisplayName;

    // The set multiplier, display-ready.
    public static string SetMultiplierText(bool polish)
    {
        // Up to two decimals with an invariant dot: 1.5 gives x1.5 and 2 gives x2. With polish the
        // dot becomes a comma, as in x1,5.
        string text = SetMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return "x" + (polish ? text.Replace('.', ',') : text);
    }

    public static string SetDescription(bool polish, bool highlighted)
    {
        // Only the multiplier text is highlighted, not the surrounding sentence.
        string value = highlighted ? BrewCatalog.Highlight(SetMultiplierText(polish)) : SetMultiplierText(polish);
        return polish
            ? "Za komplet czterech pieczęci: ich moc " + value + ". Zostaje na zawsze."
            : "For all four seals: their power " + value + ". It stays for good.";
    }

    public static SealDefinition? Find(string name)
    {
        foreach (SealDefinition seal in All)
        {
            // Case-insensitive, so "hunt" finds the Hunt seal.
            if (string.Equals(seal.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return seal;
            }
        }

        return null;
    }

    public static string NameOf(SealDefinition seal, bool polish)
    {
        return polish ? seal.DisplayNamePl : seal.DisplayName;
    }

    public static string EffectsOf(SealDefinition seal, bool polish, bool highlighted)
    {
        var effects = new List<string>();
        foreach (BrewStat stat in seal.Stats)
        {
            effects.Add(BrewCatalog.EffectText(stat, polish, highlighted));
        }

        // Effects are joined with a comma and a space, in stat order.
        return string.Join(", ", effects);
    }

    public static string DescriptionOf(SealDefinition seal, string fishName, bool polish)
    {
        // The description always shows highlighted effect values.
        string effects = EffectsOf(seal, polish, highlighted: true);
        return polish
            ? $"Pieczęć za pierwszy połów legendarnej ryby: {fishName}. {effects}. Zostaje na zawsze."
            : $"The seal of the first catch of a Legendary fish: {fishName}. {effects}. It stays for good.";
    }

    private static SealDefinition[] Build()
    {
        var seals = new List<SealDefinition>();

        void Add(BrewFamily family, string displayName, string displayNamePl, string fish)
        {
            seals.Add(new SealDefinition
            {
                Name = family.ToString(),
                Family = family,
                DisplayName = displayName,
                DisplayNamePl = displayNamePl,
                Fish = fish,
                Stats = StatsOf(family),
                BuffGuid = new PrefabGUID(FirstGuid + seals.Count)
            });
        }

        Add(BrewFamily.Hunt, "Seal of the Hunt", "Pieczęć Łowów", "OldMossback");
        Add(BrewFamily.Blood, "Seal of Blood", "Pieczęć Krwi", "CrimsonMatriarch");
        Add(BrewFamily.Shadow, "Seal of Shadow", "Pieczęć Cienia", "ArgentLeviathan");
        Add(BrewFamily.Slaughter, "Seal of Slaughter", "Pieczęć Mordu", "Voltfang");

        return seals.ToArray();
    }

    // Each seal's stats, with their magnitudes from the live balance table.
    private static BrewStat[] StatsOf(BrewFamily family)
    {
        GearBalance v = Values;
        switch (family)
        {
            case BrewFamily.Hunt:
                return new[] { new BrewStat(UnitStatType.ResourceYield, v.SealYieldBonus, BrewStatUnit.Percent) };
            case BrewFamily.Blood:
                return new[] { new BrewStat(UnitStatType.BloodDrainReductionFactor, v.SealBloodDrainReduction, BrewStatUnit.Percent) };
            case BrewFamily.Shadow:
                // One SealResistance value applies to all four resistances, in points rather than
                // percent.
                return new[]
                {
                    new BrewStat(UnitStatType.SunResistance, v.SealResistance, BrewStatUnit.Points),
                    new BrewStat(UnitStatType.HolyResistance, v.SealResistance, BrewStatUnit.Points),
                    new BrewStat(UnitStatType.GarlicResistance, v.SealResistance, BrewStatUnit.Points),
                    new BrewStat(UnitStatType.SilverResistance, v.SealResistance, BrewStatUnit.Points)
                };
            // Any family not named above falls through to the power bonus; of the built seals,
            // only Slaughter does.
            default:
                return new[]
                {
                    new BrewStat(UnitStatType.PhysicalPower, v.SealPowerBonus, BrewStatUnit.Percent),
                    new BrewStat(UnitStatType.SpellPower, v.SealPowerBonus, BrewStatUnit.Percent)
                };
        }
    }

    // Re-derives the seals' stats from the balance table, e.g. after a config reload.
    public static void Refresh()
    {
        foreach (SealDefinition seal in All)
        {
            // Each seal gets a new Stats array, and any array read earlier keeps its old values.
            seal.Stats = StatsOf(seal.Family);
        }
    }
}
