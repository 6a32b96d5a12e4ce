using BepInEx.Logging;
using DeepRising.Example;
using DeepRising.Shared;
using ProjectM;
using ProjectM.Scripting;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

// One server for the whole run: the plugin's state is static, and frames are driven by the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepRising.Server.Tests;

// The dedicated server as the example starts it, with the research commands and the start-up dumps on, and no school
// rolled in by chance.
public static class TestServer
{
    /// <summary>
    /// Filled from any thread, so every add takes the lock. The frame thread of the start test logs
    /// too.
    /// </summary>
    public static readonly List<string> Log = new();
    /// <summary>
    /// Started once, on first use, in a fresh temporary directory.
    /// </summary>
    private static readonly Lazy<ServerHost> Started = new(() =>
    {
        Dir = Directory.CreateTempSubdirectory("deeprising-tests").FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        // This file sets only these keys. Configure can change only a key whose line is already in
        // the file, because FindIndex gives -1 otherwise and the assignment throws.
        File.WriteAllText(ConfigPath, "[Debug]\nProbeCommands = true\nDumpFishingPrefabs = true\nDumpPrefabChain = Char_Fish_General\n" +
                                      "ProbeRadiationZone = true\nTraceFile = true\n\n[Schools]\nSchoolAppearChance = 0\n");
        ManualLogSource.LineLogged += (level, source, text) => { lock (Log) Log.Add($"{level}: {text}"); };
        var host = new ServerHost();
        host.Start(Dir);
        return host;
    });
    /// <summary>
    /// Port 0 lets the system choose a free port; the port chosen is the one the tests connect to.
    /// </summary>
    private static readonly Lazy<int> Listening = new(() => Host.Listen(0));

    public static ServerHost Host => Started.Value;
    public static int Port => Listening.Value;
    public static string Dir { get; private set; }
    public static string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "DeepRising.cfg");
    public static string DataPath(string file) => Path.Combine(Dir, "BepInEx", "config", "DeepRising", file);
    public static EntityManager Em => Host.World.EntityManager;

    public static PrefabGUID Guid(string prefab)
    {
        PrefabGUID guid = default;
        // The prefab name is the failure message, so a misspelt name shows at once.
        Assert.True(Host.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.TryGetPrefabGuidWithName(prefab, ref guid), prefab);
        return guid;
    }

    public static string Name(PrefabGUID guid) =>
        Host.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.TryGetName(guid, out string name) ? name : guid.GuidHash.ToString();

    public static void Seconds(double seconds)
    {
        // A part of a frame counts as a whole one, so at least the time asked passes. If a frame
        // were 0.1 s, 0.25 s would run 3 frames.
        for (int i = 0; i < seconds / ServerHost.FrameSeconds; i++) Host.Frame();
    }

    // A setting written into DeepRising.cfg (its [section] key = value line), read again by an admin's .fish reload.
    public static void Configure(string key, string value)
    {
        string[] lines = File.ReadAllLines(ConfigPath);
        // The " =" keeps a key from matching a longer key that starts with it. Only the first
        // matching line is changed.
        int at = Array.FindIndex(lines, line => line.StartsWith(key + " ="));
        lines[at] = $"{key} = {value}";
        File.WriteAllLines(ConfigPath, lines);
        // Each call joins one more admin just to reload.
        new Angler().Say(".fish reload");
    }
}

// A player on the test server: what they type, what they do in the world, and every line the server sent them.
public sealed class Angler
{
    /// <summary>
    /// Shared by the whole run, so names go Angler1, Angler2, and so on, and never repeat.
    /// </summary>
    private static int _count;
    public readonly List<string> Heard = new();
    /// <summary>
    /// Initialised before the constructor runs, so the name is set when Join uses it.
    /// </summary>
    public readonly string Name = "Angler" + ++_count;
    public readonly Entity Character;

    public Angler(bool admin = true)
    {
        ServerHost host = TestServer.Host;
        // Every line the server sends this connection lands in Heard.
        Connection = host.Join(Name, admin, Heard.Add);
        Character = host.Bootstrap.CharacterOf(Connection);
    }

    public NetConnectionId Connection { get; private set; }

    // Leaves the server and joins again, as the same user; what the game sends on the new connection is heard too.
    public void Rejoin() => Connection = TestServer.Host.Rejoin(Connection);

    public World World => TestServer.Host.World;
    public Entity User => TestServer.Host.Bootstrap.UserOf(Connection);

    // Says a chat line and returns what came back within a few frames.
    public List<string> Say(string line)
    {
        int from = Heard.Count;
        TestServer.Host.Bootstrap.ReceiveChat(Connection, line);
        // A tenth of a second of frames is the time allowed for the answer.
        TestServer.Seconds(0.1);
        return Heard.Skip(from).ToList();
    }

    // Frames until a new line matches (at most the seconds given); returns the new lines.
    public List<string> WaitFor(Func<string, bool> seen, double seconds)
    {
        int from = Heard.Count;
        // Only lines heard since the call count, and the wait gives up after the seconds given.
        for (double t = 0; t < seconds && !Heard.Skip(from).Any(seen); t += ServerHost.FrameSeconds) TestServer.Host.Frame();
        return Heard.Skip(from).ToList();
    }

    public float3 Position => TestServer.Em.GetComponentData<Translation>(Character).Value;

    // Stands 3 m off the place and aims at it; with spawn, an admin puts a fresh fishing spot there first.
    public void GoFishAt(float x, float z, bool spawn = true)
    {
        PlayerActions.Move(World, Character, new float3(x + 3, 0, z));
        PlayerActions.Aim(World, Character, new float3(x, 0, z));
        if (spawn) Say(".fishprobe spot");
        // The pole is handed out only when none is carried.
        if (Holds("Item_Weapon_FishingPole_T01") == 0) Say(".fish pole");
        // A pole is equipped only when no fishing is under way and it is not already on.
        if (PlayerActions.FishingStage(World, Character) == null && !Pole()) Say(".fish rod");
    }

