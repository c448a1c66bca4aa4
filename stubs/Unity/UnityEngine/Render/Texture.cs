// Stand-in for UnityEngine.Texture, Texture2D and RenderTexture: keep sizes, settings and (for Texture2D) real pixels.
namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class Texture : Object
    {
        protected int pixelWidth;
        protected int pixelHeight;

        public int width => pixelWidth;
        public int height => pixelHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color[] pixels;

        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored: no mip levels are kept, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            pixelWidth = width;
            pixelHeight = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        /// <summary>A small all-white texture, made once.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color(1f, 1f, 1f, 1f);
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= pixelWidth || y >= pixelHeight) return;
            pixels[y * pixelWidth + x] = Stored(color);
        }

        public Color GetPixel(int x, int y)
        {
            // Always clamps; Unity clamps or repeats out-of-range coordinates by wrapMode, which
            // here defaults to Repeat.
            x = Mathf.Clamp(x, 0, pixelWidth - 1);
            y = Mathf.Clamp(y, 0, pixelHeight - 1);
            return pixels[y * pixelWidth + x];
        }

        public void SetPixels(Color[] colors)
        {
            // Copies only the overlap of the two lengths; Unity reports an error for an array that
            // doesn't match the texture's size.
            for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = Stored(colors[i]);
        }

        public void Apply()
        {
        }

        // A format without alpha reads back as opaque.
        private Color Stored(Color color)
        {
            if (format == TextureFormat.RGB24) color.a = 1f;
            return color;
        }
    }

    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth)
        {
            pixelWidth = width;
            pixelHeight = height;
            this.depth = depth;
        }
    }
}
