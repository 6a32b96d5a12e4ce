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
}
