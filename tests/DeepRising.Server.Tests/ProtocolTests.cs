/*
 * Checks, through one admin Angler on the shared test server, that the hello line names version
 * 0.1.0. It also checks that .fish pagedata and .fish codexdata answer in lines the Protocol
 * parsers accept, each list closed by its end marker. Plain status text then follows the language
 * of the last data request.
 */
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Server.Tests;

// The client module's data commands: answered in lines it reads, in the language it asks for, which the player keeps.
public class ProtocolTests
{
    [Fact]
    public void The_client_modules_pages_and_codex_come_in_its_form_and_language_and_the_player_keeps_that_language()
    {
        var angler = new Angler();
        // Heard[0] is the first line the server sent after joining, so the hello must come before
        // anything else.
        Assert.True(Protocol.TryParseHello(angler.Heard[0], out string version) && version == "0.1.0");

        List<string> pages = angler.Say(".fish pagedata pl");
        Assert.Equal("[DeepRising:pg-end]", pages[^1]);
        Assert.All(pages[..^1], line => Assert.True(Protocol.TryParsePageRow(line, out _), line));
        Assert.True(Protocol.TryParsePageRow(pages[0], out PageRow level) && level.First == "Poziom wędkarza" && level.Third == "Do poziomu 2: 0 / 60 PD - razem 0 PD");
        // Asking for pl page data also switches this player's language, so the plain status text
        // comes back in Polish.
        Assert.Contains("Przynęta: brak (.fish bait wypisze wszystkie).", angler.Say(".fish status"));

        List<string> codex = angler.Say(".fish codexdata en");
        Assert.Equal("[DeepRising:cx-end]", codex[^1]);
        Assert.True(Protocol.TryParseCodexRegion(codex[0], out CodexRegionEntry farbane));
        Assert.Equal(("FarbaneWoods", "Farbane Woods", 0, 6), (farbane.Biome, farbane.Name, farbane.Known, farbane.Total));
        Assert.Equal(4, codex.Count(line => line.StartsWith("[DeepRising:cx-region] ")));
        Assert.Contains(codex, line => Protocol.TryParseCodexFish(line, out string biome, out List<CodexFishEntry> fish) && fish.Any(each => each.Id == "OldMossback" && each.Name == ""));
        // After the en codex request the same status line is English again: the last language
        // asked for is the one kept.
        Assert.Contains("Bait: none (.fish bait lists them).", angler.Say(".fish status"));
    }
}
