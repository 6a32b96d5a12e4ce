using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class MenuTests(Pair pair)
{
    private const string Tabs = "FullscreenMenu/Root/OuterLayout/OuterTabGroup";
    private const string Page = "FullscreenMenu/Root/OuterLayout/InnerLayout/DeepRisingPage";

    // Every text shown under a part of the UI.
    private static List<string> Texts(string path) =>
        Pair.Find(path).GetComponentsInChildren<TextMeshProUGUI>(false).Select(text => text.text).ToList();

    // The page bar's tab of that name.
    private static Transform PageTab(string name)
    {
        Transform content = Pair.Find(Page + "/Content");
        for (int i = 0; i < content.childCount; i++)
            if (content.GetChild(i).name == "Button" && content.GetChild(i).GetComponentInChildren<TextMeshProUGUI>(true).text == name)
                return content.GetChild(i);
        return null;
    }

    // J11: the Fishing tab stands before Social in the full-screen menu; clicking it shows the codex from the server
    // (its regions in the server's order; a click on one shows its fish, the species entered by name), the page bar
    // turns to the server's pages, and the game's own tab takes the menu back.
    [Fact]
    public void The_fishing_tab_shows_the_codex_and_the_servers_pages()
    {
        pair.Ask(".fishprobe codex fill", "species of");
        pair.Menu(true);
        Transform tab = Pair.Find(Tabs + "/TabEntry_DeepRising");
        Assert.Equal("Fishing", tab.Find("Name").GetComponent<TextMeshProUGUI>().text);
        // The Fishing tab must sit directly before Social: its sibling index is Social's minus
        // one.
        Assert.Equal(Pair.Find(Tabs + "/TabEntry_Social").GetSiblingIndex() - 1, tab.GetSiblingIndex());

        Pair.Click(tab);
        pair.Until(() => Texts(Page).Contains("Farbane Woods"), "the codex");
        // Transform.Find by path returns the first child named Button, which is the first region's
        // row.
        Pair.Click(Pair.Find(Page + "/Content/Body/Rows/Button")); // the first region's row
        pair.Until(() => Texts(Page).Contains("Ashgill Perch"), "the region's fish");
        // The codex replaces the map view; both must not show at once.
        Assert.False(Pair.IsShown("FullscreenMenu/Root/OuterLayout/InnerLayout/MapView"));
        Transform rows = Pair.Find(Page + "/Content/Body/Rows");
        // The order matters: rows are compared in hierarchy order, which should follow the
        // server's order.
        Assert.Equal(new[] { "Farbane Woods", "Dunley Farmlands", "Silverlight Hills", "Gloomrot" }, // in the server's order
            Enumerable.Range(0, rows.childCount).Select(rows.GetChild).Where(row => row.name == "Button")
                .Select(row => row.GetComponentInChildren<TextMeshProUGUI>(true).text));
        Assert.Contains("How to catch: only by day", Texts(Page));

        // The page bar's tabs come from the server after the codex, so this waits before clicking.
        pair.Until(() => PageTab("Gear") != null, "the server's pages");
        Pair.Click(PageTab("Gear"));
        pair.Until(() => Texts(Page).Contains("Water of the last cast"), "the gear page");

        Pair.Click(Pair.Find(Tabs + "/TabEntry_Map"));
        // One frame lets the tab switch take effect before visibility is checked.
        pair.Frames();
        Assert.False(Pair.IsShown(Page));
        Assert.True(Pair.IsShown("FullscreenMenu/Root/OuterLayout/InnerLayout/MapView"));
        pair.Menu(false);
    }

    // J12: at a prison cell whose prisoner was fed a lasting fish, the cell window gets a line of that fish under the
    // misery row, with its icon, from what the server says of the cell.
    [Fact]
    public void The_cell_window_shows_the_fish_at_work_on_the_prisoner()
    {
        // Admin lines go to the server's standard input without waiting for an answer; the Until
        // on the feeding line is what waits.
        pair.Admin($".fish give {pair.Player} StormgillSturgeon 1");
        pair.Admin($"as {pair.Player} move -1589 8");
        pair.Admin($"as {pair.Player} use Recipe_Misc_FeedPrisoner_Fish_DeepRising_StormgillSturgeon");
        pair.Until(() => pair.Shown.Any(line => line.StartsWith("The prisoner is fed (Stormgill Sturgeon)")), "the feeding");
        PrisonSubMenuMapper cell = pair.Client.World.GetExistingSystemManaged<PrisonSubMenuMapper>();
        // Opens the cell window directly through the game's system rather than by walking up to
        // the cell.
        cell.Show(true);
        const string Row = "PrisonMenuCanvas/PrisonSubMenu/Parent - Active/Content/InfoParent/DeepRisingFish";
        pair.Until(() => Pair.IsShown(Row), "the fish line");
        Assert.Equal("Stormgill Sturgeon (8 drawings): loss of health -50%", Pair.TextOf(Row + "/Text"));
        Assert.Equal("DeepRising_StormgillSturgeon", Pair.SpriteOf(Row).name);
        cell.Show(false);
    }
}
