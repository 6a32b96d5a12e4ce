/*
 * Runs the client side of the haul minigame and draws its panel on the bait HUD canvas. Start
 * builds a HaulGame from the server's rules. Update, called every frame, either drops the game
 * when the bait state stops being usable, or lets Play read the pull from keyboard or pad. Play
 * advances the game in fixed steps and records one pull value per step in Held. Those values go to
 * the server through chat in slices of at most 160, and Finish sends the rest, marking the last
 * message. Draw builds the panel on first need and eases every moving part between the game's
 * previous and current step.
 */
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using DeepRising.Shared;
using UnityEngine;
using UnityEngine.UI;
using UIImage = UnityEngine.UI.Image;
using TMPro;

namespace DeepRising.Client;


internal static class HaulBar
{
    private const string BarName = "DeepRisingHaulBar";
    private const KeyCode LetGoKey = KeyCode.Escape;
    private static readonly Vector2 BottomCentre = new(0.5f, 0f);
    private static readonly Vector2 TopLeft = new(0f, 1f);
    private static readonly Vector2 TopCentre = new(0.5f, 1f);
    private static readonly Vector2 LeftMiddle = new(0f, 0.5f);
    private static readonly Vector2 Centre = new(0.5f, 0.5f);

    private static readonly Color PanelColor = new(0.050980393f, 0.07450981f, 0.101960786f, 0.9882353f);
    private static readonly Color BarGround = new(0.01f, 0.015f, 0.02f, 0.92f);
    private static readonly Color BarFrameFallback = new(1f, 1f, 1f, 0f);
    private static readonly Color FillColor = new(0.72f, 0.1f, 0.1f, 1f);
    private static readonly Color FishOffColor = new(0.55f, 0.09f, 0.09f, 0.85f);
    private static readonly Color FishOnColor = new(0.85f, 0.7f, 0.35f, 0.9f);
    private static readonly Color MarkerColor = new(1f, 0.97f, 0.88f, 1f);

    private const string PanelPicture = "Tooltip_BG_02";
    private const string DividerPicture = "Divider_Horizontal";
    private const string BarFramePicture = "ShortHealthBar_Frame";
    private const float PanelWidth = 620f;
    private const float Padding = 24f;
    /// <summary>
    /// Content width inside the panel: 620 - 2 * 24 = 572.
    /// </summary>
    private const float Width = PanelWidth - 2 * Padding;
    private const float TitleTop = 14f;
    private const float TitleHeight = 30f;
    /// <summary>
    /// The layout stacks downwards from the panel's top edge: divider at 44, hint at 54, bar at 92,
    /// progress at 137, key row at 165, which gives a panel height of 165 + 27 + 14 = 206.
    /// </summary>
    private const float DividerTop = TitleTop + TitleHeight;
    private const float DividerHeight = 4f;
    private const float HintTop = DividerTop + DividerHeight + 6f;
    private const float HintHeight = 24f;
    private const float BarTop = HintTop + HintHeight + 14f;
    private const float BarHeight = 30f;
    private const float MarkerWidth = 5f;
    private const float MarkerOverhang = 7;
    private const float FishIconSize = 40f;
    private const float BarInset = 3f;
    private const float ProgressTop = BarTop + BarHeight + 15f;
    private const float ProgressHeight = 16f;
    private const float KeysTop = ProgressTop + ProgressHeight + 12f;
    private const float KeysFontSize = 18f;
    private const float KeysRowHeight = KeysFontSize * 1.5f;
    private const float PanelHeight = KeysTop + KeysRowHeight + 14f;
    private const float TitleFontSize = 22f;
    private const float HintFontSize = 17f;
    private const float Half = 0.5f;
    private const float TimeWidth = 90f;
    private const float RiseFromBottom = 250f;
    private const float ByteMax = 255f;
    private const int PullHint = 0;
    private const int LetGoHint = 1;
    /// <summary>
    /// Two hint rows, pull and let go, indexed by the two constants above.
    /// </summary>
    private const int Hints = LetGoHint + 1;

    /// <summary>
    /// Non-null exactly while a haul runs; IsActive and Draw both test it.
    /// </summary>
    private static HaulGame? _game;
    /// <summary>
    /// Unscaled seconds since the last game step; Play consumes it in whole steps and Draw uses the
    /// remainder to interpolate.
    /// </summary>
    private static float _sinceStep;
    /// <summary>
    /// How many entries of Held have already been sent, so Held.Count - _sent are still pending.
    /// </summary>
    private static int _sent;

