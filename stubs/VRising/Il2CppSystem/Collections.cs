// Stand-in for Il2Cppmscorlib's generic collections (IL2CPP proxies of .NET's Dictionary and List), as the game's managed data uses them.
using System.Collections;

namespace Il2CppSystem.Collections.Generic;

public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
{
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

    public int Count => _items.Count;

    public TValue this[TKey key]
    {
        get => _items[key];
        set => _items[key] = value;
    }

    public void Add(TKey key, TValue value) => _items.Add(key, value);

    public bool ContainsKey(TKey key) => _items.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

    public bool Remove(TKey key) => _items.Remove(key);

    /// <summary>
    /// Yields System KeyValuePair entries of a .NET Dictionary, unlike the Il2CppInterop proxy,
    /// which enumerates Il2CppSystem KeyValuePair values through its own enumerator.
    /// </summary>
    public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

public class List<T> : Il2CppSystem.Object, IEnumerable<T>
{
    private readonly System.Collections.Generic.List<T> _items = new();

    public int Count => _items.Count;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);

    public bool Remove(T item) => _items.Remove(item);

    public void Clear() => _items.Clear();

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
