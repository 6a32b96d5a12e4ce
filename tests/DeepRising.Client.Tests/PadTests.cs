using ProjectM;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class PadTests(Pair pair)
{
    private const string Slot = "BottomBarCanvas/DeepRisingBaitSlot";
    private const string Panel = "BottomBarCanvas/DeepRisingBaitPanel";

    /// <summary>
    /// True while the game's gameplay input is blocked; J14 checks it both for R3 and for the mouse
    /// over the slot.
    /// </summary>
    private bool GameInputHeldBack => pair.Client.World.GetExistingSystemManaged<InputActionSystem>().GameplayInputBlocked;

    /// <summary>
    /// Only active buttons in hierarchy order, fetched anew on each use so it follows the list when
    /// it is rebuilt.
    /// </summary>
    private static Transform[] Rows => Pair.Find(Panel + "/View/List").GetComponentsInChildren<Button>(false).Select(row => row.transform).ToArray();

    // J13: with the controller in use the slot stands above the pad's bar with the glyphs of the chord that opens the
    // panel (R3 + D-pad down); the chord opens it with the pad's hints, the D-pad moves the highlight, South picks,
    // and a key brings back the keyboard's caption. While R3 is held the game gets none of the controller (J14).
    [Fact]
    public void The_controller_opens_and_works_the_bait_panel()
    {
        pair.Ask(".fishprobe item Item_Ingredient_FishBone 4", "Item_Ingredient_FishBone");
        Gamepad pad = Gamepad.current;
        // Any North tap switches the UI to the controller layout, so the pad's bar and glyphs are
        // checked after it.
        pad.buttonNorth.Tap();
        pair.Frames(2);
        Assert.True(Pair.IsShown("BottomBarCanvas/BottomBar_Gamepad"));
        Assert.Equal("Xbox_rightStickPress", Pair.SpriteOf(Slot + "/DeepRisingPadKeys/Modifier").name);
        Assert.Equal("Xbox_dpad_down", Pair.SpriteOf(Slot + "/DeepRisingPadKeys/Button").name);
        Assert.False(Pair.IsShown(Slot + "/KeybindBackground"));
        Assert.True(Pair.Find(Slot).position.y > Pair.Find("BottomBarCanvas/BottomBar_Gamepad/ActionBar_Gamepad/Bar_0/Box_2").position.y);

        // The chord's order is the point: R3 is held, D-pad down is tapped while it is held, then
        // R3 is released. Input is asserted blocked in between.
        pad.rightStickButton.Press();
        pair.Frames();
        Assert.True(GameInputHeldBack);
        pad.dpad.down.Tap();
        pair.Frames();
        pad.rightStickButton.Release();
        // More than two rows means the list has been filled, not just the panel shown.
        pair.Until(() => Pair.IsShown(Panel) && Rows.Length > 2, "the panel");
        Assert.Equal(new[] { "Xbox_buttonSouth", "pick", "Xbox_buttonEast", "close" },
            Pair.Find(Panel + "/DeepRisingKeyHints").GetComponentsInChildren<Graphic>(false)
                .Select(part => part is Image picture ? picture.sprite?.name : ((TextMeshProUGUI)part).text).Where(shown => !string.IsNullOrEmpty(shown)));
        Assert.True(Rows[0].Find("Focus").gameObject.activeSelf);
        // The third child holds the row's name. The bone row's index is how many D-pad steps it
        // lies below the first row.
        int bone = Array.FindIndex(Rows, row => row.GetChild(2).GetComponent<TextMeshProUGUI>().text == "Bone Bait");
        for (int i = 0; i < bone; i++)
        {
            pad.dpad.down.Tap();
            pair.Frames();
        }
        // An extra frame lets the last step's highlight settle before it is checked.
        pair.Frames();
        Assert.True(Rows[bone].Find("Focus").gameObject.activeSelf);
        pad.buttonSouth.Tap();
        pair.Frames(2);
        Assert.False(Pair.IsShown(Panel));
        pair.Until(() => Pair.SpriteOf(Slot + "/Background/Icon")?.name == "Icon_Item_Ingredient_FishBone", "the bone bait on the hook");

        // Any keyboard key switches back to the keyboard layout; the tests end this way so later
        // tests start on the keyboard.
        pair.Tap(KeyCode.LeftShift);
        pair.Frames();
        Assert.True(Pair.IsShown("BottomBarCanvas/BottomBar_Keyboard"));
        Assert.Equal("F6", Pair.TextOf(Slot + "/KeybindBackground/Keybind"));
    }

    // J14: the game holds its gameplay input back while the mouse is over the slot (a click there is the mod's), and
    // lets it go once the mouse moves away.
    [Fact]
    public void The_game_takes_no_click_over_the_slot()
    {
        Input.MoveMouse(Pair.Find(Slot).position);
        pair.Frames();
        Assert.True(GameInputHeldBack);
        // A point off the slot, so the hold on gameplay input must be released.
        Input.MoveMouse(new Vector2(1500, 700));
        pair.Frames();
        Assert.False(GameInputHeldBack);
    }

    // The shoulder buttons step through the menu's tabs with the Fishing tab among them, between Map and Social; on its
    // page the pad works the page, and East closes it.
    [Fact]
    public void The_shoulder_buttons_step_onto_and_off_the_fishing_tab()
    {
        const string Views = "FullscreenMenu/Root/OuterLayout/InnerLayout/";
        Gamepad pad = Gamepad.current;
        pair.Menu(true);
        // From the map, one right shoulder lands on Fishing and a second on Social; the left
        // shoulder steps back onto Fishing.
        pad.rightShoulder.Tap();
        pair.Frames(2);
        Assert.True(Pair.IsShown(Views + "DeepRisingPage"));
        Assert.False(Pair.IsShown(Views + "MapView"));
        pad.rightShoulder.Tap();
        pair.Frames(2);
        Assert.False(Pair.IsShown(Views + "DeepRisingPage"));
        Assert.True(Pair.IsShown(Views + "SocialView"));
        pad.leftShoulder.Tap();
        pair.Frames(2);
        Assert.True(Pair.IsShown(Views + "DeepRisingPage"));
        Assert.False(Pair.IsShown(Views + "SocialView"));
        // Waits for the four region rows and for the server's page tabs before the triggers are
        // used.
        pair.Until(() => Pair.Find(Views + "DeepRisingPage/Content/Body/Rows").GetComponentsInChildren<Button>(false).Length == 4
                         && Pair.Find(Views + "DeepRisingPage/Content").GetComponentsInChildren<ProjectM.UI.SimpleStunButton>(false).Length > 1, "the pages");

        // On the page the triggers turn its pages, the D-pad moves between its buttons and South presses one.
        pad.rightTrigger.Tap();
        pair.Frames(2);
        // ForceSelect marks the current page tab; the right trigger steps from Codex to Level and
        // the left trigger steps back.
        Assert.True(PageTab("Level").ForceSelect);
        pad.leftTrigger.Tap();
        pair.Frames(2);
        Assert.True(PageTab("Codex").ForceSelect);
        // D-pad down moves from the first region to the second, which South then opens.
        pad.dpad.down.Tap();
        pair.Frames();
        pad.buttonSouth.Tap();
        pair.Frames(2);
        Assert.StartsWith("Dunley Farmlands", Pair.TextOf(Views + "DeepRisingPage/Content/Body/Rows/Text"));

        pad.buttonEast.Tap();
        pair.Frames(2);
        Assert.False(Pair.IsShown(Views + "DeepRisingPage"));
        pair.Menu(false);
        pair.Tap(KeyCode.LeftShift);
    }

    /// <summary>
    /// Single throws when no active tab, or more than one, carries the name.
    /// </summary>
    private static ProjectM.UI.SimpleStunButton PageTab(string name) =>
        Pair.Find("FullscreenMenu/Root/OuterLayout/InnerLayout/DeepRisingPage/Content").GetComponentsInChildren<ProjectM.UI.SimpleStunButton>(false)
            .Single(tab => tab.GetComponentInChildren<TextMeshProUGUI>(true).text == name);

    // With the controller a haul shows the trigger's and East's glyphs; the trigger pulls as far as it is pressed, and
    // East lets go.
    [Fact]
    public void The_controller_plays_the_haul()
    {
        Gamepad pad = Gamepad.current;
        HaulTests.Hook(pair);
        pad.buttonNorth.Tap();
        pair.Frames(2);
        Assert.Equal(new[] { "Xbox_rightTrigger", "pull", "Xbox_buttonEast", "let go" },
            Pair.Find(HaulTests.Bar + "/DeepRisingKeyHints").GetComponentsInChildren<Graphic>(false)
                .Select(part => part is Image picture ? picture.sprite?.name : ((TextMeshProUGUI)part).text).Where(shown => !string.IsNullOrEmpty(shown)));
        float before = ((RectTransform)Pair.Find(HaulTests.Bar + "/Bar/Marker")).anchoredPosition.x;
        // A full press held for half a second must move the marker right of where it started.
        pad.rightTrigger.Press(1f);
        pair.Seconds(0.5);
        pad.rightTrigger.Release();
        Assert.True(((RectTransform)Pair.Find(HaulTests.Bar + "/Bar/Marker")).anchoredPosition.x > before);
        int from = pair.Shown.Count;
        pad.buttonEast.Tap();
        pair.Frames();
        Assert.False(Pair.IsShown(HaulTests.Bar));
        pair.Until(() => pair.Shown.Skip(from).Any(line => line.StartsWith("The line was let go")), "the fish gone");
        pair.Tap(KeyCode.LeftShift);
    }
}
