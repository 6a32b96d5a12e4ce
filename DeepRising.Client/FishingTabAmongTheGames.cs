using HarmonyLib;
using ProjectM.UI;

namespace DeepRising.Client;

/// <summary>
/// Lets the gamepad's step between the menu's outer tabs take the fishing tab
/// into account, around the game's own step.
/// </summary>
[HarmonyPatch(typeof(FullscreenMenuMapper), "GamepadTabOuterNavigationOffset")]
internal static class FishingTabAmongTheGames
{
    /// <summary>
    /// Harmony hands __state to this call's Postfix; returning false skips the game's own tab step.
    /// </summary>
    private static bool Prefix(FullscreenMenuMapper __instance, int offset, out int __state)
    {
        __state = FishingTab.BeforeGameTabStep(__instance, offset, out bool runOriginal);
        return runOriginal;
    }

    /// <summary>
    /// Harmony runs this even when the Prefix skipped the game's step.
    /// </summary>
    private static void Postfix(FullscreenMenuMapper __instance, int offset, int __state)
    {
        FishingTab.AfterGameTabStep(__instance, offset, __state);
    }
}
