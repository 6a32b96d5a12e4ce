/*
 * Finds the game's map menu and lists what draws its map: the map picture, the graphics directly
 * under it, a sample of the active event outlines, the outline prefab and every zone mask asset.
 * Run drives the whole walk. For each graphic it calls Describe, which reports the graphic's
 * texture, material, shader keywords and shader properties. Describe passes every texture to Save,
 * which blits it to a temporary render texture, reads it back and writes a PNG into the folder
 * created at the start. Each label passed down prefixes both the report lines and the saved file
 * names, so the two can be matched up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProjectM;
using ProjectM.UI;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DeepRising.Client;

/// <summary>
/// Reports what the map menu draws the map with: its picture, the pieces drawn over it, the event outlines and
/// the zone mask assets. Each picture found is saved to a folder next to BepInEx.
/// </summary>
internal static class MapTextureProbe
{
    private const string FolderName = "DeepRising.map";
    /// <summary>
    /// Longest side a saved PNG may have; larger textures are scaled down evenly, so a 4096x1024
    /// map is saved at 2048x512.
    /// </summary>
    private const int MaxSavedSize = 2048;
    /// <summary>
    /// Limit on the file name before ".png" is appended.
    /// </summary>
    private const int MaxNameLength = 60;
    /// <summary>
    /// How many active outlines are described and saved; any further active ones are only counted.
    /// </summary>
    private const int OutlineSamples = 4;

    /// <summary>
    /// Lists the map's default composition into the report and saves its pictures. Safe to call repeatedly. An
    /// open map menu is preferred over any other copy that is found.
    /// </summary>
    public static List<string> Run()
    {
        List<string> report = new();
        string folder = Path.Combine(BepInEx.Paths.BepInExRootPath, FolderName);
        // CreateDirectory does nothing when the folder exists, so repeated runs reuse it and
        // File.WriteAllBytes replaces files with the same name.
        Directory.CreateDirectory(folder);

        // The result is the last active menu found, or the first one found when none is active.
        MapMenu? menu = null;
        foreach (UnityEngine.Object found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MapMenu>()))
        {
            // TryCast yields null for objects that are not a MapMenu, and those are skipped.
            MapMenu candidate = found.TryCast<MapMenu>();
            if (candidate == null)
                continue;
            if (menu == null || candidate.gameObject.activeInHierarchy)
                menu = candidate;
        }
        if (menu == null)
        {
            report.Add("no map menu");
            return report;
        }
        report.Add($"map menu {menu.name}, open {menu.gameObject.activeInHierarchy}");

        RawImage picture = menu.MapTexture;
        if (picture == null)
        {
            report.Add("the map menu has no picture of the map");
            return report;
        }
        // Gives this picture's report lines and files the "map" prefix, such as "map_main".
        Describe(report, folder, "map", picture);

        // Everything placed directly under the map's picture.
        for (int i = 0; i < picture.transform.childCount; i++)
        {
            Transform child = picture.transform.GetChild(i);
            report.Add($"under the map: {child.name} (on {child.gameObject.activeSelf}), {child.childCount} children, {Components(child)}");
            // Only children that carry a Graphic are described, and each is labelled by its child
            // index, so "child2" stays child 2 even when earlier children are skipped.
            Graphic? graphic = child.GetComponent<Graphic>();
            if (graphic != null)
                Describe(report, folder, "child" + i, graphic);
        }

        Transform? outlines = menu.POIEventMarkerNode;
        if (outlines != null)
        {
            // Two counters: shown counts the outlines described (at most OutlineSamples), while
            // active counts every child that is switched on.
            int shown = 0;
            int active = 0;
            for (int i = 0; i < outlines.childCount; i++)
            {
                Transform outline = outlines.GetChild(i);
                if (!outline.gameObject.activeSelf)
                    continue;
                active++;
                // Outlines past the sample limit are still counted in active above.
                if (shown >= OutlineSamples)
                    continue;
                RectTransform? rect = outline.TryCast<RectTransform>();
                Image? image = outline.GetComponent<Image>();
                // An active outline without a RectTransform or an Image uses up no sample slot, so
                // a later one can take it.
                if (rect == null || image == null)
                    continue;
                // The postfix increment labels the samples outline0, outline1 and so on.
                string label = "outline" + shown++;
                report.Add($"{label}: at {rect.anchoredPosition}, size {rect.sizeDelta}, pivot {rect.pivot}, anchors {rect.anchorMin}-{rect.anchorMax}, scale {rect.localScale}, turn {rect.localEulerAngles}, sprite {(image.sprite == null ? "none" : image.sprite.name)}, kind {image.type}, {Components(outline)}");
                Describe(report, folder, label, image);
            }
            report.Add($"{active} of {outlines.childCount} outlines are on");
        }

        // The prefab the outlines are made from.
        POIEventPolygonEntry prefab = menu.POIEventMarkerPrefab;
        if (prefab != null)
        {
            report.Add($"the outline prefab: " + prefab.name + ", " + Components(prefab.transform));
            if (prefab.Image != null)
                Describe(report, folder, "prefab", prefab.Image);
        }

        foreach (UnityEngine.Object found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MapZoneMaskAsset>()))
        {
            MapZoneMaskAsset mask = found.TryCast<MapZoneMaskAsset>();
            if (mask == null)
                continue;
            // A null bit mask is reported as 0 bytes; zone masks are only listed, never saved.
            report.Add($"zone mask asset {mask.name}: {mask.Width}x{mask.Height}, blur {mask.BlurSigma}, {mask.ZoneBitMask?.Length ?? 0} bytes");
        }

        report.Add("pictures saved to " + folder);
        return report;
    }

    /// <summary>The type names of the components on a transform.</summary>
    private static string Components(Transform node)
    {
        List<string> names = new();
        foreach (Component component in node.GetComponents<Component>())
        {
            if (component != null)
                names.Add(component.GetIl2CppType().Name);
        }
        return string.Join(", ", names);
    }

    /// <summary>
    /// Reports what a graphic is drawn with, its picture, material, shader and every shader property, and saves
    /// each picture among them.
    /// </summary>
    private static void Describe(List<string> report, string folder, string label, Graphic graphic)
    {
        Texture? picture = graphic.mainTexture;
        report.Add($"{label}: {graphic.GetIl2CppType().Name} {graphic.name}, picture {Name(picture)}, colour {graphic.color}");
        // Save returns at once for a null texture, so no check is needed here.
        Save(report, folder, label + "_main", picture);

        // Prefers the material the graphic actually renders with and falls back to its assigned
        // material.
        Material material = graphic.materialForRendering ?? graphic.material;
        if (material == null || material.shader == null)
            return;

        Shader shader = material.shader;
        // A null keyword array is replaced by an empty one, so Join prints nothing instead of
        // failing.
        report.Add($"{label}: material {material.name}, shader {shader.name}, keywords {string.Join(" ", material.shaderKeywords ?? new Il2CppStringArray(0))}");
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            string property = shader.GetPropertyName(i);
            switch (shader.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    Texture? texture = material.GetTexture(property);
                    report.Add($"{label}:   {property} = picture {Name(texture)}");
                    // The label and property name are joined with no separator, so a property
                    // starting with an underscore reads as label_Name.
                    Save(report, folder, label + property, texture);
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                    report.Add($"{label}:   {property} = colour {material.GetColor(property)}");
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Vector:
                    report.Add($"{label}:   {property} = {material.GetVector(property)}");
                    break;
                // Every other property type, such as float or range, is read with GetFloat.
                default:
                    report.Add($"{label}:   {property} = {material.GetFloat(property)}");
                    break;
            }
        }
    }

    private static string Name(Texture? texture)
    {
        return texture == null
            ? "none"
            : $"{texture.name} ({texture.GetIl2CppType().Name} {texture.width}x{texture.height}, {texture.graphicsFormat}, readable {texture.isReadable})";
    }

    /// <summary>
    /// Copies a picture off the GPU and writes it to the folder. A read-only texture cannot be read back at
    /// all, which is most of what the game uses for its pictures, so it is drawn onto a fresh one instead.
    /// </summary>
    private static void Save(List<string> report, string folder, string label, Texture? texture)
    {
        // Textures with no size are skipped without any report line.
        if (texture == null || texture.width <= 0 || texture.height <= 0)
            return;
        try
        {
            // The scale never exceeds 1, so small textures keep their size; a 512x256 texture
            // gives scale 1 and is saved as 512x256.
            float scale = Mathf.Min(1f, MaxSavedSize / (float)Mathf.Max(texture.width, texture.height));
            // Rounding could give 0 on a very thin texture, so each side is held to at least 1.
            int width = Mathf.Max(1, Mathf.RoundToInt(texture.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(texture.height * scale));

            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture? previous = RenderTexture.active;
            // Blit stretches the source onto the smaller target, which performs the scaling; it
            // also works on textures that are not readable.
            Graphics.Blit(texture, target);
            // ReadPixels reads from the active render texture, so the target must be made active
            // before the copy.
            RenderTexture.active = target;

            Texture2D copy = new(width, height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            copy.Apply();

            // Restores the render texture that was active before, so other drawing is left as it
            // was, and returns the temporary texture to Unity's pool.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);

            // The label comes first in the file name, so files from one graphic sort together;
            // characters that a file name cannot hold become underscores.
            string file = label + "_" + texture.name;
            foreach (char bad in Path.GetInvalidFileNameChars())
                file = file.Replace(bad, '_');
            if (file.Length > MaxNameLength)
                file = file.Substring(0, MaxNameLength);
            string path = Path.Combine(folder, file + ".png");
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(copy));
            // Destroys the CPU copy once encoded so each saved picture does not leave a texture
            // behind.
            UnityEngine.Object.Destroy(copy);
            report.Add($"    saved {Path.GetFileName(path)} ({width}x{height})");
        }
        catch (Exception error)
        {
            // A failed picture becomes a report line, so Describe and Run carry on with the rest.
            report.Add($"    could not save {label}: {error.GetType().Name}: {error.Message}");
        }
    }
}
