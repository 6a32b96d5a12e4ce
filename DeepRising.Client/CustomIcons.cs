using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Core.Logging.Interpolation;
using DeepRising.CustomItems;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DeepRising.Client;

/// <summary>
/// Extra icons for custom items. An item names its icon, and an image file of
/// that name in the icons folder is used as it is; otherwise the icon the
/// registry chose is copied, recoloured with the item's tint and stamped with
/// its marks.
/// </summary>
/// <remarks>
/// The game's icon sprites share their atlas texture with the whole game, so
/// nothing drawn there may be changed: a tint and marks only exist on a copy of
/// the texture made for this mod.
///
/// Alongside every sprite made this way, a template is written to
/// <c>icons/generated</c>: the made copy, for anyone who wants to paint their
/// own variant.
/// </remarks>
internal static class CustomIcons
{
    private const string IconsFolder = "icons";
    private const string GeneratedFolder = "generated";
    private const string FileExtension = ".png";

    /// <summary>How much further each pixel's saturation is pushed, on top of the tint's own factor.</summary>
    private const float SaturationBoost = 1.8f;

    /// <summary>The number of sectors the colour wheel is split into.</summary>
    private const float HueSectors = 6f;

    /// <summary>One colour channel's largest value, also the factor that turns a hue's unit scale into bytes.</summary>
    private const float MaxChannel = 255f;

    /// <summary>
    /// The two sizes of the marks stamped in the mark colours: a dot's
    /// radius, and how far its border extends further out. Each is a fraction
    /// of the drawn icon's width, so both stay the same share of it whatever
    /// size an icon is drawn at.
    /// </summary>
    private const float MarkRadius = 0.085f;
    private const float MarkOutline = 0.025f;

    /// <summary>
    /// Where the marks sit, also as fractions of the icon's width: the first
    /// this far in from the edge and from the left, each next one that far
    /// along.
    /// </summary>
    private const float MarkSpacing = 0.21f;
    private const float MarkMargin = 0.14f;

    /// <summary>How many of a square quarter-icon set's sprites sit in each of the square's sides.</summary>
    private const int QuartersPerSide = 2;

    private static string _folder;
    private static readonly Vector2 Centre = new(0.5f, 0.5f);

    /// <summary>The marks' fill and ring colours.</summary>
    private static readonly Color32 MarkColour = new(255, 214, 92, 255);
    private static readonly Color32 MarkOutlineColour = new(24, 16, 8, 255);

    /// <summary>Every sprite made this run, by icon name.</summary>
    private static readonly Dictionary<string, Sprite> Icons = new();

    public static void Initialize(string pluginFolder)
    {
        _folder = Path.Combine(pluginFolder, IconsFolder);
        CustomItemRegistry.IconProvider = IconOf;
    }

    /// <summary>
    /// The file-named icon an item names, or <c>null</c> to keep the one the
    /// registry already chose for it. A file's name is the icon's name, so one
    /// addon's sprite is never mistaken for another item's.
    /// </summary>
    private static Sprite IconOf(CustomItemDefinition item, Sprite sourceIcon)
    {
        // With no icon name there is no file or cache key. With no source icon there is nothing to
        // copy. Null keeps the registry's own choice.
        if (string.IsNullOrEmpty(item.IconName) || sourceIcon == null)
        {
            return null;
        }

        // Sprites are cached by icon name. Two items naming the same icon share one sprite, and
        // the tint and marks of whichever asked first are the ones used.
        if (Icons.TryGetValue(item.IconName, out Sprite existing))
        {
            return existing;
        }

        string file = Path.Combine(_folder, item.IconName + FileExtension);

        // The content's own artwork first, else a recoloured copy of the icon the
        // definition names. A file the addon author drew is shown as it is,
        // without marks.
        Texture2D texture = File.Exists(file)
            ? LoadFile(file)
            : Recolour(sourceIcon, item.IconTint, item.IconMarks, item.IconName);

        // A failed load is not cached, so the next ask tries again. A file that exists but cannot
        // be read does not fall back to recolouring.
        if (texture == null)
        {
            return null;
        }

        texture.name = "DeepRising_" + item.IconName;
        // HideAndDontSave keeps the texture across scene loads and out of unused-asset unloading.
        // It is never destroyed here.
        texture.hideFlags = HideFlags.HideAndDontSave;

        existing = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            Centre,
            sourceIcon.pixelsPerUnit);
        existing.name = texture.name;
        existing.hideFlags = HideFlags.HideAndDontSave;

