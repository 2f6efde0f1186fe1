// Stand-in for the Unity engine (UnityEngine): textures, sprites and PNG loading, kept as pixel data (nothing is drawn).
using System;
using System.Linq;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }

    public class Texture : Object
    {
        internal Texture() { }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels run row by row from the bottom-left corner.
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        bool m_Readable = true;
        static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            this.width = width; this.height = height; format = textureFormat; m_Pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White) return s_White;
                s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                s_White.Apply(false, false);
                return s_White;
            }
        }

        public Color[] GetPixels() => (Color[])Readable().Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != Readable().Length) throw new ArgumentException($"Texture2D.SetPixels: {colors.Length} colours for {width}x{height} pixels");
            m_Pixels = (Color[])colors.Clone();
        }

        // Uploading is all Apply would do; a texture made non-readable refuses pixel access from then on.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            m_Readable = !makeNoLongerReadable;
        }

        internal void Load(int w, int h, Color[] pixels, bool markNonReadable)
        {
            width = w; height = h; format = TextureFormat.RGBA32; m_Pixels = pixels; m_Readable = !markNonReadable;
        }

        Color[] Readable() => m_Readable ? m_Pixels : throw new InvalidOperationException($"Texture '{name}' is not readable");
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (!texture || rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height) throw new ArgumentException("Sprite.Create: the rect must lie inside the texture");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name };
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG into the texture (its size and format replaced); false, leaving the texture as it was, on bad data.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            Png png;
            // Only PNG data decodes in this stub, so JPG bytes give false and leave the texture as
            // it was, whereas Unity's LoadImage also accepts JPG.
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            int w = png.Width, h = png.Height;
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = png.GetPixel(x, h - 1 - y);
                    pixels[y * w + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                }
            tex.Load(w, h, pixels, markNonReadable);
            return true;
        }
    }
}
