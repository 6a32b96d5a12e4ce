using DeepRising.CustomItems;
using DeepRising.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server.Prison;

/// <summary>
///     Puts the blood quality a prisoner fed one of this mod's fishes ends up with, by <see cref="BloodQualityRules" />, in place of what the game's own tick raised it to
/// </summary>
[HarmonyPatch(typeof(UpdatePrisonSystem), nameof(UpdatePrisonSystem.OnUpdate))]
internal static class BloodFishFeeding
{
    /// <summary>How much the quality has to rise over a tick before the tick counts as a feeding</summary>
    private const float QualityEpsilon = 0.001f;

    /// <summary>One recorded feeding, what the prisoner's quality was before the game's tick added to it</summary>
    private struct Feeding
    {
        public Entity Prisoner;
        public float QualityBefore;
        public PrisonerFeedEffect Effect;
    }

    /// <summary>The feed effect of each recipe whose output is one of this mod's fishes - built once</summary>
    private static Dictionary<int, PrisonerFeedEffect>? _effectsByRecipe;

    private static EntityQuery _cellQuery;
    private static bool _hasQuery;

    private static readonly List<Feeding> Feedings = new();

    /// <summary>Records which prisoners are being fed and what they had, before the game changes anything</summary>
    private static void Prefix()
    {
        // Cleared first so the Postfix never applies feedings from an earlier tick when the core
        // isn't ready or noting fails.
        Feedings.Clear();

        if (!Core.IsReady) return;

        try
        {
            NoteFeedings();
        }
        catch (Exception exception)
        {
            // Dropping a partly built list means none of this tick's feedings are applied, rather
            // than only some.
            Feedings.Clear();
            Plugin.Logger.LogError($"Blood fish feeding failed: {exception}");
        }
    }

    /// <summary>Applies the rules to what the game's own tick just raised</summary>
    private static void Postfix()
    {
        try
        {
            foreach (var feeding in Feedings) ApplyRules(feeding);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Blood fish feeding failed: {exception}");
        }
    }

    /// <summary>Finds the cells holding a prisoner fed a recipe one of this mod's fishes ends with</summary>
    private static void NoteFeedings()
    {
        // Built on the first ready tick and kept, so catalog entries added later are not seen.
        _effectsByRecipe ??= BuildEffectsByRecipe();

        if (!_hasQuery)
        {
            _cellQuery = Core.EntityManager.CreateEntityQuery(new[]
            {
                ComponentType.ReadOnly(Il2CppType.Of<PrisonCell>()),
                ComponentType.ReadOnly(Il2CppType.Of<Prisonstation>())
            });
            _hasQuery = true;
        }

        // Temp allocation, freed in the finally below even if a read throws.
        var cells = _cellQuery.ToEntityArray(Allocator.Temp);

        try
        {
            foreach (var cell in cells)
            {
                // Only the first queued craft action of a cell is looked at.
                if (!cell.TryReadFirst(out QueuedWorkstationCraftAction action)) continue;
                if (!_effectsByRecipe.TryGetValue(action.RecipeGuid.GuidHash, out var effect)) continue;

                var prisoner = cell.Read<PrisonCell>().ImprisonedEntity.GetEntityOnServer();
                // An empty cell has no prisoner to feed.
                if (prisoner.Equals(Entity.Null)) continue;
                if (!Core.EntityManager.Exists(prisoner) || !prisoner.Has<BloodConsumeSource>()) continue;

                // The quality is read before the game's tick runs, so the Postfix can tell how
                // much the tick added.
                Feedings.Add(new Feeding { Prisoner = prisoner, QualityBefore = prisoner.Read<BloodConsumeSource>().BloodQuality, Effect = effect });
            }
        }
        finally
        {
            cells.Dispose();
        }
    }

    /// <summary>Puts the blood quality the fish means in place of what the game raised it by</summary>
    private static void ApplyRules(Feeding feeding)
    {
        // The prisoner may have been destroyed or lost its blood source during the tick.
        if (!Core.EntityManager.Exists(feeding.Prisoner) || !feeding.Prisoner.Has<BloodConsumeSource>()) return;

        var consume = feeding.Prisoner.Read<BloodConsumeSource>();
        // No rise beyond the epsilon means the queued recipe was not consumed this tick, so the
        // game's value stands.
        if (consume.BloodQuality <= feeding.QualityBefore + QualityEpsilon) return;

        // Both rules start from the quality before the tick, not from what the game raised it to.
        var rule = feeding.Effect.BloodQualityStaysInTier
            ? BloodQualityRules.AfterRareFish(feeding.QualityBefore)
            : BloodQualityRules.AfterLegendaryFish(feeding.QualityBefore);

        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[blood fish] prisoner {feeding.Prisoner.PrefabName()}: {feeding.QualityBefore:F1}% -> {consume.BloodQuality:F1}% by the game, {rule:F1}% by the rules");

        consume.BloodQuality = rule;
        feeding.Prisoner.Write(consume);
    }

    /// <summary>Maps each catalogued recipe whose output is a fish raising blood quality to that fish's feed effect</summary>
    private static Dictionary<int, PrisonerFeedEffect> BuildEffectsByRecipe()
    {
        var byItem = new Dictionary<string, PrisonerFeedEffect>();

        foreach (var item in CustomItemCatalog.All)
            if (item.Feed is { BloodQualityBonus: > 0 })
                byItem[item.PrefabName] = item.Feed;

        var byRecipe = new Dictionary<int, PrisonerFeedEffect>();

        foreach (var recipe in CustomRecipeCatalog.All)
            foreach (var output in recipe.Outputs)
                if (byItem.TryGetValue(output.Item, out var effect))
                    byRecipe[recipe.Guid.GuidHash] = effect;

        return byRecipe;
    }
}
