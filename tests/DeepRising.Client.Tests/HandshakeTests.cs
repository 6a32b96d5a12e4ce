using System.Net;
using System.Net.Sockets;
using DeepRising.Shared;
using UnityEngine;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class HandshakeTests(Pair pair)
{
    // J1: the server's hello is shown as the version verdict, never raw, and turns the mod's UI on.
    [Fact]
    public void The_hello_becomes_the_version_verdict()
    {
        Assert.Contains(Pair.Hello, pair.Shown);
        Assert.DoesNotContain(pair.Shown, line => line.Contains("[DeepRising:"));
        pair.Frames();
        Assert.True(Pair.IsShown("BottomBarCanvas/DeepRisingBaitSlot"));
    }

    // A server of another version gets the mismatch verdict; joining ours again is a new connection that starts clean:
    // the outlines told on the last one are gone (the new angler, level 1, is told none).
    [Fact]
    public void Another_version_is_named_and_a_new_connection_starts_clean()
    {
        pair.Ask(".fishprobe level 40", "level");
        pair.Menu(true);
        pair.Until(() => MapTests.Marks("DeepRisingWater").Count == 2, "the outlines");

        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        try
        {
            pair.Client.Join("127.0.0.1", (ushort)((IPEndPoint)other.LocalEndpoint).Port);
            using TcpClient connection = other.AcceptTcpClient();
            new StreamWriter(connection.GetStream()) { AutoFlush = true }.WriteLine(Protocol.BuildHello("0.2.0"));
            pair.Until(() => pair.Shown.Contains("DeepRising version mismatch: the server runs 0.2.0, your client module is 0.1.0. " +
                                                 "Install the matching version - until then new content may be missing or broken."), "the verdict");
        }
        finally { other.Stop(); }

        pair.Rejoin();
        Assert.Empty(MapTests.Marks("DeepRisingWater"));
        pair.Seconds(3);
        Assert.Empty(MapTests.Marks("DeepRisingWater"));
        pair.Menu(false);
    }
}
