using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DeepRising.Client;

/// <summary>
/// The menu's look, taken from the game's own menus: its text and surface colours, its
/// pictures found by name (and, where several share a name, by width), and its tab and
/// button copied from templates found among the loaded buttons.
/// </summary>
internal static class MenuStyle
{
    // Text colours.
    public static readonly Color Text = Hex(209, 209, 209);
    public static readonly Color BrightText = Hex(230, 230, 230);
    public static readonly Color DimText = Hex(153, 153, 153);
    public static readonly Color FaintText = Hex(128, 128, 128);
    public static readonly Color HeaderText = Hex(219, 219, 219);
    public static readonly Color Gold = Hex(217, 200, 130);

    /// <summary>
    /// Roughly (2, 7, 10) out of 255, at 0.9 alpha.
    /// </summary>
    public static readonly Color Box = new(0.007843138f, 0.02745098f, 0.039215688f, 0.9f);
    public static readonly Color ListRow = Hex(9, 11, 15);
    public static readonly Color ThinDivider = new(1f, 1f, 1f, 0.25f);
    public static readonly Color BarBack = Hex(36, 36, 36);
    public static readonly Color ScrollBar = Hex(32, 34, 40);

    public const string RowPicture = "AttributeSlot_Default";
    public const string RowFramePicture = "AttributeSlot_FocusFrame24px";
    public const string BoxPicture = "Background";
    public const string ListRowPicture = "ListButton_TopGradient";
    public const string BarEmptyPicture = "SimpleProgressBar_Empty_Default";
    public const string BarMaskPicture = "SimpleProgressBar_Mask";
    public const string BarFillPicture = "SimpleProgressBar_Fill";
    public const string DividerPicture = "Divider_Big_02";
    public const string ThinDividerPicture = "Divider_Big_03";
    public const string ScrollBarPicture = "ScrollBar_Bar";
    public const string ScrollHandlePicture = "ScrollBar_Handle";
    public const string OrbPicture = "BloodOrb";

    // A picture of any width.
    const int AnyWidth = 0;

    const string TabTemplateName = "AttributesTabButton";
    const string ButtonPicture = "Button_Normal";
    /// <summary>
    /// Several buttons share the picture's name; only the 152-wide one marks the plain button.
    /// </summary>
    const int ButtonPictureWidth = 152;
    const string TemplateTextName = "Text";

    public const float SectionFontSize = 26f;
    public const float SubsectionFontSize = 22f;
    public const float RowFontSize = 19f;
    public const float SmallFontSize = 16f;
    public const float TierFontSize = 22f;
    public const float BigValueFontSize = 30f;
    public const float Spacing = 4f;
    public const float TextSpacing = 2f;

    private const float ByteMax = 255f;
    /// <summary>
    /// A picture not found is searched for again only after this long, since each search walks
    /// every loaded sprite.
    /// </summary>
    private const float MissingRetrySeconds = 5f;

    /// <summary>
    /// Matched by IL2CPP type name.
    /// </summary>
    static readonly string[] ComponentsToDrop = { "LocalizedText", "TextAccessibilityScaler" };
    static readonly Dictionary<string, Sprite> Pictures = new();
    static readonly Dictionary<string, float> MissingSince = new();
    static GameObject _tabTemplate;
    static GameObject _buttonTemplate;
    static bool _searched;

    /// <summary>
    /// For example, 209 becomes 209 / 255, about 0.82.
    /// </summary>
    static Color Hex(int red, int green, int blue) => new(red / ByteMax, green / ByteMax, blue / ByteMax, 1f);

    /// <summary>Forgets the pictures and the buttons found, so they are searched for again.</summary>
    public static void Reset()
    {
        // Sprites and templates found for an earlier scene may since have been destroyed.
        Pictures.Clear();
        MissingSince.Clear();
        _buttonTemplate = null;
        _tabTemplate = null;
        _searched = false;
    }

