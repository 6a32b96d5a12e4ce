// Stand-in for V Rising's gameplay systems on the server (buffs, abilities, the fishing cast, prisons, stat changes,
// the day and night cycle, a consumable used, a V Blood defeated), game code that cannot be had here. Each system's
// OnUpdate does the game's part of the frame; a buff is spawned with SpawnTag, seen once by
// BuffSystem_Spawn_Server._Query, and ages until its LifeTime.
using System.Runtime.CompilerServices;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM
{
    /// <summary>
    /// Runs server gameplay as entity-component code, step by step. Buff instances are made from
    /// prefabs and listed in the bearer's BuffBuffer, and Apply reuses a listed instance after
    /// resetting its Age. Fishing keeps its state in FishingCastState on the target buff:
    /// FishingSystem_Server ticks move it on, and AbilityRunScriptsSystem passes draw casts to
    /// Fishing.OnDrawCast. A travel buff that has aged long enough rolls DropTables.Drop into its
    /// owner's inventory. UpdatePrisonSystem makes StatChangeEvent entities, and StatChangeSystem
    /// applies and destroys them. Fishing, drop rolls and prison feeding all draw from
    /// Fishing.Random.
    /// </summary>
    internal static class Buffs
    {
        // Applies the buff prefab to the target, owned by the owner; a target that has it already gets it refreshed.
        public static Entity Apply(World world, PrefabGUID buff, Entity target, Entity owner)
        {
            EntityManager em = world.EntityManager;
            if (em.HasComponent<BuffBuffer>(target))
                foreach (BuffBuffer held in em.GetBuffer<BuffBuffer>(target))
                    if (held.PrefabGuid.Equals(buff) && em.Exists(held.Entity))
                    {
                        em.SetComponentData(held.Entity, new Age());
                        return held.Entity;
                    }
            return Spawn(world, buff, target, owner);
        }

        // A new instance of the buff prefab on the target, in the target's buff list.
        public static Entity Spawn(World world, PrefabGUID buff, Entity target, Entity owner)
        {
            EntityManager em = world.EntityManager;
            if (!world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(buff, out Entity prefab))
                return Entity.Null;
            Entity instance = em.Instantiate(prefab);
            if (!em.HasComponent<Buff>(instance))
                em.AddComponent(instance, ComponentType.ReadWrite<Buff>());
            if (!em.HasComponent<EntityOwner>(instance))
                em.AddComponent(instance, ComponentType.ReadWrite<EntityOwner>());
            if (!em.HasComponent<Age>(instance))
                em.AddComponent(instance, ComponentType.ReadWrite<Age>());
            em.SetComponentData(instance, new Buff { Target = target, BuffType = buff });
            em.SetComponentData(instance, new EntityOwner { Owner = owner });
            em.SetComponentData(instance, new Age());
            em.AddComponent(instance, ComponentType.ReadWrite<SpawnTag>());
            if (!em.HasComponent<BuffBuffer>(target))
                em.AddBuffer<BuffBuffer>(target);
            em.GetBuffer<BuffBuffer>(target).Add(new BuffBuffer { Entity = instance, PrefabGuid = buff });
            return instance;
        }

        // Takes a buff out of its bearer's buff list.
        public static void Forget(EntityManager em, Entity buff)
        {
            if (!em.HasComponent<Buff>(buff))
                return;
            Entity target = em.GetComponentData<Buff>(buff).Target;
            if (!em.Exists(target) || !em.HasComponent<BuffBuffer>(target))
                return;
            DynamicBuffer<BuffBuffer> held = em.GetBuffer<BuffBuffer>(target);
            for (int i = held.Length - 1; i >= 0; i--)
                if (held[i].Entity.Equals(buff))
                    held.RemoveAt(i);
        }

        public static Entity Find(EntityManager em, Entity target, PrefabGUID buff)
        {
            if (em.Exists(target) && em.HasComponent<BuffBuffer>(target))
                foreach (BuffBuffer held in em.GetBuffer<BuffBuffer>(target))
                    if (held.PrefabGuid.Equals(buff) && em.Exists(held.Entity))
                        return held.Entity;
            return Entity.Null;
        }
    }

    public class BuffSystem_Spawn_Server : SystemBase
    {
        public EntityQuery _Query;

        public override void OnCreate() => _Query = GetEntityQuery(ComponentType.ReadOnly<Buff>(), ComponentType.ReadOnly<SpawnTag>());

        // The buffs spawned since the last update are spawned now: they lose their spawn tag.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (Entity buff in _Query.ToEntityArray(Allocator.Temp))
                EntityManager.RemoveComponent(buff, ComponentType.ReadWrite<SpawnTag>());
        }
    }

    // Buffs age; one whose LifeTime is over is destroyed, one whose bearer is gone too. Buff lists forget destroyed buffs.
    public class BuffSystem_Lifetime_Server : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            float delta = World.Time.DeltaTime;
            foreach (Entity buff in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Buff>(), ComponentType.ReadWrite<Age>()).ToEntityArray(Allocator.Temp))
            {
                Age age = EntityManager.GetComponentData<Age>(buff);
                age.Value += delta;
                EntityManager.SetComponentData(buff, age);
                bool over = EntityManager.HasComponent<LifeTime>(buff) && EntityManager.GetComponentData<LifeTime>(buff).Duration > 0
                    && age.Value >= EntityManager.GetComponentData<LifeTime>(buff).Duration;
                if (over || !EntityManager.Exists(EntityManager.GetComponentData<Buff>(buff).Target))
                    DestroyUtility.Destroy(EntityManager, buff);
            }
            foreach (Entity bearer in EntityManager.CreateEntityQuery(ComponentType.ReadWrite<BuffBuffer>()).ToEntityArray(Allocator.Temp))
            {
                DynamicBuffer<BuffBuffer> held = EntityManager.GetBuffer<BuffBuffer>(bearer);
                for (int i = held.Length - 1; i >= 0; i--)
                    if (!EntityManager.Exists(held[i].Entity))
                        held.RemoveAt(i);
            }
        }
    }

    public class AbilityRunScriptsSystem : SystemBase
    {
        public EntityQuery _OnCastStartedQuery;

        public override void OnCreate() => _OnCastStartedQuery = GetEntityQuery(ComponentType.ReadOnly<AbilityCastStartedEvent>());

        // Runs the scripts of the casts started this frame (the fishing draw cast among them), then ends the events.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (Entity started in _OnCastStartedQuery.ToEntityArray(Allocator.Temp))
            {
                AbilityCastStartedEvent cast = EntityManager.GetComponentData<AbilityCastStartedEvent>(started);
                if (EntityManager.Exists(cast.Ability) && EntityManager.GetComponentData<PrefabGUID>(cast.Ability).Equals(Fishing.DrawCast))
                    Fishing.OnDrawCast(World, cast.Character);
                if (EntityManager.Exists(cast.Ability))
                    EntityManager.DestroyEntity(cast.Ability);
                EntityManager.DestroyEntity(started);
            }
        }
    }

    // The fishing cast: the state the game keeps on a cast's target buff.
    public struct FishingCastState : IComponentData
    {
        public double NextTick;
        public double ReadyUntil;
        public int Stage;
    }

    // The game's fishing: a cast at a spot puts the target buff on it; each tick the buff rolls its chance for a bite
    // (the ready buff); the draw cast after a bite pulls the fish in (the travel buff), whose arrival drops the loot of
    // its drop tables for the trigger OnGameplayEvent. A draw cast before the bite, or none within the ready window,
    // ends the cast.
    public class FishingSystem_Server : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            double now = World.Time.ElapsedTime;
            foreach (Entity cast in EntityManager.CreateEntityQuery(ComponentType.ReadWrite<FishingCastState>()).ToEntityArray(Allocator.Temp))
            {
                FishingCastState state = EntityManager.GetComponentData<FishingCastState>(cast);
                Buff buff = EntityManager.GetComponentData<Buff>(cast);
                Entity owner = EntityManager.GetComponentData<EntityOwner>(cast).Owner;
                if (state.Stage == Fishing.Waiting && now >= state.NextTick)
                {
                    var chance = EntityManager.GetComponentData<Script_CreateGameplayEventOnTickRandomChance_DataServer>(cast);
                    state.NextTick = now + Fishing.TickSeconds;
                    if (Fishing.Random.NextDouble() < chance.EventTriggerChance)
                    {
                        Buffs.Spawn(World, Fishing.ReadyBuff, buff.Target, owner);
                        state.Stage = Fishing.Bitten;
                        state.ReadyUntil = now + Fishing.ReadySeconds;
                    }
                    else
                    {
                        chance.EventTriggerChance += chance.EventTriggerChanceIncreasePerTry;
                        EntityManager.SetComponentData(cast, chance);
                    }
                    EntityManager.SetComponentData(cast, state);
                }
                else if (state.Stage == Fishing.Bitten && now > state.ReadyUntil)
                {
                    Fishing.End(World, cast);
                }
            }

            foreach (Entity travel in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Buff>(), ComponentType.ReadOnly<DropFromTablesOnGameplayEvent>()).ToEntityArray(Allocator.Temp))
            {
                if (EntityManager.GetComponentData<Age>(travel).Value < Fishing.TravelSeconds)
                    continue;
                Entity owner = EntityManager.GetComponentData<EntityOwner>(travel).Owner;
                foreach (DropFromTablesOnGameplayEvent drop in EntityManager.GetBuffer<DropFromTablesOnGameplayEvent>(travel).ToArray())
                    if (drop.DropTrigger == DropTriggerType.OnGameplayEvent)
                        DropTables.Drop(World, drop.DropTableGuid, owner);
                Entity spot = EntityManager.GetComponentData<Buff>(travel).Target;
                Entity cast = Buffs.Find(EntityManager, spot, Fishing.TargetBuff);
                DestroyUtility.Destroy(EntityManager, travel);
                if (cast != Entity.Null)
                    Fishing.End(World, cast);
                // The fish is out: the spot is used up and goes.
                if (EntityManager.Exists(spot))
                    DestroyUtility.Destroy(EntityManager, spot);
            }
        }
    }

    public static class Fishing
    {
        public static readonly PrefabGUID PoleBuff = new(1697379100);
        public static readonly PrefabGUID TargetBuff = new(-272166760);
        public static readonly PrefabGUID ReadyBuff = new(1753229314);
        public static readonly PrefabGUID DrawCast = new(-849143290);
        public static readonly PrefabGUID TravelBuff = new(-1130746976);
        public const string SpotPrefabName = "Char_Fish_General";
        public const string VanillaLootGroup = "DG_Mission_Fishing_T01";

        public const float VanillaBiteChance = 0.1f;
        public const float VanillaBiteChanceIncrease = 0.05f;
        public const double TickSeconds = 1;
        public const double ReadySeconds = 3;
        public const float TravelSeconds = 0.5f;
        public const float CastReach = 8f;
        internal const int Waiting = 0, Bitten = 1, Reeling = 2;

        internal static readonly System.Random Random = new();

        // Where the world's fishing spots are (the instances, not the prefab).
        public static List<float3> SpotPositions(World world)
        {
            EntityManager em = world.EntityManager;
            var spots = new List<float3>();
            PrefabGUID spotGuid = default;
            if (!world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.TryGetPrefabGuidWithName(SpotPrefabName, ref spotGuid))
                return spots;
            foreach (Entity e in em.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<UnitRespawnTime>()).ToEntityArray(Allocator.Temp))
                if (em.GetComponentData<PrefabGUID>(e).Equals(spotGuid))
                    spots.Add(em.GetComponentData<Translation>(e).Value);
            return spots;
        }

        // Casts at the fishing spot nearest the character's aim; false when there is none within reach or no pole in hand.
        internal static bool Cast(World world, Entity character)
        {
            EntityManager em = world.EntityManager;
            if (Buffs.Find(em, character, PoleBuff) == Entity.Null)
                return false;
            float3 aim = em.GetComponentData<EntityInput>(character).AimPosition;
            Entity spot = Entity.Null;
            float best = CastReach;
            foreach (Entity e in em.CreateEntityQuery(ComponentType.ReadOnly<UnitRespawnTime>(), ComponentType.ReadOnly<Translation>()).ToEntityArray(Allocator.Temp))
            {
                float distance = math.distance(em.GetComponentData<Translation>(e).Value.xz, aim.xz);
                if (distance <= best)
                {
                    best = distance;
                    spot = e;
                }
            }
            if (spot == Entity.Null)
                return false;
            Entity previous = CastOf(em, character);
            if (previous != Entity.Null)
                End(world, previous);
            Entity cast = Buffs.Spawn(world, TargetBuff, spot, character);
            em.AddComponentData(cast, new FishingCastState { NextTick = world.Time.ElapsedTime + TickSeconds, Stage = Waiting });
            return true;
        }

        // The character's cast in progress (its target buff), or Entity.Null.
        internal static Entity CastOf(EntityManager em, Entity character)
        {
            foreach (Entity cast in em.CreateEntityQuery(ComponentType.ReadOnly<FishingCastState>()).ToEntityArray(Allocator.Temp))
                if (em.GetComponentData<EntityOwner>(cast).Owner.Equals(character))
                    return cast;
            return Entity.Null;
        }

        internal static void OnDrawCast(World world, Entity character)
        {
            EntityManager em = world.EntityManager;
            Entity cast = CastOf(em, character);
            if (cast == Entity.Null)
                return;
            FishingCastState state = em.GetComponentData<FishingCastState>(cast);
            if (state.Stage != Bitten)
            {
                End(world, cast);
                return;
            }
            Entity spot = em.GetComponentData<Buff>(cast).Target;
            DestroyUtility.Destroy(em, Buffs.Find(em, spot, ReadyBuff));
            Buffs.Spawn(world, TravelBuff, spot, character);
            state.Stage = Reeling;
            em.SetComponentData(cast, state);
        }

        // The cast is over: its target buff and a ready buff left on the spot go.
        internal static void End(World world, Entity cast)
        {
            EntityManager em = world.EntityManager;
            Entity spot = em.GetComponentData<Buff>(cast).Target;
            Entity ready = Buffs.Find(em, spot, ReadyBuff);
            if (ready != Entity.Null && em.GetComponentData<EntityOwner>(ready).Owner.Equals(em.GetComponentData<EntityOwner>(cast).Owner))
                DestroyUtility.Destroy(em, ready);
            DestroyUtility.Destroy(em, cast);
        }
    }

    public static partial class PlayerActions
    {
        // Uses one of a consumable the character carries: its ability group starts the cast, the cast spawns the
        // activation, and the activation puts its buff on the character. False without the item or an ability to use.
        public static bool UseItem(World world, Entity character, string itemName)
        {
            EntityManager em = world.EntityManager;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            PrefabGUID item = default;
            if (!prefabs._PrefabLookupMap.TryGetPrefabGuidWithName(itemName, ref item) || !prefabs._PrefabGuidToEntityMap.TryGetValue(item, out Entity prefab)
                || !em.HasComponent<CastAbilityOnConsume>(prefab)
                || !prefabs._PrefabGuidToEntityMap.TryGetValue(em.GetComponentData<CastAbilityOnConsume>(prefab).AbilityGroupGuid, out Entity group)
                || !em.HasComponent<AbilityGroupStartAbilitiesBuffer>(group)
                || !prefabs._PrefabGuidToEntityMap.TryGetValue(em.GetBuffer<AbilityGroupStartAbilitiesBuffer>(group)[0].PrefabGUID, out Entity cast)
                || !em.HasComponent<AbilitySpawnPrefabOnCast>(cast)
                || !prefabs._PrefabGuidToEntityMap.TryGetValue(em.GetBuffer<AbilitySpawnPrefabOnCast>(cast)[0].SpawnPrefab, out Entity activate)
                || !em.HasComponent<ApplyBuffOnGameplayEvent>(activate)
                || !world.GetExistingSystemManaged<Scripting.ServerScriptMapper>().GetServerGameManager().TryRemoveInventoryItem(character, item, 1))
                return false;
            Buffs.Apply(world, em.GetBuffer<ApplyBuffOnGameplayEvent>(activate)[0].Buff0, character, character);
            return true;
        }

        // Defeats the V Blood unit of that prefab: the kill is recorded in the player's progression as the V Blood's own
        // tech, the first of its VBloodUnlockTechBuffer (what mods add comes after). False for no such V Blood.
        public static bool DefeatVBlood(World world, Entity character, string unitName)
        {
            EntityManager em = world.EntityManager;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            PrefabGUID unit = default;
            if (!prefabs._PrefabLookupMap.TryGetPrefabGuidWithName(unitName, ref unit) || !prefabs._PrefabGuidToEntityMap.TryGetValue(unit, out Entity prefab)
                || !em.HasComponent<VBloodUnlockTechBuffer>(prefab))
                return false;
            PrefabGUID tech = em.GetBuffer<VBloodUnlockTechBuffer>(prefab)[0].Guid;
            Entity user = em.GetComponentData<PlayerCharacter>(character).UserEntity;
            DynamicBuffer<UnlockedProgressionElement> known = em.GetBuffer<UnlockedProgressionElement>(em.GetComponentData<ProgressionMapper>(user).ProgressionEntity.GetEntityOnServer());
            if (!known.Any(entry => entry.UnlockedPrefab.Equals(tech)))
                known.Add(new UnlockedProgressionElement { UnlockedPrefab = tech });
            return true;
        }
    }

    internal static class DropTables
    {
        // Rolls the drop group (nested groups rolled in turn) and gives the item to the receiver's inventory.
        public static void Drop(World world, PrefabGUID group, Entity receiver)
        {
            EntityManager em = world.EntityManager;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            for (int depth = 0; depth < 8; depth++)
            {
                if (!prefabs._PrefabGuidToEntityMap.TryGetValue(group, out Entity groupEntity) || !em.HasComponent<ItemDataDropGroupBuffer>(groupEntity))
                    return;
                ItemDataDropGroupBuffer[] rows = em.GetBuffer<ItemDataDropGroupBuffer>(groupEntity).ToArray();
                float total = rows.Sum(r => r.Weight);
                if (total <= 0)
                    return;
                double roll = Fishing.Random.NextDouble() * total;
                ItemDataDropGroupBuffer picked = rows[^1];
                foreach (ItemDataDropGroupBuffer row in rows)
                {
                    if (roll < row.Weight)
                    {
                        picked = row;
                        break;
                    }
                    roll -= row.Weight;
                }
                if (picked.Type == DropItemType.DropTable)
                {
                    group = picked.DropItemPrefab;
                    continue;
                }
                if (picked.Type == DropItemType.Item)
                    world.GetExistingSystemManaged<Scripting.ServerScriptMapper>().GetServerGameManager().TryAddInventoryItem(receiver, picked.DropItemPrefab, picked.Quantity);
                return;
            }
        }
    }

    public class UpdatePrisonSystem : SystemBase
    {
        public const float MiseryPerSecond = 0.01f;
        public const float DrainSeconds = 10f;
        public const float DrainHealth = -5f;

        private double _nextDrain;

        // Prisoners grow in misery and lose health now and then; a queued feeding runs for its recipe's duration and then
        // gives the prisoner what the fed item does (health, less misery, blood quality).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            float delta = World.Time.DeltaTime;
            bool drain = World.Time.ElapsedTime >= _nextDrain;
            if (drain)
                _nextDrain = World.Time.ElapsedTime + DrainSeconds;
            foreach (Entity cell in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PrisonCell>(), ComponentType.ReadOnly<Prisonstation>()).ToEntityArray(Allocator.Temp))
            {
                Entity prisoner = EntityManager.GetComponentData<PrisonCell>(cell).ImprisonedEntity.GetEntityOnServer();
                if (!EntityManager.Exists(prisoner) || !EntityManager.HasComponent<Health>(prisoner))
                    continue;
                if (EntityManager.HasComponent<Torture>(prisoner))
                {
                    Torture torture = EntityManager.GetComponentData<Torture>(prisoner);
                    torture.TortureModifier = Math.Min(1f, torture.TortureModifier + MiseryPerSecond * delta);
                    EntityManager.SetComponentData(prisoner, torture);
                }
                if (drain)
                {
                    Entity change = EntityManager.CreateEntity();
                    EntityManager.AddComponentData(change, new StatChangeEvent
                    {
                        Entity = prisoner, Reason = StatChangeReason.PrisonCell, StatType = StatType.Health, Change = DrainHealth, OriginalChange = DrainHealth,
                    });
                }
                if (EntityManager.HasComponent<QueuedWorkstationCraftAction>(cell) && EntityManager.GetBufferLength(cell, ComponentType.ReadOnly<QueuedWorkstationCraftAction>().TypeIndex) > 0)
                    Feed(cell, prisoner, delta);
            }
        }

        private void Feed(Entity cell, Entity prisoner, float delta)
        {
            DynamicBuffer<QueuedWorkstationCraftAction> queue = EntityManager.GetBuffer<QueuedWorkstationCraftAction>(cell);
            QueuedWorkstationCraftAction craft = queue[0];
            craft.ProgressTime += delta;
            var gameData = World.GetExistingSystemManaged<GameDataSystem>();
            if (!gameData.RecipeHashLookupMap.TryGetValue(craft.RecipeGuid, out RecipeData recipe) || craft.ProgressTime < recipe.CraftDuration)
            {
                queue[0] = craft;
                return;
            }
            queue.RemoveAt(0);
            var prefabs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            foreach (RecipeOutputBuffer output in EntityManager.GetBuffer<RecipeOutputBuffer>(recipe.Entity).ToArray())
            {
                if (!prefabs._PrefabGuidToEntityMap.TryGetValue(output.Guid, out Entity item) || !EntityManager.HasComponent<FeedPrisoner>(item))
                    continue;
                FeedPrisoner feed = EntityManager.GetComponentData<FeedPrisoner>(item);
                Health health = EntityManager.GetComponentData<Health>(prisoner);
                health.Value = Math.Min(health.MaxHealth._Value, health.Value + Between(feed.RecoverHealth_Min, feed.RecoverHealth_Max));
                EntityManager.SetComponentData(prisoner, health);
                if (EntityManager.HasComponent<Torture>(prisoner))
                {
                    Torture torture = EntityManager.GetComponentData<Torture>(prisoner);
                    torture.TortureModifier = Math.Max(0f, torture.TortureModifier - Between(feed.RecoverMisery_Min, feed.RecoverMisery_Max) / 100f);
                    EntityManager.SetComponentData(prisoner, torture);
                }
                if (EntityManager.HasComponent<BloodConsumeSource>(prisoner))
                {
                    BloodConsumeSource blood = EntityManager.GetComponentData<BloodConsumeSource>(prisoner);
                    blood.BloodQuality = Math.Clamp(blood.BloodQuality + Between(feed.AlterBloodQuality_Min, feed.AlterBloodQuality_Max) * 100f, 0f, 100f);
                    EntityManager.SetComponentData(prisoner, blood);
                }
            }
        }

        private static float Between(float min, float max) => min + (float)Fishing.Random.NextDouble() * (max - min);
    }

    // Networked entities made this frame (instances of a prefab with a NetworkId of 0) get a network id of their own.
    public class NetworkIdSystem_Server : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (Entity e in EntityManager.CreateEntityQuery(ComponentType.ReadWrite<NetworkId>()).ToEntityArray(Allocator.Temp))
                if (EntityManager.GetComponentData<NetworkId>(e).Normal == 0)
                    EntityManager.SetComponentData(e, NetworkIds.Next());
        }
    }

    public class DayNightCycleSystem : SystemBase
    {
        public const float DayDurationInSeconds = 1200f;
        public const int BloodMoonFrequency = 7;

        // The clock moves with the world's time; the last third of a day is night; a passed Blood Moon day moves on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var builder = new EntityQueryBuilder(Allocator.Temp).AddAll(ComponentType.ReadWrite<DayNightCycle>()).WithOptions(EntityQueryOptions.IncludeSystems);
            foreach (Entity holder in EntityManager.CreateEntityQuery(ref builder).ToEntityArray(Allocator.Temp))
            {
                DayNightCycle clock = EntityManager.GetComponentData<DayNightCycle>(holder);
                clock.TimeSinceStart += World.Time.DeltaTime;
                double dayPart = clock.TimeSinceStart % clock.DayDurationInSeconds / clock.DayDurationInSeconds;
                clock.TimeOfDay = dayPart >= 2.0 / 3 ? TimeOfDay.Night : TimeOfDay.Day;
                if (clock.TotalDays() > clock.NextBloodMoonDay)
                    clock.NextBloodMoonDay += clock.BloodMoonFrequency;
                EntityManager.SetComponentData(holder, clock);
            }
        }
    }
}

