/*
 * Drives the client fishing UI as a MonoBehaviour, with all state held in static fields. Update
 * reads hotkeys and pad chords to toggle the bait panel or send the rod command, and forces the
 * panel closed when the world is unusable or the haul bar is active. On a timer it polls the
 * server, asking for the full list while the panel is open and for the on-hook bait otherwise. It
 * then updates the slot, panel, banner and haul bar and sets the gameplay click block. LateUpdate
 * runs other per-frame systems, and each step is timed under a label through FrameTimings.
 */
using DeepRising.Probe;
using DeepRising.Shared;
using Il2CppInterop.Runtime;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Canvas = UnityEngine.Canvas;

namespace DeepRising.Client
{
    public class BaitWindow : MonoBehaviour
    {
        /// <summary>
        /// The IntPtr constructor lets Il2CppInterop wrap the native object for this injected type.
        /// </summary>
        public BaitWindow(IntPtr pointer) : base(pointer) { }

        private const KeyCode CloseKey = KeyCode.Escape;
        private const float ListRefreshSeconds = 1.5f;
        private const float OnHookRefreshSeconds = 2f;

        private static bool _open;
        private static float _nextRefresh;
        private static Canvas.WillRenderCanvases _beforeDraw;

        private void Start()
        {
            // The converted delegate is kept in a field, and that same instance is added to
            // willRenderCanvases.
            _beforeDraw = (Canvas.WillRenderCanvases)(Action)FishingTab.BeforeDraw;
            Canvas.willRenderCanvases += _beforeDraw;
        }

        private static bool IsTyping()
        {
            // True only when the selected UI object has a focused TMP input field; hotkeys are
            // ignored while this holds.
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected == null) { return false; }
            var field = selected.GetComponent<TMP_InputField>();
            return field != null && field.isFocused;
        }

        private static void Toggle()
        {
            _open = !_open;
            // Resetting the timer makes the next Update send a request at once: the list when
            // opening, the on-hook bait when closing.
            _nextRefresh = 0f;
        }

        private static void Close() => _open = false;

        private static void Pick(BaitListEntry? bait)
        {
            // Choosing a bait or accessory also closes the panel.
            BaitState.Choose(bait);
            _open = false;
        }

        private static void PickAccessory(BaitListEntry? accessory)
        {
            BaitState.ChooseAccessory(accessory);
            _open = false;
        }

        private void LateUpdate()
        {
            long started = FrameTimings.Start();
            ClientItemHooks.PumpClientWorlds();
            FrameTimings.Stop("items", started);

            started = FrameTimings.Start();
            MapAreas.Update();
            FrameTimings.Stop("map areas", started);

            started = FrameTimings.Start();
            WaterZones.Update();
            FrameTimings.Stop("water zones", started);

            started = FrameTimings.Start();
            BrewBuffBar.Tick();
            FrameTimings.Stop("buff bar", started);

            started = FrameTimings.Start();
            FishingTab.Update();
            FrameTimings.Stop("fishing tab", started);

            started = FrameTimings.Start();
            PrisonNote.Update();
            FrameTimings.Stop("prison note", started);
            FrameTimings.EndFrame("client");
        }

        private void Update()
        {
            long started = FrameTimings.Start();
            Pad.Update();
            FrameTimings.Stop("pad", started);
            started = FrameTimings.Start();

            // The branches exclude each other: when the world is unusable or the haul bar is
            // active no hotkey runs, and in a single frame the bait panel key wins over the rod
            // key.
            if (!BaitState.IsUsable || HaulBar.IsActive)
            {
                _open = false;
            }
            else if (!IsTyping()
                && (ClientSettings.Pressed(ClientSettings.BaitPanelKey)
                    || Pad.ChordPressed(ClientSettings.PadBaitPanel)))
            {
                Toggle();
            }
            else if (!IsTyping()
                && (ClientSettings.Pressed(ClientSettings.RodKey)
                    || Pad.ChordPressed(ClientSettings.PadRod)))
            {
                ClientChat.TrySend(BaitState.World, ".fish rod");
            }

            // Escape, or the bait slot leaving the screen, closes an open panel.
            if (_open && (Input.GetKeyDown(CloseKey) || !BaitSlot.IsOnScreen))
            {
                _open = false;
            }

            // Polling waits until the custom item registry is ready for the world. For example,
            // opening at t=10 sends a list request at 10 and the next at 11.5; while the panel is
            // closed the requests come 2 seconds apart.
            if (BaitState.IsUsable && DeepRising.CustomItems.CustomItemRegistry.IsReadyForBuffs(BaitState.World)
                && Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + (_open ? ListRefreshSeconds : OnHookRefreshSeconds);
                if (!(_open ? BaitState.RequestList() : BaitState.RequestOnHook()))
                {
                    // A failed request closes the panel; it has no effect when the panel is
                    // already closed.
                    _open = false;
                }
            }

            FrameTimings.Stop("keys and requests", started);
            started = FrameTimings.Start();
            // Clicking the bait slot calls Toggle, just as the hotkey does.
            BaitSlot.Update(Toggle);
            FrameTimings.Stop("bait slot", started);
            started = FrameTimings.Start();
            BaitPanel.Update(_open, Pick, PickAccessory, Close);
            FrameTimings.Stop("bait panel", started);
            started = FrameTimings.Start();
            Banner.Update();
            FrameTimings.Stop("banner", started);
            started = FrameTimings.Start();
            HaulBar.Update(IsTyping());
            FrameTimings.Stop("haul", started);

            started = FrameTimings.Start();
            // The click block is on only with a usable world and the mouse over the slot or panel,
            // the haul bar active, the panel open while the pad is in use, the fishing tab holding
            // the controller, or the pad modifier held.
            var takesController = HaulBar.IsActive || (_open && Pad.InUse) || FishingTab.TakesController;
            GameplayClickBlock.Set(BaitState.World,
                BaitState.IsUsable && (BaitSlot.IsUnderMouse || BaitPanel.IsUnderMouse || takesController
                                       || Pad.Held(ClientSettings.PadModifier)));
            FrameTimings.Stop("click block", started);
        }
    }
}
