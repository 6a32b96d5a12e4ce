// Stand-in for Unity's Input System package (UnityEngine.InputSystem: Keyboard, Mouse, Gamepad and their controls),
// which cannot be had here. The keyboard and the mouse read the same keys as the legacy Input (pressed by the host
// through Input.Press/Tap); a gamepad is plugged in and the host presses its buttons through each control's
// Press/Release/Tap (a trigger takes how far it is pulled).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice : Il2CppSystem.Object
    {
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; } = new Keyboard();

        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl(Input.StateOf(KeyCode.Mouse0));

        public ButtonControl rightButton { get; } = new ButtonControl(Input.StateOf(KeyCode.Mouse1));
    }

    // Its type name tells the kind of controller; this one is a plain (Xbox-style) pad. Set current to null to unplug it.
    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; set; } = new Gamepad();

        public ButtonControl buttonSouth { get; } = new();
        public ButtonControl buttonEast { get; } = new();
        public ButtonControl buttonWest { get; } = new();
        public ButtonControl buttonNorth { get; } = new();
        public ButtonControl leftShoulder { get; } = new();
        public ButtonControl rightShoulder { get; } = new();
        public ButtonControl leftTrigger { get; } = new();
        public ButtonControl rightTrigger { get; } = new();
        public ButtonControl leftStickButton { get; } = new();
        public ButtonControl rightStickButton { get; } = new();
        public ButtonControl startButton { get; } = new();
        public ButtonControl selectButton { get; } = new();
        public DpadControl dpad { get; } = new();
        public StickControl rightStick { get; } = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : Il2CppSystem.Object
    {
        private readonly KeyState _state;

        public ButtonControl() : this(new KeyState()) { }

        internal ButtonControl(KeyState state) { _state = state; }

        public virtual bool isPressed => _state.Down;

        public virtual bool wasPressedThisFrame => _state.PressedThisFrame;

        public float magnitude => _state.Value;

        // The host's hands: value is how far the button is pushed (a trigger's pull), 0 to 1.
        public void Press(float value = 1f) => _state.Press(value);

        public void Release() => _state.Release();

        public void Tap() => _state.Tap();
    }

    // Any keyboard key (read from the legacy Input's keys).
    public class AnyKeyControl : ButtonControl
    {
        public override bool isPressed => Input.AnyKeyboardKeyDown;

        public override bool wasPressedThisFrame => Input.AnyKeyboardKeyPressedThisFrame;
    }

    public class DpadControl : Il2CppSystem.Object
    {
        public ButtonControl up { get; } = new();
        public ButtonControl down { get; } = new();
        public ButtonControl left { get; } = new();
        public ButtonControl right { get; } = new();
    }

    // A stick's directions, each read as a button.
    public class StickControl : Il2CppSystem.Object
    {
        public ButtonControl up { get; } = new();
        public ButtonControl down { get; } = new();
        public ButtonControl left { get; } = new();
        public ButtonControl right { get; } = new();
    }
}
