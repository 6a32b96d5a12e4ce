/*
 * Hooks a haul again and again on one angler and loses it in each way the server provides,
 * checking the reply lines that report each loss.
 */
using DeepRising.Shared;
using ProjectM;
using Unity.Mathematics;
using Xunit;

namespace DeepRising.Server.Tests;

// The haul: the server's game replayed from the client's answer, and every way the fish is lost.
public class HaulTests
{
    [Fact]
    public void A_haul_is_lost_when_let_go_answered_unreadably_or_too_soon_walked_off_or_left_too_long()
    {
        var angler = new Angler();
        angler.GoFishAt(-1750, 100);

        angler.HookAHaul();
        // With keepOn false the line is let go. The server sends the haul-off tag first and then
        // the snap line.
        List<string> lost = angler.Haul(keepOn: false);
        Assert.Equal("[DeepRising:haul-off]", lost[0]);
        Assert.StartsWith("The line was let go - the line snaps and ", lost[1]);
        Assert.Contains("Last attempt: the fish got away.", angler.Say(".fish status"));

        angler.HookAHaul();
        // An answer the server cannot read is treated as letting go.
        Assert.Contains(angler.Say(".fish haul done 0G"), line => line.StartsWith("The line was let go"));

        angler.HookAHaul();
        Assert.Contains(angler.Haul(wait: false), line => line.StartsWith("The fish broke free - the line snaps"));

        angler.HookAHaul();
        // Moving 20 units along z away from the spot ends the haul.
        PlayerActions.Move(angler.World, angler.Character, angler.Position + new float3(0, 0, 20));
        Assert.Contains(angler.WaitFor(line => line.StartsWith("Too far"), 1), line => line.StartsWith("Too far from the spot"));

        angler.GoFishAt(-1750, 100, spawn: false);
        // The time limit is read from the haul-start message. Waiting 4 s past it produces the
        // took-too-long loss.
        Assert.True(Protocol.TryParseHaulStart(angler.HookAHaul(), out var rules, out _, out _, out _, out _));
        Assert.Contains(angler.WaitFor(line => line.Contains("took too long"), rules.TimeLimit + 4), line => line.StartsWith("The haul took too long"));
    }
}
