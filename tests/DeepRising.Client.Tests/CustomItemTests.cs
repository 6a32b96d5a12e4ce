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
    // techs are there, and an item has its name, icon and tooltip.
    [Fact]
    public void The_client_knows_the_mods_items_as_the_server_does()
    {
        string summary;
        lock (pair.Log) summary = pair.Log.Last(line => line.Contains("verify summary") && line.Contains("items OK"));
        Assert.Contains("43/43 items OK; item table 1126 items", summary);
        Assert.True(pair.ServerSaid(summary[summary.IndexOf("item table")..]));
        Assert.False(pair.Logged("verify FAIL"));
        Assert.True(pair.Logged("verify summary: 43/43 recipes OK"));
        Assert.True(pair.Logged("tech names: 7/7 techs named"));

        PrefabGUID guid = default;
        Assert.True(pair.Client.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap
            .TryGetPrefabGuidWithName("Item_Ingredient_Fish_DeepRising_AshgillPerch", ref guid));
        ManagedItemData item = pair.Client.World.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry
            .GetOrDefaultWithoutLogging<ManagedItemData>(guid);
        Assert.Equal("Ashgill Perch", Localization.Get(item.Name));
        Assert.Equal("DeepRising_AshgillPerch", item.Icon.name);
        Assert.NotEmpty(Localization.Get(item.Description.Key));
    }
}
