using BepInEx;
using UnityEngine;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class SettingsTests(Pair pair)
{
    // J15: the settings file lists every key, button and switch with its default, and keeps what the player wrote:
    // their switches are in force (the verbose log says what the mod built).
    [Fact]
    public void The_settings_file_lists_every_setting_and_keeps_the_players()
    {
        // The client's own settings file, the one Pair wrote with only the Research keys.
        string settings = File.ReadAllText(Path.Combine(Paths.ConfigPath, "valrenix.deeprising.client.cfg"));
        // Most lines are defaults the file was never given; ContinueAddress, VerboseLog,
        // SpawnWireLog, TraceFile and BuffStateLog are the player's values, which must survive.
        foreach (string line in new[] { "RodKey = H", "BaitPanelKey = F6", "HaulKey = Mouse0", "HaulLetGoKey = Mouse1",
                     "Modifier = RightStickPress", "Rod = DpadUp", "BaitPanel = DpadDown", "Haul = RightTrigger", "HaulLetGo = East",
                     "BuffStateLog = true", "FrameTimings = false", "UiDumpKey = F12", "ClonesShareSourceAsset = false",
                     $"ContinueAddress = 127.0.0.1:{pair.Port}", "VerboseLog = true", "SpawnWireLog = true", "TraceFile = true" })
            Assert.Contains(line, settings);
        Assert.Contains("# Opens and closes the list of baits; a click on the bait slot does the same.", settings);
        // This line is only logged with VerboseLog on, so it shows the player's switch is in
        // force.
        Assert.True(pair.Logged("Bait slot added (a copy of the game's; icon True, count True, button True)."));
    }

    // J16: the UI dump key writes every canvas and what it shows to BepInEx/DeepRising.ui.txt and the pictures of the
    // game's menus and map beside it; the trace file holds each step of registering the items, the buff state file which of
    // the mod's buffs are in the world.
    [Fact]
    public void The_dump_key_writes_what_is_on_screen()
    {
        string dump = Path.Combine(Paths.BepInExRootPath, "DeepRising.ui.txt");
        // Deleted first, so the read below sees only what this tap wrote in its frame.
        File.Delete(dump);
        pair.Tap(KeyCode.F12);
        string text = File.ReadAllText(dump);
        Assert.Contains("=== canvas BottomBarCanvas: ScreenSpaceOverlay, order 10, active True", text);
        Assert.Matches(@"DeepRisingBaitSlot \[48x48 at \d+,\d+\] \{Button\}", text);
        Assert.Contains("TabEntry_DeepRising", text);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "DeepRising.sprites"), "*.png"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "DeepRising.map"), "map_*.png"));
        Assert.Contains("[Client_0] cloning Item_Ingredient_Fish_FatGoby_T01 as Item_Ingredient_Fish_DeepRising_AshgillPerch",
            File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "DeepRising.trace.txt")));
        string buffs = Path.Combine(Paths.BepInExRootPath, "DeepRising.buffbar.txt");
        // The buff state file is written later than the dump, so it is polled for.
        pair.Until(() => File.Exists(buffs), "the buff state file"); // written within a second
        Assert.EndsWith("buffs of the mod in the world: none", File.ReadAllLines(buffs).Last());
    }

    // `.fishprobe verify` (an admin's) has each side write its item state to its log: the client's item table is the
    // server's, item for item in the same order.
    [Fact]
    public void Verify_writes_the_same_item_table_on_both_sides()
    {
        pair.Ask(".fishprobe verify", "[DeepRising:probe-inventory]");
        string table;
        // The latest verify line, since earlier runs of the command may have logged one too.
        lock (pair.Log) table = pair.Log.Last(line => line.StartsWith("[verify inventory] item table: "));
        Assert.Contains("item table: 1126 items, order hash ", table);
        // The whole line must appear on the server, so the count and the order hash must both
        // match.
        pair.Until(() => pair.ServerSaid(table), "the server's table");
    }

    // The client's inventory probe (`.fishprobe verify`) lists the custom items the player carries.
    [Fact]
    public void Verify_lists_the_custom_items_the_player_carries()
    {
        pair.Admin($".fish give {pair.Player} CrimsonEel 2");
        pair.Until(() => pair.ServerSaid($"Gave 2x Crimson Eel to {pair.Player}."), "the gift");
        pair.Ask(".fishprobe verify", "[DeepRising:probe-inventory]");
        // The count and table index must match what the gift gave.
        Assert.True(pair.Logged(": Item_Ingredient_Fish_DeepRising_CrimsonEel x2, table index 26, UI name 'Crimson Eel', icon True"));
    }

    // SpawnWireLog: the log names each buff of the mod that the server spawns, and the prefab the client finds for it.
    [Fact]
    public void The_spawn_wire_logs_a_seal_the_server_puts_on_the_player()
    {
        pair.Ask(".fishprobe seal Hunt", "Gave 1 seals.");
        pair.Until(() => pair.Logged("[spawn wire] the server names Buff_DeepRising_Seal_Hunt ("), "the spawn wire");
        lock (pair.Log)
            Assert.Matches(@"\(\d+\); the game finds prefab entity \d+ carrying Buff_DeepRising_Seal_Hunt$", pair.Log.Last(line => line.StartsWith("[spawn wire]")));
        pair.Ask(".fishprobe seal none", "Took 1 seals.");
        // Log is appended from other threads, so the lambda reads it under its lock.
        pair.Until(() => { lock (pair.Log) return pair.Log.Last(line => line.StartsWith("[buff state]")).EndsWith(": none"); }, "the seal gone");
    }
}
