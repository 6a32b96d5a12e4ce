namespace DeepRising.Shared
{
    /// <summary>One bait or accessory as the client's list shows it, and how many the player has.</summary>
    public struct BaitListEntry
    {
        public string Id;
        public int Owned;
        public string Item;
        public string Label;
        public string Description;
    }

    /// <summary>A region of the codex: how many of its species are known, and whether it is complete.</summary>
    public struct CodexRegionEntry
    {
        public string Biome;
        public string Name;
        public int Known;
        public int Total;
        /// <summary>
        /// Kept as its own field, not worked out from Known and Total.
        /// </summary>
        public bool Complete;
        public int BonusPoints;
    }

    /// <summary>
    /// How the client draws a page row. The number goes over the wire; a
    /// plain row is 0.
    /// </summary>
    public enum PageRowStyle
    {
        /// <summary>Columns of text, with a picture and a button where given.</summary>
        Row,

        /// <summary>A heading over the rows that follow.</summary>
        Section,

        /// <summary>A bar filled by the share in Second.</summary>
        Bar,

        /// <summary>The angler level: number in Icon, caption in First, bar share in Second, text in Third, orb share in Button.</summary>
        Level,

        /// <summary>A level still to reach: level in First, what it brings in Second, mark position in Third.</summary>
        Milestone,

        /// <summary>A level reached, drawn in gold; fields as a milestone.</summary>
        Crown
    }

    /// <summary>One row of a server page, as the client draws it.</summary>
    public struct PageRow
    {
        public string Page;
        /// <summary>
        /// Sent as its number, counted from Row as 0 in declared order, so reordering the styles
        /// changes what every number means.
        /// </summary>
        public PageRowStyle Style;
        public string Icon;
        public string First;
        public string Second;
        public string Third;
        public string Button;
        public string Command;
    }
}
