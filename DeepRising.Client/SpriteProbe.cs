using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace DeepRising.Client;

/// <summary>
/// Saves the sprites used on the game's menu canvases, with a list describing each of them.
/// </summary>
internal static class SpriteProbe
{
    private const string FolderName = "DeepRising.sprites"; // The folder the game's menu sprites are collected in
    private const string ListName = "list.txt"; // The name of the file to write the list of sprites to
    private const int MaxSprites = 900;
    private const int MaxSide = 1024; // Largest side length of a saved sprite
    private const int MaxTextureSide = 8192; // Sheets larger than this are skipped

    /// <summary>
    /// Gets the sprites from the game's menus and saves them to a folder on the player's computer.
    /// </summary>
    /// <returns>A list of strings containing a report of the sprites that were saved.</returns>
    public static List<string> Run()
    {
        List<string> report = new List<string>();
        string folder = Path.Combine(BepInEx.Paths.BepInExRootPath, FolderName);
        Directory.CreateDirectory(folder);
        // Keyed by the native sprite pointer, so a sprite used by many images is listed once.
        // Where is taken from the first image seen.
        Dictionary<nint, Use> sprites = new Dictionary<nint, Use>();
        foreach (UnityEngine.Object found in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<Canvas>()))
        {
            Canvas canvas = found.TryCast<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || !UiDump.IsMenuCanvas(canvas.name))
                continue;
            foreach (Image image in canvas.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.sprite == null)
                    continue;
                if (!sprites.TryGetValue(image.sprite.Pointer, out Use use))
                {
                    // Past the cap no new sprites are taken, but those already taken keep counting
                    // their uses.
                    if (sprites.Count >= MaxSprites)
                        continue;
                    sprites[image.sprite.Pointer] = use = new Use
                    {
                        Sprite = image.sprite,
                        Where = canvas.name + "/" + PathOf(image.transform, canvas.transform),
                        Kind = image.type,
                        Colour = image.color,
                        Size = image.rectTransform.rect.size,
                    };
                }
                use.Times++;
            }
        }

        // Sprites are grouped by the sheet they are cut from, so each sheet is copied into a
        // render texture only once.
        Dictionary<nint, List<Use>> sheets = new Dictionary<nint, List<Use>>();
        foreach (Use sprite in sprites.Values)
        {
            Texture2D texture = sprite.Sprite.texture;
            if (texture == null)
                continue;
            if (!sheets.TryGetValue(texture.Pointer, out List<Use> list))
                sheets[texture.Pointer] = list = new List<Use>();
            list.Add(sprite);
        }

        StringBuilder index = new StringBuilder();
        HashSet<string> saved = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // File names taken, so sprites alike in name and size each get a file
        int written = 0;
        foreach (List<Use> sheet in sheets.Values) // Each is cut from its own region of the shared picture, which was never saved whole.
        {
            Texture2D texture = sheet[0].Sprite.texture;
            // A skipped sheet's sprites appear neither as files nor in the list. They show only in
            // the total of the report.
            if (texture.width > MaxTextureSide || texture.height > MaxTextureSide)
                continue;
            // ReadPixels reads from the active render texture, so the sheet is drawn into a
            // temporary one first.
            RenderTexture temporary = RenderTexture.GetTemporary(
                texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture? previous = RenderTexture.active;
            Graphics.Blit(texture, temporary);
            RenderTexture.active = temporary;
            foreach (Use use in sheet)
            {
                try
                {
                    Rect r = use.Sprite.textureRect;
                    // Large sprites are cropped, not scaled: a 1500x300 region saves its first
                    // 1024x300 pixels.
                    int width = Mathf.Min((int)r.width, MaxSide);
                    int height = Mathf.Min((int)r.height, MaxSide);
                    if (width <= 0 || height <= 0)
                        continue;
                    Texture2D copy = new(width, height, TextureFormat.RGBA32, false);
                    copy.ReadPixels(new Rect(r.x, r.y, width, height), 0, 0);
                    copy.Apply();
                    string name = $"{use.Sprite.name}_{width}x{height}";
                    foreach (char bad in Path.GetInvalidFileNameChars())
                        name = name.Replace(bad, '_'); // Sprite names can carry characters a file name cannot
                    string unique = name;
                    // Name clashes get a counter: a second "icon_32x32" is saved as
                    // "icon_32x32_2", a third as "icon_32x32_3". The set ignores case, so names
                    // that differ only in case do not overwrite each other on a case-insensitive
                    // file system.
                    for (int nth = 2; !saved.Add(unique); nth++)
                        unique = $"{name}_{nth}";
                    name = unique;
                    File.WriteAllBytes(Path.Combine(folder, name + ".png"), ImageConversion.EncodeToPNG(copy));
                    UnityEngine.Object.Destroy(copy);
                    written++;
                    Vector4 edge = use.Sprite.border;
                    index.AppendLine($"{name} | {width}x{height} | edges {edge.x:F0},{edge.y:F0},{edge.z:F0},{edge.w:F0} | per unit {use.Sprite.pixelsPerUnit:F0} | sheet {texture.name} | used {use.Times} times, as {use.Kind} at {use.Size.x:F0}x{use.Size.y:F0} in colour {use.Colour} | {use.Where}");
                }
                catch (Exception error)
                {
                    index.AppendLine($"{use.Sprite.name} | not saved: {error.GetType().Name}: {error.Message} | {use.Where}");
                }
            }
            // Restores whatever render texture was active before, leaving the game's own rendering
            // as it was.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
        }
        File.WriteAllText(Path.Combine(folder, ListName), index.ToString());

        report.Add($"{written} of {sprites.Count} pictures of the game's menus saved to {folder}");
        return report;
    }

    /// <summary>Walks up from a piece of the picture to the canvas it belongs to, to say where it was seen.</summary>
    private static string PathOf(Transform node, Transform root)
    {
        List<string> names = new();
        // Stops below the canvas, so the canvas name is not repeated. The caller puts it in front.
        for (Transform step = node; step != null && step != root; step = step.parent)
            names.Add(step.name);
        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>A sprite, where it was first seen, how it was drawn there, and how often it is used.</summary>
    private sealed class Use
    {
        public Sprite Sprite;
        public string Where;
        public Image.Type Kind;
        public Color Colour;
        public Vector2 Size;
        public int Times;
    }
}
