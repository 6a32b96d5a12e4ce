/*
 * Checks choosing and spending bait through .fish bait, and deep monsters forced by setting
 * DeepMonsterChance to 1 (back to 0.03 in finally). A monster is fought with repeated Attack calls
 * in half-second steps until the "Beaten: " line arrives. A second monster, spawned by probe, is
 * left alone until it leaves.
 */
using ProjectM;
using Xunit;

namespace DeepRising.Server.Tests;

// Baits spent on the hook, and the monsters from the deep that come up in place of a catch at level 80.
public class MonsterAndBaitTests
{
    [Fact]
    public void A_chosen_bait_is_spent_on_each_cast_until_none_is_left()
    {
        var angler = new Angler();
        angler.GoFishAt(-1750, -100);
        angler.Say(".fishprobe item Item_Ingredient_Worm 1");

        // Only one worm is held, so the first cast spends it and the hook message shows 0 left.
        Assert.Contains(angler.Say(".fish bait worm"), line => line.StartsWith("You now fish with Worm (") && line.EndsWith("You carry 1."));
        Assert.True(angler.Cast());
        Assert.Equal(0, angler.Holds("Item_Ingredient_Worm"));
        Assert.Contains("[DeepRising:hook] worm|0|Item_Ingredient_Worm|Worm|a plain bait every fish takes; bites come a little sooner", angler.Say(".fish baits hook"));

        // The second cast still goes ahead, but without bait, instead of failing.
        Assert.True(angler.Cast());
        Assert.Contains("You are out of Worm; this cast goes without bait.", angler.Heard);
        Assert.Contains("You now fish without bait.", angler.Say(".fish bait off"));
        Assert.Contains(angler.Say(".fish bait nope"), line => line.Contains("nope"));
    }

    [Fact]
    public void At_level_80_monsters_come_up_from_the_deep_in_place_of_a_catch_and_give_loot_when_beaten_in_time()
    {
        var angler = new Angler();
        angler.GoFishAt(-1750, -500);
        // The replies are joined with newlines so the message can be matched even if it is split
        // across reply lines.
        Assert.Contains("Tainted Bait is for anglers of level 80 and above.", string.Join("\n", angler.Say(".fish bait tainted")));
        angler.Say(".fishprobe level 80");
        Assert.Contains(angler.Say(".fish bait tainted"), line => line.StartsWith("You now fish with Tainted Bait"));
        angler.Say(".fish bait off");

        TestServer.Configure("DeepMonsterChance", "1");
        try
        {
            Assert.True(angler.Cast() && angler.WaitForBite());
            Assert.Contains(angler.Hook(), line => line.StartsWith("No fish: ") && line.Contains(" comes up from the deep! You have "));
        }
        finally
        {
            TestServer.Configure("DeepMonsterChance", "0.03");
        }
        for (int blow = 0; blow < 30 && !angler.Heard.Any(line => line.StartsWith("Beaten: ")); blow++)
        {
            PlayerActions.Attack(angler.World, angler.Character, 1000);
            TestServer.Seconds(0.5);
        }
        Assert.Contains(angler.Heard, line => line.StartsWith("Beaten: ") && line.EndsWith(" +250 angler XP."));
        // The +250 XP leaves the angler at level 80.
        Assert.Contains(angler.Say(".fish status"), line => line.StartsWith("Angler level 80 (35800 XP"));

        Assert.Contains(angler.Say(".fishprobe monster"), line => line.StartsWith("No fish: "));
        // With no attacks for up to 200 s, the monster goes back down and gives nothing.
        Assert.Contains(angler.WaitFor(line => line.Contains(" went back down."), 200), line => line.EndsWith(" went back down. You gain nothing."));
    }
}
