using BepInEx.Configuration;
using UnityEngine;

namespace DeepRising.Client;

// The mod's settings: the keys and controller buttons it answers to, and the
// switches meant for its development.
internal static class ClientSettings
{
    private const string KeysSection = "Keys";
    private const string PadSection = "Controller";
    private const string ResearchSection = "Research";
    // The buttons of the pad a setting may name: South is the cross or the A,
    // West the square or the X.
    private const string PadNames =
        "One of: South (A / cross), East (B / circle), West (X / square), North (Y / triangle), LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, LeftStickPress, RightStickPress, DpadUp, DpadDown, DpadLeft, DpadRight, Start, Select, or None for no button.";
    // What a KeyCode may be called in the settings file.
    private const string KeyNames =
        "Any name of Unity's KeyCode: a letter (H), F1-F15, Alpha0-Alpha9 for the digit row, Keypad0-Keypad9, Mouse3, Mouse4, ... or None for no key.";
    /// <summary>
    /// These are the prefixes of Unity's KeyCode names as ToString gives them. LabelOf cuts them
    /// off, so they must match those names exactly.
    /// </summary>
    private const string DigitRowPrefix = "Alpha";
    private const string KeypadPrefix = "Keypad";
    private const string KeypadLabelPrefix = "Num";
    private const string EscapeLabel = "Esc";
    // The two mouse buttons as the game's prompts name them, in English and
    // in Polish.
    private const string LeftMouseLabel = "LMB";
    private const string LeftMouseLabelPl = "LPM";
    private const string RightMouseLabel = "RMB";
    private const string RightMouseLabelPl = "PPM";
    /// <summary>
    /// Null until Initialize binds them. Until then the properties below read as None or false, so
    /// no key answers and no research log is written.
    /// </summary>
    private static ConfigEntry<KeyCode>? _rodKey;
    private static ConfigEntry<KeyCode>? _baitPanelKey;
    private static ConfigEntry<KeyCode>? _uiDumpKey;
    private static ConfigEntry<bool>? _buffStateLog;
    private static ConfigEntry<KeyCode>? _haulKey;
    private static ConfigEntry<KeyCode>? _haulLetGoKey;
    private static ConfigEntry<PadButton>? _padModifier;
    private static ConfigEntry<PadButton>? _padRod;
    private static ConfigEntry<PadButton>? _padBaitPanel;
    private static ConfigEntry<PadButton>? _padHaul;
    private static ConfigEntry<PadButton>? _padHaulLetGo;
    private static ConfigEntry<bool>? _clonesShareSourceAsset;
    private static ConfigEntry<string>? _continueAddress;
    private static ConfigEntry<bool>? _verboseLog;
    private static ConfigEntry<bool>? _spawnWireLog;
    private static ConfigEntry<bool>? _traceFile;

    // Whether the log gets what the client module builds and where.
    public static bool VerboseLog => _verboseLog?.Value ?? false;

    // Whether the log gets the prefab the server names for each buff of the
    // mod it sends after joining.
    public static bool SpawnWireLog => _spawnWireLog?.Value ?? false;

    // Each step of registering the mod's items, written to a file of its own
    // as it happens, so the last line survives a crash of the game.
    public static bool TraceFile => _traceFile?.Value ?? false;

    // What Continue joins before the game does, for a test of this mod without
    // the public internet; empty leaves Continue to the game.
    public static string ContinueAddress => _continueAddress?.Value ?? string.Empty;

    public static KeyCode RodKey => _rodKey?.Value ?? KeyCode.None;
    public static KeyCode BaitPanelKey => _baitPanelKey?.Value ?? KeyCode.None;
    public static KeyCode UiDumpKey => _uiDumpKey?.Value ?? KeyCode.None;
    // Whether the buffs of the mod that are in the world are written to a
    // file whenever that changes.
    public static bool BuffStateLog => _buffStateLog?.Value ?? false;
    public static KeyCode HaulKey => _haulKey?.Value ?? KeyCode.None;
    public static KeyCode HaulLetGoKey => _haulLetGoKey?.Value ?? KeyCode.None;
    public static PadButton PadModifier => _padModifier?.Value ?? PadButton.None;
    public static PadButton PadRod => _padRod?.Value ?? PadButton.None;
    public static PadButton PadBaitPanel => _padBaitPanel?.Value ?? PadButton.None;
    public static PadButton PadHaul => _padHaul?.Value ?? PadButton.None;
    public static PadButton PadHaulLetGo => _padHaulLetGo?.Value ?? PadButton.None;

