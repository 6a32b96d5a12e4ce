// The dedicated server's host: loads VampireCommandFramework and the server plugin as BepInEx does, makes the Server
// world, runs the game's start, then frames. Players join over loopback: each connection is a player, each line from it
// is that player's chat, and what the game sends that player goes back down it: chat as it is, the state of their own
// character as lines that start with ClientConnection.StateMark. All game work runs on the frame thread.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Network;
using Stunlock.Network;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Example;

public sealed class ServerHost : FrameHost
{
    private readonly Dictionary<NetConnectionId, Action<string>> _receivers = new();
    private readonly Dictionary<NetConnectionId, List<string>> _unclaimed = new(); // sent while joining
    private readonly Dictionary<Entity, Action<string>> _wires = new(); // by user: the players joined over loopback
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
        ServerBootstrapSystem.StateToClient += (connection, line) =>
            _wires.GetValueOrDefault(Bootstrap.UserOf(connection))?.Invoke(ClientConnection.StateMark + line);
        ServerWorld.RunUntilLoaded(World, FrameSeconds, 10000);
    }

    protected override void Step() => ServerWorld.Frame(World, FrameSeconds);

    // A player joins (frame thread), by default as Angler1, Angler2, ...; receive gets what the game sends them, the
    // greeting on joining included. With a platform id that joined before, that user joins again.
    public NetConnectionId Join(string name, bool admin, Action<string> receive, ulong platformId = 0)
    {
        name ??= "Angler" + ++_anglers;
        NetConnectionId connection = Bootstrap.ConnectUser(platformId > 0 ? platformId : 76561198000000000 + (ulong)++_joined, name, admin);
        Log.LogInfo($"{name} joined.");
        _receivers[connection] = receive;
        if (_unclaimed.Remove(connection, out List<string> lines)) lines.ForEach(receive);
        return connection;
    }

    // The player of the connection leaves and joins again as the same user (same platform id and name, as the game's
    // reconnect does); what the game sends them still goes to their receiver (frame thread). Returns the new connection.
    public NetConnectionId Rejoin(NetConnectionId connection)
    {
        User user = World.EntityManager.GetComponentData<User>(Bootstrap.UserOf(connection));
        Action<string> receive = _receivers[connection];
        Leave(connection);
        return Join(user.CharacterName.ToString(), user.IsAdmin, receive, user.PlatformId);
    }

    private void Leave(NetConnectionId connection)
    {
        _receivers.Remove(connection);
        Bootstrap.DisconnectUser(connection);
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
            void Write(string text)
            {
                try { writer.WriteLine(text); } catch (IOException) { }
            }
            Entity user = Do(() =>
            {
                Entity joined = Bootstrap.UserOf(Join(null, false, Write));
                _wires[joined] = Write;
                return joined;
            });
            // The player's connection now (a rejoin gives a new one).
            NetConnectionId Connection() => Bootstrap._ApprovedUsersLookup.First(client => client.UserEntity == user).NetConnectionId;
            try
            {
                for (string line; (line = reader.ReadLine()) != null;)
                    Do(() => Bootstrap.ReceiveChat(Connection(), line));
            }
            catch (IOException) { } // the client went without closing (connection reset): its player leaves all the same
            Do(() => { _wires.Remove(user); Leave(Connection()); });
        }
    }) { IsBackground = true }.Start();
}
