/*
 * Keeps each player's fishing record in memory and on disk as indented JSON, one file per platform
 * id. Get loads a record on first use and caches it in a static dictionary, so later callers all
 * share and change the same instance. Save writes only records already in that cache, so changes
 * are made on the object from Get and then saved. All scans the directory and loads each file
 * through Get.
 */
using DeepRising.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DeepRising.Server;

// One player's record: experience, rod, accessories, bait, seals, codex, trophies and deep
// monsters beaten. Kept in one file per player.
internal sealed class PlayerProgress
{
    public string Name { get; set; }
    public long Xp { get; set; }
    /// <summary>
    /// Starts at 1 both for new records and for files that lack this property, since the
    /// deserializer leaves initializer values alone when a property is missing.
    /// </summary>
    public int RodTier { get; set; } = 1;
    public List<string> Accessories { get; set; } = new();
    public string Bait { get; set; }
    public string Accessory { get; set; }
    public List<string> Seals { get; set; } = new();
    /// <summary>
    /// Loading JSON replaces this dictionary with one that uses the default comparer, which is why
    /// Get rebuilds it after a read.
    /// </summary>
    public Dictionary<string, CodexEntry> Codex { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Trophy> Trophies { get; set; } = new();
    public int DeepMonstersBeaten { get; set; }
}

// Each file is named after the player's platform id.
internal static class PlayerProgressStore
{
    private const string PlayersDirectoryName = "players";
    private const string FileExtension = ".json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Records are cached by platform id. Nothing in this class removes an entry once it is loaded.
    /// </summary>
    private static readonly Dictionary<ulong, PlayerProgress> Loaded = new();

    /// <summary>
    /// Resolves to DeepRising/players under the BepInEx config folder.
    /// </summary>
    private static string DirectoryPath => Path.Combine(BepInEx.Paths.ConfigPath, "DeepRising", PlayersDirectoryName);

    public static PlayerProgress Get(ulong platformId)
    {
        if (Loaded.TryGetValue(platformId, out PlayerProgress existing))
        {
            return existing;
        }

        var progress = new PlayerProgress();
        string path = PathOf(platformId);
        try
        {
            if (File.Exists(path))
            {
                // A file holding JSON null falls back to the empty record.
                progress = JsonSerializer.Deserialize<PlayerProgress>(File.ReadAllText(path), Options) ?? progress;
            }
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError($"Could not read {path}; this player's progress is not loaded: {error.Message}");
            // not kept: a save would write the empty record over the player's file
            return progress;
        }

        // Runs for every fresh load, so codex lookups ignore case even when the file's codex was
        // missing or null.
        if (progress.Codex == null || !ReferenceEquals(progress.Codex.Comparer, StringComparer.OrdinalIgnoreCase))
        {
            // the copy carries the case-insensitive comparer too
            progress.Codex = new Dictionary<string, CodexEntry>(progress.Codex ?? new Dictionary<string, CodexEntry>(), StringComparer.OrdinalIgnoreCase);
        }
        Loaded[platformId] = progress;
        return progress;
    }

    public static List<KeyValuePair<ulong, PlayerProgress>> All()
    {
        var all = new List<KeyValuePair<ulong, PlayerProgress>>();
        if (!Directory.Exists(DirectoryPath))
        {
            return all;
        }
        // Files whose names don't parse as a ulong are skipped.
        foreach (string path in Directory.GetFiles(DirectoryPath, "*" + FileExtension))
        {
            if (ulong.TryParse(Path.GetFileNameWithoutExtension(path), out ulong platformId))
            {
                all.Add(new KeyValuePair<ulong, PlayerProgress>(platformId, Get(platformId)));
            }
        }
        return all;
    }

    /// <summary>
    /// Does nothing for records never loaded, including those whose read failed. Write errors are
    /// logged and not thrown.
    /// </summary>
    public static void Save(ulong platformId)
    {
        if (!Loaded.TryGetValue(platformId, out PlayerProgress progress))
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(PathOf(platformId), JsonSerializer.Serialize(progress, Options));
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError($"Could not save progress of {platformId}: {error.Message}");
        }
    }

    /// <summary>
    /// Loads the record if needed and returns its level.
    /// </summary>
    public static int LevelOf(ulong platformId) => Progression.LevelForXp(Get(platformId).Xp, Settings.Leveling);

    private static string PathOf(ulong platformId) => Path.Combine(DirectoryPath, platformId + FileExtension);
}
