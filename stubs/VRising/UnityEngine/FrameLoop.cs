// Stand-in for UnityEngine's player loop, Time, Application and Screen (the engine, which cannot be had here).
// A host runs the game by calling FrameLoop.Step once per frame: the clock moves, every live and enabled
// MonoBehaviour gets Start (once), then Update, then the host's systems run, then LateUpdate, then the UI layout and the canvases'
// willRenderCanvases, and the objects destroyed during the frame go away.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace UnityEngine;

public static class FrameLoop
{
    private static readonly List<Object> DestroyQueue = new();
    private static readonly Dictionary<System.Type, MethodInfo[]> Messages = new();
    private static readonly ManualLogSource Log = new("Unity");

    internal static bool InFrame { get; private set; }

    // Run at the start and at the end of each frame (input devices move their pressed keys along here).
    internal static event Action FrameStarting, FrameEnded;

    // BasePlugin.AddComponent<T>: each plugin component gets its own lasting game object, as the loader gives it.
#pragma warning disable CA2255 // the engine hooks the loader as soon as it is loaded
    [ModuleInitializer]
    internal static void HookLoader()
    {
        IL2CPPChainloader.ComponentFactory = type =>
        {
            var holder = new GameObject(type.Name) { hideFlags = HideFlags.HideAndDontSave };
            return holder.AddComponent(type);
        };
    }

    // One frame of deltaTime seconds; systems (the ECS worlds' update) runs between Update and LateUpdate, as in the game.
    public static void Step(float deltaTime, Action systems = null)
    {
        InFrame = true;
        try
        {
            Time.Advance(deltaTime);
            FrameStarting?.Invoke();
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.Started || !Runs(behaviour)) continue;
                behaviour.Started = true;
                Send(behaviour, 0);
            }
            foreach (MonoBehaviour behaviour in behaviours)
                if (Runs(behaviour)) Send(behaviour, 1);
            try
            {
                systems?.Invoke();
            }
            catch (Exception e)
            {
                // As in the game: the exception is logged and the frame goes on.
                Log.LogError($"systems: {e}");
            }
            foreach (MonoBehaviour behaviour in behaviours)
                if (Runs(behaviour)) Send(behaviour, 2);
            UnityEngine.UI.HorizontalOrVerticalLayoutGroup.ArrangeAll();
            Canvas.SendWillRenderCanvases();
        }
        finally
        {
            InFrame = false;
            foreach (Object target in DestroyQueue.ToArray()) Object.DestroyImmediate(target);
            DestroyQueue.Clear();
            FrameEnded?.Invoke();
        }
    }

    internal static void DestroyLater(Object target)
    {
        if (!DestroyQueue.Contains(target)) DestroyQueue.Add(target);
    }

    private static bool Runs(MonoBehaviour behaviour) => !behaviour.Destroyed && behaviour.isActiveAndEnabled;

    // Start, Update, LateUpdate, found on the script's class as Unity finds them (any access).
    private static void Send(MonoBehaviour behaviour, int message)
    {
        System.Type type = behaviour.GetType();
        if (!Messages.TryGetValue(type, out MethodInfo[] methods))
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Messages[type] = methods = new[] { "Start", "Update", "LateUpdate" }
                .Select(name => type.GetMethod(name, Any, System.Type.EmptyTypes)).ToArray();
        }
        try
        {
            methods[message]?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException e)
        {
            // As in Unity: the exception is logged and the frame goes on.
            Log.LogError($"{type.Name}.{methods[message].Name}: {e.InnerException}");
        }
    }
}

public static class Time
{
    public static double timeAsDouble { get; private set; }

    public static float deltaTime { get; private set; }

    public static float unscaledTime { get; private set; }

    public static float unscaledDeltaTime { get; private set; }

    public static int frameCount { get; private set; }

    internal static void Advance(float seconds)
    {
        frameCount++;
        deltaTime = unscaledDeltaTime = seconds;
        timeAsDouble += seconds;
        unscaledTime = (float)timeAsDouble;
    }
}

public static class Application
{
    // The host sets it: "VRisingServer" on the dedicated server, "VRising" in the game client.
    public static string productName { get; set; } = "VRising";
}

public static class Screen
{
    // The host may set the screen size.
    public static int width { get; set; } = 1920;

    public static int height { get; set; } = 1080;
}
