/*
 * BepInEx entry point. On a client it reads the settings, optionally opens a trace file,
 * configures the shared custom item registry, loads icons and the brew buff bar, applies every
 * Harmony patch in this assembly and adds the window and UI dump components. On a dedicated server
 * it stops after a warning. The Logger it publishes is what other classes log through, and Verbose
 * lets the settings turn their detail lines on or off.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInLogger = BepInEx.Logging.ManualLogSource;
using BepInLogLevel = BepInEx.Logging.LogLevel;

namespace DeepRising.Client;

[BepInPlugin(PluginGuid, PluginName, Version)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "valrenix.deeprising.client";
    public const string PluginName = "DeepRising.Client";
    public const string Version = "0.1.0";

    internal static BepInLogger Logger = null!;
    private Harmony? _harmony;

    // The trace log's file, in BepInEx's root folder.
    private const string TraceFileName = "DeepRising.trace.txt";

    public override void Load()
    {
        // Assigned first so the static Logger is already set when anything else logs through it,
        // even on the server path.
        Logger = Log;
        if (Application.productName == "VRisingServer")
        {
            // A dedicated server may load this too; everything below is
            // about the client.
            Log.LogWarning("DeepRising.Client does nothing on a dedicated server; skipping.");
            return;
        }

        ClientSettings.Initialize(Config);

        // The trace log, when on: a file, emptied at start.
        if (ClientSettings.TraceFile)
        {
            string path = Path.Combine(Paths.BepInExRootPath, TraceFileName);
            // The file is emptied once per load, and each trace line is then appended to it.
            File.WriteAllText(path, string.Empty);
            CustomItems.CustomItemRegistry.TraceSink = line =>
                File.AppendAllText(path, line + System.Environment.NewLine);
        }

        // Set before any patch can run.
        CustomItems.CustomItemRegistry.IsClient = true;
        CustomItems.CustomItemRegistry.Log = line => Log.LogInfo(line);
        CustomIcons.Initialize(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!);
        BrewBuffBar.Initialize();
        // The plugin id also serves as the Harmony id; Unload removes this instance's patches with
        // UnpatchSelf.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
        AddComponent<BaitWindow>();
        AddComponent<UiDump>();
        Log.LogInfo($"DeepRising.Client {Version} loaded.");
    }

    internal static void Verbose(string line)
    {
        if (ClientSettings.VerboseLog) Logger.LogInfo(line);
    }

    public override bool Unload()
    {
        _harmony?.UnpatchSelf();
        return true;
    }
}
