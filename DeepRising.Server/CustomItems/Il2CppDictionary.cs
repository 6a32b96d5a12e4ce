using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace DeepRising.CustomItems;

// Adds to an il2cpp dictionary whose key is a struct, passing the key as its raw unboxed data
// (il2cpp_object_unbox) instead of the boxed managed object.
internal static partial class Il2CppDictionary
{
    private const string AddMethodName = "Add";

    // Add(key, value).
    private const int AddParameterCount = 2;

    /// <summary>
    /// The unboxed key points into boxedKey's memory, so boxedKey must stay alive until AddRaw
    /// returns.
    /// </summary>
    public static void AddWithUnboxedKey(Il2CppObjectBase dictionary, Il2CppObjectBase boxedKey, Il2CppObjectBase value)
    {
        AddRaw(dictionary, IL2CPP.il2cpp_object_unbox(boxedKey.Pointer), value);
    }
}
