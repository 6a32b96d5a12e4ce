using System.Collections.Generic;
using DeepRising.Shared;
using Stunlock.Core;

namespace DeepRising.CustomItems;

/// <summary>
/// An item and its amount, as a custom recipe's input or output.
/// </summary>
internal struct RecipeOutput
{
    public string Item;
    public int Amount;

    public RecipeOutput(string item, int amount)
    {
        Item = item;
        Amount = amount;
    }
}

/// <summary>
/// A recipe the game has never heard of, described as plain managed data.
///
/// <see cref="Outputs"/> is the yield that always appears; a rolled extra
/// rides in <see cref="BonusItem"/> and <see cref="BonusChance"/>.
/// </summary>
internal sealed class CustomRecipeDefinition
{
    public PrefabGUID Guid;
    public string PrefabName;
    public string SourceRecipeName;
    public string InputItem;

    // Every ingredient the recipe takes, InputItem included as its first.
    // Null for the single-input recipes.
    public RecipeOutput[] Inputs;

    /// <summary>
    /// The technology that unlocks this recipe, null for the refining and
    /// feeding recipes.
    /// </summary>
    public string UnlockTech;

    public RecipeOutput[] Outputs;

    // An output that rolls for itself rather than always appearing: a Gravetooth
    // Pike's sometimes-emerald. BonusItem null means Outputs alone.
    public string BonusItem;
    public float BonusChance;

    /// <summary>
    /// The station prefab names this recipe is offered at.
    /// </summary>
    public string[] Stations;
    public StationRecipeList RecipeList;
}

/// <summary>
/// The custom recipes: refining at the blood presses, feeding at the prison
/// cell, brews at the alchemy table and gear at the woodworking bench.
/// </summary>
internal static class CustomRecipeCatalog
{
    /// <summary>
    /// Each recipe's guid is FirstGuid plus its position in All, taken from recipes.Count just
    /// before it is added. The twelve refining recipes get FirstGuid to FirstGuid + 11 and the
    /// feeding recipes follow. Inserting or reordering anything shifts the guid of every later
    /// recipe.
    /// </summary>
    private const int FirstGuid = 1146180585;

    private const string PrefabNamePrefix = "Recipe_Ingredient_Fish_DeepRising_";
    private const string PrefabNameSuffix = "_Refine";

    private const string SourceRecipe = "Recipe_Ingredient_Fish_T01_FatGoby_Fishoil";
    private const string FishPrefabPrefix = "Item_Ingredient_Fish_DeepRising_";

    // Every fish's oil stack is a single Fat Goby's multiplied up.
    private const string FishOil = "Item_Ingredient_Fishoil";
    private const string FishBones = "Item_Ingredient_FishBone";

    private const string BloodEssence = "Item_BloodEssence_T01";
    private const string GreaterBloodEssence = "Item_BloodEssence_T02_Greater";

    private const string RegularEmerald = "Item_Ingredient_Gem_Emerald_T02";
    private const string FlawlessEmerald = "Item_Ingredient_Gem_Emerald_T03";
    private const string FlawlessMiststone = "Item_Ingredient_Gem_Miststone_T03";
    private const string FlawlessTopaz = "Item_Ingredient_Gem_Topaz_T03";

    private const float PikeGemChance = 0.25f;

    // Always on offer, where the pike's is a chance.
    private const float Certain = 1f;
    // What a single Fat Goby refines into.
    private const int FatGobyOil = 6;

    private const string FeedRecipePrefix = "Recipe_Misc_FeedPrisoner_Fish_DeepRising_";
    private const string FeedSourceRecipe = "Recipe_Misc_FeedPrisoner_Fish_FatGoby";

    private const string BrewRecipePrefix = "Recipe_Consumable_DeepRising_Brew_";
    private const string BrewSourceRecipe = "Recipe_Consumable_HealingPotion_T01";
    private const int FishPerBrew = 1;

    private const string GearRecipePrefix = "Recipe_DeepRising_";
    private const string GearSourceRecipe = "Recipe_Weapon_FishingPole_T01";

