namespace DeepRising.Shared
{
    /// <summary>
    /// How rare a fish is, commonest first: the order is compared (a cap on
    /// what servants bring, trophies from Rare up) and sorts the codex.
    /// Common is what a table line without a rarity is.
    /// </summary>
    public enum FishRarity
    {
        /// <summary>
        /// Common must stay the zero value, because a line without a rarity is read as the default.
        /// Comparisons such as Rarity &gt;= Rare depend on this order.
        /// </summary>
        Common,
        Uncommon,
        Rare,
        Legendary
    }

    /// <summary>The hour a fish bites at; Any when the line names none.</summary>
    public enum CatchTime
    {
        /// <summary>
        /// Any is the zero value, so a line that names no hour bites at any hour.
        /// </summary>
        Any,
        Day,
        Night
    }

    /// <summary>
    /// What a hook came to: the fish escaped (nothing on the line), junk, or
    /// a fish.
    /// </summary>
    public enum CatchOutcome
    {
        /// <summary>
        /// Escaped is the zero value. A CatchResult whose outcome is never set reads as Escaped,
        /// and Roll returns one like that when no junk line is open.
        /// </summary>
        Escaped,
        Junk,
        Fish
    }

    /// <summary>A catch's grade by its quality, worst first.</summary>
    public enum CatchGrade
    {
        Weak,
        Good,
        Excellent,
        Perfect
    }

    /// <summary>What adds up to a catch's quality points.</summary>
    public struct QualityInputs
    {
        /// <summary>0 to 1: how well the hook was timed.</summary>
        public float HookAccuracy;
        public int RodPoints;
        public int BaitPoints;
        public int AnglerLevelPoints;
        public int CodexPoints;
        public int StreakCatches;
    }

    /// <summary>Where the rules draw their chances from, in [0, 1).</summary>
    public interface IRandomSource
    {
        /// <summary>
        /// A value of 1 or more would let the weighted picks run past every line into their
        /// last-entry fallbacks.
        /// </summary>
        double NextDouble();
    }

    /// <summary>What an equipped accessory does.</summary>
    public enum AccessoryEffect
    {
        /// <summary>The bone float: a longer window to hook a bite.</summary>
        LongerReaction,

        /// <summary>The reel: a shorter wait for a bite and a shorter haul.</summary>
        FasterBites,

        /// <summary>The sinker: a late hook no longer brings more junk.</summary>
        LessJunk,

        /// <summary>The magnet: junk more often.</summary>
        MoreJunk
    }
}
