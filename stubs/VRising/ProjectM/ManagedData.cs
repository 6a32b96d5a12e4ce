// Stand-in for V Rising's managed game data (ProjectM): the names, descriptions and icons the game keeps per prefab
// in the ManagedDataRegistry, keyed by prefab and the type of data.
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;

namespace ProjectM.UI
{
    public struct LocalizedStringBuilderBase
    {
        public LocalizationKey Key;
        public int ParameterIndex;
        public int ParameterCount;
    }
}

namespace ProjectM
{
    using ProjectM.UI;

    // The key of the managed data lookup: a struct IL2CPP proxies as an object (it holds a type reference).
    public class PrefabLookupKey : Il2CppSystem.ValueType, IEquatable<PrefabLookupKey>
    {
        public PrefabGUID PrefabGUID;
        public Il2CppSystem.Type ComponentType;

        public bool Equals(PrefabLookupKey other) =>
            other != null && PrefabGUID.Equals(other.PrefabGUID) && ReferenceEquals(ComponentType, other.ComponentType);

        public override bool Equals(object obj) => Equals(obj as PrefabLookupKey);

        public override int GetHashCode() => HashCode.Combine(PrefabGUID.GuidHash, ComponentType);
    }

    public class ManagedItemData : Il2CppSystem.Object
    {
        public UnityEngine.Sprite Icon;
        public LocalizationKey Name;
        public LocalizedStringBuilderBase Description;
    }

    public class ManagedTechData : Il2CppSystem.Object
    {
        public LocalizationKey NameKey;
        public LocalizedStringBuilderBase Description;
        public UnityEngine.Sprite Icon;
        public bool OverrideHUDData;
        public bool DisplayAsGenericUnlock;
        public bool DoNotDisplaySubRewards;
    }

    public class ManagedDataRegistry : Il2CppSystem.Object
    {
        public readonly Il2CppSystem.Collections.Generic.Dictionary<PrefabLookupKey, Il2CppSystem.Object> _DataLookupMap = new();

        // The data of type T kept for the prefab, or the default.
        public T GetOrDefaultWithoutLogging<T>(PrefabGUID guid, T defaultValue = null) where T : Il2CppSystem.Object
        {
            var key = new PrefabLookupKey { PrefabGUID = guid, ComponentType = Il2CppSystem.Type.Of(typeof(T)) };
            return _DataLookupMap.TryGetValue(key, out Il2CppSystem.Object value) ? value?.TryCast<T>() ?? defaultValue : defaultValue;
        }

        public void Register<T>(PrefabGUID guid, T data) where T : Il2CppSystem.Object =>
            _DataLookupMap[new PrefabLookupKey { PrefabGUID = guid, ComponentType = Il2CppSystem.Type.Of(typeof(T)) }] = data;
    }
}
