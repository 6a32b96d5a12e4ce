// Stand-in for V Rising's ProjectM components, buffers and events (game code that cannot be had here): plain structs
// laid out for Marshal (bools as one byte), so that the entity store's memory reads as the callers expect.
using System.Runtime.InteropServices;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.Terrain;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;

namespace ProjectM
{
    public struct ModifiableFloat
    {
        public float _Value;

        public float Value => _Value;
    }

    public struct ModifiableInt
    {
        public int _Value;

        public int Value => _Value;
    }

    public struct PlayerCharacter : IComponentData
    {
        public Entity UserEntity;
        public Unity.Collections.FixedString64Bytes Name;
    }

    public struct EntityOwner : IComponentData
    {
        public Entity Owner;
    }

    public struct Buff : IComponentData
    {
        public Entity Target;
        public PrefabGUID BuffType;
    }

    public struct BuffBuffer : IBufferElementData
    {
        public Entity Entity;
        public PrefabGUID PrefabGuid;
    }

    public struct Health : IComponentData
    {
        public float Value;
        public ModifiableFloat MaxHealth;
        [MarshalAs(UnmanagedType.U1)] public bool IsDead;
    }

    public struct EquipmentSlot
    {
        public PrefabGUID SlotId;
        public NetworkedEntity SlotEntity;
    }

    public struct Equipment : IComponentData
    {
        public EquipmentSlot WeaponSlot;
    }

    public struct EntityInput : IComponentData
    {
        public float3 AimPosition;
    }

    public struct CurrentWorldRegion : IComponentData
    {
        public WorldRegionType CurrentRegion;
    }

    public enum TimeOfDay
    {
        Day,
        Night,
    }

    // The day and night cycle, kept on a system entity.
    public struct DayNightCycle : IComponentData
    {
        public double TimeSinceStart;
        public float DayDurationInSeconds;
        public TimeOfDay TimeOfDay;
        public int NextBloodMoonDay;
        public int BloodMoonFrequency;

        public int TotalDays() => DayDurationInSeconds <= 0 ? 0 : (int)(TimeSinceStart / DayDurationInSeconds);

        public bool IsBloodMoonDay() => TotalDays() == NextBloodMoonDay;
    }

    // The inventories of a character or a station; the first is the main one.
    public struct InventoryInstanceElement : IBufferElementData
    {
        public Entity ExternalInventoryEntity;
    }

    public struct InventoryBuffer : IBufferElementData
    {
        public PrefabGUID ItemType;
        public int Amount;
        public Entity ItemEntity;
    }

    public enum ItemCategory : long
    {
        None = 0,
        Fish = 1,
        Consumable = 2,
        Weapon = 4,
        Resource = 8,
    }

    public enum ItemType
    {
        Stackable,
        Equippable,
        Consumable,
    }

    public struct ItemData : IComponentData
    {
        public PrefabGUID ItemTypeGUID;
        public Entity Entity;
        public int MaxAmount;
        public ItemType ItemType;
        public ItemCategory ItemCategory;
    }

    public struct FeedPrisoner : IComponentData
    {
        public float RecoverHealth_Min;
        public float RecoverHealth_Max;
        public float RecoverMisery_Min;
        public float RecoverMisery_Max;
        public float AlterBloodQuality_Min;
        public float AlterBloodQuality_Max;
        public PrefabGUID BuffIncresaeBloodQualitySuccess;
        public PrefabGUID BuffIncresaeBloodQualityFail;
    }

    public struct WeaponLevelSource : IComponentData
    {
        public float Level;
    }

    public struct RecipeData : IComponentData
    {
        public Entity Entity;
        public PrefabGUID Guid;
        [MarshalAs(UnmanagedType.U1)] public bool AlwaysUnlocked;
        public float CraftDuration;
    }

