// Stand-in for Unity UI (UnityEngine.UI: graphics, images, buttons, layout components) and UnityEngine.EventSystems,
// the engine's user interface, which cannot be had here. Components hold what is set on them; a button's onClick
// holds its listeners and a host clicks it with Click (or onClick.Invoke); the event system holds the selected
// object. Horizontal and vertical layout groups place their children before the canvases are drawn; the other
// layout components keep their settings.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        // The live, enabled event system (the game makes one with its UI).
        public static EventSystem current => Object.Live.OfType<EventSystem>().FirstOrDefault(e => e.isActiveAndEnabled);

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Material _material;

        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>();

        public CanvasRenderer canvasRenderer => gameObject.GetComponent<CanvasRenderer>();

        public virtual Material material
        {
            get => _material ?? Material.DefaultUI;
            set => _material = value;
        }

        /// <summary>
        /// Unity's Graphic lets IMaterialModifier components such as masks change the material it
        /// renders with, but in this stub the result is always the plain material.
        /// </summary>
        public Material materialForRendering => material;

        /// <summary>
        /// Unity's Graphic returns a shared white texture here, while this stub returns null.
        /// </summary>
        public virtual Texture mainTexture => null;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public enum OriginHorizontal { Left, Right }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public float fillAmount { get; set; } = 1f;

        public bool fillCenter { get; set; } = true;

        public bool preserveAspect { get; set; }

        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        /// <summary>
        /// With no sprite, Unity's Image falls back to the material's main texture or a white
        /// texture, while this stub returns null.
        /// </summary>
        public override Texture mainTexture => sprite?.texture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        /// <summary>
        /// With no texture set, Unity's RawImage falls back to the material's main texture or a
        /// white texture, while this stub returns null.
        /// </summary>
        public override Texture mainTexture => texture;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        protected internal override void Remap(Dictionary<Component, Component> copies) => targetGraphic = Copied(copies, targetGraphic);
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();

        // A click as the player makes it: only on an active, enabled, interactable button.
        public bool Click()
        {
            if (!isActiveAndEnabled || !interactable) return false;
            onClick?.Invoke();
            return true;
        }

        protected override void AfterClone(Component original) => onClick = onClick?.Copy<ButtonClickedEvent>();
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    /// <summary>
    /// Unity's RectMask2D clips its children's graphics to its rect, while this stub has an empty
    /// body and clips nothing.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class RectOffset : Il2CppSystem.Object
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();

        protected override void AfterClone(Component original) =>
            padding = new RectOffset { left = padding.left, right = padding.right, top = padding.top, bottom = padding.bottom };
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        // The layout pass before the canvases are drawn: every active group places its children.
        internal static void ArrangeAll()
        {
            foreach (HorizontalOrVerticalLayoutGroup group in Object.Live.OfType<HorizontalOrVerticalLayoutGroup>().ToList())
                if (group.isActiveAndEnabled) group.Arrange();
        }

        // The active children one after another from the top left, inside the padding and spacing apart, each at its
        // own size; a child whose LayoutElement ignores layout keeps its place.
        private void Arrange()
        {
            // Unity's groups also apply child alignment, the control-size and force-expand
            // settings and the preferred sizes from layout elements. None of that happens here, so
            // each child is only moved and keeps the size it already had.
            bool across = this is HorizontalLayoutGroup;
            float at = across ? padding.left : padding.top;
            foreach (Transform child in transform.Children)
            {
                if (!child.gameObject.activeSelf || child is not RectTransform rect) continue;
                if (child.gameObject.GetComponent<LayoutElement>()?.ignoreLayout == true) continue;
                Vector2 size = rect.rect.size;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.sizeDelta = size;
                float left = across ? at : padding.left, top = across ? padding.top : at;
                rect.anchoredPosition = new Vector2(left + rect.pivot.x * size.x, -top - (1f - rect.pivot.y) * size.y);
                at += (across ? size.x : size.y) + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>
    /// Unity's ContentSizeFitter resizes its rect to the preferred size of its content, while this
    /// stub has no fit settings and resizes nothing.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
    }
}

namespace UnityEngine.Events
{
    // Listeners called in the order added (Il2CppInterop takes managed Actions for UnityAction).
    public class UnityEvent : Il2CppSystem.Object
    {
        private List<Action> _calls = new();

        public void AddListener(Action call) => _calls.Add(call);

        public void RemoveListener(Action call) => _calls.Remove(call);

        public void RemoveAllListeners() => _calls.Clear();

        public void Invoke()
        {
            foreach (Action call in _calls.ToArray()) call();
        }

        internal T Copy<T>() where T : UnityEvent, new() => new T { _calls = new List<Action>(_calls) };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal readonly List<(string Name, Rendering.ShaderPropertyType Type)> Properties = new();

        public Shader(string name) { this.name = name; }

        public int GetPropertyCount() => Properties.Count;

        public string GetPropertyName(int propertyIndex) => Properties[propertyIndex].Name;

        public Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => Properties[propertyIndex].Type;
    }

    // A material's shader and the values set on its properties.
    public class Material : Object
    {
        internal static readonly Material DefaultUI = new(new Shader("UI/Default")) { name = "Default UI Material" };

        private readonly Dictionary<string, object> _values = new();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray shaderKeywords { get; set; } = new(0);

        public Texture GetTexture(string name) => _values.GetValueOrDefault(name) as Texture;

        public Color GetColor(string name) => _values.GetValueOrDefault(name) is Color c ? c : default;

        public Vector4 GetVector(string name) => _values.GetValueOrDefault(name) is Vector4 v ? v : default;

        public float GetFloat(string name) => _values.GetValueOrDefault(name) is float f ? f : 0f;

        public void SetTexture(string name, Texture value) => _values[name] = value;

        public void SetColor(string name, Color value) => _values[name] = value;

        public void SetVector(string name, Vector4 value) => _values[name] = value;

        public void SetFloat(string name, float value) => _values[name] = value;
    }

    public static class Resources
    {
        // Every live object of the type, the game's assets and scene objects alike (inactive ones included).
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Object.AllOf(type.ManagedType).ToArray());

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<T>(Object.AllOf<T>().ToArray());
    }
}
