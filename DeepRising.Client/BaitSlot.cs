using System;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeepRising.Client;

/// <summary>
/// The action bar slot that shows the bait on the hook and how many of it are owned.
///
/// On the keyboard it is a copy of the action bar's first slot, with the game's own scripts
/// stripped off it, placed one step before that slot. On the controller it is a plain slot
/// built of the game's own pictures and text, placed above the controller's slots, with the
/// glyphs of the buttons that open the bait panel under it.
///
/// A click on the slot opens the same panel as the key.
/// </summary>
internal static class BaitSlot
{
    private const string SlotName = "DeepRisingBaitSlot";
    private const string IconPath = "Background/Icon";
    private const string CountPath = "CountText";
    private const string KeybindPath = "KeybindBackground/Keybind";
    /// <summary>
    /// Switched off only on the keyboard copy; the plain slot has none of these parts.
    /// </summary>
    private static readonly string[] HiddenParts =
    {
        "Background/SelectedFrame",
        "Background/Overlay",
        "Background/BrokenParent",
        "ExtraItemInfo",
    };
    private static readonly string[] StrippedComponents =
    {
        "ActionBarEntry", // the game's script for its own slots; copied with the slot, it would
        // keep reading the game's data and refill the count and the keybind over the bait's
        "LocalizedText", // the count is a number; the key, the panel's string
    };
    private static readonly Color CountColor = Color.white; // as the game's own counts on its slots
    internal static readonly Color DeepNoteColor = new Color(0.55f, 0.76f, 1f);
    internal static readonly Color SilverNoteColor = new Color(0.9f, 0.94f, 1f);
    public const string WaterNoteName = "DeepRisingWaterNote";
    private const float SearchIntervalSeconds = 1f;

    private const float WaterNoteWidth = 160f;
    private const float WaterNoteHeight = 20f;
    private const float WaterNoteGap = 4f;
    private const float WaterNoteFontSize = 14f;
    private static readonly Vector2 TopCentre = new Vector2(0.5f, 1f);
    private static readonly Vector2 BottomCentre = new Vector2(0.5f, 0f);
    private const string KeyboardBarName = "ActionBar";
    private const string PadBarName = "ActionBar_Gamepad";
    private const string BarCanvasName = "BottomBarCanvas";

    private const float PadGap = 10f;
    // The key glyphs shown under the slot on the controller: the modifier and the button the
    // bait panel is opened with, with a plus between them.
    public const string PadKeysName = "DeepRisingPadKeys";
    private const float PadKeysHeight = 24f;
    private const float PadKeySize = 24f;
    private const float PadPlusWidth = 14f; // the gap between the two glyphs
    private const float PadKeysGap = 2f;
    private const string Plus = "+";
    private static GameObject _padKeys;
    private static Image _padModifierPicture;
    private static Image _padButtonPicture;

    /// <summary>
    /// GetWorldCorners fills the corners clockwise from the bottom left, so 0 is the bottom-left
    /// and 2 the top-right.
    /// </summary>
    private const int RectCorners = 4;
    private const int BottomLeftCorner = 0;
    private const int TopRightCorner = 2;
    private const float Half = 0.5f;

    // The names of the parts of a plain slot, as the game's own slots name theirs.
    private const string BackgroundPartName = "Background";
    private const string IconPartName = "Icon";
    private const string KeybindBackgroundPartName = "KeybindBackground";
    private const string KeybindPartName = "Keybind";
    private const string FramePartName = "Frame";

    // The game's own pictures for a slot's ground and frame.
    private const string GameSlotGroundPicture = "BlackSquare";
    private const string GameSlotFramePicture = "ItemFrame_Normal";
    private const float PlainFrameSize = 54f; // GameSlotFramePicture with its margin, big as the slot
    private const float PlainSlotSize = 48f;
    private const float PlainKeybindWidth = 160f;
    private const float PlainKeybindHeight = 18f;
    private const float PlainFontSize = 14f;

