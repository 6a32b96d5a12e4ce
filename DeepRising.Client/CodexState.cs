using System.Collections.Generic;
using DeepRising.Shared;

namespace DeepRising.Client;

// The regions of the world and the fish of each biome, as the server reports
// them line by line in chat messages. A table is taken over only once its end
// has arrived.
internal static class CodexState
{
    // The messages of the table being refilled behind regions and fish, swapped
    // in over those being drawn from only once the whole table is there.
    private static readonly List<CodexRegionEntry> IncomingRegions = new();
    /// <summary>
    /// Keyed without regard to case, like Fish, so lines for "Reef" and "reef" land in one list.
    /// </summary>
    private static readonly Dictionary<string, List<CodexFishEntry>> IncomingFish = new(System.StringComparer.OrdinalIgnoreCase);

    // An image of the last complete table, to tell a refill that changed
    // nothing from one that changed something.
    private static string? _signature;

    public static readonly List<CodexRegionEntry> Regions = new();
    private static readonly Dictionary<string, List<CodexFishEntry>> Fish = new(System.StringComparer.OrdinalIgnoreCase);

    // Whether a complete table has arrived since the world was last forgotten.
    public static bool HasData { get; private set; }

    // Counts up whenever the tables change, so a panel can tell whether what
    // it is drawing still fits.
    public static int Version { get; private set; }

    // The language the tables are asked in: Polish when the game is in
    // Polish, English otherwise.
    private static string Language => BaitState.IsPolish ? "pl" : "en";

    // Drops what is remembered of the world when it may have changed, and
    // restarts the list of messages refilling the tables.
    public static void Forget()
    {
        HasData = false;
        _signature = null;
        Regions.Clear();
        Fish.Clear();
        IncomingRegions.Clear();
        IncomingFish.Clear();
        // Bumped even when nothing was held, so a panel redraws empty after a forget.
        Version++;
    }

    // Asks the server for the tables when the mod can talk to it; tells
    // whether the request was sent.
    public static bool Request()
    {
        if (!BaitState.IsUsable) return false;
        return ClientChat.TrySend(BaitState.World, Protocol.BuildCodexCommand(Language));
    }

    // The fish of a biome, or none when the server did not count the biome, or
    // the biome is one it knows by no name.
    public static List<CodexFishEntry> FishOf(string? biome) =>
        biome is not null && Fish.TryGetValue(biome, out var fish) ? fish : new();

    // Takes a chat message when it is a line of a table, and tells whether it
    // was one. The end of a table swaps the lines gathered so far in.
    public static bool TryHandle(string text)
    {
        if (Protocol.TryParseCodexRegion(text, out var region))
        {
            IncomingRegions.Add(region);
            return true;
        }
        if (Protocol.TryParseCodexFish(text, out var biome, out var lines))
        {
            // Several messages for one biome add to the same list rather than replacing it.
            if (!IncomingFish.TryGetValue(biome, out var fish)) IncomingFish[biome] = fish = new();
            fish.AddRange(lines);
            return true;
        }
        // A message that is neither a table line nor the end marker returns false, so other
        // handlers still get it.
        if (!text.StartsWith(Protocol.CodexEnd, System.StringComparison.Ordinal)) return false;

        // The version moves on only when the table differs from the last one.
        var signature = SignatureOf(IncomingRegions, IncomingFish);
        // The first complete table after Forget always counts as a change.
        var changed = !HasData || signature != _signature;
        _signature = signature;
        Regions.Clear();
        Regions.AddRange(IncomingRegions);
        Fish.Clear();
        foreach (var pair in IncomingFish)
            Fish[pair.Key] = pair.Value;
        IncomingRegions.Clear();
        IncomingFish.Clear();
        HasData = true;
        if (changed) Version++;
        return true;
    }

    // The table written out as the protocol's lines, each region followed by
    // the fish of its biome.
    private static string SignatureOf(List<CodexRegionEntry> regions, Dictionary<string, List<CodexFishEntry>> fish)
    {
        var text = new System.Text.StringBuilder();
        foreach (var entry in regions)
        {
            text.Append(Protocol.BuildCodexRegion(entry)).Append('\n');
            // Fish of a biome that no region names never enter the signature, so a change among
            // them alone does not move the version. A biome shared by several regions has its fish
            // written once per region.
            if (fish.TryGetValue(entry.Biome, out var lines))
                foreach (var line in Protocol.BuildCodexFishLines(entry.Biome, lines))
                    text.Append(line).Append('\n');
        }
        return text.ToString();
    }
}
