using System.Collections.Generic;
using Unity.Entities;

namespace DeepRising.Server.Fishing;

/// <summary>One wave of a hooked legendary fish: the angler (their session),
/// where the wave is, which monsters are still there, when the wave times out,
/// and whether the wave's extra effects have been rolled yet.</summary>
internal sealed class LegendFightState
{
    public FishingSession Angler;
    public int Wave;
    public double Deadline;
    /// <summary>
    /// Readonly: the list object can never be replaced, so each wave's entries must be cleared and
    /// refilled in place.
    /// </summary>
    public readonly List<Entity> Monsters = new();
    public readonly List<Entity> Hazards = new();
    public bool WaveEffectsPending;
    public bool HazardsAligned;
}
