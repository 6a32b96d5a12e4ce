using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DRShared = DeepRising.Shared;

namespace DeepRising.Client;

// A scrollable list above the bait slot for choosing the lure on the hook and the accessory on the rod. Each row is a copy of the game's own slot with the item's name and a line about it; the one in use has the slot's selected frame. On a pad the D-pad moves the selection, South picks and East closes.
internal static class BaitPanel
{
    private const string PanelName = "DeepRisingBaitPanel";

    // Parts of the game's slot and hotbar that this panel copies from.
    private const string TooltipPath = "TooltipParent/FakeTooltip";
    private const string IconPath = "Background/Icon";
    private const string CountPath = "CountText";
    private const string SelectedPath = "Background/SelectedFrame";
    private const string KeybindPath = "KeybindBackground";
    private const string ScalerComponent = "TextAccessibilityScaler";

    private const PadButton PadMoveUp = PadButton.DpadUp;
    private const PadButton PadMoveDown = PadButton.DpadDown;
    private const PadButton PadPick = PadButton.South;
    private const PadButton PadClose = PadButton.East;

    private const float Width = 470f;
    private const float Padding = 12f;
    private const float TitleHeight = 34f;
    private const float RowHeight = 58f;  // the slot is 48 and covers the text, with air around both
    private const float SlotSize = 48f;
    private const float TextLeft = 74f;
    private const float NameHeight = 24f;
    private const float DescriptionHeight = 20f;
    private static readonly Vector2 OffsetFromSlot = new(-34f, 48f);  // up and to the left of the bait slot
    private static readonly Color FallbackBackground = new(0.03f, 0.04f, 0.06f, 0.95f);  // only when the tooltip graphic is missing
    private const float TitleFontSize = 20f;
    private const float NameFontSize = 18f;
    private const float DescriptionFontSize = 14f;
    private static readonly Color NameColor = Color.white;
    private static readonly Color DescriptionColor = new(0.7f, 0.74f, 0.78f, 1f);
    private static readonly Color RowIdle = new(1f, 1f, 1f, 0f);
    private static readonly Color RowHovered = new(1f, 1f, 1f, 0.1f);
    private static readonly Color RowPressed = new(1f, 1f, 1f, 0.2f);
    private static readonly Vector2 TopLeft = new(0f, 1f);
    private static readonly Vector2 Centre = new(0.5f, 0.5f);

    public static bool Failed => _failed;
    public static bool IsUnderMouse =>
        _panel != null && _panel.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(_rect, Input.mousePosition);

    private sealed class Row
    {
        public GameObject Root;
        public float Top;
        public bool IsAccessory;
        public DRShared.BaitListEntry? Bait;
        public Image Icon;
        public TextMeshProUGUI Count;
        public GameObject Selected;
        public TextMeshProUGUI Name;
        public TextMeshProUGUI Description;
        public Action Pick;
        public GameObject Focus;  // the same tint as the mouse hovering, so a pad highlights the row it will pick
    }

    private static GameObject _panel;
    private static RectTransform _rect, _view, _list, _scrollHandle;
    private static TextMeshProUGUI _title, _note, _gearTitle;
    private static readonly List<Row> Rows = new();
    private static int _baitRows;  // how many of Rows are lures; the rest are accessories, under their own heading
    // The ids of the rows last built, lures and accessories both, so a change to either rebuilds the list.
    private static string _rowIds;
    private static int _slotVersion;
    private static bool _failed;
    private const int PickHint = 0, CloseHint = 1, Hints = 2;
    private const float FooterHeight = 34f;  // room for the pad's key hints under the list
    private const int SortingOrder = 100;    // so the list draws above the HUD around it
    private static KeyHints _keys;
    private static float _scroll, _listHeight, _viewHeight;
    private const float ScreenMargin = 24f;  // a little room left above the panel at the top of the screen
    private const int FewestRowsShown = 2;   // shown whole, so a pad always has two rows to move between

