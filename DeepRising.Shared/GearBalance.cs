using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeepRising.Shared
{
    /// <summary>
    /// The numbers of the brews, the Seals, the rods and the accessories. The
    /// server reads them from its settings and announces them in its hello, so
    /// the client shows what the server runs on. Tier arrays hold the first to
    /// third tier.
    /// </summary>
    public sealed class GearBalance
    {
        /// <summary>
        /// Each array's length is part of the wire. FromWire reads each word against the default's
        /// length, so a word with another count keeps the default.
        /// </summary>
        public float[] BrewDurationMinutes = { 30f, 60f, 120f };
        public float[] BrewEssenceAmount = { 30f, 60f, 100f };
        public float[] BrewYieldBonus = { 0.1f, 0.2f, 0.3f };
        public float[] BrewBloodDrainReduction = { 0.1f, 0.2f, 0.3f };
        public float[] BrewSunResistance = { 25f, 50f, 75f };
        public float[] BrewHolyResistance = { 25f, 50f, 100f };
        public float[] BrewGarlicResistance = { 25f, 50f, 1000f };
        public float[] BrewPowerBonus = { 0.05f, 0.1f, 0.15f };
        public float SealYieldBonus = 0.05f;
        public float SealBloodDrainReduction = 0.05f;
        public float SealResistance = 10f;
        public float SealPowerBonus = 0.03f;
        public float SealSetMultiplier = 1.5f;

        /// <summary>Quality points of the Iron, Silk and Blood Fishing Pole (tiers 2 to 4).</summary>
        public float[] RodQualityPoints = { 5f, 10f, 15f };
        public float ReelBiteDelayFactor = 0.7f;
        public float ReelHaulFactor = 0.7f;
        public float FloatReactionFactor = 1.15f;
        public float MagnetJunkFactor = 2f;

        public static GearBalance Current = new GearBalance();

        private const int FirstCraftedTier = 2;
        private const char NumberSeparator = ',';
        private const char FieldSeparator = ' ';
        private const string ExactNumber = "R";

        /// <summary>The quality bonus of a crafted rod's tier; 0 for the base pole and anything else.</summary>
        public int RodQualityOf(int tier)
        {
            // Tier 2 is index 0 and gives 5 points, and tier 4 gives 15. Tier 1, tier 5 or a null
            // array gives 0.
            var index = tier - FirstCraftedTier;
            if (RodQualityPoints == null || index < 0 || index >= RodQualityPoints.Length) return 0;
            return (int)Math.Round(RodQualityPoints[index]);
        }

        /// <summary>Exactly count numbers separated by commas, spaces around them allowed.</summary>
        public static bool TryParse(string text, int count, out float[] values)
        {
            values = null;
            // Only commas split. A null text is one empty field, which fails to read.
            var fields = (text ?? string.Empty).Split(NumberSeparator);
            // "1,2" for a count of 3 fails.
            if (fields.Length != count) return false;
            var read = new float[count];
            for (int i = 0; i < count; i++)
                if (!float.TryParse(fields[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out read[i]))
                    return false;
            values = read;
            return true;
        }

        /// <summary>The numbers as the hello carries them: one word a setting, no spaces inside.</summary>
        public string ToWire()
        {
            var words = new List<string>();
            foreach (var setting in Settings())
                words.Add(string.Join(NumberSeparator.ToString(),
                    Array.ConvertAll(setting, each => each.ToString(ExactNumber, CultureInfo.InvariantCulture))));
            // With the defaults this starts "30,60,120 30,60,100 0.1,0.2,0.3".
            return string.Join(FieldSeparator.ToString(), words);
        }

        /// <summary>
        /// The balance a hello announced. A hello without the settings (an
        /// older server) or with another count of them gives the defaults; a
        /// word that does not read keeps its default.
        /// </summary>
        public static GearBalance FromWire(string wire)
        {
            var balance = new GearBalance();
            // Runs of spaces are taken as one separator.
            var words = (wire ?? string.Empty).Split(new[] { FieldSeparator }, StringSplitOptions.RemoveEmptyEntries);
            var settings = balance.Settings();
            // The count must match exactly (18 now); any other count leaves every setting at its
            // default.
            if (words.Length != settings.Length) return balance;
            for (int i = 0; i < settings.Length; i++)
                if (TryParse(words[i], settings[i].Length, out var values))
                    settings[i] = values;
            // The single numbers sit in fresh arrays built by Settings, so the values only reach
            // the fields through Take.
            balance.Take(settings);
            return balance;
        }

        // Every setting in wire order, a single number as an array of one.
        private float[][] Settings() => new[]
        {
            BrewDurationMinutes, BrewEssenceAmount, BrewYieldBonus, BrewBloodDrainReduction,
            BrewSunResistance, BrewHolyResistance, BrewGarlicResistance, BrewPowerBonus,
            new[] { SealYieldBonus }, new[] { SealBloodDrainReduction }, new[] { SealResistance },
            new[] { SealPowerBonus }, new[] { SealSetMultiplier }, RodQualityPoints,
            new[] { ReelBiteDelayFactor }, new[] { ReelHaulFactor }, new[] { FloatReactionFactor },
            new[] { MagnetJunkFactor }
        };

        /// <summary>
        /// The indexes must follow Settings' order one for one. Adding a setting changes both and
        /// the word count.
        /// </summary>
        private void Take(float[][] s)
        {
            BrewDurationMinutes = s[0]; BrewEssenceAmount = s[1]; BrewYieldBonus = s[2]; BrewBloodDrainReduction = s[3];
            BrewSunResistance = s[4]; BrewHolyResistance = s[5]; BrewGarlicResistance = s[6]; BrewPowerBonus = s[7];
            SealYieldBonus = s[8][0]; SealBloodDrainReduction = s[9][0]; SealResistance = s[10][0];
            SealPowerBonus = s[11][0]; SealSetMultiplier = s[12][0]; RodQualityPoints = s[13];
            ReelBiteDelayFactor = s[14][0]; ReelHaulFactor = s[15][0]; FloatReactionFactor = s[16][0];
            MagnetJunkFactor = s[17][0];
        }
    }
}
