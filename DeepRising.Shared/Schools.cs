using System;

namespace DeepRising.Shared
{
    // What the school decides from, kept apart from the parts that need Unity or a timer.
    public sealed class SchoolBalance
    {
        public bool Enabled = true;
        public int IntervalMinutes = 30;
        public float AppearChance = 0.5f;
        public int DurationMinutes = 10;
        public float RarityShift = 0.05f;
        public int MapLevel = 40;

        public static SchoolBalance Current = new SchoolBalance();
    }

    public static class SchoolRules
    {
        private const int NoPlace = -1;

        // Whether the school this interval appears at all.
        public static bool Comes(SchoolBalance balance, IRandomSource random)
        {
            return random.NextDouble() < balance.AppearChance;
        }

        // A place different from the one it just left. Every other place is as likely as any
        // other, and only the current one is never chosen.
        public static int NextPlace(int placeCount, int currentPlace, IRandomSource random)
        {
            if (placeCount <= 0) return NoPlace;
            // A single place is returned even when it is the current one.
            if (placeCount == 1) return 0;
            // A current place out of range, such as -1, lets every place be chosen equally. The
            // Math.Min clamps keep a NextDouble of 1 from indexing past the end.
            if (currentPlace < 0 || currentPlace >= placeCount) return Math.Min((int)(random.NextDouble() * placeCount), placeCount - 1);
            int remaining = placeCount - 1;
            int pick = Math.Min((int)(random.NextDouble() * remaining), remaining - 1);
            // With five places and current 2, pick is 0 to 3. Picks 2 and 3 shift to 3 and 4.
            return pick < currentPlace ? pick : pick + 1;
        }

        // Inside while the angler is on the water it haunts. The margin is constant so a small
        // basin is not harder to judge than a large one.
        public static bool IsInSchool(float distance, float waterRadius)
        {
            return distance <= waterRadius + 8f;
        }

        // The radius the map is asked to outline, never below what usefully reads as water.
        public static float MapRadius(float waterRadius)
        {
            // A water radius of 20 gives 40, and a radius of 50 gives 58.
            return Math.Max(40f, waterRadius + 8f);
        }

        public static bool ShowsOnMap(SchoolBalance balance, int anglerLevel)
        {
            return balance.Enabled && anglerLevel >= balance.MapLevel;
        }
    }
}