    /// <summary>
    /// Raised each time a new slot is built. BaitPanel compares it against its own copy to know
    /// when its clones of Template are stale.
    /// </summary>
    public static int Version { get; private set; }
    /// <summary>
    /// Whether the current slot is the plain kind; such a slot is replaced as soon as the keyboard
    /// bar turns up.
    /// </summary>
    private static bool _plain;

    // Where the slot goes on the controller while none of the bar's slots is on the screen, as a
    // fraction of the screen's width, and the seconds waited before that is logged.
    private const float PadFallbackAcross = 0.25f;
    private const float PadLayoutSeconds = 3f;
    /// <summary>
    /// Below zero while not counting. It is set on the first frame with no controller slot on the
    /// screen.
    /// </summary>
    private static float _padSeenNothingSince = -1f;

    // The game's action bars.
    private static Transform _keyboardBar;
    private static Transform _padBar;
    private static bool _loggedPad;
    private static bool _loggedKeys;
    private static string _barsLogged;
    private static GameObject _slot;
    private static Image _icon;
    private static TextMeshProUGUI _count;
    private static TextMeshProUGUI _water;
    private static bool _waterShown;
    /// <summary>
    /// Meaningful only while _waterShown is true.
    /// </summary>
    private static WaterType _shownWater;
    private static float _nextSearch;
    private static bool _failed;
    private static TextMeshProUGUI _keybind;
    private static string _shownBait;
    /// <summary>
    /// Starts at -1 so the first Show after Finish always paints, even with no bait (count 0).
    /// </summary>
    private static int _shownOwned;

    /// <summary>
    /// Two levels above the keyboard bar, or null until that bar is found.
    /// </summary>
    public static Transform KeyboardBarRoot =>
        _keyboardBar == null ? null : _keyboardBar.parent.parent;
    public static GameObject Template => _slot;
    private static GameObject _anyText;
    /// <summary>
    /// Once a slot exists, this is its own count text. Before that, it is the first text anywhere
    /// under the controller bar's root, inactive ones included, kept once found. It is null when
    /// neither exists.
    /// </summary>
    public static GameObject TextTemplate
    {
        get
        {
            if (_slot != null)
                return _slot.transform.Find(CountPath)?.gameObject;
            // any text on the bar the game holds, until the slot's own is built
            if (_anyText == null && _padBar != null)
                _anyText = _padBar.root.GetComponentInChildren<TextMeshProUGUI>(true)?.gameObject;
            return _anyText;
        }
    }
    /// <summary>
    /// The root canvas above TextTemplate, or null while there is no text to start from.
    /// </summary>
    public static Canvas HudCanvas
    {
        get
        {
            var find = TextTemplate;
            return find == null ? null : find.GetComponentInParent<Canvas>(true)?.rootCanvas;
        }
    }

    public static bool IsUnderMouse =>
        _slot != null && _slot.activeInHierarchy &&
        RectTransformUtility.RectangleContainsScreenPoint(
            _slot.GetComponent<RectTransform>(), Input.mousePosition);
    /// <summary>
    /// Also true while no slot has been built.
    /// </summary>
    public static bool IsOnScreen => _slot == null || _slot.activeInHierarchy;

