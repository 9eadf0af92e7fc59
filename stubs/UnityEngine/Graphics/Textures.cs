// Stand-in for UnityEngine (not Unity): textures with real pixel buffers, sprites, Graphics.Blit.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }
    public enum CubemapFace { PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }

        internal void Allocate(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        internal static void Copy(Texture source, Texture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.width == 0 || source.height == 0 ? default
                        : source.pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format, mipChain and linear arguments are ignored; every texture is stored as an
        /// array of Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Allocate(width, height);
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped to the edge here. Unity clamps or
            // repeats them by the texture's wrap mode, and that mode defaults to repeat.
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        /// <summary>
        /// Empty because pixels are read straight from the buffer; Unity uploads the changes to the
        /// GPU here.
        /// </summary>
        public void Apply() { }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            int w = from ? from.width : Screen.width, h = from ? from.height : Screen.height;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx < 0 || sy < 0 || sx >= w || sy >= h) continue;
                    // With no active RenderTexture, black is written instead of the rendered
                    // screen that Unity would read.
                    SetPixel(destX + i, destY + j, from ? from.pixels[sy * w + sx] : Color.black);
                }
        }

        public byte[] EncodeToPNG() => Png.Encode(this);

        public bool LoadImage(byte[] data)
        {
            try
            {
                Png.Decode(data, this);
                return true;
            }
            catch (Exception)
            {
                Allocate(8, 8);
                return false;
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
        }

        public void Release() { }
    }

    public class Cubemap : Texture
    {
        private readonly Color[][] faces = new Color[6][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            this.width = height = width;
            for (int i = 0; i < 6; i++) faces[i] = new Color[width * width];
        }

        public void SetPixel(CubemapFace face, int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) faces[(int)face][y * width + x] = color;
        }

        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            try
            {
                // The file holds a blank, all-zero image the size of the screen, written at once,
                // not a capture of the rendered frame as in Unity.
                File.WriteAllBytes(filename, new Texture2D(Screen.width, Screen.height).EncodeToPNG());
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message);
            }
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);

        /// <summary>
        /// The material is ignored; the source is only copied with nearest-pixel scaling, while
        /// Unity renders it through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (source && dest) Texture.Copy(source, dest);
        }
    }
}
