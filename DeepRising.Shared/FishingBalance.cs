namespace DeepRising.Shared
{
    /// <summary>
    /// The core catch ruleset. Systems that change it work on a clone of it.
    /// </summary>
    public sealed class FishingBalance
    {
        /// <summary>A copy systems may modify without touching the original.</summary>
        public FishingBalance Clone() => (FishingBalance)MemberwiseClone();

        /// <summary>Chance a hook catches the fish rather than junk.</summary>
        public float BaseFishChance = 0.75f;

        /// <summary>
        /// The extra junk chance a late hook brings.
        /// </summary>
        public float WeakCatchJunkChance = 0.15f;

        /// <summary>The reaction time within which a hook counts as Perfect.</summary>
        public float PerfectReactionSeconds = 0.35f;

        /// <summary>The longest reaction window a player has to hook a bite.</summary>
        public float MaxReactionSeconds = 1.2f;

        /// <summary>The ruleset's shortest wait for a bite after casting.</summary>
        public float MinBiteDelaySeconds = 4f;

        /// <summary>The ruleset's longest wait for a bite after casting.</summary>
        public float MaxBiteDelaySeconds = 12f;

        /// <summary>
        /// The most a hook's accuracy may add to a catch's quality points.
        /// </summary>
        public int HookAccuracyMaxPoints = 60;

        /// <summary>Quality points each consecutive Perfect catch adds before the bonus is capped.</summary>
        public int StreakPointsPerCatch = 2;

        /// <summary>The most the streak bonus may add to one catch's quality points.</summary>
        public int StreakMaxPoints = 10;

        /// <summary>A catch counts as Perfect from this quality up.</summary>
        public int PerfectCatchThreshold = 90;
    }
}
