/*
 * Hands out gear with .fishprobe item and checks the replies from .fish rod, .fish gear and .fish
 * status. It then measures the effects: catch quality with a tier 2 pole, and the haul length sent
 * to the client while the reel is carried. Haul seconds are recomputed from loot_tables.json with
 * LootTableLoader, so the check follows whatever data is shipped.
 */
using DeepRising.Shared;
using ProjectM;
using ProjectM.Scripting;
using Xunit;

namespace DeepRising.Server.Tests;

// Rods and rod accessories: the pole in hand, the best rod carried, and accessories that count while carried.
public class GearTests
{
    [Fact]
    public void The_pole_comes_to_hand_only_when_carried_and_the_best_rod_carried_raises_the_catch_quality()
    {
        var angler = new Angler();
        Assert.Contains("You carry no fishing pole.", angler.Say(".fish rod"));
        angler.GoFishAt(-1750, 300);
        angler.Say(".fishprobe item Item_Weapon_DeepRising_FishingPole_T002 1");

        Assert.Contains(angler.Say(".fish status"), line => line.StartsWith("Rod: Iron Fishing Pole (tier 2, +5 quality). Next: Silk Fishing Pole"));
        // The expected quality of 65 includes the +5 from the Iron pole shown on the status line.
        Assert.Contains(angler.Catch(), line => line.StartsWith("Good catch (quality 65)"));

        angler.Say(".fish rod");
        TestServer.Seconds(3);
        Assert.False(angler.Cast());
    }

    [Fact]
    public void An_accessory_counts_while_carried_the_float_gives_longer_to_hook_and_the_reel_a_shorter_haul()
    {
        var angler = new Angler();
        angler.GoFishAt(-1750, 500);
        Assert.Contains("You do not carry a Bone Float. It is made at the Woodworking Bench.", angler.Say(".fish gear float"));
        angler.Say(".fishprobe item Item_DeepRising_Accessory_Float 1");
        Assert.Contains("On your rod: the Bone Float - 15% more time to hook a bite.", angler.Say(".fish gear float"));

        Assert.True(angler.Cast() && angler.WaitForBite());
        // The test holds off for 1.3 s after the bite, the same wait that loses the fish in the
        // too-slow fishing test. With the float carried, the hook still lands a catch or starts a
        // haul.
        List<string> late = angler.WaitFor(line => false, 1.3);
        late.AddRange(angler.Hook());
        Assert.Contains(late, line => line.Contains(" catch (quality ") || line.Contains(" is on your line!"));
        TestServer.Seconds(5);

        angler.Say(".fishprobe item Item_DeepRising_Accessory_Reel 1");
        angler.Say(".fish gear reel");
        Assert.True(Protocol.TryParseHaulStart(angler.HookAHaul(), out HaulGameRules rules, out string fish, out _, out _, out _));
        LootTableFile tables = LootTableLoader.Parse(File.ReadAllText(TestServer.DataPath("loot_tables.json")));
        // With the reel, the haul lasts 0.7 of the table's seconds for that FarbaneWoods fish,
        // compared to 3 decimal places.
        Assert.Equal(tables.HaulOf(tables.FindBiome("FarbaneWoods").Fish.First(entry => entry.Item == fish)).Seconds * 0.7f, rules.Seconds, 3);

        ServerGameManager game = angler.World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        // The reel is removed through the game's own inventory call rather than a chat command,
        // and status shows no accessory straight after.
        Assert.True(game.TryRemoveInventoryItem(angler.Character, TestServer.Guid("Item_DeepRising_Accessory_Reel"), 1));
        Assert.Contains("Accessory: none.", angler.Say(".fish status"));
    }
}
