// Stand-in for Il2CppInterop's Il2CppType (the IL2CPP type of a proxy type); here one Il2CppSystem.Type per managed type.
namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));

    public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.Of(type);
}
