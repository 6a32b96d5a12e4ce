// Stand-in for Unity.Collections (Allocator, NativeArray, NativeList, NativeParallelHashMap, fixed strings), the engine's native
// containers, which cannot be had here. The arrays and maps are kept as managed storage shared by every copy of the
// struct, as the native ones share their memory.
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections;

/// <summary>
/// Backs each container with a managed array, Dictionary or List that Dispose drops, and stores
/// each fixed string inline as a ushort length plus UTF-8 bytes that one shared writer cuts at the
/// capacity.
/// </summary>
public enum Allocator
{
    Invalid = 0,
    None = 1,
    Temp = 2,
    TempJob = 3,
    Persistent = 4,
}

public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
{
    private T[] _items;

    /// <summary>
    /// The allocator is ignored here and the storage is managed, unlike Unity, which allocates
    /// native memory from it.
    /// </summary>
    public NativeArray(T[] items, Allocator allocator) { _items = (T[])items.Clone(); }

    public bool IsCreated => _items != null;

    /// <summary>
    /// On a default or disposed array this throws NullReferenceException, unlike Unity, which
    /// returns the stored length (0 after Dispose).
    /// </summary>
    public int Length => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public T[] ToArray() => (T[])_items.Clone();

    public void Dispose() => _items = null;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

public struct NativeParallelHashMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    where TKey : struct, IEquatable<TKey> where TValue : struct
{
    private Dictionary<TKey, TValue> _items;

    public NativeParallelHashMap(int capacity, Allocator allocator) { _items = new Dictionary<TKey, TValue>(capacity); }

    public bool IsCreated => _items != null;

    public int Count() => _items.Count;

    public bool ContainsKey(TKey key) => _items.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

    public bool TryAdd(TKey key, TValue value) => _items.TryAdd(key, value);

    public bool Remove(TKey key) => _items.Remove(key);

    public TValue this[TKey key]
    {
        // A missing key throws KeyNotFoundException here, where Unity throws ArgumentException.
        get => _items[key];
        set => _items[key] = value;
    }

    public NativeArray<TKey> GetKeyArray(Allocator allocator) => new(_items.Keys.ToArray(), allocator);

    public void Dispose() => _items = null;

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

public struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
{
    private List<T> _items;

    public NativeList(Allocator allocator) { _items = new List<T>(); }

    public bool IsCreated => _items != null;

    public int Length => _items.Count;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public void Add(T item) => _items.Add(item);

    public void Clear() => _items.Clear();

    public void Dispose() => _items = null;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}

internal static unsafe class FixedText
{
    // Writes the text's UTF-8 bytes, cut at the capacity, and returns how many were written.
    public static ushort Write(byte* bytes, int capacity, string text)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(text ?? string.Empty);
        ushort length = (ushort)Math.Min(utf8.Length, capacity);
        for (int i = 0; i < length; i++)
            bytes[i] = utf8[i];
        return length;
    }
}

// UTF-8 text of at most 61 bytes, stored inline: a ushort length and the bytes.
[StructLayout(LayoutKind.Sequential, Size = 64)]
public unsafe struct FixedString64Bytes : IEquatable<FixedString64Bytes>
{
    private const int Capacity = 61;
    private ushort _length;
    private fixed byte _bytes[Capacity + 1];

    public FixedString64Bytes(string text)
    {
        fixed (byte* bytes = _bytes)
            _length = FixedText.Write(bytes, Capacity, text);
    }

    public int Length => _length;

    public string Value => ToString();

    public override string ToString()
    {
        fixed (byte* bytes = _bytes)
            return Encoding.UTF8.GetString(bytes, _length);
    }

    public static implicit operator FixedString64Bytes(string text) => new(text);

    public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();

    public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);

    public override int GetHashCode() => ToString().GetHashCode();
}

// UTF-8 text of at most 125 bytes, stored inline: a ushort length and the bytes.
[StructLayout(LayoutKind.Sequential, Size = 128)]
public unsafe struct FixedString128Bytes : IEquatable<FixedString128Bytes>
{
    private const int Capacity = 125;
    private ushort _length;
    private fixed byte _bytes[Capacity + 1];

    public FixedString128Bytes(string text)
    {
        fixed (byte* bytes = _bytes)
            _length = FixedText.Write(bytes, Capacity, text);
    }

    public int Length => _length;

    public string Value => ToString();

    public override string ToString()
    {
        fixed (byte* bytes = _bytes)
            return Encoding.UTF8.GetString(bytes, _length);
    }

    public static implicit operator FixedString128Bytes(string text) => new(text);

    public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();

    public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);

    public override int GetHashCode() => ToString().GetHashCode();
}

// UTF-8 text of at most 509 bytes, stored inline: a ushort length and the bytes.
[StructLayout(LayoutKind.Sequential, Size = 512)]
public unsafe struct FixedString512Bytes : IEquatable<FixedString512Bytes>
{
    private const int Capacity = 509;
    private ushort _length;
    private fixed byte _bytes[Capacity + 1];

    public FixedString512Bytes(string text)
    {
        fixed (byte* bytes = _bytes)
            _length = FixedText.Write(bytes, Capacity, text);
    }

    public int Length => _length;

    public string Value => ToString();

    public override string ToString()
    {
        fixed (byte* bytes = _bytes)
            return Encoding.UTF8.GetString(bytes, _length);
    }

    public static implicit operator FixedString512Bytes(string text) => new(text);

    public bool Equals(FixedString512Bytes other) => ToString() == other.ToString();

    public override bool Equals(object obj) => obj is FixedString512Bytes other && Equals(other);

    public override int GetHashCode() => ToString().GetHashCode();
}
