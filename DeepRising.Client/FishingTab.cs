using System;
using System.Collections.Generic;
using DeepRising.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ProjectMUI = ProjectM.UI;
using Probe = DeepRising.Probe;

namespace DeepRising.Client;

/// <summary>
/// A tab in the menu's tab row, before the social tab. Clicking it highlights it and
/// puts our page over the menu's panel. Turning to one of the other tabs closes the
/// page and hands the highlight back to the menu.
/// </summary>
internal static class FishingTab
{
    /// <summary>
    /// Every name and path here is looked up by name in the menu's hierarchy.
    /// </summary>
    private const string TabName = "TabEntry_DeepRising";
    /// <summary>
    /// Ours is a clone of this tab. If it is missing, TryAttach throws and the tab is turned off.
    /// </summary>
    private const string TemplateTab = "TabEntry_Map";
    /// <summary>
    /// Ours takes this tab's place in the row. Without it, ours stays at the end of the row.
    /// </summary>
    private const string TabAfterOurs = "TabEntry_Social";
    private const string TabTextPath = "Name";
    private const string InnerLayoutPath = "Root/OuterLayout/InnerLayout";
    private const string PageName = "DeepRisingPage";

    /// <summary>
    /// This is how often TryAttach is tried while the menu is not there yet.
    /// </summary>
    private const float FindSeconds = 0.15f;
    private const float RefreshSeconds = 5f;
    /// <summary>
    /// The page is asked for again soon after a button press, so the server's reply shows without
    /// waiting the full 5 seconds.
    /// </summary>
    private const float RefreshAfterPressSeconds = 0.4f;

    /// <summary>
    /// Every row and column below is laid out within this width.
    /// </summary>
    private const float ContentWidth = 1640f;
    private const float ContentTop = 24f;
    private const float PageBarHeight = 49f;
    private const float PageButtonWidth = 200f;
    private const float PageButtonGap = 4f;
    private const float PageBarLineHeight = 12f;
    /// <summary>
    /// This is the page bar's 49, its 12 high divider, and 12 more as a gap above the body.
    /// </summary>
    private const float BodyTop = 73f;
    private const float TitleHeight = 44f;
    private const float RegionWidth = 400f;
    private const float RegionRowHeight = 52f;
    private const float ColumnGap = 40f;
    private const float FishRowHeight = 60f;
    private const float IconSize = 48f;
    private const float RowPadding = 12f;
    private const float RowGap = 4f;
    private const float CountWidth = 110f;
    private const float TrophyWidth = 170f;
    private const float HeaderHeight = 30f;
    private const float NameWidth = 330f;
    private const float RarityWidth = 140f;
    private const float CatchesWidth = 110f;
    private const float BestWidth = 190f;
    private const float FirstWidth = 170f;
    private const float NeedsLineHeight = 22f;
    /// <summary>
    /// This is 12 of padding, the 48 icon, then 12 more.
    /// </summary>
    private const float ColumnsLeft = 72f;
    private const float ServerRowHeight = 52f;
    private const float ServerHeadingHeight = 46f;
    private const float ServerIconSize = 40f;
    private const float ServerFirstWidth = 430f;
    private const float ServerSecondWidth = 470f;
    private const float ServerButtonWidth = 180f;
    private const float ServerButtonHeight = 44f;
    private const float AnswerHeight = 40f;
    private const float WrappedTextMargin = 8f;
    private const float BarHeight = 18f;
    private const float BarInset = 2f;
    private const float SectionLineHeight = 12f;
    private const float SectionLineWidth = 900f;
    private const float ThinLineHeight = 4f;
    private const float LevelBoxHeight = 112f;
    private const float LevelOrbLeft = 24f;
    private const float LevelOrbSize = 84f;
    private const float LevelLabelLeft = 128f;
    private const float LevelLabelWidth = 160f;
    private const float LevelBarLeft = 300f;
    private const float LevelBarRight = 48f;
    private const float LevelMarksTop = 12f;
    private const float LevelMarksHeight = 28f;
    private const float LevelBarTop = 44f;
    private const float LevelUnderTop = 70f;
    private const float LevelUnderHeight = 28f;
    private const float LevelMarkWidth = 80f;
    private const float MilestoneHeight = 68f;
    private const float MilestoneTierWidth = 140f;
    private const float MilestoneGap = 6f;
    private const float ScrollBarWidth = 16f;
    private const float ScrollBarGap = 10f;
    private const float ScrollHandleMinHeight = 60f;
    private const float ScrollPerNotch = 90f;
    private const float PadScrollPerSecond = 900f;

    private const PadButton PadPagePrevious = PadButton.LeftTrigger;
    private const PadButton PadPageNext = PadButton.RightTrigger;
    private const PadButton PadMoveUp = PadButton.DpadUp;
    private const PadButton PadMoveDown = PadButton.DpadDown;
    private const PadButton PadPress = PadButton.South;
    private const PadButton PadClose = PadButton.East;
    private const PadButton PadGameTabPrevious = PadButton.LeftShoulder;
    private const PadButton PadGameTabNext = PadButton.RightShoulder;

    private const int TabStepBack = -1;
    private const int TabStepOn = 1;
    /// <summary>
    /// Ours sits between the game's tabs with these indices. A step across that gap is taken as a
    /// step onto ours.
    /// </summary>
    private const int GameTabBeforeOurs = 4;
    private const int GameTabAfterOurs = 5;
    private const int NoTab = -1;

    private const float TitleFontSize = 26f;
    private const float RowFontSize = 20f;
    private const float SmallFontSize = 16f;

    private const int PageBackHint = 0;
    private const int PageOnHint = 1;
    private const int MoveHint = 2;
    private const int PressHint = 3;
    private const int ScrollHint = 4;
    private const int Hints = 5;

    /// <summary>
    /// This is the number of frames Close waits before BeforeDraw gives the tab colours back.
    /// </summary>
    private const int FramesToNewChoice = 2;

    /// <summary>
    /// These are matched by Il2Cpp type name in DropComponents.
    /// </summary>
    private static readonly string[] ComponentsToDrop = { "LocalizedText", "TextAccessibilityScaler" };

    private static readonly Color EmptyOrb = new(0.22f, 0.22f, 0.26f, 1f);
    private static readonly Color RowButtonIdle = new(0.82f, 0.82f, 0.82f, 1f);
    private static readonly Color RowButtonPressed = new(0.65f, 0.65f, 0.65f, 1f);
    private static readonly Color PageBackground = new(0.02f, 0.02f, 0.03f, 1f);
    private static readonly Color TextColor = MenuStyle.Text;
    private static readonly Color DimColor = MenuStyle.DimText;
    private static readonly Color HeadingColor = MenuStyle.HeaderText;
    private static readonly Color SelectedRow = new(0.55f, 0.08f, 0.08f, 0.55f);
    private static readonly Color RowIdle = new(1f, 1f, 1f, 0.03f);
    private static readonly Color RowHovered = new(1f, 1f, 1f, 0.1f);
    private static readonly Color RowPressed = new(1f, 1f, 1f, 0.18f);
    private static readonly Color FocusLight = new(1f, 0.86f, 0.45f, 0.28f);
    private static readonly Color ButtonIdle = new(0.45f, 0.07f, 0.07f, 0.85f);
    private static readonly Color ButtonHovered = new(0.65f, 0.12f, 0.12f, 0.95f);
    private static readonly Color ButtonPressed = new(0.85f, 0.2f, 0.2f, 1f);
    private static readonly Color BarBack = new(1f, 1f, 1f, 0.08f);
    private static readonly Color BarFill = new(0.7f, 0.12f, 0.12f, 1f);
    private static readonly Color UnknownIcon = new(0f, 0f, 0f, 0.85f);
    private static readonly Color CommonColor = new(0.8f, 0.8f, 0.8f, 1f);
    private static readonly Color UncommonColor = new(0.45f, 0.85f, 0.45f, 1f);
    private static readonly Color RareColor = new(0.4f, 0.65f, 1f, 1f);
    private static readonly Color LegendaryColor = new(1f, 0.7f, 0.25f, 1f);
    private static readonly Color TrophyColor = MenuStyle.Gold;

    private static readonly Vector2 TopLeft = new(0f, 1f);
    private static readonly Vector2 TopCentre = new(0.5f, 1f);

