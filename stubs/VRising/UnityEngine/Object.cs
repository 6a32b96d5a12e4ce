// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour), the engine that
// cannot be had here: a tree of game objects holding components. Every live object is listed (Resources finds them);
// Destroy takes effect at the end of the frame, DestroyImmediate at once, and a destroyed object equals null.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

public class Object : Il2CppSystem.Object
{
    // Every object made and not yet destroyed, in the order made.
    internal static readonly List<Object> Live = new();

    private string _name = string.Empty;
    internal bool Destroyed;

    public Object() { Live.Add(this); }

    public Object(IntPtr pointer) : base(pointer) { Live.Add(this); }

    public virtual string name
    {
        get => _name;
        set => _name = value ?? string.Empty;
    }

    public HideFlags hideFlags { get; set; }

    public override string ToString() => $"{name} ({GetType().Name})";

    public static bool operator ==(Object a, Object b)
    {
        bool aGone = a is null || a.Destroyed, bGone = b is null || b.Destroyed;
        if (aGone || bGone) return aGone && bGone;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;

    public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    // Removed at the end of the current frame (at once when no frame is running).
    public static void Destroy(Object target)
    {
        if (target is null || target.Destroyed) return;
        if (FrameLoop.InFrame) FrameLoop.DestroyLater(target);
        else target.DestroyNow();
    }

    public static void DestroyImmediate(Object target)
    {
        if (target is null || target.Destroyed) return;
        target.DestroyNow();
    }

    internal virtual void DestroyNow()
    {
        Destroyed = true;
        Live.Remove(this);
    }

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

    // A deep copy of a game object (or of the game object a component sits on), put under parent.
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (original is GameObject go)
            return (T)(Object)go.CloneUnder(parent);
        if (original is Component component)
        {
            GameObject copy = component.gameObject.CloneUnder(parent);
            int index = component.gameObject.Components.IndexOf(component);
            return (T)(Object)copy.Components[index];
        }
        throw new NotSupportedException($"Instantiate of {original.GetType().Name}");
    }

    // Every live object of the type (the game's own included).
    internal static List<T> AllOf<T>() where T : Object => Live.OfType<T>().ToList();

    internal static List<Object> AllOf(System.Type type) => Live.Where(type.IsInstanceOfType).ToList();
}

// Adding a component adds the components it requires first (a RectTransform replaces the Transform).
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute
{
    public RequireComponent(System.Type type) { Type = type; }

    public System.Type Type { get; }
}

// An asset made in code or shipped with the game (no game object).
public class ScriptableObject : Object
{
}

public class Component : Object
{
    public Component() { }

    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject?.transform;

    public override string name
    {
        get => gameObject?.name ?? base.name;
        set { if (gameObject != null) gameObject.name = value; else base.name = value; }
    }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public Il2CppArrayBase<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
        gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>(bool includeInactive) where T : Component => gameObject.GetComponentInParent<T>(includeInactive);

    internal override void DestroyNow()
    {
        base.DestroyNow();
        gameObject?.Components.Remove(this);
    }

    // Copies this component's state onto a fresh component of the same type on another game object.
    internal virtual Component CloneOnto(GameObject target)
    {
        var copy = (Component)MemberwiseClone();
        copy.Destroyed = false;
        copy.gameObject = target;
        Live.Add(copy);
        copy.AfterClone(this);
        return copy;
    }

    // Lets a copied component take fresh copies of what must not be shared (lists, events).
    protected virtual void AfterClone(Component original) { }

    // Points a copied component's references to components of the copied tree at their copies.
    protected internal virtual void Remap(Dictionary<Component, Component> copies) { }

    protected static T Copied<T>(Dictionary<Component, Component> copies, T original) where T : Component =>
        original != null && copies.TryGetValue(original, out Component copy) ? (T)copy : original;
}

public class Behaviour : Component
{
    public Behaviour() { }

    public Behaviour(IntPtr pointer) : base(pointer) { }

    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
}