    /// <summary>
    /// Builds the slot once a bar is found and places it by the bar that is on the screen,
    /// the controller's before the keyboard's.
    /// </summary>
    public static void Update(Action onClick)
    {
        if (_failed)
            return;
        try
        {
            // Hidden, not destroyed, while the bait cannot be used.
            if (!BaitState.IsUsable)
            {
                if (_slot != null) _slot.SetActive(false);
                return;
            }
            // Runs before the replacement check, so a keyboard bar found this frame swaps out a
            // plain slot at once.
            FindBars();
            if (_slot != null && _plain && _keyboardBar != null) // a plain slot before the bar came to be
            {
                UnityEngine.Object.Destroy(_slot);
                _slot = null;
            }
            if (_slot == null)
            {
                // The keyboard copy is preferred. The plain slot needs some text to copy from, so
                // it waits for one.
                if (_keyboardBar != null) _slot = CopyGameSlot();
                else if (_padBar != null && TextTemplate != null) _slot = MakePlainSlot();
                else return; // neither bar found yet
                _plain = _keyboardBar == null;
                Finish(onClick);
                // Raised for every new slot, so the panel drops the rows it cloned from the old
                // one.
                Version++;
            }
            // The controller's bar wins when both are on the screen; with neither, the slot is hidden.
            var padOn = _padBar != null && _padBar.gameObject.activeInHierarchy;
            var keyboardOn = !padOn && _keyboardBar != null && _keyboardBar.gameObject.activeInHierarchy;
            var onScreen = padOn || keyboardOn;
            if (_slot.activeSelf != onScreen) _slot.SetActive(onScreen);
            if (padOn) PlaceForPad();
            else if (keyboardOn) PlaceBesideTheGameSlots();
            // Runs every frame; Show and ShowWater return early when nothing has changed.
            ShowKeys();
            Show(BaitState.OnHook);
            ShowWater(BaitState.WaterNear);
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Logger.LogError($"Bait slot failed: {e}");
        }
    }

    // The glyphs of the two buttons the panel is opened with on the controller, or the key's
    // caption where the controller is not in use or a glyph is missing.
    private static void ShowKeys()
    {
        // Glyphs are used only while the pad is in use. Otherwise both are null and the caption
        // shows instead.
        var modifier = Pad.InUse ? Pad.PictureOf(ClientSettings.PadModifier) : null;
        var button = Pad.InUse ? Pad.PictureOf(ClientSettings.PadBaitPanel) : null;
        var two = modifier != null && button != null;
        // Built the first time both glyphs exist, and built again after a new slot, since Finish
        // forgets the old ones.
        if (two && _padKeys == null) MakePadKeys();
        if (_padKeys != null && _padKeys.activeSelf != two) _padKeys.SetActive(two);
        if (two) { _padModifierPicture.sprite = modifier; _padButtonPicture.sprite = button; }
        if (_keybind == null) return;
        var caption = _keybind.transform.parent.gameObject;
        // The caption gives way to the glyphs. The check against _slot keeps this from ever hiding
        // the slot itself.
        if (caption != _slot && caption.activeSelf == two) caption.SetActive(!two);
        // Kept current even while hidden, so it is right the moment the glyphs go away.
        var text = Pad.InUse ? Pad.ChordLabelOf(ClientSettings.PadBaitPanel) : ClientSettings.LabelOf(ClientSettings.BaitPanelKey);
        if (_keybind.text != text) _keybind.text = text;
    }

    // The two glyphs under the slot, with a plus between them.
    private static void MakePadKeys()
    {
        // Placed under the slot, so it moves, hides and is destroyed with it.
        _padKeys = new GameObject(PadKeysName);
        _padKeys.transform.SetParent(_slot.transform, false);
        var frame = _padKeys.AddComponent<Image>();
        frame.color = Color.clear;
        frame.raycastTarget = false;
        var place = frame.rectTransform;
        // Its top edge sits on the slot's bottom edge.
        place.anchorMin = place.anchorMax = BottomCentre;
        place.pivot = TopCentre;
        place.anchoredPosition = Vector2.zero;
        // 24 + 24 + 14 = 62 units across.
        var across = PadKeySize + PadKeySize + PadPlusWidth;
        place.sizeDelta = new Vector2(across, PadKeysHeight);
        // Centres sit at ∓(7 + 12) = ∓19, so each glyph ends 7 units from the middle and the plus
        // fills the 14 units between them.
        _padModifierPicture = MakePadKey("Modifier", -(PadPlusWidth / 2 + PadKeySize / 2));
        _padButtonPicture = MakePadKey("Button", PadPlusWidth / 2 + PadKeySize / 2);
        var plus = MakePlainText("Plus", _padKeys.transform, TextAlignmentOptions.Center);
        plus.text = Plus;
        plus.color = Color.white;
        plus.enableWordWrapping = false;
        plus.overflowMode = TextOverflowModes.Overflow;
        var sum = plus.rectTransform;
        sum.anchorMin = sum.anchorMax = Centre;
        sum.pivot = Centre;
        sum.anchoredPosition = Vector2.zero;
        sum.sizeDelta = new Vector2(PadPlusWidth, PadKeySize);
    }
    /// <summary>
    /// A square glyph of PadKeySize, centred x units from the middle, drawn with its aspect kept.
    /// </summary>
    private static Image MakePadKey(string name, float x)
    {
        var glyph = MakePlainPart(name, _padKeys.transform, Color.white);
        glyph.preserveAspect = true;
        var place = glyph.rectTransform;
        place.anchorMin = place.anchorMax = Centre;
        place.pivot = Centre;
        place.anchoredPosition = new Vector2(x, 0);
        place.sizeDelta = new Vector2(PadKeySize, PadKeySize);
        return glyph;
    }

