/*
 * Checks what loading the world did by reading the shared server log, holding its lock while
 * searching, and the data files under TestServer.DataPath. Creating an Angler is enough to get the
 * server running before the log is read. The reload test edits loot_tables.json in place. In
 * finally it always writes the shipped text back and reloads, so later tests see the shipped
 * tables.
 */
using Xunit;

namespace DeepRising.Server.Tests;

// What the world load brings in: the mod's own prefabs, the shipped data files on the server's own path, and
// .fish reload refusing a broken file.
public class DataFileTests
{
    [Fact]
    public void The_mods_items_recipes_brews_and_seals_are_registered_and_verified_before_the_save_loads()
    {
        new Angler();
        lock (TestServer.Log)
        {
            // The ready line must come before the first loot-table line. InRange starting at 0
            // fails if the line is missing (-1) and also fails if it comes after the loot-table
            // line.
            int ready = TestServer.Log.FindIndex(line => line.StartsWith("Info: Custom item prefabs ready after holding the save load for "));
            Assert.InRange(ready, 0, TestServer.Log.FindIndex(line => line.Contains("Loot table loaded from ")));
            // Each summary is matched as a substring after the "[custom items, Server] " tag. This
            // fixes its counts exactly: 43 items, 43 recipes, 12 brews and 5 seal buffs.
            foreach (string summary in new[] { "43 custom item prefabs registered", "43 custom recipe prefabs registered", "verify summary: 12/12 brews OK, 5/5 seal buffs OK",
                         "verify summary: 43/43 items OK; item table 1126 items", "verify summary: 43/43 recipes OK" })
                Assert.Contains(TestServer.Log, line => line.Contains("[custom items, Server] " + summary));
            Assert.DoesNotContain(TestServer.Log, line => line.StartsWith("Error: "));
        }
    }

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
    public void A_broken_loot_table_is_refused_by_reload_the_previous_one_stays_and_a_missing_file_is_written_out_again()
    {
        var admin = new Angler();
        string path = TestServer.DataPath("loot_tables.json"), shipped = File.ReadAllText(path);
        try
        {
            // Swapping one real item id for a name that does not exist makes the file fail
            // validation. The reply names the bad id on a line starting with "- ".
            File.WriteAllText(path, shipped.Replace("\"Item_Ingredient_Fish_SageFish_T02\"", "\"Item_NoSuchFish\""));
            List<string> reply = admin.Say(".fish reload");
            Assert.Contains("loot_tables.json was rejected (the previous version stays active):", reply);
            Assert.Contains(reply, line => line.StartsWith("- ") && line.Contains("Item_NoSuchFish"));

            // Cutting off the last 40 characters leaves malformed JSON, which is reported on a "-
            // loot_tables.json: " line.
            File.WriteAllText(path, shipped[..^40]);
            Assert.Contains(admin.Say(".fish reload"), line => line.StartsWith("- loot_tables.json: "));

            // A catch still works after both rejections, which shows that the earlier table stayed
            // active.
            admin.GoFishAt(-1750, -300);
            Assert.Contains(admin.Catch(), line => line.Contains(" catch (quality "));
        }
        finally
        {
            File.WriteAllText(path, shipped);
            admin.Say(".fish reload");
        }

        // With baits.json deleted, reload still reports 10 baits and writes the file back to disk.
        File.Delete(TestServer.DataPath("baits.json"));
        Assert.Contains("Baits: 10.", admin.Say(".fish reload"));
        Assert.True(File.Exists(TestServer.DataPath("baits.json")));
    }
}
