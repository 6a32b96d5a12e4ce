// Stand-in for V Rising's prefab collection (ProjectM.PrefabCollectionSystem and PrefabLookupMap), game code that cannot
// be had here: on its first update it makes one prefab entity per row of the game content (GameContent.Content) with the
// components of its kind, and keeps the maps from GUID to entity and to asset data (the asset name is the prefab name).
using System.Runtime.CompilerServices;
using GameContent;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace ProjectM
{
    public enum AssetConversionState
    {
        NotConverted,
        Converted,
        DraftAsset,
        PARTIALLY_MODIFIED_USED,
    }

    public struct ConvertedAssetData
    {
        public FixedString128Bytes AssetName;
        public AssetGuid AssetGuid;
    }

    // The prefab maps of the collection: it shares their storage.
    public struct PrefabLookupMap
    {
        internal NativeParallelHashMap<PrefabGUID, Entity> _GuidToEntity;
        internal NativeParallelHashMap<PrefabGUID, ConvertedAssetData> _DataLookup;
        public NativeParallelHashMap<PrefabGUID, AssetConversionState> _ConversionStateLookup;
        internal Dictionary<string, PrefabGUID> _Names;

        public bool TryGetValueWithoutLogging(PrefabGUID guid, out Entity prefab) => _GuidToEntity.TryGetValue(guid, out prefab);

        public bool TryGetName(PrefabGUID guid, out string name)
        {
            name = _DataLookup.TryGetValue(guid, out ConvertedAssetData data) ? data.AssetName.ToString() : null;
            return name != null;
        }

        public bool TryGetPrefabGuidWithName(string name, ref PrefabGUID guid, bool logError = true)
        {
            // The names are indexed again whenever asset data was added since.
            if (_Names.Count != _DataLookup.Count())
            {
                _Names.Clear();
                foreach (KeyValuePair<PrefabGUID, ConvertedAssetData> entry in _DataLookup)
                    _Names[entry.Value.AssetName.ToString()] = entry.Key;
            }
            if (name == null || !_Names.TryGetValue(name, out PrefabGUID found))
                return false;
            guid = found;
            return true;
        }

        // The recorded state; an asset partially modified and in use counts as converted once its prefab entity is there.
        public AssetConversionState GetConversionState(PrefabGUID guid)
        {
            if (!_ConversionStateLookup.TryGetValue(guid, out AssetConversionState state))
                return AssetConversionState.NotConverted;
            return state == AssetConversionState.PARTIALLY_MODIFIED_USED && _GuidToEntity.ContainsKey(guid) ? AssetConversionState.Converted : state;
        }
    }

    public class PrefabCollectionSystem : SystemBase
    {
        public NativeParallelHashMap<PrefabGUID, Entity> _PrefabGuidToEntityMap;
        public NativeParallelHashMap<PrefabGUID, ConvertedAssetData> _PrefabDataLookup;
        public PrefabLookupMap _PrefabLookupMap;

        public bool GameDataInitialized { get; private set; }

        public override void OnCreate()
        {
            _PrefabGuidToEntityMap = new NativeParallelHashMap<PrefabGUID, Entity>(4096, Allocator.Persistent);
            _PrefabDataLookup = new NativeParallelHashMap<PrefabGUID, ConvertedAssetData>(4096, Allocator.Persistent);
            _PrefabLookupMap = new PrefabLookupMap
            {
                _GuidToEntity = _PrefabGuidToEntityMap,
                _DataLookup = _PrefabDataLookup,
                _ConversionStateLookup = new NativeParallelHashMap<PrefabGUID, AssetConversionState>(4096, Allocator.Persistent),
                _Names = new Dictionary<string, PrefabGUID>(),
            };
        }

        // First update: the prefabs of the game content. Later updates finish the conversion of prefabs added since
        // (a prefab entity in the map whose state is not Converted yet).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            if (!GameDataInitialized)
            {
                ContentPrefabs.Build(World, this);
                World.GetExistingSystemManaged<GameDataSystem>()?.Initialize(this);
                GameDataInitialized = true;
                return;
            }
            foreach (KeyValuePair<PrefabGUID, AssetConversionState> entry in _PrefabLookupMap._ConversionStateLookup.ToArray())
            {
                if (entry.Value != AssetConversionState.Converted && _PrefabGuidToEntityMap.TryGetValue(entry.Key, out Entity prefab)
                    && EntityManager.Exists(prefab))
                    _PrefabLookupMap._ConversionStateLookup[entry.Key] = AssetConversionState.Converted;
            }
        }

        // Registers a prefab entity under its GUID and name, converted.
        internal void Register(PrefabGUID guid, string name, Entity prefab)
        {
            _PrefabGuidToEntityMap[guid] = prefab;
            _PrefabDataLookup[guid] = new ConvertedAssetData
            {
                AssetName = new FixedString128Bytes(name),
                AssetGuid = new AssetGuid(guid.GuidHash, name.Length, 0, 0),
            };
            _PrefabLookupMap._ConversionStateLookup[guid] = AssetConversionState.Converted;
        }
    }

    // Builds the content's prefab entities, each with the components the game gives its kind.
    internal static class ContentPrefabs
    {
        // The game's item table holds this many items; items beyond the content are plain filler items.
        public const int VanillaItemCount = 1083;
        public const int ItemStackSize = 100;
        private const int FillerGuidBase = 1500000000;
        public const float UnitHealth = 500f;

        /// <summary>
        /// The game fills the prefab maps from its own converted assets; this stub makes each
        /// prefab from the Content table, with components picked by kind and by name.
        /// </summary>
        public static void Build(World world, PrefabCollectionSystem prefabs)
        {
            EntityManager em = world.EntityManager;
            var byName = new Dictionary<string, Entity>();
            foreach ((string name, int guid, PrefabKind kind) in Content.Prefabs)
                byName[name] = Make(em, prefabs, name, new PrefabGUID(guid), kind);

            int items = Content.Prefabs.Count(p => p.Kind == PrefabKind.Item);
            for (int i = 0; items < VanillaItemCount; i++, items++)
            {
                string name = $"Item_Ingredient_Vanilla_{i:0000}";
                byName[name] = Make(em, prefabs, name, new PrefabGUID(FillerGuidBase + i), PrefabKind.Item);
            }

            Link(em, byName);
        }

        private static Entity Make(EntityManager em, PrefabCollectionSystem prefabs, string name, PrefabGUID guid, PrefabKind kind)
        {
            Entity e = em.CreateEntity(ComponentType.ReadWrite<Prefab>());
            em.AddComponentData(e, guid);
            switch (kind)
            {
                case PrefabKind.Item:
                    // Type, category and stack size come from the name here: a name starting
                    // Item_Weapon_ gives an equippable weapon stacking to 1, and others stack to
                    // ItemStackSize. The game reads these from each item's own data.
                    em.AddComponentData(e, new ItemData
                    {
                        ItemTypeGUID = guid,
                        Entity = e,
                        MaxAmount = name.StartsWith("Item_Weapon_") ? 1 : ItemStackSize,
                        ItemType = name.StartsWith("Item_Weapon_") ? ItemType.Equippable : name.StartsWith("Item_Consumable_") ? ItemType.Consumable : ItemType.Stackable,
                        ItemCategory = name.Contains("_Fish_") ? ItemCategory.Fish : name.StartsWith("Item_Weapon_") ? ItemCategory.Weapon : ItemCategory.Resource,
                    });
                    if (name.StartsWith("Item_Weapon_"))
                        em.AddComponentData(e, new WeaponLevelSource { Level = 1 });
                    if (name.StartsWith("FakeItem_FeedPrisoner_"))
                        em.AddComponentData(e, new FeedPrisoner
                        {
                            RecoverHealth_Min = 5, RecoverHealth_Max = 10, RecoverMisery_Min = 5, RecoverMisery_Max = 10,
                            AlterBloodQuality_Min = name.EndsWith("_Corrupted") ? -0.05f : 0, AlterBloodQuality_Max = name.EndsWith("_Corrupted") ? 0.05f : 0,
                        });
                    WriteSnapshot(em, e, guid);
                    break;
                case PrefabKind.Unit:
                    // Every unit here has the same health (UnitHealth), faction and level 10,
                    // where the game's units each carry their own values.
                    em.AddComponentData(e, new Health { Value = UnitHealth, MaxHealth = new ModifiableFloat { _Value = UnitHealth } });
                    em.AddComponentData(e, new Team { Value = 1 });
                    em.AddComponentData(e, new TeamReference());
                    em.AddComponentData(e, new FactionReference { FactionGuid = new PrefabGUID(1) });
                    em.AddComponentData(e, new UnitLevel { Level = new ModifiableInt { _Value = 10 } });
                    AddPosition(em, e);
                    em.AddBuffer<BuffBuffer>(e);
                    em.AddComponentData(e, new NetworkId());
                    if (name == "Char_Fish_General")
                        em.AddComponentData(e, new UnitRespawnTime { RespawnTime = 60 });
                    else
                        em.AddComponentData(e, new BloodConsumeSource { UnitBloodType = new PrefabGUID(1), BloodQuality = 10 + (uint)guid.GuidHash % 90 });
                    WriteSnapshot(em, e, guid);
                    break;
                case PrefabKind.Buff:
                    em.AddComponentData(e, new Buff());
                    em.AddComponentData(e, new EntityOwner());
                    em.AddComponentData(e, new Age());
                    break;
                case PrefabKind.Ability:
                    em.AddComponentData(e, new EntityOwner());
                    break;
                case PrefabKind.Recipe:
                    // Every recipe here takes ten seconds to craft; the game's recipes each carry
                    // their own duration.
                    em.AddComponentData(e, new RecipeData { Entity = e, Guid = guid, CraftDuration = 10f });
                    em.AddBuffer<RecipeRequirementBuffer>(e);
                    em.AddBuffer<RecipeOutputBuffer>(e);
                    break;
                case PrefabKind.Tech:
                    em.AddComponentData(e, new TechData { Entity = e, Guid = guid });
                    em.AddBuffer<TechUnlockRecipeBuffer>(e);
                    break;
                case PrefabKind.Station:
                    if (name.Contains("RefinementStation"))
                        em.AddBuffer<RefinementstationRecipesBuffer>(e);
                    else
                        em.AddBuffer<WorkstationRecipesBuffer>(e);
                    if (name.Contains("PrisonCell"))
                    {
                        em.AddComponentData(e, new PrisonCell());
                        em.AddComponentData(e, new Prisonstation());
                    }
                    em.AddBuffer<QueuedWorkstationCraftAction>(e);
                    AddPosition(em, e);
                    break;
                case PrefabKind.Zone:
                    em.AddComponentData(e, new RadialZone_Environment_Data { DebuffInterval = 1f });
                    em.AddBuffer<RadialZone_Environment_HitSpheres>(e).Add(new RadialZone_Environment_HitSpheres { Radius = 20f });
                    em.AddComponentData(e, new Tiles.TileModel());
                    AddPosition(em, e);
                    break;
                case PrefabKind.DropGroup:
                    em.AddBuffer<ItemDataDropGroupBuffer>(e);
                    break;
            }
            prefabs.Register(guid, name, e);
            return e;
        }

        // The game data that links prefabs to each other.
        private static void Link(EntityManager em, Dictionary<string, Entity> byName)
        {
            PrefabGUID Guid(string name) => em.GetComponentData<PrefabGUID>(byName[name]);

            foreach ((string zone, string debuff) in Content.ZoneDebuffs)
            {
                RadialZone_Environment_Data data = em.GetComponentData<RadialZone_Environment_Data>(byName[zone]);
                data.Debuff = Guid(debuff);
                em.SetComponentData(byName[zone], data);
            }

            foreach ((string unit, string tech) in Content.VBloodTechs)
                em.AddBuffer<VBloodUnlockTechBuffer>(byName[unit]).Add(new VBloodUnlockTechBuffer { Guid = Guid(tech) });

            foreach ((string recipe, string station, (string Item, int Amount)[] inputs, (string Item, int Amount)[] outputs) in Content.Recipes)
            {
                Entity e = byName[recipe];
                foreach ((string item, int amount) in inputs)
                    em.GetBuffer<RecipeRequirementBuffer>(e).Add(new RecipeRequirementBuffer { Guid = Guid(item), Amount = amount });
                foreach ((string item, int amount) in outputs)
                {
                    em.GetBuffer<RecipeOutputBuffer>(e).Add(new RecipeOutputBuffer { Guid = Guid(item), Amount = amount });
                    if (!em.HasComponent<RecipeLinkBuffer>(byName[item]))
                        em.AddBuffer<RecipeLinkBuffer>(byName[item]);
                    em.GetBuffer<RecipeLinkBuffer>(byName[item]).Add(new RecipeLinkBuffer { Guid = Guid(recipe) });
                }
                Entity at = byName[station];
                if (em.HasComponent<RefinementstationRecipesBuffer>(at))
                    em.GetBuffer<RefinementstationRecipesBuffer>(at).Add(new RefinementstationRecipesBuffer { RecipeGuid = Guid(recipe), Unlocked = true });
                else
                    em.GetBuffer<WorkstationRecipesBuffer>(at).Add(new WorkstationRecipesBuffer { RecipeGuid = Guid(recipe) });
            }

            foreach ((string group, (string Prefab, int Quantity, int Weight, bool IsGroup)[] entries) in Content.DropGroups)
            {
                DynamicBuffer<ItemDataDropGroupBuffer> rows = em.GetBuffer<ItemDataDropGroupBuffer>(byName[group]);
                foreach ((string prefab, int quantity, int weight, bool isGroup) in entries)
                    rows.Add(new ItemDataDropGroupBuffer
                    {
                        Entity = byName[prefab], DropItemPrefab = Guid(prefab), Quantity = quantity, Weight = weight,
                        Type = isGroup ? DropItemType.DropTable : DropItemType.Item,
                    });
            }

            // Ability chains by name: Item_X uses AB_X_AbilityGroup, which starts AB_X_Cast, which spawns
            // AB_X_Activate, which applies AB_X_Buff.
            foreach (string group in byName.Keys.Where(n => n.StartsWith("AB_") && n.EndsWith("_AbilityGroup")).ToArray())
            {
                string stem = group[..^"_AbilityGroup".Length];
                if (byName.TryGetValue("Item_" + stem["AB_".Length..], out Entity item))
                    em.AddComponentData(item, new CastAbilityOnConsume { AbilityGroupGuid = Guid(group) });
                if (byName.ContainsKey(stem + "_Cast"))
                    em.AddBuffer<AbilityGroupStartAbilitiesBuffer>(byName[group]).Add(new AbilityGroupStartAbilitiesBuffer { PrefabGUID = Guid(stem + "_Cast") });
                if (byName.ContainsKey(stem + "_Cast") && byName.ContainsKey(stem + "_Activate"))
                    em.AddBuffer<AbilitySpawnPrefabOnCast>(byName[stem + "_Cast"]).Add(new AbilitySpawnPrefabOnCast { SpawnPrefab = Guid(stem + "_Activate") });
                if (byName.ContainsKey(stem + "_Activate") && byName.ContainsKey(stem + "_Buff"))
                    em.AddBuffer<ApplyBuffOnGameplayEvent>(byName[stem + "_Activate"]).Add(new ApplyBuffOnGameplayEvent { Buff0 = Guid(stem + "_Buff") });
                if (byName.TryGetValue(stem + "_Buff", out Entity buff))
                {
                    // Each such buff here multiplies physical power by 1.15 for 120 seconds, where
                    // the game's buffs each have effects of their own.
                    em.AddBuffer<ModifyUnitStatBuff_DOTS>(buff).Add(new ModifyUnitStatBuff_DOTS
                    {
                        StatType = UnitStatType.PhysicalPower, ModificationType = ModificationType.Multiply, Value = 1.15f,
                    });
                    em.AddComponentData(buff, new LifeTime { Duration = 120f });
                }
            }

            // The game's fishing: the target buff rolls for the bite on each tick, the pulled-in fish drops loot.
            if (byName.TryGetValue("AB_Fishing_Target_Buff", out Entity target))
                em.AddComponentData(target, new Gameplay.Scripting.Script_CreateGameplayEventOnTickRandomChance_DataServer
                {
                    EventTriggerChance = Fishing.VanillaBiteChance, EventTriggerChanceIncreasePerTry = Fishing.VanillaBiteChanceIncrease,
                });
            if (byName.TryGetValue("AB_Fishing_Draw_TravelToTarget_Buff", out Entity travel) && byName.ContainsKey(Fishing.VanillaLootGroup))
                em.AddBuffer<DropFromTablesOnGameplayEvent>(travel).Add(new DropFromTablesOnGameplayEvent
                {
                    DropTableGuid = Guid(Fishing.VanillaLootGroup), DropTrigger = DropTriggerType.OnGameplayEvent,
                });
        }

        private static void AddPosition(EntityManager em, Entity e)
        {
            em.AddComponentData(e, new Translation());
            em.AddComponentData(e, new LocalTransform { Scale = 1 });
            em.AddComponentData(e, new LocalToWorld { Value = Unity.Mathematics.float4x4.identity });
        }

        // A networked prefab's snapshot starts with its GUID.
        private static void WriteSnapshot(EntityManager em, Entity e, PrefabGUID guid)
        {
            DynamicBuffer<NetSnapshot> snapshot = em.AddBuffer<NetSnapshot>(e);
            foreach (byte b in BitConverter.GetBytes(guid.GuidHash))
                snapshot.Add(new NetSnapshot { Value = b });
            em.AddComponentData(e, new NetworkSnapshot { Type = SnapshotType.TypeIndex });
        }
    }
}