    private static string? _fishItem;
    private static string _hint = string.Empty;
    private static string _pullLabel = string.Empty;
    private static string _letGoLabel = string.Empty;

    private static GameObject? _root;
    private static RectTransform? _fish;
    private static UIImage? _fishImage;
    private static UIImage? _fishIcon;
    private static RectTransform? _marker;
    private static UIImage? _progressFill;
    private static RectTransform? _progressFillRect;
    private static bool _progressIsPicture;
    private static TextMeshProUGUI? _title;
    private static TextMeshProUGUI? _time;
    private static TextMeshProUGUI? _label;
    private static KeyHints? _keys;
    /// <summary>
    /// -1 matches no real count, so the first Draw of a haul always writes the time text.
    /// </summary>
    private static int _shownSeconds = -1;
    /// <summary>
    /// Set once Draw throws; after that the bar is never drawn again.
    /// </summary>
    private static bool _failed;

    public static bool IsActive => _game is not null;


    /// <summary>
    /// Starting a new haul drops any unfinished one without sending an answer for it.
    /// </summary>
    public static void Start(HaulGameRules rules, string? fishItem, string? hint, string? pullLabel, string? letGoLabel)
    {
        _game = new HaulGame(rules);
        Held.Clear();
        _sent = 0;
        _sinceStep = 0f;
        _fishItem = fishItem;
        _hint = hint ?? string.Empty;
        _pullLabel = pullLabel ?? string.Empty;
        _letGoLabel = letGoLabel ?? string.Empty;
        _shownSeconds = -1;
        Plugin.Verbose($"Haul started: {rules.Seconds:F1} s on the fish, at most {rules.TimeLimit:F0} s.");
    }


    /// <summary>
    /// Ends the haul without sending anything; the next Draw hides the panel.
    /// </summary>
    public static void CallOff() => _game = null;


    /// <summary>
    /// Draw runs even with no game, so that the panel gets hidden.
    /// </summary>
    public static void Update(bool typing)
    {
        if (_game is not null)
        {
            if (!BaitState.IsUsable)
            {
                _game = null;
            }
            else
            {
                Play(typing);
            }
        }

        Draw();
    }


    private static void Play(bool typing)
    {
        // The keyboard let-go keys are ignored while typing, but the pad let-go button is checked
        // outside that test and counts even then.
        if (!typing && (Input.GetKeyDown(LetGoKey) || ClientSettings.Pressed(ClientSettings.HaulLetGoKey)) || Pad.Pressed(ClientSettings.PadHaulLetGo))
        {
            Finish();
            return;
        }

        var keyHeld = !typing && ClientSettings.HaulKey != KeyCode.None && Input.GetKey(ClientSettings.HaulKey);
        // The haul key gives a full pull; otherwise the pad input's press is turned into a pull by
        // HaulGame.PullOf.
        var pulling = keyHeld ? HaulGame.FullPull : HaulGame.PullOf(Pad.PressOf(ClientSettings.PadHaul));

        _sinceStep += Time.unscaledDeltaTime;
        // This is a fixed-step loop: a frame worth 2.5 steps runs two steps and carries half a
        // step into the next frame and into Draw's interpolation. It also stops as soon as the
        // outcome is decided, so no steps are recorded after the end.
        while (_sinceStep >= HaulGame.StepSeconds && _game!.Outcome == HaulOutcome.Unfinished)
        {
            _sinceStep -= HaulGame.StepSeconds;
            // One entry per game step, in step order, which is the sequence the server gets to
            // replay.
            Held.Add(pulling);
            _game!.Step(pulling);
        }

        if (_game!.Outcome != HaulOutcome.Unfinished)
        {
            Finish();
            return;
        }

        // The answer has to arrive before the server stops listening, so it is
        // not left to one last Send: a long, fast drag can be more than one.
        if (Held.Count - _sent >= 160)
        {
            // Only reached with 160 or more pending, and Send caps at 160, so this sends one full
            // slice and leaves the rest for later frames.
            Send(false);
        }
    }


