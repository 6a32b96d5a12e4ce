// Stand-in for V Rising's server start and connections (ProjectM.ServerBootstrapSystem, LoadPersistenceSystemV2,
// SpawnTeamSystem_OnPersistenceLoad, the world regions, what each client is sent of its own character), game code that
// cannot be had here, and the host's side of the dedicated server: ServerWorld makes the "Server" world with its systems
// in the game's order and runs its frames; PlayerActions turns what a player does besides chat into what the game does.
using System.Globalization;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using ProjectM.Terrain;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM.Terrain
{
    public struct WorldRegionPolygon : IComponentData
    {
        public WorldRegionType WorldRegion;
    }

    public struct WorldRegionPolygonVertex : IBufferElementData
    {
        public float2 VertexPos;
    }

    // Every character's CurrentWorldRegion follows where it stands.
    public class WorldRegionSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (Entity character in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadWrite<CurrentWorldRegion>()).ToEntityArray(Allocator.Temp))
                EntityManager.SetComponentData(character, new CurrentWorldRegion { CurrentRegion = RegionAt(EntityManager, EntityManager.GetComponentData<Translation>(character).Value) });
        }

        public static WorldRegionType RegionAt(EntityManager em, float3 position)
        {
            foreach (Entity region in em.CreateEntityQuery(ComponentType.ReadOnly<WorldRegionPolygon>()).ToEntityArray(Allocator.Temp))
            {
                float2[] outline = em.GetBuffer<WorldRegionPolygonVertex>(region).Select(v => v.VertexPos).ToArray();
                if (Inside(outline, position.xz))
                    return em.GetComponentData<WorldRegionPolygon>(region).WorldRegion;
            }
            return WorldRegionType.None;
        }

        private static bool Inside(float2[] outline, float2 point)
        {
            bool inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
                if ((outline[i].y > point.y) != (outline[j].y > point.y)
                    && point.x < (outline[j].x - outline[i].x) * (point.y - outline[i].y) / (outline[j].y - outline[i].y) + outline[i].x)
                    inside = !inside;
            return inside;
        }
    }
}

namespace ProjectM
{
    public class ServerBootstrapSystem : SystemBase
    {
        public class ServerClient : Il2CppSystem.Object
        {
            public Entity UserEntity;
            public NetConnectionId NetConnectionId;
        }

        private ulong _nextConnection = 1;

        public readonly List<ServerClient> _ApprovedUsersLookup = new();
        public NativeParallelHashMap<NetConnectionId, int> _NetEndPointToApprovedUserIndex;

        // What reaches a player's client: (connection, sender name or null for a system message, text). The host sends it on.
        public static event Action<NetConnectionId, string, string> MessageToClient;

        // What reaches a player's client of their own character's state (SnapshotSystem_Server): (connection, line).
        public static event Action<NetConnectionId, string> StateToClient;

        public override void OnCreate() =>
            _NetEndPointToApprovedUserIndex = new NativeParallelHashMap<NetConnectionId, int>(64, Allocator.Persistent);

