// The game client's host: loads the client plugin as BepInEx does, makes the client world with the game's HUD and
// menus, joins a server on loopback and runs frames. All game work runs on the frame thread.
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using Stunlock.Localization;
using UnityEngine;

namespace DeepRising.Example;

public sealed class ClientHost : FrameHost
{
    // The key that writes the UI dump, set in the plugin's settings when none is set there.
    public const KeyCode UiDumpKey = KeyCode.F12;

    private ConfigEntry<KeyCode> _dumpKey;

    // The UI dump key in force (the plugin's setting).
    public KeyCode DumpKey => _dumpKey.Value;

    // As the game starts: the game's language ("english", "polish", ...), BepInEx under dir, the plugin loaded, the
    // client world made with its UI.
    public void Start(string dir, string language = "english")
    {
        Localization.CurrentLanguage = language;
        Paths.SetGameRoot(dir);
        Application.productName = "VRising";
        BasePlugin plugin = IL2CPPChainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DeepRising.Client.dll"))).Single();
        _dumpKey = plugin.Config.Bind("Research", "UiDumpKey", KeyCode.None);
        if (_dumpKey.Value == KeyCode.None) _dumpKey.Value = UiDumpKey;
        World = ClientWorld.Create();
    }

    // Joins the server as the main menu does.
    public void Join(string host, ushort port) => ClientWorld.Join(World, host, port);

    protected override void Step() => ClientWorld.Frame(World, FrameSeconds);
}