    private static readonly string[] BloodPresses =
    {
        "TM_RefinementStation_BloodPress_Small",
        "TM_RefinementStation_BloodPress_Large",
    };
    private static readonly string[] PrisonCells =
    {
        "TM_SpecialStation_PrisonCell",
    };
    private static readonly string[] AlchemyTables =
    {
        "TM_CraftingStation_AlchemyLab_Small",
    };
    private static readonly string[] WoodworkingBenches =
    {
        "TM_CraftingStation_WoodworkingBench",
    };

    /// <summary>
    /// Built once, on first use of the class. Refresh later replaces brew Inputs in these same
    /// objects rather than rebuilding the array.
    /// </summary>
    public static readonly CustomRecipeDefinition[] All = Build();

    /// <summary>
    /// The refining recipe whose input is this fish, if there is one.
    /// </summary>
    public static CustomRecipeDefinition RefiningOf(string fishItem)
    {
        foreach (var recipe in All)
        {
            // Refining recipes leave RecipeList at its default, while feeding, brew and gear
            // recipes set Workstation. The feeding recipe shares the fish as InputItem, so this
            // test is what picks the refining one.
            if (recipe.RecipeList == default(StationRecipeList)
                && recipe.InputItem == fishItem)
            {
                return recipe;
            }
        }
        return null;
    }