    /// <summary>
    /// Once per call while open: the rows are rebuilt only when the offered ids change, then texts,
    /// layout and pad input follow in that order. Place reads whether Refresh left the note and the
    /// accessory heading shown, and UseController scrolls by the view height Place has just set.
    /// The pick callbacks are bound into the rows when they are built, so a different delegate
    /// passed later is used only after the next rebuild.
    /// </summary>
    public static void Update(bool open, Action<DRShared.BaitListEntry?> onPick, Action<DRShared.BaitListEntry?> onPickAccessory, Action onClose)
    {
        // After a failure every later call returns here, so nothing more is drawn or read.
        if (_failed) return;
        try
        {
            if (!open || BaitSlot.Template == null)
            {
                // Hidden, not destroyed: the rows, the scroll and the pad's focus stay for the
                // next opening.
                if (_panel != null && _panel.activeSelf) _panel.SetActive(false);
                return;
            }
            if (_panel != null && _slotVersion != BaitSlot.Version)
            {
                // The slot was rebuilt since ours was cloned, so this one refers to objects that no longer exist.
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
            }
            // The old rows went with the destroyed panel, so Rows is only emptied. _rowIds is
            // reset so that the first list seen is built into the new panel.
            if (_panel == null) { Rows.Clear(); _rowIds = null; _slotVersion = BaitSlot.Version; Create(); }
            if (!_panel.activeSelf) _panel.SetActive(true);

            var offered = Offered();
            var gear = OfferedAccessories();
            // "#" keeps lures and accessories apart. Lures a and b with accessory c give "a|b#c",
            // and an id moving from one side to the other ("a#" to "#a") still changes the string.
            // With no list this is null, which matches a freshly created panel, so no rows are
            // built.
            string ids = BaitState.HasList
                ? string.Join("|", offered.ConvertAll(bait => bait.Id)) + "#" + string.Join("|", gear.ConvertAll(accessory => accessory.Id))
                : null;
            // Before Refresh, which walks Rows.
            if (ids != _rowIds) { Rebuild(offered, gear, onPick, onPickAccessory); _rowIds = ids; }
            Refresh(offered, gear);
            Place();
            UseController(onClose);
        }
        catch (Exception ex)
        {
            // Once, not every frame: the panel stays hidden after a failure.
            _failed = true;
            // Create sets _panel first, so a failure partway through still hides what was built.
            if (_panel != null) _panel.SetActive(false);
            Plugin.Logger.LogError($"Bait panel failed: {ex}");
        }
    }

    // The lures you own, and the one on the hook even when none are left.
    private static List<DRShared.BaitListEntry> Offered()
    {
        var offered = new List<DRShared.BaitListEntry>();
        string onHook = BaitState.OnHook?.Id;
        // Kept in the order of BaitState.Baits. A lure with none owned stays only while it is on
        // the hook, matched without regard to case.
        foreach (var bait in BaitState.Baits)
            if (bait.Owned > 0 || string.Equals(bait.Id, onHook, StringComparison.OrdinalIgnoreCase)) offered.Add(bait);
        return offered;
    }

    // The accessories you own, and the one on the rod even when none are left.
    private static List<DRShared.BaitListEntry> OfferedAccessories()
    {
        var offered = new List<DRShared.BaitListEntry>();
        string onRod = BaitState.OnRod?.Id;
        foreach (var accessory in BaitState.Accessories)
            if (accessory.Owned > 0 || string.Equals(accessory.Id, onRod, StringComparison.OrdinalIgnoreCase)) offered.Add(accessory);
        return offered;
    }

