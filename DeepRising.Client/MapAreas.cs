using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using ProjectM;
using ProjectM.UI;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DeepRising.Client;

/// <summary>
/// Each search area heard of is drawn as a ring on the world map. The ring sits beside the
/// player's marker, so it pans and zooms with the map. An area not heard of for a while is
/// forgotten and its ring removed.
/// </summary>
internal static class MapAreas
{
    /// <summary>
    /// Names the ring object, its texture and its sprite, so all three can be told apart from the
    /// game's own in a scene.
    /// </summary>
    const string CircleName = "DeepRisingSearchArea";
    /// <summary>
    /// Counted in unscaled time: an area not heard again within 45 seconds is dropped at the next
    /// Update.
    /// </summary>
    const float ForgetAfterSeconds = 45f;
    const int TextureSize = 256;
    const float RingWidth = 5f;
    const float RingSoftness = 2.5f;
    const float FillAlpha = 0.16f;
    const string CountPath = "CountText";
    const string ScalerComponent = "TextAccessibilityScaler";
    const float IconSize = 30f;
    const float CaptionFontSize = 16f;
    const float CaptionWidth = 260f;
    const float CaptionHeight = 20f;
    const float LabelGap = 2f;

    static readonly Color RingColor = new Color(1f, 0.8f, 0.3f, 0.95f);
    /// <summary>
    /// Built once, on the first circle made, and shared by every area; Clear keeps it.
    /// </summary>
    static Sprite _ring;
    /// <summary>
    /// Once set, Update does nothing more for the session; Clear does not reset it.
    /// </summary>
    static bool _failed;

    /// <summary>
    /// A search area heard of: its region, its centre and radius in the world, and the
    /// legend item fished there. Regions starting with "school:" are fish schools.
    /// </summary>
    public static void Heard(string region, float x, float z, float radius, string legendItem)
    {
        // A region heard again updates its entry in place and keeps its circle.
        if (!Areas.TryGetValue(region, out var area)) Areas[region] = area = new Area();
        area.LegendItem = legendItem;
        // Worked out on every hearing. The match is ordinal, so the culture in use cannot change
        // it.
        area.IsSchool = region.StartsWith(DeepRising.Shared.Protocol.SchoolAreaPrefix, System.StringComparison.Ordinal);
        area.Centre = new float2(x, z);
        area.Radius = radius;
        // Unscaled time, so pausing or slowing the game does not make an area age faster or
        // slower.
        area.LastHeard = Time.unscaledTime;
    }

    public static void Clear()
    {
        foreach (var area in Areas.Values)
            Remove(area);
        Areas.Clear();
    }

    public static void Update()
    {
        if (_failed)
            return;
        try
        {
            // Runs before the empty check and whether or not the map is open, so stale areas are
            // dropped even while the map is shut.
            Forget();
            if (Areas.Count == 0)
                return;
            var mapper = OpenMap();

            foreach (var area in Areas.Values)
                if (mapper == null)
                {
                    // While the map is shut, circles are hidden rather than destroyed, so they
                    // come back in place when it opens.
                    if (area.Circle != null && area.Circle.activeSelf)
                        area.Circle.SetActive(false);
                }
                else Place(area, mapper, mapper._MapMenu);
        }
        catch (System.Exception error)
        {
            // Set before Clear, so no later frame tries again and no ring stays frozen on the map.
            _failed = true;
            Clear();
            Plugin.Logger.LogError($"Map areas failed: {error}");
        }
    }

    /// <summary>The world map's mapper while the map is open and drawn with the player's marker,
    /// else null.</summary>
    internal static MapMenuMapper OpenMap()
    {
        var world = BaitState.World;
        // The world may be missing or already disposed between connections.
        var mapper = world is null || !world.IsCreated ? null : world.GetExistingSystemManaged<MapMenuMapper>();
        var menu = mapper?._MapMenu;
        // The projection check keeps Place from reading the world-to-map transform before the map
        // has set it.
        bool available = menu != null && menu.gameObject.activeInHierarchy
            && mapper.HasSetProjectionMatrix && menu.PlayerMarker != null;
        return available ? mapper : null;
    }

