// Stand-in for Il2CppInterop's IL2CPP exports (the native IL2CPP runtime API, which cannot be had here).
// Objects are the wrappers of Il2CppObjectBase; a class is a GCHandle of the System.Type, a method one of the MethodInfo.
// il2cpp_runtime_invoke follows IL2CPP's convention: an argument of a value type points at the value's data (an
// unboxed object), an argument of a reference type is the object pointer itself.
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static unsafe class IL2CPP
{
    public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj + Il2CppObjectBase.HeaderSize;

    public static IntPtr il2cpp_object_get_class(IntPtr obj) =>
        HandleOf(Il2CppObjectBase.FromPointer(obj)?.GetType() ?? throw new ArgumentException("not an object", nameof(obj)));

    public static IntPtr il2cpp_class_get_method_from_name(IntPtr klass, string name, int argsCount)
    {
        var type = (Type)GCHandle.FromIntPtr(klass).Target;
        MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == argsCount);
        return method == null ? IntPtr.Zero : HandleOf(method);
    }

    public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
    {
        var info = (MethodInfo)GCHandle.FromIntPtr(method).Target;
        ParameterInfo[] parameters = info.GetParameters();
        var args = new object[parameters.Length];
        for (int i = 0; i < args.Length; i++)
        {
            var pointer = (IntPtr)param[i];
            Type type = parameters[i].ParameterType;
            if (typeof(Il2CppSystem.ValueType).IsAssignableFrom(type))
                args[i] = Il2CppObjectBase.FromPointer(pointer - Il2CppObjectBase.HeaderSize);
            else if (typeof(Il2CppObjectBase).IsAssignableFrom(type))
                args[i] = Il2CppObjectBase.FromPointer(pointer);
            else
                args[i] = Marshal.PtrToStructure(pointer, type);
        }
        try
        {
            object result = info.Invoke(info.IsStatic ? null : Il2CppObjectBase.FromPointer(obj), args);
            return result is Il2CppObjectBase wrapped ? wrapped.Pointer : IntPtr.Zero;
        }
        catch (TargetInvocationException e)
        {
            exc = new Il2CppSystem.Exception(e.InnerException?.Message).Pointer;
            return IntPtr.Zero;
        }
    }

    private static readonly Dictionary<object, IntPtr> Handles = new();

    private static IntPtr HandleOf(object target)
    {
        lock (Handles)
        {
            if (!Handles.TryGetValue(target, out IntPtr handle))
                Handles[target] = handle = GCHandle.ToIntPtr(GCHandle.Alloc(target));
            return handle;
        }
    }
}
