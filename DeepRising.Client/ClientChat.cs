/*
 * sends a chat message as a network event. TrySend finds the local user and character entities,
 * creates a new entity and fills it with FromCharacter, NetworkEventType and the ChatMessageEvent
 * before tagging it with SendNetworkEventTag. TryFindSingle, Read and Add reach components by type
 * index and copy values through raw pointers with Marshal.
 */
using System.Runtime.InteropServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DeepRising.Client;

// a chat message sent on the player's own behalf, as a network event from the local user and character.
internal static class ClientChat
{
    public static bool TrySend(World world, string text)
    {
        var entityManager = world.EntityManager;
        // when either the local user or the local character is missing, as before a world is
        // joined, it returns false and creates no entity.
        if (!TryFindSingle<LocalUser>(entityManager, out var user)
            || !TryFindSingle<LocalCharacter>(entityManager, out var character))
        {
            return false;
        }

        var message = new ChatMessageEvent
        {
            MessageType = ChatMessageType.System,
            MessageText = new FixedString512Bytes(text),
            ReceiverEntity = Read<NetworkId>(entityManager, user),
        };
        var entity = entityManager.CreateEntity();
        Add(entityManager, entity, new FromCharacter { User = user, Character = character });
        Add(entityManager, entity, new NetworkEventType
        {
            EventId = NetworkEvents.EventId_ChatMessageEvent,
            IsAdminEvent = false,
            IsDebugEvent = false,
        });
        Add(entityManager, entity, message);
        // the tag goes on only after the three data components hold their values.
        entityManager.AddComponent(entity, new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<SendNetworkEventTag>(), ComponentType.AccessMode.ReadWrite));
        return true;
    }

    private static bool TryFindSingle<T>(EntityManager entityManager, out Entity entity)
    {
        entity = Entity.Null;
        var builder = new EntityQueryBuilder(Allocator.Temp).AddAll(
            new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<T>(), ComponentType.AccessMode.ReadOnly));
        var query = entityManager.CreateEntityQuery(ref builder);
        var entities = query.ToEntityArray(Allocator.Temp);
        try
        {
            // with no match, entity stays Entity.Null and the result is false. With several, the
            // first in the array is taken.
            if (entities.Length == 0)
            {
                return false;
            }
            entity = entities[0];
            return true;
        }
        finally
        {
            // the finally disposes the array, query and builder on both returns.
            entities.Dispose();
            query.Dispose();
            builder.Dispose();
        }
    }

    private unsafe static T Read<T>(EntityManager entityManager, Entity entity) where T : struct
    {
        var type = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        // the component's bytes are copied out through its read-only pointer into a managed T.
        return Marshal.PtrToStructure<T>(new System.IntPtr(entityManager.GetComponentDataRawRO(entity, type.TypeIndex)));
    }

    private unsafe static void Add<T>(EntityManager entityManager, Entity entity, T value) where T : struct
    {
        var type = new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<T>(), ComponentType.AccessMode.ReadWrite);
        entityManager.AddComponent(entity, type);
        // AddComponent leaves the component at its default. The value is then written into its
        // memory, with fDeleteOld false so nothing there is freed first.
        Marshal.StructureToPtr(value, new System.IntPtr(entityManager.GetComponentDataRawRW(entity, type.TypeIndex)), false);
    }
}
