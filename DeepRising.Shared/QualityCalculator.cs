/*
 * Turns a catch's inputs into a quality from 1 to 100, maps that to a grade, and maps the grade to
 * a rarity shift and an XP multiplier. Reaction time becomes hook accuracy in TryGetHookAccuracy;
 * Compute scales that into points and adds rod, bait, level, codex and streak points. The 75 and
 * 50 grade steps and the per-grade values are fixed here, while the rest comes from
 * FishingBalance.
 */
namespace DeepRising.Shared
{
    public static class QualityCalculator
    {
        private const float FullAccuracy = 1f;

        // True inside the reaction window; accuracy fades from full to nothing after the perfect part.
        public static bool TryGetHookAccuracy(float secondsAfterBite, FishingBalance balance, out float accuracy)
        {
            accuracy = 0f;
            if (secondsAfterBite < 0f || secondsAfterBite > balance.MaxReactionSeconds) return false;
            // With 0.3 s perfect and 1.0 s max, fade is 0.7. At 0.65 s accuracy is 1 - 0.35 / 0.7
            // = 0.5, and it reaches 0 at exactly max. A fade of zero or less keeps full accuracy
            // and avoids dividing by it.
            float fade = balance.MaxReactionSeconds - balance.PerfectReactionSeconds;
            accuracy = secondsAfterBite <= balance.PerfectReactionSeconds || fade <= 0f ? FullAccuracy
                : FullAccuracy - (secondsAfterBite - balance.PerfectReactionSeconds) / fade;
            return true;
        }

        // The streak is a reward and never a penalty, and the cap holds however long the run goes on.
        public static int StreakPoints(int streakCatches, FishingBalance balance)
        {
            // At 2 points per catch with a cap of 10, a streak of 7 gives 10.
            return System.Math.Min(System.Math.Max(streakCatches, 0) * balance.StreakPointsPerCatch, balance.StreakMaxPoints);
        }

        public static int Compute(QualityInputs inputs, FishingBalance balance)
        {
            float accuracy = System.Math.Clamp(inputs.HookAccuracy, 0f, FullAccuracy);
            int raw = (int)System.Math.Round(accuracy * balance.HookAccuracyMaxPoints)
                + inputs.RodPoints
                + inputs.BaitPoints
                + inputs.AnglerLevelPoints
                + inputs.CodexPoints
                + StreakPoints(inputs.StreakCatches, balance);
            // Even with no points at all the quality never drops below 1.
            return System.Math.Clamp(raw, 1, 100);
        }

        public static CatchGrade GradeOf(int quality, FishingBalance balance)
        {
            if (quality >= balance.PerfectCatchThreshold) return CatchGrade.Perfect;
            if (quality >= 75) return CatchGrade.Excellent;
            if (quality >= 50) return CatchGrade.Good;
            return CatchGrade.Weak;
        }

        public static float RarityShiftOf(CatchGrade grade)
        {
            switch (grade)
            {
                case CatchGrade.Good: return 0.02f;
                case CatchGrade.Excellent: return 0.05f;
                case CatchGrade.Perfect: return 0.10f;
                default: return 0f;
            }
        }

        public static float XpMultiplierOf(CatchGrade grade)
        {
            switch (grade)
            {
                case CatchGrade.Good: return 1.0f;
                case CatchGrade.Excellent: return 1.25f;
                case CatchGrade.Perfect: return 1.5f;
                default: return 0.75f;
            }
        }
    }
}