    // Always sends a final answer, even when the game already decided, so the
    // server gets to play the steps the player did before the answer.
    private static void Finish()
    {
        // Finish is called from Play both for a let-go and for a decided outcome.
        Plugin.Verbose($"Haul over here: {_game!.Outcome} after {Held.Count} steps.");
        // Whatever is left is one chat message or more; the last one says it.
        while (Held.Count - _sent > 160)
        {
            // Sends full slices while more than 160 remain, then Send(true) carries the remainder.
            // For example, 350 pending gives 160, 160, then a final 30. Exactly 160 pending skips
            // the loop, and 0 pending still sends a final message with no steps.
            Send(false);
        }

        Send(true);
        _game = null;
    }


    private static void Send(bool last)
    {
        // Takes the next unsent run of Held, at most 160 entries, starting at _sent.
        var count = System.Math.Min(Held.Count - _sent, 160);
        ClientChat.TrySend(BaitState.World, Protocol.BuildHaulAnswer(HaulInput.ToText(Held, _sent, count), last));
        // Moving _sent past the slice means the next call starts right after it.
        _sent += count;
    }


    private static void Draw()
    {
        if (_failed)
        {
            return;
        }

        try
        {
            // Without a game or a HUD canvas the panel is only hidden, never created.
            if (_game is null || BaitSlot.HudCanvas == null)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }

                return;
            }

            if (_root == null)
            {
                Create();
            }

            if (!_root!.activeSelf)
            {
                _root.SetActive(true);
            }

            // The fraction of the current step that has passed, clamped to 1. Halfway through a
            // step, the marker, fish and progress are drawn halfway between their previous and
            // current values.
            var step = Mathf.Clamp01(_sinceStep / HaulGame.StepSeconds);
            var marker = Mathf.Lerp(_game.PreviousMarker, _game.Marker, step);
            var fish = Mathf.Lerp(_game.PreviousFish, _game.Fish, step);
            var progress = Mathf.Lerp(_game.PreviousProgress, _game.Progress, step);

            const float ground = BarHeight - 2 * BarInset;
            var zone = _game.Rules.Zone;
            var groundWidth = Width - 2 * BarInset;
            // Fish and marker are fractions of the inner bar width, 572 - 6 = 566. The fish box is
            // centred on the fish and is zone wide. For example, zone 0.2 and fish 0.5 put its
            // left edge at 3 + 0.4 * 566 = 229.4 with a width of 113.2.
            var fishLeft = BarInset + (fish - zone * Half) * groundWidth;
            _fish!.anchoredPosition = new Vector2(fishLeft, 0f);
            _fish!.sizeDelta = new Vector2(zone * groundWidth, ground);
            // The fish turns to its "on" colour while the marker is within half a zone of its
            // centre.
            _fishImage!.color = Mathf.Abs(marker - fish) <= zone * Half ? FishOnColor : FishOffColor;

            // The marker's pivot is its centre, so this x is where the marker's middle sits.
            var markerLeft = BarInset + marker * groundWidth;
            _marker!.anchoredPosition = new Vector2(markerLeft, 0f);

            if (_progressIsPicture)
            {
                _progressFill!.fillAmount = progress;
            }
            else
            {
                _progressFillRect!.sizeDelta = new Vector2(progress * groundWidth, ProgressHeight - 2 * BarInset);
            }

            // The icon is looked up every frame and hidden when the item has none.
            var icon = BaitState.IconOfItem(_fishItem);
            _fishIcon!.sprite = icon;
            _fishIcon!.enabled = icon != null;

            _title!.text = BaitState.NameOfItem(_fishItem) ?? string.Empty;
            _label!.text = _hint;

            // Rounding up shows "1 s" for 0.2 s left, and the text is only rebuilt when the whole
            // second changes.
            var seconds = Mathf.CeilToInt(_game.SecondsLeft);
            if (seconds != _shownSeconds)
            {
                _shownSeconds = seconds;
                _time!.text = $"{seconds} s";
            }

