using System.IO;
using System.Reflection;
using BepInEx;

namespace DeepRising.Server;

/// <summary>Where the shipped data files live, and how a missing one is recovered.</summary>
internal static class DataFiles
{
    public static string PathOf(string fileName) =>
        Path.Combine(Paths.ConfigPath, "DeepRising", fileName);

    /// <summary>Reads a data file, first writing out the embedded copy when the file is missing.</summary>
    public static string ReadOrCreate(string fileName)
    {
        var path = PathOf(fileName);
        // An existing file is never overwritten, so edits made on disk take precedence over the
        // embedded copy.
        if (!File.Exists(path))
        {
            // A missing file is restored from the copy embedded in the assembly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The manifest resource name must match the file name exactly.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName);
            using var file = File.Create(path);
            stream.CopyTo(file);
        }
        return File.ReadAllText(path);
    }
}
