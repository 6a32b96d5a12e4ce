// Stand-in for the part of HarmonyX (the Harmony that BepInEx ships) that the plugins call beyond Lib.Harmony:
// UnpatchSelf, which takes back every patch made under this Harmony instance's id.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
