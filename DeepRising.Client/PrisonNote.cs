using System;
using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;
using DeepRising.Shared;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeepRising.Client;

// A line in the prison cell window, after its misery row: a copy of the
// game's own MiseryIcon row, showing the icon and text the world sends for
// the cell.
internal static class PrisonNote
{
    private const string ActiveParent = "Parent - Active";
    private const string InfoParent = "InfoParent";
    private const string TemplateRow = "MiseryIcon";
    private const string RowName = "DeepRisingFish";
    private const float FindSeconds = 1f;
    private const float RefreshSeconds = 1f;
    private const float FontSize = 15f;
    private static readonly Color TextColor = new(0.80f, 0.86f, 0.90f, 1f);

    // The game's components on the copied text that are removed, so the
    // text shown stays ours.
    private static readonly string[] ComponentsToDrop = { "LocalizedText", "TextAccessibilityScaler" };
    private static ProjectM.UI.PrisonSubMenu? _menu;
    private static Transform? _active;
    private static GameObject? _row;
    private static Image? _icon;
    private static TextMeshProUGUI? _text;
    private static bool _wasOpen;
    private static bool _failed;
    private static float _nextFind;
    private static float _nextRefresh;
    private static string? _iconItem;
    private static string? _lines;    // the chamber's own line(s), "\n"-joined

    /// <summary>
    /// Kept until the next fresh opening of the cell window clears it.
    /// </summary>
    public static void Heard(string? iconItem, string text)
    {
        _iconItem = iconItem;
        _lines = text;
    }

    // Once a frame: finds the cell window, asks the world for its line each
    // second while it is open, and shows it.
    public static void Update()
    {
        if (_failed) return;
        try
        {
            if (!BaitState.IsUsable) return;
            if (_menu == null || _active == null)
            {
                // While the window is not found, the search runs at most once per FindSeconds.
                if (Time.unscaledTime < _nextFind) return;
                _nextFind = Time.unscaledTime + FindSeconds;
                if (!TryFind()) return;
            }

            bool open = _active!.gameObject.activeInHierarchy;
            // Setting _nextRefresh to 0 makes the request below go out in this same frame.
            if (open && !_wasOpen)    // a fresh opening: empty at once,
            {
                _iconItem = null;    // the new chamber's as they come
                _lines = null;
                _nextRefresh = 0;
            }
            _wasOpen = open;
            if (!open) return;

            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + RefreshSeconds;
                // The world is asked for its line at most once per RefreshSeconds, in Polish or
                // English.
                ClientChat.TrySend(BaitState.World, Protocol.BuildCellCommand(BaitState.IsPolish ? "pl" : "en"));
            }
            Show();
        }
        catch (Exception exception)
        {
            // The note stays off for the session, and any row already shown is hidden.
            _failed = true;
            if (_row != null) _row!.SetActive(false);
            Plugin.Logger.LogError($"Prison note failed: {exception}");
        }
    }

    private static bool TryFind()
    {
        _menu = BaitState.World.GetExistingSystemManaged<PrisonSubMenuMapper>()?._Menu;
        if (_menu == null) return false;
        _active = FindBelow(_menu.transform, ActiveParent);
        _row = null;    // the menu may have been rebuilt
        return _active != null;
    }

    private static void Show()
    {
        // An empty or missing line hides the row, leaving the game's own window.
        bool happening = !string.IsNullOrEmpty(_lines);
        if (_row == null)
        {
            if (!happening) return;    // the game's own page until there is news
            MakeRow();
        }
        if (_row!.activeSelf != happening) _row!.SetActive(happening);
        if (!happening) return;
        if (_text!.text != _lines) _text!.text = _lines;
        var icon = BaitState.IconOfItem(_iconItem);
        // When no icon is known for the item, the row keeps the sprite it already has.
        if (_icon != null && icon != null && _icon.sprite != icon) _icon.sprite = icon;
    }

    private static void MakeRow()
    {
        var info = FindBelow(_active!, InfoParent);
        var template = info == null ? null : info.Find(TemplateRow);
        // Caught in Update, which turns the note off for good.
        if (template == null) throw new InvalidOperationException("the cell window is not built as expected");
        // A row left from an earlier find is reused, so a rebuilt search never adds a second copy.
        var existing = info!.Find(RowName);
        _row = existing != null ? existing.gameObject : UnityEngine.Object.Instantiate(template.gameObject, info);
        _row.name = RowName;
        _row.transform.SetAsLastSibling();    // after the misery row

        _icon = _row.GetComponent<Image>();
        _text = _row.GetComponentInChildren<TextMeshProUGUI>(true);
        if (_text == null) throw new InvalidOperationException("the misery line of the cell window has no text");

        // Drop the copied text's components that would change it, and any
        // children it had.
        foreach (var component in _text!.gameObject.GetComponents<MonoBehaviour>())
        {
            // Matched by the component's type name, as the game's types are reached through
            // IL2CPP.
            if (component != null && Array.IndexOf(ComponentsToDrop, component!.GetIl2CppType().Name) >= 0)
            {
                UnityEngine.Object.Destroy(component);
            }
        }
        for (int i = _text.transform.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(_text.transform.GetChild(i).gameObject);
        }
        _text.enableAutoSizing = false;    // one line never needs shrinking
        _text.fontSize = FontSize;
        _text.color = TextColor;
        _text.enableWordWrapping = false;
        _text.overflowMode = TextOverflowModes.Overflow;
        _text.alignment = TextAlignmentOptions.TopLeft;
        _text.raycastTarget = false;    // clicks pass through
        _text.text = string.Empty;
        Plugin.Verbose("Fish line added to the prison cell window.");
    }

    /// <summary>
    /// Depth-first: a child's descendants are searched before its next sibling, and the first match
    /// wins.
    /// </summary>
    private static Transform? FindBelow(Transform root, string name)
    {
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child.name == name) return child;
            var found = FindBelow(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
