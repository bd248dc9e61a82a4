// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Unlike XNA's Color, this has only byte constructors and a short list of named colours, most
    /// taken from System.Drawing. Equality and hashing use the packed ARGB int. For example, A=255,
    /// R=1, G=2, B=3 packs to 0xFF010203, and any opaque colour packs to a negative int.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }
        public byte A { get; private set; }

        public Color(byte r, byte g, byte b, byte a)
            : this()
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public Color(byte r, byte g, byte b)
            : this(r, g, b, 255)
        {
        }

        private Color(System.Drawing.Color c)
            : this(c.R, c.G, c.B, c.A)
        {
        }

        internal int ToArgb()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }

        internal static Color FromArgb(int argb)
        {
            return new Color((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        }

        public static Color TransparentBlack { get { return new Color(0, 0, 0, 0); } }
        public static Color TransparentWhite { get { return new Color(255, 255, 255, 0); } }
        public static Color AliceBlue { get { return new Color(System.Drawing.Color.AliceBlue); } }
        public static Color AntiqueWhite { get { return new Color(System.Drawing.Color.AntiqueWhite); } }
        public static Color Black { get { return new Color(System.Drawing.Color.Black); } }
        public static Color Blue { get { return new Color(System.Drawing.Color.Blue); } }
        public static Color Crimson { get { return new Color(System.Drawing.Color.Crimson); } }
        public static Color DarkRed { get { return new Color(System.Drawing.Color.DarkRed); } }
        public static Color DarkSlateBlue { get { return new Color(System.Drawing.Color.DarkSlateBlue); } }
        public static Color Goldenrod { get { return new Color(System.Drawing.Color.Goldenrod); } }
        public static Color Gray { get { return new Color(System.Drawing.Color.Gray); } }
        public static Color Green { get { return new Color(System.Drawing.Color.Green); } }
        public static Color GreenYellow { get { return new Color(System.Drawing.Color.GreenYellow); } }
        public static Color LightBlue { get { return new Color(System.Drawing.Color.LightBlue); } }
        public static Color LightGoldenrodYellow { get { return new Color(System.Drawing.Color.LightGoldenrodYellow); } }
        public static Color LightGray { get { return new Color(System.Drawing.Color.LightGray); } }
        public static Color LightSteelBlue { get { return new Color(System.Drawing.Color.LightSteelBlue); } }
        public static Color LimeGreen { get { return new Color(System.Drawing.Color.LimeGreen); } }
        public static Color Orange { get { return new Color(System.Drawing.Color.Orange); } }
        public static Color OrangeRed { get { return new Color(System.Drawing.Color.OrangeRed); } }
        public static Color Pink { get { return new Color(System.Drawing.Color.Pink); } }
        public static Color Red { get { return new Color(System.Drawing.Color.Red); } }
        public static Color SkyBlue { get { return new Color(System.Drawing.Color.SkyBlue); } }
        public static Color SlateBlue { get { return new Color(System.Drawing.Color.SlateBlue); } }
        public static Color White { get { return new Color(System.Drawing.Color.White); } }
        public static Color Yellow { get { return new Color(System.Drawing.Color.Yellow); } }
        public static Color YellowGreen { get { return new Color(System.Drawing.Color.YellowGreen); } }

        public static bool operator ==(Color a, Color b) { return a.ToArgb() == b.ToArgb(); }
        public static bool operator !=(Color a, Color b) { return a.ToArgb() != b.ToArgb(); }

        public bool Equals(Color other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Color && this == (Color)obj;
        }

        public override int GetHashCode()
        {
            return ToArgb();
        }
    }
}
