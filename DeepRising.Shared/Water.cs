using System;

namespace DeepRising.Shared
{
    /// <summary>The water a fish needs; Any when the line names none.</summary>
    public enum WaterNeed
    {
        Any,
        Deep,
        Silver
    }

    /// <summary>
    /// The kind of a water. The numbers index per-kind counts and go over the
    /// wire, so they stay as they are.
    /// </summary>
    public enum WaterType
    {
        Shallow = 0,
        Deep = 1,
        Silver = 2
    }

    /// <summary>
    /// What kind a water is and which fish it holds. Deep water is a large
    /// one; silver water is the deep water of the silver regions, so it holds
    /// the deep water's fish too.
    /// </summary>
    public static class WaterRules
    {
        public static WaterType TypeOf(int placeCount, string region, WaterBalance balance)
        {
            // Too few places makes a water shallow whatever its region; a water has to be deep
            // before it can be silver.
            if (placeCount < balance.DeepWaterPlaces) return WaterType.Shallow;
            // A null region list is treated as empty. Names match after trimming and ignoring
            // case.
            foreach (var silver in balance.SilverWaterRegions ?? new System.Collections.Generic.List<string>())
                if (string.Equals(silver?.Trim(), region, StringComparison.OrdinalIgnoreCase))
                    return WaterType.Silver;
            return WaterType.Deep;
        }

        public static bool Satisfies(WaterType water, WaterNeed need)
        {
            switch (need)
            {
                // Silver water holds the deep water's fish, so it meets a Deep need too.
                case WaterNeed.Deep: return water == WaterType.Deep || water == WaterType.Silver;
                case WaterNeed.Silver: return water == WaterType.Silver;
                // Any, and any value not listed, is met by every water.
                default: return true;
            }
        }

        /// <summary>The need as a clause of what a fish needs; empty when it needs no water.</summary>
        public static string NameOf(WaterNeed need, string language)
        {
            // Only the exact code "pl" gives Polish; any other language, null included, reads
            // English.
            var polish = language == "pl";
            switch (need)
            {
                case WaterNeed.Deep: return polish ? "głęboka woda" : "deep water";
                case WaterNeed.Silver: return polish ? "srebrna woda" : "silver water";
                default: return string.Empty;
            }
        }

        /// <summary>The water's name in lower case.</summary>
        public static string NameOf(WaterType water, string language)
        {
            var polish = language == "pl";
            switch (water)
            {
                case WaterType.Deep: return polish ? "głęboka" : "deep";
                case WaterType.Silver: return polish ? "srebrna" : "silver";
                // Shallow and any value not listed both read as shallow.
                default: return polish ? "płytka" : "shallow";
            }
        }
    }
}
