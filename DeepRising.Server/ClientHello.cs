/*
 * Harmony postfix on the server's user-connect handler. It finds the approved user for the
 * connection, marks the player's platform id for the buff refresh and for water outlines, and
 * sends the client a hello message built from the mod's version string and the current gear
 * balance in wire form.
 */
using BepInEx;
using DeepRising.Shared;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Shared;
using Stunlock.Network;
using System;
using System.Text.Json;

namespace DeepRising.Server;

[HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUserConnected))]
internal static class ClientHello
{
    private static void Postfix(ServerBootstrapSystem __instance, NetConnectionId netConnectionId)
    {
        // Does nothing until Core is ready. Any exception is caught and logged, so it does not
        // pass out of the patched method.
        if (!Core.IsReady)
        {
            return;
        }
        try
        {
            if (!__instance._NetEndPointToApprovedUserIndex.TryGetValue(netConnectionId, out var userIndex))
            {
                return;
            }
            var userEntity = __instance._ApprovedUsersLookup[userIndex].UserEntity;
            if (userEntity.TryRead<User>(out var user))
            {
                BuffRefresh.OnUserConnected(user.PlatformId);
                Fishing.WaterOutlines.OnUserConnected(user.PlatformId);
                Core.SendMessage(user, Protocol.BuildHello("0.1.0", GearBalance.Current.ToWire()));
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Client hello failed: {e}");
        }
    }
}
