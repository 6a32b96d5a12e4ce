using ProjectM;
using Stunlock.Core;
using Stunlock.Localization;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class CustomItemTests(Pair pair)
{
    // J2: once the server announced the mod, the client knows its items as the server does: each passes the client's
    // check, the item table grew to the server's size with the custom items at the server's places, the recipes and
    // techs are there, and an item has its name, icon and tooltip, a brew's with the balance the server announced.
    [Fact]
    public void The_client_knows_the_mods_items_as_the_server_does()
    {
        string summary;
        // The log is locked while it is read. Last takes the newest summary, in case the check ran
        // more than once.
        lock (pair.Log) summary = pair.Log.Last(line => line.Contains("verify summary") && line.Contains("items OK"));
        // 43 items and a table of 1126 are the mod's counts, so adding or removing an item changes
        // this line.
        Assert.Contains("43/43 items OK; item table 1126 items", summary);
        // The server must report the same table size: its output is searched for the summary from
        // "item table" on.
        Assert.True(pair.ServerSaid(summary[summary.IndexOf("item table")..]));
        Assert.False(pair.Logged("verify FAIL"));
        Assert.True(pair.Logged("verify summary: 43/43 recipes OK"));
        Assert.True(pair.Logged("tech names: 7/7 techs named"));

        ManagedItemData item = Item("Item_Ingredient_Fish_DeepRising_AshgillPerch");
        Assert.Equal("Ashgill Perch", Localization.Get(item.Name));
        Assert.Equal("DeepRising_AshgillPerch", item.Icon.name);
        Assert.NotEmpty(Localization.Get(item.Description.Key));
        // The tooltip carries the balance the server announced: 45 minutes, inside colour markup.
        Assert.Contains(">45</color> minutes", Localization.Get(Item("Item_Consumable_DeepRising_Brew_Hunt1").Description.Key));
    }

    // J3: the brews' and seals' buffs show on the game's buff bar as themselves: a brew with its item's name and icon,
    // running out; a seal with its fish's icon and no lifetime; the whole set with the icon quartered from the legends.
    [Fact]
    public void Brews_and_seals_show_on_the_buff_bar_as_themselves()
    {
        ShowOnBuffBarData.Entry brew = BarEntry("AB_Consumable_DeepRising_Brew_Hunt1_Buff");
        Assert.Equal(Localization.Get(Item("Item_Consumable_DeepRising_Brew_Hunt1").Name), Localization.Get(brew.Header));
        Assert.Same(Item("Item_Consumable_DeepRising_Brew_Hunt1").Icon, brew.Icon);
        Assert.True(brew.DisplayLifetime);

        ShowOnBuffBarData.Entry seal = BarEntry("Buff_DeepRising_Seal_Hunt");
        Assert.NotEmpty(Localization.Get(seal.Header));
        Assert.NotEmpty(Localization.Get(seal.Description.Key));
        Assert.False(seal.DisplayLifetime);

        ShowOnBuffBarData.Entry set = BarEntry("Buff_DeepRising_Seal_Complete");
        Assert.Equal("Seal of the Deep", Localization.Get(set.Header));
        Assert.Equal("DeepRising_SealOfTheDeep", set.Icon.name);
    }

    /// <summary>
    /// Looks the prefab up by name, and fails the test when the client has no prefab of that name.
    /// </summary>
    private PrefabGUID Guid(string name)
    {
        PrefabGUID guid = default;
        Assert.True(pair.Client.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.TryGetPrefabGuidWithName(name, ref guid));
        return guid;
    }

    private ManagedItemData Item(string name) =>
        pair.Client.World.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry.GetOrDefaultWithoutLogging<ManagedItemData>(Guid(name));

    private ShowOnBuffBarData.Entry BarEntry(string buff)
    {
        Assert.True(pair.Client.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(Guid(buff), out var prefab));
        // Each buff must have exactly one buff bar entry; Single fails the test on none or
        // several.
        return Assert.Single(pair.Client.World.EntityManager.GetComponentObject<ShowOnBuffBarData>(prefab).Entries);
    }
}
