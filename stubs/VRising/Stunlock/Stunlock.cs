// Stand-in for V Rising's Stunlock.Core, Stunlock.Localization and Stunlock.Network types (game code that cannot be
// had here): prefab and asset ids, the localised text table, network connection ids.
using System.Runtime.InteropServices;

namespace Stunlock.Core
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PrefabGUID : IEquatable<PrefabGUID>, Unity.Entities.IComponentData
    {
        public int GuidHash;

        public PrefabGUID(int guidHash) { GuidHash = guidHash; }

        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID other && Equals(other);
        public override int GetHashCode() => GuidHash;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a.GuidHash == b.GuidHash;
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => a.GuidHash != b.GuidHash;
        public override string ToString() => $"PrefabGuid({GuidHash})";
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AssetGuid : IEquatable<AssetGuid>
    {
        public int _a, _b, _c, _d;

        public AssetGuid(int a, int b, int c, int d)
        {
            _a = a;
            _b = b;
            _c = c;
            _d = d;
        }

        public bool Equals(AssetGuid other) => _a == other._a && _b == other._b && _c == other._c && _d == other._d;
        public override bool Equals(object obj) => obj is AssetGuid other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_a, _b, _c, _d);
        public override string ToString() => $"{_a:x8}{_b:x8}{_c:x8}{_d:x8}";
    }
}

namespace Stunlock.Localization
{
    using Stunlock.Core;

    [StructLayout(LayoutKind.Sequential)]
    public struct LocalizationKey : IEquatable<LocalizationKey>
    {
        public AssetGuid Key;

        public LocalizationKey(AssetGuid key) { Key = key; }

        public bool Equals(LocalizationKey other) => Key.Equals(other.Key);
        public override bool Equals(object obj) => obj is LocalizationKey other && Equals(other);
        public override int GetHashCode() => Key.GetHashCode();
        public override string ToString() => Key.ToString();
    }

    // The game's text table in the current language.
    public static class Localization
    {
        public static readonly Dictionary<AssetGuid, string> LocalizedStrings = new();

        // The host may set it ("english", "polish", ...).
        public static string CurrentLanguage { get; set; } = "english";

        public static bool HasKey(LocalizationKey key) => LocalizedStrings.ContainsKey(key.Key);

        // The text of the key; an unknown key gives its id, or an empty text when logging is off.
        public static string Get(LocalizationKey key, bool logIfMissing = true) =>
            LocalizedStrings.TryGetValue(key.Key, out string text) ? text : logIfMissing ? key.ToString() : string.Empty;

        public static string Get(AssetGuid key, bool logIfMissing = true) => Get(new LocalizationKey(key), logIfMissing);
    }
}

namespace Stunlock.Network
{
    [StructLayout(LayoutKind.Sequential)]
    public struct NetConnectionId : IEquatable<NetConnectionId>
    {
        public ulong Value;

        public NetConnectionId(ulong value) { Value = value; }

        public bool Equals(NetConnectionId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetConnectionId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => $"NetConnectionId({Value})";
    }
}
