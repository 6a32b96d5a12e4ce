// Stand-in for UnityEngine's textures and sprites (Texture, Texture2D, RenderTexture, Graphics.Blit, ImageConversion,
// Sprite), the engine's pictures, which cannot be had here. A texture holds its pixels in memory, bottom row first as
// Unity does; a blit copies them (scaled by nearest pixel) and ReadPixels reads back from the active render texture.
// PNG files are written and read with a plain encoder (8-bit RGBA, zlib from System.IO.Compression).
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4,
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public class Texture : Object
    {
        internal Color32[] Pixels;
        private int _width, _height;

        public virtual int width => _width;

        public virtual int height => _height;

        public GraphicsFormat graphicsFormat { get; protected set; } = GraphicsFormat.R8G8B8A8_SRGB;

        public bool isReadable { get; protected set; } = true;

        internal void Resize(int width, int height)
        {
            _width = width;
            _height = height;
            Pixels = new Color32[width * height];
        }

        // Copies src onto this texture's pixels, scaled by nearest pixel.
        internal void CopyFrom(Texture src)
        {
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                    Pixels[y * _width + x] = src.Pixels[(y * src._height / _height) * src._width + x * src._width / _width];
        }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Unity uses textureFormat to choose how pixels are stored and mipChain to add mipmaps,
        /// but this stub ignores both and keeps one level of 8-bit RGBA pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        public Il2CppStructArray<Color32> GetPixels32() => new(Pixels);

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (colors.Length != Pixels.Length)
                throw new ArgumentException($"SetPixels32 called with {colors.Length} pixels for a {width}x{height} texture");
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = colors[i];
        }

        // Reads a block of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels with no active render texture");
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= width || dy >= height) continue;
                    Pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
                }
        }

        // The pixels are already where the GPU would read them.
        public void Apply() { }

        internal void Load(int width, int height, Color32[] pixels)
        {
            Resize(width, height);
            Pixels = pixels;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height, RenderTextureReadWrite readWrite)
        {
            Resize(width, height);
            graphicsFormat = readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            isReadable = false;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Unity keeps temporary render textures in a pool and can return a texture it already
        /// holds, but this stub makes a new one on each call and ignores depthBuffer and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new(width, height, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new(width, height, readWrite);

        /// <summary>
        /// Unity hands a temporary texture back to its pool, but this stub destroys it at once.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => dest.CopyFrom(source);
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // An 8-bit RGBA PNG of the texture (PNG rows run top down, the texture's bottom up).
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int row = h - 1; row >= 0; row--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.Pixels[row * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(Signature);
            var header = new byte[13];
            WriteBig(header, 0, w);
            WriteBig(header, 4, h);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        // Reads a PNG (8-bit greyscale, RGB or RGBA, with or without alpha, not interlaced) into the texture; false if it cannot.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            // Unity's LoadImage also reads JPG data, but this stub returns false for anything that
            // is not a PNG in the forms it handles.
            byte[] bytes = data.ToArray();
            if (bytes.Length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            var packed = new MemoryStream();
            for (int at = 8; at + 8 <= bytes.Length;)
            {
                int length = ReadBig(bytes, at);
                string kind = System.Text.Encoding.ASCII.GetString(bytes, at + 4, 4);
                int body = at + 8;
                if (kind == "IHDR")
                {
                    w = ReadBig(bytes, body);
                    h = ReadBig(bytes, body + 4);
                    depth = bytes[body + 8];
                    type = bytes[body + 9];
                    interlace = bytes[body + 12];
                }
                else if (kind == "IDAT") packed.Write(bytes, body, length);
                else if (kind == "IEND") break;
                at = body + length + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || depth != 8 || channels == 0 || interlace != 0) return false;

            packed.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] scan = raw.ToArray();
            int stride = w * channels;
            if (scan.Length < h * (stride + 1)) return false;

            var pixels = new Color32[w * h];
            var previous = new byte[stride];
            var line = new byte[stride];
            for (int row = 0; row < h; row++)
            {
                int filter = scan[row * (stride + 1)];
                Array.Copy(scan, row * (stride + 1) + 1, line, 0, stride);
                Unfilter(filter, line, previous, channels);
                for (int x = 0; x < w; x++)
                {
                    int p = x * channels;
                    pixels[(h - 1 - row) * w + x] = channels switch
                    {
                        1 => new Color32(line[p], line[p], line[p], 255),
                        2 => new Color32(line[p], line[p], line[p], line[p + 1]),
                        3 => new Color32(line[p], line[p + 1], line[p + 2], 255),
                        _ => new Color32(line[p], line[p + 1], line[p + 2], line[p + 3]),
                    };
                }
                (previous, line) = (line, previous);
            }
            tex.Load(w, h, pixels);
            return true;
        }

        private static void Unfilter(int filter, byte[] line, byte[] previous, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0, up = previous[i], corner = i >= bpp ? previous[i - bpp] : 0;
                line[i] = (byte)(line[i] + filter switch
                {
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, corner),
                    _ => 0,
                });
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void Chunk(Stream png, string kind, byte[] body)
        {
            var head = new byte[8];
            WriteBig(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            png.Write(head);
            png.Write(body);
            var tail = new byte[4];
            WriteBig(tail, 0, (int)Crc(head.AsSpan(4), body));
            png.Write(tail);
        }

        private static uint Crc(ReadOnlySpan<byte> kind, byte[] body)
        {
            uint crc = 0xFFFFFFFF;
            void Add(byte b)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            foreach (byte b in kind) Add(b);
            foreach (byte b in body) Add(b);
            return crc ^ 0xFFFFFFFF;
        }

        private static void WriteBig(byte[] to, int at, int value)
        {
            to[at] = (byte)(value >> 24); to[at + 1] = (byte)(value >> 16); to[at + 2] = (byte)(value >> 8); to[at + 3] = (byte)value;
        }

        private static int ReadBig(byte[] from, int at) => from[at] << 24 | from[at + 1] << 16 | from[at + 2] << 8 | from[at + 3];
    }

    // A picture cut from a texture: its rect on the texture, its pivot, its 9-slice border and its pixels per unit.
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };

        // A sprite of the game's own (the host makes them as the game's content).
        public static Sprite Create(string name, Texture2D texture, Vector4 border)
        {
            Sprite sprite = Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            sprite.border = border;
            return sprite;
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Rect textureRect => rect;

        public Vector2 pivot { get; private set; }

        public Vector4 border { get; private set; }

        public float pixelsPerUnit { get; private set; }
    }
}
