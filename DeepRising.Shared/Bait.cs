using System;
using System.Collections.Generic;

namespace DeepRising.Shared
{
    /// <summary>
    /// One bait as the bait file defines it, and how it changes a catch.
    /// </summary>
    public sealed class BaitDefinition
    {
        /// <summary>
        /// Matched case-insensitively by Find and by the validator's duplicate check, and Label
        /// falls back to it when DisplayName is empty.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// The validator allows each item on one bait only, compared case-insensitively, so an item
        /// names its bait unambiguously.
        /// </summary>
        public string Item { get; set; }
        public string Description { get; set; }

        /// <summary>Polish text falls back to the English line above when omitted.</summary>
        public string DisplayNamePl { get; set; }
        public string DescriptionPl { get; set; }

        /// <summary>What the bait adds to a catch's quality points.</summary>
        public int QualityPoints { get; set; }

        /// <summary>The bite timer's multiplier; at night the night one applies on top.</summary>
        public float BiteTimeMultiplier { get; set; } = 1f;
        /// <summary>
        /// Multiplies BiteTimeMultiplier rather than replacing it: 0.8 by day and 0.5 here give 0.4
        /// at night. The validator holds each at 0.1 or more, so the product is at least 0.01.
        /// </summary>
        public float NightBiteTimeMultiplier { get; set; } = 1f;

        /// <summary>
        /// How much more weight this bait gives the fish it attracts.
        /// </summary>
        public float AttractMultiplier { get; set; } = 1f;

        /// <summary>Fish ids whose weight this bait scales, every rarity.</summary>
        public List<string> Attracts { get; set; } = new List<string>();

        /// <summary>
        /// The shift toward rarer catches, between 0 and 1.
        /// </summary>
        public float RarityShift { get; set; }

        /// <summary>
        /// How the bait scales the chance of a deep monster and the loot one
        /// drops.
        /// </summary>
        public float MonsterChanceMultiplier { get; set; } = 1f;
        public float MonsterLootMultiplier { get; set; } = 1f;

        /// <summary>Whether the bait waits for the level at which monsters come up.</summary>
        public bool NeedsMonsterLevel { get; set; }

        /// <summary>Localized display name for the active language key.</summary>
        public string LabelIn(string language) =>
            language == "pl"
            && !string.IsNullOrEmpty(DisplayNamePl)
            ? DisplayNamePl
            : Label;

        /// <summary>
        /// Unlike Label, this falls back to Description with no further fallback, so it can return
        /// null.
        /// </summary>
        public string DescriptionIn(string language) =>
            language == "pl"
            && !string.IsNullOrEmpty(DescriptionPl)
            ? DescriptionPl
            : Description;

        /// <summary>The timer multiplier that stands right now.</summary>
        public float BiteTimeMultiplierAt(bool isNight) =>
            BiteTimeMultiplier * (isNight ? NightBiteTimeMultiplier : 1f);

        /// <summary>The label that shows in chat and help text.</summary>
        public string Label =>
            !string.IsNullOrEmpty(DisplayName) ? DisplayName : Id;

        public bool AttractsFish(string fishId)
        {
            // A null list attracts nothing. The ids compare case-insensitively.
            foreach (var fish in Attracts ?? new List<string>())
                if (string.Equals(fish, fishId, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    public sealed class BaitFile
    {
        /// <summary>
        /// A file with any other version still parses; only the validator reports it.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; }
        public List<BaitDefinition> Baits { get; set; } = new List<BaitDefinition>();

        public BaitDefinition Find(string id)
        {
            foreach (var bait in Baits)
                if (string.Equals(bait.Id, id, StringComparison.OrdinalIgnoreCase))
                    return bait;
            return null;
        }
    }

    public static class BaitLoader
    {
        public static BaitFile Parse(string json)
        {
            // A null parse becomes an empty file whose SchemaVersion is 0, so the validator
            // reports it rather than the caller failing on null.
            return JsonFiles.Parse<BaitFile>(json) ?? new BaitFile();
        }
    }

    public static class BaitValidator
    {
        /// <summary>
        /// Collects every error instead of stopping at the first. A null delegate skips that
        /// existence check. The file and each bait in it must be non-null.
        /// </summary>
        public static List<string> Validate(
            BaitFile file,
            Func<string, bool> itemExists = null,
            Func<string, bool> fishExists = null)
        {
            var errors = new List<string>();
            if (file.SchemaVersion != BaitFile.CurrentSchemaVersion)
                errors.Add($"schemaVersion is {file.SchemaVersion}, expected " +
                           BaitFile.CurrentSchemaVersion);

            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var bait in file.Baits ?? new List<BaitDefinition>())
            {
                // Built before the id check, so a blank id still reports as "bait ''" in the item
                // and range errors below.
                var where = "bait '" + bait.Id + "'";
                if (string.IsNullOrWhiteSpace(bait.Id))
                    errors.Add("a bait has no id");
                else if (!ids.Add(bait.Id))
                    errors.Add(where + ": duplicate id");

                if (string.IsNullOrWhiteSpace(bait.Item))
                    errors.Add(where + ": no item");
                else if (!items.Add(bait.Item))
                    errors.Add(where + ": item '" + bait.Item + "' is already another bait");
                else if (itemExists != null && !itemExists(bait.Item))
                    errors.Add(where + ": unknown item prefab '" + bait.Item + "'");

                if (bait.BiteTimeMultiplier < 0.1f ||
                    bait.NightBiteTimeMultiplier < 0.1f)
                    errors.Add($"{where}: bite time multipliers must be at least " +
                               $"{0.1f}");
                if (bait.RarityShift < 0f || bait.RarityShift > 1f)
                    errors.Add($"{where}: rarityShift must be between 0 and 1");
                // Below 1 an attracted fish would weigh less than an unattracted one.
                if (bait.AttractMultiplier < 1f)
                    errors.Add($"{where}: attractMultiplier must be at least 1");
                if (bait.MonsterChanceMultiplier < 0f ||
                    bait.MonsterLootMultiplier < 0f)
                    errors.Add(where + ": monsterChanceMultiplier and " +
                               "monsterLootMultiplier cannot be negative");
                foreach (var fish in bait.Attracts ?? new List<string>())
                    if (fishExists != null && !fishExists(fish))
                        errors.Add(where + ": attracts unknown fish '" + fish + "'");
            }
            return errors;
        }
    }
}
