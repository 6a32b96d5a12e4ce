// Stand-in for V Rising's client UI scripts (ProjectM.UI: the game's buttons, menus, map, controller glyphs and the
// scripts on its texts and action bar), game code that cannot be had here. They hold what the game's menus hold;
// a button's onClick is clicked by a host with Click, and a selectable tints its targets by its state each frame.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Stunlock.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ProjectM.UI
{
    public enum Transition { None, ColorTint, SpriteSwap }

    // One of a selectable's tint targets: the graphics it colours and the colours of each state.
    public class ButtonTarget : Il2CppSystem.Object
    {
        public bool Enabled = true;
        public Transition Transition = Transition.ColorTint;
        public Il2CppReferenceArray<Graphic> GraphicTargets;
        public ColorBlock Colors = ColorBlock.defaultColorBlock;
    }

    public class SimpleStunSelectable : Selectable
    {
        public bool ForceSelect;
        public bool ForceHighlight;
        public Il2CppReferenceArray<ButtonTarget> TargetSettings;

        // The game's own tinting, every frame after the scripts' updates.
        private void LateUpdate()
        {
            if (TargetSettings == null) return;
            foreach (ButtonTarget target in TargetSettings)
            {
                if (target == null || !target.Enabled || target.Transition != Transition.ColorTint || target.GraphicTargets == null) continue;
                ColorBlock colors = target.Colors;
                Color shade = !interactable ? colors.disabledColor
                    : ForceSelect ? colors.selectedColor
                    : ForceHighlight ? colors.highlightedColor
                    : colors.normalColor;
                foreach (Graphic graphic in target.GraphicTargets)
                    if (graphic != null) graphic.canvasRenderer.SetColor(shade * colors.colorMultiplier);
            }
        }

        protected override void AfterClone(Component original)
        {
            if (TargetSettings == null) return;
            TargetSettings = new Il2CppReferenceArray<ButtonTarget>(TargetSettings.Select(t => t == null ? null : new ButtonTarget
            {
                Enabled = t.Enabled,
                Transition = t.Transition,
                GraphicTargets = t.GraphicTargets == null ? null : new Il2CppReferenceArray<Graphic>(t.GraphicTargets.ToArray()),
                Colors = t.Colors,
            }).ToArray());
        }

        protected internal override void Remap(Dictionary<Component, Component> copies)
        {
            base.Remap(copies);
            if (TargetSettings == null) return;
            foreach (ButtonTarget target in TargetSettings)
                if (target?.GraphicTargets != null)
                    for (int i = 0; i < target.GraphicTargets.Length; i++)
                        target.GraphicTargets[i] = Copied(copies, target.GraphicTargets[i]);
        }
    }

    public class SimpleStunButton : SimpleStunSelectable
    {
        public Button.ButtonClickedEvent onClick { get; set; } = new();

        // A click as the player makes it: only on an active, enabled, interactable button.
        public bool Click()
        {
            if (!isActiveAndEnabled || !interactable) return false;
            onClick?.Invoke();
            return true;
        }

        protected override void AfterClone(Component original)
        {
            base.AfterClone(original);
            onClick = onClick?.Copy<Button.ButtonClickedEvent>();
        }
    }

    // The fullscreen menu (map, character, social, ... tabs): the row of outer tabs and the views they show.
    public class FullscreenMenu : MonoBehaviour
    {
        public RectTransform OuterTabGroup;
        public Transform ViewParent;

        // The game's own tabs, in order, each with the view it shows.
        internal readonly List<(FullscreenMenu_OuterTabEntry Tab, GameObject View)> Tabs = new();

        // Shows the view of the tab at index and marks that tab chosen.
        internal void Show(int index)
        {
            for (int i = 0; i < Tabs.Count; i++)
            {
                Tabs[i].View.SetActive(i == index);
                Tabs[i].Tab.Refresh(i == index, true, false);
            }
        }
    }

    public class FullscreenMenu_OuterTabEntry : MonoBehaviour
    {
        public bool IsNew;

        // Marks the tab chosen or not, usable or not, and whether it has news.
        public void Refresh(bool selected, bool enabled, bool isNew)
        {
            SimpleStunButton button = GetComponent<SimpleStunButton>();
            if (button != null)
            {
                button.ForceSelect = selected;
                button.interactable = enabled;
            }
            IsNew = isNew;
        }
    }

    public class MainMenuNewView : MonoBehaviour
    {
        // The address the game remembers from the last join that took place.
        public Stunlock.Network.ConnectAddress LastAddress;

        // A join that fails is logged and leaves the main menu up.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ContinueButton_OnClick()
        {
            if (LastAddress == null) throw new InvalidOperationException("there is no game to continue");
            try { JoinGame(LastAddress, LastAddress); }
            catch (System.Net.Sockets.SocketException exception) { Console.WriteLine($"Continue could not join {LastAddress}: {exception.Message}"); }
        }

        public void JoinGame(Stunlock.Network.ConnectAddress address, Stunlock.Network.ConnectAddress fallback)
        {
            Network.ClientConnection.Join(address);
            LastAddress = address;
            gameObject.SetActive(false);
        }
    }

    public class MapMenu : MonoBehaviour
    {
        public Image PlayerMarker;
        public RawImage MapTexture;
        public Transform POIEventMarkerNode;
        public POIEventPolygonEntry POIEventMarkerPrefab;
    }

    public class POIEventPolygonEntry : MonoBehaviour
    {
        public Image Image;
    }

    public class MapZoneMaskAsset : ScriptableObject
    {
        public int Width;
        public int Height;
        public float BlurSigma;
        public Il2CppStructArray<byte> ZoneBitMask;
    }

    // The controller glyphs for each kind of pad: a control path ("<Gamepad>/buttonSouth") and its picture.
    public class ControlsVisualMapping : ScriptableObject
    {
        public class Entry : Il2CppSystem.Object
        {
            public string ControlPath;
            public Sprite InputSprite;
        }

        public Il2CppReferenceArray<Entry> PSData;
        public Il2CppReferenceArray<Entry> XboxData;
    }

    public class PrisonSubMenu : MonoBehaviour
    {
    }

    // The action bar under the HUD: its slots are the children of ActionBar.
    public class BottomBar : MonoBehaviour
    {
        public RectTransform ActionBar;
    }

    public class ActionBarEntry : MonoBehaviour
    {
        public int SlotIndex;
    }

    // Keeps a text in the current language: its text is the key's text every frame.
    public class LocalizedText : MonoBehaviour
    {
        public LocalizationKey Key;

        private void Update()
        {
            TMP_Text text = GetComponent<TMP_Text>();
            if (text != null && Localization.HasKey(Key)) text.text = Localization.Get(Key);
        }
    }

    // Scales a text by the player's accessibility setting: its font size is its base size times the scale, every frame.
    public class TextAccessibilityScaler : MonoBehaviour
    {
        public static float Scale = 1f;
        public float BaseFontSize;

        private void LateUpdate()
        {
            TMP_Text text = GetComponent<TMP_Text>();
            if (text != null && BaseFontSize > 0f) text.fontSize = BaseFontSize * Scale;
        }
    }
}
