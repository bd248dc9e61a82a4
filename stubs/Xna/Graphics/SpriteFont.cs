// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Drawing;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// A font drawn from a system font; sizes are in pixels.
    /// </summary>
    public class SpriteFont
    {
        private static readonly System.Drawing.Graphics measure = System.Drawing.Graphics.FromImage(new Bitmap(1, 1));
        internal static readonly StringFormat Format = CreateFormat();
        internal readonly Font font;

        internal SpriteFont(FontFamily family, float pixelSize, FontStyle style)
        {
            font = new Font(family, pixelSize, style, GraphicsUnit.Pixel);
            LineSpacing = font.Height;
        }

        public int LineSpacing { get; private set; }

        public Vector2 MeasureString(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Vector2.Zero;
            SizeF size = measure.MeasureString(text, font, PointF.Empty, Format);
            return new Vector2(size.Width, LineSpacing * text.Split('\n').Length);
        }

        private static StringFormat CreateFormat()
        {
            StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return format;
        }
    }
}
