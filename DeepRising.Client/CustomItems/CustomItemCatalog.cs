using System;
using System.Collections.Generic;
using DeepRising.Shared;
using ProjectM;
using Stunlock.Core;

namespace DeepRising.CustomItems;

/// <summary>
/// One custom item to clone into the game: an identity, an icon and name, and the source item it is cloned from.
/// A null <see cref="Feed"/> makes it a plain inventory item; otherwise it feeds a prisoner.
/// </summary>
internal sealed class CustomItemDefinition
{
    private const int NameKeyA = 1146179585;
    private const int NameKeyB = 1380207439;
    private const int NameKeyC = 1112493125;
    /// <summary>
    /// Only the third part differs from the name key, so an item's name and description keys never
    /// coincide.
    /// </summary>
    private const int DescriptionKeyC = 1112493126;

    public PrefabGUID Guid;
    public string PrefabName;
    public string DisplayName;
    /// <summary>The Polish name.</summary>
    public string DisplayNamePl;
    public string SourceItemName;
    public PrisonerFeedEffect Feed;
    /// <summary>The name of the item's icon.</summary>
    public string IconName;
    /// <summary>The colour the item's icon is tinted.</summary>
    public IconTint IconTint;
    /// <summary>How many marks the icon shows; a brew shows its tier.</summary>
    public int IconMarks;
    /// <summary>The description every fish of this rarity shares.</summary>
    public FishDescription Description;
    /// <summary>
    /// Set only for brew items; null for fish, feeds, accessories and poles.
    /// </summary>
    public BrewDefinition Brew;
    /// <summary>Writes the item's own description, in Polish or English; null leaves the donor's own description.</summary>
    public Func<bool, string> OwnDescription;
    /// <summary>What a fishing pole adds to a catch's quality; zero for anything else.</summary>
    public float WeaponLevel;

    /// <summary>
    /// The localization keys of the item's name and description, built from its guid hash.
    /// </summary>
    public AssetGuid NameKey => NameKeyOf(Guid);
    public AssetGuid DescriptionKey => DescriptionKeyOf(Guid);

    /// <summary>
    /// The guid hash is the fourth part, so every item gets its own pair of keys.
    /// </summary>
    public static AssetGuid NameKeyOf(PrefabGUID guid) => new(NameKeyA, NameKeyB, NameKeyC, guid.GuidHash);
    public static AssetGuid DescriptionKeyOf(PrefabGUID guid) => new(NameKeyA, NameKeyB, DescriptionKeyC, guid.GuidHash);
}

/// <summary>
/// The custom items: fish, prisoner feeds, brews, rod accessories and fishing poles, each given a guid counted up
/// from <see cref="FirstGuid"/>.
/// </summary>
internal static class CustomItemCatalog
{
    /// <summary>
    /// An item's guid is FirstGuid plus its position in All, so the order in which items are added
    /// fixes their guids.
    /// </summary>
    private const int FirstGuid = 1146179585;

    /// <summary>The clone's prefab name begins with this and no catalogue item's does.</summary>
    public const string FishPrefabPrefix = "Item_Ingredient_Fish_DeepRising_";
    public const string FeedPrefabPrefix = "FakeItem_FeedPrisoner_DeepRising_";
    private const string FishSource = "Item_Ingredient_Fish_FatGoby_T01";
    private const string FeedSource = "FakeItem_FeedPrisoner_FatGoby";
    private const string BrewIconPrefix = "Brew";
    private const string AccessorySource = "Item_Ingredient_FishBone";
    private const string AccessoryIconPrefix = "Accessory_";
    private const string RodIconPrefix = "Rod";
    private const int FirstRodTier = 2;
    /// <summary>
    /// Fish come in rarity groups of four. With three descriptions, the catalogue holds at most
    /// twelve fish.
    /// </summary>
    private const int FishPerRarity = 4;

