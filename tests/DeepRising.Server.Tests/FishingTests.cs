/*
 * Places an angler at given coordinates with GoFishAt and runs the cast, bite, hook and haul
 * steps. It checks chat replies, inventory counts and known_spots.json. Protocol.TryParseHaulStart
 * from DeepRising.Shared reads the fish id out of the haul-start message. Spot settings changed
 * for one test are restored in finally to 5 catches and 720 seconds of rest.
 */
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Server.Tests;

// The fishing loop (cast, bite, hook, catch) and the spots it runs on.
public class FishingTests
{
    [Fact]
    public void A_bite_hooked_at_once_and_hauled_in_lands_the_mods_fish_instead_of_the_games_loot()
    {
        var angler = new Angler();
        angler.GoFishAt(-1585, 10, spawn: false);
        Assert.True(Protocol.TryParseHaulStart(angler.HookAHaul(), out _, out string fish, out _, out _, out _));
        // These totals are taken before the haul. Afterwards there must be exactly one more item
        // overall and one more of the hooked fish, so the catch adds that fish and nothing else.
        int carried = angler.Inventory().Sum(held => held.Amount), fishBefore = angler.Holds(fish);

        Assert.Contains(angler.Haul(), line => line.StartsWith("Good catch (quality ") && line.Contains(" angler XP."));

        Assert.Equal((carried + 1, fishBefore + 1), (angler.Inventory().Sum(held => held.Amount), angler.Holds(fish)));
        Assert.Contains(angler.Say(".fish status"), line => line.StartsWith("Last catch: Good catch (quality "));
    }

    // The game's spot goes with each catch; the mod puts it back after SpotRespawnSeconds until its 5 catches are spent.
    [Fact]
    public void A_spot_comes_back_after_each_catch_until_its_catches_run_out()
    {
        var angler = new Angler();
        angler.GoFishAt(-1200, -500, spawn: false);

        // Five catches with 3 s between them, and each one needs the spot to have come back. After
        // the fifth catch, casting fails.
        for (int catches = 0; catches < 5; catches++)
        {
            Assert.Contains(angler.Catch(), line => line.Contains(" catch (quality "));
            TestServer.Seconds(3);
        }

        Assert.False(angler.Cast());
        // The regex allows any whitespace between fields and expects Y to be written as 0.
        Assert.Matches(@"""X"": -1200,\s+""Y"": 0,\s+""Z"": -500", File.ReadAllText(TestServer.DataPath("known_spots.json"))); // the place is learned
    }

    // A place shipped in known_spots.json keeps a spot: once emptied, it gets one back after PlacedSpotRestSeconds.
    [Fact]
    public void An_emptied_bundled_place_gets_its_spot_back_after_a_rest()
    {
        var angler = new Angler();
        angler.GoFishAt(-1460, 150, spawn: false);
        // With one catch per spot and a 5 s rest, the single hooked catch empties the place. 21 s
        // later, a cast works again.
        TestServer.Configure("SpotCatches", "1");
        TestServer.Configure("PlacedSpotRestSeconds", "5");
        try
        {
            Assert.True(angler.Cast() && angler.WaitForBite());
            angler.Hook();
            Assert.False(angler.Cast());
            TestServer.Seconds(21);
            Assert.True(angler.Cast());
        }
        finally
        {
            TestServer.Configure("SpotCatches", "5");
            TestServer.Configure("PlacedSpotRestSeconds", "720");
        }
    }

    [Fact]
    public void A_hook_before_the_bite_or_after_the_reaction_time_loses_the_fish_and_the_streak()
    {
        var angler = new Angler();
        angler.GoFishAt(-1700, 300);
        Assert.Contains(angler.Catch(), line => line.Contains(" catch (quality "));
        TestServer.Seconds(3);

        Assert.True(angler.Cast());
        // Hooking straight after the cast, before any bite, loses the fish and resets the streak
        // to 0.
        Assert.Contains("The fish got away - you pulled before the bite.", angler.Hook());
        Assert.Contains("Streak: 0 catches (+0 quality).", angler.Say(".fish status"));

        Assert.True(angler.Cast());
        Assert.True(angler.WaitForBite());
        // Waiting up to 1.3 s after the bite without hooking produces the too-slow message. A hook
        // after that gets no reply at all.
        Assert.Contains("The fish got away - you were too slow.", angler.WaitFor(line => line.Contains("too slow"), 1.3));
        Assert.Empty(angler.Hook());
        Assert.Contains("Last attempt: the fish got away.", angler.Say(".fish status"));
    }
}
