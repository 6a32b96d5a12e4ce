using System.Collections.Generic;
using DeepRising.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.UI;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace DeepRising.Client;

/// <summary>
/// The region's special waters, deep or silver, outlined on the world map with the name of the
/// water and the icons of the fish it holds. The server tells the whole layout once per
/// connection: the places of each water, the places of plain water bordering it (which the
/// outline leaves out), the fish of each kind of water in a region, then an end. The outlines
/// are drawn once the end is heard, beside the player's marker as the search areas are, so they
/// pan and zoom with the map.
/// </summary>
internal static class WaterZones
{
    const string OutlineName = "DeepRisingWater";
    const float PlaceReach = 20f;       // how far around each of its places a water reaches
    const float LineWidth = 6f;         // the outline's width, in metres of the world
    const float MetresPerPixel = 2f;
    const int MaxTextureSize = 256;
    const float LineAlpha = 0.95f;
    const float FillAlpha = 0.16f;
    const float IconSize = 24f;
    const float IconsAbove = 22f;

    /// <summary>
    /// Set by the first error in Update. Nothing in this class clears it, so the outlines stay off
    /// afterwards.
    /// </summary>
    static bool _failed;
    static bool _complete;

    /// <summary>
    /// Places of a water heard of: its own, or (others) those of plain water bordering it. A
    /// water's places may come over several lines.
    /// </summary>
    public static void Heard(int water, int regionSlot, WaterType kind, float[] xs, float[] zs, bool others)
    {
        // Slot and kind are overwritten by every line for the water, so the last line heard
        // decides them.
        if (!Zones.TryGetValue(water, out var zone)) Zones[water] = zone = new Zone();
        zone.Slot = regionSlot;
        zone.Kind = kind;
        var places = others ? zone.Others : zone.Places;
        for (int i = 0; i < xs.Length; i++)
            places.Add(new float2(xs[i], zs[i]));
    }

    /// <summary>The fish to be caught in one kind of water of a region.</summary>
    public static void HeardFish(int regionSlot, WaterType water, string[] items) => Fish[(regionSlot, water)] = items;

    /// <summary>The layout is whole: each water's bounds are set, and the outlines may be drawn.</summary>
    public static void HeardEnd()
    {
        foreach (var zone in Zones.Values)
        {
            // Bounds are the water's own places widened by PlaceReach. Places at x 100 and 140
            // give 80 to 160. Bordering plain water does not widen them.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (var place in zone.Places)
            {
                minX = Mathf.Min(minX, place.x);
                minZ = Mathf.Min(minZ, place.y);
                maxX = Mathf.Max(maxX, place.x);
                maxZ = Mathf.Max(maxZ, place.y);
            }
            zone.Min = new float2(minX - PlaceReach, minZ - PlaceReach);
            zone.Max = new float2(maxX + PlaceReach, maxZ + PlaceReach);
        }
        _complete = true;
        Plugin.Verbose($"Water zones heard: {Zones.Count} waters, the fish of {Fish.Count} kinds of water.");
    }

    public static void Clear()
    {
        foreach (var zone in Zones.Values)
        {
            Remove(zone);
            if (zone.Sprite != null)
            {
                // The texture was made for this sprite alone, and both are HideAndDontSave, so
                // they are destroyed here by hand.
                UnityEngine.Object.Destroy(zone.Sprite.texture);
                UnityEngine.Object.Destroy(zone.Sprite);
            }
        }
        Zones.Clear();
        Fish.Clear();
        _complete = false;
    }

    public static void Update()
    {
        if (_failed || !_complete)
            return;
        try
        {
            // OpenMap gives null while the map is closed. The outlines are then only hidden, so
            // reopening the map shows them without rebuilding.
            var mapper = MapAreas.OpenMap();
            foreach (var zone in Zones.Values)
                if (mapper == null)
                {
                    if (zone.Outline != null && zone.Outline.activeSelf)
                        zone.Outline.SetActive(false);
                }
                else Place(zone, mapper);
        }
        catch (System.Exception error)
        {
            _failed = true;
            Clear();
            Plugin.Logger.LogError($"Water zones failed: {error}");
        }
    }

    static void Remove(Zone zone)
    {
        if (zone.Outline != null)
            UnityEngine.Object.Destroy(zone.Outline);
        zone.Outline = null;
    }

    static void Place(Zone zone, MapMenuMapper mapper)
    {
        var m = mapper._WorldToAnchoredSpace;
        var low = MapUtils.GetAnchoredPositionFromWorldPos2d(m, zone.Min);
        var high = MapUtils.GetAnchoredPositionFromWorldPos2d(m, zone.Max);

        // Under the parent of the player's marker, as its first child: drawn beneath the markers.
        var marker = mapper._MapMenu.PlayerMarker.rectTransform;
        var parent = marker.parent;
        // Made anew when missing, or when it sits under a parent other than the marker's.
        if (zone.Outline == null || zone.Outline.transform.parent != parent)
        {
            Remove(zone);
            zone.Outline = new GameObject(OutlineName);
            zone.Outline.transform.SetParent(parent, false);
            zone.Outline.transform.SetAsFirstSibling();
            var image = zone.Outline.AddComponent<Image>();
            // The sprite is made once, with the flips of the first placement, and reused whenever
            // the outline is made again.
            image.sprite = zone.Sprite ??= MakeOutline(zone, high.x < low.x, high.y < low.y);
            image.raycastTarget = false;

            var rect = zone.Outline.GetComponent<RectTransform>();
            // Uses the same anchors as the player's marker, so positions from the map's matrix
            // land in the same space.
            rect.anchorMin = marker.anchorMin;
            rect.anchorMax = marker.anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);

            AddLabel(zone);
            Plugin.Verbose($"Water outline created under {parent.name} ({zone.Kind}, region slot {zone.Slot}, {zone.Places.Count} places).");
        }
        if (!zone.Outline.activeSelf)
            zone.Outline.SetActive(true);

