/*
 * Keeps each fish's first legendary catch in records.json, under the BepInEx config path in a
 * DeepRising folder. The file is loaded lazily on the first access to Current. TryRecordFirst adds
 * an entry and writes the whole file again. When an existing file cannot be read, records live
 * only in memory and the file is never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Unity.Entities;
using DeepRising.Shared;
using ProjectM;
using Stunlock.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace DeepRising.Server;

/// <summary>One entry of the first-catch log.</summary>
internal sealed class FirstCatch
{
    public string Name { get; set; } = "";
    public ulong PlatformId { get; set; }
    public string Date { get; set; } = "";
}

internal sealed class ServerRecordFile
{
    /// <summary>
    /// Fish ids are compared ignoring case, so "Pike" and "pike" are one entry.
    /// </summary>
    public Dictionary<string, FirstCatch> FirstLegendaryCatches { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The catch records the server keeps for the whole server rather than for one client.</summary>
internal static class ServerRecords
{
    private const string FileName = "records.json";

    private static ServerRecordFile? _current;

    // Set when the file is there but could not be read: it is then never saved over.
    private static bool _unreadable;

    private static string FilePath => Path.Combine(Paths.ConfigPath, "DeepRising", FileName);

    public static ServerRecordFile Current
    {
        get
        {
            if (_current is not null)
            {
                return _current;
            }
            // Assigned before reading, so a failed read still leaves an empty record set and the
            // file is not read again on every access.
            _current = new ServerRecordFile();
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonSerializer.Deserialize<ServerRecordFile>(File.ReadAllText(FilePath), Options);
                    // Entries are copied into the case-insensitive dictionary because the
                    // deserialized one uses the default comparer. A file whose content is null
                    // gives no entries.
                    foreach (var kvp in loaded?.FirstLegendaryCatches ?? new())
                    {
                        _current.FirstLegendaryCatches[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception e)
            {
                _unreadable = true;
                Plugin.Logger.LogError($"Could not read {FilePath}; the server records start empty in memory: {e.Message}");
            }
            return _current;
        }
    }

    /// <summary>Records the first legendary catch of a fish. Returns false when it was already recorded.</summary>
    public static bool TryRecordFirst(string fishId, string name, ulong platformId, DateTime day)
    {
        if (Current.FirstLegendaryCatches.ContainsKey(fishId))
        {
            return false;
        }
        Current.FirstLegendaryCatches[fishId] = new FirstCatch
        {
            Name = name,
            PlatformId = platformId,
            Date = day.ToString("yyyy-MM-dd")
        };
        // The catch still counts as first and returns true, but it is kept only in memory.
        if (_unreadable)
        {
            return true;
        }
        try
        {
            // A failed save is only logged. The entry stays in memory and the method still returns
            // true.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Options));
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Could not save {FilePath}: {e.Message}");
        }
        return true;
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}
