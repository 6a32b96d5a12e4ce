namespace DeepRising.Client;

// The controller's buttons, in the order of Pad's labels and control paths:
// the value of each indexes both. None is no button at all.
internal enum PadButton
{
    /// <summary>
    /// None is zero, so a default PadButton means no button; the rest must keep Pad's order.
    /// </summary>
    None,
    South, East, West, North,                   // the four face buttons
    LeftShoulder, RightShoulder, LeftTrigger, RightTrigger,
    LeftStickPress, RightStickPress,            // stick clicks
    DpadUp, DpadDown, DpadLeft, DpadRight,
    Start, Select,
}