    private static CustomRecipeDefinition[] Build()
    {
        var recipes = new List<CustomRecipeDefinition>();

        // Outputs keep the order oil, then the second item. The registry writes them into the
        // source recipe's output slots one for one and throws if the counts differ.
        void Refining(string fish, int oilMultiple, string secondItem,
            int secondAmount, string bonusItem = null, float bonusChance = 0)
        {
            recipes.Add(new CustomRecipeDefinition
            {
                Guid = new PrefabGUID(FirstGuid + recipes.Count),
                PrefabName = PrefabNamePrefix + fish + PrefabNameSuffix,
                SourceRecipeName = SourceRecipe,
                InputItem = FishPrefabPrefix + fish,
                Outputs = new[]
                {
                    new RecipeOutput(FishOil, oilMultiple * FatGobyOil),
                    new RecipeOutput(secondItem, secondAmount),
                },
                BonusItem = bonusItem,
                BonusChance = bonusChance,
                Stations = BloodPresses,
            });
        }

        // The oil amount is oilMultiple times FatGobyOil, so 4 gives 24 oil and 20 gives 120.
        Refining("AshgillPerch", oilMultiple: 4, FishBones, 4);
        Refining("VeinfinMinnow", oilMultiple: 2, BloodEssence, 15);
        Refining("DuskscaleCarp", oilMultiple: 2, BloodEssence, 5);
        Refining("IronjawChub", oilMultiple: 2, BloodEssence, 5);
        Refining("GravetoothPike", oilMultiple: 8, FishBones, 8, RegularEmerald, PikeGemChance);
        Refining("CrimsonEel", oilMultiple: 4, GreaterBloodEssence, 3);
        Refining("EclipseKoi", oilMultiple: 4, BloodEssence, 10);
        Refining("StormgillSturgeon", oilMultiple: 4, BloodEssence, 10);
        // Certain gives a BonusChance of 1, against the pike's 0.25.
        Refining("OldMossback", oilMultiple: 20, FishBones, 20,
            FlawlessEmerald, Certain);
        Refining("CrimsonMatriarch", oilMultiple: 4, GreaterBloodEssence, 10);
        Refining("ArgentLeviathan", oilMultiple: 4, BloodEssence, 15,
            FlawlessMiststone, Certain);
        Refining("Voltfang", oilMultiple: 4, GreaterBloodEssence, 5,
            FlawlessTopaz, Certain);

        // A feeding recipe for every fish with a refining recipe, in the same order.
        for (int i = 0, count = recipes.Count; i < count; i++)
        {
            // count is read before the loop, so the feeding recipes added inside it are not walked
            // again. The fish name is InputItem with FishPrefabPrefix cut off, so
            // Item_Ingredient_Fish_DeepRising_Voltfang gives Voltfang.
            var fish = recipes[i].InputItem.Substring(FishPrefabPrefix.Length);
            recipes.Add(new CustomRecipeDefinition
            {
                Guid = new PrefabGUID(FirstGuid + recipes.Count),
                PrefabName = FeedRecipePrefix + fish,
                SourceRecipeName = FeedSourceRecipe,
                InputItem = FishPrefabPrefix + fish,
                Outputs = new[] { new RecipeOutput(CustomItemCatalog.FeedPrefabPrefix + fish, 1) },
                Stations = PrisonCells,
                RecipeList = StationRecipeList.Workstation,
            });
        }

        // A brew for every BrewCatalog entry: a fish plus its blood essence,
        // yielding the brew's item.
        foreach (var brew in BrewCatalog.All)
        {
            // Inputs repeats the fish as its first entry, so InputItem and Inputs[0] agree;
            // Refresh rebuilds this same pair.
            recipes.Add(new CustomRecipeDefinition
            {
                Guid = new PrefabGUID(FirstGuid + recipes.Count),
                PrefabName = BrewRecipePrefix + brew.Name,
                SourceRecipeName = BrewSourceRecipe,
                // The first input.
                InputItem = FishPrefabPrefix + brew.Fish,
                Inputs = new[]
                {
                    new RecipeOutput(FishPrefabPrefix + brew.Fish, FishPerBrew),
                    new RecipeOutput(brew.EssenceItem, brew.EssenceAmount),
                },
                UnlockTech = brew.UnlockTech,
                Outputs = new[] { new RecipeOutput(brew.ItemPrefabName, 1) },
                Stations = AlchemyTables,
                RecipeList = StationRecipeList.Workstation,
            });
        }

        // The Woodworking Bench's gear, every accessory and every rod:
        // InputItem is the first requirement, Inputs the whole list.
        void Gear(string item, System.Collections.Generic.List<ItemCost> cost, int gearTech)
        {
            // inputs[0] below throws ArgumentOutOfRangeException for an empty cost, so every
            // accessory and rod needs at least one requirement. The first cost entry becomes
            // InputItem.
            var inputs = new System.Collections.Generic.List<RecipeOutput>();
            foreach (var requirement in cost)
            {
                inputs.Add(new RecipeOutput(requirement.Item, requirement.Amount));
            }
            recipes.Add(new CustomRecipeDefinition
            {
                Guid = new PrefabGUID(FirstGuid + recipes.Count),
                PrefabName = GearRecipePrefix + item,
                SourceRecipeName = GearSourceRecipe,
                InputItem = inputs[0].Item,
                Inputs = inputs.ToArray(),
                UnlockTech = CustomTechCatalog.GearTechName(gearTech),
                Outputs = new[] { new RecipeOutput(item, 1) },
                Stations = WoodworkingBenches,
                RecipeList = StationRecipeList.Workstation,
            });
        }
        foreach (var accessory in AccessoryCatalog.All)
        {
            Gear(accessory.Item, accessory.Cost, CustomTechCatalog.AccessoriesGearTech);
        }
        // A rod's recipe is unlocked by its own tier's gear tech.
        foreach (var rod in RodCatalog.All)
        {
            // rod.Tier is passed as the gear tech number handed to GearTechName.
            Gear(rod.Item, rod.Cost, rod.Tier);
        }

        return recipes.ToArray();
    }

    /// <summary>
    /// Rebuild the brewing recipes' requirement lists from BrewCatalog.
    /// </summary>
    public static void Refresh()
    {
        // Matches brew recipes by PrefabName and replaces only Inputs; Guid, InputItem, Outputs
        // and UnlockTech stay as Build made them. A brew whose name has no recipe in All is passed
        // over.
        foreach (var brew in BrewCatalog.All)
        {
            foreach (var recipe in All)
            {
                if (recipe.PrefabName != BrewRecipePrefix + brew.Name)
                {
                    continue;
                }
                recipe.Inputs = new[]
                {
                    new RecipeOutput(FishPrefabPrefix + brew.Fish, FishPerBrew),
                    new RecipeOutput(brew.EssenceItem, brew.EssenceAmount),
                };
            }
        }
    }
}
