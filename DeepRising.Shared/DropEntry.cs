namespace DeepRising.Shared
{
    /// <summary>What a drop line gives: one item, a whole drop group, or trash.</summary>
    public enum DropKind
    {
        Item,
        Group,
        Trash
    }

    /// <summary>One line of a drop group, as a mission's loot is drawn from it.</summary>
    public struct DropEntry
    {
        public string Prefab;
        public int Quantity;
        /// <summary>
        /// An integer weight, unlike the float weights of the loot tables.
        /// </summary>
        public int Weight;
        public DropKind Kind;
    }
}
