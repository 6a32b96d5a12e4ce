using Stunlock.Core;

namespace DeepRising.CustomItems;

/// <summary>
/// A technology cloned from a game tech under its own identity. Catalog recipes can be placed
/// under it, and its V Blood unit grants it.
/// </summary>
internal sealed class CustomTechDefinition
{
    /// The tech's identity.
    public PrefabGUID Guid;

    /// The new tech prefab's name.
    public string PrefabName;

    /// The game tech whose prefab is cloned.
    public string SourceTechName;

    /// The V Blood unit whose unlock table receives the tech.
    public string VBloodUnit;

    public string VBloodTech;

    /// Shown in the tech panel, in English and in Polish.
    public string DisplayName;
    public string DisplayNamePl;
    /// <summary>
    /// The description pair follows the same English and Polish split as the name.
    /// </summary>
    public string Description;
    public string DescriptionPl;

    /// An item prefab whose icon is the tech's icon.
    public string IconItem;

    /// The keys of the tech's name and description in the text tables.
    public AssetGuid NameKey => CustomItemDefinition.NameKeyOf(Guid);
    /// <summary>
    /// Both keys come from Guid through the same functions items use, so a tech and an item with
    /// the same Guid would resolve to the same text entries.
    /// </summary>
    public AssetGuid DescriptionKey => CustomItemDefinition.DescriptionKeyOf(Guid);
}