    public struct RecipeRequirementBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
        public int Amount;
    }

    public struct RecipeOutputBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
        public int Amount;
    }

    public struct RecipeLinkBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
    }

    public struct RefinementstationRecipesBuffer : IBufferElementData
    {
        public PrefabGUID RecipeGuid;
        [MarshalAs(UnmanagedType.U1)] public bool Unlocked;
        [MarshalAs(UnmanagedType.U1)] public bool Disabled;
    }

    public struct WorkstationRecipesBuffer : IBufferElementData
    {
        public PrefabGUID RecipeGuid;
    }

    public struct Refinementstation : IComponentData
    {
        public NetworkedEntity InputInventoryEntity;
        public NetworkedEntity OutputInventoryEntity;
        public PrefabGUID CurrentRecipeGuid;
    }

    public struct TechData : IComponentData
    {
        public Entity Entity;
        public PrefabGUID Guid;
    }

    public struct TechUnlockRecipeBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
    }

    public struct VBloodUnlockTechBuffer : IBufferElementData
    {
        public PrefabGUID Guid;
    }

    public struct UnlockedProgressionElement : IBufferElementData
    {
        public PrefabGUID UnlockedPrefab;
    }

    public struct UnlockedRecipeElement : IBufferElementData
    {
        public PrefabGUID UnlockedRecipe;
        [MarshalAs(UnmanagedType.U1)] public bool UserHasRequiredContentFlags;
    }

    public struct UnlockedBlueprintElement : IBufferElementData
    {
        public PrefabGUID UnlockedBlueprint;
    }

    public struct ProgressionMapper : IComponentData
    {
        public NetworkedEntity ProgressionEntity;
    }

    public struct PrisonCell : IComponentData
    {
        public NetworkedEntity ImprisonedEntity;
    }

    public struct Prisonstation : IComponentData
    {
        public Entity PrisonCellEntity;
    }

    public struct QueuedWorkstationCraftAction : IBufferElementData
    {
        public PrefabGUID RecipeGuid;
        public float ProgressTime;
        public Entity InitiateUser;
    }

    public struct Torture : IComponentData
    {
        public float TortureModifier;
    }

    public struct Imprisoned : IComponentData
    {
        public Entity PrisonCellEntity;
    }

    public struct BloodConsumeSource : IComponentData
    {
        public PrefabGUID UnitBloodType;
        public float BloodQuality;
    }

    public enum StatChangeReason
    {
        Default,
        PrisonCell,
        DealDamage,
    }

    public enum StatType
    {
        Health,
        Blood,
    }

    public struct StatChangeEvent : IComponentData
    {
        public Entity Entity;
        public StatChangeReason Reason;
        public StatType StatType;
        public float Change;
        public float OriginalChange;
    }

    // Marks the units that come back after they are killed (fishing spots among them).
    public struct UnitRespawnTime : IComponentData
    {
        public float RespawnTime;
    }

    public struct UnitLevel : IComponentData
    {
        public ModifiableInt Level;
    }

    public enum DropItemType : byte
    {
        Item,
        DropTable,
        Trash,
    }

    public struct ItemDataDropGroupBuffer : IBufferElementData
    {
        public Entity Entity;
        public PrefabGUID DropItemPrefab;
        public int Quantity;
        public int Weight;
        public DropItemType Type;
    }

    public struct DropTableBuffer : IBufferElementData
    {
        public PrefabGUID DropTableGuid;
        public DropTriggerType DropTrigger;
    }

    public struct DropTableDataBuffer : IBufferElementData
    {
        public PrefabGUID ItemGuid;
        public DropItemType ItemType;
        public float DropRate;
        public int Quantity;
    }

    // Drops loot from the listed tables when the gameplay event of its trigger happens.
    public struct DropFromTablesOnGameplayEvent : IBufferElementData
    {
        public PrefabGUID DropTableGuid;
        public DropTriggerType DropTrigger;
    }

    public struct AbilityCastStartedEvent : IComponentData
    {
        public Entity Ability;
        public Entity Character;
        public Entity AbilityGroup;
    }

    public struct Team : IComponentData
    {
        public int Value;
        public int FactionIndex;
    }

    public struct TeamReference : IComponentData
    {
        public Entity Value;
    }

    public struct FactionReference : IComponentData
    {
        public PrefabGUID FactionGuid;
    }

    public struct RadialZone_Environment_Data : IComponentData
    {
        public PrefabGUID Debuff;
        public float DebuffInterval;
    }

    public struct RadialZone_Environment_HitSpheres : IBufferElementData
    {
        public float Radius;
        public float3 Offset;
    }

    public struct TakeDamageInSun : IComponentData
    {
        [MarshalAs(UnmanagedType.U1)] public bool IsInSun;
    }

    // Tag of buffs that stay on through the bearer's death.
    public struct Buff_Persists_Through_Death : IComponentData { }

    // Tag of a freshly spawned entity for the frame it was made in (buffs: BuffSystem_Spawn_Server sees it once).
    public struct SpawnTag : IComponentData { }

    // The ability group an item casts when it is used.
    public struct CastAbilityOnConsume : IComponentData
    {
        public PrefabGUID AbilityGroupGuid;
    }

    public struct Age : IComponentData
    {
        public float Value;
    }

    public struct LifeTime : IComponentData
    {
        public float Duration;
    }

    public struct SyncedServerDebugSettings : IComponentData
    {
        [MarshalAs(UnmanagedType.U1)] public bool BloodMoonDisabled;
        [MarshalAs(UnmanagedType.U1)] public bool ServantTimersDisabled;
        [MarshalAs(UnmanagedType.U1)] public bool CastleHeartDecayDisabled;
    }

    public struct UserMapZoneElement : IBufferElementData
    {
        public NetworkedEntity UserZoneEntity;
    }

    public struct UserMapZonePackedRevealElement : IBufferElementData
    {
        public byte PackedPixel;
    }

    // The game's item table: a pointer to the list of item GUIDs (an UnsafeList) and one to the hash map from GUID
    // to index in that list (a hash map header).
    public struct ItemKeyLookup : IComponentData
    {
        public IntPtr ItemList;
        public IntPtr ItemToIndex;
    }

    public struct SpawnTransform : IComponentData
    {
        public float3 Position;
        public float4 Rotation;
    }

    public struct LastTranslation : IComponentData
    {
        public float3 Value;
    }

    public enum UnitStatType
    {
        PhysicalPower,
        SpellPower,
        ResourceYield,
        BloodDrainReductionFactor,
        SunResistance,
        HolyResistance,
        GarlicResistance,
        SilverResistance,
        MovementSpeed,
    }

    public enum ModificationType
    {
        Add,
        Multiply,
        Set,
    }

    public enum AttributeCapType
    {
        Uncapped,
        SoftCapped,
        HardCapped,
    }

    public struct ModifyUnitStatBuff_DOTS : IBufferElementData
    {
        public UnitStatType StatType;
        public ModificationType ModificationType;
        public float Value;
        public AttributeCapType AttributeCapType;
        public int Id;
    }

    public struct TradeOutput : IBufferElementData
    {
        public PrefabGUID Item;
        public int Amount;
    }

    public struct CreateGameplayEventsOnTick : IBufferElementData
    {
        public int EventId;
        public float TickTime;
    }

    public struct CreateGameplayEventsOnSpawn : IBufferElementData
    {
        public int EventId;
    }

    public struct CreateGameplayEventsOnDestroy : IBufferElementData
    {
        public int EventId;
    }

    public struct CreateGameplayEventsOnHit : IBufferElementData
    {
        public int EventId;
    }

    public struct ApplyBuffOnGameplayEvent : IBufferElementData
    {
        public PrefabGUID Buff0;
    }

    public struct RemoveBuffOnGameplayEventEntry : IBufferElementData
    {
        public PrefabGUID Buff;
    }

    public struct DestroyOnGameplayEvent : IBufferElementData
    {
        public int EventId;
    }

    public struct GameplayEventListeners : IBufferElementData
    {
        public int EventIndexOfType;
    }

    public struct AbilityCastTimeData : IComponentData
    {
        public ModifiableFloat MaxCastTime;
    }

    public struct AbilitySpawnPrefabOnCast : IBufferElementData
    {
        public PrefabGUID SpawnPrefab;
    }

    public struct AbilityGroupStartAbilitiesBuffer : IBufferElementData
    {
        public PrefabGUID PrefabGUID;
    }

    public struct ReplaceAbilityOnSlotBuff : IBufferElementData
    {
        public int Slot;
        public PrefabGUID NewGroupId;
    }

    public struct DestroyBuffOnMove : IComponentData
    {
        public float Distance;
    }

    public struct TravelToTarget : IComponentData
    {
        public float3 TargetPosition;
        public float Speed;
    }

    public struct DestroyAfterDuration : IComponentData
    {
        public float Duration;
    }
}

