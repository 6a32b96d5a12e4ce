// The dedicated server's host: loads VampireCommandFramework and the server plugin as BepInEx does, makes the Server
// world, runs the game's start, then frames. Players join over loopback: each connection is a player, each line from it
// is that player's chat, and what the game sends that player goes back down it. All game work runs on the frame thread.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using Stunlock.Network;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Example;

public sealed class ServerHost : FrameHost
{
    private readonly Dictionary<NetConnectionId, Action<string>> _receivers = new();
    private readonly Dictionary<NetConnectionId, List<string>> _unclaimed = new(); // sent while joining
    private static readonly ManualLogSource Log = new("Server");
    private int _joined, _anglers;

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

    protected override void Step() => ServerWorld.Frame(World, FrameSeconds);

    // A player joins (frame thread), by default as Angler1, Angler2, ...; receive gets what the game sends them, the
    // greeting on joining included.
    public NetConnectionId Join(string name, bool admin, Action<string> receive)
    {
        _joined++;
        name ??= "Angler" + ++_anglers;
        NetConnectionId connection = Bootstrap.ConnectUser(76561198000000000 + (ulong)_joined, name, admin);
        Log.LogInfo($"{name} joined.");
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
