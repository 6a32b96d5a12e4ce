using System.Collections.Generic;
using System.Text;
using DeepRising.Shared;

namespace DeepRising.Client;

// The pages, as the world answered them: their rows and every page name,
// together with a version so the window knows when there is something new
// to lay out.
internal static class PageState
{
    public static bool HasData { get; private set; }
    /// <summary>
    /// The window compares this with the version it last laid out; it only ever goes up.
    /// </summary>
    public static int Version { get; private set; }

    // What the game said back in chat after the last row pressed; null until
    // one answers, cleared when another row is pressed or all is forgotten.
    public static string? Answer { get; private set; }

    /// <summary>
    /// Sent with the request, so the world answers in the client's language.
    /// </summary>
    private static string Language => BaitState.IsPolish ? "pl" : "en";

    private static string? _signature;

    public static void Forget()
    {
        HasData = false;
        _signature = null;
        Answer = null;
        Rows.Clear();
        Pages.Clear();
        Incoming.Clear();
        // Moved on so the window drops what it showed.
        Version++;
    }

    // Asks the world for the pages.
    public static bool Request() => BaitState.IsUsable
        && ClientChat.TrySend(BaitState.World, Protocol.BuildPageCommand(Language));

    // The rows of one page, in the order the world handed them over.
    public static List<PageRow> RowsOf(string page)
    {
        var rows = new List<PageRow>();
        foreach (var row in Rows)
        {
            if (row.Page == page) rows.Add(row);
        }
        return rows;
    }

    // A row was pressed: its command goes to the world, and what the game
    // says in chat within a few seconds is taken as the answer.
    public static void Press(PageRow row)
    {
        if (string.IsNullOrEmpty(row.Command) || !BaitState.IsUsable) return;
        Answer = null;     // an old question's text is no longer what we asked
        // Moved on so the window clears the old answer at once.
        Version++;
        if (ClientChat.TrySend(BaitState.World, row.Command!))
        {
            // An answer is awaited only if the command was actually sent.
            _awaitingAnswerUntil = UnityEngine.Time.unscaledTime + AnswerSeconds;
        }
    }

    // Every line of ordinary chat; the first one while an answer is awaited
    // is the answer.
    public static void OnChatLine(string text)
    {
        // Lines that come late or are blank are ignored. Zero means nothing is awaited.
        if (UnityEngine.Time.unscaledTime > _awaitingAnswerUntil || string.IsNullOrWhiteSpace(text)) return;
        // Only the first line is taken.
        _awaitingAnswerUntil = 0f;
        Answer = text;
        Version++;
    }

    private const float AnswerSeconds = 3f;
    private static float _awaitingAnswerUntil;

    // Takes part of a page bundle if it is one.
    // true = this line belonged to the pages.
    public static bool TryHandle(string text)
    {
        if (Protocol.TryParsePageRow(text, out var parsed))
        {
            Incoming.Add(parsed);
            return true;
        }
        // Rows collect in Incoming until the end line closes the bundle.
        if (!text.StartsWith(Protocol.PageEnd, System.StringComparison.Ordinal)) return false;

        // Has anything changed since the last time? Only a change moves the
        // version on.
        var builder = new StringBuilder();
        foreach (var row in Incoming) builder.Append(Protocol.BuildPageRow(row)).Append('\n');
        // The rows written out again, one per line, make the signature. The first bundle always
        // counts, even if it is empty.
        bool changed = !HasData || builder.ToString() != _signature;
        _signature = builder.ToString();

        Rows.Clear();
        Rows.AddRange(Incoming);
        Incoming.Clear();
        Pages.Clear();
        foreach (var row in Rows)
        {
            // Page names in the order they first appear, each only once.
            if (!Pages.Contains(row.Page)) Pages.Add(row.Page);
        }
        HasData = true;
        if (changed) Version++;
        return true;
    }

    /// <summary>
    /// Rows of a bundle still arriving; they are never shown before its end line.
    /// </summary>
    private static readonly List<PageRow> Incoming = new();
    private static readonly List<PageRow> Rows = new();

    /// <summary>Every page the world has rows for, in the order the first has arrived.</summary>
    public static readonly List<string> Pages = new();
}
