namespace DeepRising.Server.Prison;

/// <summary>What the fishing prisons did to one cell's prisoner</summary>
internal sealed class CellEffect
{
    /// <summary>Where the caster stands</summary>
    public float X { get; set; }

    /// <summary>Where the caster stands</summary>
    public float Z { get; set; }

    /// <summary>Which fish - fixed when the effect begins</summary>
    public string Fish { get; set; }

    /// <summary>Whether transmog misery keeps hp fixed while this cell is fished</summary>
    public bool FreezesMisery { get; set; }

    /// <summary>How many draws are left</summary>
    public int DrawsLeft { get; set; }

    /// <summary>The factor the prisoner's health drain is multiplied by</summary>
    public float DrainHealthFactor { get; set; } = 1.0f;
}
