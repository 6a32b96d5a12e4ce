using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DeepRising.CustomItems;
using DeepRising.Probe;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Server;

/// <summary>
/// Teaches the mod's recipes, which the crafting bench checks against the per-character progression
/// tables, where they do not live by default.
/// 
/// A recipe is taught by the technology it names, so the character's own progression gets those
/// technologies too. A V Blood technology is in it only when the character has defeated that V
/// Blood, so one is handed over alongside its recipes the moment such a kill is recorded.
/// </summary>
internal static class RecipeUnlocks
{
    /// <summary>
    /// Tick returns at once until this much time has passed since the last pass began.
    /// </summary>
    const double CheckSeconds = 10;

    /// <summary>
    /// Starts at zero, so the first Tick with a non-negative clock runs a pass straight away.
    /// </summary>
    static double _nextCheck;

    /// <summary>
    /// Both maps are built on the first pass and kept for the run. The catalogs are not read again,
    /// and an empty map stays empty.
    /// </summary>
    static Dictionary<int, List<PrefabGUID>> _recipesByTech;
    static Dictionary<int, List<PrefabGUID>> _techsByVBloodTech;
    /// <summary>
    /// Set after the first summary line, so that line is logged once per run.
    /// </summary>
    static bool _reported;

    public static void Tick(double now)
    {
        if (now < _nextCheck) return;
        // Moved forward before the work, so a pass that throws still waits the full interval
        // before the next try.
        _nextCheck = now + CheckSeconds;

        var t = FrameTimings.Start();
        CatchUp();
        FrameTimings.Stop("unlocks: catch up", t);

        t = FrameTimings.Start();
        CatchUpAnglers();
        FrameTimings.Stop("unlocks: anglers", t);

        // Runs on the same cadence as the unlock passes, after them.
        CustomItemRegistry.Pump(Core.Server);
    }

    /// <summary>
    /// A character's inventory and gear need to be in the world, so this waits for one to exist
    /// rather than reacting to the connection.
    /// </summary>
    static void CatchUpAnglers()
    {
        using var users = Core.EntityManager.CreateEntityQuery(ComponentType.ReadOnly(Il2CppType.Of<User>()));
        using var entities = users.ToEntityArray(Allocator.Temp);

        foreach (var entity in entities)
        {
            var user = entity.Read<User>();
            // Disconnected users get nothing. Their purchases stay in the ledger until a later
            // connection.
            if (!user.IsConnected) continue;

            var language = PlayerLanguages.Of(user.PlatformId);
            var character = user.LocalCharacter.GetEntityOnServer();
            // A connected user may have no character in the world yet. Such a user is checked
            // again on the next pass.
            if (character.Equals(Entity.Null) || !Core.EntityManager.Exists(character)) continue;

            var handed = HandOutOldPurchases(user.PlatformId, character, language);
            // A message goes out only when something was named. Null means nothing was handed over
            // by name.
            if (handed != null) Core.SendMessage(user, CommandMessages.GearMigrated(handed, language));
        }
    }

    /// <summary>
    /// Tools and accessories bought by a character that still owns a progression are handed back
    /// into its own inventory, once, even if that character never finds the angling merchant
    /// again. The ledger entries are only forgotten once they have all been granted: a full
    /// inventory refuses the attempt and the next check tries again; an item that no longer
    /// exists could never be granted, and would leave that character flagged forever.
    /// </summary>
    static string HandOutOldPurchases(ulong platformId, Entity character, string language)
    {
        var player = PlayerProgressStore.Get(platformId);

        // Tier 1 is the default pole everyone has, so only higher tiers count as bought.
        var hasRod = player.RodTier > 1;
        var hasAccessories = player.Accessories is { Count: > 0 };
        if (!hasRod && !hasAccessories) return null;

        var granted = new List<string>();

        if (hasRod)
        {
            var rod = RodCatalog.Find(player.RodTier);
            // A tier the catalog no longer knows is dropped without a grant. A known tier is reset
            // only once the pole is in the inventory, so a full inventory leaves it for the next
            // pass.
            if (rod == null || Core.TryFindPrefab(rod.Item, out var rodPrefab) &&
                Core.GameManager.TryAddInventoryItem(character, rodPrefab, 1).Success)
            {
                if (rod != null) granted.Add(rod.NameIn(language));
                player.RodTier = 1;
            }
        }

        if (hasAccessories)
        {
            // Walks backwards, so RemoveAt only shifts entries already visited.
            for (var i = player.Accessories.Count - 1; i >= 0; i--)
            {
                var item = AccessoryCatalog.Find(player.Accessories[i]);
                // An unknown accessory skips the grant and falls through to removal without being
                // named.
                if (item != null)
                {
                    if (!Core.TryFindPrefab(item.Item, out var accessoryPrefab)) continue;
                    if (!Core.GameManager.TryAddInventoryItem(character, accessoryPrefab, 1).Success) continue;
                }

                if (item != null) granted.Add(item.NameIn(language));
                player.Accessories.RemoveAt(i);
            }
        }

        // Only what was actually handed over is named. The store is saved only in that case.
        if (granted.Count == 0) return null;

        PlayerProgressStore.Save(platformId);

        return string.Join(", ", granted);
    }

