// Stand-in for V Rising's client-side systems (ProjectM.UI mappers, the chat, input contexts, the packet receiver
// and sender), game code that cannot be had here. The mappers hold the menus the client's UI is built into; the
// chat system shows the server's messages left after its update and removes them; the packet systems carry chat
// between the client world and the server over the client's connection.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.InputSystem;

namespace ProjectM
{
    // The IL2CPP interface proxy of an input context, made over the object that implements it.
    public class IInputContext : Il2CppObjectBase
    {
        public IInputContext(IntPtr pointer) : base(pointer) { }
    }

    // Input contexts in order: while one is registered, the game's gameplay input waits behind it.
    public class InputActionSystem : SystemBase
    {
        public readonly List<(IInputContext Context, Il2CppSystem.Object Owner, int Order)> _InputContexts = new();

        public void AddInputContext(IInputContext context, Il2CppSystem.Object owner, int order)
        {
            _InputContexts.Add((context, owner, order));
            _InputContexts.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        public void RemoveInputContext(IInputContext context) => _InputContexts.RemoveAll(c => c.Context.Pointer == context.Pointer);

        // Whether the game's own gameplay input (attack, cast) is held back this frame.
        public bool GameplayInputBlocked => _InputContexts.Count > 0;
    }
}

namespace ProjectM.UI
{
    public class ClientChatSystem : SystemBase
    {
        // The context the chat registers while the player types.
        public class ChatFocusedInputContext : Il2CppSystem.Object
        {
        }

        public EntityQuery _ReceiveChatMessagesQuery;

        public InputActionSystem _InputActionSystem;

        // The messages shown in the chat window, oldest first; a host may print them as they come.
        public readonly List<string> Shown = new();

        public static event Action<World, string> MessageShown;

        public override void OnCreate()
        {
            _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            _InputActionSystem = World.GetExistingSystemManaged<InputActionSystem>();
        }

        // Shows every message received and not taken, then removes the events.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            _InputActionSystem ??= World.GetExistingSystemManaged<InputActionSystem>();
            if (_ReceiveChatMessagesQuery.IsEmptyIgnoreFilter) return;
            NativeArray<Entity> entities = _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
            foreach (Entity entity in entities)
            {
                string text = EntityManager.GetComponentData<ChatMessageServerEvent>(entity).MessageText.ToString();
                Shown.Add(text);
                MessageShown?.Invoke(World, text);
                EntityManager.DestroyEntity(entity);
            }
            entities.Dispose();
        }

        // What the player types into the chat box and sends: a chat network event for the client to send.
        public void Say(string text)
        {
            Entity entity = EntityManager.CreateEntity();
            EntityManager.AddComponentData(entity, new NetworkEventType { EventId = NetworkEvents.EventId_ChatMessageEvent });
            EntityManager.AddComponentData(entity, new ChatMessageEvent { MessageType = ChatMessageType.System, MessageText = new FixedString512Bytes(text) });
            EntityManager.AddComponentData(entity, new SendNetworkEventTag());
        }
    }

    public class UIDataSystem : SystemBase
    {
        public BottomBar _BottomBar_Keyboard;
        public BottomBar _BottomBar_Gamepad;
    }

    public class FullscreenMenuMapper : SystemBase
    {
        public FullscreenMenu _Menu;
        public int _SelectedOuterTab;

        // The shoulder buttons step between the outer tabs while the menu is open.
        public override void OnUpdate()
        {
            if (_Menu == null || !_Menu.gameObject.activeInHierarchy || Gamepad.current == null) return;
            if (Gamepad.current.leftShoulder.wasPressedThisFrame) GamepadTabOuterNavigationOffset(-1);
            if (Gamepad.current.rightShoulder.wasPressedThisFrame) GamepadTabOuterNavigationOffset(1);
        }

        // Steps the chosen tab by offset (kept within the row) and shows its view.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GamepadTabOuterNavigationOffset(int offset)
        {
            if (_Menu == null || _Menu.Tabs.Count == 0) return;
            _SelectedOuterTab = Math.Clamp(_SelectedOuterTab + offset, 0, _Menu.Tabs.Count - 1);
            _Menu.Show(_SelectedOuterTab);
            _Menu.Tabs[_SelectedOuterTab].Tab.GetComponent<SimpleStunButton>()?.onClick.Invoke();
        }
    }

    public class MapMenuMapper : SystemBase
    {
        public MapMenu _MapMenu;

        // World x/z to the map's anchored position; set once the map has been drawn.
        public float4x4 _WorldToAnchoredSpace;
        public bool HasSetProjectionMatrix;
    }

    public static class MapUtils
    {
        // The matrix applied to (x, y, 0, 1); y is the world's z.
        public static float3 GetAnchoredPositionFromWorldPos2d(float4x4 worldToAnchored, float2 worldPos)
        {
            float4x4 m = worldToAnchored;
            return new float3(
                m.c0.x * worldPos.x + m.c1.x * worldPos.y + m.c3.x,
                m.c0.y * worldPos.x + m.c1.y * worldPos.y + m.c3.y,
                m.c0.z * worldPos.x + m.c1.z * worldPos.y + m.c3.z);
        }
    }

    public class PrisonSubMenuMapper : SystemBase
    {
        public PrisonSubMenu _Menu;
    }
}

namespace ProjectM.Network
{
    // Turns what came down the client's connection into the game's events: each line is a system message.
    public class ReceivePacketSystem : SystemBase
    {
        public struct EntityToSpawn
        {
            public PrefabGUID PrefabGUID;
            public Entity Entity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            while (ClientConnection.TryReceive(out string line))
                ChatMessageServerEvent.Receive(EntityManager, line);
        }
    }

    // Sends the network events the client made (SendNetworkEventTag) and removes them; chat goes as its text.
    public class SendNetworkEventSystem : SystemBase
    {
        private EntityQuery _toSend;

        public override void OnCreate() =>
            _toSend = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<NetworkEventType>());

        public override void OnUpdate()
        {
            NativeArray<Entity> entities = _toSend.ToEntityArray(Allocator.Temp);
            foreach (Entity entity in entities)
            {
                NetworkEventType kind = EntityManager.GetComponentData<NetworkEventType>(entity);
                if (kind.EventId == NetworkEvents.EventId_ChatMessageEvent && EntityManager.HasComponent<ChatMessageEvent>(entity))
                    ClientConnection.Send(EntityManager.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString());
                EntityManager.DestroyEntity(entity);
            }
            entities.Dispose();
        }
    }
}