namespace ProjectM.Gameplay.Systems
{
    public class StatChangeSystem : SystemBase
    {
        public EntityQuery _Query;

        public override void OnCreate() => _Query = GetEntityQuery(ComponentType.ReadOnly<StatChangeEvent>());

        // Each stat change event changes its entity's health, then ends.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (Entity change in _Query.ToEntityArray(Allocator.Temp))
            {
                StatChangeEvent evt = EntityManager.GetComponentData<StatChangeEvent>(change);
                if (evt.StatType == StatType.Health && EntityManager.Exists(evt.Entity) && EntityManager.HasComponent<Health>(evt.Entity))
                {
                    Health health = EntityManager.GetComponentData<Health>(evt.Entity);
                    health.Value = Math.Clamp(health.Value + evt.Change, 0f, health.MaxHealth._Value);
                    health.IsDead = health.Value <= 0f;
                    EntityManager.SetComponentData(evt.Entity, health);
                    // A unit that dies is gone; a player's character stays, dead.
                    if (health.IsDead && !EntityManager.HasComponent<PlayerCharacter>(evt.Entity))
                        DestroyUtility.Destroy(EntityManager, evt.Entity, DestroyDebugReason.Death);
                }
                EntityManager.DestroyEntity(change);
            }
        }
    }
}
