/*
 * Keeps the client's fishing bait state: the bait on the hook, the accessory on the rod, the
 * nearby water, and the bait and accessory lists the server reports. Replies arrive through the
 * On… callbacks, which fill private Incoming buffers; OnListEnd then copies those buffers into the
 * public Baits and Accessories lists and sets HasList. Requests and choices go out as chat
 * commands through ClientChat, and only while the world passed to Connected still exists. Item
 * strings resolve to a PrefabGUID through the prefab lookup map, cached in ItemsByName, and then
 * to a localized name or an icon through the game data registry.
 */
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Stunlock.Localization;
using System.Collections.Generic;
using System;
using Unity.Entities;
using UnityEngine;

namespace DeepRising.Client
{
    internal static class BaitState
    {
        /// <summary>
        /// Compared case-insensitively with the game's current language; any other language sends
        /// "en" in the list and on-hook commands.
        /// </summary>
        private const string PolishLanguage = "polish";

        private static World _world;

        public static BaitListEntry? OnRod { get; private set; }
        public static bool HasList { get; private set; }
        public static BaitListEntry? OnHook { get; private set; }
        public static WaterType? WaterNear { get; private set; }

        public static void OnWaterNear(WaterType? water) => WaterNear = water;

        public static readonly List<BaitListEntry> Baits = new();
        /// <summary>
        /// Entries collect here while a reply streams in, so Baits and Accessories keep showing the
        /// last complete list until OnListEnd copies the buffers across.
        /// </summary>
        private static readonly List<BaitListEntry> Incoming = new();

        private static readonly List<BaitListEntry> IncomingAccessories = new();
        public static readonly List<BaitListEntry> Accessories = new();

        /// <summary>
        /// Ordinal keys, so a name must match exactly to hit the cache.
        /// </summary>
        private static readonly Dictionary<string, PrefabGUID> ItemsByName = new(StringComparer.Ordinal);

        public static bool IsPolish => string.Equals(
            Localization.CurrentLanguage, PolishLanguage, StringComparison.OrdinalIgnoreCase);

        private static string Language => IsPolish ? "pl" : "en";

        public static bool IsUsable => _world != null && _world.IsCreated;
        public static World World => _world;

        public static void Connected(World world)
        {
            // A new world resets every cached value, including the name-to-guid cache, and HasList
            // goes false until the next OnListEnd.
            _world = world;
            ItemsByName.Clear();
            HasList = false;
            OnHook = null;
            OnRod = null;
            WaterNear = null;
            Baits.Clear();
            Accessories.Clear();
        }

        public static void OnBaitOnHook(BaitListEntry? bait)
        {
            OnHook = bait;
            // Clearing here starts a fresh collection, so list entries added before an
            // OnBaitOnHook call are dropped.
            Incoming.Clear();
            IncomingAccessories.Clear();
        }

        public static void OnAccessoryOnRod(BaitListEntry? accessory) => OnRod = accessory;

        public static void OnAccessoryEntry(BaitListEntry entry) => IncomingAccessories.Add(entry);

        public static void OnListEntry(BaitListEntry entry) => Incoming.Add(entry);

        public static void OnListEnd()
        {
            Baits.Clear();
            Baits.AddRange(Incoming);
            Accessories.Clear();
            Accessories.AddRange(IncomingAccessories);
            HasList = true;
        }

        /// <summary>
        /// Returns false when there is no usable world or the send fails; BaitWindow closes the
        /// panel on false.
        /// </summary>
        public static bool RequestOnHook()
            => IsUsable && ClientChat.TrySend(_world, Protocol.BuildBaitOnHookCommand(Language));

        public static bool RequestList()
            => IsUsable && ClientChat.TrySend(_world, Protocol.BuildBaitListCommand(Language));

        public static void Choose(BaitListEntry? bait)
        {
            if (!IsUsable) { return; }
            // OnHook is set before the command is sent, so the UI shows the choice at once even if
            // the send fails; a null bait sends "off".
            OnHook = bait;
            if (ClientChat.TrySend(_world, ".fish bait " + (bait?.Id ?? "off")))
            {
                // The list is requested again only after a successful send.
                RequestList();
            }
        }

        public static void ChooseAccessory(BaitListEntry? accessory)
        {
            if (!IsUsable) { return; }
            // Same flow as Choose, but with the gear command and OnRod.
            OnRod = accessory;
            if (ClientChat.TrySend(_world, ".fish gear " + (accessory?.Id ?? "off")))
            {
                RequestList();
            }
        }

        public static Sprite IconOf(BaitListEntry bait) => IconOfItem(bait.Item);

        public static string NameOfItem(string item)
        {
            // Null when the world is unusable, the item is empty, the name has no prefab, or the
            // registry has no item data for it.
            if (!IsUsable || string.IsNullOrEmpty(item)) { return null; }
            if (!TryFindItem(item, out var guid)) { return null; }
            var data = _world.GetExistingSystemManaged<GameDataSystem>()
                .ManagedDataRegistry.GetOrDefaultWithoutLogging<ManagedItemData>(guid);
            return data == null ? null : Localization.Get(data.Name);
        }

        private static bool TryFindItem(string item, out PrefabGUID guid)
        {
            // On a cache miss it asks the prefab lookup map by name, and only found guids are
            // cached, so an unknown name repeats the lookup on every call.
            if (ItemsByName.TryGetValue(item, out guid)) { return true; }
            if (!_world.GetExistingSystemManaged<PrefabCollectionSystem>()
                ._PrefabLookupMap.TryGetPrefabGuidWithName(item, ref guid, false))
            {
                return false;
            }
            ItemsByName[item] = guid;
            return true;
        }

        public static Sprite IconOfItem(string item)
        {
            if (!IsUsable || string.IsNullOrEmpty(item)) { return null; }
            // Strings with this prefix name a custom icon, looked up by the rest of the string,
            // not a game prefab.
            if (item.StartsWith(Protocol.NamedIconPrefix, StringComparison.Ordinal))
            {
                return CustomIcons.Find(item.Substring(Protocol.NamedIconPrefix.Length));
            }
            if (!TryFindItem(item, out var guid)) { return null; }
            var data = _world.GetExistingSystemManaged<GameDataSystem>()
                .ManagedDataRegistry.GetOrDefaultWithoutLogging<ManagedItemData>(guid);
            return data?.Icon;
        }
    }
}
