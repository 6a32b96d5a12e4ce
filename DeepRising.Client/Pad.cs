/*
 * Reads the current gamepad through Unity's Input System and answers questions about its buttons:
 * held, pressed this frame, how deeply pressed, a modifier chord, the right stick's direction, a
 * text label and the game's own sprite for a button. Every reader goes through Current and
 * Control, which turn a PadButton into the device's ButtonControl. Any exception calls Fail, which
 * sets a shared flag that makes Current return null, so from then on each question answers false,
 * zero or null. Update, called once a frame, records whether the controller or the keyboard and
 * mouse was used last. Sprites come from the game's ControlsVisualMapping and are cached for each
 * kind of device.
 */
using System;
using BepInEx.Logging;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DeepRising.Client;

// The controller side. Every question below asks the controller directly,
// this frame. Once reading it has failed, every question answers
// "not pressed" from then on.
internal static class Pad
{
    /// <summary>
    /// Set only by Fail and never cleared here, so one failure turns controller reading off for the
    /// rest of the session.
    /// </summary>
    private static bool _failed;
    private static bool _inUse;

    // Whether the last button pressed was the controller's rather than a
    // keyboard key or a mouse button.
    public static bool InUse => _inUse;

    /// <summary>
    /// Indexed by the button's integer value, with the empty label at index 0 in step with the null
    /// at index 0 of ControlPathEnds, so this order has to match PadButton's.
    /// </summary>
    private static readonly string[] Labels =
    {
        "",
        "A", "B", "X", "Y",          // the four face buttons
        "LB", "RB", "LT", "RT",      // shoulders, triggers
        "L3", "R3",                  // stick clicks
        "D-pad Up", "D-pad Down", "D-pad Left", "D-pad Right",
        "Start", "Select",
    };

    public static bool Held(PadButton button)
    {
        try
        {
            return Control(button)?.isPressed ?? false;
        }
        catch (Exception exception)
        {
            Fail(exception);
            return false;
        }
    }

    // How hard a control is being pressed, 0 to 1.
    public static float PressOf(PadButton button)
    {
        try
        {
            var control = Control(button);
            if (control == null) return 0f;
            // A negative magnitude is treated as no analog reading, and the answer falls back to 1
            // or 0 from the pressed state; otherwise it is clamped, so 0.4 stays 0.4 and 1.2
            // becomes 1.
            float magnitude = control.magnitude;
            return magnitude >= 0f ? Mathf.Clamp01(magnitude)
                : (control.isPressed ? 1f : 0f);
        }
        catch (Exception exception)
        {
            Fail(exception);
            return 0f;
        }
    }

    public static bool Pressed(PadButton button)
    {
        try
        {
            return Control(button)?.wasPressedThisFrame ?? false;
        }
        catch (Exception exception)
        {
            Fail(exception);
            return false;
        }
    }

    /// <summary>
    /// True on the frame the button goes down while the modifier from the settings is held; if that
    /// modifier is None, Held returns false and no chord ever fires.
    /// </summary>
    public static bool ChordPressed(PadButton button) =>
        Held(ClientSettings.PadModifier) && Pressed(button);

    // The right stick, up/down: 1, -1 or 0.
    public static int RightStickVertical()
    {
        var pad = Current();
        if (pad == null) return 0;
        try
        {
            // Up is checked first, so if both directions read pressed the answer is 1.
            if (pad.rightStick.up.isPressed) return 1;
            return pad.rightStick.down.isPressed ? -1 : 0;
        }
        catch (Exception exception)
        {
            Fail(exception);
            return 0;
        }
    }

    public static string LabelOf(PadButton button) => Labels[(int)button];

    // The game's own pictures of the controller's buttons, taken from its
    // ControlsVisualMapping for the kind of controller in use.
    public static Sprite RightStickPicture => PictureAt(RightStickPictureIndex);

    public static Sprite DpadPicture => PictureAt(DpadPictureIndex);

    /// <summary>
    /// Other buttons use their integer value as the index into Pictures, the same numbering as
    /// ControlPathEnds.
    /// </summary>
    public static Sprite? PictureOf(PadButton button) => button == PadButton.None ? null : PictureAt((int)button);

    private static Sprite? PictureAt(int index)
    {
        if (_failed) return null;
        try
        {
            // The device's type name is the cache key, so switching to another kind of controller,
            // or to no controller (an empty name), triggers a reload.
            string device = Current()?.GetIl2CppType().Name ?? string.Empty;
            // LoadPictures can return without loading, either inside its one-second wait or when
            // no mapping exists, and then whatever Pictures already holds is returned, possibly
            // null.
            if (!_picturesLoaded || device != _picturesOfDevice) LoadPictures(device);
            return Pictures[index];
        }
        catch (Exception exception)
        {
            // The pictures are marked loaded but left empty, so a reload is tried again only when
            // the device name differs from the last one loaded.
            _picturesLoaded = true;
            Array.Clear(Pictures, 0, Pictures.Length);
            Plugin.Logger.LogError($"Reading the game's pictures of the controller's buttons failed: {exception}");
            return null;
        }
    }

