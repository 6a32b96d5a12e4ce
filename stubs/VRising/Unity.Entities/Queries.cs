// Stand-in for Unity.Entities' queries (EntityQuery, EntityQueryBuilder, EntityQueryOptions) and DynamicBuffer.
using System.Collections;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Entities;

[Flags]
public enum EntityQueryOptions
{
    Default = 0,
    IncludePrefab = 1,
    IncludeDisabledEntities = 2,
    FilterWriteGroup = 4,
    IgnoreComponentEnabledState = 8,
    IncludeSystems = 16,
}

public struct EntityQueryBuilder : IDisposable
{
    private sealed class Parts
    {
        public readonly List<ComponentType> All = new();
        public readonly List<ComponentType> None = new();
        public EntityQueryOptions Options;
    }

    private Parts _parts;

    /// <summary>
    /// The allocator is ignored and the parts live in a managed object, unlike Unity, whose builder
    /// allocates its storage from the given allocator.
    /// </summary>
    public EntityQueryBuilder(Allocator allocator) { _parts = new Parts(); }

    internal List<ComponentType> All => _parts.All;
    internal List<ComponentType> None => _parts.None;
    internal EntityQueryOptions Options => _parts.Options;

    public EntityQueryBuilder AddAll(ComponentType type)
    {
        _parts.All.Add(type);
        return this;
    }

    public EntityQueryBuilder AddNone(ComponentType type)
    {
        _parts.None.Add(type);
        return this;
    }

    public EntityQueryBuilder WithOptions(EntityQueryOptions options)
    {
        _parts.Options = options;
        return this;
    }

    /// <summary>
    /// Dispose does nothing in this stub, whereas Unity's builder frees the memory it took from its
    /// allocator.
    /// </summary>
    public void Dispose() { }
}

// The entities that match are found each time the query is read.
public sealed class EntityQuery : IDisposable
{
    private readonly EntityManager _entityManager;
    private readonly ComponentType[] _all;
    private readonly ComponentType[] _none;
    private readonly EntityQueryOptions _options;

    internal EntityQuery(EntityManager entityManager, ComponentType[] all, ComponentType[] none, EntityQueryOptions options)
    {
        _entityManager = entityManager;
        _all = all;
        _none = none;
        _options = options;
    }

    public NativeArray<Entity> ToEntityArray(Allocator allocator) =>
        new(_entityManager.Match(_all, _none, _options).ToArray(), allocator);

    public int CalculateEntityCount() => _entityManager.Match(_all, _none, _options).Count;

    public bool IsEmptyIgnoreFilter => CalculateEntityCount() == 0;

    public void Dispose() { }
}

// A buffer of an entity, read and written through the entity store's memory (Marshal layout, Marshal.SizeOf stride).
public unsafe struct DynamicBuffer<T> : IEnumerable<T> where T : struct
{
    private readonly EntityManager.Slot _slot;
    private readonly TypeManager.Info _info;

    internal DynamicBuffer(EntityManager.Slot slot)
    {
        _slot = slot;
        _info = TypeManager.Of(typeof(T));
    }

    public int Length => _slot.Length;

    public bool IsCreated => _slot != null;

    public T this[int index]
    {
        get => Marshal.PtrToStructure<T>(At(index));
        set => Marshal.StructureToPtr(value, At(index), false);
    }

    public int Add(T item)
    {
        int index = _slot.Length;
        EntityManager.Resize(_slot, _info, index + 1);
        this[index] = item;
        return index;
    }

    public void RemoveAt(int index)
    {
        At(index);
        long tail = (long)(_slot.Length - index - 1) * _info.Size;
        Buffer.MemoryCopy(_slot.Data + (index + 1) * _info.Size, _slot.Data + index * _info.Size, tail, tail);
        _slot.Length--;
    }

    public void Clear() => _slot.Length = 0;

    public T[] ToArray() => Enumerable.ToArray(this);

    private IntPtr At(int index) =>
        index >= 0 && index < _slot.Length ? (IntPtr)(_slot.Data + index * _info.Size) : throw new IndexOutOfRangeException($"{index} of {_slot.Length}");

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < Length; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