    // ---- The bars already built -----------------------------------------------------------

    // The bars are looked for once a second until both are found.
    private static void FindBars()
    {
        // Runs at most once a second, and not at all once both bars are held.
        if ((_keyboardBar != null && _padBar != null) || Time.unscaledTime < _nextSearch)
            return;
        _nextSearch = Time.unscaledTime + SearchIntervalSeconds;
        // Until the UI system exists, the search is tried again a second later.
        var ui = BaitState.World.GetExistingSystemManaged<UIDataSystem>();
        if (ui == null)
            return;
        var keyboard = ui._BottomBar_Keyboard?.ActionBar;
        var pad = ui._BottomBar_Gamepad?.ActionBar;
        // The keyboard's bar is taken only once it holds at least two slots.
        if (_keyboardBar == null && keyboard != null && keyboard.transform.childCount >= 2)
            _keyboardBar = keyboard.transform;
        // The controller's bar is taken whatever its slot count.
        if (_padBar == null && pad != null)
            _padBar = pad.transform;
        // Logged only when what is seen changes.
        var seen = (keyboard != null ? $" keyboard {keyboard.name}, {keyboard.transform.childCount} slots" : string.Empty) +
                   (pad != null ? $" controller {pad.name}, {pad.transform.childCount} slots" : string.Empty);
        if (seen != _barsLogged)
        {
            _barsLogged = seen;
            Plugin.Verbose($"[bait slot] the game's action bars:{(seen.Length > 0 ? seen : " none yet")}");
        }
    }

    // One step before the first of the game's own slots, at the spacing of its first two.
    private static void PlaceBesideTheGameSlots()
    {
        // Needs at least two children, which FindBars waits for before taking the bar.
        var first = _keyboardBar.GetChild(0);
        var second = _keyboardBar.GetChild(1);
        var slot = _slot.transform;
        // If the first slot is at x 500 and the second at 560, the bait slot goes to 440, one step
        // further along the same line.
        slot.position = first.position - (second.position - first.position);
        if (_loggedKeys) return;
        _loggedKeys = true;
        Plugin.Verbose($"[bait slot] keyboard: game's first slot at {first.position}, bait slot at {slot.position}, screen {Screen.width}x{Screen.height}");
    }

