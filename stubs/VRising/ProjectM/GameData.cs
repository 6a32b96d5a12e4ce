// Stand-in for V Rising's game data systems (ProjectM.GameDataSystem, SetupServerSettings) and the item table behind
// ItemKeyLookup, game code that cannot be had here. The item table is native memory laid out as the game's: an
// UnsafeList of item GUIDs and a hash map (GUID -> index in the list) with the header layout of Unity's HashMapHelper.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    public class GameDataSystem : SystemBase
    {
        public NativeParallelHashMap<PrefabGUID, ItemData> ItemHashLookupMap;
        public NativeParallelHashMap<PrefabGUID, RecipeData> RecipeHashLookupMap;
        public NativeParallelHashMap<PrefabGUID, float> _OriginalRecipeDurations;
        public ManagedDataRegistry ManagedDataRegistry;

        public override void OnCreate()
        {
            ItemHashLookupMap = new NativeParallelHashMap<PrefabGUID, ItemData>(2048, Allocator.Persistent);
            RecipeHashLookupMap = new NativeParallelHashMap<PrefabGUID, RecipeData>(512, Allocator.Persistent);
            _OriginalRecipeDurations = new NativeParallelHashMap<PrefabGUID, float>(512, Allocator.Persistent);
            ManagedDataRegistry = new ManagedDataRegistry();
        }

        private int _prefabsSeen;

        // Item prefabs added to the collection since the last update get their item data entered.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var prefabs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (prefabs == null || !prefabs.GameDataInitialized || prefabs._PrefabGuidToEntityMap.Count() == _prefabsSeen)
                return;
            _prefabsSeen = prefabs._PrefabGuidToEntityMap.Count();
            foreach (KeyValuePair<PrefabGUID, Entity> entry in prefabs._PrefabGuidToEntityMap)
                if (!ItemHashLookupMap.ContainsKey(entry.Key) && EntityManager.Exists(entry.Value) && EntityManager.HasComponent<ItemData>(entry.Value))
                    ItemHashLookupMap.TryAdd(entry.Key, EntityManager.GetComponentData<ItemData>(entry.Value));
        }

        // Reads the prefabs' item and recipe data, names them, and makes the item table.
        internal void Initialize(PrefabCollectionSystem prefabs)
        {
            var items = new List<PrefabGUID>();
            ItemIcons icons = new(prefabs._PrefabGuidToEntityMap.Count());
            foreach (KeyValuePair<PrefabGUID, Entity> entry in prefabs._PrefabGuidToEntityMap)
            {
                prefabs._PrefabLookupMap.TryGetName(entry.Key, out string name);
                if (EntityManager.HasComponent<ItemData>(entry.Value))
                {
                    ItemHashLookupMap[entry.Key] = EntityManager.GetComponentData<ItemData>(entry.Value);
                    items.Add(entry.Key);
                    var key = new AssetGuid(entry.Key.GuidHash, 1, 0, 0);
                    Localization.LocalizedStrings[key] = DisplayName(name);
                    ManagedDataRegistry.Register(entry.Key, new ManagedItemData
                    {
                        Icon = icons.Next(entry.Key, name),
                        Name = new LocalizationKey(key),
                        Description = new UI.LocalizedStringBuilderBase { Key = new LocalizationKey(new AssetGuid(entry.Key.GuidHash, 2, 0, 0)) },
                    });
                    Localization.LocalizedStrings[new AssetGuid(entry.Key.GuidHash, 2, 0, 0)] = DisplayName(name);
                }
                if (EntityManager.HasComponent<RecipeData>(entry.Value))
                {
                    RecipeData recipe = EntityManager.GetComponentData<RecipeData>(entry.Value);
                    RecipeHashLookupMap[entry.Key] = recipe;
                    _OriginalRecipeDurations[entry.Key] = recipe.CraftDuration;
                }
                if (EntityManager.HasComponent<TechData>(entry.Value))
                {
                    var key = new AssetGuid(entry.Key.GuidHash, 3, 0, 0);
                    Localization.LocalizedStrings[key] = DisplayName(name);
                    ManagedDataRegistry.Register(entry.Key, new ManagedTechData { NameKey = new LocalizationKey(key) });
                }
            }

            icons.Apply();
            Entity holder = EntityManager.CreateEntity(ComponentType.ReadWrite<SystemInstance>());
            EntityManager.AddComponentData(holder, ItemTable.Create(items));
        }

        // "Item_Ingredient_Fish_FatGoby_T01" -> "Fat Goby": the last part of the name that is not a tier, in words.
        private static string DisplayName(string prefabName) =>
            Regex.Replace(prefabName.Split('_').LastOrDefault(part => !(part.Length <= 3 && part.StartsWith('T') && part.Skip(1).All(char.IsDigit))) ?? prefabName,
                "(?<=[a-z])(?=[A-Z])", " ");
    }

    // The items' icons: one cell each of an atlas texture, coloured by the item's GUID.
    internal sealed class ItemIcons
    {
        private const int Cell = 8;
        private readonly UnityEngine.Texture2D _atlas;
        private readonly UnityEngine.Color32[] _pixels;
        private readonly int _columns;
        private int _used;

        public ItemIcons(int count)
        {
            _columns = (int)Math.Ceiling(Math.Sqrt(Math.Max(count, 1)));
            _atlas = new UnityEngine.Texture2D(_columns * Cell, _columns * Cell, UnityEngine.TextureFormat.RGBA32, false) { name = "ItemIconAtlas" };
            _pixels = new UnityEngine.Color32[_columns * Cell * _columns * Cell];
        }

        public UnityEngine.Sprite Next(PrefabGUID item, string name)
        {
            int x = _used % _columns * Cell, y = _used / _columns * Cell;
            _used++;
            var colour = new UnityEngine.Color32((byte)item.GuidHash, (byte)(item.GuidHash >> 8), (byte)(item.GuidHash >> 16), 255);
            for (int row = 0; row < Cell; row++)
                Array.Fill(_pixels, colour, (y + row) * _columns * Cell + x, Cell);
            UnityEngine.Sprite sprite = UnityEngine.Sprite.Create(_atlas, new UnityEngine.Rect(x, y, Cell, Cell), new UnityEngine.Vector2(0.5f, 0.5f));
            sprite.name = "Icon_" + name;
            return sprite;
        }

        // Puts the cells' colours on the texture, once every icon is made.
        public void Apply()
        {
            _atlas.SetPixels32(_pixels);
            _atlas.Apply();
        }
    }

    // The game's native item table (what ItemKeyLookup points at).
    internal static unsafe class ItemTable
    {
        /// <summary>
        /// The item table is allocated once at these fixed sizes and never grows: Create adds every
        /// item into arrays of 2048 entries and 4096 buckets. Unity's HashMapHelper, by contrast,
        /// resizes its arrays when an add finds them full.
        /// </summary>
        public const int Capacity = 2048;
        private const int BucketCapacity = 4096;

        // UnsafeList<PrefabGUID>: Ptr, Length, Capacity, Allocator.
        [StructLayout(LayoutKind.Sequential)]
        public struct ListHeader
        {
            public PrefabGUID* Ptr;
            public int Length;
            public int Capacity;
            public long Allocator;
        }

        // HashMapHelper<PrefabGUID> with int values.
        [StructLayout(LayoutKind.Sequential)]
        public struct MapHeader
        {
            public byte* Values;
            public PrefabGUID* Keys;
            public int* Next;
            public int* Buckets;
            public int Count;
            public int Capacity;
            public int Log2MinGrowth;
            public int BucketCapacity;
            public int AllocatedIndex;
            public int FirstFreeIdx;
            public int SizeOfTValue;
        }

        // The list sorted by GUID, each item entered in the map.
        public static ItemKeyLookup Create(List<PrefabGUID> items)
        {
            var list = (ListHeader*)NativeMemory.AllocZeroed((nuint)sizeof(ListHeader));
            list->Ptr = (PrefabGUID*)NativeMemory.AllocZeroed((nuint)(Capacity * sizeof(PrefabGUID)));
            list->Capacity = Capacity;
            list->Allocator = (long)Unity.Collections.Allocator.Persistent;

            var map = (MapHeader*)NativeMemory.AllocZeroed((nuint)sizeof(MapHeader));
            map->Values = (byte*)NativeMemory.AllocZeroed((nuint)(Capacity * sizeof(int)));
            map->Keys = (PrefabGUID*)NativeMemory.AllocZeroed((nuint)(Capacity * sizeof(PrefabGUID)));
            map->Next = (int*)NativeMemory.Alloc((nuint)(Capacity * sizeof(int)));
            map->Buckets = (int*)NativeMemory.Alloc((nuint)(BucketCapacity * sizeof(int)));
            new Span<int>(map->Next, Capacity).Fill(-1);
            new Span<int>(map->Buckets, BucketCapacity).Fill(-1);
            map->Capacity = Capacity;
            map->BucketCapacity = BucketCapacity;
            map->Log2MinGrowth = 8;
            map->FirstFreeIdx = -1;
            map->SizeOfTValue = sizeof(int);

            foreach (PrefabGUID item in items.OrderBy(guid => guid.GuidHash))
            {
                int index = list->Length++;
                list->Ptr[index] = item;
                int entry = map->AllocatedIndex++;
                int bucket = item.GuidHash & (BucketCapacity - 1);
                map->Keys[entry] = item;
                ((int*)map->Values)[entry] = index;
                map->Next[entry] = map->Buckets[bucket];
                map->Buckets[bucket] = entry;
                map->Count++;
            }
            return new ItemKeyLookup { ItemList = (IntPtr)list, ItemToIndex = (IntPtr)map };
        }

        // The item's index in the table, or -1: how the game tells an item it can send to clients.
        public static int IndexOf(ItemKeyLookup lookup, PrefabGUID item)
        {
            var map = (MapHeader*)lookup.ItemToIndex;
            if (map == null)
                return -1;
            for (int entry = map->Buckets[item.GuidHash & (map->BucketCapacity - 1)], steps = 0;
                 entry >= 0 && steps <= map->Capacity; entry = map->Next[entry], steps++)
                if (map->Keys[entry].GuidHash == item.GuidHash)
                    return ((int*)map->Values)[entry];
            return -1;
        }
    }

    public class SetupServerSettings : SystemBase
    {
        public struct PrefabBufferKey : IEquatable<PrefabBufferKey>
        {
            public Entity Entity;
            public int BufferIndex;

            public bool Equals(PrefabBufferKey other) => Entity.Equals(other.Entity) && BufferIndex == other.BufferIndex;
            public override bool Equals(object obj) => obj is PrefabBufferKey other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(Entity, BufferIndex);
        }

        // The recipe requirement amounts as the prefabs had them, before the server's settings scaled them.
        public NativeParallelHashMap<PrefabBufferKey, int> _OriginalRecipeRequirementBufferAmount;

        public override void OnCreate()
        {
            _OriginalRecipeRequirementBufferAmount = new NativeParallelHashMap<PrefabBufferKey, int>(512, Allocator.Persistent);
        }
    }
}

namespace Stunlock.Core
{
    // Which recipe list of a station a recipe is offered in.
    public enum StationRecipeList
    {
        Refinement = 0,
        Workstation,
    }
}