    /// <summary>The game's picture by name - and, where several share one, by width.</summary>
    public static Sprite Picture(string name, int width = AnyWidth)
    {
        // The same name at different widths is cached separately, e.g. "Button_Normal:152" and
        // "Button_Normal:0".
        string key = name + ":" + width;
        // A destroyed sprite compares equal to null and a cached miss is null, so both fall
        // through.
        if (Pictures.TryGetValue(key, out var cached) && cached != null)
            return cached;
        if (MissingSince.TryGetValue(key, out var missedAt) && Time.unscaledTime - missedAt < MissingRetrySeconds)
            return null;

        Sprite found = null;
        foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Sprite>()))
        {
            var sprite = asset.TryCast<Sprite>();
            if (sprite == null || sprite.name != name)
                continue;
            if (width != AnyWidth && (int)sprite.rect.width != width)
                continue;
            found = sprite;
            // The first match wins.
            break;
        }
        // A miss is stored as null, with its time, so repeat lookups within the retry window skip
        // the scan.
        Pictures[key] = found;
        if (found == null)
            MissingSince[key] = Time.unscaledTime;
        else
            MissingSince.Remove(key);
        return found;
    }

    /// <summary>An image tinted with a colour, showing the game's picture by name if found -
    /// sliced where the picture has borders.</summary>
    public static Image MakeImage(Transform parent, string name, string picture, Color color, int pictureWidth = AnyWidth)
    {
        var content = new GameObject(name);
        content.transform.SetParent(parent, false);
        var image = content.AddComponent<Image>();
        image.raycastTarget = false;
        image.color = color;

        var sprite = picture is null ? null : Picture(picture, pictureWidth);
        if (sprite != null)
        {
            image.sprite = sprite;
            // With no border the picture is drawn whole; with one it is nine-sliced, so its
            // corners do not stretch.
            image.type = sprite.border == Vector4.zero ? Image.Type.Simple : Image.Type.Sliced;
        }
        return image;
    }

    static void FindTemplates()
    {
        // The search runs once per Reset even if nothing is found; until the next Reset, MakeTab
        // and MakeButton then return null.
        if (_searched)
            return;
        _searched = true;

        foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SimpleStunButton>()))
        {
            var button = asset.TryCast<SimpleStunButton>();
            if (button == null)
                continue;
            // Only a button with a text label serves as a template.
            var hasLabel = button.transform.Find(TemplateTextName)?.GetComponent<TextMeshProUGUI>() != null;
            if (!hasLabel)
                continue;

            // The first labelled button with the tab's name wins.
            if (_tabTemplate == null && button.name == TabTemplateName)
                _tabTemplate = button.gameObject;

            // The plain button is the one whose picture has the button width.
            var image = button.GetComponent<Image>();
            if (_buttonTemplate == null && image != null && image.sprite != null && image.sprite.name == ButtonPicture
                && (int)image.sprite.rect.width == ButtonPictureWidth)
                _buttonTemplate = button.gameObject;
        }
    }

    /// <summary>The game's own tab with a label, chosen or not; null if no template was found.</summary>
    public static GameObject MakeTab(Transform parent, string label, bool chosen, System.Action onClick) =>
        MakeFrom(Template(tab: true), parent, label, chosen, onClick);

    /// <summary>The game's own button with a label; null if no template was found.</summary>
    public static GameObject MakeButton(Transform parent, string label, System.Action onClick) =>
        MakeFrom(Template(tab: false), parent, label, false, onClick);

    static GameObject Template(bool tab)
    {
        FindTemplates();
        return tab ? _tabTemplate : _buttonTemplate;
    }

    static GameObject MakeFrom(GameObject template, Transform parent, string label, bool chosen, System.Action onClick)
    {
        if (template == null)
            return null;
        var button = Object.Instantiate(template, parent);
        button.name = "Button";
        // The template itself may be hidden.
        button.SetActive(true);

        var layout = button.GetComponent<LayoutElement>();
        if (layout != null)
            // The copy's size is left to the layout it is placed in.
            Object.Destroy(layout);

        // The game's localisation and text scaling would overwrite or resize the label.
        var text = button.transform.Find(TemplateTextName).GetComponent<TextMeshProUGUI>();
        foreach (var component in text.GetComponents<MonoBehaviour>())
            if (component != null && System.Array.IndexOf(ComponentsToDrop, component.GetIl2CppType().Name) >= 0)
                Object.DestroyImmediate(component);

        text.text = label;
        text.enableWordWrapping = false;

        // The button's own layout is replaced by the text filling it, inside its padding.
        var layoutGroup = button.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (layoutGroup != null)
        {
            var padding = layoutGroup.padding;
            // Read before the group is destroyed.
            int left = padding.left, right = padding.right, top = padding.top, bottom = padding.bottom;

            Object.DestroyImmediate(layoutGroup);
            var fitter = button.GetComponent<ContentSizeFitter>();
            // With the group gone, a fitter would still resize the button, whose size is left to
            // its parent's layout.
            if (fitter != null)
                Object.DestroyImmediate(fitter);
            var textLayout = text.GetComponent<LayoutElement>();
            if (textLayout != null)
                Object.DestroyImmediate(textLayout);

            var rect = text.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // For example, a left padding of 10 and a top padding of 4 inset the text 10 from the
            // left and 4 from the top.
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        text.alignment = TextAlignmentOptions.Center;

        // The picture stretches with the button.
        var image = button.GetComponent<Image>();
        if (image != null)
            image.preserveAspect = false;

        var simpleButton = button.GetComponent<SimpleStunButton>();
        // The copy carries the template's listeners; only onClick must run.
        simpleButton.onClick.RemoveAllListeners();
        simpleButton.onClick.AddListener(onClick);
        simpleButton.interactable = true;
        simpleButton.ForceHighlight = false;
        // ForceSelect draws a tab as the chosen one.
        simpleButton.ForceSelect = chosen;
        return button;
    }
}
