// Stand-in for Unity.Entities' World and systems (the engine's ECS worlds, which cannot be had here): a world holds an
// entity store and its systems; World.Update runs every enabled system's OnUpdate in the order they were created,
// with the world's clock moved by the frame's UnityEngine.Time.deltaTime.
using System.Runtime.CompilerServices;

namespace Unity.Entities;

public struct TimeData
{
    public double ElapsedTime;
    public float DeltaTime;
}

public class World : IDisposable
{
    public static readonly List<World> s_AllWorlds = new();

    public static IReadOnlyList<World> All => s_AllWorlds;

    private static ulong _nextSequenceNumber = 1;

    private readonly List<ComponentSystemBase> _systems = new();

    public World(string name)
    {
        Name = name;
        SequenceNumber = _nextSequenceNumber++;
        EntityManager = new EntityManager(this);
        IsCreated = true;
        s_AllWorlds.Add(this);
    }

    public string Name { get; }

    public ulong SequenceNumber { get; }

    public bool IsCreated { get; private set; }

    public EntityManager EntityManager { get; }

    public TimeData Time { get; private set; }

    public IReadOnlyList<ComponentSystemBase> Systems => _systems;

    public T GetExistingSystemManaged<T>() where T : ComponentSystemBase =>
        _systems.OfType<T>().FirstOrDefault();

    // Creates the system (its OnCreate runs) and puts it last in the update order.
    public T GetOrCreateSystemManaged<T>() where T : ComponentSystemBase, new()
    {
        T system = GetExistingSystemManaged<T>();
        if (system != null)
            return system;
        system = new T();
        system.World = this;
        _systems.Add(system);
        system.OnCreate();
        return system;
    }

    public void Update()
    {
        Time = new TimeData { ElapsedTime = Time.ElapsedTime + UnityEngine.Time.deltaTime, DeltaTime = UnityEngine.Time.deltaTime };
        foreach (ComponentSystemBase system in _systems.ToArray())
            system.Update();
    }

    public void Dispose()
    {
        if (!IsCreated)
            return;
        for (int i = _systems.Count - 1; i >= 0; i--)
            _systems[i].OnDestroy();
        _systems.Clear();
        IsCreated = false;
        s_AllWorlds.Remove(this);
    }
}

public abstract class ComponentSystemBase : Il2CppSystem.Object
{
    public World World { get; internal set; }

    public EntityManager EntityManager => World.EntityManager;

    public bool Enabled { get; set; } = true;

    public virtual void OnCreate() { }

    public virtual void OnDestroy() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnUpdate() { }

    public void Update()
    {
        if (Enabled)
            OnUpdate();
    }

    protected EntityQuery GetEntityQuery(params ComponentType[] types) => EntityManager.CreateEntityQuery(types);
}

public abstract class SystemBase : ComponentSystemBase { }
