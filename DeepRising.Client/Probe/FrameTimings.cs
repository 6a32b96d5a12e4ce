using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace DeepRising.Probe;

/// <summary>
/// Where the mod lives inside a frame: how many frames it makes slow, how much
/// it asks of the game other than one-shots that are timed where they happen
/// (the world load and the class change), and what its worst frame costs.
/// Every frame whose mod part runs for three milliseconds is printed among
/// the diagnostics, with the mod's parts and the whole frame, for any
/// length of session; every sixty seconds, the worst frame and average times.
/// </summary>
internal static class FrameTimings
{
    /// <summary>Tenth of typical vanilla time: a scan that matters on a frame.</summary>
    private const double SlowModMilliseconds = 3;

    /// <summary>
    /// A frame this long means the game
    /// spent the time somewhere else - waiting on a streamed chunk, or on a
    /// synchronous effect load - and the parts show what the mod owed of it.
    /// </summary>
    private const double SlowFrameMilliseconds = 50;
    private const double SummarySeconds = 60;

    /// <summary>
    /// Past a handful of seconds, slow frames come in long runs - every modded
    /// command is a burst of them, and a hunger check fires its scans for
    /// half an hour - and the diagnostics are capped, so a run left overnight
    /// fits in one copy.
    /// </summary>
    private const int MaxSlowFramesPerSummary = 20;
    /// <summary>
    /// With a 10 MHz stopwatch this is 10,000, so 30,000 ticks of mod work is 3 ms and marks a slow
    /// frame.
    /// </summary>
    private static readonly double TicksPerMillisecond = Stopwatch.Frequency / 1000.0;

    /// <summary>
    /// By name, so the two late rebuilds of the recipe catalog - the table
    /// arrives a frame after the catalog under the programming host, a few
    /// after under a server's mod list - count in one part.
    /// </summary>
    private static readonly Dictionary<string, Part> Parts = new();
    private static long _frameStart, _summaryStart;
    private static int _slowFrames, _frames;
    private static long _longestFrame;

    /// <summary>Filled on the side's one update thread; nothing else records.</summary>
    public static bool Enabled;
    public static Action<string> Log = _ => { };

    public static long Start() => Enabled ? Stopwatch.GetTimestamp() : 0;

    public static void Stop(string name, long started)
    {
        // A zero start means Start ran while disabled, so turning timing on mid-call drops that
        // one measurement instead of timing it from zero.
        if (!Enabled || started == 0)
        {
            return;
        }

        long ticks = Stopwatch.GetTimestamp() - started;
        if (!Parts.TryGetValue(name, out Part part))
        {
            Parts[name] = part = new Part();
        }

        part.Calls++;
        part.Ticks += ticks;
        part.FrameTicks += ticks;
        if (ticks > part.MaxTicks)
        {
            part.MaxTicks = ticks;
        }
    }

    /// <summary>After every frame's work, once per side.</summary>
    public static void EndFrame(string side)
    {
        if (!Enabled)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        if (_summaryStart == 0)
        {
            _summaryStart = now;
        }

        // The first frame after start has no earlier end to measure from, so it counts as 0 ms and
        // can't be a long frame.
        long frameTicks = _frameStart == 0 ? 0 : now - _frameStart;
        _frameStart = now;
        _frames++;
        if (frameTicks > _longestFrame)
        {
            _longestFrame = frameTicks;
        }

        long modTicks = 0;
        foreach (Part part in Parts.Values) modTicks += part.FrameTicks;
        bool slowMod = modTicks / TicksPerMillisecond >= SlowModMilliseconds;
        bool longFrame = frameTicks / TicksPerMillisecond >= SlowFrameMilliseconds;
        // The counter rises on every slow or long frame, even past the cap, so the summary's slow
        // count includes frames that were not printed; only the first twenty in each window are
        // logged.
        if ((slowMod || longFrame) && _slowFrames++ < MaxSlowFramesPerSummary)
        {
            StringBuilder line = new($"[timings {side}] {(slowMod ? "slow mod" : "long frame")}: frame {frameTicks / TicksPerMillisecond:F1} ms, the mod's {modTicks / TicksPerMillisecond:F2} ms");
            foreach (KeyValuePair<string, Part> entry in Parts)
            {
                // Parts under 0.1 ms this frame are left off the line to keep it short.
                if (entry.Value.FrameTicks / TicksPerMillisecond >= 0.1)
                {
                    line.Append($", {entry.Key} {entry.Value.FrameTicks / TicksPerMillisecond:F2}");
                }
            }
            Log(line.ToString());
        }

        // Cleared every frame, printed or not, so one frame's cost never carries into the next.
        foreach (Part part in Parts.Values)
        {
            part.FrameTicks = 0;
        }

        if ((now - _summaryStart) / (double)Stopwatch.Frequency < SummarySeconds)
        {
            return;
        }

        StringBuilder summary = new($"[timings {side}] {_frames} frames in {(now - _summaryStart) / (double)Stopwatch.Frequency:F0} s, longest {_longestFrame / TicksPerMillisecond:F1} ms, {_slowFrames} slow;");
        foreach (KeyValuePair<string, Part> entry in Parts)
        {
            summary.Append($" {entry.Key}: {entry.Value.Calls}x avg {entry.Value.Ticks / TicksPerMillisecond / Math.Max(1, entry.Value.Calls):F3} max {entry.Value.MaxTicks / TicksPerMillisecond:F2} ms;");
        }

        Log(summary.ToString());
        // Dropping the parts makes each summary's counts, averages and maxima cover only its own
        // window.
        Parts.Clear();
        _summaryStart = now;
        _frames = 0;
        _slowFrames = 0;
        _longestFrame = 0;
    }

    private sealed class Part
    {
        public long Calls, Ticks, MaxTicks, FrameTicks;
    }
}
