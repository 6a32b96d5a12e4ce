using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    // The Deep Waters' own rules.
    public sealed class WaterBalance
    {
        public int DeepWaterPlaces = 13;

        public List<string> SilverWaterRegions = new List<string>() { "SilverlightHills" };

        public static WaterBalance Current = new WaterBalance();

        // The regions; spaces around each name are keyboard noise, not part of it.
        public static List<string> ParseRegions(string setting)
        {
            var names = new List<string>();
            // Null gives an empty list, blank entries are dropped and duplicates kept, so " A, ,B"
            // gives A and B.
            foreach (var field in (setting ?? string.Empty).Split(',')) if (field.Trim().Length > 0) names.Add(field.Trim());
            return names;
        }
    }

}
