using System;

namespace DeepRising.Shared
{
    /// <summary>
    /// The prisoners' effects, pure and side-free so their numbers and the
    /// health arithmetic can be tested without the game loop.
    /// </summary>
    public static class PrisonerEffectRules
    {
        public const int Drawings = 8;

        /// <summary>
        /// The sturgeon's drain lands at half strength.
        /// </summary>
        public const float SturgeonDrainHealthFactor = 0.5f;

        /// <summary>The voltfang's drain takes no health.</summary>
        public const float VoltfangDrainHealthFactor = 0f;

        /// <summary>A drain at full strength.</summary>
        public const float FullDrainHealthFactor = 1f;

        /// <summary>
        /// Health after a hit pass saw a loss, with only <paramref name="factor"/>
        /// of the loss landing. Only a loss is scaled; a heal passes untouched.
        /// </summary>
        public static float HealthAfterLoss(float before, float after, float factor)
        {
            // A gain or no change returns as is, so the factor never softens a heal.
            if (after >= before) return after;
            // The factor is clamped to 0..1, so a loss never grows. E.g. 100 to 60 at 0.5 gives
            // 80.
            return before - (before - after) * Math.Clamp(factor, 0f, 1f);
        }
    }
}
