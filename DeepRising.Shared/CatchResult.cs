namespace DeepRising.Shared
{
    /// <summary>
    /// What a resolved catch produces: the outcome, its quality, its grade,
    /// the table entry and count it maps to, and the legendary the cast
    /// tried for, if any.
    /// </summary>
    public sealed class CatchResult
    {
        public CatchOutcome Outcome;
        public int Quality;
        public CatchGrade Grade;
        public LootEntry Entry;
        public int Count;
        public LootEntry LegendaryAttempt;

        /// <summary>
        /// Only the outcome is set; quality, grade and count stay zero-default, both entries null.
        /// </summary>
        public static CatchResult Escaped() =>
            new CatchResult { Outcome = CatchOutcome.Escaped };
    }
}
