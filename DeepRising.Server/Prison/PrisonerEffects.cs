using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DeepRising.CustomItems;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DeepRising.Server.Prison;

/// <summary>
/// Fish that stay in the cell after they have been taken away.
/// </summary>
/// <remarks>
/// A feeding with a lasting fish leaves an effect at the cell's position for a number of
/// drawings. While it is there, the game's health drain on the prisoner is lessened, or
/// the misery the game puts on the prisoner is kept at what it was before the update.
/// Drawings are counted where the game drains the prisoner's health.
/// </remarks>
[HarmonyPatch(typeof(UpdatePrisonSystem), nameof(UpdatePrisonSystem.OnUpdate))]
internal static class PrisonerEffects
{
    private const string FileName = "prisoner_effects.json";

    /// <summary>
    /// The largest distance, in metres, at which an effect is held to belong to a cell.
    /// </summary>
    private const float SameCellDistance = 0.5f;

    /// <summary>
    /// The share of a recipe's craft duration after which a feeding is taken as done.
    /// </summary>
    private const float FedAfterShare = 0.5f;

    /// <summary>
    /// The smallest change of a watched field that is still taken for a change.
    /// </summary>
    private const float Epsilon = 0.0001f;

    /// <summary>How many drawings a fresh effect lasts.</summary>
    private const int DrawingsWithEffects = 8;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// This is read from the file on first use and kept in step with it by Save after every change.
    /// </summary>
    private static List<CellEffect>? _effects;

    /// <summary>
    /// The lasting feed effect and its item, by the recipe that makes the item.
    /// </summary>
    private static Dictionary<int, (PrisonerFeedEffect Effect, string Item)>? _lastingByRecipe;

    private static EntityQuery _cellQuery;
    /// <summary>
    /// EntityQuery is a struct with no null, so this flag marks that the query has been created.
    /// </summary>
    private static bool _hasQuery;

    private static List<CellEffect> Effects => _effects ??= Load();

    /// <summary>
    /// The cells read before the game's pass over them, to be settled after it.
    /// </summary>
    private static readonly List<Watch> Watched = new();

    /// <summary>The entity last seen in each cell.</summary>
    private static readonly Dictionary<Entity, Entity> PrisonerOfCell = new();

    /// <summary>The user who last queued a craft at each cell.</summary>
    private static readonly Dictionary<Entity, Entity> LastUserOfCell = new();

    /// <summary>The prisoners that have effects on them in this update.</summary>
    public static readonly Dictionary<Entity, Affected> AffectedPrisoners = new();

    private static void Prefix()
    {
        // Both are cleared before any early return, so nothing carries over from the previous
        // update.
        Watched.Clear();
        AffectedPrisoners.Clear();

        if (!Core.IsReady)
            return;

        try
        {
            WatchCells();
        }
        catch (Exception error)
        {
            // A partly built list is thrown away, so Postfix settles nothing and no drain is
            // lessened in this update.
            Watched.Clear();
            AffectedPrisoners.Clear();
            Plugin.Logger.LogError($"Prisoner effects failed: {error}");
        }
    }

    private static void Postfix()
    {
        try
        {
            // Postfix runs after the game's pass, so each watch compares the prisoner now against
            // the values read in Prefix.
            foreach (Watch watch in Watched)
                Settle(watch);
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError($"Prisoner effects failed: {error}");
        }
    }

    /// <summary>
    /// The share of the game's health drain a prisoner still suffers — the smallest of
    /// what the effects on him allow.
    /// </summary>
    public static float DrainHealthFactorOf(List<CellEffect> effects)
    {
        // Starting at 1 means an empty list leaves the drain unchanged, and a factor above 1 never
        // raises it. For example, 0.5 and 0.25 give 0.25.
        float factor = 1f;
        foreach (CellEffect effect in effects)
            factor = Math.Min(factor, effect.DrainHealthFactor);

        return factor;
    }

    /// <summary>
    /// Whether any of what feeds the prisoner keeps the game from raising his misery.
    /// </summary>
    private static bool FreezesMisery(List<CellEffect> effects)
    {
        foreach (CellEffect effect in effects)
            if (effect.FreezesMisery)
                return true;
        return false;
    }

