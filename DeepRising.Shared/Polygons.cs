namespace DeepRising.Shared
{
    // Areas drawn in the level's own x and z coordinates. The test is the standard ray cast:
    // an odd count of edge crossings is inside.
    public static class Polygons
    {
        // A polygon is a closed line between at least three points.
        public const int MinVertices = 3;

        public static bool Contains(float[] xs, float[] zs, float x, float z)
        {
            if (xs == null || zs == null || xs.Length != zs.Length || xs.Length < MinVertices) return false;
            bool inside = false;
            // Starting at the last point makes the first pass test the closing edge.
            int j = xs.Length - 1;
            for (int i = 0; i < xs.Length; i++)
            {
                // The straddle test runs first, so the division never sees equal z values;
                // horizontal edges never count.
                if ((zs[i] > z) != (zs[j] > z) && x < (xs[j] - xs[i]) * (z - zs[i]) / (zs[j] - zs[i]) + xs[i])
                    inside = !inside;
                j = i;
            }
            return inside;
        }
    }
}
