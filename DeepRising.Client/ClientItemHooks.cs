/*
 * feeds the custom items into client worlds by two paths. A Harmony postfix on
 * GameDataSystem.OnUpdate pumps the world whose system has just updated, and PumpClientWorlds
 * pumps each created world whose name starts with "Client". Both share one failure flag: the first
 * exception is logged and stops both paths from then on.
 */
using BepInEx;
using DeepRising.CustomItems;
using HarmonyLib;
using ProjectM;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Client;

[HarmonyPatch(typeof(GameDataSystem), "OnUpdate")]
internal static class ClientItemHooks
{
    private static bool _failed;
    private const string ClientWorldPrefix = "Client";
    private const float MaintenanceSeconds = 0.5f;
    private static float _nextMaintenance;

    // the custom items pumped into every client world: until the world is complete, and twice a second besides.
    public static void PumpClientWorlds()
    {
        if (_failed)
        {
            return;
        }

        try
        {
            // decided once per call, so every client world in this pass shares it; the next one is
            // due half a second later.
            var maintenance = Time.unscaledTime >= _nextMaintenance;
            if (maintenance)
            {
                _nextMaintenance = Time.unscaledTime + MaintenanceSeconds;
            }
            foreach (var world in World.All)
            {
                if (world != null && world.IsCreated && world.Name.StartsWith(ClientWorldPrefix, System.StringComparison.Ordinal))
                {
                    // a world not yet complete is pumped on every call, a complete one only when
                    // maintenance is due.
                    if (!CustomItemRegistry.IsComplete(world) || maintenance)
                        CustomItemRegistry.Pump(world);
                }
            }
        }
        catch (System.Exception ex)
        {
            _failed = true;
            Plugin.Logger.LogError($"Client item hooks failed: {ex}");
        }
    }

    // the custom items pumped into the world whose game data system has just updated.
    private static void Postfix(GameDataSystem __instance)
    {
        if (_failed)
        {
            return;
        }

        try
        {
            // this runs for any world with a GameDataSystem, with no check of the world's name.
            CustomItemRegistry.Pump(__instance.World);
        }
        catch (System.Exception ex)
        {
            _failed = true;
            Plugin.Logger.LogError($"Client item hooks failed: {ex}");
        }
    }
}
