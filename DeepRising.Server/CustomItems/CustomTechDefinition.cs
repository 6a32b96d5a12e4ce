using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;

namespace DeepRising.CustomItems;

/// <summary>
/// A technology, cloned from one of the game's techs, that a V Blood unlocks and that teaches custom
/// recipes.
/// </summary>
internal sealed class CustomTechDefinition
{
    /// <summary>
    /// The clone's GUID; recipes name the tech by its prefab name.
    /// </summary>
    public PrefabGUID Guid;

    /// <summary>
    /// The name recipes use to refer to this tech.
    /// </summary>
    public string PrefabName;

    /// <summary>
    /// The game tech the clone is made from, and whose name data it starts from.
    /// </summary>
    public string SourceTechName;

    /// <summary>
    /// The V Blood whose unlock list gets this tech.
    /// </summary>
    public string VBloodUnit;

    public string VBloodTech;

    /// <summary>
    /// The tech's name and description, in English and Polish.
    /// </summary>
    public string DisplayName;
    public string DisplayNamePl;
    public string Description;
    public string DescriptionPl;

    /// <summary>
    /// The item whose sprite the tech shows; the source tech's sprite is used when it has none.
    /// </summary>
    public string IconItem;

    /// <summary>
    /// Both keys are recomputed from Guid on every read by the same helpers custom items use, so
    /// changing Guid changes which name and description entries the tech resolves to.
    /// </summary>
    public AssetGuid NameKey => CustomItemDefinition.NameKeyOf(Guid);
    public AssetGuid DescriptionKey => CustomItemDefinition.DescriptionKeyOf(Guid);
}
