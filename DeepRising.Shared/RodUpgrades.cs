using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    // One material in a recipe, as the upgrade file spells it.
    public sealed class ItemCost
    {
        public string Item { get; set; }

        // Any one of these can settle the cost.
        public List<string> AnyOf { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNamePl { get; set; }
        public int Amount { get; set; }

        public string Label
        {
            // Only a null Item falls through to the AnyOf names joined with " / ". An Item that is
            // set but blank is still used as it stands.
            get { return string.IsNullOrEmpty(DisplayName) ? Item ?? string.Join(" / ", AcceptedItems) : DisplayName; }
        }

        // The name in the language the recipe is shown in; one without a translation reads as before.
        public string LabelIn(string language)
        {
            // The translation is read only for Polish and only when DisplayNamePl is non-empty.
            return language == Protocol.Polish && !string.IsNullOrEmpty(DisplayNamePl)
                ? DisplayNamePl : Label;
        }

        // What actually settles the cost, with a single name accepted as a list of one.
        public System.Collections.Generic.IReadOnlyList<string> AcceptedItems
        {
            get
            {
                // AnyOf wins when both it and Item are set; the validator reports that case.
                if (AnyOf != null && AnyOf.Count > 0) return AnyOf;
                // A new array on each read. With no names at all, the list is empty.
                return !string.IsNullOrWhiteSpace(Item) ? new[] { Item } : Array.Empty<string>();
            }
        }
    }

    // One step of the rod progression: what it needs to start and what it earns on arrival.
    public sealed class RodUpgrade
    {
        public int Tier { get; set; }
        public string Name { get; set; }
        public string NamePl { get; set; }
        public int RequiredLevel { get; set; }
        public int QualityPoints { get; set; }
        public List<ItemCost> Cost { get; set; } = new List<ItemCost>();
    }

    // The upgrade file; nothing about the rods is left in code.
    public sealed class RodUpgradeFile
    {
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; }
        public List<RodUpgrade> Tiers { get; set; } = new List<RodUpgrade>();

        public RodUpgrade Find(int tier)
        {
            // With duplicate tier numbers, the first one listed wins.
            foreach (var upgrade in Tiers) if (upgrade.Tier == tier) return upgrade;
            return null;
        }

        // The step out of a tier, or null when that tier is where the progression ends.
        public RodUpgrade Next(int currentTier)
        {
            // Relies on tier numbers being consecutive, which the validator checks.
            return Find(currentTier + 1);
        }

        public int QualityPointsOf(int tier)
        {
            var upgrade = Find(tier);
            // An unknown tier gives no quality points.
            return upgrade == null ? 0 : upgrade.QualityPoints;
        }
    }

    public static class RodUpgradeLoader
    {
        public static RodUpgradeFile Parse(string json)
        {
            // A null result becomes an empty file, whose SchemaVersion of 0 the validator then
            // reports.
            return JsonFiles.Parse<RodUpgradeFile>(json) ?? new RodUpgradeFile();
        }
    }

    // The item check stays optional so code that never loaded the game data can still
    // check the shape.
    public static class RodUpgradeValidator
    {
        /// <summary>
        /// Every problem is collected rather than stopping at the first; an empty list means the
        /// file passed.
        /// </summary>
        public static List<string> Validate(RodUpgradeFile file, Func<string, bool> itemExists = null)
        {
            var problems = new List<string>();
            if (file.SchemaVersion != RodUpgradeFile.CurrentSchemaVersion)
                problems.Add("schemaVersion is " + file.SchemaVersion + ", expected " + RodUpgradeFile.CurrentSchemaVersion);

            int expected = RodUpgradeFile.CurrentSchemaVersion + 1;
            foreach (var upgrade in file.Tiers ?? new List<RodUpgrade>())
            {
                string where = "tier " + upgrade.Tier;
                if (upgrade.Tier != expected) problems.Add(where + ": tiers must be listed in order without gaps, expected tier " + expected);
                // Follows the tier actually found, so one gap is reported once rather than for
                // every later tier.
                expected = upgrade.Tier + 1;
                if (upgrade.RequiredLevel < 1) problems.Add(where + ": requiredLevel must be at least 1");
                if (upgrade.QualityPoints < 0) problems.Add(where + ": negative qualityPoints");
                foreach (var line in upgrade.Cost ?? new List<ItemCost>())
                {
                    bool single = !string.IsNullOrWhiteSpace(line.Item);
                    bool many = line.AnyOf != null && line.AnyOf.Count > 0;
                    // Exactly one of Item and AnyOf must be given.
                    if (single == many) problems.Add(where + ": a cost needs either an item or a list of items in anyOf");
                    // With neither given this list is empty, so only the line above reports it.
                    foreach (var name in line.AcceptedItems)
                    {
                        if (string.IsNullOrWhiteSpace(name)) problems.Add(where + ": a cost lists an empty item name");
                        else if (itemExists != null && !itemExists(name)) problems.Add(where + ": unknown item prefab '" + name + "'");
                    }
                    if (line.Amount < 1) problems.Add(where + ": cost of '" + line.Label + "' must be at least 1");
                }
            }
            return problems;
        }
    }
}
