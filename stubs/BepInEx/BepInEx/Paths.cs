// Stand-in for BepInEx's Paths: the BepInEx folder lies under the game's root, here the run's own folder
// (the working directory, or what a host sets with SetGameRoot).
namespace BepInEx;

public static class Paths
{
    static Paths() => SetGameRoot(Directory.GetCurrentDirectory());

    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }

    public static void SetGameRoot(string gameRoot)
    {
        GameRootPath = Path.GetFullPath(gameRoot);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        Directory.CreateDirectory(ConfigPath);
    }
}
