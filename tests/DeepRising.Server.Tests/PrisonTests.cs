/*
 * Moves to the test stations, takes the prisoner from the PrisonCell, gives a fish and feeds it
 * through the station recipe. It then reads chat, .fish celldata and the prisoner's Health and
 * blood quality. The blood test builds its expected figure with
 * BloodQualityRules.AfterLegendaryFish, so it follows that shared rule rather than a fixed number.
 */
using DeepRising.Shared;
using ProjectM;
using Unity.Entities;
using Xunit;

namespace DeepRising.Server.Tests;

// Fish fed to a prisoner: lasting effects on the health drain, and the blood quality a legendary fish brings.
public class PrisonTests
{
    [Fact]
    public void A_lasting_fish_fed_to_a_prisoner_halves_the_health_drain_for_eight_drawings_and_shows_in_the_cell_window()
    {
        var angler = new Angler();
        Entity prisoner = TestServer.Em.GetComponentData<PrisonCell>(angler.GoToStations()).ImprisonedEntity.GetEntityOnServer();
        angler.Say($".fish give {angler.Name} StormgillSturgeon 1");

        // Null from UseStation is taken as the feeding having started. The fed message arrives
        // within 60 s.
        Assert.Null(PlayerActions.UseStation(angler.World, angler.Character, "Recipe_Misc_FeedPrisoner_Fish_DeepRising_StormgillSturgeon"));
        Assert.Contains("The prisoner is fed (Stormgill Sturgeon): a drawing of blood takes 50% less health for 8 drawings of blood.", angler.WaitFor(line => line.StartsWith("The prisoner is fed"), 60));
        Assert.Contains("[DeepRising:cell] Item_Ingredient_Fish_DeepRising_StormgillSturgeon|Stormgill Sturgeon (8 drawings): loss of health -50%", angler.Say(".fish celldata"));

        // The first report is waited out so that health is read between drawings. The next report
        // shows 6 drawings left and health 2.5 lower.
        angler.WaitFor(line => line.StartsWith("The prisoner's fish: "), 11);
        float health = TestServer.Em.GetComponentData<Health>(prisoner).Value;
        Assert.Contains("The prisoner's fish: Stormgill Sturgeon - drawings left: 6.", angler.WaitFor(line => line.StartsWith("The prisoner's fish: "), 11));
        Assert.Equal(health - 2.5f, TestServer.Em.GetComponentData<Health>(prisoner).Value, 3);

        // The remaining drawings run out within 61 s, and the cell data is empty after the "|".
        Assert.Contains("The prisoner's fish: Stormgill Sturgeon - the effect has ended.", angler.WaitFor(line => line.EndsWith("the effect has ended."), 61));
        Assert.Contains("[DeepRising:cell] |", angler.Say(".fish celldata"));
    }

    [Fact]
    public void A_legendary_blood_fish_raises_the_prisoners_blood_quality_by_the_mods_rule()
    {
        var angler = new Angler();
        angler.GoToStations(off: 0.5f); // nearer the prisoner than anyone else
        // Sets the prisoner's blood to 50 before feeding. Run again afterwards, the same command
        // reports the value the fish produced and then sets 50 again.
        angler.Say(".fishprobe blood 50");
        angler.Say($".fish give {angler.Name} CrimsonMatriarch 1");

        Assert.Null(PlayerActions.UseStation(angler.World, angler.Character, "Recipe_Misc_FeedPrisoner_Fish_DeepRising_CrimsonMatriarch"));
        TestServer.Seconds(11);

        Assert.Contains($"CHAR_Undead_Drowned at 0.5 m: blood quality {BloodQualityRules.AfterLegendaryFish(50):0}% -> 50%, imprisoned: True", angler.Say(".fishprobe blood 50"));
    }
}
