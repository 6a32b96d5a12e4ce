using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class HaulTests(Pair pair)
{
    internal const string Bar = "BottomBarCanvas/DeepRisingHaulBar";

    // A hooked bite (the research command's, at once); a catch without a haul (junk) is tried again.
    internal static void Hook(Pair pair)
    {
        // Up to 10 tries, stopping as soon as the bar shows.
        for (int tries = 0; tries < 10 && !Pair.IsShown(Bar); tries++)
        {
            // Lines shown before this catch are skipped when its answer is looked for.
            int from = pair.Shown.Count;
            pair.Say(".fishprobe catch");
            pair.Until(() => pair.Shown.Count > from, "the catch");
            // Only an "on your line" answer brings a haul; any other answer is junk and is tried
            // again.
            if (pair.Shown.Skip(from).Any(line => line.EndsWith("is on your line! Now haul it in."))) pair.Until(() => Pair.IsShown(Bar), "the haul");
        }
        Assert.True(Pair.IsShown(Bar));
    }

    private static string Text(int child) => Pair.Find(Bar).GetChild(child).GetComponent<TextMeshProUGUI>().text;

    // J7: a hooked fish brings up the haul bar (its name, icon, the server's hint, the keys); the player holds the
    // haul key while the marker is left of the fish, in real time; when the game is over the bar goes, the client
    // answers with `.fish haul` and the server lands the fish.
    [Fact]
    public void Keeping_the_marker_on_the_fish_lands_it()
    {
        Hook(pair);
        pair.Frames();
        // The bar's first text is the fish's name, the part of the server's line before " is on
        // your line!".
        Assert.Equal(pair.Shown.Last(line => line.EndsWith(" is on your line! Now haul it in.")).Split(" is on your line!")[0], Text(0));
        Assert.NotNull(Pair.SpriteOf(Bar + "/Bar/Fish/FishIcon"));
        Assert.StartsWith("Keep the marker on the fish", Text(3));
        // Passing false leaves out inactive hints, so only the keys shown to the player are
        // joined.
        string keys = string.Join(" ", Pair.Find(Bar + "/DeepRisingKeyHints").GetComponentsInChildren<TextMeshProUGUI>(false).Select(text => text.text));
        Assert.Equal("LMB pull RMB let go", keys);

        int from = pair.Shown.Count;
        // The callback returns false once the bar is gone.
        pair.Live(() =>
        {
            if (!Pair.IsShown(Bar)) return false;
            var fish = (RectTransform)Pair.Find(Bar + "/Bar/Fish");
            var marker = (RectTransform)Pair.Find(Bar + "/Bar/Marker");
            // Held while the marker is left of the fish's x plus half its width. Example: fish at
            // 100, width 40, so the button is held while the marker is below 120.
            if (marker.anchoredPosition.x < fish.anchoredPosition.x + fish.sizeDelta.x / 2) Input.Press(KeyCode.Mouse0);
            else Input.Release(KeyCode.Mouse0);
            return true;
        });
        // Releases the button after the game, so a held Mouse0 does not carry into later tests.
        Input.Release(KeyCode.Mouse0);
        pair.Until(() => pair.Shown.Skip(from).Any(line => line.Contains("catch (quality")), "the catch");
    }

    // While a haul is on, F6 opens no bait panel; Escape lets the line go, and the server says the fish is gone.
    [Fact]
    public void Escape_lets_the_line_go()
    {
        Hook(pair);
        pair.Tap(KeyCode.F6);
        // Checked right after the tap: F6 opened nothing while the haul was on.
        Assert.False(Pair.IsShown("BottomBarCanvas/DeepRisingBaitPanel"));
        int from = pair.Shown.Count;
        pair.Tap(KeyCode.Escape);
        // The bar goes within the Escape tap; the server's answer is waited for after that.
        Assert.False(Pair.IsShown(Bar));
        pair.Until(() => pair.Shown.Skip(from).Any(line => line.StartsWith("The line was let go")), "the fish gone");
    }

    // The server calls a haul off when the angler walks away from the spot: the bar goes at once, and the server says
    // why.
    [Fact]
    public void Walking_away_from_the_spot_calls_the_haul_off()
    {
        pair.Ask(".fish pole", "Fishing pole added");
        pair.Tap(KeyCode.H);
        pair.Ask(".fish status", "Region:"); // answered after the pole came out
        try
        {
            // A spot of the lake by the start for each try: a caught fish (junk too) uses its spot up for a while.
            foreach ((int x, int z) in new[] { (-1570, 0), (-1585, 10), (-1585, -12), (-1615, -10) })
            {
                int cast = pair.Shown.Count;
                // Stands 3 east of the spot, close enough to cast at it.
                pair.Admin($"as {pair.Player} move {x + 3} {z}");
                pair.Admin($"as {pair.Player} cast {x} {z}");
                pair.Admin($"as {pair.Player} wait bite");
                pair.Admin($"as {pair.Player} hook");
                // Either a haul or a catch without one (an answer with "catch (") ends this try.
                pair.Until(() => Pair.IsShown(Bar) || pair.Shown.Skip(cast).Any(line => line.Contains("catch (")), "a haul");
                if (Pair.IsShown(Bar)) break;
            }
            Assert.True(Pair.IsShown(Bar));
            int from = pair.Shown.Count;
            // 0, 0 is far from the lake's spots, so the server calls the haul off.
            pair.Admin($"as {pair.Player} move 0 0");
            pair.Until(() => !Pair.IsShown(Bar), "the haul called off");
            pair.Until(() => pair.Shown.Skip(from).Any(line => line.StartsWith("Too far from the spot")), "the reason");
        }
        finally
        {
            // Puts the pole away in any case, so the next test starts with empty hands.
            pair.Tap(KeyCode.H);
            pair.Ask(".fish status", "Region:");
        }
    }
}