    private static void LoadPictures(string device)
    {
        // A search runs at most once per PictureSearchSeconds of unscaled time, even when it finds
        // nothing.
        if (Time.unscaledTime < _nextPictureSearch) return;
        _nextPictureSearch = Time.unscaledTime + PictureSearchSeconds;

        ControlsVisualMapping? mapping = null;
        var all = Resources.FindObjectsOfTypeAll<ControlsVisualMapping>();
        // If several mappings are loaded, the last non-null one in the list is used.
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] != null) mapping = all[i];
        }
        if (mapping == null) return;

        bool playStation = false;
        // Any device name containing one of PlayStationDeviceWords, ignoring case, picks the
        // PlayStation table; every other device, including none, gets the Xbox table.
        for (int i = 0; i < PlayStationDeviceWords.Length; i++)
        {
            if (device.IndexOf(PlayStationDeviceWords[i], StringComparison.OrdinalIgnoreCase) >= 0) playStation = true;
        }
        var table = playStation ? mapping.PSData : mapping.XboxData;

        Array.Clear(Pictures, 0, Pictures.Length);
        int found = 0;
        string paths = string.Empty;
        foreach (var entry in table)
        {
            string path = entry.ControlPath ?? string.Empty;
            paths += " " + path;
            // Slot 0 is skipped because its entry is null. A path matches by its ending: one
            // ending in "/dpad/up" fills slot 11 but not slot 18, which needs a path ending
            // exactly in "/dpad". Only the first matching entry with a sprite fills each slot.
            for (int i = 1; i < ControlPathEnds.Length; i++)
            {
                if (Pictures[i] == null && path.EndsWith(ControlPathEnds[i], StringComparison.OrdinalIgnoreCase)
                    && entry.InputSprite != null)
                {
                    Pictures[i] = entry.InputSprite;
                    found++;
                }
            }
        }
        _picturesLoaded = true;
        _picturesOfDevice = device;
        Plugin.Verbose($"[pad pictures] device {device}, {(playStation ? "PlayStation" : "Xbox")} table: {found} of {ControlPathEnds.Length - 1} buttons have a picture; the table's paths:{paths}");
    }

    public static string ChordLabelOf(PadButton button) =>
        button == PadButton.None ? string.Empty
            : LabelOf(ClientSettings.PadModifier) + ChordJoin + LabelOf(button);

    private const string ChordJoin = " + ";

    // Once a frame: which was used last, a keyboard key or mouse button, or
    // one of the controller's buttons.
    public static void Update()
    {
        if (_failed) return;
        try
        {
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            // A key or a left or right mouse click this frame is checked first and wins over a
            // controller press in the same frame; a frame with no press at all leaves _inUse as it
            // was.
            if ((keyboard != null && keyboard.anyKey.wasPressedThisFrame)
                || (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)))
            {
                _inUse = false;
                return;
            }
            // Walks every PadButton value from South to Select, and the first one pressed this
            // frame marks the controller as in use.
            for (var button = PadButton.South; button <= PadButton.Select; button++)
            {
                if (Pressed(button)) { _inUse = true; return; }
            }
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    private static Gamepad? Current()
    {
        if (_failed) return null;
        try { return Gamepad.current; }
        catch (Exception exception) { Fail(exception); return null; }
    }

    /// <summary>
    /// Triggers are ButtonControls too, which is what lets PressOf read how far they are pressed.
    /// </summary>
    private static ButtonControl? Control(PadButton button)
    {
        if (button == PadButton.None) return null;
        var pad = Current();
        if (pad == null) return null;
        try
        {
            return button switch
            {
                PadButton.South => pad.buttonSouth,
                PadButton.East => pad.buttonEast,
                PadButton.West => pad.buttonWest,
                PadButton.North => pad.buttonNorth,
                PadButton.LeftShoulder => pad.leftShoulder,
                PadButton.RightShoulder => pad.rightShoulder,
                PadButton.LeftTrigger => pad.leftTrigger,
                PadButton.RightTrigger => pad.rightTrigger,
                PadButton.LeftStickPress => pad.leftStickButton,
                PadButton.RightStickPress => pad.rightStickButton,
                PadButton.DpadUp => pad.dpad.up,
                PadButton.DpadDown => pad.dpad.down,
                PadButton.DpadLeft => pad.dpad.left,
                PadButton.DpadRight => pad.dpad.right,
                PadButton.Start => pad.startButton,
                PadButton.Select => pad.selectButton,
                _ => null,
            };
        }
        catch (Exception exception)
        {
            Fail(exception);
            return null;
        }
    }

    private static void Fail(Exception exception)
    {
        // Clearing _inUse stops the rest of the mod from treating the controller as the last input
        // once reading has stopped.
        _failed = true;
        _inUse = false;
        Plugin.Logger.LogError($"Reading the controller failed; the mod's controller buttons are off: {exception}");
    }

    // The game's pictures of the controller buttons, filled on the first ask
    // and refilled whenever a different kind of controller turns up. Each is
    // found by how its control path ends; the last two are the right stick
    // and the d-pad.
    private static readonly string[] ControlPathEnds =
    {
        null!,
        "/buttonSouth", "/buttonEast", "/buttonWest", "/buttonNorth",
        "/leftShoulder", "/rightShoulder", "/leftTrigger", "/rightTrigger",
        "/leftStickPress", "/rightStickPress",
        "/dpad/up", "/dpad/down", "/dpad/left", "/dpad/right",
        "/start", "/select",
        "/rightStick", "/dpad",           // the right stick and the d-pad
    };
    /// <summary>
    /// Sized like ControlPathEnds so that slot i holds the sprite for ControlPathEnds[i]; the two
    /// index constants point at its last two slots.
    /// </summary>
    private static readonly Sprite?[] Pictures = new Sprite?[ControlPathEnds.Length];
    private const int RightStickPictureIndex = 17, DpadPictureIndex = 18;
    private const float PictureSearchSeconds = 1f;
    private static float _nextPictureSearch;
    private static bool _picturesLoaded;
    private static string? _picturesOfDevice;
    private static readonly string[] PlayStationDeviceWords = { "DualShock", "DualSense" };
}
