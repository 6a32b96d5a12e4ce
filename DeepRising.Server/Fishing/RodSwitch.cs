using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using VampireCommandFramework;

namespace DeepRising.Server.Fishing;

/// <summary>The fishing pole in the character's hand. Holding it means holding
/// the pole buff; a player toggles it with a command.</summary>
internal static class RodSwitch
{
    /// <summary>The buff that holds the pole in the hand.</summary>
    private static readonly PrefabGUID PoleBuff = new(1697379100);
    /// <summary>
    /// The index for the main inventory; a rod kept anywhere else does not count.
    /// </summary>
    private const int MainInventoryIndex = 0;

    /// <summary>Shows the pole in the hand, or puts it away. Null on
    /// success, a message otherwise.</summary>
    public static string Toggle(Entity user, Entity character, string language)
    {
        // Holding the buff means holding the pole: the buff and the visible
        // weapon move together.
        foreach (var held in character.ReadAll<BuffBuffer>())
            if (held.PrefabGuid.GuidHash == PoleBuff.GuidHash)
            {
                DestroyUtility.Destroy(Core.EntityManager, held.Entity, DestroyDebugReason.TryRemoveBuff, null, 0);
                // The slot is put back at once rather than left for RepairAll.
                ShowHeldWeapon(character);
                return null;
            }
        // Only putting the pole up needs a rod; taking it down above works even without one.
        if (!CarriesPole(character)) return CommandMessages.NoPole(language);
        var fromCharacter = new FromCharacter { User = user, Character = character };
        var debugEvent = new ApplyBuffDebugEvent { BuffPrefabGUID = PoleBuff, Who = character.Read<NetworkId>() };
        Core.Server.GetExistingSystemManaged<DebugEventsSystem>().ApplyBuff(fromCharacter, debugEvent);
        // Only SlotId changes; SlotEntity still points at the real weapon, which ShowHeldWeapon
        // reads to undo this.
        ShowPole(character);
        return null;
    }

    /// <summary>Every player character that shows the pole without holding a
    /// rod gets the weapon of its slot shown again.</summary>
    public static void RepairAll()
    {
        var query = Core.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<PlayerCharacter>()),
            ComponentType.ReadOnly(Il2CppInterop.Runtime.Il2CppType.Of<Equipment>()));
        var entities = query.ToEntityArray(Unity.Collections.Allocator.Temp);
        try
        {
            // Only the slot is looked at here, not the pole buff.
            foreach (var entity in entities) ShowHeldWeapon(entity);
        }
        finally { entities.Dispose(); query.Dispose(); }
    }

    private static void ShowPole(Entity character)
    {
        if (!character.TryRead<Equipment>(out var equipment)) return;
        equipment.WeaponSlot.SlotId = VanillaFishing.FishingPole;
        character.Write(equipment);
    }

    /// <summary>When the weapon slot shows the pole, shows the slot's real
    /// weapon instead, or nothing if the slot is empty; a rod in the slot is
    /// left as it is.</summary>
    private static void ShowHeldWeapon(Entity character)
    {
        if (!character.TryRead<Equipment>(out var equipment)) return;
        if (equipment.WeaponSlot.SlotId.GuidHash != VanillaFishing.FishingPole.GuidHash) return;
        var visibleEntity = equipment.WeaponSlot.SlotEntity.GetEntityOnServer();
        // A null, destroyed or GUID-less slot entity counts as an empty slot.
        bool hasWeapon = !visibleEntity.Equals(Entity.Null) && Core.EntityManager.Exists(visibleEntity)
            && visibleEntity.Has<PrefabGUID>();
        // The real item is a rod (tier above 0), so the pole look matches it and stays.
        if (hasWeapon && Rods.TierOf(visibleEntity.Read<PrefabGUID>()) > 0) return;
        // The default PrefabGUID shows no weapon at all.
        equipment.WeaponSlot.SlotId = hasWeapon ? visibleEntity.Read<PrefabGUID>() : default;
        character.Write(equipment);
    }

    private static bool CarriesPole(Entity character)
    {
        if (!InventoryUtilities.TryGetInventoryEntity(Core.GameManager, character, out var inventory, MainInventoryIndex)) return false;
        var items = inventory.ReadAll<InventoryBuffer>();
        // Any item of rod tier above 0 in the main inventory is enough.
        for (int i = 0; i < items.Length; i++)
            if (Rods.TierOf(items[i].ItemType) > 0) return true;
        return false;
    }
}