    /// <summary>
    /// A saturation multiplier of 1. Full + 0.10 is 1.1, a little above the icon's own saturation.
    /// </summary>
    private const float Full = 1f;
    /// <summary>
    /// Used in turn by accessory position: the fifth accessory takes the first tint again.
    /// </summary>
    private static readonly IconTint[] AccessoryTints =
    [
        new(0.12f, 0.35f),
        new(0.6f, 0.9f),
        new(0.07f, Full + 0.10f),
        new(0.58f, 0.1f),
    ];
    /// <summary>
    /// Indexed by tier minus FirstRodTier: tier 2 takes the first tint, and tier 5 wraps back to
    /// it. A tier below 2 gives a negative index.
    /// </summary>
    private static readonly IconTint[] RodTints =
    [
        new(0.58f, 0.45f),
        new(0.55f, 0.05f),
        new(0.98f, Full + 0.20f),
    ];

    /// <summary>The description each fish rarity shares; the feeds keep their donor's own.</summary>
    private static readonly FishDescription[] DescriptionsByRarity =
    [
        new("Item_Ingredient_Fish_SageFish_T02", null, null),
        new("Item_Ingredient_Fish_GoldenRiverBass_T03", null, null),
        new("Item_Ingredient_Fish_GoldenRiverBass_T03", "legendary", "Legendarna"),
    ];

    // A feed that also sets how fast the prisoner's health drains, and whether its misery is frozen.
    private static PrisonerFeedEffect Lasting(
        PrisonerFeedEffect feed, float drainHealthFactor, bool freezesMisery)
            => new()
            {
                HealthMin = feed.HealthMin, HealthMax = feed.HealthMax,
                MiseryReliefMin = feed.MiseryReliefMin, MiseryReliefMax = feed.MiseryReliefMax,
                BloodQualityBonus = feed.BloodQualityBonus, BloodQualityStaysInTier = feed.BloodQualityStaysInTier,
                DrainHealthFactor = drainHealthFactor,
                FreezesMisery = freezesMisery,
            };

    /// <summary>Builds a feed from its health and misery relief ranges and its blood quality bonus.</summary>
    private static PrisonerFeedEffect Feed(
        float healthMin, float healthMax, float miseryReliefMin, float miseryReliefMax,
        float bloodQualityBonus = 0f, bool bloodQualityStaysInTier = false)
            => new()
            {
                HealthMin = healthMin, HealthMax = healthMax,
                MiseryReliefMin = miseryReliefMin, MiseryReliefMax = miseryReliefMax,
                BloodQualityBonus = bloodQualityBonus, BloodQualityStaysInTier = bloodQualityStaysInTier,
            };

    // Uncommon: min 40-60%, relief 10-20%. Rare: min 70-100%, relief 25-35%.
    // Legendary: always 100%, always 100%.
    private static readonly PrisonerFeedEffect UncommonFeed = Feed(0.4f, 0.6f, 0.1f, 0.2f);
    private static readonly PrisonerFeedEffect RareFeed = Feed(0.7f, 1f, 0.25f, 0.35f);
    private static readonly PrisonerFeedEffect LegendaryFeed = Feed(1f, 1f, 1f, 1f);
    private static readonly PrisonerFeedEffect UncommonShadowFeed = Feed(0.4f, 0.6f, 0.25f, 0.35f);
    private static readonly PrisonerFeedEffect RareShadowFeed = Feed(0.7f, 1f, 0.5f, 0.6f);
    private static readonly PrisonerFeedEffect UncommonSlaughterFeed = Feed(0.8f, 1f, 0.1f, 0.2f);
    private static readonly PrisonerFeedEffect RareSlaughterFeed = Feed(1f, 1f, 0.25f, 0.35f);
    /// <summary>
    /// Copies the rare slaughter feed's ranges and changes only the drain factor.
    /// </summary>
    private static readonly PrisonerFeedEffect SturgeonFeed = Lasting(RareSlaughterFeed, PrisonerEffectRules.SturgeonDrainHealthFactor, false);
    private static readonly PrisonerFeedEffect VoltfangFeed = Lasting(LegendaryFeed, PrisonerEffectRules.VoltfangDrainHealthFactor, false);
    /// <summary>
    /// Keeps the full drain factor, so it lasts only because it freezes misery.
    /// </summary>
    private static readonly PrisonerFeedEffect LeviathanFeed = Lasting(LegendaryFeed, PrisonerEffectRules.FullDrainHealthFactor, true);
    /// <summary>
    /// Its blood bonus stops short of the next tier; the legendary one below does not.
    /// </summary>
    private static readonly PrisonerFeedEffect RareBloodFeed = Feed(
        0.7f, 1f, 0.25f, 0.35f, BloodQualityRules.RareFishBonus, bloodQualityStaysInTier: true);
    private static readonly PrisonerFeedEffect LegendaryBloodFeed = Feed(
        1f, 1f, 1f, 1f, bloodQualityBonus: BloodQualityRules.LegendaryFishBonus);