    static void Forget()
    {
        // Stale keys are gathered first because the dictionary cannot change while it is being
        // walked; the list is made only if something is stale.
        List<string> stale = null;
        foreach (var (region, area) in Areas)
            if (Time.unscaledTime - area.LastHeard > ForgetAfterSeconds)
                (stale ??= new()).Add(region);
        if (stale is null)
            return;
        foreach (var region in stale)
        {
            Remove(Areas[region]);
            Areas.Remove(region);
        }
    }

    static void Remove(Area area)
    {
        if (area.Circle != null)
            Object.Destroy(area.Circle);
        area.Circle = null;
    }

    static void Place(Area area, MapMenuMapper mapper, MapMenu menu)
    {
        // The ring goes under the parent of the player's marker, as its first child: it pans
        // and zooms with the map and is drawn beneath the markers.
        var marker = menu.PlayerMarker.rectTransform;
        var parent = marker.parent;
        // Nulls are UnityEngine.Object's: a circle kept from a map that has since left the
        // scene is a destroyed object that still reads as set.
        if (area.Circle == null || area.Circle.transform.parent != parent)
        {
            // Destroys any circle left under an earlier parent before a new one is built.
            Remove(area);
            area.Circle = new GameObject(CircleName);
            area.Circle.transform.SetParent(parent, false);
            area.Circle.transform.SetAsFirstSibling();
            var image = area.Circle.AddComponent<Image>();
            image.sprite = _ring ??= MakeRing();
            // The ring takes no clicks, so the map beneath it still does.
            image.raycastTarget = false;

            var rect = area.Circle.GetComponent<RectTransform>();
            // Anchors are copied from the marker, so the anchored position below is in the same
            // space as the marker's.
            rect.anchorMin = marker.anchorMin;
            rect.anchorMax = marker.anchorMax;
            // A centred pivot makes the anchored position the ring's middle and lets its size grow
            // evenly on every side.
            rect.pivot = Centre;

            // AddLabel clears ShownItem, so a new circle gets its icon and caption further down in
            // this same call.
            AddLabel(area);
            Plugin.Verbose($"Map area circle created under {parent.name} (label {area.Caption != null}).");
        }
        if (!area.Circle.activeSelf)
            area.Circle.SetActive(true);

        // The fish's icon and name, set when the item changes.
        if (area.ShownItem != area.LegendItem)
        {
            area.ShownItem = area.LegendItem;
            var icon = BaitState.IconOfItem(area.LegendItem);
            if (area.Icon != null)
            {
                area.Icon.sprite = icon;
                // An Image with no sprite draws a plain square, so it is hidden instead.
                area.Icon.enabled = icon != null;
            }
            if (area.Caption != null)
            {
                // A school reads as a school, any other area as its fish.
                area.Caption.text = area.IsSchool ? (BaitState.IsPolish ? "Ławica" : "School of fish")
                    : BaitState.NameOfItem(area.LegendItem) ?? string.Empty;
            }
        }

        var m = mapper._WorldToAnchoredSpace;
        var centre = MapUtils.GetAnchoredPositionFromWorldPos2d(m, area.Centre);
        // The edge point lies one radius east of the centre. For example, radius 10 drawn at 2.5
        // map units per world unit is 25 apart, so the diameter is 50.
        var edge = MapUtils.GetAnchoredPositionFromWorldPos2d(m, area.Centre + new float2(area.Radius, 0));
        float diameter = 2f * math.distance(centre.xy, edge.xy); // the map pans and zooms

        var circle = area.Circle.GetComponent<RectTransform>();
        circle.anchoredPosition = new(centre.x, centre.y);
        circle.sizeDelta = new(diameter, diameter);
    }

    /// <summary>The fish's icon and name above the circle, the name set to neither stretch
    /// nor wrap; neither takes taps.</summary>
    static void AddLabel(Area area)
    {
        // Cleared first, so a missing template leaves no references to another circle's children.
        area.Icon = null;
        area.Caption = null;
        area.ShownItem = null;
        // With no template there is no label, and Place skips the icon and caption.
        if (BaitSlot.Template == null)
            return;

        var icon = new GameObject("Icon");
        icon.transform.SetParent(area.Circle.transform, false);
        area.Icon = icon.AddComponent<Image>();
        area.Icon.raycastTarget = false;
        // The caption spans 2 to 22 above the circle's top, and the icon sits from 22 to 52, just
        // above it.
        PutOverTop(icon.GetComponent<RectTransform>(), 22f, IconSize, IconSize);

        area.Caption = AddCaption(area.Circle.transform, RingColor);
    }

