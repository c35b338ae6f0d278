// Stand-in for the Unity engine (UnityEngine): textures kept as pixel arrays, image decoding, sprites, fonts and built-in resources.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels as Color[width * height], row 0 = bottom row; starts transparent black.</summary>
    public class Texture2D : Texture
    {
        static Texture2D white;
        internal Color[] pixels;

        /// <summary>
        /// textureFormat and mipChain are ignored, so every texture holds one float Color per
        /// pixel. Unity keeps the format and allocates mipmap levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>A small opaque white texture, one shared instance.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            pixels = (Color[])colors.Clone();
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        /// <summary>
        /// This does nothing here, because later reads see the pixel array directly. In Unity,
        /// Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG/JPEG into the texture and resizes it; false (texture untouched) when it can't.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null) return false;
            int w = img.Width, h = img.Height;
            byte[] d = img.Data;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // 解码结果自上而下，纹理自下而上 / decoded rows run top-down, texture rows bottom-up
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                {
                    px[y * w + x] = new Color(d[src] / 255f, d[src + 1] / 255f, d[src + 2] / 255f, d[src + 3] / 255f);
                }
            }
            tex.width = w;
            tex.height = h;
            tex.pixels = px;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // pivot and pixelsPerUnit are dropped, and the second overload also drops extrude and
            // meshType, so only texture and rect are kept. Unity stores pivot and pixelsPerUnit on
            // the sprite.
            return new Sprite { texture = texture, rect = rect };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit);
        }
    }

    public class Font : Object
    {
    }

    public static class Resources
    {
        /// <summary>Built-in fonts "LegacyRuntime.ttf" and "Arial.ttf"; any other path throws.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (path != "LegacyRuntime.ttf" && path != "Arial.ttf") throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
            return new Font { name = path } as T;
        }
    }
}
