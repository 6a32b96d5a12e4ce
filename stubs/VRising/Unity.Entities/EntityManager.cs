// Stand-in for Unity.Entities' EntityManager (the engine's entity store, which cannot be had here): entities with
// components and buffers kept in unmanaged memory, so that the raw pointers callers get stay valid until the
// component is removed or (for a buffer) grows.
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Entities;

/// <summary>
/// Keeps one record per entity index and reuses a destroyed index with its version raised, so old
/// handles stop existing. Each record maps component type indexes to slots of zeroed unmanaged
/// memory or to a managed object, and a set of holder indexes is kept per type for Match to
/// intersect when answering queries.
/// </summary>
public sealed unsafe class EntityManager
{
    // One component of one entity: its data, or a buffer's elements.
    internal sealed class Slot
    {
        public byte* Data;
        public int Length;
        public int Capacity;
        public object Managed;

        public void Free()
        {
            NativeMemory.Free(Data);
            Data = null;
        }
    }

    private sealed class Record
    {
        public int Version = 1;
        public long Made; // when it was made: a query lists entities in that order, as a chunk keeps them
        public bool Alive;
        public readonly Dictionary<int, Slot> Components = new();
    }

    private readonly List<Record> _records = new() { new Record() };
    private readonly Stack<int> _free = new();
    private long _made;
    private readonly Dictionary<int, HashSet<int>> _withType = new();

    internal EntityManager(World world) { World = world; }

    public World World { get; }

    public Entity CreateEntity(params ComponentType[] types)
    {
        int index;
        if (_free.Count > 0)
        {
            index = _free.Pop();
        }
        else
        {
            index = _records.Count;
            _records.Add(new Record());
        }
        Record record = _records[index];
        record.Alive = true;
        record.Made = ++_made;
        var entity = new Entity { Index = index, Version = record.Version };
        foreach (ComponentType type in types)
            AddComponent(entity, type);
        return entity;
    }

    public bool Exists(Entity entity) =>
        entity.Index > 0 && entity.Index < _records.Count && _records[entity.Index].Alive && _records[entity.Index].Version == entity.Version;

    public void DestroyEntity(Entity entity)
    {
        Record record = RecordOf(entity);
        foreach (KeyValuePair<int, Slot> component in record.Components)
        {
            component.Value.Free();
            _withType[component.Key].Remove(entity.Index);
        }
        record.Components.Clear();
        record.Alive = false;
        record.Version++;
        _free.Push(entity.Index);
    }

    public bool HasComponent(Entity entity, ComponentType type) =>
        Exists(entity) && _records[entity.Index].Components.ContainsKey(type.TypeIndex.Value);

    public bool HasComponent<T>(Entity entity) => HasComponent(entity, ComponentType.ReadWrite<T>());

    // Adds the component zeroed (a buffer empty); false when the entity has it already.
    public bool AddComponent(Entity entity, ComponentType type)
    {
        Record record = RecordOf(entity);
        if (record.Components.ContainsKey(type.TypeIndex.Value))
            return false;
        TypeManager.Info info = type.Info;
        var slot = new Slot();
        if (info.IsManaged)
        {
        }
        else if (info.IsBuffer)
        {
            slot.Capacity = 8;
            slot.Data = (byte*)NativeMemory.AllocZeroed((nuint)(slot.Capacity * info.Size));
        }
        else
        {
            slot.Data = (byte*)NativeMemory.AllocZeroed((nuint)Math.Max(info.Size, 1));
        }
        record.Components[info.Index] = slot;
        if (!_withType.TryGetValue(info.Index, out HashSet<int> holders))
            _withType[info.Index] = holders = new HashSet<int>();
        holders.Add(entity.Index);
        return true;
    }

    public bool RemoveComponent(Entity entity, ComponentType type)
    {
        Record record = RecordOf(entity);
        if (!record.Components.Remove(type.TypeIndex.Value, out Slot slot))
            return false;
        slot.Free();
        _withType[type.TypeIndex.Value].Remove(entity.Index);
        return true;
    }

    public void AddComponentData<T>(Entity entity, T value) where T : struct
    {
        AddComponent(entity, ComponentType.ReadWrite<T>());
        SetComponentData(entity, value);
    }

    public T GetComponentData<T>(Entity entity) where T : struct =>
        Marshal.PtrToStructure<T>((IntPtr)GetComponentDataRawRO(entity, ComponentType.ReadWrite<T>().TypeIndex));

    public void SetComponentData<T>(Entity entity, T value) where T : struct =>
        Marshal.StructureToPtr(value, (IntPtr)GetComponentDataRawRW(entity, ComponentType.ReadWrite<T>().TypeIndex), false);

    public void* GetComponentDataRawRO(Entity entity, TypeIndex typeIndex) => SlotOf(entity, typeIndex).Data;

    public void* GetComponentDataRawRW(Entity entity, TypeIndex typeIndex) => SlotOf(entity, typeIndex).Data;

    public void* GetBufferRawRO(Entity entity, TypeIndex typeIndex) => SlotOf(entity, typeIndex).Data;

    public void* GetBufferRawRW(Entity entity, TypeIndex typeIndex) => SlotOf(entity, typeIndex).Data;

    public int GetBufferLength(Entity entity, TypeIndex typeIndex) => SlotOf(entity, typeIndex).Length;

    /// <summary>
    /// isReadOnly is ignored here, unlike Unity, where a read-only buffer refuses writes when
    /// safety checks are on.
    /// </summary>
    public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct =>
        new(SlotOf(entity, ComponentType.ReadWrite<T>().TypeIndex));

