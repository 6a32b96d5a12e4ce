/*
 * Builds the two chat lines that replace the server's hello: one confirming that both sides run
 * the same version, one naming both versions when they differ.
 */
namespace DeepRising.Client;

/// <summary>Player-facing copy for the version check.</summary>
internal static class Messages
{
    public static string VersionsMatch(string version) =>
        "DeepRising " + version + " is active on this server.";

    public static string VersionMismatch(string serverVersion, string clientVersion) =>
        $"DeepRising version mismatch: the server runs {serverVersion}, your client module is {clientVersion}. " +
        "Install the matching version - until then new content may be missing or broken.";
}
