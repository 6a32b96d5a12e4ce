/*
 * Builds a single horizontal row of key hints, each a key shown as a picture or as text, followed
 * by a label. The constructor creates a fixed number of hint slots under a transparent root. Set
 * stores a slot's content and marks the row for layout only when something changed. Layout then
 * places the visible parts left to right with gaps scaled from the font size, and sizes the root
 * to the total. CopyText clones a text template for callers that need text objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

namespace DeepRising.Client;


// One hint row. The spaces between hints come from the font size.
internal sealed class KeyHints
{
    private const string RootName = "DeepRisingKeyHints";
    /// <summary>
    /// Ratios to the font size. At size 18 the row is 27 high, a key sits 5.4 from its label, and
    /// hints are 21.6 apart.
    /// </summary>
    private const float PictureToFont = 1.5f;
    private const float KeyGapToFont = 0.3f;
    private const float HintGapToFont = 1.2f;

    private static readonly Vector2 LeftMiddle = new(0f, 0.5f);

    // Names of components on a copied text object that would write the copy
    // back over whatever is set below.
    private static readonly string[] ComponentsToDrop = ["TextAccessibilityScaler", "LocalizedText"];

    private readonly RectTransform _rect;
    private readonly float _fontSize;
    /// <summary>
    /// True while the positions match the stored contents; Set clears it on any change.
    /// </summary>
    private bool _laidOut;

    public GameObject Root { get; }
    public RectTransform Rect => _rect;
    /// <summary>
    /// Total row width from the last Layout; 0 until Layout has run.
    /// </summary>
    public float Width { get; private set; }
    public float Height => _fontSize * PictureToFont;

    private readonly List<Hint> _hints = new();

    public KeyHints(Transform parent, int count, float fontSize, Color keyColor, Color labelColor, System.Func<Transform, TextMeshProUGUI?> makeText)
    {
        _fontSize = fontSize;
        Root = new GameObject(RootName);
        Root.transform.SetParent(parent, false);

        // The clear Image gives the root a RectTransform that Layout resizes; it draws nothing and
        // takes no clicks.
        var background = Root.AddComponent<Image>();
        background.color = Color.clear;
        background.raycastTarget = false;
        _rect = background.rectTransform;

        // Each slot gets a picture object, then a key text and a label text, all direct children
        // of the root.
        for (var i = 0; i < count; i++)
        {
            var hint = new Hint();
            var pictureObject = new GameObject("Key");
            pictureObject.transform.SetParent(Root.transform, false);

            hint.Picture = pictureObject.AddComponent<Image>();
            hint.Picture.raycastTarget = false;
            hint.Picture.preserveAspect = true;

            hint.Key = Style(makeText(Root.transform)!, keyColor);
            hint.Label = Style(makeText(Root.transform)!, labelColor);
            _hints.Add(hint);
        }
    }


    private TextMeshProUGUI Style(TextMeshProUGUI text, Color color)
    {
        text.enableAutoSizing = false;
        text.fontSize = _fontSize;
        text.color = color;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.margin = Vector4.zero;
        text.raycastTarget = false;
        text.text = string.Empty;
        return text;
    }


    /// <summary>
    /// The clone is activated and stripped of its child objects and of the components named in
    /// ComponentsToDrop, matched by Il2Cpp type name. Children are removed from the last index down
    /// so the remaining indices stay valid. The result is null when the template carries no
    /// TextMeshProUGUI.
    /// </summary>
    public static TextMeshProUGUI? CopyText(GameObject template, Transform parent)
    {
        var go = Object.Instantiate(template, parent);
        go.name = "Text";
        go.SetActive(true);

        for (var child = go.transform.childCount - 1; child >= 0; child--)
        {
            Object.DestroyImmediate(go.transform.GetChild(child).gameObject);
        }

        foreach (var component in go.GetComponents<MonoBehaviour>())
        {
            if (component != null && System.Array.IndexOf(ComponentsToDrop, component.GetIl2CppType().Name) >= 0)
            {
                Object.DestroyImmediate(component);
            }
        }

        return go.GetComponent<TextMeshProUGUI>();
    }


    // A hint shows its sprite or its text, the sprite winning when there is one.
    public void Set(int index, Sprite? picture, string? key, string? label)
    {
        var hint = _hints[index];
        // A picture blanks the key text, so Layout reserves no text width for it: a picture with
        // key "A" stores "".
        key = picture != null ? string.Empty : key ?? string.Empty;
        label = label ?? string.Empty;
        // Nothing is touched when the row is laid out and all three values match what is shown.
        if (_laidOut && hint.ShownPicture == picture
            && hint.ShownKey == key && hint.ShownLabel == label)
        {
            return;
        }

        hint.ShownPicture = picture;
        hint.ShownKey = key;
        hint.ShownLabel = label;
        hint.Picture.sprite = picture;
        hint.Picture.gameObject.SetActive(picture != null);
        hint.Key.text = key;
        hint.Label.text = label;
        _laidOut = false;
    }


    // The separation always comes from the text's size, and is left out of
    // any hint with nothing in it.
    public void Layout()
    {
        if (_laidOut)
        {
            return;
        }

        // Sizes come from the stored values, so Set must have been called for every slot before
        // this.
        _laidOut = true;
        var height = _fontSize * PictureToFont;
        var x = 0f;

        foreach (var hint in _hints)
        {
            var keySet = hint.ShownPicture != null || hint.ShownKey.Length > 0;
            // A hint with no picture, key or label takes no space and gets no gap.
            if (!keySet && hint.ShownLabel.Length == 0)
            {
                continue;
            }

            // The gap only goes between shown hints, never before the first one.
            if (x > 0f)
            {
                x += _fontSize * HintGapToFont;
            }

            if (hint.ShownPicture != null)
            {
                // A picture is as wide as the row is high, which is 1.5 times the font size.
                x += Put(hint.Picture.rectTransform, x, height);
            }
            else if (keySet)
            {
                // Text keys take their preferred width. At font size 18, a picture plus a 50-wide
                // label comes to 27 + 5.4 + 50 = 82.4.
                x += Put(hint.Key.rectTransform, x, hint.Key.GetPreferredValues(hint.ShownKey).x);
            }

            if (hint.ShownLabel.Length != 0)
            {
                if (keySet)
                {
                    x += _fontSize * KeyGapToFont;
                }

                x += Put(hint.Label.rectTransform, x, hint.Label.GetPreferredValues(hint.ShownLabel).x);
            }
        }

        Width = x;
        _rect.sizeDelta = new Vector2(x, height);
    }


    /// <summary>
    /// Places a part at x, vertically centred, row-high, and returns its width so the caller can
    /// advance x.
    /// </summary>
    private float Put(RectTransform rect, float x, float width)
    {
        rect.anchorMin = rect.anchorMax = LeftMiddle;
        rect.pivot = LeftMiddle;
        rect.anchoredPosition = new Vector2(x, 0f);
        rect.sizeDelta = new Vector2(width, _fontSize * PictureToFont);
        return width;
    }

    /// <summary>
    /// The Shown fields keep the last values given to Set, for change checks and for Layout.
    /// </summary>
    private sealed class Hint
    {
        public Image Picture = null!;
        public TextMeshProUGUI Key = null!;
        public TextMeshProUGUI Label = null!;
        public Sprite? ShownPicture;
        public string ShownKey = null!;
        public string ShownLabel = null!;
    }
}