        Icons[item.IconName] = existing;
        return existing;
    }

    /// <summary>An icon already made under the given name, or <c>null</c>.</summary>
    public static Sprite Find(string name)
    {
        return Icons.TryGetValue(name, out Sprite sprite) ? sprite : null;
    }

    /// <summary>
    /// A square icon put together from four parts, made on first ask. A file
    /// of that name wins, else the parts are put together. <c>null</c> if
    /// there aren't four parts or they can't be combined, in which case the
    /// caller keeps the sprite it had.
    /// </summary>
    public static Sprite Quartered(string name, Sprite[] parts)
    {
        if (Icons.TryGetValue(name, out Sprite existing))
        {
            return existing;
        }

        // Only the first part is checked, because its size and pixels per unit are the ones used.
        // A later null part fails inside Quarter and is caught below.
        if (parts.Length != QuartersPerSide * QuartersPerSide || parts[0] == null)
        {
            return null;
        }

        string file = Path.Combine(_folder, name + FileExtension);

        Texture2D texture = null;
        try
        {
            // Quarter also returns null when the parts differ in size. That null is handled the
            // same way as a thrown error.
            texture = File.Exists(file) ? LoadFile(file) : Quarter(parts, name);
        }
        catch (System.Exception ex)
        {
            // A texture that will not hand over its pixels for reading is one
            // way this falls over; the parts then keep showing as they were.
            Plugin.Logger.LogWarning($"Could not make the icon {name}: {ex.Message}");
        }

        if (texture == null)
        {
            return null;
        }

        texture.name = "DeepRising_" + name;
        texture.hideFlags = HideFlags.HideAndDontSave;

        existing = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            Centre,
            parts[0].pixelsPerUnit);
        existing.name = texture.name;
        existing.hideFlags = HideFlags.HideAndDontSave;

        // Held so later asks get the same sprite.
        Icons[name] = existing;
        return existing;
    }

    /// <summary>
    /// Four icons, alike in size, shrunk to half and laid out as one icon of
    /// the same size: top left, top right, bottom left, bottom right. Each
    /// pixel averages a two by two block of its part's pixels.
    ///
    /// Parts that are not alike in size are not an error: <c>null</c> is
    /// returned, and the caller keeps the sprites it had.
    /// </summary>
    private static Texture2D Quarter(Sprite[] parts, string name)
    {
        int width = (int)parts[0].textureRect.width;
        int height = (int)parts[0].textureRect.height;
        // Odd sizes lose a column or row. A 63-wide part gives 31 columns per half, so the
        // result's rightmost column stays transparent.
        int cols = width / QuartersPerSide;
        int rows = height / QuartersPerSide;

        Il2CppStructArray<Color32> pixels = new(width * height);
        for (int index = 0; index < parts.Length; index++)
        {
            Texture2D source = parts[index].texture;
            Rect area = parts[index].textureRect;
            if ((int)area.width != width || (int)area.height != height)
            {
                return null;
            }

            // Reads the whole sheet texture, not just the sprite's rect, which is why the rect's
            // own x and y are added below.
            Il2CppStructArray<Color32> block = source.GetPixels32();
            int atCol = (index % QuartersPerSide) * cols;
            // Pixel rows count up from the bottom, so parts 0 and 1 go in the upper half. At 64 by
            // 64: part 0 starts at column 0, row 32, and part 3 at column 32, row 0.
            int atRow = (QuartersPerSide - 1 - index / QuartersPerSide) * rows;

            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < cols; x++)
                {
                    pixels[(atRow + y) * width + atCol + x] = Average(block, source.width,
                        (int)area.x + x * QuartersPerSide, (int)area.y + y * QuartersPerSide);
                }
            }
        }

        Texture2D texture = new(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        texture.Apply();

        WriteTemplate(texture, name);
        return texture;
    }

    /// <summary>Four pixels averaged, their colours weighted by alpha so transparent pixels don't darken the result.</summary>
    private static Color32 Average(Il2CppStructArray<Color32> pixels, int width, int x, int y)
    {
        int r = 0, g = 0, b = 0, a = 0;
        for (int dy = 0; dy < QuartersPerSide; dy++)
        {
            for (int dx = 0; dx < QuartersPerSide; dx++)
            {
                Color32 c = pixels[(y + dy) * width + x + dx];
                // Colours weighted by alpha. One opaque red pixel with three fully transparent
                // ones gives red 255*255/255 = 255 and alpha 255/4 = 63, so the result is red, not
                // dark. The largest sum, 4*255*255 = 260100, fits in an int.
                r += c.r * c.a;
                g += c.g * c.a;
                b += c.b * c.a;
                a += c.a;
            }
        }

        int count = QuartersPerSide * QuartersPerSide;
        // A block with no alpha at all gives a fully transparent black pixel rather than dividing
        // by zero.
        return a == 0
            ? new Color32()
            : new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), (byte)(a / count));
    }

    /// <summary>An icon an addon drew itself, as PNG data, never written back out.</summary>
    private static Texture2D LoadFile(string file)
    {
        // The 2 by 2 size is only a starting point; LoadImage resizes the texture to the image in
        // the file.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        if (ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(File.ReadAllBytes(file))))
        {
            return texture;
        }

        Plugin.Logger.LogWarning($"Icon file {file} is not a readable image; using a placeholder.");
        return null;
    }

    /// <summary>
    /// A sprite copied out of its shared sheet, recoloured to the tint, stamped
    /// with one ringed dot per mark, and saved as a template named for its icon
    /// in the generated folder.
    /// </summary>
    private static Texture2D Recolour(Sprite source, IconTint tint, int marks, string name)
    {
        Rect rect = source.textureRect;
        int width = (int)rect.width;
        int height = (int)rect.height;

        Texture2D atlas = source.texture;

        // 1. Copy the icon's rect out of atlas into a temporary image to read from.
        RenderTexture active = RenderTexture.GetTemporary(atlas.width, atlas.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The previous active render texture is restored in the finally, so rendering is not left
        // pointing at the released temporary.
        RenderTexture previous = RenderTexture.active;
        Texture2D read = new(width, height, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(atlas, active);
            RenderTexture.active = active;
            read.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(active);
        }

        // 2. Boost every pixel's saturation and set its hue to the tint's,
        //    keeping its brightness and alpha.
        Il2CppStructArray<Color32> pixels = read.GetPixels32();
        Il2CppStructArray<Color32> result = new(pixels.Length);
        for (int index = 0; index < pixels.Length; index++)
        {
            result[index] = Recolour(pixels[index], tint);
        }

        // 3. The marks are stamped on after recolouring so they keep their own colours.
        DrawMarks(result, width, height, marks);

        // Apply uploads the recoloured pixels. Without it the sprite would show whatever was read
        // before SetPixels32.
        read.SetPixels32(result);
        read.Apply();

        // Saved as a copy the pack author can paint over and drop back in as
        // their own art, named exactly after the icon it is for.
        WriteTemplate(read, name);

        return read;
    }

    /// <summary>
    /// Stamps a dot per mark in the mark colour along one edge of an icon,
    /// each with a ring around it in the deep mark-outline colour wide enough
    /// to read against the artwork around it either way.
    /// </summary>
    private static void DrawMarks(Il2CppStructArray<Color32> pixels, int width, int height, int marks)
    {
        // Everything scales with the width. At 64 wide: radius 5.44, ring out to 7.04, dot centres
        // at x 8.96, 22.4 and 35.84.
        float radius = MarkRadius * width;
        float outer = radius + (MarkOutline * width);
        // Rows count up from the texture's bottom, so this row is MarkMargin of the width below
        // the top edge.
        float bottom = height - (MarkMargin * width);

        // Zero or fewer marks draw nothing. The fifth dot is centred at 0.98 of the width and
        // clipped at the edge. From the sixth on, the range is empty and nothing is drawn.
        for (int index = 0; index < marks; index++)
        {
            float centreX = (MarkMargin + (index * MarkSpacing)) * width;

            int minY = Math.Max(0, (int)(bottom - outer));
            int maxY = Math.Min(height, (int)(bottom + outer) + 1);
            for (int y = minY; y < maxY; y++)
            {
                int minX = Math.Max(0, (int)(centreX - outer));
                int maxX = Math.Min(width, (int)(centreX + outer) + 1);
                for (int x = minX; x < maxX; x++)
                {
                    float dx = x - centreX;
                    float dy = y - bottom;
                    float distance = (float)Math.Sqrt((dx * dx) + (dy * dy));
                    if (distance > outer)
                    {
                        continue;
                    }

                    // Pixels are replaced outright, not blended, so dot and ring are opaque even
                    // over transparent artwork.
                    pixels[(y * width) + x] = distance <= radius ? MarkColour : MarkOutlineColour;
                }
            }
        }
    }

    /// <summary>
    /// Pushes the pixel's saturation up and gives it the tint's hue without
    /// touching its value (brightness) or alpha.
    /// </summary>
    private static Color32 Recolour(Color32 pixel, IconTint tint)
    {
        float r = pixel.r / MaxChannel;
        float g = pixel.g / MaxChannel;
        float b = pixel.b / MaxChannel;

        float max = Math.Max(r, Math.Max(g, b));
        float min = Math.Min(r, Math.Min(g, b));
        float saturation = max <= 0f ? 0f : (max - min) / max;

        // Capped at one. For example, 0.3 * 1.8 * 1 = 0.54, while 0.7 would give 1.26 and is held
        // to 1.
        saturation = Math.Min(1f, saturation * SaturationBoost * tint.Saturation);

        // Compose the pixel at the tint's hue with its boosted saturation and
        // its own value. A grey pixel, at saturation zero, stays grey.
        float hue = tint.Hue - (float)Math.Floor(tint.Hue);
        float sector = hue * HueSectors;
        // Because the hue is below one, band runs from 0 to 5, and the default case covers band 5.
        int band = (int)sector;
        float f = sector - band;
        float lowest = max * (1f - saturation);
        float fall = max * (1f - saturation * f);
        float rise = max * (1f - (saturation * (1f - f)));
        switch (band)
        {
            case 0: r = max; g = rise; b = lowest; break;
            case 1: r = fall; g = max; b = lowest; break;
            case 2: r = lowest; g = max; b = rise; break;
            case 3: r = lowest; g = fall; b = max; break;
            case 4: r = rise; g = lowest; b = max; break;
            default: r = max; g = lowest; b = fall; break;
        }

        // The cast truncates, so 0.999 of a channel gives 254, not 255.
        return new Color32(
            (byte)(r * MaxChannel),
            (byte)(g * MaxChannel),
            (byte)(b * MaxChannel),
            pixel.a);
    }

    /// <summary>Best effort: a template that can't be saved shouldn't fail making the icon.</summary>
    private static void WriteTemplate(Texture2D texture, string name)
    {
        try
        {
            string folder = Path.Combine(_folder, GeneratedFolder);
            Directory.CreateDirectory(folder);
            // Overwrites any template of the same name each time the icon is made in a run.
            File.WriteAllBytes(Path.Combine(folder, name + FileExtension), ImageConversion.EncodeToPNG(texture));
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"Could not save the generated icon {name}: {ex.Message}");
        }
    }
}
