// Stand-in for V Rising's server services (ProjectM.Scripting.ServerScriptMapper/ServerGameManager, InventoryUtilities,
// DestroyUtility, DebugEventsSystem), game code that cannot be had here: inventories of item slots, the game clock,
// buffs applied and entities destroyed as the game does it.
using ProjectM.Network;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    public enum AddItemResult
    {
        Success_Complete,
        Success_Partial,
        Failed_InventoryFull,
        Failed_InvalidItem,
        Failed_NoInventory,
    }

    public struct AddItemResponse
    {
        public bool Success;
        public AddItemResult Result;
        public int Slot;
        public int RemainingAmount;
    }
}

namespace ProjectM.Scripting
{
    public class ServerScriptMapper : SystemBase
    {
        private ServerGameManager _gameManager;

        public override void OnCreate() => _gameManager = new ServerGameManager(World);

        public ServerGameManager GetServerGameManager() => _gameManager;
    }

    public class ServerGameManager
    {
        private readonly World _world;

        internal ServerGameManager(World world)
        {
            _world = world;
            TileWorld = new TileWorld(world);
        }

        // Seconds since the server's world began.
        public double ServerTime => _world.Time.ElapsedTime;

        public TileWorld TileWorld { get; }

        internal World World => _world;

        // Adds the items to the inventory of a character (its main inventory) or of an inventory entity: first onto
        // stacks of the same item, then into empty slots. Only items of the game's item table can be held.
        public AddItemResponse TryAddInventoryItem(Entity target, PrefabGUID item, int amount)
        {
            EntityManager em = _world.EntityManager;
            if (!Inventories.TryGet(em, target, out Entity inventory))
                return new AddItemResponse { Result = AddItemResult.Failed_NoInventory, Slot = -1, RemainingAmount = amount };
            GameDataSystem gameData = _world.GetExistingSystemManaged<GameDataSystem>();
            if (!gameData.ItemHashLookupMap.TryGetValue(item, out ItemData data) || !Inventories.InItemTable(em, item))
                return new AddItemResponse { Result = AddItemResult.Failed_InvalidItem, Slot = -1, RemainingAmount = amount };

            DynamicBuffer<InventoryBuffer> slots = em.GetBuffer<InventoryBuffer>(inventory);
            int remaining = amount, firstSlot = -1;
            for (int pass = 0; pass < 2 && remaining > 0; pass++)
            {
                for (int i = 0; i < slots.Length && remaining > 0; i++)
                {
                    InventoryBuffer slot = slots[i];
                    bool fits = pass == 0 ? slot.ItemType.Equals(item) && slot.Amount > 0 : slot.Amount == 0;
                    if (!fits || slot.Amount >= data.MaxAmount)
                        continue;
                    int put = Math.Min(remaining, data.MaxAmount - slot.Amount);
                    slot.ItemType = item;
                    slot.Amount += put;
                    slots[i] = slot;
                    remaining -= put;
                    if (firstSlot < 0)
                        firstSlot = i;
                }
            }
            return new AddItemResponse
            {
                Success = remaining < amount,
                Result = remaining == 0 ? AddItemResult.Success_Complete : remaining < amount ? AddItemResult.Success_Partial : AddItemResult.Failed_InventoryFull,
                Slot = firstSlot,
                RemainingAmount = remaining,
            };
        }

        // Takes the amount from the character's inventory if it holds that many; false (and nothing taken) otherwise.
        public bool TryRemoveInventoryItem(Entity target, PrefabGUID item, int amount)
        {
            EntityManager em = _world.EntityManager;
            if (!Inventories.TryGet(em, target, out Entity inventory))
                return false;
            DynamicBuffer<InventoryBuffer> slots = em.GetBuffer<InventoryBuffer>(inventory);
            if (slots.Where(s => s.ItemType.Equals(item)).Sum(s => s.Amount) < amount)
                return false;
            for (int i = slots.Length - 1; i >= 0 && amount > 0; i--)
            {
                InventoryBuffer slot = slots[i];
                if (!slot.ItemType.Equals(item) || slot.Amount == 0)
                    continue;
                int take = Math.Min(amount, slot.Amount);
                slot.Amount -= take;
                amount -= take;
                if (slot.Amount == 0)
                    slot.ItemType = default;
                slots[i] = slot;
            }
            return true;
        }
    }
}

namespace ProjectM
{
    using ProjectM.Scripting;

    internal static class Inventories
    {
        public const int Slots = 36;

        // An inventory entity of item slots.
        public static Entity Create(EntityManager em, int slots = Slots)
        {
            Entity inventory = em.CreateEntity();
            DynamicBuffer<InventoryBuffer> buffer = em.AddBuffer<InventoryBuffer>(inventory);
            for (int i = 0; i < slots; i++)
                buffer.Add(new InventoryBuffer());
            return inventory;
        }

