// The start of DeepRising on the stand-ins: `server` plays the dedicated server, `client` the game client joining it
// (see README, "Start").
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using DeepRising.Example;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Network;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

// Reads the mode and options from the command line, starts a server or client host, and runs its
// frames on a thread of their own while the main thread reads standard input line by line until
// end of input or "quit". "wait SECONDS" blocks the console on the host's game clock, and every
// other line goes to the mode's input handler. The handlers reach the game through host.Do, so
// game state changes on the frame thread while the console thread waits for each result. On the
// server, each player has a semaphore that the after-frame handler releases when that player's
// fishing stage turns to "bite". Option gives the word after a flag, or the fallback when the flag
// is absent or is the last word.
string Option(string name, string fallback)
{
    int at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}

// Null when no arguments are given, which falls through to the usage text below.
string mode = args.FirstOrDefault();
// The game's language, by its code.
string language = Option("--language", "en") switch { "en" => "english", "pl" => "polish", _ => null };
// An unknown --language code left language null, so it is refused here together with an unknown
// mode.
if (mode is not ("server" or "client") || language == null)
{
    Console.Error.WriteLine("usage: DeepRising.Example server [--dir run/server] [--port 9876]\n" +
                            "       DeepRising.Example client [--dir run/client] [--port 9876] [--language en|pl]");
    return 1;
}
ManualLogSource.LineLogged += (level, source, text) => Console.WriteLine($"[{level,-7}:{source,10}] {text}");
int port = int.Parse(Option("--port", "9876"));
using var stop = new CancellationTokenSource();
// The host is started on the main thread before any frame runs; for the server, Listen may replace
// port (0 picks a free one), so later messages show the port in use.
FrameHost host = mode == "server" ? Server() : Client();
var frames = new Thread(() => host.Run(stop.Token));
frames.Start();
// The input handlers are made only after the frame thread is running, because ServerInput calls
// server.Do at once, and Do blocks until a frame takes the work.
Action<string[], string> act = mode == "server" ? ServerInput() : ClientInput();

// Ends on end of input (ReadLine gives null) or on "quit".
for (string line; (line = Console.ReadLine()?.Trim()) != null && line != "quit";)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // "wait 1.5" waits 1.5 s of game time; a non-number such as "wait bite" fails the parse and
    // goes on to the handler.
    if (words.Length == 2 && words[0] == "wait" && double.TryParse(words[1], CultureInfo.InvariantCulture, out double seconds))
        host.Wait(seconds);
    else if (words.Length > 0)
        act(words, line);
}
// Cancel, then Join, so the frame thread finishes its current frame before the program returns.
stop.Cancel();
frames.Join();
return 0;

FrameHost Server()
{
    var server = new ServerHost();
    server.Start(Option("--dir", "run/server"));
    port = server.Listen(port);
    return server;
}

FrameHost Client()
{
    var client = new ClientHost();
    client.Start(Option("--dir", "run/client"), language);
    ClientChatSystem.MessageShown += (_, text) => Console.WriteLine("[chat] " + text);
    // A SocketException from joining ends the process with code 1 and a hint to start the server
    // first.
    try { client.Join("127.0.0.1", (ushort)port); }
    catch (System.Net.Sockets.SocketException)
    {
        Console.Error.WriteLine($"No server on 127.0.0.1:{port}: start one first (server --port {port}).");
        Environment.Exit(1);
    }
    return client;
}

