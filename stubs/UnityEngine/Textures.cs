// Stand-in for UnityEngine's textures, sprites and low-level drawing (Texture, Texture2D,
// RenderTexture, Sprite, Graphics, Material, Shader, GL, the Rendering enums). Textures keep their
// pixels (row 0 at the bottom) and copy them plainly; nothing reaches a GPU and GL draws nothing.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0 }

    public class Texture : Object
    {
        /// <summary>width * height pixels, row by row from the bottom.</summary>
        internal Color32[] Px = Array.Empty<Color32>();

        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }

        internal Texture(int w, int h) { width = w; height = h; Px = new Color32[w * h]; }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D() { }
        public Texture2D(IntPtr pointer) : base(pointer) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    Array.Fill(white.Px, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        public Il2CppStructArray<Color32> GetPixels32() { return new Il2CppStructArray<Color32>(Px); }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (colors.Length != Px.Length) { throw new ArgumentException("SetPixels32 needs width * height colours"); }
            for (int i = 0; i < Px.Length; i++) { Px[i] = colors[i]; }
        }

        /// <summary>The pixels kept here are the texture, so there is nothing to upload.</summary>
        public void Apply() { }

        /// <summary>Copies the source rect of RenderTexture.active to (destX, destY); pixels outside either are skipped.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active render texture");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx >= 0 && fy >= 0 && fx < from.width && fy < from.height && tx >= 0 && ty >= 0 && tx < width && ty < height)
                    {
                        Px[ty * width + tx] = from.Px[fy * from.width + fx];
                    }
                }
            }
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height;
        }

        public int width { get; set; }
        public int height { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture() { }
        public RenderTexture(IntPtr pointer) : base(pointer) { }
        public RenderTexture(RenderTextureDescriptor desc) : base(desc.width, desc.height) { }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) { return new RenderTexture(desc); }

        /// <summary>No pool is kept: the texture is simply left to the collector.</summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Nearest sampling: the source uv is offset + scale * the destination uv. Leaves dest active. A lost source throws, as in the engine.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            _ = source.Pointer;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = Mathf.Clamp((int)MathF.Floor((offset.y + scale.y * (y + 0.5f) / dest.height) * source.height), 0, source.height - 1);
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Mathf.Clamp((int)MathF.Floor((offset.x + scale.x * (x + 0.5f) / dest.width) * source.width), 0, source.width - 1);
                    dest.Px[y * dest.width + x] = source.Px[sy * source.width + sx];
                }
            }
            RenderTexture.active = dest;
        }
    }

    public class Sprite : Object
    {
        public Sprite() { }
        public Sprite(IntPtr pointer) : base(pointer) { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>For the stand-in game and the host: a sprite over rect (pixels) of texture. The pivot is not kept.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, rect = rect }; }

        /// <summary>x, y the lower-left uv of the rect, z, w the upper-right.</summary>
        public Vector4 GetOuterUVs()
        {
            return new Vector4(rect.x / texture.width, rect.y / texture.height, rect.xMax / texture.width, rect.yMax / texture.height);
        }
    }

    public class Shader : Object
    {
        public Shader() { }
        public Shader(IntPtr pointer) : base(pointer) { }

        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    /// <summary>No renderer: properties and passes are accepted and do nothing.</summary>
    public class Material : Object
    {
        public Material() { }
        public Material(IntPtr pointer) : base(pointer) { }
        public Material(Shader shader) { }

        public void SetInt(string name, int value) { }

        public bool SetPass(int pass) { return true; }
    }

    /// <summary>Immediate-mode geometry; nothing is drawn.</summary>
    public static class GL
    {
        public const int QUADS = 7;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum CompareFunction { Always = 8 }
}