    // Built once, beside the bait slot under the same parent, so it shares the HUD's scale.
    private static void Create()
    {
        var bar = BaitSlot.Template;
        _panel = new GameObject(PanelName);
        // Local position, scale and rotation are kept, so the bait slot's parent scales the panel
        // as well.
        _panel.transform.SetParent(bar.transform.parent, false);
        var background = _panel.AddComponent<Image>();
        // The keyboard bar's tooltip background, when it can be found.
        var tooltip = BaitSlot.KeyboardBarRoot?.Find(TooltipPath)?.GetComponent<Image>();
        // Where the keyboard bar has not been found, KeyboardBarRoot is null and the fallback
        // colour is used.
        if (tooltip != null && tooltip.sprite != null)
        {
            background.sprite = tooltip.sprite;
            background.type = tooltip.type;
            background.material = tooltip.material;
            background.color = tooltip.color;
            background.pixelsPerUnitMultiplier = tooltip.pixelsPerUnitMultiplier;
        }
        else background.color = FallbackBackground;
        _rect = _panel.GetComponent<RectTransform>();
        _rect.anchorMin = Centre;
        _rect.anchorMax = Centre;
        // With the pivot at the lower left, the position set in Place is the panel's lower-left
        // corner.
        _rect.pivot = Vector2.zero;

        _title = MakeText(_panel.transform, TitleFontSize, NameColor, TextAlignmentOptions.Top);
        Put(_title.rectTransform, 0f, 0f, Width, TitleHeight);

        // Under the title. A mask clips the list to the view, so a list with more rows than fit can be scrolled.
        var view = new GameObject("View");
        // Its RectMask2D clips the rows to the view's rectangle.
        view.transform.SetParent(_panel.transform, false);
        var viewImage = view.AddComponent<Image>();
        viewImage.color = Color.clear;
        viewImage.raycastTarget = false;  // or it would take the clicks meant for the rows
        _view = viewImage.rectTransform;
        view.AddComponent<RectMask2D>();
        var list = new GameObject("List");
        list.transform.SetParent(view.transform, false);
        var listImage = list.AddComponent<Image>();
        listImage.color = Color.clear;
        // A transparent holder, and like the view it must not take the rows' clicks.
        listImage.raycastTarget = false;
        _list = listImage.rectTransform;
        _list.anchorMin = TopLeft;
        _list.anchorMax = Vector2.one;
        // It is anchored to the top and stretched across the view, with a top-left pivot, so a
        // positive y moves the list up by that many units. Place sets that y to _scroll.
        _list.pivot = TopLeft;
        _scroll = 0f;

        // On the background, not in the list, so it does not move with the list when it is scrolled. Size and position are set in Place().
        var scrollHandle = new GameObject("ScrollHandle");
        // Sits on the panel's own area, as the existing comment says, so Place moves it by hand.
        scrollHandle.transform.SetParent(_panel.transform, false);
        var scrollImage = scrollHandle.AddComponent<Image>();
        scrollImage.color = ScrollHandleColor;
        scrollImage.raycastTarget = false;
        _scrollHandle = scrollImage.rectTransform;

        // Inside the list, so both scroll with the rows.
        _note = MakeText(_list, DescriptionFontSize, DescriptionColor, TextAlignmentOptions.Top);
        _gearTitle = MakeText(_list, TitleFontSize, NameColor, TextAlignmentOptions.Top);

        // At the foot, and only for a pad.
        _keys = new KeyHints(_panel.transform, Hints, DescriptionFontSize, NameColor, DescriptionColor, parent => KeyHints.CopyText(BaitSlot.TextTemplate, parent));
        _keys.Rect.anchorMin = _keys.Rect.anchorMax = BottomCentre;
        _keys.Rect.pivot = BottomCentre;
        // Six units above the panel's bottom, inside the footer that Place reserves.
        _keys.Rect.anchoredPosition = new Vector2(0f, 6f);

        // Its own sorting, so the panel draws above the HUD around it.
        var canvas = _panel.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = SortingOrder;
        // A canvas with its own sorting needs its own raycaster, or the rows under it would get no
        // clicks.
        _panel.AddComponent<GraphicRaycaster>();

        Plugin.Verbose($"Bait panel created (tooltip background {tooltip != null && tooltip.sprite != null}).");
    }
    private static readonly Vector2 BottomCentre = new(0.5f, 0f);

