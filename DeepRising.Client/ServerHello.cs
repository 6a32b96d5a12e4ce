/*
 * A Harmony prefix on the client chat system scans each incoming system chat message before the
 * chat system handles it, and routes it by content. A line with the inventory-probe marker only
 * triggers a log of custom item state. Recognised protocol lines go to the matching client state
 * holder and their entities are destroyed, so they never appear. A hello line is rewritten in
 * place into a version verdict, and any other system line is passed to the page state. On a
 * matching hello, the announced gear balance is applied, the item registry and bait state are told
 * about the connection, and per-connection state is reset.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using DeepRising.CustomItems;
using DeepRising.Probe;
using DeepRising.Shared;
using HarmonyLib;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Client;

/// <summary>Reads the server's protocol lines out of incoming chat before the chat system shows them.
/// Protocol replies are consumed. The server's hello is replaced by a readable version verdict and
/// resets the client's per-connection state.</summary>
[HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
internal static class ServerHello
{
    /// <summary>
    /// As a prefix this runs before OnUpdate, so rewritten text and destroyed entities are in place
    /// before the chat system reads the messages.
    /// </summary>
    private static unsafe void Prefix(ClientChatSystem __instance)
    {
        var timing = FrameTimings.Start();
        try
        {
            var query = __instance._ReceiveChatMessagesQuery;
            // Frames with no incoming chat return here without allocating the entity array.
            if (query.IsEmptyIgnoreFilter) return;

            var em = __instance.EntityManager;
            // The component type is built from the IL2CPP type so that its TypeIndex can address
            // the raw component memory.
            var eventType = Il2CppInterop.Runtime.Il2CppType.Of<ChatMessageServerEvent>();
            ComponentType messageComponent = new ComponentType(eventType, ComponentType.AccessMode.ReadWrite);
            var entities = query.ToEntityArray(Allocator.Temp);

            // Deferred to after the loop so the query isn't mutated while we iterate it.
            System.Collections.Generic.List<Entity> consumed = null;
            try
            {
                foreach (var entity in entities)
                {
                    // The raw pointer addresses the component in place; the struct below is a
                    // copy, written back only when a hello is rewritten.
                    nint chatPtr = new nint(em.GetComponentDataRawRW(entity, messageComponent.TypeIndex));
                    var data = Marshal.PtrToStructure<ChatMessageServerEvent>(chatPtr);
                    // Only system messages can carry protocol lines, so player chat passes through
                    // untouched.
                    if (data.MessageType != ServerChatMessageType.System) continue;

                    string text = data.MessageText.ToString();
                    // The probe marker is checked first; such a line is logged but left in the
                    // chat and is not tried as any other protocol line.
                    if (text.Contains(Protocol.ProbeInventoryMarker))
                    {
                        LogCustomItemState(__instance.World, "verify");
                    }
                    else if (TryHandleProtocolLine(text))
                    {
                        // Protocol replies are consumed, never shown raw as chat.
                        (consumed ??= new()).Add(entity);
                    }
                    else if (Protocol.TryParseHello(text, out var serverVersion))
                    {
                        string verdict = Describe(serverVersion);

                        // State changes only on an exact version match; on a mismatch the player
                        // sees the warning and all client state is left as it was.
                        if (serverVersion == Plugin.Version)
                        {
                            // The balance in force is the one the server announces.
                            GearBalance announced = GearBalance.FromWire(Protocol.HelloSettings(text));
                            // Comparing the wire forms means an unchanged balance does not call
                            // SetGearBalance again.
                            if (announced.ToWire() != GearBalance.Current.ToWire())
                            {
                                CustomItemRegistry.SetGearBalance(announced, __instance.World);
                            }
                            CustomItemRegistry.ServerAnnouncedMod(__instance.World);
                            CustomItemRegistry.Pump(__instance.World);
                            BaitState.Connected(__instance.World);
                            // A new connection starts from a clean slate.
                            CodexState.Forget();
                            PageState.Forget();
                            MapAreas.Clear();
                            HaulBar.CallOff();
                            WaterZones.Clear();
                            MenuStyle.Reset();
                        }

                        // Writing the modified copy back through the same pointer makes the chat
                        // system show the verdict instead of the raw hello.
                        data.MessageText = new FixedString512Bytes(verdict);
                        Marshal.StructureToPtr(data, chatPtr, false);
                    }
                    else
                    {
                        // Ordinary system lines stay visible; the page state only observes them.
                        PageState.OnChatLine(text);
                    }
                }
            }
            finally
            {
                // The temp array is disposed, and consumed entities are destroyed, even if a
                // handler throws mid-loop, so lines already handled are still removed.
                entities.Dispose();
                if (consumed != null)
                {
                    foreach (var entity in consumed) em.DestroyEntity(entity);
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the chat system's own update still
            // runs.
            Plugin.Logger.LogError($"Server hello handling failed: {ex}");
        }
        finally
        {
            FrameTimings.Stop("chat lines", timing);
        }
    }

    /// <summary>True when the line was one of the server's protocol messages and was handled, so it
    /// is consumed rather than shown.</summary>
    private static bool TryHandleProtocolLine(string text)
    {
        // Parsers are tried in a fixed order and the first match wins, so a line fitting two
        // formats goes to the earlier handler.
        if (Protocol.TryParseBaitOnHook(text, out BaitListEntry? onHook)) { BaitState.OnBaitOnHook(onHook); return true; }
        if (Protocol.TryParseBaitLine(text, out BaitListEntry entry))
        {
            BaitState.OnListEntry(entry);
            return true;
        }
        if (Protocol.TryParseGearOnRod(text, out BaitListEntry? onRod))
        {
            BaitState.OnAccessoryOnRod(onRod);
            return true;
        }
        if (Protocol.TryParseGearLine(text, out BaitListEntry gearEntry))
        {
            BaitState.OnAccessoryEntry(gearEntry);
            return true;
        }
        // The list-end marker is matched as an ordinal prefix, so trailing text after it does not
        // stop the match.
        if (text.StartsWith(Protocol.BaitListEnd, StringComparison.Ordinal))
        {
            BaitState.OnListEnd();
            return true;
        }
        if (Protocol.TryParseCellInfo(text, out string iconItem, out string cellText))
        {
            PrisonNote.Heard(iconItem, cellText);
            return true;
        }
        // The codex and page states parse their own lines and report whether they took them.
        if (CodexState.TryHandle(text)) return true;
        if (PageState.TryHandle(text)) return true;
        if (Protocol.TryParseWaterPlaces(text, out int water, out int regionSlot, out var kind,
                out float[] xs, out float[] zs, out bool others))
        {
            WaterZones.Heard(water, regionSlot, kind, xs, zs, others);
            return true;
        }
        if (Protocol.TryParseWaterFish(text, out int fishRegionSlot, out WaterType fishWater, out string[] fishItems))
        {
            WaterZones.HeardFish(fishRegionSlot, fishWater, fishItems);
            return true;
        }
        // Trimming lets the end-of-outlines marker match despite surrounding whitespace.
        if (text.Trim() == Protocol.WaterOutlinesEnd)
        {
            WaterZones.HeardEnd();
            return true;
        }
        if (Protocol.TryParseWaterNear(text, out WaterType? near))
        {
            BaitState.OnWaterNear(near);
            return true;
        }
        if (Protocol.TryParseBanner(text, out string banner))
        {
            Banner.Show(banner);
            return true;
        }
        if (Protocol.TryParseHaulStart(text, out HaulGameRules rules, out string fishItem, out string hint,
                out string pullLabel, out string letGoLabel))
        {
            HaulBar.Start(rules, fishItem, hint, pullLabel, letGoLabel);
            return true;
        }
        if (text.Trim() == Protocol.HaulCalledOff)
        {
            HaulBar.CallOff();
            return true;
        }
        if (Protocol.TryParseSearchArea(text, out string areaName, out float areaX, out float areaZ,
                out float areaRadius, out string areaLegendItem))
        {
            MapAreas.Heard(areaName, areaX, areaZ, areaRadius, areaLegendItem);
            return true;
        }
        // False tells the caller to try the hello format next, and then to treat the line as
        // ordinary chat.
        return false;
    }

    /// <summary>
    /// The label prefixes each log line, and each of the two sources adds its own tag after it.
    /// </summary>
    private static void LogCustomItemState(Unity.Entities.World world, string label)
    {
        foreach (string line in CustomItemRegistry.Verify(world))
        {
            Plugin.Logger.LogInfo($"[{label}] {line}");
        }

        foreach (string line in InventoryProbe.DescribeCustomItems(world))
        {
            Plugin.Logger.LogInfo($"[{label} inventory] {line}");
        }
    }

    /// <summary>
    /// Logs an info line on a match and a warning on a mismatch, then returns the chat text that
    /// replaces the hello.
    /// </summary>
    private static string Describe(string serverVersion)
    {
        if (serverVersion == Plugin.Version)
        {
            Plugin.Logger.LogInfo($"Server runs DeepRising {serverVersion}; versions match.");
            return Messages.VersionsMatch(serverVersion);
        }

        Plugin.Logger.LogWarning($"Version mismatch: server {serverVersion}, client {Plugin.Version}.");
        return Messages.VersionMismatch(serverVersion, Plugin.Version);
    }
}
