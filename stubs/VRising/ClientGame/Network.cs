// Stand-in for V Rising's client networking (ProjectM.Network server chat events, network event tags, the local user and character, the
// client's connection to a server; Stunlock.Network.ConnectAddress), game code that cannot be had here. The
// connection is a TCP stream of UTF-8 lines: each line the client sends is the player's chat, each line it receives
// is a system message from the server, or, when it starts with StateMark (which no chat line starts with), a line of
// the state of the player's own character that the server sends (SnapshotSystem_Server, ReceivePacketSystem).
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using Unity.Entities;

namespace Stunlock.Network
{
    public class ConnectAddress : Il2CppSystem.Object
    {
        public string Host { get; private set; }

        public ushort Port { get; private set; }

        public static ConnectAddress CreateSteamIPv4(string host, ushort port) => new() { Host = host, Port = port };

        public override string ToString() => $"{Host}:{Port}";
    }
}

namespace ProjectM.Network
{
    public enum ServerChatMessageType { System }

    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 1;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetworkEventType : IComponentData
    {
        public int EventId;
        [MarshalAs(UnmanagedType.U1)] public bool IsAdminEvent;
        [MarshalAs(UnmanagedType.U1)] public bool IsDebugEvent;
    }

    // Marks a network event for the client to send.
    public struct SendNetworkEventTag : IComponentData { }

    // The client's own user and character entities carry these.
    public struct LocalUser : IComponentData { }

    public struct LocalCharacter : IComponentData { }

    [StructLayout(LayoutKind.Sequential)]
    public struct ChatMessageServerEvent : IComponentData
    {
        public ServerChatMessageType MessageType;
        public FixedString512Bytes MessageText;

        internal static void Receive(EntityManager entityManager, string line)
        {
            Entity entity = entityManager.CreateEntity();
            entityManager.AddComponentData(entity, new ChatMessageServerEvent { MessageType = ServerChatMessageType.System, MessageText = new FixedString512Bytes(line) });
        }
    }

    // The client's one connection to a server.
    public static class ClientConnection
    {
        public const char StateMark = '\u0001';

        private static readonly ConcurrentQueue<string> Received = new();
        private static TcpClient _client;
        private static StreamWriter _writer;

        public static bool Connected => _client?.Connected ?? false;

        // Connects (dropping any earlier connection) and starts reading the server's lines.
        public static void Join(Stunlock.Network.ConnectAddress address)
        {
            Close();
            var client = new TcpClient();
            client.Connect(address.Host, address.Port);
            _client = client;
            NetworkStream stream = client.GetStream();
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(stream, Encoding.UTF8);
            var thread = new Thread(() =>
            {
                try
                {
                    for (string line; (line = reader.ReadLine()) != null;) Received.Enqueue(line);
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true, Name = "client connection" };
            thread.Start();
        }

        public static void Close()
        {
            _client?.Close();
            _client = null;
            _writer = null;
        }

        public static void Send(string line)
        {
            if (_writer == null) return;
            try { _writer.WriteLine(line); }
            catch (IOException) { Close(); }
        }

        public static bool TryReceive(out string line) => Received.TryDequeue(out line);
    }
}
