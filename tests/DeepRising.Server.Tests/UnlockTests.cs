/*
 * Checks the progression the mod grants. Defeating the fisherman V Blood unlocks that boss's own
 * tech plus the mod's brew and gear techs, with eight recipes in all. A player whose saved JSON
 * record lists a bought rod tier and accessories receives them as items, and only once, after
 * joining.
 */
using ProjectM;
using ProjectM.Network;
using Unity.Entities;
using Xunit;

namespace DeepRising.Server.Tests;

// The mod's recipes taught as V Bloods fall, and the rods and accessories once bought handed out as items.
public class UnlockTests
{
    [Fact]
    public void A_defeated_V_Blood_hands_over_the_mods_techs_that_hang_on_it_and_their_recipes()
    {
        var angler = new Angler();
        // Unlocked techs and recipes are read from the user's progression entity, not from the
        // character.
        Entity progression = TestServer.Em.GetComponentData<ProgressionMapper>(angler.User).ProgressionEntity.GetEntityOnServer();
        Assert.True(PlayerActions.DefeatVBlood(angler.World, angler.Character, "CHAR_Bandit_Fisherman_VBlood"));

        // The buffers are read only after 10.5 s of frames have run.
        TestServer.Seconds(10.5);

        List<string> techs = TestServer.Em.GetBuffer<UnlockedProgressionElement>(progression).ToArray().Select(tech => TestServer.Name(tech.UnlockedPrefab)).ToList();
        List<string> recipes = TestServer.Em.GetBuffer<UnlockedRecipeElement>(progression).ToArray().Select(recipe => TestServer.Name(recipe.UnlockedRecipe)).ToList();
        // The order is checked too: the game's fisherman tech first, then the mod's two.
        Assert.Equal(new[] { "Tech_Collection_VBlood_T03_Fisherman", "Tech_Collection_VBlood_DeepRising_Brews_T01", "Tech_Collection_VBlood_DeepRising_Gear_T01" }, techs);
        Assert.Equal(8, recipes.Count);
        Assert.Contains("Recipe_Consumable_DeepRising_Brew_Hunt1", recipes);
        Assert.Contains("Recipe_DeepRising_Item_DeepRising_Accessory_Magnet", recipes);
    }

    [Fact]
    public void A_returning_angler_gets_the_rod_and_accessories_once_bought_as_items_once()
    {
        // One past the highest platform id of every existing user is expected to be the id of the
        // next Angler, so the file written here is read as theirs.
        ulong next = TestServer.Em.CreateEntityQuery(ComponentType.ReadOnly<User>()).ToEntityArray(Unity.Collections.Allocator.Temp)
            .Max(user => TestServer.Em.GetComponentData<User>(user).PlatformId) + 1;
        Directory.CreateDirectory(TestServer.DataPath("players"));
        // RodTier 3 and the accessory ids float and magnet map to the three items asserted below.
        File.WriteAllText(TestServer.DataPath($"players/{next}.json"), "{\"Name\":\"Old\",\"RodTier\":3,\"Accessories\":[\"float\",\"magnet\"]}");

        var angler = new Angler();
        TestServer.Seconds(10.5);

        Assert.Contains("Rods and accessories are items now. For what you had bought you receive: Silk Fishing Pole, Magnet, Bone Float.", angler.Heard);
        Assert.Equal((1, 1, 1), (angler.Holds("Item_Weapon_DeepRising_FishingPole_T003"), angler.Holds("Item_DeepRising_Accessory_Float"), angler.Holds("Item_DeepRising_Accessory_Magnet")));
        // Another 10 s must not hand the items out again, so the message is heard exactly once.
        TestServer.Seconds(10);
        Assert.Single(angler.Heard, line => line.StartsWith("Rods and accessories are items now."));
    }
}