// The local admin player: standard input is their chat, plus what they do in the world; `as NAME ...` does the same for
// a player who joined over loopback, `admin NAME` makes that player an admin (as the game's admin list does).
Action<string[], string> ServerInput()
{
    var server = (ServerHost)host;
    // The local admin joins on the frame thread; what the game sends them is printed.
    server.Do(() => server.Join("Admin", true, text => Console.WriteLine("[to Admin] " + text)));
    const int BiteWaitSeconds = 60;
    // Per player name: bites counts the bites not yet waited for, stages holds the fishing stage
    // seen after the last frame (null while the player is not found).
    var bites = new Dictionary<string, SemaphoreSlim>();
    var stages = new Dictionary<string, string>();
    server.Framed += () =>
    {
        // The keys are copied first because the loop writes to stages while it walks them.
        foreach (string name in stages.Keys.ToList())
        {
            string was = stages[name];
            stages[name] = Player(name) is var (_, _, character) ? PlayerActions.FishingStage(server.World, character) : null;
            // Only the change into "bite" releases: stages null, "cast", "bite", "bite" over four
            // frames give one release.
            if (stages[name] != "bite" || was == "bite") continue;
            Console.WriteLine($"[{name} sees] the float dips: a fish bites!");
            bites[name].Release();
        }
    };
    Console.WriteLine($"The Server world has loaded; players join on 127.0.0.1:{port}. Type the admin's chat (.fish status) " +
                      "or: move X Z, cast [X Z], hook, attack, use RECIPE, drink ITEM, defeat VBLOOD, rejoin, wait SECONDS, wait bite, " +
                      "as NAME ..., admin NAME, quit.");
    // "admin NAME" and "as NAME ..." are handled here; for "as", the chat line is rebuilt from the
    // remaining words joined by single spaces.
    return (words, line) =>
    {
        if (words[0] == "admin" && words.Length == 2)
            Console.WriteLine(server.Do(() => MakeAdmin(words[1])) ? $"[server] {words[1]} is an admin." : $"[server] no player {words[1]}.");
        else if (words[0] == "as" && words.Length > 2)
            Act(words[1], words[2..], string.Join(' ', words[2..]));
        else
            Act("Admin", words, line);
    };

    // A player on the server by name: their connection, user and character.
    (NetConnectionId, Entity, Entity)? Player(string name)
    {
        // The first connected approved user whose character name matches; null when there is none.
        foreach (ServerBootstrapSystem.ServerClient client in server.Bootstrap._ApprovedUsersLookup)
            if (server.World.EntityManager.GetComponentData<User>(client.UserEntity) is { IsConnected: true } user && user.CharacterName.ToString() == name)
                return (client.NetConnectionId, client.UserEntity, server.Bootstrap.CharacterOf(client.NetConnectionId));
        return null;
    }

    bool MakeAdmin(string name)
    {
        // False when no connected player has that name.
        if (Player(name) is not var (_, userEntity, _)) return false;
        User user = server.World.EntityManager.GetComponentData<User>(userEntity);
        user.IsAdmin = true;
        // GetComponentData hands back a copy of the struct, so the change counts only once it is
        // written back.
        server.World.EntityManager.SetComponentData(userEntity, user);
        return true;
    }

    void Act(string name, string[] words, string line)
    {
        // The player is looked up on the frame thread; their connection and character are used by
        // every action below.
        if (server.Do(() => Player(name)) is not var (connection, _, character))
        {
            Console.WriteLine($"[server] no player {name}.");
            return;
        }
        // X and Z from words[1] and words[2], with Y 0; it is reached only after the case below
        // has checked both are numbers.
        float3 At() => new(float.Parse(words[1], CultureInfo.InvariantCulture), 0, float.Parse(words[2], CultureInfo.InvariantCulture));
        switch (words[0])
        {
            // Comes before the parsing cases, so "move a 3" is refused here instead of reaching
            // At.
            case "move" or "cast" when words.Length == 3 && !words[1..].All(word => float.TryParse(word, CultureInfo.InvariantCulture, out _)):
                Console.WriteLine($"[{name} sees] no {words[0]}: X and Z are numbers, not {words[1]} {words[2]}.");
                break;
            case "move" when words.Length == 3: server.Do(() => PlayerActions.Move(server.World, character, At())); break;
            case "cast" when words.Length is 1 or 3:
                // The semaphore and the stage entry are made on the frame thread, since the
                // after-frame handler reads both dictionaries.
                SemaphoreSlim bitten = server.Do(() =>
                {
                    stages.TryAdd(name, null);
                    return bites.TryGetValue(name, out SemaphoreSlim known) ? known : bites[name] = new SemaphoreSlim(0);
                });
                // Releases left over from earlier bites are drained, so a later "wait bite" waits
                // for a bite of this cast.
                while (bitten.Wait(0)) { }
                // With X Z, the character aims there before the cast.
                if (words.Length == 3) server.Do(() => PlayerActions.Aim(server.World, character, At()));
                if (!server.Do(() => PlayerActions.CastFishingPole(server.World, character)))
                    Console.WriteLine($"[{name} sees] no cast: no fishing pole in hand (.fish pole, .fish rod) or no fishing spot there.");
                break;
            case "hook": server.Do(() => PlayerActions.Hook(server.World, character)); break;
            case "attack":
                if (!server.Do(() => PlayerActions.Attack(server.World, character, 100))) Console.WriteLine($"[{name} sees] nothing to hit within 10 m.");
                break;
            case "use" when words.Length == 2:
                // Null means the station took the recipe; otherwise the text says why not.
                string refused = server.Do(() => PlayerActions.UseStation(server.World, character, words[1]));
                Console.WriteLine($"[{name} sees] " + (refused ?? "the station takes it in hand."));
                break;
            case "drink" when words.Length == 2:
                bool drunk = server.Do(() => PlayerActions.UseItem(server.World, character, words[1]));
                Console.WriteLine($"[{name} sees] " + (drunk ? $"{words[1]} drunk." : $"nothing to drink called {words[1]}."));
                break;
            case "defeat" when words.Length == 2:
                bool defeated = server.Do(() => PlayerActions.DefeatVBlood(server.World, character, words[1]));
                Console.WriteLine($"[{name} sees] " + (defeated ? $"{words[1]} defeated." : $"no V Blood called {words[1]}."));
                break;
            case "rejoin" when words.Length == 1: server.Do(() => server.Rejoin(connection)); break;
            case "wait" when line == "wait bite":
                // A player who never cast has no semaphore, so this returns at once; otherwise the
                // console blocks for up to 60 s while frames go on.
                if (server.Do(() => bites.GetValueOrDefault(name)) is SemaphoreSlim bite && !bite.Wait(TimeSpan.FromSeconds(BiteWaitSeconds)))
                    Console.WriteLine($"[{name} sees] no bite within {BiteWaitSeconds} s; gave up waiting.");
                break;
            // Anything else is that player's chat, such as ".fish status".
            default: server.Do(() => server.Bootstrap.ReceiveChat(connection, line)); break;
        }
    }
}

