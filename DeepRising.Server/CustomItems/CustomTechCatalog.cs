/*
 * Builds the fixed list of custom tech unlocks: one per brew tier teacher in BrewCatalog, one for
 * rod accessories, then one per rod in RodCatalog. Each entry is cloned from the same source tech
 * and takes its VBlood unit and tech from its teacher. It also carries English and Pl display text
 * and an icon item. Guids are handed out in build order when the class is first used, and Find
 * looks names up in the resulting array.
 */
#nullable enable

using DeepRising.Shared;
using Stunlock.Core;

namespace DeepRising.CustomItems;

// The techs are blood knowledge entries in the same shape as the vanilla Tech_Collection_VBlood_*
// entries, but registered under our own prefab GUIDs.
internal static class CustomTechCatalog
{
    /// <summary>
    /// Techs take consecutive guids from here in build order: brew tiers first, then the
    /// accessories tech, then one per rod. Reordering Build shifts every later guid.
    /// </summary>
    private const int FirstGuid = 1146182585;

    // The brew unlocks are the Tech_Collection_VBlood_DeepRising_Brews_T0## entries.
    private const string BrewTechPrefix = "Tech_Collection_VBlood_DeepRising_Brews_T0";

    // The vanilla tech the custom ones are cloned from.
    private const string SourceTech = "Tech_Collection_VBlood_T07_HarpyGems";

    public static string BrewTechName(int tier)
    {
        // Plain concatenation, so tier 3 gives the prefix followed by 3, ending in T03.
        return BrewTechPrefix + tier;
    }

    // The gear unlocks are the Tech_Collection_VBlood_DeepRising_Gear_T0## entries.
    private const string GearTechPrefix = "Tech_Collection_VBlood_DeepRising_Gear_T0";

    public static string GearTechName(int index)
    {
        return GearTechPrefix + index;
    }

    // The rod accessories unlock.
    public const int AccessoriesGearTech = 1;

    /// <summary>
    /// Built once by the static initializer; Find scans it linearly and returns the first matching
    /// prefab name, or null.
    /// </summary>
    public static readonly CustomTechDefinition[] All = Build();

    public static CustomTechDefinition? Find(string prefabName)
    {
        foreach (CustomTechDefinition t in All)
        {
            if (t.PrefabName == prefabName)
            {
                return t;
            }
        }

        return null;
    }

    private static CustomTechDefinition[] Build()
    {
        var techs = new List<CustomTechDefinition>();

        // Guid is FirstGuid plus the number of techs already added. With four brew teachers, for
        // example, the accessories tech gets FirstGuid + 4.
        void AddGear(int index, VBloodTeacher teacher, string name, string namePl, string description, string descriptionPl, string iconItem)
        {
            techs.Add(new CustomTechDefinition
            {
                Guid = new PrefabGUID(FirstGuid + techs.Count),
                PrefabName = GearTechName(index),
                SourceTechName = SourceTech,
                VBloodUnit = teacher.Unit,
                VBloodTech = teacher.Tech,
                DisplayName = name,
                DisplayNamePl = namePl,
                Description = description,
                DescriptionPl = descriptionPl,
                IconItem = iconItem
            });
        }

        foreach ((int tier, VBloodTeacher teacher) in BrewCatalog.Teachers)
        {
            // The same numeral goes into both display names and both descriptions.
            string roman = BrewCatalog.TierNumeral(tier);
            techs.Add(new CustomTechDefinition
            {
                Guid = new PrefabGUID(FirstGuid + techs.Count),
                PrefabName = BrewTechName(tier),
                SourceTechName = SourceTech,
                VBloodUnit = teacher.Unit,
                VBloodTech = teacher.Tech,
                DisplayName = "Brews " + roman,
                DisplayNamePl = "Wywary " + roman,
                Description = "Unlocks the ability to make brews of tier " + roman + " from fish and Blood Essence at the Alchemy Table.",
                DescriptionPl = "Odblokowuje umiejętność warzenia wywarów stopnia " + roman + " z ryb i esencji krwi na stole alchemicznym.",
                // The unlock box shows the tier's first brew.
                IconItem = BrewCatalog.FirstOfTier(tier).ItemPrefabName
            });
        }

        // The accessories unlock uses the first catalog accessory's item as its icon.
        AddGear(AccessoriesGearTech, AccessoryCatalog.Teacher, "Rod Accessories", "Akcesoria do wędki",
            "Unlocks the ability to make rod accessories at the Woodworking Bench.",
            "Odblokowuje umiejętność wykonywania akcesoriów do wędki na stole do pracy z drewnem.",
            AccessoryCatalog.All[0].Item);

        foreach (RodItem rod in RodCatalog.All)
        {
            // Each rod's gear index is its Tier, and its name is reused in both descriptions.
            AddGear(rod.Tier, rod.Teacher, rod.Name, rod.NamePl,
                "Unlocks the ability to make the " + rod.Name + " at the Woodworking Bench.",
                "Odblokowuje umiejętność wykonania przedmiotu " + rod.NamePl + " na stole do pracy z drewnem.",
                rod.Item);
        }

        return techs.ToArray();
    }
}
