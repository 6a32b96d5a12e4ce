// Stand-in for Il2CppInterop's Il2CppObjectBase (the runtime that wraps IL2CPP objects, which cannot be had here).
// Every object gets a block of unmanaged memory as its "native" object: a 16-byte header holding a handle to the
// managed wrapper, as IL2CPP objects start with a 16-byte header. Pointer is that block; IL2CPP.il2cpp_object_unbox
// gives the data after the header.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    internal const int HeaderSize = 16;

    private static readonly ConcurrentDictionary<IntPtr, Il2CppObjectBase> Objects = new();

    private IntPtr _pointer;

    public Il2CppObjectBase() { }

    // The wrapper of a native object; IntPtr.Zero makes a new one.
    public Il2CppObjectBase(IntPtr pointer)
    {
        _pointer = pointer;
        if (pointer != IntPtr.Zero)
            Objects.TryAdd(pointer, this);
    }

    public IntPtr Pointer
    {
        get
        {
            if (_pointer == IntPtr.Zero)
                _pointer = Allocate(this);
            return _pointer;
        }
    }

    // The wrapper first made for a native object.
    public static Il2CppObjectBase FromPointer(IntPtr pointer) =>
        pointer != IntPtr.Zero && Objects.TryGetValue(pointer, out Il2CppObjectBase found) ? found : null;

    // A fresh native object for a wrapper that is about to be made with the (IntPtr) constructor.
    public static IntPtr NewPointer() => Allocate(null);

    private static unsafe IntPtr Allocate(Il2CppObjectBase owner)
    {
        IntPtr block = (IntPtr)NativeMemory.AllocZeroed(HeaderSize + (nuint)IntPtr.Size);
        if (owner != null)
            Objects[block] = owner;
        return block;
    }

    public T Cast<T>() where T : Il2CppObjectBase =>
        TryCast<T>() ?? throw new InvalidCastException($"{GetType().FullName} is not a {typeof(T).FullName}");

    public T TryCast<T>() where T : Il2CppObjectBase
    {
        if (this is T self)
            return self;
        return FromPointer(_pointer) as T;
    }

    // Forgets the native object: the next Pointer read makes a new one (used by copies).
    protected void DetachPointer() => _pointer = IntPtr.Zero;
}
