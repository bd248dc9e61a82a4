// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// A texture held as a 32-bit ARGB bitmap.
    /// </summary>
    public class Texture2D : IDisposable
    {
        /// <summary>
        /// The device, numberLevels, usage and format arguments are ignored, so every texture has
        /// one level.
        /// </summary>
        internal readonly Bitmap bitmap;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, ResourceUsage usage, SurfaceFormat format)
            : this(new Bitmap(width, height, PixelFormat.Format32bppArgb))
        {
        }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, ResourceUsage usage, SurfaceFormat format, ResourceManagementMode resourceManagementMode)
            : this(graphicsDevice, width, height, numberLevels, usage, format)
        {
        }

        internal Texture2D(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            Width = bitmap.Width;
            Height = bitmap.Height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsDisposed { get; private set; }

        public static Texture2D FromFile(GraphicsDevice graphicsDevice, string filename)
        {
            using (Stream stream = File.OpenRead(filename))
                return FromFile(graphicsDevice, stream);
        }

        public static Texture2D FromFile(GraphicsDevice graphicsDevice, Stream stream)
        {
            using (Image image = Image.FromStream(stream))
                return new Texture2D(new Bitmap(image));
        }

        /// <summary>
        /// Takes only Color arrays. An array shorter than the texture fills just the first pixels,
        /// row by row from the top left.
        /// </summary>
        public void SetData<T>(T[] data) where T : struct
        {
            Color[] colours = (Color[])(object)data;
            int[] pixels = new int[Math.Min(colours.Length, Width * Height)];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = colours[i].ToArgb();
            BitmapData bits = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(pixels, 0, bits.Scan0, pixels.Length);
            bitmap.UnlockBits(bits);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            Color[] colours = (Color[])(object)data;
            int[] pixels = new int[Math.Min(colours.Length, Width * Height)];
            BitmapData bits = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
            bitmap.UnlockBits(bits);
            for (int i = 0; i < pixels.Length; i++)
                colours[i] = Color.FromArgb(pixels[i]);
        }

        public void Dispose()
        {
            bitmap.Dispose();
            IsDisposed = true;
        }
    }
}
