/*
 * Builds a fixed table of custom unlock tech definitions once, when the type is first initialized,
 * and finds entries by prefab name. Build adds one brew tech per entry of BrewCatalog.Teachers,
 * then the rod accessories tech, then one tech per rod in RodCatalog.All. Each one names
 * SourceTech as its source and takes its unit and tech from its teacher. Each gets the next guid
 * after FirstGuid, so the build order fixes every guid.
 */
using System.Collections.Generic;

namespace DeepRising.CustomItems;

/// <summary>
/// The unlock techs, in two families.
///
/// Each one clones a VBlood unlock tech and swaps the unit that teaches it.
/// </summary>
internal static class CustomTechCatalog
{
    /// <summary>
    /// Start of a consecutive guid range: an entry's guid is this plus the number of techs added
    /// before it, so with three brew teachers the accessories tech gets FirstGuid + 3.
    /// </summary>
    private const int FirstGuid = 1146182585;

    private const string BrewTechPrefix = "Tech_Collection_VBlood_DeepRising_Brews_T0";
    private const string SourceTech = "Tech_Collection_VBlood_T07_HarpyGems";
    private const string GearTechPrefix = "Tech_Collection_VBlood_DeepRising_Gear_T0";

    /// <summary>
    /// Index passed to GearTechName for the accessories tech; rod techs pass their own tier as the
    /// index under the same gear prefix.
    /// </summary>
    public const int AccessoriesGearTech = 1;

    public static string BrewTechName(int tier)
    {
        return BrewTechPrefix + tier.ToString();
    }

    public static string GearTechName(int index)
    {
        return GearTechPrefix + index.ToString();
    }

    /// <summary>
    /// Linear search with exact, case-sensitive comparison; returns null when nothing matches, and
    /// the earlier-built entry when names repeat.
    /// </summary>
    public static CustomTechDefinition Find(string prefabName)
    {
        foreach (var entry in All)
        {
            if (entry.PrefabName == prefabName)
            {
                return entry;
            }
        }

        return null;
    }

    private static CustomTechDefinition[] Build()
    {
        var techs = new List<CustomTechDefinition>();

        foreach (var (tier, teacher) in BrewCatalog.Teachers)
        {
            var romanNumeral = BrewCatalog.TierNumeral(tier);
            var name = "Brews " + romanNumeral;
            var namePl = "Wywary " + romanNumeral;

            techs.Add(new CustomTechDefinition
            {
                Guid = new global::Stunlock.Core.PrefabGUID(FirstGuid + techs.Count),
                PrefabName = BrewTechName(tier),
                SourceTechName = SourceTech,
                VBloodUnit = teacher.Unit,
                VBloodTech = teacher.Tech,
                DisplayName = name,
                DisplayNamePl = namePl,
                Description = "Unlocks the ability to make brews of tier " + romanNumeral +
                              " from fish and Blood Essence at the Alchemy Table.",
                DescriptionPl = "Odblokowuje umiejętność warzenia wywarów stopnia " + romanNumeral +
                                " z ryb i esencji krwi na stole alchemicznym.",
                IconItem = BrewCatalog.FirstOfTier(tier).ItemPrefabName,
            });
        }

        // Local function that captures techs, so gear guids carry on the sequence after the brew
        // techs.
        void AddGear(int index, global::DeepRising.Shared.VBloodTeacher teacher, string name,
            string namePl, string description, string descriptionPl, string iconItem)
        {
            techs.Add(new CustomTechDefinition
            {
                Guid = new global::Stunlock.Core.PrefabGUID(FirstGuid + techs.Count),
                PrefabName = GearTechName(index),
                SourceTechName = SourceTech,
                VBloodUnit = teacher.Unit,
                VBloodTech = teacher.Tech,
                DisplayName = name,
                DisplayNamePl = namePl,
                Description = description,
                DescriptionPl = descriptionPl,
                IconItem = iconItem,
            });
        }

        // The icon comes from the first accessory in AccessoryCatalog.All, so that list needs at
        // least one entry.
        AddGear(AccessoriesGearTech, global::DeepRising.Shared.AccessoryCatalog.Teacher,
            "Rod Accessories", "Akcesoria do wędki",
            "Unlocks the ability to make rod accessories at the Woodworking Bench.",
            "Odblokowuje umiejętność wykonywania akcesoriów do wędki na stole do pracy " +
            "z drewnem.",
            global::DeepRising.Shared.AccessoryCatalog.All[0].Item);

        foreach (var rod in global::DeepRising.Shared.RodCatalog.All)
        {
            AddGear(rod.Tier, rod.Teacher, rod.Name, rod.NamePl,
                "Unlocks the ability to make the " + rod.Name + " at the Woodworking Bench.",
                "Odblokowuje umiejętność wykonania przedmiotu " + rod.NamePl +
                " na stole do pracy z drewnem.",
                rod.Item);
        }

        return techs.ToArray();
    }

    public static readonly CustomTechDefinition[] All = Build();
}
