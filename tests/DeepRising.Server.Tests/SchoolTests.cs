/*
 * Forces a roaming school with an admin Angler raised to level 40 and checks who is told. A
 * non-admin newcomer hears the plain announcement ending in minutes, while the level-40 angler
 * gets the map note and a school area line. The school's centre and radius are read back from the
 * probe reply, and the game's own spots near it are remembered. Its spot is then fished with
 * SpotCatches at 1, and the finally block restores the setting and puts those game spots back,
 * since the school takes its spots when it leaves.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ProjectM;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DeepRising.Server.Tests;

// The roaming school of fish: everyone hears it come, anglers of level 40 see it on the map, its spots do not run out.
public class SchoolTests
{
    [Fact]
    public void A_school_is_told_to_all_drawn_for_level_40_keeps_its_spots_and_takes_them_when_it_leaves()
    {
        var angler = new Angler();
        var young = new Angler(admin: false);
        angler.Say(".fishprobe level 40");
        string where = angler.Say(".fishprobe school come").First(line => line.StartsWith("The school is in "));

        Assert.Contains(young.Heard, line => line.StartsWith("A school of fish has come: ") && line.EndsWith(" min."));
        Assert.Contains(angler.Heard, line => line.StartsWith("A school of fish has come: ") && line.EndsWith(" The map shows where."));
        Assert.Contains(angler.Heard, line => line.StartsWith("[DeepRising:area] school:world|"));
        Assert.DoesNotContain(young.Heard, line => line.StartsWith("[DeepRising:area]"));

        // For example, " at -120, 340 (5 places for spots within 30 m)" gives a centre of (-120,
        // 340) and a radius of 30.
        Match at = Regex.Match(where, @" at (-?\d+), (-?\d+) \(\d+ places for spots within (\d+) m\)");
        var centre = new float2(float.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture));
        // A margin of 8 m beyond the stated radius is kept, so spots just past its edge are
        // remembered too.
        List<float3> gameSpots = ProjectM.Fishing.SpotPositions(angler.World).Where(spot => math.distance(spot.xz, centre) <= int.Parse(at.Groups[3].Value) + 8).ToList();
        TestServer.Configure("SpotCatches", "1");
        try
        {
            angler.GoFishAt(centre.x, centre.y);
            Assert.Contains("You cast into the school: rarer fish +5 points, and the spot does not run out.", angler.Catch());
            TestServer.Seconds(3);
            // A second cast after 3 s still works even though SpotCatches is 1, because a spot in
            // the school does not run out.
            Assert.True(angler.Cast());

            Assert.Contains(angler.Say(".fishprobe school leave"), line => line.StartsWith("The school of fish has left (") && line.EndsWith("the spots it was at are gone with it."));
            // Once the school has left, its spots are gone with it, so the same cast fails.
            Assert.False(angler.Cast());
        }
        finally
        {
            // This puts back the value of 5 that WaterTests also sets.
            TestServer.Configure("SpotCatches", "5");
            angler.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(TestServer.Guid("Char_Fish_General"), out Entity prefab);
            foreach (float3 spot in gameSpots) // the water's own spots back as the game's, for the tests that fish there or scan the waters
            {
                // All three position components are set, so the new entity sits at the old spot
                // whichever of them is read.
                Entity placed = TestServer.Em.Instantiate(prefab);
                TestServer.Em.SetComponentData(placed, new Translation { Value = spot });
                TestServer.Em.SetComponentData(placed, new LocalTransform { Position = spot, Scale = 1 });
                TestServer.Em.SetComponentData(placed, new LocalToWorld { Value = float4x4.Translate(spot) });
            }
        }
    }
}