    // Above the left end of the controller's slots that are on the screen, sized by the game's
    // own scale; while none is, at a fixed place low on the screen.
    private static void PlaceForPad()
    {
        // One array is reused for every box.
        var corners = new Il2CppStructArray<Vector3>(RectCorners);
        var found = false;
        var left = 0f; var top = 0f;
        var seen = string.Empty;
        // Looks two levels down: each child of the bar, then each of that child's children.
        for (var b = 0; b < _padBar.childCount; b++)
        {
            var bar = _padBar.GetChild(b);
            for (var c = 0; c < bar.childCount; c++)
            {
                var box = bar.GetChild(c).TryCast<RectTransform>();
                if (box == null || !box.gameObject.activeInHierarchy) continue;
                box.GetWorldCorners(corners);
                var lower = corners[BottomLeftCorner];
                var upper = corners[TopRightCorner];
                if (!_loggedPad) seen += $" {bar.name}/{box.name} {lower.x:F0},{lower.y:F0}..{upper.x:F0},{upper.y:F0}";
                // Boxes with no area, or off the screen, are skipped.
                if (upper.x <= lower.x || upper.y <= lower.y || lower.y < 0 || lower.x < 0 || upper.x > Screen.width) continue;
                // Tracks the leftmost left edge and the highest top over every box that passed.
                left = found ? Mathf.Min(left, lower.x) : lower.x;
                top = found ? Mathf.Max(top, upper.y) : upper.y;
                found = true;
            }
        }
        var gameScale = _slot.transform.lossyScale.x;
        // The slot's size in screen pixels.
        var size = _slot.GetComponent<RectTransform>().rect.size * gameScale;
        if (!found)
        {
            // None of the bar's slots is on the screen: a fixed place, and a log line once this
            // has lasted a while.
            _slot.transform.position = new Vector3(
                Screen.width * PadFallbackAcross, size.y, _slot.transform.position.z);
            // Counted from the first frame on which nothing was found.
            if (_padSeenNothingSince < 0) _padSeenNothingSince = Time.unscaledTime;
            if (_loggedPad || Time.unscaledTime - _padSeenNothingSince < PadLayoutSeconds) return;
            _loggedPad = true;
            Plugin.Verbose("[bait slot] controller: none of the game's slots found on the screen; seen:" + seen);
            return;
        }
        // The left edges line up, and the slot's bottom sits 34 scaled units above the highest
        // top. At scale 1 with a 48 slot, a left of 100 and a top of 200 put the centre at 124,
        // 258.
        _slot.transform.position = new Vector3(
            left + size.x * Half, top + 34f * gameScale + size.y * Half,
            _slot.transform.position.z);
        if (_loggedPad) return;
        _loggedPad = true;
        Plugin.Verbose($"[bait slot] controller: the game's slots begin at {left:F0} and reach up to {top:F0}, " +
              $"bait slot at {_slot.transform.position}, screen {Screen.width}x{Screen.height}; seen:{seen}");
    }

    /// <summary>
    /// Climbs to the bar canvas by name; a bar with no such ancestor gets its root instead.
    /// </summary>
    private static Transform CanvasOf(Transform bar)
    {
        var find = bar;
        while (find.parent != null && find.name != BarCanvasName)
            find = find.parent;
        return find; // the bar's canvas, or its root where there is none
    }

    // ---- The slot itself -----------------------------------------------------------------

    private static GameObject CopyGameSlot()
    {
        // Copied under an inactive holder, so that the copy does not wake before its scripts
        // are stripped.
        var park = new GameObject("DeepRisingBaitSlotHolder");
        // An inactive parent keeps the copy inactive in the hierarchy, so Awake and OnEnable do
        // not run on its scripts.
        park.SetActive(false);
        var slot = UnityEngine.Object.Instantiate(_keyboardBar.GetChild(0).gameObject, park.transform);
        foreach (var found in slot.GetComponentsInChildren(Il2CppType.Of<MonoBehaviour>(), true))
        {
            // Inactive children are included. Scripts are matched by their IL2CPP type name.
            if (found == null || Array.IndexOf(StrippedComponents, found.GetIl2CppType().Name) < 0) continue;
            // Destroyed at once, so they are gone before the copy reaches an active canvas.
            UnityEngine.Object.DestroyImmediate(found);
        }
        // Local values are kept; the position is set each frame by the placing methods.
        slot.transform.SetParent(CanvasOf(_keyboardBar), false);
        // The copy has already left the holder, so only the empty holder is destroyed.
        UnityEngine.Object.Destroy(park);
        foreach (var part in HiddenParts)
            slot.transform.Find(part)?.gameObject.SetActive(false);
        return slot;
    }