    static void CatchUp()
    {
        _recipesByTech ??= ReadRecipesByTech();
        _techsByVBloodTech ??= ReadTechsByVBloodTech();
        // With no recipe whose technology resolves, there is nothing to teach.
        if (_recipesByTech.Count == 0) return;

        // Disabled progressions are included, so they are caught up as well. Only entities holding
        // both buffers are matched.
        var builder = new EntityQueryBuilder(Allocator.Temp)
            .AddAll(new ComponentType(Il2CppType.Of<UnlockedProgressionElement>(), ComponentType.AccessMode.ReadOnly))
            .AddAll(new ComponentType(Il2CppType.Of<UnlockedRecipeElement>(), ComponentType.AccessMode.ReadWrite))
            .WithOptions(EntityQueryOptions.IncludeDisabledEntities);
        using var query = Core.EntityManager.CreateEntityQuery(ref builder);
        builder.Dispose();

        using var progressions = query.ToEntityArray(Allocator.Temp);
        if (!_reported)
        {
            _reported = true;
            Plugin.Logger.LogInfo($"[recipes] {_recipesByTech.Count} techs teach recipes of the mod, {_techsByVBloodTech.Count} V Bloods give them; {progressions.Length} player progressions are watched.");
        }

        foreach (var progression in progressions)
        {
            var techs = new HashSet<int>();
            foreach (var entry in progression.ReadAll<UnlockedProgressionElement>()) techs.Add(entry.UnlockedPrefab.GuidHash);

            // Each progression is described once per run, because Described only grows.
            if (Settings.LogFishingEvents && Described.Add(progression))
            {
                var names = new List<string>();
                foreach (var entry in progression.ReadAll<UnlockedProgressionElement>()) names.Add(Core.PrefabName(entry.UnlockedPrefab));
                Plugin.Logger.LogInfo($"[recipes] progression {progression.Index} has {names.Count} techs and {progression.ReadAll<UnlockedRecipeElement>().Length} recipes: {string.Join(", ", names)}");
            }

            // A technology of the mod that hangs on a V Blood is handed over the moment that
            // V Blood's own technology is recorded.
            foreach (var vblood in _techsByVBloodTech)
            {
                if (!techs.Contains(vblood.Key)) continue;
                // techs.Add both tests and records. A tech already held, or handed over earlier in
                // this pass, is not added twice.
                foreach (var tech in vblood.Value)
                    if (techs.Add(tech.GuidHash))
                    {
                        var buffer = Core.EntityManager.GetBuffer<UnlockedProgressionElement>(progression);
                        buffer.Add(new UnlockedProgressionElement { UnlockedPrefab = tech });
                        Plugin.Logger.LogInfo($"[recipes] {Core.PrefabName(tech)} given to progression {progression.Index}: its V Blood was defeated");
                    }
            }

            // This runs after the V Blood hand-over and re-reads the technology buffer below. That
            // way the recipes of a tech handed over just now are taught in the same pass.
            var recipes = new HashSet<int>();
            foreach (var entry in progression.ReadAll<UnlockedRecipeElement>()) recipes.Add(entry.UnlockedRecipe.GuidHash);

            // ReadAll gives an array taken before the adds below, so adding to the buffer inside
            // the loop leaves this walk as it was.
            foreach (var entry in progression.ReadAll<UnlockedProgressionElement>())
            {
                if (!_recipesByTech.TryGetValue(entry.UnlockedPrefab.GuidHash, out var taught)) continue;

                foreach (var recipe in taught)
                {
                    // recipes holds both the known recipes and those just added, so a recipe
                    // taught by two techs is added once.
                    if (!recipes.Add(recipe.GuidHash)) continue;

                    var buffer = Core.EntityManager.GetBuffer<UnlockedRecipeElement>(progression);
                    buffer.Add(new UnlockedRecipeElement { UnlockedRecipe = recipe, UserHasRequiredContentFlags = true });
                    Plugin.Logger.LogInfo($"[recipes] {Core.PrefabName(recipe)} taught to progression {progression.Index}: it has {Core.PrefabName(entry.UnlockedPrefab)}");
                }
            }
        }
    }

