using System;

namespace DeepRising.Shared
{
    /// <summary>
    /// The real random source for live play, built on a plain
    /// <see cref="Random"/>; a seed gives a repeatable source.
    /// </summary>
    public sealed class SystemRandomSource : IRandomSource
    {
        private readonly Random _random;

        /// <summary>
        /// Unseeded, so each run differs.
        /// </summary>
        public SystemRandomSource() => _random = new Random();

        /// <summary>
        /// The same seed always replays the same sequence of values.
        /// </summary>
        public SystemRandomSource(int seed) => _random = new Random(seed);

        public double NextDouble() => _random.NextDouble();
    }
}
