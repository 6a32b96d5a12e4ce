using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DeepRising.Client.Tests;

[Collection(Pair.Name)]
public class ClientStartTests(Pair pair)
{
    // A server as the example starts it and the client joining it as the example does: the player picks a bait they
    // carry, and the client's bait slot shows what the server then says is on the hook.
    [Fact]
    public void The_bait_slot_shows_what_the_server_says_is_on_the_hook()
    {
        pair.Admin($".fish give {pair.Player} FatGoby 3");
        // Waits for the gift first, since ".fish bait goby" picks among the baits carried.
        pair.Until(() => pair.ServerSaid($"Gave 3x Fat Goby to {pair.Player}."), "the gift");
        pair.Say(".fish bait goby");
        pair.Until(() =>
        {
            Transform slot = Pair.Find("BottomBarCanvas/DeepRisingBaitSlot");
            Image icon = slot.Find("Background/Icon").GetComponent<Image>();
            // The slot counts as showing the bait only when the icon is active, is the goby's
            // sprite and shows the 3 given.
            return icon.gameObject.activeSelf && icon.sprite?.name == "Icon_Item_Ingredient_Fish_FatGoby_T01"
                && slot.Find("CountText").GetComponent<TextMeshProUGUI>().text == "3";
        }, "the bait on the hook");
    }
}
