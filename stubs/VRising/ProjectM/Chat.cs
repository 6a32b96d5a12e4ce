// Stand-in for V Rising's chat on the server (ProjectM.Network.ChatMessageEvent, ChatMessageSystem, ServerChatUtils),
// game code that cannot be had here: a player's line becomes a ChatMessageEvent entity; ChatMessageSystem sends plain
// chat to the players; system messages go to one player. What reaches a player leaves through
// ServerBootstrapSystem.MessageToClient (the host sends it down that player's connection).
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM.Network
{
    public enum ChatMessageType
    {
        Global,
        Team,
        Whisper,
        Local,
        System,
    }

    public struct ChatMessageEvent : IComponentData
    {
        public FixedString512Bytes MessageText;
        public ChatMessageType MessageType;
        public NetworkId ReceiverEntity;
    }
}

namespace ProjectM
{
    public class ChatMessageSystem : SystemBase
    {
        public EntityQuery _ChatMessageQuery;

        public override void OnCreate()
        {
            _ChatMessageQuery = GetEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<FromCharacter>());
        }

        // Each chat line left by the time this runs goes to every connected player, named by its sender.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var bootstrap = World.GetExistingSystemManaged<ServerBootstrapSystem>();
            foreach (Entity entity in _ChatMessageQuery.ToEntityArray(Allocator.Temp))
            {
                ChatMessageEvent message = EntityManager.GetComponentData<ChatMessageEvent>(entity);
                FromCharacter from = EntityManager.GetComponentData<FromCharacter>(entity);
                string sender = EntityManager.GetComponentData<User>(from.User).CharacterName.ToString();
                foreach (ServerBootstrapSystem.ServerClient client in bootstrap._ApprovedUsersLookup)
                    if (EntityManager.GetComponentData<User>(client.UserEntity).IsConnected)
                        bootstrap.Send(client.UserEntity, sender, message.MessageText.ToString());
                EntityManager.DestroyEntity(entity);
            }
        }
    }

    public static class ServerChatUtils
    {
        public static void SendSystemMessageToClient(EntityManager entityManager, User user, ref FixedString512Bytes message)
        {
            var bootstrap = entityManager.World.GetExistingSystemManaged<ServerBootstrapSystem>();
            foreach (ServerBootstrapSystem.ServerClient client in bootstrap._ApprovedUsersLookup)
                if (entityManager.GetComponentData<User>(client.UserEntity).PlatformId == user.PlatformId)
                    bootstrap.Send(client.UserEntity, null, message.ToString());
        }

        public static void SendSystemMessageToAllClients(EntityManager entityManager, ref FixedString512Bytes message)
        {
            var bootstrap = entityManager.World.GetExistingSystemManaged<ServerBootstrapSystem>();
            foreach (ServerBootstrapSystem.ServerClient client in bootstrap._ApprovedUsersLookup)
                bootstrap.Send(client.UserEntity, null, message.ToString());
        }
    }
}