    /// <summary>A caption over the top centre of a map mark, a copy of the bait slot's counter
    /// set to neither stretch nor wrap and to take no taps. Needs BaitSlot.Template.</summary>
    internal static TextMeshProUGUI AddCaption(Transform mark, Color color)
    {
        // The template must have a child at CountPath; otherwise this throws.
        var caption = Object.Instantiate(BaitSlot.Template.transform.Find(CountPath).gameObject, mark);
        caption.name = "Caption";
        // The copy is shown even if the template's counter is hidden.
        caption.SetActive(true);
        // The scaler would resize the fixed font. It is matched by its IL2CPP type name.
        foreach (var component in caption.GetComponents<MonoBehaviour>())
            if (component != null && component.GetIl2CppType().Name == ScalerComponent)
                Object.Destroy(component);

        var text = caption.GetComponent<TextMeshProUGUI>();
        text.enableAutoSizing = false;
        text.fontSize = CaptionFontSize;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        PutOverTop(text.rectTransform, LabelGap, CaptionWidth, CaptionHeight);
        return text;
    }

    /// <summary>Anchors a rectangle over the top centre of another (the circle).</summary>
    internal static void PutOverTop(RectTransform rect, float above, float width, float height)
    {
        rect.anchorMin = TopCentre;
        rect.anchorMax = TopCentre;
        // A bottom-centre pivot makes 'above' the gap between the mark's top edge and this rect's
        // bottom.
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new(0, above);
        rect.sizeDelta = new(width, height);
    }

    static Sprite MakeRing()
    {
        var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
        texture.name = CircleName;
        // The texture and sprite are kept across scene loads and never saved.
        texture.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Il2CppStructArray<Color32>(TextureSize * TextureSize);
        // For 256 pixels, outer is 127.5 and inner is 125. The ring is fully opaque from radius
        // 120 to 125 and fades to nothing at 117.5 and 127.5, the texture's edge.
        float outer = TextureSize / 2f - 0.5f;
        float inner = outer - RingSoftness;
        for (int y = 0; y < TextureSize; y++)
            for (int x = 0; x < TextureSize; x++)
            {
                var radius = Mathf.Sqrt((x - outer) * (x - outer) + (y - outer) * (y - outer));
                // The ring fades out over its softness on either side; inside it a faint fill.
                float ring = 1f - Mathf.Clamp01((Mathf.Abs(radius - (inner - RingSoftness)) - RingSoftness) / RingSoftness);
                float fill = radius < inner ? FillAlpha : 0f;
                // The larger alpha is taken rather than the sum, so the ring never exceeds its
                // colour's 0.95.
                float alpha = Mathf.Max(ring * RingColor.a, fill);
                pixels[y * TextureSize + x] = new Color(RingColor.r, RingColor.g, RingColor.b, alpha);
            }
        texture.SetPixels32(pixels);
        // Without Apply the pixels set above are never uploaded and the sprite stays blank.
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, TextureSize, TextureSize), Centre);
        sprite.name = CircleName;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>
    /// One heard area: what the server said of it, plus the UI objects drawn for it.
    /// </summary>
    sealed class Area
    {
        public float2 Centre;
        public float Radius;
        public float LastHeard;
        public string LegendItem;
        public GameObject Circle;
        public Image Icon;
        public TextMeshProUGUI Caption;
        /// <summary>
        /// The legend item the label last showed; null makes the next Place fill the label in
        /// again.
        /// </summary>
        public string ShownItem;
        public bool IsSchool;
    }

    static readonly Vector2 Centre = new(0.5f, 0.5f);
    static readonly Vector2 TopCentre = new(0.5f, 1f);
    /// <summary>
    /// Keyed by region name, as heard.
    /// </summary>
    static readonly Dictionary<string, Area> Areas = new();
}