            ShowKeys();
        }
        catch (System.Exception exception)
        {
            _failed = true;
            _game = null;
            if (_root != null)
            {
                _root.SetActive(false);
            }

            Plugin.Logger.LogError($"Haul bar failed: {exception}");
        }
    }


    /// <summary>
    /// Pad hints show the button's picture and label. Keyboard hints show key names, and the let-go
    /// hint falls back to Escape's name when the configured key has no label. KeyHints skips
    /// unchanged values, so calling this every frame only lays out after a change.
    /// </summary>
    private static void ShowKeys()
    {
        if (Pad.InUse)
        {
            _keys!.Set(PullHint, Pad.PictureOf(ClientSettings.PadHaul), Pad.LabelOf(ClientSettings.PadHaul), _pullLabel);
            _keys!.Set(LetGoHint, Pad.PictureOf(ClientSettings.PadHaulLetGo), Pad.LabelOf(ClientSettings.PadHaulLetGo), _letGoLabel);
        }
        else
        {
            var letGo = ClientSettings.LabelOf(ClientSettings.HaulLetGoKey);
            if (letGo.Length == 0)
            {
                letGo = ClientSettings.LabelOf(LetGoKey);
            }

            _keys!.Set(PullHint, null, ClientSettings.LabelOf(ClientSettings.HaulKey), _pullLabel);
            _keys!.Set(LetGoHint, null, letGo, _letGoLabel);
        }

        _keys!.Layout();
    }

    /// <summary>
    /// One pull value per game step of the current haul; Start clears it.
    /// </summary>
    private static readonly List<int> Held = new();


    /// <summary>
    /// The panel is anchored at the canvas's bottom centre, 250 up. Every child is placed by Put in
    /// offsets from the panel's top-left corner, and later children draw over earlier ones.
    /// </summary>
    private static void Create()
    {
        var canvas = BaitSlot.HudCanvas!;

        var root = MenuStyle.MakeImage(canvas.transform, BarName, PanelPicture, PanelColor);
        _root = root.gameObject;
        var panel = root.rectTransform;
        panel.anchorMin = BottomCentre;
        panel.anchorMax = BottomCentre;
        panel.pivot = BottomCentre;
        panel.anchoredPosition = new Vector2(0f, RiseFromBottom);
        panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);

        _title = MakeText(panel, TitleFontSize, MenuStyle.Gold, TextAlignmentOptions.Midline);
        _title!.characterSpacing = 4f;
        Put(_title!.rectTransform, Padding, TitleTop, Width, TitleHeight);

        _time = MakeText(panel, HintFontSize, MenuStyle.DimText, TextAlignmentOptions.MidlineRight);
        Put(_time!.rectTransform, Padding + Width - TimeWidth, TitleTop, TimeWidth, TitleHeight);

        // With the divider art present it is tinted white so the picture shows as drawn; without
        // it the plain image takes the thin divider colour.
        var divider = MenuStyle.MakeImage(panel, "Divider", DividerPicture,
            MenuStyle.Picture(DividerPicture) != null ? Color.white : MenuStyle.ThinDivider);
        Put(divider.rectTransform, Padding, DividerTop, Width, DividerHeight);

        _label = MakeText(panel, HintFontSize, MenuStyle.Text, TextAlignmentOptions.Midline);
        Put(_label!.rectTransform, Padding, HintTop, Width, HintHeight);

        // Whether the frame sprite exists. Without it, MakeFrame uses a fully transparent colour.
        var pictured = MenuStyle.Picture(BarFramePicture) != null;

        var bar = MakeGround("Bar", panel, BarTop, BarHeight);
        _fishImage = MakeBox("Fish", bar, FishOffColor, LeftMiddle, 0f, 0f);
        _fish = _fishImage.rectTransform;

        // A child of the fish box, so it travels with it, and anchored at the box's centre so it
        // stays centred as the box changes width.
        _fishIcon = MakeBox("FishIcon", _fish, Color.white, Centre, FishIconSize, FishIconSize);
        var iconRect = _fishIcon.rectTransform;
        iconRect.anchorMin = Centre;
        iconRect.anchorMax = Centre;
        _fishIcon.preserveAspect = true;
        // Made after the fish and before the marker, so the frame draws over the fish and the
        // marker over the frame.
        MakeFrame(bar, pictured);
        // The marker overhangs the bar by 7 above and below: 30 + 2 * 7 = 44 tall.
        _marker = MakeBox("Marker", bar, MarkerColor, Centre, MarkerWidth, BarHeight + 2 * MarkerOverhang).rectTransform;

        var progressBack = MakeGround("Progress", panel, ProgressTop, ProgressHeight);
        // With this false, Draw shows progress by widening the fill rectangle from its left edge
        // inside the 3-unit inset.
        _progressIsPicture = false;
        _progressFill = MenuStyle.MakeImage(progressBack, "Fill", null, FillColor);
        _progressFillRect = _progressFill.rectTransform;
        _progressFillRect.anchorMin = LeftMiddle;
        _progressFillRect.anchorMax = LeftMiddle;
        _progressFillRect.pivot = LeftMiddle;
        _progressFillRect.anchoredPosition = new Vector2(BarInset, 0f);
        _progressFillRect.sizeDelta = new Vector2(0f, ProgressHeight - 2 * BarInset);

        if (_progressIsPicture)
        {
            // The capsule art reads as a meter that fills left to right.
            _progressFill.type = Image.Type.Filled;
            _progressFill.fillMethod = Image.FillMethod.Horizontal;
            _progressFill.fillOrigin = (int)Image.OriginHorizontal.Left;
        }
        MakeFrame(progressBack, pictured);

        // The row's text objects are copies of the bait slot's template. The row hangs from its
        // top centre at 165 below the panel's top.
        _keys = new KeyHints(panel, Hints, KeysFontSize, MenuStyle.Gold, MenuStyle.Text, parent => KeyHints.CopyText(BaitSlot.TextTemplate!, parent));
        var keys = _keys.Rect;
        keys.anchorMin = keys.anchorMax = TopCentre;
        keys.pivot = TopCentre;
        keys.anchoredPosition = new Vector2(0f, -KeysTop);

        Plugin.Verbose($"Haul bar created on canvas {canvas.name} (pictures: panel {MenuStyle.Picture(PanelPicture) != null}, frame {pictured}, filling {_progressIsPicture}).");
    }


    /// <summary>
    /// A dark strip of full content width whose rect is returned as the parent for the bar's parts.
    /// </summary>
    private static RectTransform MakeGround(string name, RectTransform root, float top, float height)
    {
        var bar = MenuStyle.MakeImage(root, name, null, BarGround);
        Put(bar.rectTransform, Padding, top, Width, height);
        return bar.rectTransform;
    }


    // Sliced, not stretched: the game draws this frame around a short health
    // bar, where an unsliced picture would distort the corners.
    private static void MakeFrame(RectTransform bar, bool picture)
    {
        var frame = MenuStyle.MakeImage(bar, "Frame", BarFramePicture, picture ? Color.white : BarFrameFallback);
        if (picture)
        {
            frame.type = Image.Type.Sliced;
        }

        // The frame leaves its middle undrawn and is stretched to its parent's full rect, so the
        // bar's contents show inside it.
        frame.fillCenter = false;

        var rect = frame.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }


    /// <summary>
    /// Copies the shared template and overrides its sizing, colour, alignment and wrapping, so
    /// nothing of the template's own setup carries over. Long text is cut with an ellipsis at the
    /// given width.
    /// </summary>
    private static TextMeshProUGUI? MakeText(Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        var text = KeyHints.CopyText(BaitSlot.TextTemplate!, parent);
        text!.enableAutoSizing = false;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.margin = Vector4.zero;
        text.raycastTarget = false;
        text.text = string.Empty;
        return text;
    }


    /// <summary>
    /// Takes top-down coordinates; y is negated because the anchored position grows upwards.
    /// </summary>
    private static void Put(RectTransform rect, float left, float top, float width, float height)
    {
        rect.anchorMin = TopLeft;
        rect.anchorMax = TopLeft;
        rect.pivot = TopLeft;
        rect.anchoredPosition = new Vector2(left, -top);
        rect.sizeDelta = new Vector2(width, height);
    }


    /// <summary>
    /// Anchored at the parent's left middle. With a LeftMiddle pivot, x is the left edge; with
    /// Centre, x is the centre.
    /// </summary>
    private static UIImage MakeBox(string name, RectTransform parent, Color color, Vector2 pivot, float width, float height)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);

        var image = go.AddComponent<UIImage>();
        image.color = color;
        image.raycastTarget = false;

        var rect = image.rectTransform;
        rect.anchorMin = LeftMiddle;
        rect.anchorMax = LeftMiddle;
        rect.pivot = pivot;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, height);
        return image;
    }
}
