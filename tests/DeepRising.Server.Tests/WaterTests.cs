/*
 * Checks that the water lines in the .fish baits reply depend on angler level. A fresh angler gets
 * none apart from water-near. One raised to level 10 gets the deep and silver water fish per
 * region, and is told the water type on a cast at a known deep spot.
 */
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Server.Tests;

// Deep and silver waters: told to anglers who sense water (level 10), and named on the cast into them.
public class WaterTests
{
    [Fact]
    public void Anglers_of_level_10_are_told_the_special_waters_and_their_fish_and_a_cast_into_deep_water_says_so()
    {
        Assert.DoesNotContain(new Angler().Say(".fish baits all en"), line => line.StartsWith("[DeepRising:water") && !line.StartsWith("[DeepRising:water-near]"));
        TestServer.Configure("SpotCatches", "5"); // a reload just before: the waters told are those of the tables reloaded
        var angler = new Angler();
        angler.Say(".fishprobe level 10");

        List<string> lines = angler.Say(".fish baits all en");

        Assert.Contains("[DeepRising:waters-end]", lines);
        // Each line is parsed twice: once to filter and once to take out its region, water type
        // and item names.
        var fish = lines.Where(line => Protocol.TryParseWaterFish(line, out _, out _, out _)).Select(line =>
        {
            Protocol.TryParseWaterFish(line, out int region, out WaterType water, out string[] items);
            return (region, water, items);
        }).ToList();
        Assert.Contains(fish, each => each.water == WaterType.Deep && each.items.Contains("Item_Ingredient_Fish_DeepRising_StormgillSturgeon"));
        Assert.Contains(fish, each => each.water == WaterType.Silver && each.items.Contains("Item_Ingredient_Fish_DeepRising_EclipseKoi"));
        Assert.Contains(lines, line => line.StartsWith("[DeepRising:water] "));

        // With spawn false no probe spot is placed, so the cast uses the spot already at 1445,
        // -500.
        angler.GoFishAt(1445, -500, spawn: false);
        // The water-near line answers whether special water is close to where the angler stands.
        Assert.Contains("[DeepRising:water-near] 1", angler.Say(".fish baits hook en"));
        Assert.True(angler.Cast());
        Assert.Contains("The water here: deep.", angler.Heard);
    }
}
