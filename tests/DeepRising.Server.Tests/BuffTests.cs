/*
 * Uses items and probe commands on one angler, pushes server time forward with TestServer.Seconds,
 * and reads the buffs back by prefab name. The first test covers one brew replacing another and a
 * brew keeping its age across Rejoin. The second test covers the seal set buff and the
 * LegendarySealsEnabled switch, which is restored in finally.
 */
using ProjectM;
using Xunit;

namespace DeepRising.Server.Tests;

// Brews drunk from the mod's items, the buffs put back on an angler who joins again, and the seals worn.
public class BuffTests
{
    /// <summary>
    /// Prefab names of the two brew buffs, compared with the names that Buffs() returns.
    /// </summary>
    private const string Hunt = "AB_Consumable_DeepRising_Brew_Hunt1_Buff", Blood = "AB_Consumable_DeepRising_Brew_Blood1_Buff";

    [Fact]
    public void One_brew_works_at_a_time_and_keeps_its_age_when_its_angler_joins_again()
    {
        var angler = new Angler();
        angler.Say(".fishprobe brews 1");
        Assert.True(PlayerActions.UseItem(angler.World, angler.Character, "Item_Consumable_DeepRising_Brew_Hunt1"));
        TestServer.Seconds(1);
        Assert.Contains(Hunt, angler.Buffs());

        // Drinking the Blood brew while Hunt is active removes Hunt. After five seconds, only the
        // Blood brew and the Hunt seal remain.
        Assert.True(PlayerActions.UseItem(angler.World, angler.Character, "Item_Consumable_DeepRising_Brew_Blood1"));
        angler.Say(".fishprobe seal Hunt");
        TestServer.Seconds(5);
        Assert.Equal((false, true, true), (angler.Buffs().Contains(Hunt), angler.Buffs().Contains(Blood), angler.Buffs().Contains("Buff_DeepRising_Seal_Hunt")));

        angler.Rejoin();
        Assert.StartsWith("[DeepRising:hello] ", angler.Heard[^1]);
        // Right after the rejoin and a chat command, the Blood buff is not back yet. It appears
        // within 0.6 s. Its Age of 5-7 s shows that the time it ran before the angler left was
        // kept.
        angler.Say(".fish baits all en");
        Assert.DoesNotContain(Blood, angler.Buffs());
        TestServer.Seconds(0.6);
        Assert.Equal((true, true), (angler.Buffs().Contains(Blood), angler.Buffs().Contains("Buff_DeepRising_Seal_Hunt")));
        Unity.Entities.Entity brew = TestServer.Em.GetBuffer<BuffBuffer>(angler.Character).ToArray().First(buff => TestServer.Name(buff.PrefabGuid) == Blood).Entity;
        Assert.InRange(TestServer.Em.GetComponentData<Age>(brew).Value, 5f, 7f);
    }

    [Fact]
    public void All_four_seals_bring_the_set_buff_and_seals_switched_off_are_taken_off()
    {
        var angler = new Angler();
        Assert.Contains("Gave 4 seals.", angler.Say(".fishprobe seal all"));
        Assert.Contains("Buff_DeepRising_Seal_Complete", angler.Buffs());

        TestServer.Configure("LegendarySealsEnabled", "false");
        try
        {
            TestServer.Seconds(10);
            Assert.DoesNotContain(angler.Buffs(), buff => buff.StartsWith("Buff_DeepRising_Seal_"));
        }
        finally
        {
            TestServer.Configure("LegendarySealsEnabled", "true");
        }
        TestServer.Seconds(10);
        // Once seals are switched back on, five seal-prefixed buffs are present: the four seals
        // given plus the Complete set buff.
        Assert.Equal(5, angler.Buffs().Count(buff => buff.StartsWith("Buff_DeepRising_Seal_")));
    }
}
