using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace DeepRising.CustomItems;

internal static partial class Il2CppDictionary
{
    private const string AddMethodName = "Add";
    private const int AddParameterCount = 2;

    /// <summary>
    /// Adds a value to an Il2Cpp dictionary under a boxed key, passing the key
    /// unboxed.
    /// </summary>
    public static void AddWithUnboxedKey(Il2CppObjectBase dictionary, Il2CppObjectBase boxedKey, Il2CppObjectBase value)
    {
        // The unbox result points inside boxedKey, so boxedKey must stay alive until AddRaw
        // returns.
        AddRaw(dictionary, IL2CPP.il2cpp_object_unbox(boxedKey.Pointer), value);
    }
}