// The player at the client: a key's name taps that key, `pad BUTTON` a pad button, `mouse X Y` moves the pointer,
// `cell` opens the prison cell's window, `leave` goes back to the main menu, `dump` writes and shows the UI dump;
// anything else is chat (typed into the chat box while it is open).
Action<string[], string> ClientInput()
{
    var client = (ClientHost)host;
    Console.WriteLine($"Joined 127.0.0.1:{port}. Type a key (F6, H, Escape, Mouse0, Return, ...), press KEY, release KEY, pad BUTTON, " +
                      "press pad BUTTON, release pad BUTTON, mouse X Y, click NAME, cell, cell close, leave, dump, chat (.fish status), " +
                      "wait SECONDS or quit.");
    return (words, line) =>
    {
        // "press pad South" has three words, so it passes this check and is handled as a pad
        // button below.
        if (words.Length == 2 && words[0] is "press" or "release" && Enum.TryParse(words[1], out KeyCode held))
        {
            client.Do(() => { if (words[0] == "press") UnityEngine.Input.Press(held); else UnityEngine.Input.Release(held); });
            return;
        }
        // "pad BUTTON" taps; "press pad BUTTON" and "release pad BUTTON" hold and let go.
        if (words is ["pad", _] or ["press" or "release", "pad", _])
        {
            client.Do(() =>
            {
                // The button is looked up inside Do because it reads the current gamepad.
                if (PadControl(words[^1]) is not { } button) Console.WriteLine($"(no pad button {words[^1]})");
                else if (words[0] == "press") button.Press();
                else if (words[0] == "release") button.Release();
                else button.Tap();
            });
            return;
        }
        if (words is ["mouse", var x, var y] && float.TryParse(x, CultureInfo.InvariantCulture, out float atX)
                                              && float.TryParse(y, CultureInfo.InvariantCulture, out float atY))
        {
            client.Do(() => UnityEngine.Input.MoveMouse(new Vector2(atX, atY)));
            return;
        }
        if (words[0] == "click" && words.Length > 1)
        {
            // The name comes from the raw line, so "click Start Game" keeps its inner space.
            string name = line["click ".Length..].Trim();
            if (!client.Do(() => Click(name))) Console.WriteLine($"(nothing to click called {name})");
            return;
        }
        // "cell" shows the window and "cell close" hides it.
        if (line is "cell" or "cell close")
            client.Do(() => client.World.GetExistingSystemManaged<PrisonSubMenuMapper>().Show(line == "cell"));
        else if (line == "leave")
            client.Do(ClientWorld.Leave);
        else if (line == "dump")
        {
            string path = Path.Combine(Paths.BepInExRootPath, "DeepRising.ui.txt");
            // Removing the previous dump keeps an old file from being shown if the key writes
            // nothing.
            File.Delete(path);
            client.Do(() => UnityEngine.Input.Tap(client.DumpKey));
            // Two frames of game time are given for the dump to be written before the file is
            // read.
            client.Wait(2 * FrameHost.FrameSeconds);
            Console.WriteLine(File.Exists(path) ? File.ReadAllText(path) : "(no UI dump was written)");
        }
        else if (words.Length == 1 && char.IsLetter(line[0]) && Enum.TryParse(line, out KeyCode key))
            client.Do(() => UnityEngine.Input.Tap(key));
        else
            client.Do(() =>
            {
                ClientChatSystem chat = client.World.GetExistingSystemManaged<ClientChatSystem>();
                // With the chat box focused the text is typed as keystrokes; otherwise it is said
                // directly.
                if (chat._InputField.isFocused) UnityEngine.Input.Type(line);
                else chat.Say(line);
            });
    };
}

