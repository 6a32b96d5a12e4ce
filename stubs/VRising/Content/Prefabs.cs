// Stand-in for V Rising's game content: the prefabs (name, GUID, kind) that the mod's code and its data files
// name, and the few links between them that the game's data holds (zone debuffs, V Blood lessons, recipes,
// mission drop groups). The GUIDs the mod's code writes keep their values; the others are the FNV-1a hash of
// the name, as a signed 32-bit number.
namespace GameContent;

public enum PrefabKind
{
    Item,
    Unit,
    Buff,
    Ability,
    Recipe,
    Tech,
    Station,
    Zone,
    DropGroup
}

public static class Content
{
    public static readonly (string Name, int Guid, PrefabKind Kind)[] Prefabs =
    {
        // The game's fishing: the pole, its cast and the buffs a cast leaves; the fishing spot.
        ("Item_Weapon_FishingPole_T01", 1302850112, PrefabKind.Item),
        ("EquipBuff_Weapon_FishingPole_Base", 1697379100, PrefabKind.Buff),
        ("AB_Fishing_Draw_Cast", -849143290, PrefabKind.Ability),
        ("AB_Fishing_Target_Buff", -272166760, PrefabKind.Buff),
        ("AB_Fishing_Ready_Buff", 1753229314, PrefabKind.Buff),
        ("AB_Fishing_Draw_TravelToTarget_Buff", -1130746976, PrefabKind.Buff),
        ("Char_Fish_General", 583579587, PrefabKind.Unit),
        // Fish and what fishing, refining and the prisons make of them.
        ("Item_Ingredient_Fish_FatGoby_T01", -692090380, PrefabKind.Item),
        ("Item_Ingredient_Fish_SageFish_T02", 409180515, PrefabKind.Item),
        ("Item_Ingredient_Fish_GoldenRiverBass_T03", 142818468, PrefabKind.Item),
        ("Item_Ingredient_Fish_Corrupted_T03", 564770338, PrefabKind.Item),
        ("Item_Ingredient_Fishoil", 1234609133, PrefabKind.Item),
        ("Item_Ingredient_FishBone", -1061655491, PrefabKind.Item),
        ("FakeItem_FeedPrisoner_FatGoby", 1245717739, PrefabKind.Item),
        ("FakeItem_FeedPrisoner_GoldenRiverBass", -1788694339, PrefabKind.Item),
        ("FakeItem_FeedPrisoner_Corrupted", -545418205, PrefabKind.Item),
        // Materials: gear costs, baits, junk and loot.
        ("Item_Ingredient_Worm", -1517575258, PrefabKind.Item),
        ("Item_Ingredient_Plank", 327842415, PrefabKind.Item),
        ("Item_Ingredient_ReinforcedPlank", 1020622178, PrefabKind.Item),
        ("Item_Ingredient_Thread_Coarse", 783556087, PrefabKind.Item),
        ("Item_Ingredient_Silk", 1758794616, PrefabKind.Item),
        ("Item_Ingredient_Stone", 217228926, PrefabKind.Item),
        ("Item_Ingredient_Mineral_CopperIngot", -334895710, PrefabKind.Item),
        ("Item_Ingredient_Mineral_IronBar", 401765845, PrefabKind.Item),
        ("Item_Ingredient_Mineral_DarkSilverBar", -1656224424, PrefabKind.Item),
        ("Item_Ingredient_Gem_Emerald_T02", -1208013342, PrefabKind.Item),
        ("Item_Ingredient_Gem_Emerald_T03", -1191235723, PrefabKind.Item),
        ("Item_Ingredient_Gem_Miststone_T03", -1595620097, PrefabKind.Item),
        ("Item_Ingredient_Gem_Topaz_T03", -1076368819, PrefabKind.Item),
        ("Item_BloodEssence_T01", 1623112393, PrefabKind.Item),
        ("Item_BloodEssence_T02_Greater", 1994012321, PrefabKind.Item),
        ("Item_BloodEssence_T03_Primal", -1064851935, PrefabKind.Item),
        // The potion the brews are made from, with its ability chain.
        ("Item_Consumable_PhysicalPowerPotion_T01", 388471598, PrefabKind.Item),
        ("Item_Consumable_HealingPotion_T01", 1858675266, PrefabKind.Item),
        ("AB_Consumable_PhysicalPowerPotion_T01_AbilityGroup", 1763688714, PrefabKind.Ability),
        ("AB_Consumable_PhysicalPowerPotion_T01_Cast", -7482320, PrefabKind.Ability),
        ("AB_Consumable_PhysicalPowerPotion_T01_Activate", 302363050, PrefabKind.Ability),
        ("AB_Consumable_PhysicalPowerPotion_T01_Buff", 1353020146, PrefabKind.Buff),
        // Recipes the mod's recipes are cloned from.
        ("Recipe_Ingredient_Fish_T01_FatGoby_Fishoil", -1348024832, PrefabKind.Recipe),
        ("Recipe_Misc_FeedPrisoner_Fish_FatGoby", -722683817, PrefabKind.Recipe),
        ("Recipe_Consumable_HealingPotion_T01", -355454399, PrefabKind.Recipe),
        ("Recipe_Weapon_FishingPole_T01", 1741184599, PrefabKind.Recipe),
        // Stations.
        ("TM_RefinementStation_BloodPress_Small", -1300398324, PrefabKind.Station),
        ("TM_RefinementStation_BloodPress_Large", 1535686708, PrefabKind.Station),
        ("TM_SpecialStation_PrisonCell", -2012188948, PrefabKind.Station),
        ("TM_CraftingStation_AlchemyLab_Small", 707453518, PrefabKind.Station),
        ("TM_CraftingStation_WoodworkingBench", 38103074, PrefabKind.Station),
        // V Bloods and the techs they teach.
        ("CHAR_Bandit_Fisherman_VBlood", 281992039, PrefabKind.Unit),
        ("CHAR_Bandit_Tourok_VBlood", -354069568, PrefabKind.Unit),
        ("CHAR_Militia_BishopOfDunley_VBlood", -108214470, PrefabKind.Unit),
        ("CHAR_Spider_Queen_VBlood", 562366437, PrefabKind.Unit),
        ("CHAR_ChurchOfLight_Sommelier_VBlood", 1960943823, PrefabKind.Unit),
        ("CHAR_Gloomrot_TheProfessor_VBlood", -413681369, PrefabKind.Unit),
        ("Tech_Collection_VBlood_T03_Fisherman", -857135813, PrefabKind.Tech),
        ("Tech_Collection_VBlood_T04_Quincey", 1473005349, PrefabKind.Tech),
        ("Tech_Collection_VBlood_T06_Raziel", 2067650444, PrefabKind.Tech),
        ("Tech_Collection_VBlood_T06_SpiderQueen", 1177787846, PrefabKind.Tech),
        ("Tech_Collection_VBlood_T07_Sommelier", -1294538449, PrefabKind.Tech),
        ("Tech_Collection_VBlood_T07_Professor", 941979201, PrefabKind.Tech),
        ("Tech_Collection_VBlood_T07_HarpyGems", 868450428, PrefabKind.Tech),
        // Creatures of the deep and of the legend fights.
        ("CHAR_Cursed_Toad", -638127299, PrefabKind.Unit),
        ("CHAR_Cursed_Worm", -906848530, PrefabKind.Unit),
        ("CHAR_Undead_Drowned", 1186994747, PrefabKind.Unit),
        ("CHAR_Gloomrot_TeslaCoil", -90788944, PrefabKind.Unit),
        // Effects shown on legendary spots.
        ("Buff_General_Water_Ripples", 73406539, PrefabKind.Buff),
        ("Buff_General_Water_Splash", 1755137679, PrefabKind.Buff),
        ("Buff_General_Blood_Mist", 397935876, PrefabKind.Buff),
        ("Buff_General_Blood_Splash", -562912290, PrefabKind.Buff),
        ("Buff_General_Silver_Shimmer", 57218841, PrefabKind.Buff),
        ("Buff_General_Lightning_Arc", 28140233, PrefabKind.Buff),
        ("Buff_General_Lightning_Strike", -711357443, PrefabKind.Buff),
        // Area zones the legendary spots copy, and the debuffs they give.
        ("TM_Zone_Environment_CursedFog", -1413383482, PrefabKind.Zone),
        ("TM_Zone_Environment_BloodMist", 2129927641, PrefabKind.Zone),
        ("TM_Zone_Environment_SilverDust", -1507716771, PrefabKind.Zone),
        ("TM_Zone_Environment_Gloomrot_Radiation", -2059385635, PrefabKind.Zone),
        ("Buff_General_CursedFog_Debuff", 990934053, PrefabKind.Buff),
        ("Buff_General_BloodMist_Debuff", -1590019144, PrefabKind.Buff),
        ("Buff_General_SilverDust_Debuff", 302475004, PrefabKind.Buff),
        ("Buff_General_Radiation_Debuff", -2123436714, PrefabKind.Buff),
        // Drop groups that servant missions roll.
        ("DG_Mission_Fishing_T01", 258383464, PrefabKind.DropGroup),
        ("DG_Mission_Fishing_T02", 308716321, PrefabKind.DropGroup),
    };

