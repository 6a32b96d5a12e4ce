// Stand-in for Unity.Entities' component model (Entity, component types, the type registry, tags), the engine's ECS,
// which cannot be had here. A component type is known by its managed struct: its size is Marshal.SizeOf, so that
// callers reading and writing component memory with Marshal see the layout they expect.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Unity.Entities;

public interface IComponentData { }

public interface IBufferElementData { }

public interface ISharedComponentData { }

// Tag of prefab entities: queries leave them out unless IncludePrefab, Instantiate does not copy it.
public struct Prefab : IComponentData { }

// Tag of disabled entities: queries leave them out unless IncludeDisabledEntities.
public struct Disabled : IComponentData { }

// Tag of the entities that systems keep their singletons on: queries leave them out unless IncludeSystems.
public struct SystemInstance : IComponentData { }

[StructLayout(LayoutKind.Sequential)]
public struct Entity : IEquatable<Entity>
{
    public int Index;
    public int Version;

    public static Entity Null => default;

    public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
    public override bool Equals(object obj) => obj is Entity other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Index, Version);
    public static bool operator ==(Entity a, Entity b) => a.Equals(b);
    public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
    public override string ToString() => Equals(Null) ? "Entity.Null" : $"Entity({Index}:{Version})";
}

public struct TypeIndex : IEquatable<TypeIndex>
{
    public int Value;

    public bool Equals(TypeIndex other) => Value == other.Value;
    public override bool Equals(object obj) => obj is TypeIndex other && Equals(other);
    public override int GetHashCode() => Value;
    public static bool operator ==(TypeIndex a, TypeIndex b) => a.Value == b.Value;
    public static bool operator !=(TypeIndex a, TypeIndex b) => a.Value != b.Value;
    public override string ToString() => Value.ToString();
}

public struct ComponentType : IEquatable<ComponentType>
{
    public enum AccessMode
    {
        ReadWrite,
        ReadOnly,
        Exclude,
    }

    public TypeIndex TypeIndex;
    public AccessMode AccessModeType;

    public ComponentType(Il2CppSystem.Type type, AccessMode accessModeType = AccessMode.ReadWrite)
    {
        TypeIndex = new TypeIndex { Value = TypeManager.Of(type.ManagedType).Index };
        AccessModeType = accessModeType;
    }

    public static ComponentType ReadOnly(Il2CppSystem.Type type) => new(type, AccessMode.ReadOnly);

    public static ComponentType ReadWrite<T>() => new(Il2CppSystem.Type.Of(typeof(T)));

    public static ComponentType ReadOnly<T>() => new(Il2CppSystem.Type.Of(typeof(T)), AccessMode.ReadOnly);

    internal ComponentType(TypeManager.Info info) : this()
    {
        TypeIndex = new TypeIndex { Value = info.Index };
    }

    internal TypeManager.Info Info => TypeManager.Of(TypeIndex.Value);

    public Il2CppSystem.Type GetManagedType() => TypeIndex.Value == 0 ? null : Il2CppSystem.Type.Of(Info.Managed);

    public bool IsBuffer => Info.IsBuffer;
    public bool IsZeroSized => Info.IsZeroSized;
    public bool IsManagedComponent => Info.IsManaged;
    public bool IsSharedComponent => Info.IsShared;
    public bool IsChunkComponent => false;

    public bool Equals(ComponentType other) => TypeIndex == other.TypeIndex && AccessModeType == other.AccessModeType;
    public override bool Equals(object obj) => obj is ComponentType other && Equals(other);
    public override int GetHashCode() => TypeIndex.Value;
    public override string ToString() => TypeIndex.Value == 0 ? "None" : Info.Managed.Name;
}

// The registry of component types: one index per managed type, from 1.
internal static class TypeManager
{
    internal sealed class Info
    {
        public Type Managed;
        public int Index;
        public int Size;
        public bool IsBuffer;
        public bool IsZeroSized;
        public bool IsManaged;
        public bool IsShared;
    }

    private static readonly Dictionary<Type, Info> ByType = new();
    private static readonly List<Info> ByIndex = new() { null };

    public static Info Of(Type type)
    {
        lock (ByIndex)
        {
            if (!ByType.TryGetValue(type, out Info info))
                ByType[type] = info = Register(type);
            return info;
        }
    }

    public static Info Of(int index)
    {
        lock (ByIndex)
            return ByIndex[index];
    }

    private static Info Register(Type type)
    {
        var info = new Info
        {
            Managed = type,
            IsBuffer = typeof(IBufferElementData).IsAssignableFrom(type),
            IsManaged = !type.IsValueType,
            IsShared = typeof(ISharedComponentData).IsAssignableFrom(type),
        };
        info.IsZeroSized = type.IsValueType && type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length == 0;
        info.Size = info.IsManaged || info.IsZeroSized ? 0 : Marshal.SizeOf(type);
        info.Index = ByIndex.Count;
        ByIndex.Add(info);
        return info;
    }
}
