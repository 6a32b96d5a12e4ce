// Stand-in for V Rising's ShowOnBuffBarData and the HUD's buff bar (game code that cannot be had here): the managed
// component of a buff prefab that says how the client's buff bar shows the buff, one entry per line it shows. The
// client's buff prefabs carry it as the game's converted prefabs do: one entry headed by the buff's name. The bar shows
// the entries of the buffs on the local character.
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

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

    // The HUD's buff bar (its entries made by ClientHud): an entry shown for each entry of the buffs on the local
    // character, with its name, icon and, when it shows one, the time left (the buff's LifeTime less its Age).
    public class BuffBarSystem : SystemBase
    {
        public RectTransform _BuffBar;

        public override void OnUpdate()
        {
            if (_BuffBar == null) return;
            var shown = new List<(string Name, Sprite Icon, string Left)>();
            NativeArray<Entity> local = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>()).ToEntityArray(Allocator.Temp);
            if (local.Length > 0 && EntityManager.HasComponent<BuffBuffer>(local[0]))
                foreach (BuffBuffer held in EntityManager.GetBuffer<BuffBuffer>(local[0]).ToArray())
                {
                    if (!EntityManager.Exists(held.Entity) || !EntityManager.HasComponent<ShowOnBuffBarData>(held.Entity)) continue;
                    float left = EntityManager.HasComponent<LifeTime>(held.Entity) && EntityManager.HasComponent<Age>(held.Entity)
                        ? EntityManager.GetComponentData<LifeTime>(held.Entity).Duration - EntityManager.GetComponentData<Age>(held.Entity).Value : 0;
                    foreach (ShowOnBuffBarData.Entry entry in EntityManager.GetComponentObject<ShowOnBuffBarData>(held.Entity).Entries)
                        shown.Add((Localization.Get(entry.Header), entry.Icon,
                            entry.DisplayLifetime && !entry.HideLifetimeText && left > 0 ? $"{(int)left / 60}:{(int)left % 60:00}" : string.Empty));
                }
            for (int i = 0; i < _BuffBar.childCount; i++)
            {
                Transform at = _BuffBar.GetChild(i);
                (string name, Sprite icon, string left) = i < shown.Count ? shown[i] : (string.Empty, null, string.Empty);
                at.gameObject.SetActive(i < shown.Count);
                at.Find("Icon").GetComponent<Image>().sprite = icon;
                at.Find("Name").GetComponent<TextMeshProUGUI>().text = name;
                at.Find("Time").GetComponent<TextMeshProUGUI>().text = left;
            }
        }
    }
}