    // The debuff each area zone gives whoever stands in it.
    public static readonly (string Zone, string Debuff)[] ZoneDebuffs =
    {
        ("TM_Zone_Environment_CursedFog", "Buff_General_CursedFog_Debuff"),
        ("TM_Zone_Environment_BloodMist", "Buff_General_BloodMist_Debuff"),
        ("TM_Zone_Environment_SilverDust", "Buff_General_SilverDust_Debuff"),
        ("TM_Zone_Environment_Gloomrot_Radiation", "Buff_General_Radiation_Debuff"),
    };

    // The tech a V Blood teaches when it is fed on.
    public static readonly (string Unit, string Tech)[] VBloodTechs =
    {
        ("CHAR_Bandit_Fisherman_VBlood", "Tech_Collection_VBlood_T03_Fisherman"),
        ("CHAR_Bandit_Tourok_VBlood", "Tech_Collection_VBlood_T04_Quincey"),
        ("CHAR_Militia_BishopOfDunley_VBlood", "Tech_Collection_VBlood_T06_Raziel"),
        ("CHAR_Spider_Queen_VBlood", "Tech_Collection_VBlood_T06_SpiderQueen"),
        ("CHAR_ChurchOfLight_Sommelier_VBlood", "Tech_Collection_VBlood_T07_Sommelier"),
        ("CHAR_Gloomrot_TheProfessor_VBlood", "Tech_Collection_VBlood_T07_Professor"),
    };

