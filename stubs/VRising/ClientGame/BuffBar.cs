// Stand-in for V Rising's ShowOnBuffBarData (game code that cannot be had here): the managed component of a buff
// prefab that says how the client's buff bar shows the buff, one entry per line it shows. The client's buff prefabs
// carry it as the game's converted prefabs do: one entry headed by the buff's name.
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace ProjectM
{
    public class ShowOnBuffBarData : Il2CppSystem.Object
    {
        public class Entry : Il2CppSystem.Object
        {
            public LocalizationKey Header;
            public LocalizedStringBuilderBase Description;
            public Sprite Icon;
            public bool UseParentNameAndDescription;
            public bool DisplayLifetime = true;
            public bool HideLifetimeText;
        }

        public Il2CppSystem.Collections.Generic.List<Entry> Entries = new();
    }

    // Gives every buff prefab its buff bar data once the prefabs are there.
    public class BuffBarDataSystem : SystemBase
    {
        public override void OnUpdate()
        {
            PrefabCollectionSystem prefabs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (prefabs == null || !prefabs.GameDataInitialized) return;
            var builder = new EntityQueryBuilder(Allocator.Temp).AddAll(ComponentType.ReadOnly<Buff>()).WithOptions(EntityQueryOptions.IncludePrefab);
            EntityQuery query = EntityManager.CreateEntityQuery(ref builder);
            foreach (Entity buff in query.ToEntityArray(Allocator.Temp))
            {
                if (!EntityManager.HasComponent<PrefabGUID>(buff)) continue;
                PrefabGUID guid = EntityManager.GetComponentData<PrefabGUID>(buff);
                prefabs._PrefabLookupMap.TryGetName(guid, out string name);
                var key = new AssetGuid(guid.GuidHash, 4, 0, 0);
                Localization.LocalizedStrings[key] = name ?? guid.ToString();
                var data = new ShowOnBuffBarData();
                data.Entries.Add(new ShowOnBuffBarData.Entry { Header = new LocalizationKey(key), UseParentNameAndDescription = true });
                EntityManager.AddComponentObject(buff, data);
            }
            Enabled = false;
        }
    }
}
