using DeepRising.Shared;

namespace DeepRising.CustomItems;

/// <summary>
/// What a prisoner feed does: the health and misery relief it gives (as fractions), the blood quality it adds
/// (in percent), and for a lasting feed how the next drawings of blood treat the prisoner.
/// </summary>
internal sealed class PrisonerFeedEffect
{
    /// <summary>
    /// Fractions of full: 0.4 and 0.6 mean 40% to 60%.
    /// </summary>
    public float HealthMin;
    public float HealthMax;
    public float MiseryReliefMin;
    public float MiseryReliefMax;
    public float BloodQualityBonus;

    /// <summary>The blood quality bonus stops short of the next blood tier.</summary>
    public bool BloodQualityStaysInTier;

    /// <summary>What the prisoner's health drain is multiplied by while the feed lasts; 1 leaves it.</summary>
    public float DrainHealthFactor = PrisonerEffectRules.FullDrainHealthFactor;
    /// <summary>
    /// Freezing misery alone makes a feed last, even with the full drain factor. Lasts compares the
    /// drain factor to FullDrainHealthFactor exactly, so any other value counts.
    /// </summary>
    public bool FreezesMisery;

    /// <summary>A feed whose power holds over the next drawings of blood.</summary>
    public bool Lasts => DrainHealthFactor != PrisonerEffectRules.FullDrainHealthFactor || FreezesMisery;
}

/// <summary>The description a fish takes from a vanilla item, with the rarity word put into its first colored part.</summary>
internal sealed class FishDescription
{
    public readonly string SourceItem;

    /// <summary>The rarity word, English and Polish; null keeps the source's own.</summary>
    public readonly string RarityWord;
    public readonly string RarityWordPl;

    public FishDescription(string sourceItem, string rarityWord, string rarityWordPl)
    {
        SourceItem = sourceItem;
        RarityWord = rarityWord;
        RarityWordPl = rarityWordPl;
    }
}

/// <summary>The color an icon is tinted: a hue (0-1, wrapping) and a saturation multiplier.</summary>
internal readonly struct IconTint
{
    public readonly float Hue;
    /// <summary>
    /// Multiplies the saturation and may go above 1; the catalogue goes up to 1.3.
    /// </summary>
    public readonly float Saturation;

    public IconTint(float hue, float saturation)
    {
        Hue = hue;
        Saturation = saturation;
    }
}

/// <summary>The brew families, in the order their prefab numbers are allotted; a seal is named after its family.</summary>
internal enum BrewFamily
{
    /// <summary>
    /// Inserting or reordering a family shifts the prefab numbers of every family after it.
    /// </summary>
    Hunt,
    Blood,
    Shadow,
    Slaughter
}

/// <summary>How a brew or seal stat reads.</summary>
internal enum BrewStatUnit
{
    Percent,
    Points,
    Immunity
}