// The pad's button of that PadButton name (South, DpadDown, RightStickPress, ...).
static UnityEngine.InputSystem.Controls.ButtonControl PadControl(string name)
{
    UnityEngine.InputSystem.Gamepad pad = UnityEngine.InputSystem.Gamepad.current;
    // An unknown name gives null, which the caller reports.
    return name switch
    {
        "South" => pad.buttonSouth, "East" => pad.buttonEast, "West" => pad.buttonWest, "North" => pad.buttonNorth,
        "LeftShoulder" => pad.leftShoulder, "RightShoulder" => pad.rightShoulder, "LeftTrigger" => pad.leftTrigger, "RightTrigger" => pad.rightTrigger,
        "LeftStickPress" => pad.leftStickButton, "RightStickPress" => pad.rightStickButton,
        "DpadUp" => pad.dpad.up, "DpadDown" => pad.dpad.down, "DpadLeft" => pad.dpad.left, "DpadRight" => pad.dpad.right,
        "Start" => pad.startButton, "Select" => pad.selectButton,
        _ => null,
    };
}

// A click on the button at that path of the UI (as the dump shows it), or else on the one shown whose text says it.
static bool Click(string name)
{
    // First the object at that path, then any active object whose visible text child reads exactly
    // the name.
    Component Find<T>() where T : Component =>
        GameObject.Find(name)?.GetComponent<T>() ?? (Component)Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(button =>
            button.gameObject.activeInHierarchy && button.GetComponentsInChildren<TMPro.TextMeshProUGUI>(false).Any(label => label.text == name));
    // The game's button type is tried before Unity's; false when neither is found.
    if (Find<SimpleStunButton>() is SimpleStunButton gameButton) return gameButton.Click();
    return Find<UnityEngine.UI.Button>() is UnityEngine.UI.Button button && button.Click();
}
