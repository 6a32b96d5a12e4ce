using System.Net;
using System.Net.Sockets;
using DeepRising.Shared;
using ProjectM.UI;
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
        Assert.DoesNotContain(pair.Shown, line => line.StartsWith("[DeepRising:hello]"));
        // The bait slot appears only after the hello turned the UI on, so frames must pass first.
        pair.Frames();
        Assert.True(Pair.IsShown("BottomBarCanvas/DeepRisingBaitSlot"));
    }

    // A server of another version gets the mismatch verdict; Continue in the main menu then joins ours again, at the
    // address the settings name (a developer aid, J16), and the new connection starts clean: the outlines told on the
    // last one are gone (the new angler, level 1, is told none).
    [Fact]
    public void Another_version_is_named_and_Continue_starts_a_clean_connection()
    {
        pair.Ask(".fishprobe level 40", "level");
        pair.Menu(true);
        // At level 40 the player is told the water outlines, and two must be on the map before the
        // switch.
        pair.Until(() => MapTests.Marks("DeepRisingWater").Count == 2, "the outlines");

        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // join.
        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        try
        {
            pair.Client.Join("127.0.0.1", (ushort)((IPEndPoint)other.LocalEndpoint).Port);
            using TcpClient connection = other.AcceptTcpClient();
            // Plays a server of version 0.2.0: a single hello line, flushed at once.
            new StreamWriter(connection.GetStream()) { AutoFlush = true }.WriteLine(Protocol.BuildHello("0.2.0"));
            pair.Until(() => pair.Shown.Contains("DeepRising version mismatch: the server runs 0.2.0, your client module is 0.1.0. " +
                                                 "Install the matching version - until then new content may be missing or broken."), "the verdict");
        }
        finally { other.Stop(); }

        pair.Rejoin(() =>
        {
            GameObject menu = Resources.FindObjectsOfTypeAll<MainMenuNewView>().Single().gameObject;
            // The menu view is turned on only for the click on Continue, then turned off again.
            menu.SetActive(true);
            Pair.Click(Pair.Find("MainMenuCanvas/ContinueButton"));
            menu.SetActive(false);
        });
        Assert.True(pair.Logged($"Continue joins 127.0.0.1:{pair.Port} (ContinueAddress)."));
        Assert.Empty(MapTests.Marks("DeepRisingWater"));
        // Checked again after 3 seconds, so an outline arriving late from the old connection still
        // fails the test.
        pair.Seconds(3);
        Assert.Empty(MapTests.Marks("DeepRisingWater"));
        pair.Menu(false);
    }
}