    // A plain slot on the controller's canvas, built of the game's own pictures and text:
    // its ground, its icon, its frame, a count and a keybind caption under it.
    private static GameObject MakePlainSlot()
    {
        // Anchored to the canvas's lower left with a centred pivot; PlaceForPad sets its world
        // position.
        var slot = new GameObject(SlotName);
        slot.transform.SetParent(CanvasOf(_padBar), false);
        var background = slot.AddComponent<Image>();
        background.color = Color.clear; // the parts paint it, the holder only lays them out
        var place = background.rectTransform;
        place.anchorMin = place.anchorMax = Vector2.zero;
        place.pivot = Centre;
        place.sizeDelta = new Vector2(PlainSlotSize, PlainSlotSize);
        // The button that Finish wires to the panel.
        var button = slot.AddComponent<Button>();
        button.targetGraphic = background;
        // The game's own ground picture, or a dark fill where it is missing.
        var sprite = MenuStyle.Picture(GameSlotGroundPicture);
        var earth = MakePlainPart(BackgroundPartName, slot.transform,
            sprite != null ? Color.white : PlainBackground);
        earth.sprite = sprite;
        Stretch(earth.rectTransform);
        // Background then Icon, the path Finish looks up through IconPath.
        var icon = MakePlainPart(IconPartName, earth.transform, Color.white);
        Stretch(icon.rectTransform);
        icon.preserveAspect = true;
        // The game's own frame around the icon, where the picture is there.
        var rimSprite = MenuStyle.Picture(GameSlotFramePicture);
        if (rimSprite != null)
        {
            var rim = MakePlainPart(FramePartName, earth.transform, Color.white);
            rim.sprite = rimSprite;
            var rimPlace = rim.rectTransform;
            rimPlace.anchorMin = rimPlace.anchorMax = Centre;
            rimPlace.pivot = Centre;
            rimPlace.sizeDelta = new Vector2(PlainFrameSize, PlainFrameSize);
        }
        // Named CountText at the slot's top level, where Finish and the panel look for it.
        Stretch(MakePlainText(CountPath, slot.transform, TextAlignmentOptions.BottomRight).rectTransform);
        // The keybind caption under the slot.
        var plate = MakePlainPart(KeybindBackgroundPartName, slot.transform, Color.clear);
        // KeybindBackground then Keybind matches KeybindPath, so Finish and ShowKeys find this
        // caption.
        var caption = plate.rectTransform;
        caption.anchorMin = caption.anchorMax = BottomCentre;
        caption.pivot = TopCentre;
        caption.anchoredPosition = Vector2.zero;
        caption.sizeDelta = new Vector2(PlainKeybindWidth, PlainKeybindHeight);
        var keybind = MakePlainText(KeybindPartName, plate.transform, TextAlignmentOptions.Top);
        Stretch(keybind.rectTransform);
        keybind.enableWordWrapping = false;
        keybind.overflowMode = TextOverflowModes.Overflow;
        return slot;
    }

