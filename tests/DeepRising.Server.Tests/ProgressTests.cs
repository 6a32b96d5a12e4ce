/*
 * Sets XP with .fishprobe xp, lands fish, and checks the replies for level, codex, trophies and
 * the top list. The first test also writes a broken record file for a second angler's id and
 * checks that it is not overwritten. It then removes that file and its logged errors, so the
 * DataFileTests check for "Error: " lines is not tripped.
 */
using Xunit;

namespace DeepRising.Server.Tests;

// Angler XP and levels, the codex, trophies and the server's best anglers.
public class ProgressTests
{
    [Fact]
    public void A_landed_fish_earns_xp_up_to_the_next_level_and_enters_the_codex()
    {
        var angler = new Angler();
        angler.GoFishAt(-1850, -700);
        // 55 XP plus the XP from the landed fish crosses into level 2.
        angler.Say(".fishprobe xp 55");
        angler.HookAHaul();

        List<string> lines = angler.Haul();

        Assert.Contains("Angler level 2!", lines);
        Assert.Contains(lines, line => line.StartsWith("New species in your codex: ") && line.EndsWith(". Farbane Woods: 1/6."));
        Assert.Single(angler.Say(".fish codex"), line => line.Contains(": 1 catches, best quality 6"));

        // A record that cannot be read is not saved over; the file and the errors it logs are then taken away.
        string record = TestServer.DataPath($"players/{TestServer.Em.GetComponentData<ProjectM.Network.User>(angler.User).PlatformId + 1}.json");
        File.WriteAllText(record, "{\"Name\":\"Old\",\"Xp\":5000,");
        // That angler's XP change must leave the unreadable file untouched.
        new Angler().Say(".fishprobe xp 100");
        Assert.Equal("{\"Name\":\"Old\",\"Xp\":5000,", File.ReadAllText(record));
        File.Delete(record);
        lock (TestServer.Log) Assert.True(TestServer.Log.RemoveAll(line => line.StartsWith("Error: Could not read " + record)) > 0);
    }

    [Fact]
    public void A_perfect_catch_of_a_legend_is_a_trophy_and_the_best_angler_tops_the_list()
    {
        var angler = new Angler();
        angler.GoFishAt(-1850, -300, spawn: false);
        // Large XP, the tier 4 pole and a filled codex raise the catch to quality 90, which counts
        // as a Perfect catch.
        angler.Say(".fishprobe xp 10000000");
        angler.Say(".fishprobe item Item_Weapon_DeepRising_FishingPole_T004 1");
        Assert.Contains("You have no trophies yet. A trophy is a Perfect catch (quality 90+) of a Rare or Legendary fish.", angler.Say(".fish trophies"));
        angler.Say(".fishprobe codex fill");
        Assert.Contains("Codex - Farbane Woods: 5/6, complete: +5 quality. The Legendary fish is not needed to complete it.", angler.Say(".fish codex"));
        angler.Say(".fishprobe legend OldMossback sure");
        TestServer.Seconds(2.5);

        List<string> lines = angler.Catch();

        Assert.Contains(lines, line => line.StartsWith("Perfect catch (quality 90): 1x Old Mossback."));
        Assert.Contains("A trophy for your codex: Old Mossback, quality 90.", lines);
        Assert.Contains(angler.Say(".fish trophies"), line => line.StartsWith("- Old Mossback: quality 90, ") && line.EndsWith(", Farbane Woods"));
        // 6 species: the 5 filled by the codex probe plus the legend.
        Assert.Contains($"1. {angler.Name} - level 100, 6 species, 1 trophies", angler.Say(".fish top"));
    }
}
