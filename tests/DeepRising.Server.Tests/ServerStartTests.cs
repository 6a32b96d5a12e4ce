/*
 * Runs the host's frame loop on its own thread and connects a real TCP client over loopback to the
 * port the test server listens on. It then checks the hello line and the status reply.
 */
using System.Net.Sockets;
using DeepRising.Example;
using Xunit;

namespace DeepRising.Server.Tests;

public class ServerStartTests
{
    // The server as the example starts it; a player joins over loopback, is greeted and asks for their status.
    [Fact]
    public void A_player_who_joins_is_greeted_and_gets_their_status()
    {
        ServerHost host = TestServer.Host;
        int port = TestServer.Port;
        using var stop = new CancellationTokenSource();
        var frames = new Thread(() => host.Run(stop.Token));
        frames.Start();
        try
        {
            using var player = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
            var reader = new StreamReader(player.GetStream());
            // The command is sent before anything is read, yet the hello is still expected as the
            // first line.
            new StreamWriter(player.GetStream()) { AutoFlush = true }.WriteLine(".fish status");

            Assert.StartsWith("[DeepRising:hello] 0.1.0", reader.ReadLine());
            var status = new List<string>();
            // Lines are read until the last status line. The 20 s receive timeout makes a missing
            // line fail the test instead of blocking it.
            do status.Add(reader.ReadLine()); while (status[^1] != "No catch yet this session.");
            Assert.Contains(status, line => line.StartsWith("Region: "));
            Assert.Contains(status, line => line.StartsWith("Angler level 1 (0 XP"));
        }
        finally
        {
            // The thread is cancelled and then joined, so its frames stop before other tests drive
            // frames themselves.
            stop.Cancel();
            frames.Join();
        }
    }
}