    // Called whenever the offered lures or accessories change.
    private static void Rebuild(List<DRShared.BaitListEntry> offered, List<DRShared.BaitListEntry> accessories, Action<DRShared.BaitListEntry?> onPick, Action<DRShared.BaitListEntry?> onPickAccessory)
    {
        // Destroy takes effect at the end of the frame. The old rows are already out of Rows, so
        // nothing else touches them.
        foreach (var row in Rows) UnityEngine.Object.Destroy(row.Root);
        Rows.Clear();
        _baitRows = 0;
        // With no list there are no rows at all, and Refresh shows the "asking" note in their
        // place.
        if (!BaitState.HasList) return;

        // First "No bait", then every lure in the server's order; the same again for accessories.
        Rows.Add(MakeRow(null, onPick));
        foreach (var bait in offered) Rows.Add(MakeRow(bait, onPick));
        // This count includes the "No bait" row. With two lures it is 3: rows at 0, 58 and 116,
        // the heading from 174 to 208, and "No accessory" at 3 × 58 + 34 = 208.
        _baitRows = Rows.Count;
        Rows.Add(MakeRow(null, onPickAccessory));
        foreach (var accessory in accessories) Rows.Add(MakeRow(accessory, onPickAccessory));

        // One row height each, with the accessories pushed down by the height of their heading.
        for (int i = 0; i < Rows.Count; i++) { Rows[i].IsAccessory = i >= _baitRows; Rows[i].Top = i * RowHeight + (Rows[i].IsAccessory ? TitleHeight : 0f); Put(Rows[i].Root.GetComponent<RectTransform>(), 0f, Rows[i].Top, Width, RowHeight); }

        // The accessory heading, between the last lure and the first accessory.
        Put(_gearTitle.rectTransform, 0f, _baitRows * RowHeight, Width, TitleHeight);
    }

    // What a pad does here. Nothing is read while the pad modifier is held, so its chords do not also move through the list.
    private static void UseController(Action onClose)
    {
        // Rows stay empty until the list arrives, so the pad does nothing before then.
        if (Rows.Count == 0 || Pad.Held(ClientSettings.PadModifier)) return;
        int was = _focus;
        if (Pad.Pressed(PadMoveDown)) _focus++;
        if (Pad.Pressed(PadMoveUp)) _focus--;
        // Down and up pressed together cancel out. The clamp also pulls a focus left over from a
        // longer list back into range.
        _focus = Mathf.Clamp(_focus, 0, Rows.Count - 1);
        if (_focus != was)
        {
            // Scrolled so the focused row is in view, together with the accessory heading when it is the first accessory.
            float topRow = Rows[_focus].Top - (_focus == _baitRows ? TitleHeight : 0f);
            // Scrolls only as far as needed: up to the row's top, or down until its bottom meets
            // the view's bottom. For example, a row at 232 in a 200-unit view gives a scroll of
            // 232 + 58 − 200 = 90. The next Place clamps the result.
            if (topRow < _scroll) _scroll = topRow;
            else if (Rows[_focus].Top + RowHeight > _scroll + _viewHeight) _scroll = Rows[_focus].Top + RowHeight - _viewHeight;
        }
        // Pick wins over close when both are pressed in the same frame.
        if (Pad.Pressed(PadPick)) Rows[_focus].Pick();
        else if (Pad.Pressed(PadClose)) onClose();
    }

