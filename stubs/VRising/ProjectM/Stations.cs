// Stand-in for V Rising's stations on the server (refining, crafting at workstations, prison cells), game code that
// cannot be had here. The save places one of each station of the content by the start place, the prison cell with a
// prisoner in it. A refinement station refines what lies in its input inventory into its output inventory; a
// workstation (the prison cell too, fed by UpdatePrisonSystem) works through its queue of crafts.
using System.Runtime.CompilerServices;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM
{
    internal static class Stations
    {
        public const string PrisonerPrefabName = "CHAR_Undead_Drowned";
        public const float StationSpacing = 4f;
        public const float UseReach = 25f;

        // One instance of each station prefab in a row from the given place.
        public static void Place(World world, float3 from)
        {
            EntityManager em = world.EntityManager;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            int index = 0;
            foreach ((string name, int guid, GameContent.PrefabKind kind) in GameContent.Content.Prefabs)
            {
                if (kind != GameContent.PrefabKind.Station || !prefabs._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(guid), out Entity prefab))
                    continue;
                Entity station = em.Instantiate(prefab);
                Save.Place(em, station, from + new float3(StationSpacing * index++, 0, 0));
                if (em.HasComponent<RefinementstationRecipesBuffer>(station))
                {
                    Entity input = Inventories.Create(em), output = Inventories.Create(em);
                    em.AddComponentData(station, new Refinementstation
                    {
                        InputInventoryEntity = new NetworkedEntity { _Entity = input },
                        OutputInventoryEntity = new NetworkedEntity { _Entity = output },
                    });
                    DynamicBuffer<InventoryInstanceElement> inventories = em.AddBuffer<InventoryInstanceElement>(station);
                    inventories.Add(new InventoryInstanceElement { ExternalInventoryEntity = input });
                    inventories.Add(new InventoryInstanceElement { ExternalInventoryEntity = output });
                }
                if (em.HasComponent<PrisonCell>(station))
                    Imprison(world, station);
            }
        }

        private static void Imprison(World world, Entity cell)
        {
            EntityManager em = world.EntityManager;
            PrefabGUID guid = default;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (!prefabs._PrefabLookupMap.TryGetPrefabGuidWithName(PrisonerPrefabName, ref guid) || !prefabs._PrefabGuidToEntityMap.TryGetValue(guid, out Entity prefab))
                return;
            Entity prisoner = em.Instantiate(prefab);
            Save.Place(em, prisoner, em.GetComponentData<Translation>(cell).Value);
            em.AddComponentData(prisoner, new Torture());
            em.AddComponentData(prisoner, new Imprisoned { PrisonCellEntity = cell });
            em.SetComponentData(cell, new PrisonCell { ImprisonedEntity = new NetworkedEntity { _Entity = prisoner } });
        }

        // The nearest station within reach that offers the recipe.
        public static Entity Offering(EntityManager em, float3 near, PrefabGUID recipe)
        {
            Entity found = Entity.Null;
            float best = UseReach;
            foreach (Entity station in em.CreateEntityQuery(ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<QueuedWorkstationCraftAction>()).ToEntityArray(Allocator.Temp))
            {
                bool offers = em.HasComponent<RefinementstationRecipesBuffer>(station)
                    ? em.GetBuffer<RefinementstationRecipesBuffer>(station).Any(r => r.RecipeGuid.Equals(recipe) && r.Unlocked && !r.Disabled)
                    : em.HasComponent<WorkstationRecipesBuffer>(station) && em.GetBuffer<WorkstationRecipesBuffer>(station).Any(r => r.RecipeGuid.Equals(recipe));
                float distance = math.distance(em.GetComponentData<Translation>(station).Value.xz, near.xz);
                if (offers && distance <= best)
                {
                    best = distance;
                    found = station;
                }
            }
            return found;
        }

        public static bool Holds(EntityManager em, Entity inventory, RecipeRequirementBuffer[] needs) =>
            needs.All(need => em.GetBuffer<InventoryBuffer>(inventory).Where(s => s.ItemType.Equals(need.Guid)).Sum(s => s.Amount) >= need.Amount);
    }

    // Refinement stations refine the first recipe they offer whose inputs lie in the input inventory.
    public class RefinementSystem_Server : SystemBase
    {
        private readonly Dictionary<Entity, float> _progress = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var gameData = World.GetExistingSystemManaged<GameDataSystem>();
            ServerGameManager game = World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
            foreach (Entity station in EntityManager.CreateEntityQuery(ComponentType.ReadWrite<Refinementstation>()).ToEntityArray(Allocator.Temp))
            {
                Refinementstation data = EntityManager.GetComponentData<Refinementstation>(station);
                Entity input = data.InputInventoryEntity.GetEntityOnServer(), output = data.OutputInventoryEntity.GetEntityOnServer();
                RecipeData recipe = default;
                RecipeRequirementBuffer[] needs = null;
                foreach (RefinementstationRecipesBuffer offered in EntityManager.GetBuffer<RefinementstationRecipesBuffer>(station).ToArray())
                {
                    if (!offered.Unlocked || offered.Disabled || !gameData.RecipeHashLookupMap.TryGetValue(offered.RecipeGuid, out RecipeData candidate))
                        continue;
                    RecipeRequirementBuffer[] candidateNeeds = EntityManager.GetBuffer<RecipeRequirementBuffer>(candidate.Entity).ToArray();
                    if (Stations.Holds(EntityManager, input, candidateNeeds))
                    {
                        (recipe, needs) = (candidate, candidateNeeds);
                        break;
                    }
                }
                data.CurrentRecipeGuid = needs == null ? default : recipe.Guid;
                EntityManager.SetComponentData(station, data);
                if (needs == null)
                {
                    _progress.Remove(station);
                    continue;
                }
                float progress = _progress.GetValueOrDefault(station) + World.Time.DeltaTime;
                if (progress >= recipe.CraftDuration)
                {
                    foreach (RecipeRequirementBuffer need in needs)
                        game.TryRemoveInventoryItem(input, need.Guid, need.Amount);
                    foreach (RecipeOutputBuffer made in EntityManager.GetBuffer<RecipeOutputBuffer>(recipe.Entity).ToArray())
                        game.TryAddInventoryItem(output, made.Guid, made.Amount);
                    progress = 0;
                }
                _progress[station] = progress;
            }
        }
    }

    // Workstations (not the prison cell, which feeds its prisoner) finish the first craft of their queue after the
    // recipe's duration and give what it makes to the user who asked for it.
    public class WorkstationSystem_Server : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var gameData = World.GetExistingSystemManaged<GameDataSystem>();
            ServerGameManager game = World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
            foreach (Entity station in EntityManager.CreateEntityQuery(ComponentType.ReadWrite<QueuedWorkstationCraftAction>(), ComponentType.ReadOnly<WorkstationRecipesBuffer>()).ToEntityArray(Allocator.Temp))
            {
                DynamicBuffer<QueuedWorkstationCraftAction> queue = EntityManager.GetBuffer<QueuedWorkstationCraftAction>(station);
                if (queue.Length == 0 || EntityManager.HasComponent<PrisonCell>(station))
                    continue;
                QueuedWorkstationCraftAction craft = queue[0];
                craft.ProgressTime += World.Time.DeltaTime;
                if (!gameData.RecipeHashLookupMap.TryGetValue(craft.RecipeGuid, out RecipeData recipe) || craft.ProgressTime < recipe.CraftDuration)
                {
                    queue[0] = craft;
                    continue;
                }
                queue.RemoveAt(0);
                Entity user = craft.InitiateUser;
                if (!EntityManager.Exists(user))
                    continue;
                Entity character = EntityManager.GetComponentData<User>(user).LocalCharacter.GetEntityOnServer();
                foreach (RecipeOutputBuffer made in EntityManager.GetBuffer<RecipeOutputBuffer>(recipe.Entity).ToArray())
                    game.TryAddInventoryItem(character, made.Guid, made.Amount);
            }
        }
    }

    public static partial class PlayerActions
    {
        // Uses the recipe at the nearest station that offers it: its inputs leave the character's inventory, and either
        // go into a refinement station's input inventory or queue the craft (a prison cell feeds its prisoner with it).
        // Null when done, otherwise why not.
        public static string UseStation(World world, Entity character, string recipeName)
        {
            EntityManager em = world.EntityManager;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            PrefabGUID guid = default;
            if (!prefabs._PrefabLookupMap.TryGetPrefabGuidWithName(recipeName, ref guid)
                || !world.GetExistingSystemManaged<GameDataSystem>().RecipeHashLookupMap.TryGetValue(guid, out RecipeData recipe))
                return "no such recipe";
            Entity station = Stations.Offering(em, em.GetComponentData<Translation>(character).Value, guid);
            if (station == Entity.Null)
                return "no station offering it nearby";
            RecipeRequirementBuffer[] needs = em.GetBuffer<RecipeRequirementBuffer>(recipe.Entity).ToArray();
            if (!Inventories.TryGet(em, character, out Entity bags) || !Stations.Holds(em, bags, needs))
                return "missing what it takes";
            ServerGameManager game = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
            foreach (RecipeRequirementBuffer need in needs)
                game.TryRemoveInventoryItem(character, need.Guid, need.Amount);
            if (em.HasComponent<Refinementstation>(station))
            {
                Entity input = em.GetComponentData<Refinementstation>(station).InputInventoryEntity.GetEntityOnServer();
                foreach (RecipeRequirementBuffer need in needs)
                    game.TryAddInventoryItem(input, need.Guid, need.Amount);
                return null;
            }
            em.GetBuffer<QueuedWorkstationCraftAction>(station).Add(new QueuedWorkstationCraftAction
            {
                RecipeGuid = guid,
                InitiateUser = em.GetComponentData<PlayerCharacter>(character).UserEntity,
            });
            return null;
        }
    }
}
