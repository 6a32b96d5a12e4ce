/*
 * Starts legendary spots with .fishprobe bloodmoon and .fishprobe legend; the hooked tests pass
 * "sure". Messages are read from each angler's Heard list, so an angler at level 100 can be
 * compared with one who is not. Time is pushed forward with TestServer.Seconds and WaitFor.
 * LegendarySpotDurationMinutes is set to 1 and returned to 30 in finally.
 */
using Xunit;

namespace DeepRising.Server.Tests;

// Legendary spots: their news, the legend hauled in or fought for, the first catch on record and its seal.
public class LegendTests
{
    [Fact]
    public void Only_anglers_of_level_100_hear_that_a_legendary_spot_rose_with_the_blood_moon_or_went_quiet_after_a_missed_bite_or_its_time()
    {
        var hearer = new Angler();
        var deaf = new Angler();
        // Only this angler reaches level 100. The other stays as created, to show that the news is
        // held back from anglers below that level.
        hearer.Say(".fishprobe level 100");

        hearer.Say(".fishprobe bloodmoon");
        // Waiting for the Dunley Farmlands area message gives the rising time to be announced
        // before Heard is read.
        hearer.WaitFor(line => line.StartsWith("[DeepRising:area] DunleyFarmlands|"), 3);
        List<string> news = hearer.Heard;
        Assert.Contains("A legendary fishing spot has appeared in Dunley Farmlands. Crimson Matriarch is in these waters!", news);
        Assert.Contains("[DeepRising:banner] A legendary fishing spot has appeared in Dunley Farmlands. Crimson Matriarch is in these waters!", news);

        hearer.GoFishAt(-1650, 300, spawn: false);
        hearer.Say(".fishprobe legend OldMossback");
        TestServer.Seconds(2.5);
        // The bite is left unhooked here, and the missed bite makes the spot go quiet within 2 s.
        Assert.True(hearer.Cast() && hearer.WaitForBite());
        Assert.Contains("The legendary fishing spot of Farbane Woods has gone quiet.", hearer.WaitFor(line => line.Contains("gone quiet"), 2));

        TestServer.Configure("LegendarySpotDurationMinutes", "1");
        try
        {
            hearer.Say(".fishprobe legend OldMossback");
            // With a 1 minute duration, status shows 1 min and 5 catches left. The spot then goes
            // quiet within 62 s.
            Assert.Contains("A legendary spot is somewhere in this region for another 1 min, with 5 catch(es) left in it.", hearer.Say(".fish status"));
            Assert.Contains("The legendary fishing spot of Farbane Woods has gone quiet.", hearer.WaitFor(line => line.Contains("gone quiet"), 62));
        }
        finally
        {
            TestServer.Configure("LegendarySpotDurationMinutes", "30");
        }
        Assert.DoesNotContain(deaf.Heard, line => line.Contains("legendary"));
    }

    [Fact]
    public void A_legend_hooked_at_its_spot_is_hauled_in_recorded_as_the_first_and_sealed_to_its_angler()
    {
        var angler = new Angler();
        // A non-admin angler elsewhere on the server receives the broadcast when the legend is
        // landed.
        var other = new Angler(admin: false);
        angler.GoFishAt(-1650, -300, spawn: false);
        angler.Say(".fishprobe legend ArgentLeviathan sure");
        TestServer.Seconds(2.5);

        List<string> lines = angler.Catch();

        Assert.Contains("A legend takes your bait: Argent Leviathan!", lines);
        // The first-on-server line, the top list entry, the seal line and the Shadow seal buff all
        // follow from this single landing.
        Assert.Contains($"{angler.Name} is the first on the server to land the Legendary Argent Leviathan!", lines);
        Assert.Contains($"{angler.Name} has landed the legend of Silverlight Hills: Argent Leviathan!", other.Heard);
        Assert.Equal(1, angler.Holds("Item_Ingredient_Fish_DeepRising_ArgentLeviathan"));
        Assert.Contains(angler.Say(".fish top"), line => line.StartsWith($"- Argent Leviathan: {angler.Name}, "));
        Assert.Contains(angler.Say(".fish status"), line => line.StartsWith("Seals 1/4: Seal of Shadow ("));
        Assert.Contains("Buff_DeepRising_Seal_Shadow", angler.Buffs());
    }

    [Fact]
    public void A_legend_that_fights_is_landed_when_its_waves_are_killed_and_lost_when_their_time_runs_out()
    {
        var angler = new Angler();
        angler.GoFishAt(-1650, 500, spawn: false);
        angler.Say(".fishprobe legend CrimsonMatriarch sure");
        TestServer.Seconds(2.5);

        List<string> lines = angler.Catch();
        Assert.Contains("Wave 1 of 2: creatures come out of the depths. You have 60 seconds.", lines);
        // Strikes for 1000 once a second, up to 40 times, until the landing message appears. Wave
        // 2 must have been announced along the way.
        for (int blow = 0; blow < 40 && !angler.Heard.Any(line => line.Contains("has landed the legend")); blow++)
        {
            ProjectM.PlayerActions.Attack(angler.World, angler.Character, 1000);
            TestServer.Seconds(1);
        }
        Assert.Contains(angler.Heard, line => line.StartsWith("Wave 2 of 2"));
        Assert.Equal(1, angler.Holds("Item_Ingredient_Fish_DeepRising_CrimsonMatriarch"));

        angler.Say(".fishprobe legend CrimsonMatriarch sure");
        TestServer.Seconds(2.5);
        angler.Catch();
        // This time no attacks are made. Once the 60 s wave time runs out, the legend is lost and
        // the spot allows no more casts.
        Assert.Contains("Too slow - the line snaps and Crimson Matriarch is gone into the deep.", angler.WaitFor(line => line.StartsWith("Too slow"), 62));
        Assert.False(angler.Cast());
    }
}