    /// <summary>
    /// Binds every entry to the settings file. The properties only read their defaults until this
    /// has run.
    /// </summary>
    public static void Initialize(ConfigFile config)
    {
        _rodKey = config.Bind(KeysSection, "RodKey", KeyCode.H,
            $"Takes the fishing pole out of the inventory, or puts it back. {KeyNames}");
        _baitPanelKey = config.Bind(KeysSection, "BaitPanelKey", KeyCode.F6,
            $"Opens and closes the list of baits; a click on the bait slot does the same. {KeyNames}");
        _haulKey = config.Bind(KeysSection, "HaulKey", KeyCode.Mouse0,
            $"Held to pull the line in a haul; Mouse0 is the left mouse button. {KeyNames}");
        _haulLetGoKey = config.Bind(KeysSection, "HaulLetGoKey", KeyCode.Mouse1,
            $"Lets the line go in a haul, as Escape always does; Mouse1 is the right mouse button. {KeyNames}");
        _padModifier = config.Bind(PadSection, "Modifier", PadButton.RightStickPress,
            $"Held while Rod or BaitPanel is pressed; the game gets none of the controller while it is held. {PadNames}");
        _padRod = config.Bind(PadSection, "Rod", PadButton.DpadUp,
            $"With Modifier held: takes the fishing pole out of the inventory, or puts it back. {PadNames}");
        _padBaitPanel = config.Bind(PadSection, "BaitPanel", PadButton.DpadDown,
            $"With Modifier held: opens and closes the list of baits. In the list the D-pad moves, South picks and East closes. {PadNames}");
        _padHaul = config.Bind(PadSection, "Haul", PadButton.RightTrigger,
            $"Held to pull the line in a haul; a trigger pulls the harder the further it is pressed. {PadNames}");
        _padHaulLetGo = config.Bind(PadSection, "HaulLetGo", PadButton.East,
            $"Lets the line go in a haul. {PadNames}");
        _buffStateLog = config.Bind(ResearchSection, "BuffStateLog", false,
            "For the mod's development: writes to BepInEx/DeepRising.buffbar.txt which buffs of the mod are in the world whenever that changes. Looking costs some time every second.");
        // The value is copied out once here and the entry is not kept, so a change to FrameTimings
        // in the file waits for the next start.
        Probe.FrameTimings.Enabled = config.Bind(ResearchSection, "FrameTimings", false,
            "For the mod's development: writes to the log the frames in which the mod took long or the whole frame was long, and every minute how long each part of the mod takes. Read when the game starts.").Value;
        // Lines from the frame timings go to the mod's BepInEx log.
        Probe.FrameTimings.Log = line => Plugin.Logger.LogInfo(line);
        _uiDumpKey = config.Bind(ResearchSection, "UiDumpKey", KeyCode.None,
            "For the mod's development: writes the tree of the game's interface to BepInEx/DeepRising.ui.txt.");
        _clonesShareSourceAsset = config.Bind(ResearchSection, "ClonesShareSourceAsset", false,
            "For the mod's development: the buffs of brews and seals are left with the asset of the potion they are cloned from. Brews may then show as that potion.");
        // The value is copied once here. Nothing reads the entry again, so a change made while the
        // game runs waits for the next start.
        CustomItems.PrefabCloner.ShareSourceAsset = _clonesShareSourceAsset.Value;
        _continueAddress = config.Bind(ResearchSection, "ContinueAddress", string.Empty,
            "For the mod's development: an address such as 127.0.0.1:9876 that Continue in the main menu joins at once. The game itself continues at the public address the server gave when it was last joined, which a server on this machine or network cannot be reached at. Empty leaves Continue to the game.");
        _verboseLog = config.Bind(ResearchSection, "VerboseLog", false,
            "For the mod's development or a bug report: writes to the log what the client module builds and where (bait slot, panels, map outlines, controller pictures, hauls).");
        _spawnWireLog = config.Bind(ResearchSection, "SpawnWireLog", false,
            "For the mod's development: writes to the log which prefab the server names for each buff of the mod it sends after joining. Costs time on every network update while on.");
        _traceFile = config.Bind(ResearchSection, "TraceFile", false,
            "For the mod's development or a bug report: writes each step of registering the mod's items to BepInEx/DeepRising.trace.txt as it happens, so the last line survives a crash of the game.");
    }

    /// <summary>
    /// None never counts as pressed, which is how a setting of None turns a key off. GetKeyDown is
    /// true only in the frame the key goes down, so holding a key gives one press.
    /// </summary>
    public static bool Pressed(KeyCode key) =>
        key != KeyCode.None && Input.GetKeyDown(key);

    // The name a key is shown by: short names for Escape and the two mouse
    // buttons, the bare digit for a key of the digit row and "Num" before a
    // key of the keypad; any other key keeps Unity's name.
    public static string LabelOf(KeyCode key)
    {
        // An unbound key has an empty label.
        if (key == KeyCode.None) return string.Empty;
        if (key == KeyCode.Escape) return EscapeLabel;
        // These checks come before the name checks below. Mouse0 and Mouse1 take the Polish label
        // when BaitState.IsPolish holds.
        if (key == KeyCode.Mouse0) return BaitState.IsPolish ? LeftMouseLabelPl : LeftMouseLabel;
        if (key == KeyCode.Mouse1) return BaitState.IsPolish ? RightMouseLabelPl : RightMouseLabel;
        var name = key.ToString();
        // Alpha5 becomes "5" and Keypad7 becomes "Num7". Other keypad keys follow the same rule,
        // so KeypadEnter becomes "NumEnter". Mouse3 and the rest keep Unity's name.
        if (name.StartsWith(DigitRowPrefix)) return name[DigitRowPrefix.Length..];
        if (name.StartsWith(KeypadPrefix)) return KeypadLabelPrefix + name[KeypadPrefix.Length..];
        return name;
    }
}