    private static Image MakePlainPart(string name, Transform parent, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    private static TextMeshProUGUI MakePlainText(string name, Transform parent, TextAlignmentOptions alignment)
    {
        // Needs a TextTemplate; Update builds a plain slot only when there is one.
        var go = UnityEngine.Object.Instantiate(TextTemplate, parent);
        go.name = name;
        go.SetActive(true);
        // Goes back to front, because each DestroyImmediate shifts the indices after it.
        for (var i = go.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
        foreach (var found in go.GetComponents<MonoBehaviour>())
        {
            if (found != null && Array.IndexOf(PlainTextComponentsToDrop, found.GetIl2CppType().Name) >= 0)
                UnityEngine.Object.DestroyImmediate(found);
        }
        var text = go.GetComponent<TextMeshProUGUI>();
        text.enableAutoSizing = false;
        text.fontSize = PlainFontSize;
        text.margin = Vector4.zero;
        text.alignment = alignment;
        text.raycastTarget = false;
        text.text = string.Empty;
        return text;
    }
    // The scripts dropped from a copied text.
    private static readonly string[] PlainTextComponentsToDrop = { "LocalizedText", "TextAccessibilityScaler" };
    private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);
    // The ground of a plain slot where the game's picture is missing.
    private static readonly Color PlainBackground = new Color(0.03f, 0.04f, 0.06f, 0.9f);

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private static void Finish(Action onClick)
    {
        // The copy would otherwise keep the name of the game's slot.
        _slot.name = SlotName;
        _padKeys = null; // destroyed with the slot being replaced
        _icon = _slot.transform.Find(IconPath)?.GetComponent<Image>();
        _count = _slot.transform.Find(CountPath)?.GetComponent<TextMeshProUGUI>();
        // Null where the slot has no KeybindBackground/Keybind, and ShowKeys then stops after the
        // glyphs.
        _keybind = _slot.transform.Find(KeybindPath)?.GetComponent<TextMeshProUGUI>();
        // The click opens the bait panel.
        var button = _slot.GetComponent<Button>();
        if (button != null)
        {
            // A new event drops any listeners that came with the copy, so the click only opens the
            // panel.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
        }
        // The note of the water near the hook, a copy of the counter set above the slot.
        if (_count != null)
        {
            // Copied from the count for its font and look. The panel removes it from its row
            // copies by WaterNoteName.
            _water = UnityEngine.Object.Instantiate(_count.gameObject, _slot.transform)
                .GetComponent<TextMeshProUGUI>();
            _water.name = WaterNoteName;
            _water.alignment = TextAlignmentOptions.Bottom;
            _water.enableWordWrapping = false;
            _water.fontSize = WaterNoteFontSize;
            _water.raycastTarget = false;
            var place = _water.rectTransform;
            place.anchorMin = place.anchorMax = TopCentre;
            place.pivot = BottomCentre;
            place.anchoredPosition = new Vector2(0f, WaterNoteGap);
            place.sizeDelta = new Vector2(WaterNoteWidth, WaterNoteHeight);
            // Stays hidden until ShowWater has water to name.
            _water.gameObject.SetActive(false);
        }
        // Caches are cleared so the next Update paints the new slot in full.
        _waterShown = false;
        _shownBait = null;
        _shownOwned = -1;
        Plugin.Verbose($"Bait slot added ({(_plain ? "of plain parts" : "a copy of the game's")}; " +
              $"icon {_icon != null}, count {_count != null}, button {button != null}).");
    }

    // The name of the water near the hook, hidden when there is none.
    private static void ShowWater(WaterType? water)
    {
        if (_water == null)
            return;
        if (water == null)
        {
            // Toggled only when it was shown, not on every frame without water.
            if (_waterShown)
                _water.gameObject.SetActive(false);
            _waterShown = false;
            return;
        }
        // Repainted only when the water changes.
        if (_waterShown && _shownWater == water.Value)
            return;
        _waterShown = true;
        _shownWater = water.Value;
        var name = WaterRules.NameOf(water.Value, BaitState.IsPolish ? "pl" : "en");
        _water.text = char.ToUpperInvariant(name[0]) + name.Substring(1);
        // Silver gets its own colour; every other kind gets the deep colour.
        _water.color = water.Value == WaterType.Silver
            ? SilverNoteColor : DeepNoteColor;
        _water.gameObject.SetActive(true);
    }

    // ---- The read-only display ------------------------------------------------------------

    private static void Show(BaitListEntry? bait)
    {
        var id = bait.HasValue ? bait.Value.Id : null;
        var owned = bait.HasValue ? bait.Value.Owned : 0;
        // Same id and same count means nothing is repainted, including the icon.
        if (id == _shownBait && owned == _shownOwned)
            return;
        _shownBait = id;
        _shownOwned = owned;
        if (_icon != null)
        {
            var picture = bait.HasValue ? BaitState.IconOf(bait.Value) : null;
            _icon.sprite = picture;
            _icon.enabled = picture != null;
            _icon.gameObject.SetActive(picture != null);
        }
        if (_count != null)
        {
            // Hidden with nothing on the hook; the text is still set, to 0.
            _count.gameObject.SetActive(bait.HasValue);
            _count.text = owned.ToString();
            _count.color = CountColor;
        }
    }
}
