using System;

namespace DeepRising.Client;

// "Continue" in the main menu joins the address named in the settings rather
// than the one the game remembers.
//
// The game remembers the public address the server said when it was last
// joined, which a server running on this machine, or elsewhere on the LAN,
// cannot be reached at: this is a test aid, off unless an address has been
// named in the settings.
[HarmonyLib.HarmonyPatch(typeof(ProjectM.UI.MainMenuNewView), nameof(ProjectM.UI.MainMenuNewView.ContinueButton_OnClick))]
internal static class ContinueToAddress
{
    // Between the host and the port.
    private const char PortSeparator = ':';

    // True leaves Continue to the game.
    private static bool Prefix(ProjectM.UI.MainMenuNewView __instance)
    {
        // Trimmed so that a value of spaces alone counts as empty and leaves Continue to the game.
        var address = ClientSettings.ContinueAddress.Trim();
        if (address.Length == 0) return true;
        try
        {
            var colon = address.LastIndexOf(PortSeparator);
            if (colon <= 0 || !ushort.TryParse(address[(colon + 1)..], out var port))
            {
                Plugin.Logger.LogWarning($"ContinueAddress \"{address}\" is not address:port; Continue is left to the game.");
                return true;
            }
            var connectAddress = Stunlock.Network.ConnectAddress.CreateSteamIPv4(address[..colon], port);
            Plugin.Logger.LogInfo($"Continue joins {address} (ContinueAddress).");
            __instance.JoinGame(connectAddress, connectAddress);
            // False stops the game's own Continue from running after this join.
            return false;
        }
        catch (Exception exception)
        {
            // The game's own Continue goes on.
            Plugin.Logger.LogError($"Continue could not join {address}: {exception}");
            return true;
        }
    }
}