        var outline = zone.Outline.GetComponent<RectTransform>();
        // Centred between the two corners. Abs is needed because a flipped axis puts high below
        // low.
        outline.anchoredPosition = new((low.x + high.x) / 2f, (low.y + high.y) / 2f);
        outline.sizeDelta = new(Mathf.Abs(high.x - low.x), Mathf.Abs(high.y - low.y)); // the map pans and zooms
    }

    /// <summary>The water's name over the outline and, over the name, a row of the icons of the
    /// fish it holds.</summary>
    static void AddLabel(Zone zone)
    {
        if (BaitSlot.Template == null)
            return;
        var name = WaterRules.NameOf(zone.Kind, BaitState.IsPolish ? "pl" : "en");
        var caption = MapAreas.AddCaption(zone.Outline.transform, ColorOf(zone.Kind));
        caption.text = char.ToUpperInvariant(name[0]) + name.Substring(1);

        if (!Fish.TryGetValue((zone.Slot, zone.Kind), out var fish))
            return;
        for (int i = 0; i < fish.Length; i++)
        {
            var icon = new GameObject("Icon");
            icon.transform.SetParent(zone.Outline.transform, false);
            var image = icon.AddComponent<Image>();
            image.raycastTarget = false;
            image.sprite = BaitState.IconOfItem(fish[i]);
            // With no icon the image is disabled, since an Image without a sprite draws a plain
            // rectangle.
            image.enabled = image.sprite != null;
            var rect = icon.GetComponent<RectTransform>();
            MapAreas.PutOverTop(rect, IconsAbove, IconSize, IconSize);
            // Icons are centred on the outline: with three fish they sit at -24, 0 and 24.
            rect.anchoredPosition = new((i - (fish.Length - 1) / 2f) * IconSize, IconsAbove);
        }
    }

    static Color ColorOf(WaterType kind) => kind == WaterType.Silver ? BaitSlot.SilverNoteColor : BaitSlot.DeepNoteColor;

    /// <summary>
    /// The water's shape over its bounds: what lies within reach of one of its places and nearer
    /// to them than to any bordering plain water, lined along its edge and faintly filled. The
    /// flips follow the map, where the world's axes may run the other way.
    /// </summary>
    static Sprite MakeOutline(Zone zone, bool flipX, bool flipZ)
    {
        var size = new float2(zone.Max.x - zone.Min.x, zone.Max.y - zone.Min.y);
        // Two metres a pixel, clamped to 2..256. Bounds of 120 m give 60 pixels, while 1000 m
        // gives 256 pixels of about 3.9 m each.
        int width = Mathf.Clamp(Mathf.CeilToInt(size.x / MetresPerPixel), 2, MaxTextureSize);
        int height = Mathf.Clamp(Mathf.CeilToInt(size.y / MetresPerPixel), 2, MaxTextureSize);
        var color = ColorOf(zone.Kind);
        var pixels = new Il2CppStructArray<Color32>(width * height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float u = (x + 0.5f) / width, v = (y + 0.5f) / height;
                var at = new float2(zone.Min.x + size.x * (flipX ? 1f - u : u), zone.Min.y + size.y * (flipZ ? 1f - v : v));
                // With no bordering plain water, Nearest returns float.MaxValue, so only the reach
                // limits the shape.
                float own = Nearest(zone.Places, at), other = Nearest(zone.Others, at);
                // How far inside the shape this point lies: from the reach's rim, or from the
                // line halfway to the nearest bordering plain water.
                float inside = Mathf.Min(PlaceReach - own, (other - own) / 2f);
                // LineWidth is in metres. A point 18 m from its nearest place leaves 2 m and is
                // drawn as line. A point 5 m from it and 40 m from plain water leaves min(15,
                // 17.5) = 15 and is drawn as fill.
                float alpha = inside < 0f ? 0f : inside < LineWidth ? LineAlpha : FillAlpha;
                pixels[y * width + x] = new Color(color.r, color.g, color.b, alpha);
            }

        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.name = OutlineName;
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels32(pixels);
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
        sprite.name = OutlineName;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    static float Nearest(List<float2> places, float2 at)
    {
        float nearest = float.MaxValue;
        foreach (var place in places)
            nearest = Mathf.Min(nearest, math.distance(place, at));
        return nearest;
    }

    sealed class Zone
    {
        public int Slot;
        public WaterType Kind;
        public readonly List<float2> Places = new();
        public readonly List<float2> Others = new();
        public float2 Min, Max;
        public GameObject Outline;
        public Sprite Sprite;
    }

    static readonly Dictionary<int, Zone> Zones = new();
    static readonly Dictionary<(int, WaterType), string[]> Fish = new();
}
