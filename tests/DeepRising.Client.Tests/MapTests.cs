using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class MapTests(Pair pair)
{
    private const string Map = "FullscreenMenu/Root/OuterLayout/InnerLayout/MapView/MapContent";

    /// <summary>
    /// The visible marks of that name on the map. An empty list, not an exception, while the map
    /// content is absent or inactive, so Until can keep polling while the menu builds.
    /// </summary>
    internal static List<Transform> Marks(string name)
    {
        Transform map = Pair.Find(Map);
        var marks = new List<Transform>();
        for (int i = 0; map != null && i < map.childCount; i++)
            if (map.GetChild(i).name == name && map.GetChild(i).gameObject.activeInHierarchy) marks.Add(map.GetChild(i));
        return marks;
    }

    private static string Caption(Transform mark) => mark.Find("Caption").GetComponent<TextMeshProUGUI>().text;

    // J8, J9: a school of fish comes: the server's news shows as the banner across the top, which fades away after some
    // seconds; an angler of level 40 sees the school's ring on the map, with its fish's icon, while the map is open.
    [Fact]
    public void A_school_shows_as_a_banner_and_a_ring_on_the_map()
    {
        pair.Ask(".fishprobe level 40", "level");
        // Only chat lines shown after the command count, so text from an earlier banner cannot
        // satisfy the check.
        int from = pair.Shown.Count;
        pair.Say(".fishprobe school come");
        pair.Until(() => Pair.IsShown("BottomBarCanvas/DeepRisingBanner"), "the banner");
        Assert.Contains(Pair.TextOf("BottomBarCanvas/DeepRisingBanner"), pair.Shown.Skip(from));

        pair.Menu(true);
        // Until polls for exactly one ring; a second school's ring would keep it waiting until it
        // times out.
        pair.Until(() => Marks("DeepRisingSearchArea").Count == 1, "the ring");
        Transform ring = Marks("DeepRisingSearchArea")[0];
        Assert.Equal("School of fish", Caption(ring));
        Assert.NotNull(ring.Find("Icon").GetComponent<Image>().sprite);
        // A width above zero means the ring was sized from the server's area, not left at its
        // prefab's size.
        Assert.True(((RectTransform)ring).sizeDelta.x > 0);
        pair.Menu(false);

        // Long enough for the banner to fade. The map has already been closed, so the banner is
        // judged alone.
        pair.Seconds(8.5);
        Assert.False(Pair.IsShown("BottomBarCanvas/DeepRisingBanner"));
    }

    // J10: an angler who senses water (level 10) is told the region's special waters once per connection: the map
    // outlines each, named, with the icons of the fish it holds.
    [Fact]
    public void Special_waters_are_outlined_on_the_map()
    {
        pair.Ask(".fishprobe level 40", "level");
        pair.Menu(true);
        // Two outlines are expected, one for each special water; Order() makes the check
        // independent of the order of the map's children.
        pair.Until(() => Marks("DeepRisingWater").Count == 2, "the outlines");
        var waters = Marks("DeepRisingWater");
        Assert.Equal(new[] { "Deep", "Silver" }, waters.Select(Caption).Order());
        Assert.All(waters, water => Assert.NotNull(water.Find("Icon").GetComponent<Image>().sprite));
        pair.Menu(false);
    }

    // A legendary spot's search area (told to anglers of level 100) rings the map named by its legendary fish.
    [Fact]
    public void A_legendary_spot_shows_its_search_area_named_by_its_fish()
    {
        pair.Ask(".fishprobe level 100", "level");
        try
        {
            pair.Ask(".fishprobe legend", "legend");
            pair.Menu(true);
            pair.Until(() => Marks("DeepRisingSearchArea").Any(ring => Caption(ring) == "Old Mossback"), "the legend's ring");
        }
        finally
        {
            pair.Menu(false);
            pair.Ask(".fishprobe level 40", "level");
        }
    }
}
