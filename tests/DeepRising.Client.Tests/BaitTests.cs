using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class BaitTests(Pair pair)
{
    private const string Slot = "BottomBarCanvas/DeepRisingBaitSlot";
    private const string Panel = "BottomBarCanvas/DeepRisingBaitPanel";

    // The panel's row whose name reads so, or null.
    private static Transform Row(string name)
    {
        Transform list = Pair.Find(Panel + "/View/List");
        for (int i = 0; list != null && i < list.childCount; i++)
            if (list.GetChild(i).name == "Row" && list.GetChild(i).GetChild(2).GetComponent<TextMeshProUGUI>().text == name)
                return list.GetChild(i);
        return null;
    }

    private void Carry(string item, int count) => pair.Ask($".fishprobe item {item} {count}", item);

    // J5: F6 opens the panel with the baits and accessories carried; a click on a row puts it on the hook (or rod) and
    // closes the panel; the slot then shows it, and the panel marks it in use. A click on the slot and Escape work too;
    // while the player types in the chat box, F6 does nothing.
    [Fact]
    public void F6_lists_what_is_carried_and_a_click_puts_it_on()
    {
        Carry("Item_Ingredient_Worm", 5);
        Carry("Item_DeepRising_Accessory_Float", 1);
        var chat = Pair.Find("ChatCanvas/ChatWindow/InputField").GetComponent<TMP_InputField>();
        chat.ActivateInputField(); // typing in the chat box: F6 is the player's text, not the panel
        pair.Tap(KeyCode.F6);
        // Checked right after the tap: F6 never opened the panel while the chat box had the focus.
        Assert.False(Pair.IsShown(Panel));
        // With the focus out of the chat box, the next F6 reaches the panel.
        chat.DeactivateInputField();
        pair.Tap(KeyCode.F6);
        // Rows carry the display names ("Worm", "Bone Float"), not the item ids that Carry passed.
        pair.Until(() => Row("Worm") != null && Row("Bone Float") != null, "the rows");
        // The row's count is the 5 worms carried.
        Assert.Equal("5", Row("Worm").Find("Slot/CountText").GetComponent<TextMeshProUGUI>().text);
        // A "No bait" row is listed alongside the carried items.
        Assert.NotNull(Row("No bait"));

        Pair.Click(Row("Worm"));
        // Lets the click's handlers run before the panel is checked closed.
        pair.Frames();
        Assert.False(Pair.IsShown(Panel));
        // Until, not Assert: the slot may take some frames to show the worm. It shows the 5
        // carried and the worm's icon.
        pair.Until(() => Pair.TextOf(Slot + "/CountText") == "5" && Pair.SpriteOf(Slot + "/Background/Icon")?.name == "Icon_Item_Ingredient_Worm", "the worm on the hook");

        pair.Tap(KeyCode.F6);
        pair.Until(() => Row("Bone Float") != null, "the rows");
        Pair.Click(Row("Bone Float"));
        // The click on the row closed the panel, so F6 opens it again to see which rows are
        // marked.
        pair.Tap(KeyCode.F6);
        pair.Until(() => Row("Bone Float")?.Find("Slot/Background/SelectedFrame").gameObject.activeSelf == true, "the float on the rod");
        // The worm stays marked after the float was picked: the float goes on the rod and does not
        // replace the bait on the hook.
        Assert.True(Row("Worm").Find("Slot/Background/SelectedFrame").gameObject.activeSelf);
        Pair.Click(Pair.Find(Slot)); // a click on the slot closes it as F6 does, and opens it again
        pair.Frames();
        Assert.False(Pair.IsShown(Panel));
        Pair.Click(Pair.Find(Slot));
        pair.Frames();
        Assert.True(Pair.IsShown(Panel));
        pair.Tap(KeyCode.Escape);
        // Escape closes the panel within the tap, so no waiting is needed.
        Assert.False(Pair.IsShown(Panel));
    }

    // J4: the slot notes special water near the player (who senses water from level 10), and drops the note away from it.
    [Fact]
    public void The_slot_notes_deep_water_near_the_player()
    {
        // Level 40 is well above level 10, from which the player senses water.
        pair.Ask(".fishprobe level 40", "level");
        // ServerSaid looks only at server lines after this mark, so earlier answers cannot satisfy
        // it.
        int from = pair.ServerMark;
        pair.Admin($"as {pair.Player} move 1450 -5OO"); // a typo, which the server's console answers
        pair.Until(() => pair.ServerSaid($"[{pair.Player} sees] no move: X and Z are numbers, not 1450 -5OO.", from), "the typo answered");
        pair.Admin($"as {pair.Player} move 1450 -500");
        // 1450, -500 is deep water, so the note reads "Deep".
        pair.Until(() => Pair.IsShown(Slot + "/DeepRisingWaterNote") && Pair.TextOf(Slot + "/DeepRisingWaterNote") == "Deep", "the note");
        pair.Admin($"as {pair.Player} move -1500 0");
        // Away from that water, the note must go.
        pair.Until(() => !Pair.IsShown(Slot + "/DeepRisingWaterNote"), "the note gone");
        // The slot's keybind label names F6, the key that opens the panel.
        Assert.Equal("F6", Pair.TextOf(Slot + "/KeybindBackground/Keybind"));
    }

    // J6: H takes the pole from the inventory into the hand, so the player can cast; H again puts it away.
    [Fact]
    public void H_takes_the_pole_out_and_puts_it_away()
    {
        pair.Ask(".fish pole", "Fishing pole added");
        pair.Tap(KeyCode.H);
        pair.Ask(".fish status", "Region:"); // answered after the pole came out
        // Only lines after this mark count, so an answer from an earlier test cannot pass for this
        // cast.
        int from = pair.ServerMark;
        pair.Admin($"as {pair.Player} cast -1600 0");
        pair.Admin($"as {pair.Player} wait bite");
        pair.Until(() => pair.ServerSaid($"[{pair.Player} sees] the float dips", from), "a bite");
        // No "no cast" since the mark: with the pole in hand, the cast went through.
        Assert.False(pair.ServerSaid("no cast", from));

        // H again puts the pole away, so the same cast must now be refused.
        pair.Tap(KeyCode.H);
        // As after the first H, this waits until the pole is away before casting.
        pair.Ask(".fish status", "Region:");
        from = pair.ServerMark;
        pair.Admin($"as {pair.Player} cast -1600 0");
        pair.Until(() => pair.ServerSaid($"[{pair.Player} sees] no cast", from), "no cast");
    }

    // With the game in Polish the panel speaks Polish, and asks the server for its list in Polish.
    [Fact]
    public void In_polish_the_panel_and_the_servers_list_are_polish()
    {
        Carry("Item_Ingredient_Fishoil", 1);
        // The language is a static shared by every test. The finally block sets it back so that
        // later tests see English.
        Stunlock.Localization.Localization.CurrentLanguage = "polish";
        try
        {
            pair.Tap(KeyCode.F6);
            pair.Until(() => Row("Przynęta z tranu") != null, "the Polish rows");
            Assert.Equal("Przynęta", Pair.TextOf(Panel + "/Text"));
            Assert.NotNull(Row("Bez przynęty"));
        }
        finally
        {
            Stunlock.Localization.Localization.CurrentLanguage = "english";
            // Closes the panel that was left open, so the next test starts without it.
            pair.Tap(KeyCode.Escape);
        }
    }
}
