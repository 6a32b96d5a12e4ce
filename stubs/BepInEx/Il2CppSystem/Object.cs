// Stand-in for Il2Cppmscorlib's Il2CppSystem.Object, ValueType, Type and Exception (the IL2CPP proxies of the .NET base types).
using System.Collections.Concurrent;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    public Object() { }

    public Object(IntPtr pointer) : base(pointer) { }

    public Type GetIl2CppType() => Type.Of(GetType());

    // A shallow copy with a native object of its own.
    public new Object MemberwiseClone()
    {
        var copy = (Object)base.MemberwiseClone();
        copy.DetachPointer();
        return copy;
    }
}

// Base of the game's structs that IL2CPP proxies as classes (those holding references).
public class ValueType : Object
{
    public ValueType() { }

    public ValueType(IntPtr pointer) : base(pointer) { }
}

public class Exception : Object
{
    public Exception(string message) { Message = message; }

    public string Message { get; }

    /// <summary>
    /// This stub gives only the message; .NET's Exception.ToString starts with the type name.
    /// </summary>
    public override string ToString() => Message;
}

// The IL2CPP type of a managed proxy type: one instance per type, so that types compare by reference.
public sealed class Type : Object
{
    private static readonly ConcurrentDictionary<System.Type, Type> All = new();

    private Type(System.Type managed) { ManagedType = managed; }

    public static Type Of(System.Type managed) => All.GetOrAdd(managed, t => new Type(t));

    public System.Type ManagedType { get; }

    public string Name => ManagedType.Name;

    public string FullName => ManagedType.FullName;

    public override string ToString() => FullName;
}