// A script: the frame loop calls its Start once, then Update and LateUpdate every frame while it is active and enabled.
public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }

    public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    internal bool Started;

    protected override void AfterClone(Component original) => Started = false;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    private bool _activeSelf = true;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }

    public Transform transform { get; private set; }

    public GameObject gameObject => this;

    public bool activeSelf => _activeSelf;

    public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => _activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.ManagedType);

    // Adding a RectTransform replaces the plain Transform, keeping its place in the tree.
    internal Component AddComponent(System.Type type)
    {
        if (type == typeof(RectTransform) || type == typeof(Transform))
        {
            if (type.IsInstanceOfType(transform)) return transform;
            var rect = new RectTransform();
            transform.HandOver(rect);
            Components[Components.IndexOf(transform)] = rect;
            transform.Destroyed = true;
            Live.Remove(transform);
            rect.gameObject = this;
            transform = rect;
            return rect;
        }
        foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (Components.All(c => !required.Type.IsInstanceOfType(c))) AddComponent(required.Type);
        var component = Create(type);
        Attach(component);
        return component;
    }

    // Injected scripts have only the (IntPtr) constructor, as IL2CPP objects are handed over rather than constructed.
    private static Component Create(System.Type type)
    {
        ConstructorInfo plain = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, System.Type.EmptyTypes);
        if (plain != null) return (Component)plain.Invoke(null);
        return (Component)Activator.CreateInstance(type, Il2CppObjectBase.NewPointer());
    }

    private void Attach(Component component)
    {
        component.gameObject = this;
        Components.Add(component);
        if (component is Transform t) transform = t;
    }

    public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    public Component GetComponent(Il2CppSystem.Type type) => Components.FirstOrDefault(type.ManagedType.IsInstanceOfType);

    public Il2CppArrayBase<T> GetComponents<T>() where T : Component => new Il2CppReferenceArray<T>(Components.OfType<T>().ToArray());

    public Il2CppReferenceArray<Component> GetComponents(Il2CppSystem.Type type) =>
        new(Components.Where(type.ManagedType.IsInstanceOfType).ToArray());

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
        InTree(includeInactive).SelectMany(g => g.Components.OfType<T>()).FirstOrDefault();

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
        new Il2CppReferenceArray<T>(InTree(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray());

    public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) =>
        new(InTree(includeInactive).SelectMany(g => g.Components.Where(type.ManagedType.IsInstanceOfType)).ToArray());

    public T GetComponentInParent<T>(bool includeInactive) where T : Component
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return null;
    }

    // This object and its descendants, depth first; inactive ones only when asked.
    internal IEnumerable<GameObject> InTree(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (Transform child in transform.Children.ToArray())
            foreach (GameObject g in child.gameObject.InTree(includeInactive))
                yield return g;
    }

    // The active game object with this name, or at this path ("Canvas/Panel/Text"; a leading '/' means from a root).
    public static GameObject Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        string path = name.TrimStart('/');
        int slash = path.IndexOf('/');
        foreach (GameObject root in Roots())
        {
            if (!root.activeSelf) continue;
            if (slash < 0)
            {
                GameObject found = root.InTree(false).FirstOrDefault(g => g.name == path);
                if (found != null) return found;
            }
            else if (root.name == path.Substring(0, slash))
            {
                Transform found = root.transform.Find(path.Substring(slash + 1));
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
        }
        return null;
    }

    // The game objects that have no parent, in the order made.
    public static List<GameObject> Roots() => Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList();

    internal override void DestroyNow()
    {
        if (Destroyed) return;
        foreach (Transform child in transform.Children.ToArray())
            child.gameObject.DestroyNow();
        foreach (Component component in Components.ToArray())
        {
            component.Destroyed = true;
            Live.Remove(component);
        }
        transform.SetParent(null, false);
        base.DestroyNow();
    }

    // A deep copy: components copied member by member, children copied in order; references between the copied
    // components are pointed at the copies, as Unity does.
    internal GameObject CloneUnder(Transform parent)
    {
        var map = new Dictionary<Component, Component>();
        GameObject copy = CopyTree(parent, map);
        foreach (Component c in map.Values) c.Remap(map);
        return copy;
    }

    private GameObject CopyTree(Transform parent, Dictionary<Component, Component> map)
    {
        var copy = new GameObject(name) { hideFlags = hideFlags, _activeSelf = _activeSelf };
        copy.Components.Clear();
        Live.Remove(copy.transform);
        foreach (Component component in Components)
        {
            Component c = component.CloneOnto(copy);
            map[component] = c;
            copy.Components.Add(c);
            if (c is Transform t)
            {
                copy.transform = t;
                t.ResetTree();
            }
        }
        foreach (Transform child in transform.Children)
            child.gameObject.CopyTree(copy.transform, map);
        copy.transform.SetParent(parent, false);
        return copy;
    }
}
