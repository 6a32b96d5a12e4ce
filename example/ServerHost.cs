// The dedicated server's host: loads VampireCommandFramework and the server plugin as BepInEx does, makes the Server
// world, runs the game's start, then frames. Players join over loopback: each connection is a player, each line from it
// is that player's chat, and what the game sends that player goes back down it. All game work runs on the frame thread.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using Stunlock.Network;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Example;

public sealed class ServerHost
{
    public const float FrameSeconds = 1f / 30;

    private readonly ConcurrentQueue<Action> _work = new();
    private readonly Dictionary<NetConnectionId, Action<string>> _receivers = new();
    private readonly Dictionary<NetConnectionId, List<string>> _unclaimed = new(); // sent while joining
    private int _joined;

    public World World { get; private set; }

    public ServerBootstrapSystem Bootstrap => World.GetExistingSystemManaged<ServerBootstrapSystem>();

    // As the dedicated server starts: BepInEx under dir, the plugins loaded, the Server world made and its save loaded.
    public void Start(string dir)
    {
        Paths.SetGameRoot(dir);
        Application.productName = "VRisingServer";
        IL2CPPChainloader.LoadPlugins(typeof(VampireCommandFramework.CommandRegistry).Assembly);
        IL2CPPChainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DeepRising.Server.dll")));

        World = ServerWorld.Create();
        ServerBootstrapSystem.MessageToClient += (connection, sender, text) =>
        {
            string line = sender == null ? text : $"{sender}: {text}";
            if (_receivers.TryGetValue(connection, out Action<string> receive)) receive(line);
            else (_unclaimed.TryGetValue(connection, out List<string> lines) ? lines : _unclaimed[connection] = new()).Add(line);
        };
        ServerWorld.RunUntilLoaded(World, FrameSeconds, 10000);
    }

    // Runs after each frame, on the frame thread.
    public event Action Framed;

    // One frame: what other threads asked for, then the MonoBehaviours, the systems and the clock.
    public void Frame()
    {
        while (_work.TryDequeue(out Action action)) action();
        ServerWorld.Frame(World, FrameSeconds);
        Framed?.Invoke();
    }

    // Frames in real time until stopped.
    public void Run(CancellationToken stop)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long frame = 1; !stop.IsCancellationRequested; frame++)
        {
            Frame();
            int ahead = (int)(frame * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
    }

    // Runs the action on the frame thread before the next frame and waits for it (call from other threads).
    public T Do<T>(Func<T> action)
    {
        var done = new TaskCompletionSource<T>();
        _work.Enqueue(() =>
        {
            try { done.SetResult(action()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Do(Action action) => Do(() => { action(); return 0; });

    // Blocks until the game's clock has moved on by the given seconds.
    public void Wait(double seconds)
    {
        double until = Do(() => Time.timeAsDouble) + seconds;
        while (Do(() => Time.timeAsDouble) < until) Thread.Sleep(10);
    }

    // A player joins (frame thread); receive gets what the game sends them, the greeting on joining included.
    public NetConnectionId Join(string name, bool admin, Action<string> receive)
    {
        _joined++;
        NetConnectionId connection = Bootstrap.ConnectUser(76561198000000000 + (ulong)_joined, name ?? "Angler" + _joined, admin);
        _receivers[connection] = receive;
        if (_unclaimed.Remove(connection, out List<string> lines)) lines.ForEach(receive);
        return connection;
    }

    // Each connection on 127.0.0.1:port is a player; returns the port (0 picks a free one).
    public int Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true) Serve(listener.AcceptTcpClient());
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void Serve(TcpClient client) => new Thread(() =>
    {
        using (client)
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            NetConnectionId connection = Do(() => Join(null, false, text =>
            {
                try { writer.WriteLine(text); } catch (IOException) { }
            }));
            for (string line; (line = reader.ReadLine()) != null;)
                Do(() => Bootstrap.ReceiveChat(connection, line));
            Do(() => { _receivers.Remove(connection); Bootstrap.DisconnectUser(connection); });
        }
    }) { IsBackground = true }.Start();
}