    // Each recipe: the station it is made at, what it takes and what it gives.
    public static readonly (string Recipe, string Station, (string Item, int Amount)[] Inputs, (string Item, int Amount)[] Outputs)[] Recipes =
    {
        ("Recipe_Ingredient_Fish_T01_FatGoby_Fishoil", "TM_RefinementStation_BloodPress_Small",
            new[] { ("Item_Ingredient_Fish_FatGoby_T01", 1) }, new[] { ("Item_Ingredient_Fishoil", 6), ("Item_Ingredient_FishBone", 2) }),
        ("Recipe_Misc_FeedPrisoner_Fish_FatGoby", "TM_SpecialStation_PrisonCell",
            new[] { ("Item_Ingredient_Fish_FatGoby_T01", 1) }, new[] { ("FakeItem_FeedPrisoner_FatGoby", 1) }),
        ("Recipe_Consumable_HealingPotion_T01", "TM_CraftingStation_AlchemyLab_Small",
            new[] { ("Item_BloodEssence_T01", 5) }, new[] { ("Item_Consumable_HealingPotion_T01", 1) }),
        ("Recipe_Weapon_FishingPole_T01", "TM_CraftingStation_WoodworkingBench",
            new[] { ("Item_Ingredient_Plank", 4), ("Item_Ingredient_Thread_Coarse", 2) }, new[] { ("Item_Weapon_FishingPole_T01", 1) }),
    };