        // A player joins: their user (and character, the first time) is made or found again, then connected.
        public NetConnectionId ConnectUser(ulong platformId, string characterName, bool isAdmin)
        {
            int index = _ApprovedUsersLookup.FindIndex(c => EntityManager.GetComponentData<User>(c.UserEntity).PlatformId == platformId);
            if (index < 0)
            {
                _ApprovedUsersLookup.Add(new ServerClient { UserEntity = Players.Create(World, platformId, characterName, isAdmin, _ApprovedUsersLookup.Count) });
                index = _ApprovedUsersLookup.Count - 1;
            }
            var id = new NetConnectionId(_nextConnection++);
            _ApprovedUsersLookup[index].NetConnectionId = id;
            _NetEndPointToApprovedUserIndex[id] = index;
            OnUserConnected(id);
            return id;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserConnected(NetConnectionId netConnectionId)
        {
            if (!_NetEndPointToApprovedUserIndex.TryGetValue(netConnectionId, out int index))
                return;
            Entity userEntity = _ApprovedUsersLookup[index].UserEntity;
            User user = EntityManager.GetComponentData<User>(userEntity);
            user.IsConnected = true;
            EntityManager.SetComponentData(userEntity, user);
        }

        public void DisconnectUser(NetConnectionId id)
        {
            if (!_NetEndPointToApprovedUserIndex.TryGetValue(id, out int index))
                return;
            _NetEndPointToApprovedUserIndex.Remove(id);
            Entity userEntity = _ApprovedUsersLookup[index].UserEntity;
            User user = EntityManager.GetComponentData<User>(userEntity);
            user.IsConnected = false;
            EntityManager.SetComponentData(userEntity, user);
        }

        // A chat line from the player of the connection, handled by ChatMessageSystem (and what hooks into it) this frame.
        public void ReceiveChat(NetConnectionId id, string text)
        {
            Entity user = UserOf(id);
            if (user == Entity.Null)
                return;
            Entity message = EntityManager.CreateEntity();
            EntityManager.AddComponentData(message, new ChatMessageEvent { MessageText = new FixedString512Bytes(text), MessageType = ChatMessageType.Global });
            EntityManager.AddComponentData(message, new FromCharacter { User = user, Character = CharacterOf(id) });
        }

        public Entity UserOf(NetConnectionId id) =>
            _NetEndPointToApprovedUserIndex.TryGetValue(id, out int index) ? _ApprovedUsersLookup[index].UserEntity : Entity.Null;

        public Entity CharacterOf(NetConnectionId id)
        {
            Entity user = UserOf(id);
            return user == Entity.Null ? Entity.Null : EntityManager.GetComponentData<User>(user).LocalCharacter.GetEntityOnServer();
        }

        // Sends to the user's client while it is connected.
        internal void Send(Entity userEntity, string sender, string text)
        {
            foreach (ServerClient client in _ApprovedUsersLookup)
                if (client.UserEntity.Equals(userEntity) && _NetEndPointToApprovedUserIndex.ContainsKey(client.NetConnectionId))
                    MessageToClient?.Invoke(client.NetConnectionId, sender, text);
        }

        internal static void SendState(NetConnectionId connection, string line) => StateToClient?.Invoke(connection, line);
    }

    // What each connected player's client is sent of their own character, once and then as it changes: each buff put on
    // it (`buff ID PREFABGUID AGE`, again when its age starts over), each buff taken off (`unbuff ID`), and the slots of
    // its inventory (`inventory GUID:AMOUNT ...`).
    public class SnapshotSystem_Server : SystemBase
    {
        private readonly Dictionary<NetConnectionId, Dictionary<Entity, double>> _buffsSent = new(); // buff: when its age was 0
        private readonly Dictionary<NetConnectionId, string> _inventorySent = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            ServerBootstrapSystem bootstrap = World.GetExistingSystemManaged<ServerBootstrapSystem>();
            double now = World.Time.ElapsedTime;
            foreach (ServerBootstrapSystem.ServerClient client in bootstrap._ApprovedUsersLookup)
            {
                NetConnectionId id = client.NetConnectionId;
                Entity character = bootstrap.CharacterOf(id);
                if (!EntityManager.Exists(character))
                    continue;
                Dictionary<Entity, double> sent = _buffsSent.TryGetValue(id, out var known) ? known : _buffsSent[id] = new();
                var held = new HashSet<Entity>();
                foreach (BuffBuffer buff in EntityManager.GetBuffer<BuffBuffer>(character).ToArray())
                {
                    if (!EntityManager.Exists(buff.Entity))
                        continue;
                    held.Add(buff.Entity);
                    float age = EntityManager.HasComponent<Age>(buff.Entity) ? EntityManager.GetComponentData<Age>(buff.Entity).Value : 0;
                    if (sent.TryGetValue(buff.Entity, out double start) && Math.Abs(now - age - start) < 0.5)
                        continue;
                    sent[buff.Entity] = now - age;
                    ServerBootstrapSystem.SendState(id, $"buff {buff.Entity.Index}:{buff.Entity.Version} {buff.PrefabGuid.GuidHash} {age.ToString(CultureInfo.InvariantCulture)}");
                }
                foreach (Entity gone in sent.Keys.Where(buff => !held.Contains(buff)).ToList())
                {
                    sent.Remove(gone);
                    ServerBootstrapSystem.SendState(id, $"unbuff {gone.Index}:{gone.Version}");
                }
                if (!Inventories.TryGet(EntityManager, character, out Entity inventory))
                    continue;
                string slots = string.Join(" ", EntityManager.GetBuffer<InventoryBuffer>(inventory).Select(slot => $"{slot.ItemType.GuidHash}:{slot.Amount}"));
                if (_inventorySent.GetValueOrDefault(id) == slots)
                    continue;
                _inventorySent[id] = slots;
                ServerBootstrapSystem.SendState(id, "inventory " + slots);
            }
        }
    }

