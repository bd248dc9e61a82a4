// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Unlike XNA's Rectangle, this stub defines no == or != operator, so two rectangles compare
    /// only through ValueType.Equals.
    /// </summary>
    public struct Rectangle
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
    }
}
