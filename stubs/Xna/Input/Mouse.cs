// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// The pointer in client coordinates of the game window.
    /// </summary>
    public static class Mouse
    {
        internal static Control window;
        internal static int scrollWheel;

        public static MouseState GetState()
        {
            System.Drawing.Point position = window.PointToClient(Control.MousePosition);
            MouseButtons buttons = Control.MouseButtons;
            // Unlike XNA, whose MouseState also carries XButton1 and XButton2, this stub reads
            // only the left, middle and right buttons.
            return new MouseState(position.X, position.Y, scrollWheel, State(buttons, MouseButtons.Left), State(buttons, MouseButtons.Middle), State(buttons, MouseButtons.Right));
        }

        public static void SetPosition(int x, int y)
        {
            Cursor.Position = window.PointToScreen(new System.Drawing.Point(x, y));
        }

        private static ButtonState State(MouseButtons buttons, MouseButtons button)
        {
            return (buttons & button) != 0 ? ButtonState.Pressed : ButtonState.Released;
        }
    }

    public struct MouseState
    {
        internal MouseState(int x, int y, int scrollWheel, ButtonState left, ButtonState middle, ButtonState right)
            : this()
        {
            X = x;
            Y = y;
            ScrollWheelValue = scrollWheel;
            LeftButton = left;
            MiddleButton = middle;
            RightButton = right;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
        public int ScrollWheelValue { get; private set; }
        public ButtonState LeftButton { get; private set; }
        public ButtonState MiddleButton { get; private set; }
        public ButtonState RightButton { get; private set; }
    }
}
