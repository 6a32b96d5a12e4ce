/*
 * Runs many .fishprobe commands in order on one admin and checks each reply, often exactly. Later
 * checks depend on earlier ones. For example, brewrecipes 2 teaches 4, lockall then removes
 * unlocks, and only after that are all 12 recipes taught. The second test reads the dump files
 * under BepInEx and the server log after start-up.
 */
using ProjectM;
using Unity.Entities;
using Xunit;

namespace DeepRising.Server.Tests;

// The research commands (.fishprobe) an admin turns on: each does what it says and says what it did.
public class ProbeTests
{
    [Fact]
    public void Research_commands_do_what_they_say()
    {
        var admin = new Angler();
        admin.GoFishAt(-1850, 0, spawn: false);

        Assert.Contains(admin.Say(".fishprobe catch 0.3"), line => line.Contains(" catch (quality ") || line.Contains(" is on your line!"));
        // spawn: false leaves the place with no spot until this command puts one there.
        Assert.Contains("Fishing spot spawned at -1850.0, 0.0, 0.0.", admin.Say(".fishprobe spot"));
        Assert.Contains(admin.Say(".fishprobe tile shore"), line => line.StartsWith("'shore': aim -1850.0, 0.00, 0.0; gameplay height at aim 0.00, collision Water; "));
        // Assert.Equal on the whole reply fixes both the count line and the single match.
        Assert.Equal(new[] { "1 prefabs contain 'Fish_General':", "Char_Fish_General" }, admin.Say(".fishprobe find Fish_General"));
        Assert.Contains(admin.Say(".fishprobe fx CHAR_Undead_Drowned"), line => line.Contains("CHAR_Undead_Drowned"));
        Assert.Contains("Removed 1 placed effect(s). Buffs on a spot go with the spot.", admin.Say(".fishprobe fxclear"));
        Assert.Contains("Uncovered 1 of your maps. Leave the server and join again to see it.", admin.Say(".fishprobe revealmap"));

        Assert.Equal(new[] { "Gave 19 custom fish.", "[DeepRising:probe-inventory]" }, admin.Say(".fishprobe kit"));
        Assert.Equal(1, admin.Holds("Item_Weapon_DeepRising_FishingPole_T004"));
        Assert.Contains("Gave 12x each of 12 brews.", admin.Say(".fishprobe brews 12"));
        Assert.Equal(12, admin.Holds("Item_Consumable_DeepRising_Brew_Shadow3"));
        Assert.Contains("Taught 4 brew recipes.", admin.Say(".fishprobe brewrecipes 2"));
        Assert.Contains("There is no brew tier 9.", admin.Say(".fishprobe brewrecipes 9"));
        // Lockall comes after brewrecipes 2 and reports 5 removed. Brewrecipes with no tier then
        // teaches all 12.
        Assert.Contains(admin.Say(".fishprobe lockall"), line => line.StartsWith("Removed 5 unlocked techs, recipes and buildings."));
        Assert.Contains("Taught 12 brew recipes.", admin.Say(".fishprobe brewrecipes"));

        Assert.Contains("Servant missions are over at once; send a servant and collect at the coffin.", admin.Say(".fishprobe servanttimers off"));
        // SyncedServerDebugSettings is read from the first entity that holds it, so the toggle can
        // be seen taking effect in both directions.
        Entity settings = TestServer.Em.CreateEntityQuery(ComponentType.ReadOnly<SyncedServerDebugSettings>()).ToEntityArray(Unity.Collections.Allocator.Temp)[0];
        Assert.True(TestServer.Em.GetComponentData<SyncedServerDebugSettings>(settings).ServantTimersDisabled);
        admin.Say(".fishprobe servanttimers on");
        Assert.False(TestServer.Em.GetComponentData<SyncedServerDebugSettings>(settings).ServantTimersDisabled);
        Assert.Equal(new[] { "[DeepRising:probe-inventory]", "Custom item state written to the server log; the client module writes its own." }, admin.Say(".fishprobe verify"));
    }

    [Fact]
    public void The_start_up_dumps_asked_for_in_the_config_are_written()
    {
        // Local helper that reads BepInEx/DeepRising.<name>.txt under the test server folder.
        string Dump(string name) => File.ReadAllText(Path.Combine(TestServer.Dir, "BepInEx", "DeepRising." + name + ".txt"));
        new Angler();

        Assert.StartsWith("# ", Dump("probe"));
        Assert.Contains("Item_Ingredient_Fish_FatGoby_T01", Dump("items"));
        Assert.Contains("Char_Fish_General", Dump("prefabs"));
        Assert.Contains("=== Char_Fish_General [", Dump("chain"));
        // The waters dump is tab-separated. The Gloomrot_South row must hold these fields, ending
        // with Deep.
        Assert.Matches(@"\nGloomrot_South\t1498\t0\.0\t-500\t\d+\t\d+\tDeep", Dump("waters"));
        Assert.NotEmpty(Dump("trace"));
        lock (TestServer.Log)
            Assert.Contains(TestServer.Log, line => line.Contains("[radiation probe] OldMossback: zone of TM_Zone_Environment_CursedFog, radius 20, "));
    }
}
