/*
 * Defines the four Legendary fish seals and their combined set bonus, with English and Polish text
 * built from shared stat formatting. Build creates the seals in a fixed order with consecutive
 * buff guids from FirstGuid and takes their stats from the current GearBalance. Refresh recomputes
 * those stats in place after the balance changes. The set multiplier, set stats and set texts are
 * read from the balance on every call. SealDefinition derives its buff prefab name, fish item name
 * and localization keys from its name, fish and buff guid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Stunlock.Core;

namespace DeepRising.CustomItems;

/// <summary>
/// One of the four seals: what a Legendary fish's first catch leaves behind,
/// and part of the cross-set bonus the full four of them raise together.
/// </summary>
internal sealed class SealDefinition
{
    /// <summary>
    /// Family name as text, such as "Hunt"; Find matches against it, and it ends BuffPrefabName,
    /// giving "Buff_DeepRising_Seal_Hunt".
    /// </summary>
    public string Name;
    public BrewFamily Family;
    public string DisplayName;
    public string DisplayNamePl;
    public string Fish;
    /// <summary>
    /// Set by StatsOf and replaced by SealCatalog.Refresh, so it holds the balance values from the
    /// last build or refresh.
    /// </summary>
    public BrewStat[] Stats;
    public PrefabGUID BuffGuid;

    public string BuffPrefabName { get { return SealCatalog.BuffPrefabPrefix + Name; } }

    public string FishItemName { get { return CustomItemCatalog.FishPrefabPrefix + Fish; } }

    public AssetGuid NameKey { get { return CustomItemDefinition.NameKeyOf(BuffGuid); } }

    public AssetGuid DescriptionKey { get { return CustomItemDefinition.DescriptionKeyOf(BuffGuid); } }
}

internal static class SealCatalog
{
    public const string BuffPrefabPrefix = "Buff_DeepRising_Seal_";
    public const string SetBuffPrefabName = "Buff_DeepRising_Seal_Complete";
    public const string SetDisplayName = "Seal of the Deep";
    public const string SetDisplayNamePl = "Pieczęć Głębin";
    public const string SetIconName = "SealOfTheDeep";
    public const string SetIconItem = "Item_Consumable_DeepRising_Brew_Hunt3";
    public const float DefaultSetMultiplier = 1.5f;
    /// <summary>
    /// A multiplier at or below this adds nothing: HasSetBonus is false and SetStats yields zero
    /// values.
    /// </summary>
    private const float NoBonusMultiplier = 1f;

    private static global::DeepRising.Shared.GearBalance Values { get { return global::DeepRising.Shared.GearBalance.Current; } }

    public static float SetMultiplier { get { return Values.SealSetMultiplier; } }
    public static bool HasSetBonus { get { return SetMultiplier > NoBonusMultiplier; } }

    public static AssetGuid SetNameKey { get { return CustomItemDefinition.NameKeyOf(SetBuffGuid); } }

    public static AssetGuid SetDescriptionKey { get { return CustomItemDefinition.DescriptionKeyOf(SetBuffGuid); } }

    /// <summary>
    /// Scales each seal stat by only the part of the multiplier above 1. With a multiplier of 1.5,
    /// a 10 percent stat gives 5. A multiplier under 1 is clamped to a bonus of 0, never a negative
    /// value.
    /// </summary>
    public static BrewStat[] SetStats()
    {
        var bonus = Math.Max(0f, SetMultiplier - NoBonusMultiplier);
        var stats = new List<BrewStat>();
        foreach (var seal in All)
        {
            foreach (var stat in seal.Stats)
            {
                stats.Add(new BrewStat(stat.Stat, stat.Value * bonus, stat.Unit));
            }
        }

        return stats.ToArray();
    }

    public static string SetName(bool polish)
    {
        return polish ? SetDisplayNamePl : SetDisplayName;
    }

    public static string SetMultiplierText(bool polish)
    {
        // Formats to at most two decimals with invariant digits, so 1.5 gives "x1.5", or "x1,5" in
        // Polish text, where the point becomes a comma; 2 gives "x2".
        var text = SetMultiplier.ToString("0.##", CultureInfo.InvariantCulture);
        return "x" + (polish ? text.Replace('.', ',') : text);
    }

    public static string SetDescription(bool polish, bool highlighted)
    {
        var mult = highlighted ? BrewCatalog.Highlight(SetMultiplierText(polish)) : SetMultiplierText(polish);
        return polish
            ? "Za komplet czterech pieczęci: ich moc " + mult + ". Zostaje na zawsze."
            : "For all four seals: their power " + mult + ". It stays for good.";
    }

    /// <summary>
    /// Ordinal case-insensitive match on Name, so "hunt" finds the Hunt seal; returns null when
    /// none matches.
    /// </summary>
    public static SealDefinition Find(string name)
    {
        foreach (var seal in All)
        {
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
        var parts = new List<string>();
        foreach (var stat in seal.Stats)
        {
            parts.Add(BrewCatalog.EffectText(stat, polish, highlighted));
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Always passes highlighted as true to EffectsOf; fishName is inserted as given.
    /// </summary>
    public static string DescriptionOf(SealDefinition seal, string fishName, bool polish)
    {
        return polish
            ? $"Pieczęć za pierwszy połów legendarnej ryby: {fishName}. " +
              $"{EffectsOf(seal, true, true)}. Zostaje na zawsze."
            : $"The seal of the first catch of a Legendary fish: {fishName}. " +
              $"{EffectsOf(seal, false, true)}. It stays for good.";
    }

    private const int FirstGuid = 1146183585;

    private static SealDefinition[] Build()
    {
        var seals = new List<SealDefinition>();

        // Reads seals.Count before the add, so Hunt, Blood, Shadow and Slaughter get FirstGuid
        // plus 0, 1, 2 and 3.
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
                BuffGuid = new global::Stunlock.Core.PrefabGUID(FirstGuid + seals.Count),
            });
        }

        Add(BrewFamily.Hunt, "Seal of the Hunt", "Pieczęć Łowów", "OldMossback");
        Add(BrewFamily.Blood, "Seal of Blood", "Pieczęć Krwi", "CrimsonMatriarch");
        Add(BrewFamily.Shadow, "Seal of Shadow", "Pieczęć Cienia", "ArgentLeviathan");
        Add(BrewFamily.Slaughter, "Seal of Slaughter", "Pieczęć Mordu", "Voltfang");

        return seals.ToArray();
    }

    /// <summary>
    /// Reads the balance on each call. Shadow gives four resistances, all worth the same
    /// SealResistance points. The default branch, physical and spell power, serves Slaughter and
    /// any other family.
    /// </summary>
    private static BrewStat[] StatsOf(BrewFamily family)
    {
        switch (family)
        {
            case BrewFamily.Hunt:
                return new[]
                {
                    new BrewStat(global::ProjectM.UnitStatType.ResourceYield, Values.SealYieldBonus, BrewStatUnit.Percent),
                };
            case BrewFamily.Blood:
                return new[]
                {
                    new BrewStat(global::ProjectM.UnitStatType.BloodDrainReductionFactor, Values.SealBloodDrainReduction, BrewStatUnit.Percent),
                };
            case BrewFamily.Shadow:
                return new[]
                {
                    new BrewStat(global::ProjectM.UnitStatType.SunResistance, Values.SealResistance, BrewStatUnit.Points),
                    new BrewStat(global::ProjectM.UnitStatType.HolyResistance, Values.SealResistance, BrewStatUnit.Points),
                    new BrewStat(global::ProjectM.UnitStatType.GarlicResistance, Values.SealResistance, BrewStatUnit.Points),
                    new BrewStat(global::ProjectM.UnitStatType.SilverResistance, Values.SealResistance, BrewStatUnit.Points),
                };
            default:
                return new[]
                {
                    new BrewStat(global::ProjectM.UnitStatType.PhysicalPower, Values.SealPowerBonus, BrewStatUnit.Percent),
                    new BrewStat(global::ProjectM.UnitStatType.SpellPower, Values.SealPowerBonus, BrewStatUnit.Percent),
                };
        }
    }

    /// <summary>Re-derives every seal's stats from the current gear balance.</summary>
    public static void Refresh()
    {
        // Replaces each Stats array rather than editing it, so arrays already handed out keep
        // their old values.
        foreach (var seal in All)
        {
            seal.Stats = StatsOf(seal.Family);
        }
    }

    /// <summary>
    /// A guid apart from the four seal guids; SetNameKey and SetDescriptionKey are derived from it.
    /// </summary>
    public static readonly PrefabGUID SetBuffGuid = new(1146183685);

    /// <summary>
    /// Built once when the type is initialized, so the seal count and guids are fixed; only Stats
    /// change later, through Refresh.
    /// </summary>
    public static readonly SealDefinition[] All = Build();
}
