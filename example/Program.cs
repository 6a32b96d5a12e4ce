// The start of DeepRising on the stand-ins: `server` plays the dedicated server (see README, "Start").
using System.Globalization;
using BepInEx.Logging;
using DeepRising.Example;
using ProjectM;
using Stunlock.Network;
using Unity.Entities;
using Unity.Mathematics;

string Option(string name, string fallback)
{
    int at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}

if (args.FirstOrDefault() != "server")
{
    Console.Error.WriteLine("usage: DeepRising.Example server [--dir run/server] [--port 9876]");
    return 1;
}

ManualLogSource.LineLogged += (level, source, text) => Console.WriteLine($"[{level,-7}:{source,10}] {text}");
var host = new ServerHost();
host.Start(Option("--dir", "run/server"));
int port = host.Listen(int.Parse(Option("--port", "9876")));
using var stop = new CancellationTokenSource();
var frames = new Thread(() => host.Run(stop.Token));
frames.Start();

// The local admin player: standard input is their chat, plus what they do in the world.
NetConnectionId admin = host.Do(() => host.Join("Admin", true, text => Console.WriteLine("[to Admin] " + text)));
Entity character = host.Do(() => host.Bootstrap.CharacterOf(admin));
var bites = new SemaphoreSlim(0);
string stage = null;
host.Framed += () =>
{
    string was = stage;
    stage = PlayerActions.FishingStage(host.World, character);
    if (stage == "bite" && was != "bite")
    {
        Console.WriteLine("[Admin sees] the float dips: a fish bites!");
        bites.Release();
    }
};
Console.WriteLine($"The Server world has loaded; players join on 127.0.0.1:{port}. Type the admin's chat (.fish status) " +
                  "or: move X Z, cast [X Z], hook, wait SECONDS, wait bite, quit.");

for (string line; (line = Console.ReadLine()?.Trim()) != null && line != "quit";)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float3 At() => new(float.Parse(words[1], CultureInfo.InvariantCulture), 0, float.Parse(words[2], CultureInfo.InvariantCulture));
    switch (words.FirstOrDefault())
    {
        case null: break;
        case "move" when words.Length == 3: host.Do(() => PlayerActions.Move(host.World, character, At())); break;
        case "cast" when words.Length is 1 or 3:
            while (bites.Wait(0)) { }
            if (words.Length == 3) host.Do(() => PlayerActions.Aim(host.World, character, At()));
            if (!host.Do(() => PlayerActions.CastFishingPole(host.World, character)))
                Console.WriteLine("[Admin sees] no cast: no fishing pole in hand (.fish pole, .fish rod) or no fishing spot there.");
            break;
        case "hook": host.Do(() => PlayerActions.Hook(host.World, character)); break;
        case "wait" when words.Length == 2 && words[1] == "bite": bites.Wait(); break;
        case "wait" when words.Length == 2: host.Wait(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
        default: host.Do(() => host.Bootstrap.ReceiveChat(admin, line)); break;
    }
}
stop.Cancel();
frames.Join();
return 0;
