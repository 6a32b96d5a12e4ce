using Xunit;

namespace DeepRising.Server.Tests;

// The shipped data files on the server's own path, and .fish reload refusing a broken one.
public class DataFileTests
{
    [Fact]
    public void The_shipped_loot_tables_baits_and_places_load_when_the_world_loads()
    {
        var admin = new Angler();

        Assert.True(File.Exists(TestServer.DataPath("loot_tables.json")) && File.Exists(TestServer.DataPath("baits.json")));
        lock (TestServer.Log)
        {
            Assert.Contains(TestServer.Log, line => line.Contains("Loot table loaded from " + TestServer.DataPath("loot_tables.json")));
            Assert.DoesNotContain(TestServer.Log, line => line.Contains("rejected"));
            Assert.Contains(TestServer.Log, line => line.Contains("[placed spots] 13 places are kept with a fishing spot."));
        }
        Assert.Contains("Baits: 10.", admin.Say(".fish reload"));
    }

    [Fact]
    public void A_broken_loot_table_is_refused_by_reload_and_the_previous_one_stays()
    {
        var admin = new Angler();
        string path = TestServer.DataPath("loot_tables.json"), shipped = File.ReadAllText(path);
        try
        {
            File.WriteAllText(path, shipped.Replace("\"Item_Ingredient_Fish_SageFish_T02\"", "\"Item_NoSuchFish\""));
            List<string> reply = admin.Say(".fish reload");
            Assert.Contains("loot_tables.json was rejected (the previous version stays active):", reply);
            Assert.Contains(reply, line => line.StartsWith("- ") && line.Contains("Item_NoSuchFish"));

            File.WriteAllText(path, shipped[..^40]);
            Assert.Contains(admin.Say(".fish reload"), line => line.StartsWith("- loot_tables.json: "));

            admin.GoFishAt(-1750, -300);
            Assert.Contains(admin.Catch(), line => line.Contains(" catch (quality "));
        }
        finally
        {
            File.WriteAllText(path, shipped);
            admin.Say(".fish reload");
        }
    }
}
