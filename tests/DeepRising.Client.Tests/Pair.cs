using System.Diagnostics;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using DeepRising.Example;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One server and one client for the whole run: the plugins keep statics and patches per process, and the tests drive
// the client's frames one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepRising.Client.Tests;

[CollectionDefinition(Pair.Name)]
public sealed class PairCollection : ICollectionFixture<Pair> { }

// A server as the example starts it (its own process, as users run it; the research commands on, no school by chance,
// quick bites, tier 1 brews of 45 minutes) and the client joining it as the example does, in this process. The client's player is Angler1, made an admin on the
// server's standard input. The server runs in real time; the tests drive the client's frames.
public sealed class Pair : IDisposable
{
    /// <summary>
    /// Shared by the collection definition and every test class, so all tests get the one Pair.
    /// </summary>
    public const string Name = "server and client";
    /// <summary>
    /// The constructor and Rejoin treat this chat line as the sign that the connection is up.
    /// </summary>
    public const string Hello = "DeepRising 0.1.0 is active on this server.";

    private readonly Process _server;
    private readonly List<string> _serverLines = new();
    public readonly ClientHost Client = new();
    public readonly string Dir = Directory.CreateTempSubdirectory("deeprising-client").FullName;
    public readonly ushort Port;
    /// <summary>
    /// Counts connections; each rejoin makes the player the next AnglerN.
    /// </summary>
    private int _joins = 1;

    // The client's player on the server: Angler1, the next angler after each Rejoin.
    public string Player { get; private set; } = "Angler1";

    public readonly List<string> Log = new();

    public Pair()
    {
        // BepInEx may log from any thread, so Log is only touched under its own lock.
        ManualLogSource.LineLogged += (level, source, text) => { lock (Log) Log.Add(text); };
        string config = Path.Combine(Dir, "server", "BepInEx", "config");
        Directory.CreateDirectory(config);
        // Written before the server starts: research commands on, schools only on command (chance
        // 0), bites within 1-2 s.
        File.WriteAllText(Path.Combine(config, "DeepRising.cfg"), "[Debug]\nProbeCommands = true\nLogFishingEvents = true\n\n[Schools]\nSchoolAppearChance = 0\n\n" +
            "[Fishing]\nMinBiteDelaySeconds = 1\nMaxBiteDelaySeconds = 2\n\n[Brews]\nDurationMinutes = 45, 60, 120\n");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // Port 0 lets the server pick a free port, which it prints. Port stays 0 if the output
        // ends before that line.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "DeepRising.Example.dll"), "server", "--dir", Path.Combine(Dir, "server"), "--port", "0" })
            start.ArgumentList.Add(arg);
        _server = Process.Start(start);
        for (string line; Port == 0 && (line = _server.StandardOutput.ReadLine()) != null;)
        {
            _serverLines.Add(line);
            if (Regex.Match(line, @"players join on 127\.0\.0\.1:(\d+)") is { Success: true } found) Port = ushort.Parse(found.Groups[1].Value);
        }
        // Keeps reading the server's output for the rest of the run, so the redirected pipe never
        // fills and ServerSaid sees every line.
        new Thread(() =>
        {
            for (string line; (line = _server.StandardOutput.ReadLine()) != null;)
                lock (_serverLines) _serverLines.Add(line);
        }) { IsBackground = true }.Start();

        // The player's own settings: the log says what the mod builds, the item registration is traced, the mod's buffs
        // and their spawns are logged, and Continue in the main menu joins this server.
        Directory.CreateDirectory(Path.Combine(Dir, "client", "BepInEx", "config"));
        // ContinueAddress needs Port, so this file can only be written once the server has printed
        // it.
        File.WriteAllText(Path.Combine(Dir, "client", "BepInEx", "config", "valrenix.deeprising.client.cfg"),
            $"[Research]\nVerboseLog = true\nTraceFile = true\nBuffStateLog = true\nSpawnWireLog = true\nContinueAddress = 127.0.0.1:{Port}\n");
        Client.Start(Path.Combine(Dir, "client"));
        Client.Join("127.0.0.1", Port);
        Until(() => Shown.Contains(Hello), "the hello");
        Admin("admin " + Player);
        Until(() => ServerSaid(Player + " is an admin."), "the admin");
    }

    // Joins the server again (as the main menu does, or by join): a new connection, and on the server the next angler (made an admin).
    public void Rejoin(Action join = null)
    {
        int from = Shown.Count;
        (join ?? (() => Client.Join("127.0.0.1", Port)))();
        // Only lines after the rejoin count, since Hello from the earlier connection is already in
        // Shown.
        Until(() => Shown.Skip(from).Contains(Hello), "the hello");
        // Player is changed only after the new connection is up, matching the angler the server
        // assigns next.
        Player = "Angler" + ++_joins;
        Admin("admin " + Player);
        Until(() => ServerSaid(Player + " is an admin."), "the admin");
    }

