namespace DeepRising.Server.Fishing;

/// <summary>Where a cast stands between the cast and the hook.</summary>
internal enum SessionState
{
    /// <summary>Cast; the bite is still to come.</summary>
    WaitingForBite,

    /// <summary>Its time has come and the game is asked to show the bite.</summary>
    BiteTriggered,

    /// <summary>The fish bites: the angler may hook it now.</summary>
    Bitten,

    /// <summary>The bite went by unhooked.</summary>
    Missed,

    /// <summary>Hooked; the catch is decided.</summary>
    Hooked
}

/// <summary>Why a fish got away before it was hooked.</summary>
internal enum EscapeReason
{
    /// <summary>
    /// The line came before the bite was there to hook.
    /// </summary>
    TooEarly,
    TooLate,
    LineSlipped
}

/// <summary>Why a hauled Legendary fish was lost.</summary>
internal enum HaulLoss
{
    TooWeak,
    /// <summary>
    /// Also the loss for any haul outcome that has no loss of its own.
    /// </summary>
    TooFar,
    OutOfTime,
    /// <summary>
    /// Also given when an answer cannot be read.
    /// </summary>
    LetGo,
    /// <summary>
    /// Also given when a boated answer came back sooner than the haul can be played.
    /// </summary>
    LineBreak,
    /// <summary>
    /// The character is gone or has no position or health to read.
    /// </summary>
    AnglerGone
}
