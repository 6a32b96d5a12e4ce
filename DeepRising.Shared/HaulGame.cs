using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DeepRising.Shared
{
    /// <summary>
    /// The numbers of one haul's game: the seed its fish moves by, the
    /// seconds on the fish that land it, how long the line may go slack, the
    /// width of the fish's zone and its speed (bar widths a second), and the
    /// time the fish gives.
    /// </summary>
    public sealed class HaulGameRules
    {
        public uint Seed;
        public float Seconds;
        public float SlackSeconds;
        public float Zone;
        public float FishSpeed;
        public float TimeLimit;
    }

    /// <summary>Whether the line holds while the angler hauls.</summary>
    public enum HaulState
    {
        Holding,
        TooWeak,
        TooFar
    }

    /// <summary>How a haul's game ended, or that it goes on.</summary>
    public enum HaulOutcome
    {
        Unfinished,
        Boated,
        LineBreak,
        LetGo,
        TimedOut
    }

    /// <summary>
    /// The haul's game: a marker the angler pulls up along a bar, which sinks
    /// when let be, and a fish that swims along the same bar. Time with the
    /// marker on the fish's zone lands it; the line breaks when it stays off
    /// too long. Everything follows from the rules and the pulls, step by
    /// fixed step, with a random source of its own seeded by the rules: the
    /// client plays it live and the server replays the same pulls to the same
    /// end.
    /// </summary>
    public sealed class HaulGame
    {
        public const float StepSeconds = 0.05f;
        /// <summary>
        /// Must stay 1 / StepSeconds: the time limit counts steps, while progress and slack count
        /// seconds.
        /// </summary>
        public const int StepsPerSecond = 20;
        public const int FullPull = 255;

        // Bar widths per second squared: a full pull lifts, no pull sinks,
        // and the drag keeps the marker steerable.
        private const float Lift = 3f;
        /// <summary>
        /// Half a pull gives 0.5 × 3 − 1.5 = 0, so the marker only coasts and slows under drag.
        /// </summary>
        private const float Sink = 1.5f;
        /// <summary>
        /// Each step takes 10% of the speed (2 × 0.05). A held full pull levels off near 0.675 bar
        /// widths a second, and so does no pull, downwards.
        /// </summary>
        private const float Drag = 2f;
        private const float Half = 0.5f;
        private const float Start = 0.5f;

        /// <summary>
        /// Drawn only for the fish's targets, so the fish's path depends on the seed alone.
        /// </summary>
        private uint _random;
        private float _speed;
        private float _target;
        private int _steps;
        private float _slack;

        public HaulGame(HaulGameRules rules)
        {
            Rules = rules;
            // A zero state would stay zero; the seed is mixed so every seed plays.
            _random = rules.Seed ^ 0x9E3779B9u;
            // xorshift never leaves a zero state, so the one seed that mixes to 0 starts from a
            // fixed non-zero state.
            if (_random == 0) _random = 0x6D2B79F5u;
            Marker = PreviousMarker = Start;
            Fish = PreviousFish = Start;
            // The first target is drawn here, so client and server must both start from a new game
            // for the same draws.
            _target = NextTarget();
        }

        public HaulGameRules Rules { get; }
        public HaulOutcome Outcome { get; private set; }

        /// <summary>Where the marker and the fish are on the bar, 0 to 1, now and a step ago.</summary>
        public float Marker { get; private set; }
        public float PreviousMarker { get; private set; }
        public float Fish { get; private set; }
        public float PreviousFish { get; private set; }

        /// <summary>How far the fish is landed, 0 to 1, now and a step ago.</summary>
        public float Progress { get; private set; }
        public float PreviousProgress { get; private set; }

        public int Steps => _steps;

        public float SecondsLeft => Math.Max(0f, Rules.TimeLimit - _steps * StepSeconds);

        /// <summary>The pull of a pressed trigger or button, 0 to 1, as a step's pull.</summary>
        public static int PullOf(float press) =>
            (int)Math.Round(Math.Clamp(press, 0f, 1f) * FullPull);

        /// <summary>One step of the game with the given pull, 0 to 255; nothing once it is decided.</summary>
        public void Step(int pull)
        {
            // A decided game ignores further pulls, so its state and Steps stay as they were when
            // it ended.
            if (Outcome != HaulOutcome.Unfinished) return;
            PreviousMarker = Marker;
            PreviousFish = Fish;
            PreviousProgress = Progress;

            var share = Math.Clamp(pull, 0, FullPull) / (float)FullPull;
            _speed += (share * Lift - Sink) * StepSeconds;
            _speed -= _speed * Drag * StepSeconds;
            Marker += _speed * StepSeconds;
            // Hitting either end stops the marker, so it does not press on past the bar.
            if (Marker < 0f) { Marker = 0f; _speed = 0f; }
            if (Marker > 1f) { Marker = 1f; _speed = 0f; }

            var reach = Rules.FishSpeed * StepSeconds;
            var gap = _target - Fish;
            // Within one step's reach the fish lands exactly on its target and picks the next, so
            // it never overshoots.
            if (Math.Abs(gap) <= reach)
            {
                Fish = _target;
                _target = NextTarget();
            }
            else Fish += gap > 0f ? reach : -reach;

            _steps++;
            // The zone is centred on the fish: a zone of 0.26 holds while the marker is within
            // 0.13.
            if (Math.Abs(Marker - Fish) <= Rules.Zone * Half)
            {
                // With 10 seconds each step adds 0.005, so 200 steps on the fish land it.
                Progress = Math.Min(1f, Progress + StepSeconds / Rules.Seconds);
                // Time on the fish wins slack back second for second, never below 0.
                _slack = Math.Max(0f, _slack - StepSeconds);
            }
            else _slack += StepSeconds;

            // Landing is checked first, so a fish landed on the last allowed step is boated, not
            // timed out.
            if (Progress >= 1f) Outcome = HaulOutcome.Boated;
            else if (_slack >= Rules.SlackSeconds) Outcome = HaulOutcome.LineBreak;
            else if (_steps >= (int)(Rules.TimeLimit * StepsPerSecond)) Outcome = HaulOutcome.TimedOut;
        }

        /// <summary>
        /// The game played again from its rules with the recorded pulls.
        /// Pulls that run out before the game is decided let the fish go.
        /// </summary>
        public static HaulOutcome Replay(HaulGameRules rules, IReadOnlyList<int> pulls, out int used)
        {
            var game = new HaulGame(rules);
            used = 0;
            // Pulls after the deciding step are left; used says how many were played.
            while (used < pulls.Count && game.Outcome == HaulOutcome.Unfinished)
                game.Step(pulls[used++]);
            // Pulls running out before an ending count as letting the fish go.
            return game.Outcome == HaulOutcome.Unfinished ? HaulOutcome.LetGo : game.Outcome;
        }

        // Where the fish swims next, its zone kept whole on the bar.
        private float NextTarget()
        {
            // The edge is capped at half the bar. A zone of 0.26 keeps targets between 0.13 and
            // 0.87, and a zone of 1 or more pins them at 0.5.
            var edge = Math.Min(Rules.Zone * Half, Half);
            return edge + NextShare() * (1f - 2f * edge);
        }

        // xorshift32: the same numbers on every machine.
        private float NextShare()
        {
            _random ^= _random << 13;
            _random ^= _random >> 17;
            _random ^= _random << 5;
            // The top 24 bits, which a float holds exactly, scaled to a share from 0 up to just
            // under 1.
            return (_random >> 8) * (1f / 16777216f);
        }
    }

    /// <summary>
    /// The haul's pulls as chat text and back: two hex digits a step, one
    /// word with no spaces; "-" is a part with no steps.
    /// </summary>
    public static class HaulInput
    {
        public const string NoSteps = "-";
        private const int DigitsPerStep = 2;

        public static string ToText(IReadOnlyList<int> steps, int from, int count)
        {
            // A count of 0 or less writes "-", so the text is never empty.
            if (count <= 0) return NoSteps;
            var text = new StringBuilder(count * DigitsPerStep);
            // Reads steps[from] through steps[from + count − 1], which must lie inside the list.
            for (int i = from; i < from + count; i++)
                text.Append(Math.Clamp(steps[i], 0, HaulGame.FullPull).ToString("X2", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        /// <summary>False for text that is not steps, or that holds more than maxSteps of them.</summary>
        public static bool TryParse(string text, int maxSteps, out List<int> steps)
        {
            steps = null;
            if (text == null) return false;
            var body = text.Trim();
            // "-" and empty or blank text both read as zero steps.
            if (body == NoSteps) body = string.Empty;
            // An odd digit count fails, and the length is held against maxSteps before any digit
            // is read.
            if (body.Length % DigitsPerStep != 0 || body.Length / DigitsPerStep > maxSteps) return false;
            var read = new List<int>(body.Length / DigitsPerStep);
            for (int i = 0; i < body.Length; i += DigitsPerStep)
            {
                // Hex digits in either case; a sign or a space inside the pair fails.
                if (!int.TryParse(body.Substring(i, DigitsPerStep), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var pull))
                    return false;
                read.Add(pull);
            }
            steps = read;
            return true;
        }
    }
}