    public ClientChatSystem Chat => Client.World.GetExistingSystemManaged<ClientChatSystem>();
    public List<string> Shown => Chat.Shown;

    // Client frames, as fast as they run.
    public void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) Client.Frame();
    }

    /// <summary>
    /// Rounded up, so at least that long is played: with 0.1-second frames, Seconds(0.25) runs 3
    /// frames.
    /// </summary>
    public void Seconds(double seconds) => Frames((int)Math.Ceiling(seconds / FrameHost.FrameSeconds));

    // Client frames until done, giving the server's process time to answer between them.
    public void Until(Func<bool> done, string what)
    {
        var waited = Stopwatch.StartNew();
        while (!done())
        {
            // After 20 s the test fails with the last 8 server lines, 8 chat lines and 6 log
            // lines.
            if (waited.Elapsed > TimeSpan.FromSeconds(20))
                lock (_serverLines) Assert.Fail($"timed out waiting for {what}; the server's last lines:\n" + string.Join("\n", _serverLines.TakeLast(8))
                    + "\nthe client's chat:\n" + string.Join("\n", Shown.TakeLast(8)) + "\nthe client's log:\n" + string.Join("\n", Log.TakeLast(6)));
            Client.Frame();
            // A short sleep between frames gives the server's process time to answer.
            Thread.Sleep(2);
        }
    }

    // Client frames at the game's own pace, while going: for what the server times by its clock (a haul's answer).
    public void Live(Func<bool> going)
    {
        var clock = Stopwatch.StartNew();
        for (int frame = 1; going(); frame++)
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "timed out playing in real time");
            Client.Frame();
            // Milliseconds the frames are ahead of the wall clock: with 0.1-second frames, frame
            // 10 is due at 1000 ms, so at 900 ms it sleeps 100. Frames that are behind do not
            // sleep.
            int ahead = (int)(frame * FrameHost.FrameSeconds * 1000 - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
    }

    // The full-screen menu opened afresh on the map (as M does), or closed.
    public void Menu(bool open)
    {
        // M toggles the menu; closing first means an open always starts fresh on the map.
        if (IsShown("FullscreenMenu")) Tap(KeyCode.M);
        if (open) Tap(KeyCode.M);
        Assert.Equal(open, IsShown("FullscreenMenu"));
    }

    public void Tap(KeyCode key)
    {
        Input.Tap(key);
        Frames();
    }

    // The player types a chat line and sends it.
    public void Say(string text)
    {
        Chat.Say(text);
        Frames();
    }

    // The admin at the server's console: chat or what they do in the world.
    public void Admin(string line)
    {
        _server.StandardInput.WriteLine(line);
        // Flushed so the line reaches the server now. Nothing waits for its answer; callers use
        // Until or ServerSaid.
        _server.StandardInput.Flush();
    }

    public bool Logged(string part)
    {
        lock (Log) return Log.Any(line => line.Contains(part));
    }

    // How many lines the server has printed so far, to look only at those after.
    public int ServerMark
    {
        get { lock (_serverLines) return _serverLines.Count; }
    }

    public List<string> ServerLinesAfter(int from) { lock (_serverLines) return _serverLines.Skip(from).ToList(); }

    public bool ServerSaid(string part, int from = 0)
    {
        lock (_serverLines) return _serverLines.Skip(from).Any(line => line.Contains(part));
    }

    // The player says a line and waits for the server's answer to it (the first line shown after it that matches).
    public void Ask(string text, string answer)
    {
        int from = Shown.Count;
        Say(text);
        Until(() => Shown.Skip(from).Any(line => line.Contains(answer)), $"the answer to {text}");
    }

    // A click on a button of the game's kind or of Unity's.
    public static void Click(Transform button)
    {
        // The game's button is tried first; either kind's Click must report true, or the test
        // fails.
        if (button.GetComponent<ProjectM.UI.SimpleStunButton>() is { } game) Assert.True(game.Click());
        else Assert.True(button.GetComponent<Button>().Click());
    }

    /// <summary>
    /// GameObject.Find returns only active objects, so Find is null for hidden ones.
    /// </summary>
    public static Transform Find(string path) => GameObject.Find(path)?.transform;

    public static bool IsShown(string path) => Find(path) is { } at && at.gameObject.activeInHierarchy;

    public static string TextOf(string path) => Find(path)?.GetComponent<TextMeshProUGUI>()?.text;

    public static Sprite SpriteOf(string path) => Find(path)?.GetComponent<Image>()?.sprite;

    public void Dispose()
    {
        Admin("quit");
        // The server gets 10 s to quit on its own before it is killed.
        if (!_server.WaitForExit(10000)) _server.Kill();
        _server.Dispose();
    }
}
