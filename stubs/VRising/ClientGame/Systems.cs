// Stand-in for V Rising's client-side systems (ProjectM.UI mappers, the chat, input contexts, the packet receiver
// and sender), game code that cannot be had here. The mappers hold the menus the client's UI is built into; the
// chat system shows the server's messages left after its update and removes them; the packet systems carry chat
// between the client world and the server over the client's connection, and the receiver the state of the local
// character that the server sends.
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using ProjectM.Network;
using ProjectM.Shared;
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

        // The chat box's input field.
        public TMPro.TMP_InputField _InputField;

        // The messages shown in the chat window, oldest first; a host may print them as they come.
        public readonly List<string> Shown = new();

        public static event Action<World, string> MessageShown;

        public override void OnCreate()
        {
            _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            _InputActionSystem = World.GetExistingSystemManaged<InputActionSystem>();
        }

        // Return opens the chat box or sends it; then shows every message received and not taken, and removes the events.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            _InputActionSystem ??= World.GetExistingSystemManaged<InputActionSystem>();
            if (_InputField != null && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return))
            {
                if (!_InputField.isFocused) _InputField.ActivateInputField();
                else
                {
                    if (_InputField.text.Length > 0) Say(_InputField.text);
                    _InputField.text = string.Empty;
                    _InputField.DeactivateInputField();
                }
            }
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

        // The HUD shows the action bar of the device used last: a pad button shows the pad's, a key or click the keyboard's.
        public override void OnUpdate()
        {
            if (_BottomBar_Keyboard == null || _BottomBar_Gamepad == null) return;
            Gamepad pad = Gamepad.current;
            bool padUsed = pad != null && new[] { pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth, pad.leftShoulder,
                pad.rightShoulder, pad.leftTrigger, pad.rightTrigger, pad.leftStickButton, pad.rightStickButton, pad.startButton,
                pad.selectButton, pad.dpad.up, pad.dpad.down, pad.dpad.left, pad.dpad.right }.Any(b => b.wasPressedThisFrame);
            bool keysUsed = Keyboard.current?.anyKey.wasPressedThisFrame == true || Mouse.current?.leftButton.wasPressedThisFrame == true
                || Mouse.current?.rightButton.wasPressedThisFrame == true;
            if (!padUsed && !keysUsed) return;
            _BottomBar_Gamepad.gameObject.SetActive(padUsed);
            _BottomBar_Keyboard.gameObject.SetActive(!padUsed);
        }
    }

    public class FullscreenMenuMapper : SystemBase
    {
        public FullscreenMenu _Menu;
        public int _SelectedOuterTab;

        // M opens the menu on the map and closes it again, Escape closes it; the shoulder buttons step between its tabs.
        public override void OnUpdate()
        {
            if (_Menu == null) return;
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.M))
            {
                if (_Menu.gameObject.activeSelf) Close();
                else Open(Array.IndexOf(ClientHud.TabNames, "Map"));
            }
            else if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape) && _Menu.gameObject.activeSelf) Close();
            if (!_Menu.gameObject.activeInHierarchy || Gamepad.current == null) return;
            if (Gamepad.current.leftShoulder.wasPressedThisFrame) GamepadTabOuterNavigationOffset(-1);
            if (Gamepad.current.rightShoulder.wasPressedThisFrame) GamepadTabOuterNavigationOffset(1);
        }

        public void Open(int tab)
        {
            _Menu.gameObject.SetActive(true);
            ShowTab(tab);
        }

        public void Close() => _Menu.gameObject.SetActive(false);

        // What a click on one of the game's tabs does.
        public void ShowTab(int tab)
        {
            _SelectedOuterTab = tab;
            _Menu.Show(tab);
        }

        // Steps the chosen tab by offset (kept within the row) and shows its view.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GamepadTabOuterNavigationOffset(int offset)
        {
            if (_Menu == null || _Menu.Tabs.Count == 0) return;
            int to = Math.Clamp(_SelectedOuterTab + offset, 0, _Menu.Tabs.Count - 1);
            _Menu.Tabs[to].Tab.GetComponent<SimpleStunButton>()?.onClick.Invoke();
        }
    }

    public class MapMenuMapper : SystemBase
    {
        public MapMenu _MapMenu;

        // World x/z to the map's anchored position; set once the map has been drawn.
        public float4x4 _WorldToAnchoredSpace;
        public bool HasSetProjectionMatrix;

        // The world's width (x and z, centred on 0) that the map's content shows.
        public const float WorldWidth = 4096f;

        public override void OnUpdate()
        {
            if (_MapMenu == null || HasSetProjectionMatrix || !_MapMenu.gameObject.activeInHierarchy) return;
            var content = _MapMenu.PlayerMarker.rectTransform.parent as UnityEngine.RectTransform;
            float scale = content.rect.width / WorldWidth;
            _WorldToAnchoredSpace = float4x4.identity;
            _WorldToAnchoredSpace.c0 = new float4(scale, 0, 0, 0);
            _WorldToAnchoredSpace.c1 = new float4(0, scale, 0, 0);
            HasSetProjectionMatrix = true;
        }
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

        // What interacting with a prison cell does: the window's active part opens, and closes again.
        public void Show(bool open) => _Menu.transform.Find("Parent - Active").gameObject.SetActive(open);
    }
}

