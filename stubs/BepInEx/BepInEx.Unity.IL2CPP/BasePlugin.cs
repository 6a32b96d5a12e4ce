// Stand-in for BepInEx's IL2CPP plugin base (BasePlugin) and the loader's part (IL2CPPChainloader): find the
// [BepInPlugin] classes of a plugin assembly, create them and call Load.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Log = new ManualLogSource(metadata?.Name ?? GetType().Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().FullName) + ".cfg"), false);
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();

    public virtual bool Unload() => false;

    // A MonoBehaviour of type T on the loader's own game object; the engine makes it (IL2CPPChainloader.ComponentFactory).
    public T AddComponent<T>() where T : Il2CppObjectBase
    {
        if (IL2CPPChainloader.ComponentFactory == null)
            throw new InvalidOperationException("no engine has set IL2CPPChainloader.ComponentFactory");
        return (T)IL2CPPChainloader.ComponentFactory(typeof(T));
    }
}

public static class IL2CPPChainloader
{
    // Set by the engine (UnityEngine stand-in): makes a component of the given type on a lasting game object.
    public static Func<Type, object> ComponentFactory;

    // Creates every [BepInPlugin] class of the assembly and calls its Load; returns the plugins loaded.
    public static List<BasePlugin> LoadPlugins(Assembly assembly)
    {
        var loaded = new List<BasePlugin>();
        foreach (Type type in assembly.GetTypes())
        {
            if (type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null)
                continue;
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            loaded.Add(plugin);
        }
        return loaded;
    }
}
