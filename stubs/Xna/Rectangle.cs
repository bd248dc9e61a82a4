// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int Left { get { return X; } }
        public int Right { get { return X + Width; } }
        public int Top { get { return Y; } }
        public int Bottom { get { return Y + Height; } }

        public bool Contains(int x, int y)
        {
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }

        public bool Contains(Point value)
        {
            return Contains(value.X, value.Y);
        }

        public bool Intersects(Rectangle value)
        {
            return value.X < Right && X < value.Right && value.Y < Bottom && Y < value.Bottom;
        }

        public static bool operator ==(Rectangle a, Rectangle b)
        {
            return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(Rectangle a, Rectangle b) { return !(a == b); }

        public bool Equals(Rectangle other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Rectangle && this == (Rectangle)obj;
        }

        public override int GetHashCode()
        {
            return X ^ (Y * 397) ^ (Width * 7919) ^ (Height * 104729);
        }
    }
}