    /// <summary>
    /// This holds everything drawn for the current page. It is destroyed and cleared on every Draw.
    /// </summary>
    private static readonly List<GameObject> Drawn = new();
    /// <summary>
    /// These are the buttons the D-pad can reach, in drawing order. The list is rebuilt on every
    /// Draw.
    /// </summary>
    private static readonly List<Pressable> Pressables = new();
    /// <summary>
    /// These are the views ours took off, for ShowGameViews to put back.
    /// </summary>
    private static readonly List<GameObject> HiddenViews = new();

    private static ProjectMUI.FullscreenMenu? _menu;
    private static Transform? _tabs;
    private static GameObject? _tab;
    private static ProjectMUI.FullscreenMenu_OuterTabEntry? _tabEntry;
    private static GameObject? _page;
    private static GameObject? _textTemplate;
    private static RectTransform? _content;
    private static RectTransform? _rows;
    private static RectTransform? _body;
    private static TextMeshProUGUI? _answer;
    private static RectTransform? _scrollBar;
    private static RectTransform? _scrollHandle;
    /// <summary>
    /// This is an index into Pressables. It is clamped on each use, since the list is rebuilt with
    /// every Draw.
    /// </summary>
    private static int _focus;
    private static GameObject? _focusFrame;
    private static Image? _focusLight;
    private static ProjectMUI.SimpleStunButton? _lit;
    private static KeyHints? _keys;

    private static bool _open;
    /// <summary>
    /// This is set on the first exception and never cleared, so the tab then stays inert for the
    /// rest of the session.
    /// </summary>
    private static bool _failed;
    private static float _nextFind;
    private static float _nextRefresh;
    private static string? _pageShown;
    private static string? _region;
    /// <summary>
    /// This is what the page was last drawn from. Null forces the next Update to draw.
    /// </summary>
    private static string? _drawnKey;
    /// <summary>
    /// This is the height of everything in the rows, used for the scroll limit and the scroll bar.
    /// </summary>
    private static float _rowsHeight;
    /// <summary>
    /// This is how far the rows are moved up: from 0 to the rows' height less the body's.
    /// </summary>
    private static float _scroll;
    /// <summary>
    /// This is the frame of the last tab step taken, so a second step in the same frame is dropped.
    /// </summary>
    private static int _tabStepFrame = -1;
    /// <summary>
    /// This is the frame at or after which the tab colours go back to the menu's choice. It is -1
    /// when none is due.
    /// </summary>
    private static int _relightAtFrame = -1;

    /// <summary>True while the tab is showing and the console should not use the controller too.</summary>
    public static bool TakesController => _open && !_failed && Pad.InUse;