namespace ProjectM.Network
{
    // Turns what came down the client's connection into the game's events: a chat line is a system message; a state
    // line (ClientConnection.StateMark) is the server's word on the local character: a buff put on it is spawned from
    // the client's prefab and listed in _EntitiesToSpawn (a buff it has already gets the age sent), a buff taken off
    // goes, and its inventory takes the slots sent. The buffs age with the client's clock in between.
    public class ReceivePacketSystem : SystemBase
    {
        public struct EntityToSpawn
        {
            public PrefabGUID PrefabGUID;
            public Entity Entity;
        }

        // The entities the last packets asked to spawn.
        public NativeList<EntityToSpawn> _EntitiesToSpawn = new(Allocator.Persistent);

        private readonly Dictionary<string, Entity> _spawned = new(); // by the server's id of the buff

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            _EntitiesToSpawn.Clear();
            foreach (Entity buff in _spawned.Values)
                if (EntityManager.Exists(buff))
                    EntityManager.SetComponentData(buff, new Age { Value = EntityManager.GetComponentData<Age>(buff).Value + World.Time.DeltaTime });
            while (ClientConnection.TryReceive(out string line))
                if (line.StartsWith(ClientConnection.StateMark)) Apply(line[1..].Split(' '));
                else ChatMessageServerEvent.Receive(EntityManager, line);
        }

        private void Apply(string[] words)
        {
            NativeArray<Entity> local = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>()).ToEntityArray(Allocator.Temp);
            if (local.Length == 0)
                return;
            Entity character = local[0];
            switch (words[0])
            {
                case "buff":
                    if (!_spawned.TryGetValue(words[1], out Entity buff) || !EntityManager.Exists(buff))
                    {
                        var guid = new PrefabGUID(int.Parse(words[2]));
                        buff = _spawned[words[1]] = Buffs.Spawn(World, guid, character, character);
                        if (buff != Entity.Null)
                            EntityManager.RemoveComponent(buff, ComponentType.ReadWrite<SpawnTag>());
                        _EntitiesToSpawn.Add(new EntityToSpawn { PrefabGUID = guid, Entity = buff });
                    }
                    if (buff != Entity.Null)
                        EntityManager.SetComponentData(buff, new Age { Value = float.Parse(words[3], CultureInfo.InvariantCulture) });
                    break;
                case "unbuff":
                    if (_spawned.Remove(words[1], out Entity gone))
                        DestroyUtility.Destroy(EntityManager, gone);
                    break;
                case "inventory":
                    if (!Inventories.TryGet(EntityManager, character, out Entity inventory))
                        EntityManager.AddBuffer<InventoryInstanceElement>(character).Add(new InventoryInstanceElement { ExternalInventoryEntity = inventory = Inventories.Create(EntityManager, 0) });
                    DynamicBuffer<InventoryBuffer> slots = EntityManager.GetBuffer<InventoryBuffer>(inventory);
                    slots.Clear();
                    foreach (string[] slot in words.Skip(1).Select(word => word.Split(':')))
                        slots.Add(new InventoryBuffer { ItemType = new PrefabGUID(int.Parse(slot[0])), Amount = int.Parse(slot[1]) });
                    break;
            }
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
