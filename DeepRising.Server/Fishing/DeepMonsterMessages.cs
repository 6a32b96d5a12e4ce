/*
 * Builds the chat text players see for deep-monster encounters and bait level limits. The text is
 * Polish when the language code is exactly "pl" and English for any other code. Group, loot and
 * bait names come from their NameIn/LabelIn methods with the same language, so each message stays
 * in one language.
 */
using System.Collections.Generic;
using DeepRising.Shared;

namespace DeepRising.Server.Fishing;

internal static class DeepMonsterMessages
{
    private static bool IsPolish(string language) => language == "pl";

    public static string Appeared(DeepMonsterGroup group, string language)
        => IsPolish(language)
            ? $"Zamiast ryby z głębin wychodzi: {group.NameIn(language)}! Masz {group.Seconds:0} s, żeby to pokonać."
            : $"No fish: {group.NameIn(language)} comes up from the deep! You have {group.Seconds:0} s to beat it.";

    public static string WentBack(DeepMonsterGroup group, string language)
        => IsPolish(language)
            ? $"{group.NameIn(language)}: wróciło w głębinę. Nic nie zdobywasz."
            : $"{group.NameIn(language)} went back down. You gain nothing.";

    public static string Beaten(
        DeepMonsterGroup group, List<LootGrant> grants, int xp, string language)
    {
        var parts = new List<string>();
        foreach (var grant in grants)
            parts.Add($"{grant.Amount}x {grant.Loot.NameIn(language)}");
        // An empty grant list reads "nothing" (or "nic"), never an empty string; otherwise the
        // entries join as, for example, "2x Scale, 1x Fang".
        var loot = parts.Count == 0 ? (IsPolish(language) ? "nic" : "nothing") : string.Join(", ", parts);
        return IsPolish(language)
            ? $"Pokonane: {group.NameIn(language)}. Łup: {loot}. +{xp} PD wędkarza."
            : $"Beaten: {group.NameIn(language)}. Loot: {loot}. +{xp} angler XP.";
    }

    public static string BaitNeedsLevel(BaitDefinition bait, int level, string language)
        => IsPolish(language)
            ? $"{bait.LabelIn(language)}: dopiero od poziomu wędkarza {level}."
            : $"{bait.LabelIn(language)} is for anglers of level {level} and above.";

    /// <summary>
    /// Starts with a space and is wrapped in parentheses, so it can be appended straight after
    /// other text.
    /// </summary>
    public static string FromLevel(int level, string language) => IsPolish(language)
        ? $" (od poziomu {level})"
        : $" (from level {level})";
}