    /// <summary>
    /// Hands every technology and recipe of the mod to a character's progressions straight away,
    /// rather than waiting for the next automatic pass.
    /// 
    /// A recipe is handed over together with its technology. The two lists are built separately,
    /// so neither has to inherit a fault in the other.
    /// </summary>
    public static int Teach(Entity user, string unlockTech)
    {
        // -1 means no progression could be reached. Otherwise the result counts the recipes added,
        // not the techs.
        if (!user.TryRead<ProgressionMapper>(out var mapper)) return -1;

        var progression = mapper.ProgressionEntity.GetEntityOnServer();
        if (!Core.EntityManager.Exists(progression)) return -1;
        if (!progression.Has<UnlockedRecipeElement>() || !progression.Has<UnlockedProgressionElement>()) return -1;

        var techs = new HashSet<int>();
        foreach (var entry in progression.ReadAll<UnlockedProgressionElement>()) techs.Add(entry.UnlockedPrefab.GuidHash);

        foreach (var tech in CustomTechCatalog.All)
        {
            // A null unlockTech hands over every tech of the mod. Otherwise only the tech with
            // that prefab name is handed over.
            if (unlockTech != null && tech.PrefabName != unlockTech) continue;
            if (!techs.Add(tech.Guid.GuidHash)) continue;

            var buffer = Core.EntityManager.GetBuffer<UnlockedProgressionElement>(progression);
            buffer.Add(new UnlockedProgressionElement { UnlockedPrefab = tech.Guid });
        }

        var recipes = new HashSet<int>();
        foreach (var entry in progression.ReadAll<UnlockedRecipeElement>()) recipes.Add(entry.UnlockedRecipe.GuidHash);

        var added = 0;
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            // Recipes without a tech are never taught here, even with no filter. Matching goes by
            // name, so the recipe need not resolve through ReadRecipesByTech.
            if (recipe.UnlockTech == null) continue;
            if (unlockTech != null && recipe.UnlockTech != unlockTech) continue;
            if (!recipes.Add(recipe.Guid.GuidHash)) continue;

            var buffer = Core.EntityManager.GetBuffer<UnlockedRecipeElement>(progression);
            buffer.Add(new UnlockedRecipeElement { UnlockedRecipe = recipe.Guid, UserHasRequiredContentFlags = true });
            added++;
        }

        return added;
    }

    /// <summary>
    /// Takes back every technology, recipe and blueprint a character has been taught, including
    /// the stock ones.
    /// </summary>
    public static int ForgetEverything(Entity user)
    {
        // -1 when the user has no progression. Otherwise the result is the number of entries
        // removed across all three buffers, and it can be 0.
        if (!user.TryRead<ProgressionMapper>(out var mapper)) return -1;

        var progression = mapper.ProgressionEntity.GetEntityOnServer();
        if (!Core.EntityManager.Exists(progression)) return -1;

        var forgotten = 0;
        if (progression.Has<UnlockedProgressionElement>())
        {
            var buffer = Core.EntityManager.GetBuffer<UnlockedProgressionElement>(progression);
            forgotten += buffer.Length;
            buffer.Clear();
        }

        if (progression.Has<UnlockedRecipeElement>())
        {
            var buffer = Core.EntityManager.GetBuffer<UnlockedRecipeElement>(progression);
            forgotten += buffer.Length;
            buffer.Clear();
        }

        if (progression.Has<UnlockedBlueprintElement>())
        {
            var buffer = Core.EntityManager.GetBuffer<UnlockedBlueprintElement>(progression);
            forgotten += buffer.Length;
            buffer.Clear();
        }

        // With the technologies gone, the next pass has nothing to teach back. Recipes only follow
        // techs that are held, and hand-overs only follow a held V Blood tech.
        Plugin.Logger.LogInfo($"[recipes] {forgotten} entries removed from progression {progression.Index}");
        return forgotten;
    }

    /// <summary>
    /// V Blood technology prefab hash -> the mod's technologies that hang on it.
    /// </summary>
    static Dictionary<int, List<PrefabGUID>> ReadTechsByVBloodTech()
    {
        var map = new Dictionary<int, List<PrefabGUID>>();
        foreach (var tech in CustomTechCatalog.All)
        {
            // A tech is left out when its own prefab does not resolve, or when its V Blood tech
            // does not. Several techs may hang on one V Blood.
            if (!Core.TryFindPrefab(tech.PrefabName, out _)) continue;
            if (!Core.TryFindPrefab(tech.VBloodTech, out var vblood)) continue;
            if (!map.TryGetValue(vblood.GuidHash, out var list)) map[vblood.GuidHash] = list = new List<PrefabGUID>();
            list.Add(tech.Guid);
        }
        return map;
    }

    /// <summary>Technology prefab hash -> recipe prefabs, for the recipes that have one.</summary>
    static Dictionary<int, List<PrefabGUID>> ReadRecipesByTech()
    {
        var map = new Dictionary<int, List<PrefabGUID>>();
        foreach (var recipe in CustomRecipeCatalog.All)
        {
            if (recipe.UnlockTech == null) continue;
            // A recipe whose tech name does not resolve is never taught by the automatic pass.
            if (!Core.TryFindPrefab(recipe.UnlockTech, out var tech)) continue;

            if (!map.TryGetValue(tech.GuidHash, out var list)) map[tech.GuidHash] = list = new List<PrefabGUID>();
            list.Add(recipe.Guid);
        }
        return map;
    }

    /// <summary>
    /// Progressions already described in the log. Entities are never removed from it.
    /// </summary>
    static readonly HashSet<Entity> Described = new();
}
