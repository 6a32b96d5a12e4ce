/*
 * Drives castle stations with PlayerActions.UseStation while standing near the prison cell, and
 * reads the results from inventories. Refining a Voltfang at a blood press adds one topaz and
 * greater blood essence to the press outputs. The mod's brew and float are crafted from given
 * ingredients while the reel is refused. The fishing mission's drop group is also compared under
 * two ServantRarityCap settings.
 */
using ProjectM;
using Unity.Entities;
using Xunit;

namespace DeepRising.Server.Tests;

// What the mod adds to the castle's work: its recipes at the stations, the refining bonus of a fish and the fish
// servants bring from missions.
public class WorkTests
{
    [Fact]
    public void Refining_a_legendary_fish_at_a_blood_press_gives_its_outputs_and_its_bonus_gem()
    {
        var angler = new Angler();
        angler.GoToStations();
        angler.Say($".fish give {angler.Name} Voltfang 1");
        // The topaz count is taken before refining, so the bonus is measured as a difference
        // whatever the presses already held.
        int topaz = Refined("Item_Ingredient_Gem_Topaz_T03");

        // UseStation returns null when the station takes the recipe, and a reason text when it
        // refuses.
        Assert.Null(PlayerActions.UseStation(angler.World, angler.Character, "Recipe_Ingredient_Fish_DeepRising_Voltfang_Refine"));
        TestServer.Seconds(12);

        Assert.Equal(topaz + 1, Refined("Item_Ingredient_Gem_Topaz_T03"));
        // Only a lower bound of five greater essences is checked, not an exact count.
        Assert.True(Refined("Item_BloodEssence_T02_Greater") >= 5);
    }

    [Fact]
    public void The_mods_brews_and_gear_are_made_at_the_castles_stations_from_what_their_recipes_ask()
    {
        var angler = new Angler();
        angler.GoToStations();
        angler.Say($".fish give {angler.Name} AshgillPerch 1");
        angler.Say(".fishprobe item Item_BloodEssence_T01 30");
        angler.Say(".fishprobe item Item_Ingredient_FishBone 30");

        // The reel is refused for lack of inputs, while the brew and float below are made from the
        // fish, essence and bones just given.
        Assert.Equal("missing what it takes", PlayerActions.UseStation(angler.World, angler.Character, "Recipe_DeepRising_Item_DeepRising_Accessory_Reel"));
        Assert.Null(PlayerActions.UseStation(angler.World, angler.Character, "Recipe_Consumable_DeepRising_Brew_Hunt1"));
        Assert.Null(PlayerActions.UseStation(angler.World, angler.Character, "Recipe_DeepRising_Item_DeepRising_Accessory_Float"));
        TestServer.Seconds(11);

        Assert.Equal((1, 1), (angler.Holds("Item_Consumable_DeepRising_Brew_Hunt1"), angler.Holds("Item_DeepRising_Accessory_Float")));
        // All three inputs end at zero, so the two recipes used up all 1 fish, 30 essences and 30
        // bones.
        Assert.Equal((0, 0, 0), (angler.Holds("Item_Ingredient_Fish_DeepRising_AshgillPerch"), angler.Holds("Item_BloodEssence_T01"), angler.Holds("Item_Ingredient_FishBone")));
    }

    [Fact]
    public void Servant_missions_bring_no_fish_above_the_rarity_cap_and_bring_them_again_once_it_is_raised()
    {
        TestServer.Configure("ServantRarityCap", "Common");
        try
        {
            // With the cap at Common, the third entry is a plain fish item instead of the T02 drop
            // group.
            Assert.Equal(new[] { "Item_Ingredient_Fish_FatGoby_T01", "Item_Ingredient_Fish_SageFish_T02", "Item_Ingredient_Fish_Corrupted_T03" }, Mission());
        }
        finally
        {
            // This is restored in finally, so a failing assert still leaves Rare for the last
            // check and for later tests.
            TestServer.Configure("ServantRarityCap", "Rare");
        }
        Assert.Equal(new[] { "Item_Ingredient_Fish_FatGoby_T01", "Item_Ingredient_Fish_SageFish_T02", "DG_Mission_Fishing_T02" }, Mission());
    }

    // What the output inventories of the blood presses hold of an item.
    private static int Refined(string item) =>
        TestServer.Em.CreateEntityQuery(ComponentType.ReadOnly<Refinementstation>()).ToEntityArray(Unity.Collections.Allocator.Temp)
            .SelectMany(press => TestServer.Em.GetBuffer<InventoryBuffer>(TestServer.Em.GetComponentData<Refinementstation>(press).OutputInventoryEntity.GetEntityOnServer()).ToArray())
            .Where(slot => TestServer.Name(slot.ItemType) == item).Sum(slot => slot.Amount);

    // What the fishing mission's drop group holds now.
    private static string[] Mission()
    {
        // The drop group is read from its prefab entity, found through the GUID map by name.
        TestServer.Host.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(TestServer.Guid("DG_Mission_Fishing_T01"), out Entity group);
        // The result keeps the buffer's order, which the assertions compare exactly.
        return TestServer.Em.GetBuffer<ItemDataDropGroupBuffer>(group).ToArray().Select(entry => TestServer.Name(entry.DropItemPrefab)).ToArray();
    }
}
