// Stand-in for UnityEngine's legacy input manager (Input, KeyCode), the engine's reading of the keyboard and mouse,
// which cannot be had here. The host presses the keys: Press holds a key down from the next frame on, Release lets it
// go, Tap presses it for the next frame only; MoveMouse and Scroll place the pointer and turn the wheel, Type types.
namespace UnityEngine;

public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

// The state of one key or button, moved along by the frame loop.
internal sealed class KeyState
{
    private static readonly List<KeyState> Tapped = new();

    static KeyState() => FrameLoop.FrameEnded += () =>
    {
        foreach (KeyState key in Tapped.ToArray())
        {
            if (key._pressedFrame > Time.frameCount) continue;
            key.Release();
            Tapped.Remove(key);
        }
    };

    private int _pressedFrame = -1;

    public bool Down { get; private set; }

    public float Value { get; private set; }

    public bool PressedThisFrame => Down && _pressedFrame == Time.frameCount;

    // Pressed between frames: down in the next frame (and pressed "this frame" there).
    public void Press(float value = 1f)
    {
        if (!Down) _pressedFrame = Time.frameCount + (FrameLoop.InFrame ? 0 : 1);
        Down = true;
        Value = value;
    }

    public void Release()
    {
        Down = false;
        Value = 0f;
    }

    public void Tap(float value = 1f)
    {
        Press(value);
        if (!Tapped.Contains(this)) Tapped.Add(this);
    }
}

public static class Input
{
    private static readonly Dictionary<KeyCode, KeyState> Keys = new();
    private static Vector2 _scroll;
    private static int _scrollFrame = -1;
    private static string _typed = string.Empty;
    private static int _typedFrame = -1;

    internal static KeyState StateOf(KeyCode key)
    {
        if (!Keys.TryGetValue(key, out KeyState state)) Keys[key] = state = new KeyState();
        return state;
    }

    public static bool GetKey(KeyCode key) => key != KeyCode.None && StateOf(key).Down;

    public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && StateOf(key).PressedThisFrame;

    internal static bool AnyKeyboardKeyDown => Keys.Any(pair => pair.Key < KeyCode.Mouse0 && pair.Value.Down);

    // Whether a keyboard key (not a mouse button) went down this frame.
    internal static bool AnyKeyboardKeyPressedThisFrame =>
        Keys.Any(pair => pair.Key < KeyCode.Mouse0 && pair.Value.PressedThisFrame);

    public static Vector3 mousePosition { get; private set; }

    public static Vector2 mouseScrollDelta => _scrollFrame == Time.frameCount ? _scroll : Vector2.zero;

    // The characters typed this frame: those of the keys pressed (letters, digits, space), then the text typed.
    public static string inputString =>
        new string(Keys.Where(pair => pair.Value.PressedThisFrame && pair.Key is KeyCode.Space or >= KeyCode.Alpha0 and <= KeyCode.Alpha9 or >= KeyCode.A and <= KeyCode.Z)
            .Select(pair => (char)pair.Key).ToArray()) + (_typedFrame == Time.frameCount ? _typed : string.Empty);

    // The host's hands.
    public static void Press(KeyCode key) => StateOf(key).Press();

    public static void Release(KeyCode key) => StateOf(key).Release();

    public static void Tap(KeyCode key) => StateOf(key).Tap();

    public static void MoveMouse(Vector2 screenPoint) => mousePosition = screenPoint;

    // Turns the wheel during the next frame.
    public static void Scroll(Vector2 delta)
    {
        _scroll = delta;
        _scrollFrame = Time.frameCount + (FrameLoop.InFrame ? 0 : 1);
    }

    // Types the text during the next frame.
    public static void Type(string text)
    {
        _typed = text;
        _typedFrame = Time.frameCount + (FrameLoop.InFrame ? 0 : 1);
    }
}
