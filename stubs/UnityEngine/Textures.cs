/*
 * Stand-in for Unity's engine (UnityEngine): textures kept as Color32 pixels on the CPU (row 0 at
 * the bottom), render textures and Blit, PNG decoding through StbImageSharp, and the colour, maths
 * and geometry values the plug-in uses. There is no GPU here.
 */
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain are ignored: the pixels are always Color32 with no mip levels,
        /// unlike Unity, which honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>Nothing to upload: the pixels stay readable.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>Copies a block of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++) for (var x = 0; x < (int)source.width; x++) pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Unity reuses pooled textures and honours depth and format; this stub always allocates a
        /// fresh texture and ignores both.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { var texture = new RenderTexture(); texture.Resize(width, height); return texture; }
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Scales the source into the target, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This stub always samples the nearest pixel and ignores the source's filterMode,
            // which Unity's GPU blit samples with.
            for (var y = 0; y < dest.height; y++) for (var x = 0; x < dest.width; x++) dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes the image into the texture, resizing it; false on bad data.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); } catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            // The image's first row is its top, Unity's row 0 is the bottom.
            for (var y = 0; y < image.Height; y++) for (var x = 0; x < image.Width; x++) { var i = ((image.Height - 1 - y) * image.Width + x) * 4; tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]); }
            return true;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color32 Lerp(Color32 a, Color32 b, float t) { t = Mathf.Clamp(t, 0, 1); return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t)); }
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        private static byte Byte(float value) => (byte)Math.Round(Mathf.Clamp(value, 0, 1) * 255);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Any index other than 0 or 1 gives z here; Unity throws IndexOutOfRangeException for an
        /// index past 2.
        /// </summary>
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;
        public Vector3 normalized { get { var length = (float)Math.Sqrt(x * x + y * y + z * z); return length > 0 ? this * (1 / length) : this; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }
}