    /// <summary>
    /// Counts a drawing of a prisoner with effects on him, and drops the effects that
    /// have been drawn out.
    /// </summary>
    public static void CountDrawing(Affected affected)
    {
        List<CellEffect> drawnOut = new();
        foreach (CellEffect slot in affected.Effects)
        {
            // The counter is decremented before the test, so an effect with 1 left ends on this
            // drawing. A fresh effect lasts exactly DrawingsWithEffects drawings.
            if (--slot.DrawsLeft <= 0)
                drawnOut.Add(slot);
        }

        // Ended effects are removed after the loop, because the list cannot change while it is
        // being enumerated. They come out of both the prisoner's list and the stored list, since
        // the first is a separate list built by EffectsAt.
        foreach (CellEffect slot in drawnOut)
        {
            affected.Effects.Remove(slot);
            Effects.Remove(slot);
        }

        // The whole list is written on every drawing counted.
        Save();

        // The user who last worked the cell is told what is left and what has ended.
        if (Core.EntityManager.Exists(affected.User) && affected.User.TryRead<User>(out User user))
        {
            string language = PlayerLanguages.Of(user.PlatformId);
            List<(string Name, int DrawsLeft)> left = new();
            foreach (CellEffect slot in affected.Effects)
                left.Add((FishName(slot.Fish, language), slot.DrawsLeft));
            List<string> spent = new();
            foreach (CellEffect slot in drawnOut)
                spent.Add(FishName(slot.Fish, language));
            Core.SendMessage(user, Messages.PrisonerEffectsAfterDrawing(left, spent, language));
        }

        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[prisoner effect] a drawing counted: " +
                $"{affected.Effects.Count} effects go on, {drawnOut.Count} ended");
    }

    /// <summary>
    /// The display name of a feed item, as the catalog has it by item.
    /// </summary>
    public static string FishName(string feedItem, string language)
    {
        foreach (CustomItemDefinition definition in CustomItemCatalog.All)
            if (definition.PrefabName == feedItem)
                return Messages.IsPolish(language) && !string.IsNullOrEmpty(definition.DisplayNamePl)
                    ? definition.DisplayNamePl
                    : definition.DisplayName;

        // An item the catalog does not know is shown by its own name.
        return feedItem;
    }

    /// <summary>
    /// The fish item a feed item stands for; anything else is returned as it is.
    /// </summary>
    public static string FishItemOf(string feedItem)
    {
        // For example, prefix + "X" becomes "Item_Ingredient_Fish_DeepRising_X". Null is returned
        // as null.
        const string prefix = "FakeItem_FeedPrisoner_DeepRising_";
        if (feedItem == null || !feedItem.StartsWith(prefix, StringComparison.Ordinal))
            return feedItem;

        return "Item_Ingredient_Fish_DeepRising_" + feedItem.Substring(prefix.Length);
    }

    /// <summary>
    /// The effects of the cell nearest to the place, within the given distance.
    /// </summary>
    public static List<CellEffect>? EffectsNear(float3 place, float distance)
    {
        // Returns null when no effect lies within the distance. Only x and z are compared, and the
        // height is ignored.
        List<CellEffect>? best = null;
        float nearest = distance;
        foreach (CellEffect effect in Effects)
        {
            float separation = math.distance(
                new float2(effect.X, effect.Z),
                new float2(place.x, place.z));
            // On an equal separation, the later effect wins.
            if (separation > nearest)
                continue;

            nearest = separation;
            // The result holds all effects within SameCellDistance of that effect's spot, not of
            // the given place.
            best = EffectsAt(new float3(effect.X, 0f, effect.Z));
        }
        return best;
    }

    /// <summary>
    /// Puts a cell on the watch if a prisoner is in it that a feeding or an effect concerns.
    /// </summary>
    private static void WatchCells()
    {
        _lastingByRecipe ??= BuildLastingByRecipe();

        // With no lasting feed item in the catalog, no cell is watched, so stored effects are
        // neither applied nor counted.
        if (_lastingByRecipe.Count == 0)
            return;

        if (!_hasQuery)
        {
            // Through an entity query rather than over all of the entities, since the
            // system runs every frame.
            _cellQuery = Core.EntityManager.CreateEntityQuery(
                new[] { ComponentType.ReadOnly(Il2CppType.Of<PrisonCell>()), ComponentType.ReadOnly(Il2CppType.Of<Prisonstation>()) });
            _hasQuery = true;
        }

        // This is a temporary native array, which the finally block always disposes.
        var cells = _cellQuery.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var cell in cells)
            {
                (PrisonerFeedEffect? feeding, string? feedingFish) = (null, null);

                // Only the first queued craft is looked at.
                bool craft = cell.TryReadFirst(out QueuedWorkstationCraftAction queuedCraft);
                if (craft && _lastingByRecipe.TryGetValue(queuedCraft.RecipeGuid.GuidHash, out (PrisonerFeedEffect Effect, string Item) lasting))
                    (feeding, feedingFish) = lasting;

                // An effect that has not been drawn out yet, whether or not anything is
                // being fed now.
                List<CellEffect>? effects = Effects.Count == 0 || !cell.TryRead<Translation>(out Translation translation)
                    ? null
                    : EffectsAt(translation.Value);
                if (feeding == null && (effects == null || effects.Count == 0))
                    continue; // The overwhelming majority of the prisons.

                PrisonCell prison = cell.Read<PrisonCell>();
                Entity prisoner = prison.ImprisonedEntity.GetEntityOnServer();
                // A prisoner counts as sitting in only while his entity exists and has health.
                bool sitsIn = !prisoner.Equals(Entity.Null) && Core.EntityManager.Exists(prisoner) &&
                              prisoner.Has<Health>();

                // This is called before the sits-in check, so a cell that has just emptied is
                // noted as Entity.Null and its effects are dropped. It also runs before the
                // Affected entry below, so dropped effects never reach it.
                NotePrisoner(cell, sitsIn ? prisoner : Entity.Null, effects);
                if (!sitsIn)
                    continue;

                // Any queued craft is noted here, not only lasting feedings, and only while a
                // prisoner sits in the cell.
                if (craft)
                    LastUserOfCell[cell] = queuedCraft.InitiateUser;

                if (effects != null && effects.Count > 0)
                {
                    AffectedPrisoners[prisoner] = new Affected
                    {
                        Effects = effects,
                        User = LastUserOfCell.TryGetValue(cell, out Entity user) ? user : Entity.Null,
                    };
                }

                // Health and misery are read before the game's pass, for Settle to compare
                // against. Misery is 0 for a prisoner without torture.
                Watched.Add(new Watch
                {
                    Cell = cell,
                    Prisoner = prisoner,
                    Effects = effects,
                    Health = prisoner.Read<Health>().Value,
                    Misery = prisoner.TryRead(out Torture torture) ? torture.TortureModifier : 0f,
                    Feeding = feeding,
                    FeedingFish = feedingFish,
                    FeedingRecipe = feeding == null ? 0 : queuedCraft.RecipeGuid.GuidHash,
                    FeedingProgress = feeding == null ? 0f : queuedCraft.ProgressTime,
                    FeedingUser = feeding == null ? Entity.Null : queuedCraft.InitiateUser,
                });
            }
        }
        finally
        {
            cells.Dispose();
        }
    }

    /// <summary>
    /// Notes which entity is in the cell; when the prisoner has changed, the effects of
    /// the cell are dropped.
    /// </summary>
    private static void NotePrisoner(Entity cell, Entity prisoner, List<CellEffect>? effects)
    {
        bool hadOne = PrisonerOfCell.TryGetValue(cell, out Entity previous);
        PrisonerOfCell[cell] = prisoner;

        // Nothing is dropped on the first sight of a cell, for the same prisoner, or when the cell
        // was last seen empty.
        if (!hadOne || previous.Equals(prisoner) || previous.Equals(Entity.Null))
            return;

        // This reason is used only in the log line.
        string why = !Core.EntityManager.Exists(previous)
            ? "the entity is gone"
            : previous.TryRead<Health>(out Health health)
                ? $"health {health.Value:F1}, dead {health.IsDead}"
                : "it has no health";

        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[prisoner effect] the prisoner of cell {cell.Index} is no longer there " +
                                  $"({why}); " + (prisoner.Equals(Entity.Null)
                                      ? "the cell is empty"
                                      : "the cell holds " + prisoner.PrefabName()));

        if (effects == null || effects.Count == 0)
            return;

        // The effects are removed from the store, and the caller's list is cleared so the caller
        // sees none left.
        foreach (CellEffect effect in effects)
            Effects.Remove(effect);
        effects.Clear();
        Save();
    }

    /// <summary>
    /// Keeps the misery of a prisoner where an effect freezes it and, once a feeding is
    /// over, begins its effect.
    /// </summary>
    private static void Settle(Watch watch)
    {
        // The prisoner may have been destroyed or lost his health during the game's pass.
        if (!Core.EntityManager.Exists(watch.Prisoner) || !watch.Prisoner.Has<Health>())
            return;

        // Misery the game has raised in this update is put back where an effect freezes it.
        if (watch.Effects != null && FreezesMisery(watch.Effects) && watch.Prisoner.TryRead(out Torture torture) &&
            torture.TortureModifier > watch.Misery + Epsilon)
        {
            if (Settings.LogFishingEvents)
                Plugin.Logger.LogInfo($"[prisoner effect] {watch.Prisoner.PrefabName()}: " +
                                      $"misery {watch.Misery:F3} -> {torture.TortureModifier:F3} by the game, " +
                                      $"kept at {watch.Misery:F3}");

            torture.TortureModifier = watch.Misery;
            watch.Prisoner.Write(torture);
        }

        if (watch.Feeding == null)
            return;

        // The effect begins only once the feeding has gone through.
        if (Core.EntityManager.Exists(watch.Cell) && FeedingWentThrough(watch))
            Begin(watch);
    }

    /// <summary>
    /// Whether the queued feeding has finished.
    /// </summary>
    /// <remarks>
    /// The feeding is taken as done when its craft is no longer queued and the prisoner's
    /// health has gone up, his misery has gone down, or the craft had run at least a
    /// share of its duration.
    /// </remarks>
    private static bool FeedingWentThrough(Watch watch)
    {
        // The same recipe still first in the queue means the feeding is not over yet.
        if (watch.Cell.TryReadFirst(out QueuedWorkstationCraftAction queued) &&
            queued.RecipeGuid.GuidHash == watch.FeedingRecipe)
            return false;

        // When the recipe or its data cannot be found, the duration is 0. Any dequeued feeding
        // then counts as done. With a duration of 10 s, a progress of 5 s read before the pass is
        // enough.
        float duration = Core.PrefabCollection._PrefabGuidToEntityMap
            .TryGetValue(new PrefabGUID(watch.FeedingRecipe), out Entity recipe) &&
            recipe.TryRead<RecipeData>(out RecipeData data)
                ? data.CraftDuration
                : 0f;

        return watch.Prisoner.Read<Health>().Value > watch.Health + Epsilon ||
               (watch.Prisoner.TryRead<Torture>(out Torture tortured) &&
                tortured.TortureModifier < watch.Misery - Epsilon) ||
               watch.FeedingProgress >= duration * FedAfterShare;
    }

    private static void Begin(Watch watch)
    {
        // A cell without a position begins no effect and sends no message.
        if (!watch.Cell.TryRead<Translation>(out Translation position))
            return;

        // A fresh one of the same fish restarts it instead of stacking on top of itself.
        Effects.RemoveAll(effect => IsAt(effect, position.Value) && effect.Fish == watch.FeedingFish);
        Effects.Add(new CellEffect
        {
            X = position.Value.x,
            Z = position.Value.z,
            Fish = watch.FeedingFish,
            DrainHealthFactor = watch.Feeding!.DrainHealthFactor,
            FreezesMisery = watch.Feeding.FreezesMisery,
            DrawsLeft = DrawingsWithEffects,
        });
        Save();

        if (Core.EntityManager.Exists(watch.FeedingUser) && watch.FeedingUser.TryRead<User>(out User user))
        {
            string language = PlayerLanguages.Of(user.PlatformId);
            Core.SendMessage(user, Messages.PrisonerEffectBegan(
                FishName(watch.FeedingFish!, language), watch.Feeding, language));
        }

        if (Settings.LogFishingEvents)
            Plugin.Logger.LogInfo($"[prisoner effect] {watch.FeedingFish} began at " +
                                  $"{position.Value.x:F1}, {position.Value.z:F1}: " +
                                  $"drain health factor {watch.Feeding.DrainHealthFactor}, " +
                                  $"misery frozen {watch.Feeding.FreezesMisery}, " +
                                  $"for {DrawingsWithEffects} drawings");
    }

    private static List<CellEffect>? EffectsAt(float3 place)
    {
        // The list is never null, despite its type.
        List<CellEffect>? found = new();
        foreach (CellEffect effect in Effects)
            if (IsAt(effect, place))
                found.Add(effect);
        return found;
    }

    private static bool IsAt(CellEffect effect, float3 place) =>
        math.distance(new float2(effect.X, effect.Z), new float2(place.x, place.z)) <= SameCellDistance;

    /// <summary>
    /// The food items that keep their power, by the recipe that makes them.
    /// </summary>
    private static Dictionary<int, (PrisonerFeedEffect Effect, string Item)> BuildLastingByRecipe()
    {
        Dictionary<string, PrisonerFeedEffect> lastingByItem = new();
        foreach (CustomItemDefinition definition in CustomItemCatalog.All)
            if (definition.Feed is { Lasts: true } effect)
                lastingByItem[definition.PrefabName] = effect;

        // When a recipe makes more than one lasting item, the last output listed wins.
        Dictionary<int, (PrisonerFeedEffect Effect, string Item)> byRecipe = new();
        foreach (CustomRecipeDefinition recipe in CustomRecipeCatalog.All)
            foreach (RecipeOutput output in recipe.Outputs)
                if (lastingByItem.TryGetValue(output.Item, out PrisonerFeedEffect effect))
                    byRecipe[recipe.Guid.GuidHash] = (effect, output.Item);

        return byRecipe;
    }

    private static List<CellEffect> Load()
    {
        string path = DataFiles.PathOf(FileName);
        try
        {
            if (File.Exists(path))
            {
                List<CellEffect>? effects = JsonSerializer.Deserialize<List<CellEffect>>(File.ReadAllText(path), Options)
                                            ?? new List<CellEffect>();
                // Spent entries, and entries without a fish, are dropped on load.
                effects.RemoveAll(effect => effect.DrawsLeft <= 0 || string.IsNullOrEmpty(effect.Fish));
                return effects;
            }
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError($"Could not read {path}; the prisoners' effects are forgotten: {error.Message}");
        }

        return new List<CellEffect>();
    }

    private static void Save()
    {
        string path = DataFiles.PathOf(FileName);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(Effects, Options));
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError($"Could not write {path}: {error.Message}");
        }
    }

    /// <summary>A prisoner with effects on him, and the user to tell about them.</summary>
    internal sealed class Affected
    {
        public List<CellEffect> Effects = null!;
        public Entity User;
    }

    /// <summary>A cell as it was before the game's pass over it.</summary>
    private struct Watch
    {
        public Entity Cell;
        public Entity Prisoner;
        public List<CellEffect>? Effects;
        public float Health;
        public float Misery;
        public PrisonerFeedEffect? Feeding;
        public string? FeedingFish;
        public int FeedingRecipe;
        public float FeedingProgress;
        public Entity FeedingUser;
    }
}

