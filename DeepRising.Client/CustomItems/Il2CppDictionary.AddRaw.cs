/*
 * Adds an entry to an il2cpp dictionary without a managed wrapper for its key type: the Add method
 * is found by name and argument count on the object's class and invoked through the il2cpp
 * runtime, the key passed as a raw data pointer and the value as its object pointer.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace DeepRising.CustomItems;

internal static partial class Il2CppDictionary
{
    // Calls the dictionary's own Add through il2cpp, the key handed over as the address of its data.
    private static unsafe void AddRaw(Il2CppObjectBase dictionary, IntPtr key, Il2CppObjectBase value)
    {
        IntPtr method = IL2CPP.il2cpp_class_get_method_from_name(
            IL2CPP.il2cpp_object_get_class(dictionary.Pointer), AddMethodName, AddParameterCount);
        if (method == IntPtr.Zero)
        {
            throw new InvalidOperationException("the dictionary has no " + AddMethodName + " taking " + AddParameterCount + " arguments");
        }

        void** arguments = stackalloc void*[AddParameterCount];
        arguments[0] = (void*)key;
        arguments[1] = (void*)value.Pointer;
        IntPtr exception = IntPtr.Zero;
        IL2CPP.il2cpp_runtime_invoke(method, dictionary.Pointer, arguments, ref exception);
        // A managed exception thrown inside Add comes back through this pointer instead of
        // propagating, so it is raised here.
        if (exception != IntPtr.Zero)
        {
            throw new InvalidOperationException("the dictionary refused the entry");
        }
    }
}