    // One clickable row: a copy of the slot with the number owned, then the name and one line about it.
    private static Row MakeRow(DRShared.BaitListEntry? bait, Action<DRShared.BaitListEntry?> onPick)
    {
        // Pick and the button's click both call onPick with the same captured entry, so pad and
        // mouse choose alike.
        var row = new Row { Bait = bait, Root = new GameObject("Row"), Pick = () => onPick(bait) };
        row.Root.transform.SetParent(_list, false);
        var border = row.Root.AddComponent<Image>();
        // White, so the button's tint colours are what shows: fully transparent when idle, a faint
        // white on hover and press.
        border.color = Color.white;
        var button = row.Root.AddComponent<Button>();
        button.targetGraphic = border;
        var colors = button.colors;
        colors.normalColor = RowIdle;
        // Kept idle, so a clicked row does not stay tinted while it remains the selected UI
        // object.
        colors.selectedColor = RowIdle;
        colors.highlightedColor = RowHovered;
        colors.pressedColor = RowPressed;
        button.colors = colors;
        button.onClick.AddListener(() => onPick(bait));

        // The pad's selection, in the same tint as the mouse's hover but on its own graphic.
        row.Focus = new GameObject("Focus");
        row.Focus.transform.SetParent(row.Root.transform, false);
        var focus = row.Focus.AddComponent<Image>();
        focus.color = RowHovered;
        focus.raycastTarget = false;
        focus.rectTransform.anchorMin = Vector2.zero;
        focus.rectTransform.anchorMax = Vector2.one;
        focus.rectTransform.offsetMin = focus.rectTransform.offsetMax = Vector2.zero;  // the whole row
        row.Focus.SetActive(false);

        var icon = UnityEngine.Object.Instantiate(BaitSlot.Template, row.Root.transform);
        icon.name = "Slot";
        // The slot's own note and pad hints are not wanted on every row.
        var note = icon.transform.Find(BaitSlot.WaterNoteName);
        // Removed at once rather than at frame end, so the child scans below no longer find them.
        if (note != null) UnityEngine.Object.DestroyImmediate(note.gameObject);
        var keys = icon.transform.Find(BaitSlot.PadKeysName);
        if (keys != null) UnityEngine.Object.DestroyImmediate(keys.gameObject);
        icon.SetActive(true);
        // The clone would otherwise pick from the slot when clicked, instead of the row.
        var slotButton = icon.GetComponent<Button>();
        if (slotButton != null) UnityEngine.Object.Destroy(slotButton);
        // Nor should anything inside it catch the clicks meant for the row.
        foreach (var graphic in icon.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        // Its keybind badge means nothing in the list.
        icon.transform.Find(KeybindPath)?.gameObject.SetActive(false);
        // The slot's centre sits 12 + 24 = 36 units from the row's left and (58 − 48) / 2 + 24 =
        // 29 units down, leaving 5 units above and below it.
        var rect = icon.GetComponent<RectTransform>();
        rect.anchorMin = TopLeft;
        rect.anchorMax = TopLeft;
        rect.pivot = Centre;
        rect.anchoredPosition = new Vector2(Padding + SlotSize / 2f, -((RowHeight - SlotSize) / 2f + SlotSize / 2f));
        row.Icon = icon.transform.Find(IconPath)?.GetComponent<Image>();
        row.Count = icon.transform.Find(CountPath)?.GetComponent<TextMeshProUGUI>();
        row.Selected = icon.transform.Find(SelectedPath)?.gameObject;

        // 470 − 12 − 74 = 384 units for the two texts.
        float textWidth = Width - Padding - TextLeft;
        row.Name = MakeText(row.Root.transform, NameFontSize, NameColor, TextAlignmentOptions.TopLeft);
        // Name and description together are 44 units tall, centred in the row: the name at 7, the
        // description at 31, ending 7 units above the row's bottom.
        Put(row.Name.rectTransform, TextLeft, (RowHeight - NameHeight - DescriptionHeight) / 2f, textWidth, NameHeight);
        row.Description = MakeText(row.Root.transform, DescriptionFontSize, DescriptionColor, TextAlignmentOptions.TopLeft);
        Put(row.Description.rectTransform, TextLeft, (RowHeight - NameHeight - DescriptionHeight) / 2f + NameHeight, textWidth, DescriptionHeight);
        return row;
    }
    // A copy of the slot's count text, so font and material match; its accessibility scaler is removed so the size set here holds.
    private static TextMeshProUGUI MakeText(Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        // Without a CountText under the slot this throws, and Update then gives the panel up for
        // good.
        var clone = UnityEngine.Object.Instantiate(BaitSlot.Template.transform.Find(CountPath).gameObject, parent);
        clone.name = "Text";
        clone.SetActive(true);
        foreach (var component in clone.GetComponents<MonoBehaviour>())
            if (component != null && component.GetIl2CppType().Name == ScalerComponent) UnityEngine.Object.Destroy(component);
        var text = clone.GetComponent<TextMeshProUGUI>();
        // Left on, auto sizing would override the fixed size set below.
        text.enableAutoSizing = false;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;  // a line too long for its place ends in an ellipsis
        text.raycastTarget = false;
        // The clone arrives with the count's number still in it.
        text.text = string.Empty;
        return text;
    }
    /// <summary>
    /// Places a rectangle by its top-left corner, measured right and down from the parent's
    /// top-left. The y is negated because anchored positions grow upwards.
    /// </summary>
    private static void Put(RectTransform rect, float left, float top, float width, float height)
    {
        rect.anchorMin = TopLeft;
        rect.anchorMax = TopLeft;
        rect.pivot = TopLeft;
        rect.anchoredPosition = new Vector2(left, -top);
        rect.sizeDelta = new Vector2(width, height);

    }

    private static int _focus;  // index into Rows, kept within its range when moved
    private const float ScrollHandleWidth = 4f;
    private const float ScrollHandleMinHeight = 24f;
    private static readonly Color ScrollHandleColor = new(1f, 1f, 1f, 0.35f);

    // Texts, icons, counts and the selected frame, every frame.
    private static void Refresh(List<DRShared.BaitListEntry> offered, List<DRShared.BaitListEntry> accessories)
    {
        bool pl = BaitState.IsPolish;
        _title.text = pl ? "Przynęta" : "Bait";
        _gearTitle.text = pl ? "Akcesorium" : "Accessory";
        // The accessory heading appears only once there are rows under it.
        _gearTitle.gameObject.SetActive(BaitState.HasList);

        var line = BaitState.HasList ? null : (pl ? "Pytam serwer..." : "Asking the server...");
        _note.gameObject.SetActive(line != null);
        // Sits in the first row's place, so Place counts it as one row.
        if (line != null) { _note.text = line; Put(_note.rectTransform, 0f, 0f, Width, RowHeight); }

        for (int rowIndex = 0; rowIndex < Rows.Count; rowIndex++)
        {
            var row = Rows[rowIndex];
            // The pad's highlight shows only while the pad is in use.
            bool focused = Pad.InUse && rowIndex == _focus;
            if (row.Focus.activeSelf != focused) row.Focus.SetActive(focused);
            // Accessory rows compare against the rod, lure rows against the hook.
            string inUse = row.IsAccessory ? BaitState.OnRod?.Id : BaitState.OnHook?.Id;
            DRShared.BaitListEntry? offeredEntry = null;
            // Takes this frame's entry for the row's id, so counts, labels and icons update
            // without a rebuild.
            if (row.Bait != null) foreach (var entry in (row.IsAccessory ? accessories : offered)) if (entry.Id == row.Bait.Value.Id) offeredEntry = entry;
            // An empty row is the selected one when nothing is in use.
            bool selected = row.Bait == null ? inUse == null : string.Equals(row.Bait.Value.Id, inUse, StringComparison.OrdinalIgnoreCase);
            if (row.Selected != null && row.Selected.activeSelf != selected) row.Selected.SetActive(selected);

            var sprite = offeredEntry == null ? null : BaitState.IconOf(offeredEntry.Value);
            if (row.Icon != null) { row.Icon.sprite = sprite; row.Icon.enabled = sprite != null; row.Icon.gameObject.SetActive(sprite != null); }
            if (row.Count != null)
            {
                // Hidden on the empty rows.
                if (row.Count.gameObject.activeSelf != (offeredEntry != null)) row.Count.gameObject.SetActive(offeredEntry != null);
                if (offeredEntry != null) row.Count.text = offeredEntry.Value.Owned.ToString();
            }
            row.Name.text = offeredEntry?.Label
                ?? (row.IsAccessory
                    ? (pl ? "Bez akcesorium" : "No accessory")
                    : (pl ? "Bez przynęty" : "No bait"));
            row.Description.text = offeredEntry?.Description ?? string.Empty;
        }
    }

    // Placed just above the bait slot. The view is as tall as the list, up to the room left above the slot, but never shorter than FewestRowsShown rows; the wheel scrolls it while the mouse is over the panel. A pad's hints get a line of their own under the list.
    private static void Place()
    {
        // The "asking" note takes one row's height.
        int rows = Rows.Count + (_note.gameObject.activeSelf ? 1 : 0);
        float contentHeight = TitleHeight + (_gearTitle.gameObject.activeSelf ? TitleHeight : 0f);
        bool padHints = Pad.InUse && Rows.Count > 0;
        if (_keys.Root.activeSelf != padHints) _keys.Root.SetActive(padHints);
        if (padHints)
        {
            bool pl = BaitState.IsPolish;
            _keys.Set(PickHint, Pad.PictureOf(PadPick), Pad.LabelOf(PadPick), pl ? "wybierz" : "pick");
            _keys.Set(CloseHint, Pad.PictureOf(PadClose), Pad.LabelOf(PadClose), pl ? "zamknij" : "close");
            _keys.Layout();
        }
        // Converts panel units to screen pixels. Only x is read, and it stands in for both axes.
        float appScale = _rect.lossyScale.x;
        var slot = BaitSlot.Template.transform.position;
        // The panel's bottom edge: 48 scaled units above the slot's position, on the same scale as
        // Screen.height.
        float slotBottom = slot.y + OffsetFromSlot.y * appScale;
        _listHeight = contentHeight - TitleHeight + rows * RowHeight;
        float chrome = TitleHeight + Padding + (padHints ? FooterHeight : 0f);
        // The room above the panel's bottom, in panel units, less the margin, the title, the
        // padding and any footer.
        float maxHeight = (Screen.height - slotBottom) / appScale - ScreenMargin - chrome;
        // With a list of 324 and 200 of room, the view is 200. With only 50 of room it is still
        // 116 (two rows), even if the panel then runs past the top of the screen. A list of 100
        // gives a view of 100.
        _viewHeight = Mathf.Min(_listHeight, Mathf.Max(maxHeight, RowHeight * FewestRowsShown));

        float maxScroll = Mathf.Max(0f, _listHeight - _viewHeight);
        // One wheel notch moves the list by one row. Wheel up lowers _scroll, towards the top of
        // the list.
        if (maxScroll > 0f && IsUnderMouse) _scroll -= Input.mouseScrollDelta.y * RowHeight;
        // Clamped every frame, because the list can get shorter while it is scrolled down.
        _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);

        // The padding and any footer lie under the view, since the view starts just below the
        // title.
        _rect.sizeDelta = new Vector2(Width, chrome + _viewHeight);
        Put(_view, 0f, TitleHeight, Width, _viewHeight);
        _list.sizeDelta = new Vector2(0f, _listHeight);
        _list.anchoredPosition = new Vector2(0f, _scroll);

        // At the right edge of the view, over the ends of the rows.
        if (_scrollHandle.gameObject.activeSelf != maxScroll > 0f) _scrollHandle.gameObject.SetActive(maxScroll > 0f);
        if (maxScroll > 0f)
        {
            // Its height is proportional to the part in view: a 200-unit view of a 324-unit list
            // gives 200 × 200 / 324 ≈ 123, and it is never under 24.
            float handleHeight = Mathf.Max(ScrollHandleMinHeight, _viewHeight * _viewHeight / _listHeight);
            // Its top travels from the view's top at scroll 0 down to the view's height less the
            // handle's at maxScroll, 2 units in from the right edge.
            Put(_scrollHandle, Width - ScrollHandleWidth - 2f, TitleHeight + (_viewHeight - handleHeight) * (_scroll / maxScroll), ScrollHandleWidth, handleHeight);
        }
        // The lower-left corner lands 34 scaled units left of the slot's position, at slotBottom.
        _rect.position = new Vector3(slot.x + OffsetFromSlot.x * appScale, slotBottom, slot.z);
    }
}