    /// <summary>
    /// Tries to find the custom item definition for a given prefab GUID. The catalogue is computed once and cached
    /// in <see cref="All"/> so that checking if an item is a custom item doesn't reallocate the list every time.
    /// </summary>
    public static CustomItemDefinition Find(PrefabGUID guid)
    {
        // A linear scan of All, matched on the guid hash alone.
        foreach (CustomItemDefinition item in All)
        {
            if (item.Guid.GuidHash == guid.GuidHash)
            {
                return item;
            }
        }

        // Null for any guid that is not a catalogue item.
        return null;
    }

    private static CustomItemDefinition[] Build()
    {
        var items = new List<CustomItemDefinition>();
        (string Name, string Display, string Pl, PrisonerFeedEffect Feed, IconTint Tint)[] feedsByRarity =
        [
            ("AshgillPerch", "Ashgill Perch", "Okoń popielnoskrzeli",
                UncommonFeed, new IconTint(0.08f, 0.25f)),
            ("VeinfinMinnow", "Veinfin Minnow", "Strzebla żyłopłetwa",
                UncommonFeed, new IconTint(0.95f, 0.7f)),
            ("DuskscaleCarp", "Duskscale Carp", "Karp zmierzchołuski",
                UncommonShadowFeed, new IconTint(0.74f, 0.7f)),
            ("IronjawChub", "Ironjaw Chub", "Kleń żelaznoszczęki",
                UncommonSlaughterFeed, new IconTint(0.6f, 0.2f)),
            ("GravetoothPike", "Gravetooth Pike", "Szczupak grobozęby",
                RareFeed, new IconTint(0.38f, 0.55f)),
            ("CrimsonEel", "Crimson Eel", "Karmazynowy węgorz",
                RareBloodFeed, new IconTint(0f, Full)),
            ("EclipseKoi", "Eclipse Koi", "Koi zaćmienia",
                RareShadowFeed, new IconTint(0.08f, Full + 0.10f)),
            ("StormgillSturgeon", "Stormgill Sturgeon", "Jesiotr burzoskrzeli",
                SturgeonFeed, new IconTint(0.64f, Full)),
            ("OldMossback", "Old Mossback", "Stary Mchogrzbiet",
                LegendaryFeed, new IconTint(0.27f, Full)),
            ("CrimsonMatriarch", "Crimson Matriarch", "Karmazynowa Matrona",
                LegendaryBloodFeed, new IconTint(0.93f, Full + 0.30f)),
            ("ArgentLeviathan", "Argent Leviathan", "Srebrny Lewiatan",
                LeviathanFeed, new IconTint(0.55f, 0.05f)),
            ("Voltfang", "Voltfang", "Piorunokieł",
                VoltfangFeed, new IconTint(0.15f, Full + 0.30f)),
        ];
        // The index picks the rarity, so the rows must stay grouped four per rarity, in the order
        // of DescriptionsByRarity.
        for (int index = 0; index < feedsByRarity.Length; index++)
        {
            (string name, string display, string pl, PrisonerFeedEffect feed, IconTint tint) = feedsByRarity[index];
            // The fish itself gets no feed and stays a plain inventory item.
            Add(FishPrefabPrefix, FishSource, name, display, pl, null, tint, items);
            // For example, CrimsonEel at index 5 takes entry 5 / 4 = 1.
            items[^1].Description = DescriptionsByRarity[index / FishPerRarity];
        }
        // Feeds follow all twelve fish, so each feed's guid is twelve above its fish's: Ashgill
        // Perch is FirstGuid and its feed is FirstGuid + 12.
        foreach ((string name, string display, string pl, PrisonerFeedEffect feed, IconTint tint) in feedsByRarity)
        {
            Add(FeedPrefabPrefix, FeedSource, name, display, pl, feed, tint, items);
        }

        // Brews start after the 24 fish and feeds, at FirstGuid + 24.
        foreach (BrewDefinition brew in BrewCatalog.All)
        {
            Add(BrewCatalog.ItemPrefabPrefix, BrewCatalog.SourceItem,
                brew.Name, brew.DisplayName, brew.DisplayNamePl,
                null, brew.IconTint, items);
            // Replaces the icon name that Add set from the plain name.
            items[^1].IconName = BrewIconPrefix + brew.Name;
            items[^1].IconMarks = brew.Tier;
            items[^1].Brew = brew;
        }

        // The rod's accessories and fishing poles, each its own item with a coloured icon and its own description.
        for (int index = 0; index < AccessoryCatalog.All.Length; index++)
        {
            Accessory accessory = AccessoryCatalog.All[index];
            // With an empty prefix, the prefab name is the accessory's item name as it stands.
            Add(string.Empty, AccessorySource, accessory.Item, accessory.Name, accessory.NamePl,
                null, AccessoryTints[index % AccessoryTints.Length], items);
            CustomItemDefinition definition = items[^1];
            definition.IconName = AccessoryIconPrefix + accessory.Id;
            // accessory is declared inside the loop, so each closure keeps its own accessory.
            definition.OwnDescription = polish => polish
                ? $"Akcesorium do wędki: {accessory.DescriptionPl}. Działa, gdy masz je przy sobie i wybierzesz w oknie przynęt; naraz jedno akcesorium."
                : $"A rod accessory: {accessory.Description}. It works while you carry it and have chosen it in the bait window; one accessory at a time.";
        }

        foreach (RodItem rod in RodCatalog.All)
        {
            Add(string.Empty, RodCatalog.BaseItem, rod.Item, rod.Name, rod.NamePl,
                null, RodTints[(rod.Tier - FirstRodTier) % RodTints.Length], items);
            CustomItemDefinition definition = items[^1];
            definition.IconName = RodIconPrefix + rod.Tier;
            definition.WeaponLevel = rod.WeaponLevel;
            definition.OwnDescription = polish => polish
                ? $"Wędka poziomu {rod.Tier}: +{rod.QualityPoints} do jakości połowu. Liczy się najlepsza wędka, jaką masz przy sobie."
                : $"A fishing pole of tier {rod.Tier}: +{rod.QualityPoints} catch quality. The best pole you have with you is the one that counts.";
        }
        return items.ToArray();
    }

    /// <summary>
    /// Declared after every static field Build reads. Initializers run in textual order, so placed
    /// above them, Build would see null feeds, tints and descriptions.
    /// </summary>
    public static readonly CustomItemDefinition[] All = Build();

    private static void Add(string prefix, string source, string name, string displayName, string displayNamePl,
        PrisonerFeedEffect feed, IconTint tint, List<CustomItemDefinition> list) => list.Add(new CustomItemDefinition
    {
        Guid = new PrefabGUID(FirstGuid + list.Count),
        PrefabName = prefix + name,
        DisplayName = displayName,
        DisplayNamePl = displayNamePl,
        SourceItemName = source,
        Feed = feed,
        IconName = name,
        IconTint = tint,
    });
}
