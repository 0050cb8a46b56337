// Stand-in for Unity: textures with real RGBA32 pixels (rows bottom-up, as Unity), RenderTexture, Graphics.Blit, PNG/JPG via Stb.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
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
        // width * height * 4 bytes, RGBA, row 0 at the bottom.
        internal byte[] pixels;

        public int width { get; internal set; }
        public int height { get; internal set; }

        internal void Allocate(int w, int h)
        {
            width = w;
            height = h;
            pixels = new byte[w * h * 4];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain arguments are ignored. Pixels are always four bytes of RGBA
            // with no mipmaps, and they start zeroed.
            Allocate(width, height);
        }

        // Copies a rectangle of RenderTexture.active to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture (there is no screen).");
            from.EnsureCreated();
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx < 0 || dy < 0 || dx >= width || dy >= height)
                    {
                        continue;
                    }
                    Buffer.BlockCopy(from.pixels, (sy * from.width + sx) * 4, pixels, (dy * width + dx) * 4, 4);
                }
            }
        }

        // No GPU: the pixel array already is the texture.
        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG and resizes the texture to the image. markNonReadable has no effect here.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Allocate(image.Width, image.Height);
            int row = image.Width * 4;
            for (int y = 0; y < image.Height; y++)
            {
                Buffer.BlockCopy(image.Data, y * row, tex.pixels, (image.Height - 1 - y) * row, row);
            }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int row = tex.width * 4;
            var topDown = new byte[tex.pixels.Length];
            for (int y = 0; y < tex.height; y++)
            {
                Buffer.BlockCopy(tex.pixels, y * row, topDown, (tex.height - 1 - y) * row, row);
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(topDown, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create()
        {
            EnsureCreated();
            return true;
        }

        public void Release()
        {
            pixels = null;
        }

        internal void EnsureCreated()
        {
            if (pixels == null)
            {
                Allocate(width, height);
            }
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Each call makes a new texture. Unity's pool can hand back one given to
            // ReleaseTemporary earlier; this stub never does, because ReleaseTemporary destroys
            // the texture at once.
            var texture = new RenderTexture(width, height, depthBuffer, format);
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Object.DestroyImmediate(temp);
        }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled to dest's size (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left unchanged here. After a Unity Blit, dest becomes the
            // active render target. Sampling is also nearest-pixel, where Unity samples with the
            // source's filter mode, which is bilinear by default.
            dest.EnsureCreated();
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    Buffer.BlockCopy(source.pixels, (sy * source.width + sx) * 4, dest.pixels, (y * dest.width + x) * 4, 4);
                }
            }
        }
    }

    public sealed class Font : Object
    {
    }

    public sealed class Sprite : Object
    {
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        internal TextAsset(byte[] bytes)
        {
            _bytes = bytes;
        }

        public string text => System.Text.Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
    }
}