/// <summary>
/// Lessens the game's health drain on a prisoner with effects on him, and counts the
/// drawing.
/// </summary>
[HarmonyPatch(typeof(StatChangeSystem), nameof(StatChangeSystem.OnUpdate))]
internal static class PrisonerHealthLoss
{
    private static void Prefix(StatChangeSystem __instance)
    {
        // This is a cheap exit for the usual update, in which no prisoner has effects.
        if (PrisonerEffects.AffectedPrisoners.Count == 0)
            return;

        try
        {
            var query = __instance._Query;
            if (query.IsEmptyIgnoreFilter)
                return;

            var events = query.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity eventEntity in events)
                {
                    if (!eventEntity.TryRead<StatChangeEvent>(out StatChangeEvent evt))
                        continue;

                    // Only health losses that come from a prison cell are touched.
                    if (evt.Reason != StatChangeReason.PrisonCell ||
                        evt.StatType != StatType.Health ||
                        evt.Change >= 0f)
                        continue;

                    // The lookup is keyed by the prisoner entity from this update's Prefix.
                    if (!PrisonerEffects.AffectedPrisoners.TryGetValue(evt.Entity, out PrisonerEffects.Affected? affected) ||
                        affected.Effects.Count == 0)
                        continue;

                    float drainFactor = PrisonerEffects.DrainHealthFactorOf(affected.Effects);
                    if (drainFactor < 1f)
                    {
                        float gameLoss = evt.Change;
                        // Both values are scaled, so -10 with a factor of 0.5 becomes -5.
                        evt.Change *= drainFactor;
                        evt.OriginalChange *= drainFactor;
                        // The event is a copy and has to be written back.
                        eventEntity.Write(evt);

                        if (Settings.LogFishingEvents)
                            Plugin.Logger.LogInfo(
                                $"[prisoner effect] {evt.Entity.PrefabName()}: the game asks for " +
                                $"{gameLoss:F1} health, the fish leave {evt.Change:F1}");
                    }

                    // A drawing is counted for each matching event, even when the factor is 1 and
                    // the effects only freeze misery. A second event in the same update sees the
                    // shortened list.
                    PrisonerEffects.CountDrawing(affected);
                }
            }
            finally
            {
                events.Dispose();
            }
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError($"Prisoner health loss failed: {error}");
        }
    }
}
