using System.Collections.Generic;
using DeepRising.CustomItems;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;

namespace DeepRising.Server;

/// <summary>
/// A chance of a bonus item for each run of a refined batch. Every tick each station's output
/// inventory is counted; every full run's worth of output that appeared since the last look rolls
/// once for the recipe's bonus, which is granted as a second item rather than added to the
/// recipe's own outputs.
/// </summary>
internal static class RefineBonuses
{
    static readonly IRandomSource Random = new SystemRandomSource();

    const double TickSeconds = 1;

    static Dictionary<int, Bonus> _bonusByRecipe;
    static readonly Dictionary<Entity, Seen> Stations = new();
    static double _nextTick;

    public static void Tick(double now)
    {
        if (now < _nextTick) return;
        _nextTick = now + TickSeconds;

        // A custom recipe's prefab does not exist while the catalogue is still being registered
        // at startup, so the bonuses are read lazily.
        _bonusByRecipe ??= BuildBonuses();
        // With no bonuses there is nothing to roll, so the station query is skipped.
        if (_bonusByRecipe.Count == 0) return;

        using var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppType.Of<Refinementstation>()));
        using var stations = query.ToEntityArray(Unity.Collections.Allocator.Temp);
        foreach (var station in stations) Look(station);
    }

    static void Look(Entity station)
    {
        var data = station.Read<Refinementstation>();
        var output = data.OutputInventoryEntity.GetEntityOnServer();
        if (output.Equals(Entity.Null) || !Core.EntityManager.Exists(output) || !output.Has<InventoryBuffer>()) return;

        // A station seen for the first time, or one whose last recipe had no bonus, only records a
        // baseline and never rolls.
        if (Stations.TryGetValue(station, out var seen) && _bonusByRecipe.TryGetValue(seen.Recipe, out var bonus))
        {
            var counted = CountOf(output, bonus.Counted);
            // Integer division, so only whole runs roll: seen 3, counted 10, PerRun 2 gives 3
            // rolls. A negative difference, from items taken out, gives no roll.
            var completed = (counted - seen.Count) / bonus.PerRun;
            for (var i = 0; i < completed; i++)
                if (Random.NextDouble() < bonus.Chance)
                    Give(station, output, bonus);
        }

        var recipe = data.CurrentRecipeGuid.GuidHash;
        // The baseline is reset to the current count on every look, so a leftover partial run is
        // not carried to the next tick.
        Stations[station] = new Seen
        {
            Recipe = recipe,
            Count = _bonusByRecipe.TryGetValue(recipe, out var current) ? CountOf(output, current.Counted) : 0,
        };
    }

    static void Give(Entity station, Entity output, Bonus bonus)
    {
        // The output inventory comes first; the station's own inventory is the fallback.
        var added = Core.GameManager.TryAddInventoryItem(output, bonus.Item, 1).Success
                 || Core.GameManager.TryAddInventoryItem(station, bonus.Item, 1).Success;
        // A failed grant is always logged, even when event logging is off.
        if (Settings.LogFishingEvents || !added)
            Plugin.Logger.LogInfo($"[refine bonus] {Core.PrefabName(bonus.Item)} for station {station.Index}: added {added}");
    }

    static int CountOf(Entity inventory, PrefabGUID item)
    {
        var total = 0;
        foreach (var stack in inventory.ReadAll<InventoryBuffer>())
            if (stack.ItemType.GuidHash == item.GuidHash) total += stack.Amount;
        return total;
    }

    static Dictionary<int, Bonus> BuildBonuses()
    {
        var bonuses = new Dictionary<int, Bonus>();
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            // Requiring a positive first output amount keeps PerRun above zero for the division in
            // Look.
            if (recipe.BonusItem == null || recipe.Outputs.Length == 0 || recipe.Outputs[0].Amount <= 0) continue;

            if (!Core.TryFindPrefab(recipe.BonusItem, out var item) ||
                !Core.TryFindPrefab(recipe.Outputs[0].Item, out var counted))
            {
                Plugin.Logger.LogWarning($"Refine bonus of {recipe.PrefabName} is left out: the game has no item {recipe.BonusItem} or {recipe.Outputs[0].Item}.");
                continue;
            }

            // Keyed by the recipe's GuidHash, which is matched against the station's
            // CurrentRecipeGuid.
            bonuses[recipe.Guid.GuidHash] = new Bonus { Item = item, Chance = recipe.BonusChance, Counted = counted, PerRun = recipe.Outputs[0].Amount };
        }
        return bonuses;
    }

    sealed class Bonus
    {
        public PrefabGUID Item;
        public float Chance;
        public PrefabGUID Counted;
        public int PerRun;
    }

    /// <summary>What a station was refining, and how much of its output it already showed.</summary>
    struct Seen
    {
        public int Recipe;
        public int Count;
    }
}
