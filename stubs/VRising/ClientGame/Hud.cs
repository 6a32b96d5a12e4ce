// Stand-in for the V Rising client's UI as the game builds it (its HUD, fullscreen menu, map, prison cell window,
// main menu and the pictures its UI is drawn with), game content that cannot be had here. Only the parts that
// the client mod looks up by name, path or type are built, with the names the game gives them; the pictures are
// plain textures (a fill and a rim) of the names and sizes the mod asks for.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProjectM
{
    /// <summary>
    /// Builds the client's UI as GameObjects under canvases and hands the parts to the world's
    /// systems: the mappers, the chat system, the buff bar system and UI data. Build must run after
    /// those systems exist in the world, because it fetches them with GetExistingSystemManaged. It
    /// creates every named sprite and the glyph sprites before making any node, because Picture and
    /// CharacterView find sprites by name through Resources.FindObjectsOfTypeAll. Picture chooses a
    /// sliced image only when the sprite it found has a border. That is why CharacterView sets the
    /// Reset button's sprite afterwards and then makes the image sliced itself.
    /// </summary>
    public static class ClientHud
    {
        private static readonly TMP_FontAsset Font = new("Game SDF");

        // The game's tab row, in its order: the map is the fifth tab and the social tab the sixth.
        public static readonly string[] TabNames = { "Character", "Inventory", "Abilities", "Research", "Map", "Social", "Options" };

        // The game's pictures: name, width, height, rim (the 9-slice border; 0 = not sliced), fill colour.
        private static readonly (string Name, int Width, int Height, int Rim, Color32 Fill)[] Pictures =
        {
            ("AttributeSlot_Default", 64, 64, 8, new Color32(40, 36, 40, 255)),
            ("AttributeSlot_FocusFrame24px", 64, 64, 24, new Color32(200, 160, 90, 255)),
            ("Background", 64, 64, 16, new Color32(20, 18, 22, 240)),
            ("ListButton_TopGradient", 64, 32, 0, new Color32(60, 20, 20, 255)),
            ("SimpleProgressBar_Empty_Default", 128, 16, 4, new Color32(30, 30, 30, 255)),
            ("SimpleProgressBar_Mask", 128, 16, 4, new Color32(255, 255, 255, 255)),
            ("SimpleProgressBar_Fill", 128, 16, 0, new Color32(170, 30, 30, 255)),
            ("Divider_Big_02", 256, 12, 0, new Color32(150, 120, 80, 255)),
            ("Divider_Big_03", 256, 4, 0, new Color32(110, 90, 60, 255)),
            ("ScrollBar_Bar", 16, 128, 4, new Color32(40, 40, 40, 255)),
            ("ScrollBar_Handle", 16, 64, 4, new Color32(140, 120, 90, 255)),
            ("BloodOrb", 84, 84, 0, new Color32(160, 20, 20, 255)),
            ("Button_Normal", 152, 48, 12, new Color32(90, 20, 20, 255)),
            ("Button_Normal", 96, 40, 10, new Color32(90, 20, 20, 255)),
            ("Tooltip_BG_02", 128, 128, 24, new Color32(16, 14, 18, 245)),
            ("Divider_Horizontal", 256, 8, 0, new Color32(120, 100, 70, 255)),
            ("ShortHealthBar_Frame", 128, 20, 4, new Color32(50, 45, 40, 255)),
            ("BlackSquare", 8, 8, 0, new Color32(0, 0, 0, 255)),
            ("ItemFrame_Normal", 64, 64, 8, new Color32(70, 60, 50, 255)),
        };

        // The controls the game has glyphs for, by the end of their control path.
        private static readonly string[] Controls =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
            "leftStickPress", "rightStickPress", "dpad/up", "dpad/down", "dpad/left", "dpad/right", "start", "select", "rightStick", "dpad",
        };

        // Builds the game's UI for the client world: its canvases, the mappers' menus, the pictures and the glyphs.
        public static void Build(Unity.Entities.World world)
        {
            foreach (var picture in Pictures)
                MakeSprite(picture.Name, picture.Width, picture.Height, picture.Rim, picture.Fill);
            var mapping = new ControlsVisualMapping { name = "ControlsVisualMapping" };
            mapping.XboxData = Glyphs("Xbox");
            mapping.PSData = Glyphs("PS");

            new GameObject("EventSystem").AddComponent<EventSystem>();

            UIDataSystem ui = world.GetExistingSystemManaged<UIDataSystem>();
            Transform hud = RootCanvas("BottomBarCanvas", 10).transform;
            ui._BottomBar_Keyboard = KeyboardBar(hud);
            ui._BottomBar_Gamepad = PadBar(hud);
            world.GetExistingSystemManaged<BuffBarSystem>()._BuffBar = BuffBar(hud);
            world.GetExistingSystemManaged<ClientChatSystem>()._InputField = ChatWindow(RootCanvas("ChatCanvas", 20).transform);

            world.GetExistingSystemManaged<FullscreenMenuMapper>()._Menu = Menu(world);
            world.GetExistingSystemManaged<PrisonSubMenuMapper>()._Menu = PrisonMenu();
            MainMenu();
        }

        private static Sprite MakeSprite(string name, int width, int height, int rim, Color32 fill)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            var pixels = new Color32[width * height];
            var edge = new Color32((byte)(fill.r / 2), (byte)(fill.g / 2), (byte)(fill.b / 2), fill.a);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = rim > 0 && (x < rim / 4 + 1 || y < rim / 4 + 1 || x >= width - rim / 4 - 1 || y >= height - rim / 4 - 1) ? edge : fill;
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(name, texture, new Vector4(rim, rim, rim, rim));
        }

        private static Il2CppReferenceArray<ControlsVisualMapping.Entry> Glyphs(string pad) =>
            new(Controls.Select(control => new ControlsVisualMapping.Entry
            {
                ControlPath = "<Gamepad>/" + control,
                InputSprite = MakeSprite($"{pad}_{control.Replace('/', '_')}", 32, 32, 0, new Color32(220, 220, 220, 255)),
            }).ToArray());

        private static GameObject RootCanvas(string name, int order)
        {
            var go = new GameObject(name);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.sortingOrder = order;
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        // A UI node placed in its parent: anchors, pivot, position and size.
        private static RectTransform Node(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 at, Vector2 size)
        {
            var go = new GameObject(name);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            return rect;
        }

        private static RectTransform Fill(string name, Transform parent) =>
            Node(name, parent, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

        private static Image Picture(RectTransform node, string sprite, Color color)
        {
            Image image = node.gameObject.AddComponent<Image>();
            image.sprite = sprite == null ? null : Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == sprite);
            image.type = image.sprite != null && image.sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            image.color = color;
            return image;
        }

        // A game text: localised when it has a key, scaled by the accessibility setting.
        private static TextMeshProUGUI Text(RectTransform node, string text, float size, string key = null)
        {
            TextMeshProUGUI label = node.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = Font;
            label.fontSize = size;
            label.text = text;
            label.alignment = TextAlignmentOptions.Center;
            node.gameObject.AddComponent<TextAccessibilityScaler>().BaseFontSize = size;
            if (key != null)
            {
                var asset = new AssetGuid(key.GetHashCode(), 0x6c6f63, 0, 0);
                Localization.LocalizedStrings[asset] = text;
                node.gameObject.AddComponent<LocalizedText>().Key = new LocalizationKey(asset);
            }
            return label;
        }

        // The keyboard's action bar: eight slots at the bottom of the screen, with the tooltip beside them.
        private static BottomBar KeyboardBar(Transform hud)
        {
            RectTransform root = Node("BottomBar_Keyboard", hud, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(600f, 120f));
            BottomBar bar = root.gameObject.AddComponent<BottomBar>();
            RectTransform parent = Fill("ActionBarParent", root);
            bar.ActionBar = Node("ActionBar", parent, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(8 * 56f, 56f));
            string[] keys = { "1", "2", "3", "4", "Q", "E", "R", "C" };
            for (int i = 0; i < keys.Length; i++)
                Slot($"ActionBarEntry_{i}", bar.ActionBar, new Vector2(28f + 56f * i, 0f), keys[i], i);
            RectTransform tooltip = Node("TooltipParent", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(300f, 200f));
            RectTransform fake = Fill("FakeTooltip", tooltip);
            Picture(fake, "Tooltip_BG_02", Color.white).pixelsPerUnitMultiplier = 2f;
            fake.gameObject.SetActive(false);
            return bar;
        }

        // One slot as the game builds it: its ground and icon, frames, count, keybind and item info.
        private static void Slot(string name, Transform bar, Vector2 at, string key, int index)
        {
            RectTransform slot = Node(name, bar, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), at, new Vector2(48f, 48f));
            slot.gameObject.AddComponent<ActionBarEntry>().SlotIndex = index;
            RectTransform ground = Fill("Background", slot);
            slot.gameObject.AddComponent<Button>().targetGraphic = Picture(ground, "BlackSquare", Color.white);
            Picture(Fill("Icon", ground), null, Color.white).enabled = false;
            Picture(Fill("SelectedFrame", ground), "ItemFrame_Normal", Color.white).gameObject.SetActive(false);
            Picture(Fill("Overlay", ground), null, new Color(0f, 0f, 0f, 0.5f)).gameObject.SetActive(false);
            Fill("BrokenParent", ground).gameObject.SetActive(false);
            TextMeshProUGUI count = Text(Fill("CountText", slot), string.Empty, 14f);
            count.alignment = TextAlignmentOptions.BottomRight;
            RectTransform plate = Node("KeybindBackground", slot, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(24f, 18f));
            Picture(plate, "BlackSquare", new Color(0f, 0f, 0f, 0.6f));
            Text(Fill("Keybind", plate), key, 12f, $"keybind.{key}");
            Fill("ExtraItemInfo", slot).gameObject.SetActive(false);
        }

        // The controller's action bar: two groups of four boxes, shown while the pad is in use.
        private static BottomBar PadBar(Transform hud)
        {
            RectTransform root = Node("BottomBar_Gamepad", hud, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(600f, 120f));
            BottomBar bar = root.gameObject.AddComponent<BottomBar>();
            bar.ActionBar = Node("ActionBar_Gamepad", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(560f, 110f));
            for (int group = 0; group < 2; group++)
            {
                RectTransform half = Node($"Bar_{group}", bar.ActionBar, new Vector2(group * 0.5f, 0f), new Vector2(group * 0.5f + 0.5f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                for (int i = 0; i < 4; i++)
                {
                    RectTransform box = Node($"Box_{i}", half, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2((i % 2 - 0.5f) * 56f, (i / 2 - 0.5f) * 52f), new Vector2(48f, 48f));
                    Picture(box, "BlackSquare", Color.white);
                    TextMeshProUGUI count = Text(Fill("CountText", box), string.Empty, 14f);
                    count.alignment = TextAlignmentOptions.BottomRight;
                }
            }
            root.gameObject.SetActive(false);
            return bar;
        }

        // The buff bar above the action bar: eight entries (an icon, a name, the time left), each hidden until a buff shows in it.
        private static RectTransform BuffBar(Transform hud)
        {
            RectTransform bar = Node("BuffBar", hud, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 150f), new Vector2(8 * 56f, 76f));
            for (int i = 0; i < 8; i++)
            {
                RectTransform entry = Node($"BuffBarEntry_{i}", bar, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(56f * i, 0f), new Vector2(48f, 76f));
                Picture(Node("Icon", entry, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(40f, 40f)), null, Color.white);
                Text(Node("Time", entry, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 18f), new Vector2(0f, 16f)), string.Empty, 12f);
                Text(Node("Name", entry, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 16f)), string.Empty, 10f);
                entry.gameObject.SetActive(false);
            }
            return bar;
        }

        // The chat box: while its field is focused the player is typing.
        private static TMP_InputField ChatWindow(Transform canvas)
        {
            RectTransform window = Node("ChatWindow", canvas, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(20f, 200f), new Vector2(500f, 240f));
            Picture(window, "Background", new Color(1f, 1f, 1f, 0.3f));
            RectTransform field = Node("InputField", window, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 32f));
            return field.gameObject.AddComponent<TMP_InputField>();
        }

        // The fullscreen menu: the row of outer tabs and a view per tab, closed until opened.
        private static FullscreenMenu Menu(Unity.Entities.World world)
        {
            GameObject canvas = RootCanvas("FullscreenMenu", 50);
            FullscreenMenu menu = canvas.AddComponent<FullscreenMenu>();
            RectTransform root = Fill("Root", canvas.transform);
            Picture(root, "Background", new Color(1f, 1f, 1f, 0.95f));
            RectTransform outer = Fill("OuterLayout", root);
            menu.OuterTabGroup = Node("OuterTabGroup", outer, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 64f));
            HorizontalLayoutGroup row = menu.OuterTabGroup.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8f;
            row.padding = new RectOffset { left = 8, top = 4 };
            RectTransform inner = Node("InnerLayout", outer, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), new Vector2(0f, -32f), new Vector2(0f, -64f));
            menu.ViewParent = inner;
            FullscreenMenuMapper mapper = world.GetExistingSystemManaged<FullscreenMenuMapper>();
            for (int i = 0; i < TabNames.Length; i++)
            {
                int index = i;
                RectTransform tab = Node("TabEntry_" + TabNames[i], menu.OuterTabGroup, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(172f, 56f));
                Image ground = Picture(tab, "ListButton_TopGradient", Color.white);
                TextMeshProUGUI name = Text(Fill("Name", tab), TabNames[i], 20f, "menu.tab." + TabNames[i]);
                SimpleStunButton button = tab.gameObject.AddComponent<SimpleStunButton>();
                button.targetGraphic = ground;
                button.TargetSettings = new Il2CppReferenceArray<ButtonTarget>(new[]
                {
                    new ButtonTarget
                    {
                        GraphicTargets = new Il2CppReferenceArray<Graphic>(new Graphic[] { ground, name }),
                        Colors = new ColorBlock
                        {
                            normalColor = new Color(0.6f, 0.6f, 0.6f, 1f), highlightedColor = new Color(0.85f, 0.85f, 0.85f, 1f),
                            pressedColor = Color.white, selectedColor = Color.white, disabledColor = new Color(0.3f, 0.3f, 0.3f, 1f),
                            colorMultiplier = 1f, fadeDuration = 0.1f,
                        },
                    },
                });
                button.onClick.AddListener(() => mapper.ShowTab(index));
                FullscreenMenu_OuterTabEntry entry = tab.gameObject.AddComponent<FullscreenMenu_OuterTabEntry>();
                GameObject view = Fill(TabNames[i] + "View", inner).gameObject;
                menu.Tabs.Add((entry, view));
            }
            CharacterView(menu.Tabs[0].View.transform);
            world.GetExistingSystemManaged<MapMenuMapper>()._MapMenu = MapView(menu.Tabs[4].View);
            menu.Show(0);
            canvas.SetActive(false);
            return menu;
        }

        // The character view holds the game's styled buttons: the attributes tab and a plain button.
        private static void CharacterView(Transform view)
        {
            RectTransform tab = Node("AttributesTabButton", view, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, -20f), new Vector2(200f, 48f));
            Picture(tab, "AttributeSlot_Default", Color.white);
            tab.gameObject.AddComponent<SimpleStunButton>().targetGraphic = tab.GetComponent<Image>();
            HorizontalLayoutGroup layout = tab.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset { left = 12, right = 12, top = 6, bottom = 6 };
            tab.gameObject.AddComponent<ContentSizeFitter>();
            tab.gameObject.AddComponent<LayoutElement>();
            RectTransform text = Fill("Text", tab);
            Text(text, "Attributes", 20f, "menu.attributes");
            text.gameObject.AddComponent<LayoutElement>();

            RectTransform button = Node("RespecButton", view, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(240f, -20f), new Vector2(152f, 48f));
            Picture(button, null, Color.white).sprite = Resources.FindObjectsOfTypeAll<Sprite>().First(s => s.name == "Button_Normal" && (int)s.rect.width == 152);
            button.GetComponent<Image>().type = Image.Type.Sliced;
            button.gameObject.AddComponent<SimpleStunButton>().targetGraphic = button.GetComponent<Image>();
            button.gameObject.AddComponent<LayoutElement>();
            Text(Fill("Text", button), "Reset", 18f, "menu.reset");
        }

        // The world map: its picture, the player's marker on the map's content and the event markers' node.
        private static MapMenu MapView(GameObject view)
        {
            MapMenu map = view.AddComponent<MapMenu>();
            RectTransform content = Node("MapContent", view.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1024f, 1024f));
            map.MapTexture = content.gameObject.AddComponent<RawImage>();
            map.MapTexture.texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "WorldMap" };
            map.POIEventMarkerNode = Fill("POIEventMarkers", content);
            map.PlayerMarker = Picture(Node("PlayerMarker", content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(24f, 24f)), "BloodOrb", Color.white);
            GameObject prefab = new("POIEventPolygonEntry") { hideFlags = HideFlags.HideAndDontSave };
            prefab.AddComponent<RectTransform>();
            prefab.SetActive(false);
            map.POIEventMarkerPrefab = prefab.AddComponent<POIEventPolygonEntry>();
            map.POIEventMarkerPrefab.Image = prefab.AddComponent<Image>();
            return map;
        }

        // The prison cell window: its active part holds the info rows, the misery row among them.
        private static PrisonSubMenu PrisonMenu()
        {
            GameObject canvas = RootCanvas("PrisonMenuCanvas", 40);
            RectTransform window = Node("PrisonSubMenu", canvas.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 400f));
            PrisonSubMenu menu = window.gameObject.AddComponent<PrisonSubMenu>();
            RectTransform active = Fill("Parent - Active", window);
            Picture(active, "Background", Color.white);
            RectTransform info = Node("InfoParent", Fill("Content", active), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(-40f, 120f));
            info.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 4f;
            foreach (string row in new[] { "HealthIcon", "MiseryIcon" })
            {
                RectTransform line = Node(row, info, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, 32f));
                Picture(line, "BloodOrb", Color.white);
                TextMeshProUGUI text = Text(Node("Text", line, Vector2.zero, Vector2.one, new Vector2(0f, 0.5f), new Vector2(40f, 0f), new Vector2(-40f, 0f)), row == "MiseryIcon" ? "Misery 0%" : "Health 100%", 16f, "prison." + row);
                text.alignment = TextAlignmentOptions.MidlineLeft;
            }
            active.gameObject.SetActive(false);
            return menu;
        }

        // The main menu: Continue joins the game the player last joined.
        private static void MainMenu()
        {
            GameObject canvas = RootCanvas("MainMenuCanvas", 60);
            MainMenuNewView view = canvas.AddComponent<MainMenuNewView>();
            RectTransform button = Node("ContinueButton", canvas.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(152f, 48f));
            Picture(button, null, Color.white);
            SimpleStunButton continueButton = button.gameObject.AddComponent<SimpleStunButton>();
            continueButton.onClick.AddListener(view.ContinueButton_OnClick);
            Text(Fill("Text", button), "Continue", 18f, "menu.continue");
        }
    }
}