namespace ProjectM.Network
{
    public struct NetworkedEntity
    {
        public Entity _Entity;

        public Entity GetEntityOnServer() => _Entity;
    }

    public struct User : IComponentData
    {
        public ulong PlatformId;
        public Unity.Collections.FixedString64Bytes CharacterName;
        [MarshalAs(UnmanagedType.U1)] public bool IsConnected;
        [MarshalAs(UnmanagedType.U1)] public bool IsAdmin;
        public NetworkedEntity LocalCharacter;
        public int Index;
    }

    public struct FromCharacter : IComponentData
    {
        public Entity User;
        public Entity Character;
    }

    public struct NetworkId : IComponentData, IEquatable<NetworkId>
    {
        public int Normal;

        public bool Equals(NetworkId other) => Normal == other.Normal;
        public override bool Equals(object obj) => obj is NetworkId other && Equals(other);
        public override int GetHashCode() => Normal;
        public override string ToString() => $"NetworkId({Normal})";
    }

    // The bytes a networked prefab is sent with; the first four name the prefab.
    public struct NetSnapshot : IBufferElementData
    {
        public byte Value;
    }

    public enum SnapshotType
    {
        Default,
        TypeIndex,
    }

    public struct NetworkSnapshot : IComponentData
    {
        public SnapshotType Type;
    }
}

namespace ProjectM.Shared
{
    public enum DropTriggerType
    {
        OnDeath,
        OnSalvageDestroy,
        Yield,
        OnGameplayEvent,
        OnDestroy,
    }
}

namespace ProjectM.Terrain
{
    public enum WorldRegionType
    {
        None,
        FarbaneWoods,
        DunleyFarmlands,
        SilverlightHills,
        Gloomrot_South,
        Gloomrot_North,
    }
}

namespace ProjectM.Gameplay.Scripting
{
    // The chance roll of a buff that makes a gameplay event on each tick: the chance rises by the increase after each miss.
    public struct Script_CreateGameplayEventOnTickRandomChance_DataServer : IComponentData
    {
        public float EventTriggerChance;
        public float EventTriggerChanceIncreasePerTry;
    }
}
