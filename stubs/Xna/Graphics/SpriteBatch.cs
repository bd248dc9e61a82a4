// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Draws at once, in call order, onto the device's back buffer. Additive blending is drawn as alpha blending.
    /// </summary>
    public class SpriteBatch
    {
        /// <summary>
        /// Each draw sets a transform on the device's shared Graphics and resets it afterwards.
        /// layerDepth and Begin's modes are ignored.
        /// </summary>
        private readonly GraphicsDevice device;
        private readonly ImageAttributes attributes = new ImageAttributes();

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            device = graphicsDevice;
            attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        }

        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
        {
        }

        public void End()
        {
        }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
        {
            Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            if (color.A == 0 || source.Width <= 0 || source.Height <= 0 || scale.X == 0 || scale.Y == 0 || float.IsNaN(position.X + position.Y + scale.X + scale.Y))
                return;

            System.Drawing.Graphics g = device.graphics;
            Transform(g, position, rotation, origin, scale.X, scale.Y);
            if ((effects & SpriteEffects.FlipHorizontally) != 0)
            {
                g.TranslateTransform(source.Width, 0);
                g.ScaleTransform(-1, 1);
            }
            if ((effects & SpriteEffects.FlipVertically) != 0)
            {
                g.TranslateTransform(0, source.Height);
                g.ScaleTransform(1, -1);
            }

            // A one-pixel texture is filled as a rectangle: stretching it with filtering would fade its edges.
            if (source.Width == 1 && source.Height == 1)
            {
                System.Drawing.Color pixel = texture.bitmap.GetPixel(source.X, source.Y);
                using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(pixel.A * color.A / 255, pixel.R * color.R / 255, pixel.G * color.G / 255, pixel.B * color.B / 255)))
                    g.FillRectangle(brush, 0, 0, 1, 1);
                g.ResetTransform();
                return;
            }

            ColorMatrix matrix = new ColorMatrix();
            matrix.Matrix00 = color.R / 255f;
            matrix.Matrix11 = color.G / 255f;
            matrix.Matrix22 = color.B / 255f;
            matrix.Matrix33 = color.A / 255f;
            attributes.SetColorMatrix(matrix);
            g.DrawImage(texture.bitmap, new System.Drawing.Rectangle(0, 0, source.Width, source.Height), source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            g.ResetTransform();
        }

        /// <summary>
        /// The effects argument is ignored, where XNA flips text. Glyphs come from a system font
        /// through GDI+, not from XNA's glyph sheets.
        /// </summary>
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            if (color.A == 0 || scale == 0)
                return;

            System.Drawing.Graphics g = device.graphics;
            Transform(g, position, rotation, origin, scale, scale);
            using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(color.ToArgb())))
                g.DrawString(text, spriteFont.font, brush, 0, 0, SpriteFont.Format);
            g.ResetTransform();
        }

        private static void Transform(System.Drawing.Graphics g, Vector2 position, float rotation, Vector2 origin, float scaleX, float scaleY)
        {
            g.TranslateTransform(position.X, position.Y);
            if (rotation != 0)
                g.RotateTransform((float)(rotation * 180 / Math.PI));
            g.ScaleTransform(scaleX, scaleY);
            g.TranslateTransform(-origin.X, -origin.Y);
        }
    }
}