    /// <summary>Runs before the menu's own update on every frame of the program.</summary>
    public static void Update()
    {
        // After a failure nothing runs again. The page was hidden when it failed.
        if (_failed) return;

        try
        {
            // With no usable state, the page is closed and nothing is looked up.
            if (!BaitState.IsUsable)
            {
                if (_open) Close();
                return;
            }

            if (_menu == null || _tab == null)
            {
                // The menu is not there yet while the world is still being built.
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + FindSeconds;
                if (!TryAttach()) return;
            }

            if (!_open) return;
            // The game closed the menu, so ours closes with it and puts the hidden views back.
            if (!_menu.gameObject.activeInHierarchy) { Close(); return; }

            // This runs every frame while open, as the game may show one of its views again.
            HideGameViews();

            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + RefreshSeconds;
                // The codex is asked for only while it is the page shown.
                if (_pageShown == null) CodexState.Request();

                // A catch makes the codex change as well. The answer of the own page changes with the attempt
                // tally and the standing, and those change without a catch.
                if (_pageShown != null || !PageState.HasData) PageState.Request();
            }

            // The page is redrawn only when the page, the region or either data version changes. A
            // redraw rebuilds every object on the page.
            string key = $"{_pageShown}|{_region}|{CodexState.Version}|{PageState.Version}";
            if (key != _drawnKey) { Draw(); _drawnKey = key; }
            Scroll();
            UseController();
        }
        catch (Exception e)
        {
            // Any exception turns the tab off for good, rather than throwing again every frame.
            _failed = true;
            if (_page != null) _page.SetActive(false);
            Plugin.Logger.LogError($"Fishing tab failed: {e}");
        }
    }

    /// <summary>Looks the menu up and adds our tab to it. Returns false if the menu is not there yet.</summary>
    private static bool TryAttach()
    {
        // GetExistingSystemManaged has been seen to hand the mapper back half built, at world creation.
        // The menu comes later, and is still null then.
        var mapper = BaitState.World.GetExistingSystemManaged<ProjectMUI.FullscreenMenuMapper>();
        var menu = mapper?._Menu;
        // A menu without its tab group counts as not there yet, and is tried again later.
        _menu = menu != null && menu.OuterTabGroup != null ? menu : null;
        if (_menu == null) return false;

        _tabs = _menu.OuterTabGroup.transform;

        var template = _tabs.Find(TemplateTab);
        var inner = _menu.transform.Find(InnerLayoutPath);
        // A menu without these parts is not waited for. The throw reaches Update and turns the tab
        // off.
        if (template == null || inner == null)
            throw new InvalidOperationException("the fullscreen menu is not built as expected");

        var existing = _tabs.Find(TabName);
        // An existing tab of ours is reused, so attaching again does not add a second one.
        _tab = existing != null ? existing.gameObject : UnityEngine.Object.Instantiate(template.gameObject, _tabs);
        _tab.name = TabName;

        // The tab after ours, rather than the very end of the row.
        var after = _tabs.Find(TabAfterOurs);
        // Taking the social tab's sibling index puts ours just before it and moves the social tab
        // one on.
        if (after != null) _tab.transform.SetSiblingIndex(after.GetSiblingIndex());

        var tabText = _tab.transform.Find(TabTextPath)?.GetComponent<TextMeshProUGUI>();
        if (tabText == null) throw new InvalidOperationException("the tab has no text");

        DropComponents(tabText.gameObject);
        // The language is read once, here, for the tab's own text.
        tabText.text = BaitState.IsPolish ? "Wędkarstwo" : "Fishing";

        _tabEntry = _tab.GetComponent<ProjectMUI.FullscreenMenu_OuterTabEntry>();

        var button = _tab.GetComponent<ProjectMUI.SimpleStunButton>();
        if (button == null) throw new InvalidOperationException("the tab has no button");

        // The listeners are cleared before Open is added, so Open runs once even on a reused tab.
        // The game tabs get Close again on every attach, but Close returns at once when ours is
        // not open.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener((Action)Open);

        // The menu's own tabs take the panel back.
        foreach (var other in _tabs.GetComponentsInChildren<ProjectMUI.SimpleStunButton>(true))
            if (other.gameObject != _tab) other.onClick.AddListener((Action)Close);

        MakePage(inner, tabText);

        // The tab starts unchosen, whatever the cloned tab was showing.
        _open = false;
        if (_tabEntry != null) _tabEntry.Refresh(false, true, false);
        ColourTabAs(_tab, false);

        Plugin.Verbose("Fishing tab added to the fullscreen menu.");
        return true;
    }

    /// <summary>
    /// Builds the page from the system's own pieces: our own translucent backgrounds
    /// will not be right, and the system has sprites made for this very page.
    /// </summary>
    private static void MakePage(Transform inner, TextMeshProUGUI textTemplate)
    {
        var old = inner.Find(PageName);
        // A page from an earlier attach is destroyed, so only one is ever under the layout.
        if (old != null) UnityEngine.Object.Destroy(old.gameObject);

        // Whatever was drawn belonged to the page just destroyed.
        Drawn.Clear();

        _page = new GameObject(PageName);
        _page.transform.SetParent(inner, false);

        // The layout group would otherwise treat ours as one of the game's own children and stretch it into the first column.
        _page.AddComponent<LayoutElement>().ignoreLayout = true;
        _page.AddComponent<Image>().color = PageBackground;
        Stretch(_page.GetComponent<RectTransform>());
        // The page is last among the panel's children, so it is drawn over the game's views.
        _page.transform.SetAsLastSibling();

        var content = new GameObject("Content");
        content.transform.SetParent(_page.transform, false);
        _content = content.AddComponent<RectTransform>();
        _content.anchorMin = new Vector2(0.5f, 0f);
        _content.anchorMax = TopCentre;
        _content.pivot = TopCentre;
        // Content is stretched top to bottom and is 1640 wide. The -24 height and -24 position
        // leave 24 free above it.
        _content.sizeDelta = new Vector2(ContentWidth, -ContentTop);
        _content.anchoredPosition = new Vector2(0f, -ContentTop);

        var body = new GameObject("Body");
        body.transform.SetParent(_content, false);
        _body = body.AddComponent<RectTransform>();
        _body.anchorMin = Vector2.zero;
        _body.anchorMax = Vector2.one;
        // 40 is left at the bottom for the answer line and 73 at the top for the page bar, so rows
        // show only between them.
        _body.offsetMin = new Vector2(0f, AnswerHeight);
        _body.offsetMax = new Vector2(0f, -BodyTop);
        // This clips the rows to the body. Rows moved up by the scroll vanish at its top edge.
        body.AddComponent<RectMask2D>();

        var rows = new GameObject("Rows");
        rows.transform.SetParent(_body, false);
        _rows = rows.AddComponent<RectTransform>();
        // Rows take the body's width with zero height. Every row is placed down from this top
        // edge, and SetScroll moves it.
        _rows.anchorMin = TopLeft;
        _rows.anchorMax = Vector2.one;
        _rows.pivot = TopLeft;
        _rows.offsetMin = Vector2.zero;
        _rows.offsetMax = Vector2.zero;

        // The track, beside the content and not inside the rows, so that its width does not fall off every row.
        // Drawn before the rest, so that the text and the highlight are not hidden behind it.
        var scroll = MenuStyle.MakeImage(_content, "ScrollBar", MenuStyle.ScrollBarPicture, MenuStyle.ScrollBar);
        _scrollBar = scroll.rectTransform;
        // The bar is anchored on the content's right edge and offset outward from 10 to 26, with
        // the same height as the body.
        _scrollBar.anchorMin = new Vector2(1f, 0f);
        _scrollBar.anchorMax = Vector2.one;
        _scrollBar.pivot = TopLeft;
        _scrollBar.offsetMin = new Vector2(ScrollBarGap, AnswerHeight);
        _scrollBar.offsetMax = new Vector2(ScrollBarGap + ScrollBarWidth, -BodyTop);

        var handle = MenuStyle.MakeImage(_scrollBar, "Handle", MenuStyle.ScrollHandlePicture, Color.white);
        _scrollHandle = handle.rectTransform;
        // The bar stays hidden until SetScroll finds the rows taller than the body.
        scroll.gameObject.SetActive(false);

        // The divider right under the tab bar, as the one every other tab has.
        var line = MenuStyle.MakeImage(_content, "Line", MenuStyle.DividerPicture, Color.white);
        // The divider sits 49 down, 12 high, under the page bar.
        Put(line.rectTransform, 0, PageBarHeight, ContentWidth, PageBarLineHeight);

        // MakeText clones this for every text on the page.
        _textTemplate = textTemplate.gameObject;

        _answer = MakeText(_content, RowFontSize, TrophyColor, TextAlignmentOptions.Midline);
        var answerRect = _answer.rectTransform;
        answerRect.anchorMin = Vector2.zero;
        answerRect.anchorMax = new Vector2(1f, 0f);
        answerRect.pivot = Vector2.zero;
        answerRect.offsetMin = Vector2.zero;
        answerRect.offsetMax = new Vector2(0f, AnswerHeight);

        // The controller's buttons, in the top right corner, the console's way.
        _keys = new KeyHints(_content, Hints, SmallFontSize, TextColor, DimColor,
            parent => MakeText(parent, SmallFontSize, DimColor, TextAlignmentOptions.MidlineLeft));
        _keys.Rect.anchorMin = _keys.Rect.anchorMax = Vector2.one;
        _keys.Rect.pivot = Vector2.one;
        // The hints are right-aligned and centred vertically in the 49 high page bar.
        _keys.Rect.anchoredPosition = new Vector2(0f, -(PageBarHeight - _keys.Height) / 2f);
        _keys.Root.SetActive(false);

        // The frame and the lit button belonged to the page just destroyed.
        _focusFrame = null;
        _lit = null;

        _page.SetActive(false);
        // This forces a draw on the first Update after the page is opened.
        _drawnKey = null;
    }

    /// <summary>Shows the controls in the corner while the controller is used.</summary>
    private static void ShowKeys()
    {
        // SetActive is called only when controller use changes.
        if (_keys.Root.activeSelf != Pad.InUse) _keys.Root.SetActive(Pad.InUse);
        if (!Pad.InUse) return;

        bool polish = BaitState.IsPolish;

        _keys.Set(PageBackHint, Pad.PictureOf(PadButton.LeftTrigger), Pad.LabelOf(PadButton.LeftTrigger), null);
        _keys.Set(PageOnHint, Pad.PictureOf(PadButton.RightTrigger), Pad.LabelOf(PadButton.RightTrigger),
            polish ? "strona" : "page");

        // The move and press hints show only when there is something to press. The scroll hint
        // shows only when the rows overflow the body.
        bool canMove = Pressables.Count > 0;
        _keys.Set(MoveHint, canMove ? Pad.DpadPicture : null, canMove ? "D-pad" : null,
            canMove ? (polish ? "wybór" : "move") : null);
        _keys.Set(PressHint, canMove ? Pad.PictureOf(PadButton.South) : null, canMove ? Pad.LabelOf(PadButton.South) : null,
            canMove ? (polish ? "naciśnij" : "press") : null);

        bool scrolls = _rowsHeight > _body.rect.height;
        _keys.Set(ScrollHint, scrolls ? Pad.RightStickPicture : null, scrolls ? "R" : null,
            scrolls ? (polish ? "przewijanie" : "scroll") : null);
        _keys.Layout();
    }

    /// <summary>The views of the other tabs, as opposed to the page and the panel of the tab entry.</summary>
    private static bool IsGameView(Transform view) =>
        view.gameObject != _page && !_page.transform.IsChildOf(view);

    /// <summary>Takes the open view off, so that it is gone rather than under ours.</summary>
    private static void HideGameViews()
    {
        // Nothing is hidden while ViewParent is missing.
        var views = _menu.ViewParent;
        if (views == null) return;

        for (int i = 0; i < views.childCount; i++)
        {
            var view = views.GetChild(i);
            // Only active views are taken off and remembered, so ShowGameViews puts back just
            // those.
            if (!IsGameView(view) || !view.gameObject.activeSelf) continue;

            view.gameObject.SetActive(false);
            HiddenViews.Add(view.gameObject);
        }
    }

    /// <summary>
    /// Puts the game's views back when ours is closed, unless the game has already
    /// shown one of its own.
    /// </summary>
    private static void ShowGameViews()
    {
        // _menu may already be gone when this runs from Close.
        var views = _menu == null ? null : _menu.ViewParent;

        // the game's own panel is up again, so do not put our copies back under it
        bool theirs = false;
        if (views != null)
            for (int i = 0; i < views.childCount; i++)
                if (IsGameView(views.GetChild(i)) && views.GetChild(i).gameObject.activeSelf) theirs = true;

        if (!theirs)
        {
            foreach (var view in HiddenViews)
                if (view != null) view.SetActive(true);
        }

        // The list is cleared either way, so an old view is never put back on a later close.
        HiddenViews.Clear();
    }

    private static void Open()
    {
        // This does nothing before the page is built or after a failure.
        if (_failed || _page == null) return;

        _open = true;
        // This cancels a colour hand-back still due from a recent close.
        _relightAtFrame = -1;
        _nextRefresh = 0; // reasked rather than shown from the last time, as the numbers move on their own

        // This forces a draw on the next Update.
        _drawnKey = null;
        _page.SetActive(true);
        _page.transform.SetAsLastSibling(); // in front of the panel of the tab entry, which stays where it is
    }

    private static void Close()
    {
        // This also runs from every game tab's click, so it must do nothing when ours is not open.
        if (!_open) return;
        _open = false;

        if (_page != null) _page.SetActive(false);
        if (_page != null) ShowGameViews();
        // BeforeDraw gives the tabs their own colours back two frames on.
        if (_menu != null && _tab != null) _relightAtFrame = Time.frameCount + FramesToNewChoice;
    }

    /// <summary>
    /// This is here rather than in Update: the tab row draws itself in its own late
    /// update, and does not get back to the tabs whose forced selection changed after it.
    /// </summary>
    public static void BeforeDraw()
    {
        if (_failed || _menu == null || _tab == null) return;

        long started = Probe.FrameTimings.Start();
        try
        {
            if (_open)
            {
                // While open, this runs every frame: ours is coloured as chosen and every other
                // tab as not, over the tab row's own colouring.
                ColourTabAs(_tab, true);
                foreach (var entry in _tabs.GetComponentsInChildren<ProjectMUI.FullscreenMenu_OuterTabEntry>(true))
                    if (entry.gameObject != _tab) ColourTabAs(entry.gameObject, false);
            }
            else
            {
                // While closed, any forced selection or highlight on our tab is cleared, so it is
                // not drawn as chosen.
                var button = _tab.GetComponent<ProjectMUI.SimpleStunButton>();
                if (button != null && button.ForceSelect) button.ForceSelect = false;
                if (button != null && button.ForceHighlight) button.ForceHighlight = false;
            }

            // The colours go back to the menu's choice a couple of frames after closing, so that
            // the tab row's own drawing right after a click has settled by then.
            if (!_open && _relightAtFrame >= 0 && Time.frameCount >= _relightAtFrame)
            {
                _relightAtFrame = -1;
                ColourTabAs(_tab, false);

                foreach (var entry in _tabs.GetComponentsInChildren<ProjectMUI.FullscreenMenu_OuterTabEntry>(true))
                    if (entry.gameObject != _tab) ColourTabAs(entry.gameObject, IsChosenByGame(entry));
            }
        }
        catch (Exception e)
        {
            // A failure here turns the whole tab off, Update included.
            _failed = true;
            Plugin.Logger.LogError($"Fishing tab failed while colouring the tabs: {e}");
        }
        finally { Probe.FrameTimings.Stop("tab colours", started); }
    }

    /// <summary>Whether the menu itself has chosen the tab.</summary>
    private static bool IsChosenByGame(ProjectMUI.FullscreenMenu_OuterTabEntry entry)
    {
        var button = entry.GetComponent<ProjectMUI.SimpleStunButton>();
        return button != null && (button.ForceSelect || button.ForceHighlight);
    }

    /// <summary>
    /// Never sets the normal colour, which is what the NORMAL state shows from, so
    /// it would override what the menu has settled it to.
    /// </summary>
    private static void ColourTabAs(GameObject tab, bool chosen)
    {
        var button = tab.GetComponent<ProjectMUI.SimpleStunButton>();
        if (button == null || button.TargetSettings == null) return;

        foreach (ProjectMUI.ButtonTarget target in button.TargetSettings)
        {
            if (target == null || !target.Enabled || target.Transition != ProjectMUI.Transition.ColorTint ||
                target.GraphicTargets == null) continue;

            var colors = target.Colors;
            // This is the same tint a colour-tint transition gives, the chosen or normal colour
            // times the multiplier, set straight on each graphic's canvas renderer.
            var shade = (chosen ? colors.selectedColor : colors.normalColor) * colors.colorMultiplier;

            foreach (Graphic graphic in target.GraphicTargets)
                if (graphic != null) graphic.canvasRenderer.SetColor(shade);
        }
    }

    /// <summary>
    /// Runs instead of part of GamepadTabOuterNavigationOffset. Going out of the tab
    /// with one of the shoulder buttons hands the panel back to the menu, as does
    /// moving the highlight to another of the tabs, whichever way that happens.
    /// </summary>
    /// <returns>The tab for the drawing to use in place of the read one, or -1 for none.</returns>
    public static int BeforeGameTabStep(ProjectMUI.FullscreenMenuMapper mapper, int offset, out bool goOn)
    {
        goOn = true;
        // NoTab tells AfterGameTabStep there is nothing to check.
        if (_failed || _tab == null || offset == 0) return NoTab;

        // The same move can be asked for twice in one frame; only the first is taken.
        if (Time.frameCount == _tabStepFrame) { goOn = false; return NoTab; }
        _tabStepFrame = Time.frameCount;

        // While closed, the current tab is handed on, so AfterGameTabStep can tell whether the
        // step crossed onto ours.
        if (!_open) return mapper._SelectedOuterTab;

        Close();
        // This sets the tab on the far side, so the game's own step lands next to ours. Stepping
        // on sets 4 and the step gives 5; stepping back sets 5 and the step gives 4.
        mapper._SelectedOuterTab = offset > 0 ? GameTabBeforeOurs : GameTabAfterOurs;
        return NoTab;
    }

    /// <summary>Opens the panel again, if the move was the one onto our tab.</summary>
    public static void AfterGameTabStep(ProjectMUI.FullscreenMenuMapper mapper, int offset, int from)
    {
        if (from == NoTab || _failed || _tab == null) return;

        int to = mapper._SelectedOuterTab;
        // A step on from 4 or before to 5 or after, or the same back the other way, passed the
        // place of ours, so ours is opened.
        bool step = offset > 0 ? from <= GameTabBeforeOurs && to >= GameTabAfterOurs
                               : from >= GameTabAfterOurs && to <= GameTabBeforeOurs;
        if (step) Open();
    }

    /// <summary>
    /// The whole page is put together again, from the data the server has said so far.
    /// </summary>
    private static void Draw()
    {
        // The frame is a child of the rows it is highlighting, and the rows are about to be destroyed.
        if (_focusFrame != null) _focusFrame.transform.SetParent(_rows, false);

        // Destroy takes effect at the end of the frame. The lists are cleared at once so that
        // nothing refers to the old pieces.
        foreach (var piece in Drawn) UnityEngine.Object.Destroy(piece);
        Drawn.Clear();
        Pressables.Clear();

        bool polish = BaitState.IsPolish;

        // This is checked only once the server's page list is known. Before that, the choice is
        // kept.
        if (_pageShown != null && PageState.HasData && !PageState.Pages.Contains(_pageShown))
            _pageShown = null; // the page is no longer there

        DrawPageBar(polish);
        _rowsHeight = _pageShown == null
            ? DrawCodex(polish)
            : DrawServerPage(_pageShown);

        // The answer line is used on server pages only.
        _answer.text = _pageShown == null ? string.Empty : PageState.Answer ?? string.Empty;
        // The scroll is applied again so it fits the new height. A shorter page pulls it back into
        // range.
        SetScroll(_scroll);
    }

    private static void DrawPageBar(bool polish)
    {
        // Index 0 is the codex, held as null. The server's pages follow in the server's order.
        var pages = new List<string?> { null };
        pages.AddRange(PageState.Pages);

        for (int i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var label = page ?? (polish ? "Kodeks" : "Codex");
            // Choosing a page changes the draw key, so the next Update redraws it from the top.
            Action onClick = () => { _pageShown = page; _scroll = 0; };

            var button = MenuStyle.MakeTab(_content, label, page == _pageShown, onClick)
                         ?? MakeButton(_content, label, RowFontSize, page == _pageShown, onClick);
            // The buttons are 204 apart: the codex at 0, the first server page at 204, the next at
            // 408.
            Put(button.GetComponent<RectTransform>(), i * (PageButtonWidth + PageButtonGap), 0, PageButtonWidth, PageBarHeight);
            Drawn.Add(button);
        }
    }

    private static float DrawCodex(bool polish)
    {
        if (!CodexState.HasData) return DrawNote(polish ? "Pytam serwer..." : "Asking the server...");

        // The region name is matched ignoring case, and the last match wins. With no match, the
        // first region is taken.
        CodexRegionEntry? selected = null;
        foreach (var region in CodexState.Regions)
            if (string.Equals(region.Biome, _region, StringComparison.OrdinalIgnoreCase)) selected = region;

        if (selected == null && CodexState.Regions.Count > 0) selected = CodexState.Regions[0];
        // The region is stored back, so the draw key names the region actually shown.
        _region = selected?.Biome;

        if (selected == null) return DrawNote(polish ? "Serwer nie ma tabel połowów." : "The server has no catch tables.");

        for (int i = 0; i < CodexState.Regions.Count; i++)
            Drawn.Add(MakeRegionRow(CodexState.Regions[i], i, CodexState.Regions[i].Biome == _region));

        var shownRegion = selected.Value;

        // Which biome, and how it is going: what completing it comes to, as the rows would not say it for themselves.
        const float table = RegionWidth + ColumnGap;
        string status = shownRegion.Complete
            ? (polish ? $"komplet: +{shownRegion.BonusPoints} do jakości połowu w tym regionie"
                      : $"complete: +{shownRegion.BonusPoints} catch quality in this region")
            : (polish ? $"komplet (bez legendarnej ryby) da +{shownRegion.BonusPoints} do jakości"
                      : $"completing it (but for the Legendary fish) gives +{shownRegion.BonusPoints} quality");

        var heading = MakeText(_rows, TitleFontSize, HeadingColor, TextAlignmentOptions.MidlineLeft, spacing: 4f);
        heading.text = $"{shownRegion.Name}  <color=#{ColorUtility.ToHtmlStringRGB(shownRegion.Complete ? TrophyColor : DimColor)}>" +
                       $"{shownRegion.Known}/{shownRegion.Total}</color>" +
                       $"  <size={SmallFontSize}><color=#{ColorUtility.ToHtmlStringRGB(DimColor)}>{status}</color></size>";
        heading.richText = true;
        Put(heading.rectTransform, table + RowPadding, 0, ContentWidth - table - RowPadding, TitleHeight - RowGap);
        Drawn.Add(heading.gameObject);

        var tableRule = MenuStyle.MakeImage(_rows, "Line", MenuStyle.ThinDividerPicture, MenuStyle.ThinDivider);
        Put(tableRule.rectTransform, table, TitleHeight - RowGap, ContentWidth - table, ThinLineHeight);
        Drawn.Add(tableRule.gameObject);

        Drawn.Add(MakeHeaderRow(polish));

        var fish = CodexState.FishOf(shownRegion.Biome);
        // Fish rows start under the title and the header, at 44 + 30 = 74.
        float rowTop = TitleHeight + HeaderHeight;
        foreach (var entry in fish)
        {
            Drawn.Add(MakeFishRow(entry, rowTop, out float height));
            rowTop += height;
        }

        // The rows' height is the taller of the fish rows and the region list. For example, 8
        // regions reach 44 + 8 × 52 = 460.
        return Math.Max(rowTop, TitleHeight + CodexState.Regions.Count * RegionRowHeight);
    }

    /// <summary>One line, where a page has no layout.</summary>
    private static float DrawNote(string text)
    {
        var note = MakeText(_rows, RowFontSize, DimColor, TextAlignmentOptions.MidlineLeft);
        note.text = text;
        Put(note.rectTransform, 0, 0, ContentWidth, FishRowHeight);
        Drawn.Add(note.gameObject);
        return FishRowHeight;
    }

    /// <summary>A button per region of the table, with how much of it the player has caught.</summary>
    private static GameObject MakeRegionRow(CodexRegionEntry region, int index, bool selected)
    {
        string biome = region.Biome;
        Action onClick = () => _region = biome;

        var row = MakeRowButton(_rows, selected, onClick);
        // Region buttons stack under the title. The third, at index 2, sits at 44 + 2 × 52 = 148.
        float top = TitleHeight + index * RegionRowHeight;
        Put(row.GetComponent<RectTransform>(), 0, top, RegionWidth, RegionRowHeight - RowGap);
        // The height includes the 4 gap, so scrolling to the row shows the whole step.
        Pressables.Add(new Pressable { Rect = row.GetComponent<RectTransform>(), Top = top, Height = RegionRowHeight, Press = onClick });

        var name = MakeText(row.transform, RowFontSize, TextColor, TextAlignmentOptions.MidlineLeft);
        name.text = region.Name;
        // The name gets 290. The rest, 400 − 290 − 12 = 98, is for the known/total count.
        Put(name.rectTransform, RowPadding, 0, 290f, RegionRowHeight - RowGap);

        var share = MakeText(row.transform, RowFontSize, region.Complete ? TrophyColor : DimColor, TextAlignmentOptions.MidlineRight);
        share.text = $"{region.Known}/{region.Total}";
        Put(share.rectTransform, 290f, 0, RegionWidth - 290f - RowPadding, RegionRowHeight - RowGap);

        return row;
    }

    /// <summary>
    /// The names of the columns: numbers down columns of their own, so that the ones of a row line up.
    /// </summary>
    private static GameObject MakeHeaderRow(bool polish)
    {
        const float left = RegionWidth + ColumnGap;
        float width = ContentWidth - left;

        var row = new GameObject("Header");
        row.transform.SetParent(_rows, false);
        Put(row.AddComponent<RectTransform>(), left, TitleHeight, width, HeaderHeight);

        // The columns run from 72: 330 + 140 + 110 + 190 + 170 ends at 1012.
        float x = ColumnsLeft;
        void Name(string text, float columnWidth, TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
        {
            var header = MakeText(row.transform, SmallFontSize, DimColor, alignment);
            header.text = text;
            Put(header.rectTransform, x, 0, columnWidth, HeaderHeight);
            x += columnWidth;
        }

        Name(polish ? "Gatunek" : "Species", NameWidth);
        Name(polish ? "Rzadkość" : "Rarity", RarityWidth);
        Name(polish ? "Połowy" : "Catches", CatchesWidth);
        Name(polish ? "Najlepsza jakość" : "Best quality", BestWidth);
        Name(polish ? "Pierwszy połów" : "First catch", FirstWidth);

        // Over the trophy column, at the right end of the row.
        x = width - TrophyWidth - RowPadding;
        // x is now 1200 − 170 − 12 = 1018, six past the last column. MakeFishRow puts the trophy
        // value at the same place.
        Name(polish ? "Trofeum" : "Trophy", TrophyWidth, TextAlignmentOptions.MidlineRight);

        return row;
    }

    private static GameObject MakeFishRow(CodexFishEntry fish, float top, out float rowHeight)
    {
        bool polish = BaitState.IsPolish;
        const float left = RegionWidth + ColumnGap;
        float width = ContentWidth - left;

        // The way of catching it, where the table has one, goes on a second line under the columns.
        bool hasNeeds = !string.IsNullOrEmpty(fish.Needs);
        const float columnsHeight = FishRowHeight - RowGap;
        // A row is 56 for the columns, or 78 with the way of catching. The height handed back adds
        // the 4 gap.
        float height = columnsHeight + (hasNeeds ? NeedsLineHeight : 0f);

        var holder = MenuStyle.MakeImage(_rows, "Fish", MenuStyle.RowPicture, Color.white); // the slot behind the item's own picture
        var row = holder.gameObject;
        Put(row.GetComponent<RectTransform>(), left, top, width, height);
        rowHeight = height + RowGap;

        // Unknown fish keep their own picture, tinted nearly black.
        MakeIcon(row.transform, fish.Item, IconSize, columnsHeight, fish.IsKnown ? Color.white : UnknownIcon);

        if (hasNeeds)
        {
            var needs = MakeText(row.transform, SmallFontSize, DimColor, TextAlignmentOptions.TopLeft);
            needs.text = (polish ? "Jak złowić: " : "How to catch: ") + fish.Needs;
            // This starts at 52, just under the columns.
            Put(needs.rectTransform, ColumnsLeft, columnsHeight - RowGap, width - ColumnsLeft - RowPadding,
                 NeedsLineHeight);
        }

        // Each column takes its width, so that they line up under the header's names.
        float x = ColumnsLeft;
        void Text(string? text, float columnWidth, float size, Color color)
        {
            var label = MakeText(row.transform, size, color, TextAlignmentOptions.MidlineLeft);
            label.text = text;
            Put(label.rectTransform, x, 0, columnWidth, columnsHeight);
            x += columnWidth;
        }

        var color = fish.IsKnown ? TextColor : DimColor;
        Text(fish.IsKnown ? fish.Name : "???", NameWidth, RowFontSize, color);
        Text(RarityName(fish.Rarity, polish), RarityWidth, SmallFontSize, ColorOf(fish.Rarity));
        Text(fish.IsKnown ? fish.Catches.ToString() : "-", CatchesWidth, RowFontSize, color);
        Text(fish.IsKnown ? fish.BestQuality.ToString() : "-", BestWidth, RowFontSize, color);
        Text(fish.IsKnown ? fish.FirstCaught : "-", FirstWidth, RowFontSize, color);

        // A quality of 0 or less leaves the trophy column empty.
        if (fish.TrophyQuality > 0)
        {
            var trophy = MakeText(row.transform, RowFontSize, TrophyColor, TextAlignmentOptions.MidlineRight);
            trophy.text = fish.TrophyQuality.ToString();
            Put(trophy.rectTransform, width - TrophyWidth - RowPadding, 0, TrophyWidth, columnsHeight);
        }

        return row;
    }

    private static float DrawServerPage(string page)
    {
        float top = 0;
        var rows = PageState.RowsOf(page);
        foreach (var row in rows)
        {
            // Each kind of row adds its own height, gaps included, so top ends as the rows'
            // height.
            switch (row.Style)
            {
                case PageRowStyle.Section:
                    if (top > 0) top += RowPadding; // no space above the first one
                    top += MakeSection(row.First, top);
                    break;

                case PageRowStyle.Level:
                    top += MakeLevel(row, rows, top);
                    break;

                case PageRowStyle.Milestone:
                case PageRowStyle.Crown:
                    top += MakeMilestone(row, top);
                    break;

                default:
                    Drawn.Add(MakeServerRow(row, top, out float height));
                    top += height;
                    break;
            }
        }

        return top;
    }

    /// <summary>The share a text stands for, between 0 and 1; 0 where it is not a number.</summary>
    private static float ShareOf(string? text)
    {
        // A failed parse leaves 0. The text is read with a dot whatever the culture: "0.5" gives
        // 0.5, "1.7" is held at 1, and "-0.2" at 0.
        float.TryParse(text, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out float share);
        return Mathf.Clamp01(share);
    }

    /// <summary>
    /// The level: an orb filled by its share, its title and number, and a bar with a mark
    /// over it for each milestone.
    /// </summary>
    private static float MakeLevel(PageRow level, List<PageRow> rows, float top)
    {
        // On the level row, Button carries the orb's share, Icon the number shown, Second the
        // bar's share and Third the text under the bar.
        var area = MenuStyle.MakeImage(_rows, "Level", MenuStyle.BoxPicture, MenuStyle.Box); // drawn, so that it is cleared with the rows
        Put(area.rectTransform, 0, top, ContentWidth, LevelBoxHeight);
        Drawn.Add(area.gameObject);

        // The orb is left out when the game's picture for it is not found.
        if (MenuStyle.Picture(MenuStyle.OrbPicture) != null)
        {
            // The orb is centred in the box: (112 − 84) / 2 = 14 down from its top.
            const float orbTop = (LevelBoxHeight - LevelOrbSize) / 2;
            var orb = MenuStyle.MakeImage(area.transform, "Orb", MenuStyle.OrbPicture, EmptyOrb);
            Put(orb.rectTransform, LevelOrbLeft, orbTop, LevelOrbSize, LevelOrbSize);

            var filled = MenuStyle.MakeImage(orb.transform, "Filled", MenuStyle.OrbPicture, Color.white);
            filled.type = Image.Type.Filled;
            filled.fillMethod = Image.FillMethod.Vertical;
            filled.fillOrigin = 0;
            filled.fillAmount = ShareOf(level.Button);
            Stretch(filled.rectTransform);
        }

        var caption = MakeText(area.transform, SmallFontSize, DimColor, TextAlignmentOptions.BottomLeft);
        caption.text = level.First;
        Put(caption.rectTransform, LevelLabelLeft, LevelMarksTop, LevelLabelWidth, LevelMarksHeight);

        var number = MakeText(area.transform, MenuStyle.BigValueFontSize, MenuStyle.BrightText, TextAlignmentOptions.TopLeft);
        number.text = level.Icon;
        Put(number.rectTransform, LevelLabelLeft, LevelMarksTop + LevelMarksHeight, LevelLabelWidth, 68f);

        // The bar is 1640 − 300 − 48 = 1292 wide.
        const float barWidth = ContentWidth - LevelBarLeft - LevelBarRight;
        MakeBar(area.transform, level.Second, LevelBarLeft, barWidth, LevelBarTop, BarHeight);

        // A mark over the bar for each milestone, where it falls along the same bar as the progress,
        // so that the player can see how close the next one is.
        foreach (var mark in rows)
        {
            // Every milestone and crown row of the page gets a mark, wherever it stands in the
            // list.
            bool titular = mark.Style == PageRowStyle.Crown;
            if (!titular && mark.Style != PageRowStyle.Milestone) continue;

            var label = MakeText(area.transform, MenuStyle.TierFontSize, titular ? MenuStyle.Gold : MenuStyle.FaintText,
                                 TextAlignmentOptions.Bottom, bold: true);
            label.text = mark.First;
            // Each mark is centred on its share of the bar. A share of 0.5 puts an 80 wide mark at
            // 300 + 646 − 40 = 906.
            Put(label.rectTransform, LevelBarLeft + barWidth * ShareOf(mark.Third) - LevelMarkWidth / 2,
                LevelMarksTop, LevelMarkWidth, LevelMarksHeight);
        }

        var under = MakeText(area.transform, SmallFontSize, TextColor, TextAlignmentOptions.TopLeft);
        under.text = level.Third;
        Put(under.rectTransform, LevelBarLeft, LevelUnderTop, barWidth, LevelUnderHeight);

        // This is the box plus the 12 padding.
        return LevelBoxHeight + RowPadding;
    }

    /// <summary>
    /// A milestone: its tier on the left and what it brings beside it, in gold where it is a crown.
    /// </summary>
    private static float MakeMilestone(PageRow milestone, float top)
    {
        bool titular = milestone.Style == PageRowStyle.Crown;

        var button = MenuStyle.MakeImage(_rows, "Milestone", MenuStyle.ListRowPicture, MenuStyle.ListRow); // drawn, so that it is cleared with the rows
        Drawn.Add(button.gameObject);

        const float textWidth = ContentWidth - MilestoneTierWidth - RowPadding;

        // Grown to fit what it says, so that a long text is not cut off.
        var text = MakeText(button.transform, RowFontSize, titular ? HeadingColor : MenuStyle.FaintText,
                            TextAlignmentOptions.MidlineLeft, wrap: true);
        text.text = milestone.Second ?? string.Empty;
        var wanted = text.GetPreferredValues(text.text, textWidth, 0).y;
        // The height is at least 68, or else the measured text height with 8 above and 8 below.
        float height = Math.Max(MilestoneHeight, wanted + WrappedTextMargin * 2);

        Put(button.rectTransform, 0, top, ContentWidth, height);
        Put(text.rectTransform, MilestoneTierWidth, 0, textWidth, height);

        var tier = MakeText(button.transform, MenuStyle.TierFontSize, titular ? MenuStyle.Gold : MenuStyle.FaintText,
                            TextAlignmentOptions.Midline, bold: true);
        tier.text = milestone.First;
        Put(tier.rectTransform, 0, 0, MilestoneTierWidth, height);

        var rule = MenuStyle.MakeImage(_rows, "Line", MenuStyle.ThinDividerPicture, MenuStyle.ThinDivider);
        // The rule sits one below the row and is 4 high, inside the 6 gap returned below.
        float ruleTop = top + height + 1;
        Put(rule.rectTransform, 0, ruleTop, ContentWidth, ThinLineHeight);
        Drawn.Add(rule.gameObject);

        return height + MilestoneGap;
    }

    private static GameObject MakeServerRow(PageRow row, float top, out float rowHeight)
    {
        var holder = MenuStyle.MakeImage(_rows, "Row", MenuStyle.RowPicture, Color.white); // the slot behind the picture
        var panel = holder.gameObject;

        bool hasButton = !string.IsNullOrEmpty(row.Button);
        bool bar = row.Style == PageRowStyle.Bar;
        // The third column gets whatever is left of 1640 after the first two: 656 without a
        // button, 464 with one.
        float thirdWidth = ContentWidth - ColumnsLeft - ServerFirstWidth - ServerSecondWidth - RowPadding
                           - (hasButton ? ServerButtonWidth + RowPadding : 0);
        // A row with only a first text and no bar is drawn as one wide cell.
        bool solid = !bar && string.IsNullOrEmpty(row.Second) && string.IsNullOrEmpty(row.Third);

        var texts = new List<(TextMeshProUGUI text, float left, float width)>();
        float cursor = ColumnsLeft, tallest = 0;
        void Text(string? text, float columnWidth, Color color)
        {
            float width = columnWidth - RowPadding;
            var label = MakeText(panel.transform, RowFontSize, color, TextAlignmentOptions.MidlineLeft, wrap: true);
            label.text = text ?? string.Empty;

            // As many lines as the text takes, and the row as tall as its tallest cell.
            tallest = Math.Max(tallest, label.GetPreferredValues(label.text, width, 0).y);
            texts.Add((label, cursor, width));
            cursor += columnWidth;
        }

        // A lone text takes the width of all three columns.
        Text(row.First, solid ? ServerFirstWidth + ServerSecondWidth + thirdWidth : ServerFirstWidth, TextColor);
        float second = cursor;
        // In a bar row the second column holds the bar, not text. The bar is drawn below once the
        // height is known.
        if (bar) cursor += ServerSecondWidth;
        else if (!solid) Text(row.Second, ServerSecondWidth, TextColor);
        if (!solid) Text(row.Third, thirdWidth, DimColor);

        // The height is at least 48, or else the tallest cell with 8 above and 8 below.
        float height = Math.Max(ServerRowHeight - RowGap, tallest + WrappedTextMargin * 2);
        rowHeight = height + RowGap;
        Put(panel.GetComponent<RectTransform>(), 0, top, ContentWidth, height);
        foreach (var (cell, cellLeft, cellWidth) in texts) Put(cell.rectTransform, cellLeft, 0, cellWidth, height);

        if (!string.IsNullOrEmpty(row.Icon))
            MakeIcon(panel.transform, row.Icon, ServerIconSize, height, Color.white);

        if (bar) MakeBar(panel.transform, row.Second, second, ServerSecondWidth - RowPadding,
                           (height - BarHeight) / 2, BarHeight);

        // The button, for what the server can be asked to do about the row: cancel an attempt, discard an item.
        if (hasButton)
        {
            var pressed = row;
            // The page is asked for again 0.4 seconds after the press, so the server's answer
            // shows soon.
            Action onClick = () => { PageState.Press(pressed); _nextRefresh = Time.unscaledTime + RefreshAfterPressSeconds; };

            var button = MenuStyle.MakeButton(panel.transform, row.Button, onClick)
                         ?? MakeButton(panel.transform, row.Button, RowFontSize, false, onClick,
                                       ButtonIdle, ButtonHovered, ButtonPressed);
            Put(button.GetComponent<RectTransform>(), ContentWidth - ServerButtonWidth - RowPadding,
                 (height - ServerButtonHeight) / 2, ServerButtonWidth, ServerButtonHeight);
            // This uses the row's top and full step, so scrolling to the button shows the whole
            // row.
            Pressables.Add(new Pressable { Rect = button.GetComponent<RectTransform>(), Top = top, Height = rowHeight, Press = onClick });
        }

        return panel;
    }

    /// <summary>A progress bar, filled to the share the text stands for.</summary>
    private static void MakeBar(Transform row, string? share, float left, float width, float top, float height)
    {
        // A fixed colour where there is none from the game either, as it may not have the same sprites.
        var frame = MenuStyle.MakeImage(row, "Bar", MenuStyle.BarEmptyPicture,
                                        MenuStyle.Picture(MenuStyle.BarEmptyPicture) == null ? BarBack : Color.white);
        Put(frame.rectTransform, left, top, width, height);

        // With the game's fill picture, the fill is cut by fillAmount. Without it, a flat colour
        // is sized to the share.
        bool theirs = MenuStyle.Picture(MenuStyle.BarFillPicture) != null;
        var fill = MenuStyle.MakeImage(frame.transform, "Fill", MenuStyle.BarFillPicture,
                                       theirs ? Color.white : BarFill);
        float value = ShareOf(share);

        if (theirs)
        {
            // Filled, so that the part showing is theirs: stretched, the ends of it would be stretched along with it.
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = 0;
            fill.fillAmount = value;
            Put(fill.rectTransform, BarInset, BarInset, width - (BarInset * 2), height - (BarInset * 2));
        }
        else
        {
            // The width is scaled by the share. On a 100 wide bar, 0.25 fills 24, which is the 96
            // inside the 2 insets times 0.25.
            Put(fill.rectTransform, BarInset, BarInset, (width - (BarInset * 2)) * value, height - (BarInset * 2));
        }
    }

    /// <summary>The mouse wheel moves the page.</summary>
    private static void Scroll()
    {
        float delta = Input.mouseScrollDelta.y;
        // Wheel up gives a positive delta and moves the rows back toward the top, 90 per notch.
        if (delta != 0) SetScroll(_scroll - delta * ScrollPerNotch);
    }

    /// <summary>The controller: closing, the menu's tabs, the pages, scrolling and the buttons of the page.</summary>
    private static void UseController()
    {
        // Closing ends the frame's input, and nothing else is read.
        if (Pad.Pressed(PadClose)) { Close(); return; }

        // Shoulder buttons move between the menu's tabs, as they do on the game's own.
        int offset = (Pad.Pressed(PadGameTabNext) ? TabStepOn : 0) + (Pad.Pressed(PadGameTabPrevious) ? TabStepBack : 0);
        if (offset != 0)
        {
            // The step goes through the game's own navigation, so BeforeGameTabStep and
            // AfterGameTabStep run for it too.
            BaitState.World.GetExistingSystemManaged<ProjectMUI.FullscreenMenuMapper>()
                     ?.GamepadTabOuterNavigationOffset(offset);
            return;
        }

        // Triggers switch between the pages, as the shoulder buttons move between the tabs.
        int page = (Pad.Pressed(PadPageNext) ? 1 : 0) - (Pad.Pressed(PadPagePrevious) ? 1 : 0);
        if (page != 0)
        {
            var pages = new List<string?> { null };
            pages.AddRange(PageState.Pages);

            // The pages are clamped, not wrapped. A page no longer listed counts as index -1, so
            // stepping on from it goes to the codex.
            _pageShown = pages[Mathf.Clamp(pages.IndexOf(_pageShown) + page, 0, pages.Count - 1)];
            _scroll = 0;
            // The highlight goes back to the first button of the new page.
            _focus = 0;
            return;
        }

        int stick = Pad.RightStickVertical();
        // The scroll is scaled by frame time: 900 per second for each unit the stick reports.
        if (stick != 0) SetScroll(_scroll - stick * PadScrollPerSecond * Time.unscaledDeltaTime);

        // The D-pad moves the highlight between the buttons, which is where the codex is opened for a biome
        // and where the buttons of a page of the server's are.
        int move = (Pad.Pressed(PadMoveDown) ? 1 : 0) - (Pad.Pressed(PadMoveUp) ? 1 : 0);
        if (Pressables.Count > 0)
        {
            // The focus is clamped every frame, which also pulls it back in when a redraw leaves
            // fewer buttons.
            _focus = Mathf.Clamp(_focus + move, 0, Pressables.Count - 1);
            var current = Pressables[_focus];
            if (move != 0)
            {
                // Scrolled into sight, where the highlight has moved past an edge.
                if (current.Top < _scroll) SetScroll(current.Top);
                else if (current.Top + current.Height > _scroll + _body.rect.height) SetScroll(current.Top + current.Height - _body.rect.height);
            }

            if (Pad.Pressed(PadPress)) current.Press();
        }

        ShowFocus();
        ShowKeys();
    }

    private static void ShowFocus()
    {
        // _focus is checked against the count again, since Draw may have left fewer buttons.
        var current = Pad.InUse && Pressables.Count > 0 && _focus < Pressables.Count ? Pressables[_focus].Rect : null;
        var lit = current == null ? null : current.GetComponent<ProjectMUI.SimpleStunButton>();

        // Only the one the controller is on keeps its forced highlight.
        if (_lit != lit)
        {
            if (_lit != null) _lit.ForceHighlight = false;
            _lit = lit;
        }

        if (_lit != null && !_lit.ForceHighlight) _lit.ForceHighlight = true;

        if (current == null)
        {
            if (_focusFrame != null && _focusFrame.activeSelf) _focusFrame.SetActive(false);
            return;
        }

        if (_focusFrame == null)
        {
            // The light is made once under the rows, then moved under whichever button has focus.
            _focusLight = MenuStyle.MakeImage(_rows, "Focus", null, FocusLight);
            _focusFrame = _focusLight.gameObject;
        }

        if (_focusFrame.transform.parent != current)
        {
            _focusFrame.transform.SetParent(current, false);
            Stretch(_focusFrame.GetComponent<RectTransform>());
            // It goes last, so the light is drawn over the button.
            _focusFrame.transform.SetAsLastSibling();
        }

        // Where the game's own button lights itself, the light stays clear.
        _focusLight.color = _lit != null ? Color.clear : FocusLight;
        if (!_focusFrame.activeSelf) _focusFrame.SetActive(true);
    }

    /// <summary>Moves the rows to the scroll, kept within what can be scrolled, and fits the scroll bar to it.</summary>
    private static void SetScroll(float scroll)
    {
        // When the rows fit, overflow is 0 and holds the scroll at 0.
        float overflow = Math.Max(0, _rowsHeight - _body.rect.height);
        _scroll = Mathf.Clamp(scroll, 0, overflow);
        // A positive y moves the top-anchored rows up, showing what is further down.
        _rows.anchoredPosition = new Vector2(0, _scroll);

        if (_scrollBar == null) return;
        bool shown = overflow > 0;
        if (_scrollBar.gameObject.activeSelf != shown) _scrollBar.gameObject.SetActive(shown);
        if (!shown) return;

        // As long as the part the content is cut to, and as far down the track as the content is down.
        float track = _scrollBar.rect.height;
        // For example, with a track of 500, a body of 500 and rows of 1000, the handle is 250,
        // placed at (500 − 250) × scroll / 500.
        float handle = Math.Max(ScrollHandleMinHeight, track * _body.rect.height / _rowsHeight);
        Put(_scrollHandle, 0, (track - handle) * (_scroll / overflow), ScrollBarWidth, handle);
    }

    /// <summary>
    /// Anything not listed, Common included, gets the common colour.
    /// </summary>
    private static Color ColorOf(FishRarity rarity) => rarity switch
    {
        FishRarity.Uncommon => UncommonColor,
        FishRarity.Rare => RareColor,
        FishRarity.Legendary => LegendaryColor,
        _ => CommonColor,
    };

    /// <summary>
    /// The English names come straight from the enum.
    /// </summary>
    private static string RarityName(FishRarity rarity, bool polish) => polish
        ? rarity switch { FishRarity.Uncommon => "Niezwykła", FishRarity.Rare => "Rzadka", FishRarity.Legendary => "Legendarna", _ => "Pospolita" }
        : rarity.ToString();

    /// <summary>
    /// An item's own picture, tinted by the colour given, so that an undiscovered fish
    /// can be blacked out without losing its silhouette.
    /// </summary>
    private static void MakeIcon(Transform row, string item, float size, float rowHeight, Color color)
    {
        var holder = new GameObject("Icon");
        holder.transform.SetParent(row, false);

        var image = holder.AddComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        image.sprite = BaitState.IconOfItem(item);
        // With no picture found, the image is turned off rather than drawn as a plain block.
        image.enabled = image.sprite != null;
        image.color = color;

        // The icon is centred in the 48 wide slot after the 12 padding, so a 40 icon sits at 16.
        // It is also centred in the row's height.
        Put(holder.GetComponent<RectTransform>(), RowPadding + (IconSize - size) / 2, (rowHeight - size) / 2, size, size);
    }

    /// <summary>
    /// A row of the codex's region list: the game's slot picture, made into a button.
    /// </summary>
    private static GameObject MakeRowButton(Transform parent, bool selected, Action onClick)
    {
        var row = MenuStyle.MakeImage(parent, "Button", MenuStyle.RowPicture, Color.white);
        row.raycastTarget = true;
        var button = row.gameObject.AddComponent<Button>();
        button.targetGraphic = row;

        // A tint over the picture for the states; the chosen row stays at full brightness.
        var colors = button.colors;
        colors.normalColor = selected ? Color.white : RowButtonIdle;
        // A selected row gets the idle colour too, so a clicked row does not stay lit after the
        // click.
        colors.selectedColor = colors.normalColor;
        colors.highlightedColor = Color.white;
        colors.pressedColor = RowButtonPressed;
        // With no fade, the state colours change at once.
        colors.fadeDuration = 0;
        button.colors = colors;
        row.canvasRenderer.SetColor(colors.normalColor);

        button.onClick.AddListener(onClick);

        if (selected)
        {
            var frame = MenuStyle.MakeImage(row.transform, "Frame", MenuStyle.RowFramePicture, Color.white);
            Stretch(frame.rectTransform);
        }

        return row.gameObject;
    }

    /// <summary>A heading across the page, with the game's divider under it.</summary>
    private static float MakeSection(string text, float top)
    {
        var section = MakeText(_rows, TitleFontSize, HeadingColor, TextAlignmentOptions.Bottom, spacing: 4f);
        section.text = text;
        Put(section.rectTransform, 0, top, ContentWidth, ServerHeadingHeight - SectionLineHeight);
        Drawn.Add(section.gameObject);

        var rule = MenuStyle.MakeImage(_rows, "Line", MenuStyle.DividerPicture, Color.white);
        // The divider is 900 wide and centred, (1640 − 900) / 2 = 370 from the left, under the 34
        // high heading.
        Put(rule.rectTransform, (ContentWidth - SectionLineWidth) / 2, top + ServerHeadingHeight - SectionLineHeight,
            SectionLineWidth, SectionLineHeight);
        Drawn.Add(rule.gameObject);

        // This is 46 plus the 4 gap. DrawServerPage adds 12 more above every section but the
        // first.
        return ServerHeadingHeight + RowGap;
    }

    /// <summary>
    /// A button with the console's hover and press behind it, drawn with our own plain pictures.
    /// </summary>
    private static GameObject MakeButton(Transform parent, string? label, float fontSize, bool selected, Action onClick,
                              Color? idle = null, Color? hovered = null, Color? pressed = null)
    {
        var holder = new GameObject("Button");
        holder.transform.SetParent(parent, false);

        // A plain block, so that the Button's tint is what is seen: the picture would carry its own colour with it.
        var background = holder.AddComponent<Image>();
        background.color = Color.white;

        var button = holder.AddComponent<Button>();
        button.targetGraphic = background;

        var colors = button.colors;
        colors.normalColor = selected ? SelectedRow : idle ?? RowIdle;
        colors.selectedColor = colors.normalColor;
        colors.highlightedColor = selected ? SelectedRow : hovered ?? RowHovered;
        colors.pressedColor = pressed ?? RowPressed;
        colors.fadeDuration = 0;
        button.colors = colors;
        background.canvasRenderer.SetColor(colors.normalColor); // else the Button gives it the highlight colour straight away

        button.onClick.AddListener(onClick);

        if (label != null)
        {
            var text = MakeText(holder.transform, fontSize, TextColor, TextAlignmentOptions.Midline);
            text.text = label;
            Stretch(text.rectTransform);
        }

        return holder;
    }

    private static TextMeshProUGUI MakeText(Transform parent, float size, Color color, TextAlignmentOptions alignment,
                                 bool wrap = false, float spacing = 2f, bool bold = false)
    {
        // A clone of the tab's own text, rather than a new one: the font and the material
        // of a text are its own, and a component's of the system's own.
        var target = UnityEngine.Object.Instantiate(_textTemplate, parent);
        target.name = "Text";
        target.SetActive(true);
        DropComponents(target);

        // Children of the template's own, if it has any.
        for (int i = target.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(target.transform.GetChild(i).gameObject);

        var ownLayout = target.GetComponent<LayoutElement>();
        if (ownLayout != null) UnityEngine.Object.Destroy(ownLayout);

        var text = target.GetComponent<TextMeshProUGUI>();

        // Measured down to the fitting text size on every frame where it changes,
        // which is most frames of a scroll through the window list.
        text.enableAutoSizing = false;
        text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        text.characterSpacing = spacing;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.enableWordWrapping = wrap;
        // Wrapped texts overflow, so their measured height shows in full. Single lines end in an
        // ellipsis.
        text.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        // The text is cleared so a clone never shows the tab's own word.
        text.text = string.Empty;

        return text;
    }

    /// <summary>The template's own localization and accessibility components, which poison the text that is set by hand.</summary>
    private static void DropComponents(GameObject target)
    {
        foreach (var component in target.GetComponents<MonoBehaviour>())
        {
            if (component == null) continue;

            // Looked up by the Il2Cpp type's name, as the managed type of the wrapper does not tell them apart.
            string name = ((Il2CppSystem.Object)component).GetIl2CppType().Name;
            if (Array.IndexOf(ComponentsToDrop, name) >= 0) UnityEngine.Object.Destroy(component);
        }
    }

    /// <summary>Places a rect by its top left corner, measured down from the top left of its parent.</summary>
    private static void Put(RectTransform rect, float left, float top, float width, float height)
    {
        rect.anchorMin = TopLeft;
        rect.anchorMax = TopLeft;
        rect.pivot = TopLeft;
        // Unity's y grows upward, so top is given negated.
        rect.anchoredPosition = new Vector2(left, -top);
        rect.sizeDelta = new Vector2(width, height);
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// This is a D-pad stop. Top and Height are in the rows' coordinates, measured down from their
    /// top, as _scroll is.
    /// </summary>
    private sealed class Pressable
    {
        public RectTransform Rect = null!;
        public float Top;
        public float Height;
        public Action Press = null!;
    }
}
