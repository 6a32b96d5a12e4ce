// Stand-in for Il2CppInterop's ClassInjector (registers managed classes with the IL2CPP runtime).
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    private static readonly HashSet<Type> Registered = new();

    public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

    public static void RegisterTypeInIl2Cpp(Type type)
    {
        lock (Registered)
            Registered.Add(type);
    }
}