    // What each mission drop group rolls: an item, or another group when IsGroup is set.
    public static readonly (string Group, (string Prefab, int Quantity, int Weight, bool IsGroup)[] Entries)[] DropGroups =
    {
        ("DG_Mission_Fishing_T01", new[]
        {
            ("Item_Ingredient_Fish_FatGoby_T01", 3, 60, false),
            ("Item_Ingredient_Fish_SageFish_T02", 2, 30, false),
            ("DG_Mission_Fishing_T02", 1, 10, true),
        }),
        ("DG_Mission_Fishing_T02", new[]
        {
            ("Item_Ingredient_Fish_GoldenRiverBass_T03", 1, 70, false),
            ("Item_Ingredient_Fish_Corrupted_T03", 1, 30, false),
        }),
    };

    // Where the regions lie: each a polygon of x/z corners.
    public static readonly (string Region, (float X, float Z)[] Outline)[] Regions =
    {
        ("FarbaneWoods", new (float, float)[] { (-2000, -1000), (-1000, -1000), (-1000, 1000), (-2000, 1000) }),
        ("DunleyFarmlands", new (float, float)[] { (-1000, -1000), (0, -1000), (0, 1000), (-1000, 1000) }),
        ("SilverlightHills", new (float, float)[] { (0, -1000), (1000, -1000), (1000, 1000), (0, 1000) }),
        ("Gloomrot_South", new (float, float)[] { (1000, -1000), (2000, -1000), (2000, 0), (1000, 0) }),
        ("Gloomrot_North", new (float, float)[] { (1000, 0), (2000, 0), (2000, 1000), (1000, 1000) }),
    };

    // The game's own fishing spots (Char_Fish_General). Spots less than 25 m apart are one water; a water of
    // 13 spots or more is deep.
    public static readonly (float X, float Y, float Z)[] FishingSpots =
    {
        // FarbaneWoods: a lake and a pond.
        (-1600, 0, 0), (-1585, 0, 10), (-1570, 0, 0), (-1585, 0, -12), (-1615, 0, -10),
        (-1200, 0, -500), (-1188, 0, -490), (-1212, 0, -488),
        // DunleyFarmlands: a stretch of river.
        (-640, 0, 200), (-625, 0, 200), (-610, 0, 200), (-595, 0, 200), (-580, 0, 200), (-565, 0, 200),
        // SilverlightHills: a large lake, deep (and so silver) water, and a pool.
        (640, 0, -200), (636, 0, -183), (625, 0, -169), (609, 0, -161), (591, 0, -161), (575, 0, -169), (564, 0, -183),
        (560, 0, -200), (564, 0, -217), (575, 0, -231), (591, 0, -239), (609, 0, -239), (625, 0, -231), (636, 0, -217),
        (300, 0, 500), (312, 0, 510), (290, 0, 512),
        // Gloomrot_South: a long flooded trench, deep water.
        (1400, 0, -500), (1415, 0, -500), (1430, 0, -500), (1445, 0, -500), (1460, 0, -500), (1475, 0, -500), (1490, 0, -500),
        (1505, 0, -500), (1520, 0, -500), (1535, 0, -500), (1550, 0, -500), (1565, 0, -500), (1580, 0, -500), (1595, 0, -500),
        // Gloomrot_North: a pool.
        (1500, 0, 500), (1512, 0, 508), (1490, 0, 512),
    };
}
