/*
 * Sends chat commands through Angler objects and checks the reply lines that come back. The first
 * test covers refusals to a non-admin and the ProbeCommands switch. The second covers what give,
 * roll, debug and markspot report and what they write to disk. The setting changed with
 * TestServer.Configure is put back in a finally block, so a failed assertion cannot leave
 * ProbeCommands off for the tests that follow.
 */
using Xunit;

namespace DeepRising.Server.Tests;

// The admins' tools: who may use them, and what give, roll, debug and markspot do.
public class AdminTests
{
    [Fact]
    public void Admin_commands_are_refused_to_players_and_research_commands_run_only_while_switched_on()
    {
        var player = new Angler(admin: false);
        var admin = new Angler();
        // Refusals are matched only by the red "[denied]" prefix, so the text after it can change
        // freely. The Holds check below shows that the refused give added nothing to the player's
        // inventory.
        Assert.Contains(player.Say($".fish give {player.Name} FatGoby"), line => line.StartsWith("<color=red>[denied]</color> "));
        Assert.Contains(player.Say(".fishprobe xp 5"), line => line.StartsWith("<color=red>[denied]</color> "));
        Assert.Equal(0, player.Holds("Item_Ingredient_Fish_FatGoby_T01"));

        // While ProbeCommands is false, probe commands are refused even to an admin. Once it is
        // true again, the same command sets XP to 5 and reports level 1.
        TestServer.Configure("ProbeCommands", "false");
        try
        {
            Assert.Contains(admin.Say(".fishprobe xp 5"), line => line.StartsWith("<color=red>[denied]</color> "));
        }
        finally
        {
            TestServer.Configure("ProbeCommands", "true");
        }
        Assert.Contains("Angler XP set to 5: level 1.", admin.Say(".fishprobe xp 5"));
    }

    [Fact]
    public void An_admin_gives_fish_rolls_catches_follows_the_loop_and_marks_places()
    {
        var admin = new Angler();
        Assert.Contains($"Gave 2x Ashgill Perch to {admin.Name}.", admin.Say($".fish give {admin.Name} AshgillPerch 2"));
        Assert.Equal(2, admin.Holds("Item_Ingredient_Fish_DeepRising_AshgillPerch"));
        // 101 is one past the allowed range of 1-100, so this give is refused.
        Assert.Contains(admin.Say($".fish give {admin.Name} AshgillPerch 101"), line => line.EndsWith("Count must be 1-100."));
        Assert.Contains(admin.Say(".fish give Nobody AshgillPerch"), line => line.EndsWith("Player 'Nobody' is not online."));

        Assert.Contains(admin.Say(".fish roll 60 1000 SilverlightHills"), line => line.StartsWith("1000 rolls at quality 60 (Good) in SilverlightHills, "));
        Assert.Contains(admin.Say(".fish roll 60 10 Nowhere"), line => line.Contains("No catch table named 'Nowhere'. Known: FarbaneWoods, DunleyFarmlands, SilverlightHills, Gloomrot_South"));

        admin.GoFishAt(-1850, 500);
        Assert.Contains("Fishing debug on.", admin.Say(".fish debug on"));
        Assert.True(admin.Cast());
        Assert.Contains(admin.Heard, line => line.StartsWith("[fish debug] cast in region FarbaneWoods, table FarbaneWoods, angler level 1: bite due in "));
        admin.Say(".fish debug off");

        // The first markspot records the angler's current place. A second markspot at the same
        // place is reported as already known. The JSON file shows that the X was written out.
        Assert.Contains(admin.Say(".fish markspot"), line => line.StartsWith("Marked -1850, 500 for Farbane Woods; the region now has "));
        Assert.Contains(admin.Say(".fish markspot"), line => line.StartsWith("That place is already known"));
        Assert.Contains("\"X\": -1850", File.ReadAllText(TestServer.DataPath("known_spots.json")));
    }
}