    internal static class Players
    {
        public const float StartHealth = 500f;
        public static readonly float3 StartOffset = new(3, 0, 0);

        // A user with their progression and map zones, and their character at the start place.
        public static Entity Create(World world, ulong platformId, string name, bool isAdmin, int index)
        {
            EntityManager em = world.EntityManager;
            Entity progression = em.CreateEntity();
            em.AddBuffer<UnlockedProgressionElement>(progression);
            em.AddBuffer<UnlockedRecipeElement>(progression);
            em.AddBuffer<UnlockedBlueprintElement>(progression);

            Entity zone = em.CreateEntity();
            DynamicBuffer<UserMapZonePackedRevealElement> pixels = em.AddBuffer<UserMapZonePackedRevealElement>(zone);
            for (int i = 0; i < 64; i++)
                pixels.Add(new UserMapZonePackedRevealElement());

            Entity user = em.CreateEntity();
            em.AddComponentData(user, NetworkIds.Next());
            em.AddComponentData(user, new ProgressionMapper { ProgressionEntity = new NetworkedEntity { _Entity = progression } });
            em.AddBuffer<UserMapZoneElement>(user).Add(new UserMapZoneElement { UserZoneEntity = new NetworkedEntity { _Entity = zone } });

            Entity character = em.CreateEntity();
            em.AddComponentData(character, new PlayerCharacter { UserEntity = user, Name = new FixedString64Bytes(name) });
            em.AddComponentData(character, NetworkIds.Next());
            em.AddComponentData(character, new Health { Value = StartHealth, MaxHealth = new ModifiableFloat { _Value = StartHealth } });
            em.AddComponentData(character, new Team { Value = 100 + index });
            em.AddComponentData(character, new TeamReference());
            em.AddComponentData(character, new FactionReference());
            em.AddComponentData(character, new EntityInput());
            em.AddComponentData(character, new Equipment());
            em.AddComponentData(character, new CurrentWorldRegion());
            em.AddComponentData(character, new TakeDamageInSun());
            em.AddComponentData(character, new BloodConsumeSource { BloodQuality = 10 });
            em.AddComponentData(character, new Translation());
            em.AddComponentData(character, new LocalTransform { Scale = 1 });
            em.AddComponentData(character, new LocalToWorld { Value = float4x4.identity });
            em.AddComponentData(character, new LastTranslation());
            em.AddBuffer<BuffBuffer>(character);
            em.AddBuffer<InventoryInstanceElement>(character).Add(new InventoryInstanceElement { ExternalInventoryEntity = Inventories.Create(em) });

            em.AddComponentData(user, new User
            {
                PlatformId = platformId,
                CharacterName = new FixedString64Bytes(name),
                IsAdmin = isAdmin,
                Index = index,
                LocalCharacter = new NetworkedEntity { _Entity = character },
            });

            // The start place: by the first of the world's fishing spots.
            List<float3> spots = Fishing.SpotPositions(world);
            float3 start = spots.Count > 0 ? spots[0] + StartOffset : float3.zero;
            PlayerActions.Move(world, character, start);
            PlayerActions.Aim(world, character, spots.Count > 0 ? spots[0] : start);
            return user;
        }
    }

    public class LoadPersistenceSystemV2 : SystemBase
    {
        public bool Loaded;

