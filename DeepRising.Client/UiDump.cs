using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeepRising.Client;

/// <summary>Debug aid: on a key press, writes every root canvas and its UI tree to a text file.
/// Each element is listed with its size, position, components, colours, sprite, font and layout.
/// The sprite probe's and the map probe's findings go to the log.</summary>
public class UiDump : MonoBehaviour
{
    private const string FileName = "DeepRising.ui.txt";

    // Menu canvases nest far deeper than the rest, so they get a larger depth limit.
    private const int MaxDepth = 9;
    private const int MenuMaxDepth = 22;
    /// <summary>
    /// An ordinal prefix match, so a clone or numbered copy of a menu canvas also counts. The
    /// sprite probe uses this too, to choose its canvases.
    /// </summary>
    public static bool IsMenuCanvas(string name)
    {
        foreach (string menu in MenuCanvasNames)
        {
            if (name.StartsWith(menu, StringComparison.Ordinal)) return true;
        }
        return false;
    }
    public static readonly string[] MenuCanvasNames = { "FullscreenMenu", "CharacterMenu" };
    /// <summary>
    /// Append reads this at every level, so it must be set for each canvas before that canvas's
    /// tree is walked.
    /// </summary>
    private static int _maxDepth = MaxDepth;
    private const int MaxChildrenPerNode = 60;
    private const string Indent = "  ";
    private const int MaxShownText = 40;
    private const float ByteMax = 255f;

    // MonoBehaviours are IL2CPP objects, so instances are handed over rather than constructed.
    public UiDump(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        if (!ClientSettings.Pressed(ClientSettings.UiDumpKey)) return;
        try
        {
            string path = Path.Combine(Paths.BepInExRootPath, FileName);
            // The file is overwritten on each press.
            File.WriteAllText(path, Describe());
            Plugin.Logger.LogInfo($"[ui dump] written to {path}");

            // The probes run after the dump inside the same try, so a failed dump also skips them.
            foreach (string line in SpriteProbe.Run())
            {
                Plugin.Logger.LogInfo($"[sprite probe] {line}");
            }

            foreach (string line in MapTextureProbe.Run())
            {
                Plugin.Logger.LogInfo($"[map probe] {line}");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[ui dump] failed: {ex}");
        }
    }

    private static string Describe()
    {
        var text = new StringBuilder();
        var canvases = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Canvas>());
        text.AppendLine($"{canvases.Length} canvases, screen {Screen.width}x{Screen.height}");

        foreach (var found in canvases)
        {
            var canvas = found.TryCast<Canvas>();

            // Child canvases repeat their parent inside themselves; root canvases cover it.
            if (canvas == null || !canvas.isRootCanvas) continue;

            text.AppendLine();
            text.AppendLine($"=== canvas {canvas.name}: {canvas.renderMode}, order {canvas.sortingOrder}, active {canvas.gameObject.activeInHierarchy}");
            _maxDepth = IsMenuCanvas(canvas.name) ? MenuMaxDepth : MaxDepth;
            Append(text, canvas.transform, 0);
        }

        return text.ToString();
    }

    // RGBA hex, so a colour can be read off the dump and copied exactly.
    private static string Hex(Color color)
    {
        // Scales 0..1 to a byte and clamps values outside that range. For example, 0.5 gives
        // 127.5, which rounds to 128 and is written as 80.
        int Part(float value) => Mathf.Clamp(Mathf.RoundToInt(value * ByteMax), 0, (int)ByteMax);
        return $"#{Part(color.r):X2}{Part(color.g):X2}{Part(color.b):X2}{Part(color.a):X2}";
    }

    private static void Append(StringBuilder text, Transform node, int depth)
    {
        for (int i = 0; i < depth; i++) text.Append(Indent);
        text.Append(node.name);
        if (!node.gameObject.activeSelf) text.Append(" (off)");

        var rect = node.TryCast<RectTransform>();
        if (rect != null)
        {
            var size = rect.rect;
            var at = rect.position;
            text.Append($" [{size.width:F0}x{size.height:F0} at {at.x:F0},{at.y:F0}]");
        }

        // The components tell us what a node is without a screenshot of it.
        text.Append(" {");
        // Asking for Component returns the transform and renderer too. Those are dropped by name
        // below.
        var components = node.gameObject.GetComponents(Il2CppType.Of<Component>());
        bool first = true;
        foreach (var component in components)
        {
            if (component == null) continue;
            var kind = component.GetIl2CppType().Name;
            // Every UI node carries these, so listing them would add nothing.
            if (kind == "RectTransform" || kind == "Transform" || kind == "CanvasRenderer") continue;
            text.Append(first ? string.Empty : ", ").Append(kind);
            first = false;
        }
        text.Append("}");

        var graphic = node.GetComponent<Graphic>();
        if (graphic != null)
        {
            // The set colour and the colour the renderer actually draws with.
            text.Append($" colour {Hex(graphic.color)} drawn {Hex(graphic.canvasRenderer.GetColor())}");
        }

        var image = node.GetComponent<Image>();
        if (image != null && image.sprite != null)
        {
            // A sprite and its border edges tell what the node is drawn from - Sliced is 9-slice
            // scaling, which is what a panel needs to keep its corners crisp at any size.
            var padding = image.sprite.border;
            text.Append($" sprite {image.sprite.name} {image.type}");
            if (padding != Vector4.zero) text.Append($" edges {padding.x:F0},{padding.y:F0},{padding.z:F0},{padding.w:F0}");
        }

        var tmpText = node.GetComponent<TMP_Text>();
        if (tmpText != null && tmpText.font != null)
        {
            // Newlines are flattened and the text is cut to 40 characters, so each node stays on
            // one line.
            string shown = (tmpText.text ?? string.Empty).Replace('\n', ' ');
            if (shown.Length > MaxShownText) shown = shown.Substring(0, MaxShownText);

            // Font, size, style and spacing are the text's styling.
            text.Append($" font {tmpText.font.name} size {tmpText.fontSize:F0} {tmpText.fontStyle} "
                        + $"spacing {tmpText.characterSpacing:F0} {tmpText.alignment} says \"{shown}\"");
        }

        var layout = node.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (layout != null) text.Append($" padding {layout.padding.left},{layout.padding.right},{layout.padding.top},{layout.padding.bottom} gap {layout.spacing:F0}");

        var picker = node.GetComponent<ProjectM.UI.SimpleStunSelectable>();
        if (picker != null) text.Append($" chosen {picker.ForceSelect} lit {picker.ForceHighlight} usable {picker.interactable}");

        text.AppendLine();

        // At the depth limit the children are counted instead of walked.
        if (depth >= _maxDepth)
        {
            if (node.childCount > 0)
            {
                // Indented one level deeper than the node, where its children would stand.
                for (int i = 0; i <= depth; i++) text.Append(Indent);
                text.AppendLine($"... {node.childCount} children not shown");
            }
            return;
        }

        // At most 60 children are walked. The rest are only counted below.
        int shownChildren = Math.Min(node.childCount, MaxChildrenPerNode);
        for (int i = 0; i < shownChildren; i++) Append(text, node.GetChild(i), depth + 1);

        if (shownChildren < node.childCount)
        {
            for (int i = 0; i <= depth; i++) text.Append(Indent);
            text.AppendLine($"... {node.childCount - shownChildren} more children");
        }
    }
}