    // Walks up to the castle's stations (all within reach of the prison cell), this far from the cell; the cell.
    public Entity GoToStations(float off = 2)
    {
        // The first prison cell found; this throws when the castle has none.
        Entity cell = TestServer.Em.CreateEntityQuery(ComponentType.ReadOnly<PrisonCell>(), ComponentType.ReadOnly<Translation>()).ToEntityArray(Unity.Collections.Allocator.Temp)[0];
        PlayerActions.Move(World, Character, TestServer.Em.GetComponentData<Translation>(cell).Value + new float3(0, 0, off));
        return cell;
    }

    private bool Pole() => Buffs().Contains("EquipBuff_Weapon_FishingPole_Base");

    // The prefab names of the buffs on the character.
    public List<string> Buffs() => TestServer.Em.GetBuffer<BuffBuffer>(Character).ToArray()
        .Select(buff => TestServer.Name(buff.PrefabGuid)).ToList();

    public bool Cast()
    {
        bool cast = PlayerActions.CastFishingPole(World, Character);
        // One frame so the server acts on the cast before the next call.
        TestServer.Host.Frame();
        return cast;
    }

    // Waits for the float to dip; false when no bite came within 30 s.
    public bool WaitForBite()
    {
        // At most 30 s of frames.
        for (int frame = 0; frame < 30 / ServerHost.FrameSeconds; frame++)
        {
            if (PlayerActions.FishingStage(World, Character) == "bite") return true;
            TestServer.Host.Frame();
        }
        return false;
    }

    public List<string> Hook()
    {
        int from = Heard.Count;
        PlayerActions.Hook(World, Character);
        TestServer.Seconds(1);
        return Heard.Skip(from).ToList();
    }

    // Cast, bite, hook at once and, when a haul starts, play it well: the lines of the whole catch.
    public List<string> Catch()
    {
        int from = Heard.Count;
        Assert.True(Cast(), "no cast");
        Assert.True(WaitForBite(), "no bite");
        // Only a hook that starts a haul is played out.
        if (Hook().Any(line => line.StartsWith("[DeepRising:haul] "))) Haul();
        return Heard.Skip(from).ToList();
    }

    // Fishes (an admin putting the spot back when it is gone) until a fish that is hauled is on the line; its start.
    public string HookAHaul()
    {
        // Up to 12 tries, with 3 s of frames after each, including tries ended by continue.
        for (int tries = 0; tries < 12; tries++, TestServer.Seconds(3))
        {
            if (!Cast()) Say(".fishprobe spot");
            if (!Cast() || !WaitForBite()) continue;
            string start = Hook().LastOrDefault(line => line.StartsWith("[DeepRising:haul] "));
            if (start != null) return start;
        }
        throw new Xunit.Sdk.XunitException("no fish to haul came");
    }

    // Plays the last haul the server started, as the client module does, and answers in parts of 160 steps once
    // the game's time has passed (or at once). With keepOn false the line is let go at once.
    public List<string> Haul(bool keepOn = true, bool wait = true)
    {
        // The haul played is the last one started, with the rules sent in its start line.
        Assert.True(Protocol.TryParseHaulStart(Heard.Last(line => line.StartsWith("[DeepRising:haul] ")),
            out HaulGameRules rules, out _, out _, out _, out _));
        var game = new HaulGame(rules);
        var pulls = new List<int>();
        // The same rules are played locally, so the pulls sent are pulls the server's game
        // accepts.
        while (keepOn && game.Outcome == HaulOutcome.Unfinished)
        {
            pulls.Add(BestPull(rules, pulls));
            game.Step(pulls[^1]);
        }
        // Waiting the haul's own time keeps the answer from arriving before the haul could have
        // been played.
        if (wait) TestServer.Seconds(pulls.Count * HaulGame.StepSeconds);
        int from = Heard.Count;
        // At least one answer is always sent, even with no pulls. With 350 pulls, parts start at
        // 0, 160 and 320, and only the last, of 30, is flagged final.
        for (int sent = 0; sent == 0 || sent < pulls.Count; sent += 160)
            Say(Protocol.BuildHaulAnswer(HaulInput.ToText(pulls, sent, Math.Min(160, pulls.Count - sent)), sent + 160 >= pulls.Count));
        return Heard.Skip(from).ToList();
    }

    // The pull that keeps the marker nearest the fish over the next steps.
    private static int BestPull(HaulGameRules rules, List<int> pulls) =>
        new[] { 0, 64, 128, 192, 255 }.MinBy(pull =>
        {
            var game = new HaulGame(rules);
            pulls.ForEach(game.Step);
            float gap = 0;
            for (int i = 0; i < 6; i++, gap += Math.Abs(game.Marker - game.Fish)) game.Step(pull);
            return gap;
        });

    // What the character carries: item prefab names and amounts.
    public List<(string Item, int Amount)> Inventory()
    {
        ServerGameManager game = World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        // A character without an inventory carries nothing.
        if (!InventoryUtilities.TryGetInventoryEntity(game, Character, out Entity inventory)) return new();
        // Empty slots are left out.
        return TestServer.Em.GetBuffer<InventoryBuffer>(inventory).ToArray().Where(slot => slot.Amount > 0)
            .Select(slot => (TestServer.Name(slot.ItemType), slot.Amount)).ToList();
    }

    public int Holds(string item) => Inventory().Where(held => held.Item == item).Sum(held => held.Amount);
}
