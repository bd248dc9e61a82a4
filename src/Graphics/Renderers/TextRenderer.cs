/*
 * Lays out and rasterises text with System.Drawing, then copies the pixels into an XNA texture.
 * CreateText first calls MeasureText so the bitmap is just big enough. It draws an optional black
 * shadow at half the colour's alpha, one pixel down and right, and then the text over it. Every
 * Font, Bitmap, Graphics and StringFormat is disposed before each call returns.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using osu.Constants;
using Color = Microsoft.Xna.Framework.Graphics.Color;
using Texture2D = Microsoft.Xna.Framework.Graphics.Texture2D;
using ResourceUsage = Microsoft.Xna.Framework.Graphics.ResourceUsage;
using SurfaceFormat = Microsoft.Xna.Framework.Graphics.SurfaceFormat;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace osu.Graphics.Renderers
{
    /// <summary>
    /// Measures and draws text in window pixels, wrapped to the width of the bounds. The font
    /// size is scaled by the window ratio.
    /// </summary>
    internal static class TextRenderer
    {
        internal static Vector2 MeasureText(string text, float size, Vector2 bounds, bool shadow, Alignment align)
        {
            if (string.IsNullOrEmpty(text))
                return Vector2.Zero;

            // The 1x1 bitmap exists only to obtain a Graphics to measure with.
            using (Font font = CreateFont(size))
            using (Bitmap b = new Bitmap(1, 1))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
            using (StringFormat format = CreateFormat(align))
            {
                // bounds is the layout box, so text wider than bounds.X wraps onto more lines.
                // Both sizes are rounded up and grow by one pixel for the shadow; 40.3 by 13.1
                // with a shadow becomes 42 by 15.
                SizeF s = g.MeasureString(text, font, new SizeF(bounds.X, bounds.Y), format);
                int shadowOffset = shadow ? 1 : 0;
                return new Vector2((float)Math.Ceiling(s.Width) + shadowOffset, (float)Math.Ceiling(s.Height) + shadowOffset);
            }
        }

        internal static Texture2D CreateText(string text, float size, Vector2 bounds, Color colour, bool shadow, Alignment align, bool antialias)
        {
            Vector2 measure = MeasureText(text, size, bounds, shadow, align);
            // Null or empty text measures as zero, so callers get null instead of a texture.
            if (measure.X < 1 || measure.Y < 1)
                return null;

            int width = (int)measure.X;
            int height = (int)measure.Y;
            int shadowOffset = shadow ? 1 : 0;
            Color[] data = new Color[width * height];

            using (Font font = CreateFont(size))
            using (Bitmap b = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
                using (StringFormat format = CreateFormat(align))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.TextRenderingHint = antialias ? TextRenderingHint.AntiAlias : TextRenderingHint.SingleBitPerPixelGridFit;
                    // The text area is shrunk by the shadow offset so the shadow, drawn at (1, 1)
                    // with the same size, stays inside the bitmap.
                    RectangleF area = new RectangleF(0, 0, width - shadowOffset, height - shadowOffset);
                    if (shadow)
                    {
                        using (Brush shadowBrush = new SolidBrush(System.Drawing.Color.FromArgb(colour.A / 2, 0, 0, 0)))
                            g.DrawString(text, font, shadowBrush, new RectangleF(1, 1, area.Width, area.Height), format);
                    }
                    using (Brush brush = new SolidBrush(System.Drawing.Color.FromArgb(colour.A, colour.R, colour.G, colour.B)))
                        g.DrawString(text, font, brush, area, format);
                }

                // Rows are copied one at a time because Stride can be wider than width * 4; this
                // packs them tightly into bgra.
                BitmapData bits = b.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] bgra = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                    Marshal.Copy(new IntPtr(bits.Scan0.ToInt64() + y * bits.Stride), bgra, y * width * 4, width * 4);
                b.UnlockBits(bits);

                // Format32bppArgb keeps each pixel as blue, green, red, alpha in memory, so bytes
                // 2, 1, 0 and 3 give red, green, blue and alpha.
                for (int i = 0; i < data.Length; i++)
                    data[i] = new Color(bgra[i * 4 + 2], bgra[i * 4 + 1], bgra[i * 4], bgra[i * 4 + 3]);
            }

            Texture2D texture = new Texture2D(GameBase.graphics.GraphicsDevice, width, height, 1, ResourceUsage.None, SurfaceFormat.Color);
            texture.SetData<Color>(data);
            return texture;
        }

        private static Font CreateFont(float size)
        {
            // Both measuring and drawing go through this method, so they always use the same font
            // scaled by GameBase.WindowRatio.
            return new Font(General.FONT_FACE_DEFAULT, size * GameBase.WindowRatio);
        }

        private static StringFormat CreateFormat(Alignment align)
        {
            StringFormat format = new StringFormat();
            // Centre maps to Center and Right to Far; any other value is Near.
            format.Alignment = align == Alignment.Centre ? StringAlignment.Center : align == Alignment.Right ? StringAlignment.Far : StringAlignment.Near;
            return format;
        }
    }
}
