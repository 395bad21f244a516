// Stand-in of the Unity engine: textures as pixel arrays (Texture2D, RenderTexture), Graphics.Blit,
// PNG decoding (ImageConversion, with StbImageSharp) and sprites.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0 }
    public enum TextureWrapMode { Repeat = 0 }
    public enum FilterMode { Bilinear = 1 }

    public class Texture : Object
    {
        // Pixels row by row from the bottom row up, as the engine keeps them.
        internal Color[] m_pixels = new Color[0];
        internal int m_width, m_height;

        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public bool isDataSRGB { get; internal set; } = true;

        internal void Resize(int w, int h)
        {
            m_width = Math.Max(0, w);
            m_height = Math.Max(0, h);
            m_pixels = new Color[m_width * m_height];
        }

        internal Color Sample(float u, float v)
        {
            if (m_width == 0 || m_height == 0) return new Color(0f, 0f, 0f, 0f);
            float x = u * m_width - 0.5f, y = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), b = Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx);
            return Lerp(a, b, fy);
        }

        static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % m_width) + m_width) % m_width;
                y = ((y % m_height) + m_height) % m_height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, m_width - 1);
                y = Mathf.Clamp(y, 0, m_height - 1);
            }
            return m_pixels[y * m_width + x];
        }

        internal override Object CloneAsset()
        {
            var t = (Texture)base.CloneAsset();
            t.m_pixels = (Color[])m_pixels.Clone();
            return t;
        }
    }

    public sealed class Texture2D : Texture
    {
        bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored: pixels are always kept as Color values with no
        /// mip levels, whatever format is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain)
        {
            isDataSRGB = !linear;
        }

        void CheckReadable()
        {
            if (!m_readable)
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color[] GetPixels() { CheckReadable(); return (Color[])m_pixels.Clone(); }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return Array.ConvertAll(m_pixels, c => (Color32)c);
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels: the array size does not match the texture.");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32: the array size does not match the texture.");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color;
        }

        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v); }

        /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new UnityException("ReadPixels: no active RenderTexture.");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src.m_width || fy >= src.m_height) continue;
                    if (tx < 0 || ty < 0 || tx >= m_width || ty >= m_height) continue;
                    m_pixels[ty * m_width + tx] = src.m_pixels[fy * src.m_width + fx];
                }
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_readable = false;
        }

        internal void LoadRgba(byte[] rgba, int w, int h)
        {
            Resize(w, h);
            // The decoder's rows go top down; the engine's bottom up.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    m_pixels[y * w + x] = new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture(int w, int h) { Resize(w, h); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            DestroyImmediate(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Draws the source over the whole destination, resampled to its size (readable or not).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left unchanged here, whereas Unity's Blit leaves dest as the
            // active render target.
            if (source == null || dest == null) return;
            int w = dest.m_width, h = dest.m_height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dest.m_pixels[y * w + x] = source.Sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG (or JPG) bytes into the texture, resized to the image; false for data that does not decode.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Data == null) return false;
            tex.LoadRgba(image.Data, image.Width, image.Height);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // The sprite keeps none of the texture, rect, pivot or pixelsPerUnit, unlike a Unity
            // sprite, which carries them.
            return new Sprite();
        }
    }
}
