using System;

namespace DeepRising.Shared
{
    /// <summary>
    /// How a rare or legendary catch lifts a blood's quality, against the
    /// quality stages' thresholds.
    /// </summary>
    public static class BloodQualityRules
    {
        /// <summary>The game's own top quality for a blood.</summary>
        public const float MaxQuality = 100f;

        /// <summary>Percent per whole unit, the length the player reads bonuses in.</summary>
        public const float PointsPerUnit = 100f;

        /// <summary>An uncommon catch adds at most this much.</summary>
        public const float RareFishBonus = 1f;

        /// <summary>An uncommon catch lifts the quality no higher than this.</summary>
        public const float RareFishCap = 94f;

        /// <summary>A legendary catch adds this much.</summary>
        public const float LegendaryFishBonus = 5f;

        /// <summary>A legendary catch may reach the game's own top quality.</summary>
        public const float LegendaryFishCap = MaxQuality;

        /// <summary>Where the quality stages start.</summary>
        public static readonly float[] TierThresholds = { 1f, 30f, 60f, 90f, 100f };

        /// <summary>Up by the bonus, but not into the next stage nor past the cap, lowering nothing.</summary>
        public static float AfterRareFish(float current)
        {
            // The cap is RareFishCap or one below the next stage above current, whichever is
            // lower. 28.0 gives cap 29 and result 29. 29.5 gives cap 29, so it stays at 29.5. At
            // 100 no stage lies above, the cap stays 94, and nothing changes.
            float cap = RareFishCap;
            foreach (var threshold in TierThresholds)
            {
                if (threshold > current)
                {
                    cap = Math.Min(cap, threshold - 1f);
                    break;
                }
            }
            // The outer Max keeps a quality already above the cap as it is rather than pulling it
            // down.
            return Math.Max(current, Math.Min(current + RareFishBonus, cap));
        }

        /// <summary>Up by the legendary bonus up to the cap, never below what the catch began at.</summary>
        public static float AfterLegendaryFish(float current) =>
            Math.Max(current, Math.Min(current + LegendaryFishBonus, LegendaryFishCap));
    }
}