        // Loads the save once the game data is there: the world's layout (regions, fishing spots) and its singletons.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            if (Loaded || World.GetExistingSystemManaged<PrefabCollectionSystem>()?.GameDataInitialized != true)
                return;
            Save.Load(World);
            Loaded = true;
            SpawnTeamSystem_OnPersistenceLoad spawnTeams = World.GetExistingSystemManaged<SpawnTeamSystem_OnPersistenceLoad>();
            if (spawnTeams != null)
                spawnTeams.Enabled = true;
        }
    }

    public class SpawnTeamSystem_OnPersistenceLoad : SystemBase
    {
        public override void OnCreate() => Enabled = false;

        // Once after the save loaded: every unit gets a team entity for its team number.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var teams = new Dictionary<int, Entity>();
            foreach (Entity unit in EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Team>(), ComponentType.ReadWrite<TeamReference>()).ToEntityArray(Allocator.Temp))
            {
                int team = EntityManager.GetComponentData<Team>(unit).Value;
                if (!teams.TryGetValue(team, out Entity teamEntity))
                    teams[team] = teamEntity = EntityManager.CreateEntity();
                EntityManager.SetComponentData(unit, new TeamReference { Value = teamEntity });
            }
            Enabled = false;
        }
    }

    internal static class Save
    {
        public static void Load(World world)
        {
            EntityManager em = world.EntityManager;
            Entity clock = em.CreateEntity(ComponentType.ReadWrite<SystemInstance>());
            em.AddComponentData(clock, new DayNightCycle
            {
                DayDurationInSeconds = DayNightCycleSystem.DayDurationInSeconds,
                TimeSinceStart = DayNightCycleSystem.DayDurationInSeconds / 4,
                BloodMoonFrequency = DayNightCycleSystem.BloodMoonFrequency,
                NextBloodMoonDay = DayNightCycleSystem.BloodMoonFrequency,
            });
            Entity settings = em.CreateEntity();
            em.AddComponentData(settings, new SyncedServerDebugSettings());

            foreach ((string region, (float X, float Z)[] outline) in GameContent.Content.Regions)
            {
                Entity polygon = em.CreateEntity();
                em.AddComponentData(polygon, new WorldRegionPolygon { WorldRegion = Enum.Parse<WorldRegionType>(region) });
                DynamicBuffer<WorldRegionPolygonVertex> vertices = em.AddBuffer<WorldRegionPolygonVertex>(polygon);
                foreach ((float x, float z) in outline)
                    vertices.Add(new WorldRegionPolygonVertex { VertexPos = new float2(x, z) });
            }

            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            PrefabGUID spotGuid = default;
            if (prefabs._PrefabLookupMap.TryGetPrefabGuidWithName(Fishing.SpotPrefabName, ref spotGuid)
                && prefabs._PrefabGuidToEntityMap.TryGetValue(spotGuid, out Entity spotPrefab))
            {
                foreach ((float x, float y, float z) in GameContent.Content.FishingSpots)
                {
                    Entity spot = em.Instantiate(spotPrefab);
                    em.AddComponentData(spot, NetworkIds.Next());
                    Place(em, spot, new float3(x, y, z));
                }
            }

            // The castle: the stations, by the start place.
            List<float3> spots = Fishing.SpotPositions(world);
            Stations.Place(world, (spots.Count > 0 ? spots[0] : float3.zero) + Players.StartOffset + new float3(0, 0, 2 * Stations.StationSpacing));
        }

        public static void Place(EntityManager em, Entity e, float3 position)
        {
            em.SetComponentData(e, new Translation { Value = position });
            em.SetComponentData(e, new LocalTransform { Position = position, Scale = 1 });
            em.SetComponentData(e, new LocalToWorld { Value = float4x4.Translate(position) });
            if (!em.HasComponent<SpawnTransform>(e))
                em.AddComponent(e, ComponentType.ReadWrite<SpawnTransform>());
            em.SetComponentData(e, new SpawnTransform { Position = position });
            if (!em.HasComponent<LastTranslation>(e))
                em.AddComponent(e, ComponentType.ReadWrite<LastTranslation>());
            em.SetComponentData(e, new LastTranslation { Value = position });
        }
    }

    // The host's side of the dedicated server.
    public static class ServerWorld
    {
        // The "Server" world with the game's server systems in their update order.
        public static World Create()
        {
            var world = new World("Server");
            world.GetOrCreateSystemManaged<PrefabCollectionSystem>();
            world.GetOrCreateSystemManaged<GameDataSystem>();
            world.GetOrCreateSystemManaged<SetupServerSettings>();
            world.GetOrCreateSystemManaged<Scripting.ServerScriptMapper>();
            world.GetOrCreateSystemManaged<DebugEventsSystem>();
            world.GetOrCreateSystemManaged<ServerBootstrapSystem>();
            world.GetOrCreateSystemManaged<LoadPersistenceSystemV2>();
            world.GetOrCreateSystemManaged<SpawnTeamSystem_OnPersistenceLoad>();
            world.GetOrCreateSystemManaged<NetworkIdSystem_Server>();
            world.GetOrCreateSystemManaged<DayNightCycleSystem>();
            world.GetOrCreateSystemManaged<WorldRegionSystem>();
            world.GetOrCreateSystemManaged<ChatMessageSystem>();
            world.GetOrCreateSystemManaged<AbilityRunScriptsSystem>();
            world.GetOrCreateSystemManaged<FishingSystem_Server>();
            world.GetOrCreateSystemManaged<BuffSystem_Spawn_Server>();
            world.GetOrCreateSystemManaged<BuffSystem_Lifetime_Server>();
            world.GetOrCreateSystemManaged<RefinementSystem_Server>();
            world.GetOrCreateSystemManaged<WorkstationSystem_Server>();
            world.GetOrCreateSystemManaged<UpdatePrisonSystem>();
            world.GetOrCreateSystemManaged<Gameplay.Systems.StatChangeSystem>();
            world.GetOrCreateSystemManaged<SnapshotSystem_Server>();
            return world;
        }

        // One frame: the engine's frame loop with the world's systems in it.
        public static void Frame(World world, float deltaTime) => UnityEngine.FrameLoop.Step(deltaTime, world.Update);

        // Frames until the save has loaded and the world-loaded systems ran (false if it took more than maxFrames).
        public static bool RunUntilLoaded(World world, float deltaTime, int maxFrames)
        {
            LoadPersistenceSystemV2 load = world.GetExistingSystemManaged<LoadPersistenceSystemV2>();
            for (int frame = 0; frame < maxFrames; frame++)
            {
                Frame(world, deltaTime);
                if (load.Loaded)
                {
                    Frame(world, deltaTime);
                    return true;
                }
            }
            return false;
        }
    }

    // What a player does in the world besides chat, as the game takes it.
    public static partial class PlayerActions
    {
        public static void Aim(World world, Entity character, float3 position) =>
            world.EntityManager.SetComponentData(character, new EntityInput { AimPosition = position });

        public static void Move(World world, Entity character, float3 position)
        {
            Save.Place(world.EntityManager, character, position);
            world.EntityManager.SetComponentData(character, new CurrentWorldRegion { CurrentRegion = WorldRegionSystem.RegionAt(world.EntityManager, position) });
        }

        // Casts the fishing pole at the spot nearest the aim; false without a pole in hand or a spot within reach.
        public static bool CastFishingPole(World world, Entity character) => Fishing.Cast(world, character);

        // The draw cast that hooks a biting fish (or scares it away before the bite).
        public static void Hook(World world, Entity character)
        {
            EntityManager em = world.EntityManager;
            if (!world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(Fishing.DrawCast, out Entity prefab))
                return;
            Entity ability = em.Instantiate(prefab);
            em.SetComponentData(ability, new EntityOwner { Owner = character });
            Entity started = em.CreateEntity();
            em.AddComponentData(started, new AbilityCastStartedEvent { Ability = ability, Character = character });
        }

        public const float AttackReach = 10f;

        // A blow at the unit nearest the character (not a player, not a fishing spot): it loses that much health, and dies at 0.
        public static bool Attack(World world, Entity character, float damage)
        {
            EntityManager em = world.EntityManager;
            float3 aim = em.GetComponentData<Translation>(character).Value;
            Entity target = Entity.Null;
            float best = AttackReach;
            foreach (Entity unit in em.CreateEntityQuery(ComponentType.ReadOnly<Health>(), ComponentType.ReadOnly<Translation>()).ToEntityArray(Allocator.Temp))
            {
                if (em.HasComponent<PlayerCharacter>(unit) || em.HasComponent<UnitRespawnTime>(unit))
                    continue;
                float distance = math.distance(em.GetComponentData<Translation>(unit).Value.xz, aim.xz);
                if (distance <= best)
                {
                    best = distance;
                    target = unit;
                }
            }
            if (target == Entity.Null)
                return false;
            Entity change = em.CreateEntity();
            em.AddComponentData(change, new StatChangeEvent { Entity = target, Reason = StatChangeReason.DealDamage, StatType = StatType.Health, Change = -damage, OriginalChange = -damage });
            return true;
        }

        // Whether the character's cast is waiting, has a bite, or is reeling in; null without a cast.
        public static string FishingStage(World world, Entity character)
        {
            Entity cast = Fishing.CastOf(world.EntityManager, character);
            if (cast == Entity.Null)
                return null;
            return world.EntityManager.GetComponentData<FishingCastState>(cast).Stage switch
            {
                Fishing.Waiting => "waiting",
                Fishing.Bitten => "bite",
                _ => "reeling",
            };
        }
    }
}