        public static bool TryGet(EntityManager em, Entity target, out Entity inventory, int index = 0)
        {
            inventory = Entity.Null;
            if (!em.Exists(target))
                return false;
            if (em.HasComponent<InventoryInstanceElement>(target))
            {
                DynamicBuffer<InventoryInstanceElement> all = em.GetBuffer<InventoryInstanceElement>(target);
                if (index >= all.Length)
                    return false;
                inventory = all[index].ExternalInventoryEntity;
                return em.Exists(inventory);
            }
            if (index == 0 && em.HasComponent<InventoryBuffer>(target))
            {
                inventory = target;
                return true;
            }
            return false;
        }

        public static bool InItemTable(EntityManager em, PrefabGUID item)
        {
            var builder = new EntityQueryBuilder(Allocator.Temp).AddAll(ComponentType.ReadOnly<ItemKeyLookup>()).WithOptions(EntityQueryOptions.IncludeSystems);
            NativeArray<Entity> holders = em.CreateEntityQuery(ref builder).ToEntityArray(Allocator.Temp);
            return holders.Length > 0 && ItemTable.IndexOf(em.GetComponentData<ItemKeyLookup>(holders[0]), item) >= 0;
        }
    }

    public static class InventoryUtilities
    {
        public static bool TryGetInventoryEntity(ServerGameManager gameManager, Entity target, out Entity inventory, int inventoryIndex = 0) =>
            Inventories.TryGet(gameManager.World.EntityManager, target, out inventory, inventoryIndex);
    }

    public struct ApplyBuffDebugEvent
    {
        public PrefabGUID BuffPrefabGUID;
        public NetworkId Who;
    }

    public class DebugEventsSystem : SystemBase
    {
        // The buff prefab applied to the entity of the network id, owned by the character (refreshed when it has it).
        public void ApplyBuff(FromCharacter from, ApplyBuffDebugEvent debugEvent)
        {
            Entity who = NetworkIds.Find(EntityManager, debugEvent.Who);
            if (who != Entity.Null)
                Buffs.Apply(World, debugEvent.BuffPrefabGUID, who, from.Character);
        }

        public void UnlockAllResearch(FromCharacter from) => Unlock(from, e => EntityManager.HasComponent<RecipeData>(e), true);

        public void UnlockAllVBloods(FromCharacter from) => Unlock(from, e => EntityManager.HasComponent<TechData>(e), false);

        /// <summary>
        /// The body is empty in this stub, so nothing is completed, whereas the game's system
        /// completes the user's achievements on this call.
        /// </summary>
        public void CompleteAllAchievements(FromCharacter from) { }

        // Every prefab the filter picks goes into the user's progression (recipes or techs).
        private void Unlock(FromCharacter from, Func<Entity, bool> filter, bool recipes)
        {
            if (!EntityManager.HasComponent<ProgressionMapper>(from.User))
                return;
            Entity progression = EntityManager.GetComponentData<ProgressionMapper>(from.User).ProgressionEntity.GetEntityOnServer();
            var prefabs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            foreach (KeyValuePair<PrefabGUID, Entity> prefab in prefabs._PrefabGuidToEntityMap)
            {
                if (!filter(prefab.Value))
                    continue;
                if (recipes)
                {
                    DynamicBuffer<UnlockedRecipeElement> known = EntityManager.GetBuffer<UnlockedRecipeElement>(progression);
                    if (!known.Any(r => r.UnlockedRecipe.Equals(prefab.Key)))
                        known.Add(new UnlockedRecipeElement { UnlockedRecipe = prefab.Key, UserHasRequiredContentFlags = true });
                }
                else
                {
                    DynamicBuffer<UnlockedProgressionElement> known = EntityManager.GetBuffer<UnlockedProgressionElement>(progression);
                    if (!known.Any(r => r.UnlockedPrefab.Equals(prefab.Key)))
                        known.Add(new UnlockedProgressionElement { UnlockedPrefab = prefab.Key });
                }
            }
        }
    }

    internal static class NetworkIds
    {
        private static int _next = 1;

        public static NetworkId Next() => new() { Normal = _next++ };

        public static Entity Find(EntityManager em, NetworkId id)
        {
            foreach (Entity e in em.CreateEntityQuery(ComponentType.ReadOnly<NetworkId>()).ToEntityArray(Allocator.Temp))
                if (em.GetComponentData<NetworkId>(e).Equals(id))
                    return e;
            return Entity.Null;
        }
    }
}

namespace ProjectM.Shared
{
    public enum DestroyDebugReason
    {
        None,
        TryRemoveBuff,
        Death,
    }

    public static class DestroyUtility
    {
        // Destroys the entity as the game does: a buff leaves its bearer's buff list too.
        public static void Destroy(EntityManager entityManager, Entity entity, DestroyDebugReason reason = DestroyDebugReason.None, string extraInfo = null, int extraInfoId = 0)
        {
            if (!entityManager.Exists(entity))
                return;
            Buffs.Forget(entityManager, entity);
            entityManager.DestroyEntity(entity);
        }
    }
}