    public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
    {
        AddComponent(entity, ComponentType.ReadWrite<T>());
        return GetBuffer<T>(entity);
    }

    // Managed components (classes) hold an object instead of memory.
    public T GetComponentObject<T>(Entity entity) => (T)SlotOf(entity, ComponentType.ReadWrite<T>().TypeIndex).Managed;

    public void SetComponentObject(Entity entity, ComponentType componentType, object componentObject) =>
        SlotOf(entity, componentType.TypeIndex).Managed = componentObject;

    public void AddComponentObject(Entity entity, object componentObject)
    {
        var type = new ComponentType(TypeManager.Of(componentObject.GetType()));
        AddComponent(entity, type);
        SetComponentObject(entity, type, componentObject);
    }

    public NativeArray<ComponentType> GetComponentTypes(Entity entity, Allocator allocator = Allocator.Temp) =>
        new(RecordOf(entity).Components.Keys.Select(index => new ComponentType(TypeManager.Of(index))).ToArray(), allocator);

    public int GetComponentCount(Entity entity) => RecordOf(entity).Components.Count;

    // A new entity with a copy of every component and buffer of the source, except the Prefab tag.
    public Entity Instantiate(Entity source)
    {
        Record from = RecordOf(source);
        Entity copy = CreateEntity();
        int prefab = TypeManager.Of(typeof(Prefab)).Index;
        // Unlike Unity, a LinkedEntityGroup buffer is not followed: only this one entity is
        // copied, and its buffers are copied byte for byte.
        foreach (KeyValuePair<int, Slot> component in from.Components.ToArray())
        {
            if (component.Key == prefab)
                continue;
            TypeManager.Info info = TypeManager.Of(component.Key);
            AddComponent(copy, new ComponentType(info));
            Slot slot = _records[copy.Index].Components[component.Key];
            if (info.IsBuffer)
                Resize(slot, info, component.Value.Length);
            long bytes = info.IsBuffer ? (long)component.Value.Length * info.Size : info.Size;
            Buffer.MemoryCopy(component.Value.Data, slot.Data, bytes, bytes);
            slot.Managed = component.Value.Managed;
        }
        return copy;
    }

    /// <summary>
    /// Every type passed here is required, even one with AccessMode.Exclude, unlike Unity, which
    /// treats Exclude types as ones the entity must lack.
    /// </summary>
    public EntityQuery CreateEntityQuery(params ComponentType[] types) =>
        new(this, types, Array.Empty<ComponentType>(), EntityQueryOptions.Default);

    public EntityQuery CreateEntityQuery(ref EntityQueryBuilder builder) =>
        new(this, builder.All.ToArray(), builder.None.ToArray(), builder.Options);

    // The entities holding every type of `all` and none of `none`, the tagged ones left out as the options say, in the
    // order they were made.
    internal List<Entity> Match(ComponentType[] all, ComponentType[] none, EntityQueryOptions options)
    {
        var excluded = new List<int>(none.Select(type => type.TypeIndex.Value));
        if ((options & EntityQueryOptions.IncludePrefab) == 0)
            excluded.Add(TypeManager.Of(typeof(Prefab)).Index);
        if ((options & EntityQueryOptions.IncludeDisabledEntities) == 0)
            excluded.Add(TypeManager.Of(typeof(Disabled)).Index);
        if ((options & EntityQueryOptions.IncludeSystems) == 0)
            excluded.Add(TypeManager.Of(typeof(SystemInstance)).Index);
        excluded.RemoveAll(index => all.Any(type => type.TypeIndex.Value == index));

        IEnumerable<int> candidates;
        if (all.Length == 0)
        {
            candidates = Enumerable.Range(1, _records.Count - 1).Where(index => _records[index].Alive);
        }
        else
        {
            HashSet<int>[] sets = all.Select(type => _withType.TryGetValue(type.TypeIndex.Value, out HashSet<int> set) ? set : new HashSet<int>()).ToArray();
            HashSet<int> smallest = sets.OrderBy(set => set.Count).First();
            candidates = smallest.Where(index => sets.All(set => set.Contains(index)));
        }

        var found = new List<Entity>();
        foreach (int index in candidates.OrderBy(index => _records[index].Made))
        {
            Record record = _records[index];
            if (excluded.Any(record.Components.ContainsKey))
                continue;
            found.Add(new Entity { Index = index, Version = record.Version });
        }
        return found;
    }

    internal static void Resize(Slot slot, TypeManager.Info info, int length)
    {
        if (length > slot.Capacity)
        {
            int capacity = Math.Max(length, slot.Capacity * 2);
            slot.Data = (byte*)NativeMemory.Realloc(slot.Data, (nuint)(capacity * info.Size));
            new Span<byte>(slot.Data + slot.Capacity * info.Size, (capacity - slot.Capacity) * info.Size).Clear();
            slot.Capacity = capacity;
        }
        slot.Length = length;
    }

    private Record RecordOf(Entity entity) =>
        Exists(entity) ? _records[entity.Index] : throw new ArgumentException($"{entity} does not exist");

    private Slot SlotOf(Entity entity, TypeIndex typeIndex) =>
        RecordOf(entity).Components.TryGetValue(typeIndex.Value, out Slot slot)
            ? slot
            : throw new ArgumentException($"{entity} has no {TypeManager.Of(typeIndex.Value).Managed.Name}");
}
