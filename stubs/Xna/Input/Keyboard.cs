// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Tracks the keys held down from the key messages of every window of the application.
    /// </summary>
    public static class Keyboard
    {
        private static readonly bool[] down = new bool[256];

        public static KeyboardState GetState()
        {
            List<Keys> pressed = new List<Keys>();
            for (int i = 0; i < down.Length; i++)
                if (down[i])
                    pressed.Add((Keys)i);
            return new KeyboardState(pressed.ToArray());
        }

        internal static void Attach(Form gameForm)
        {
            Application.AddMessageFilter(new InputFilter());
            gameForm.Deactivate += delegate { System.Array.Clear(down, 0, down.Length); };
        }

        private class InputFilter : IMessageFilter
        {
            private const int WM_KEYDOWN = 0x100;
            private const int WM_KEYUP = 0x101;
            private const int WM_SYSKEYDOWN = 0x104;
            private const int WM_SYSKEYUP = 0x105;
            private const int WM_MOUSEWHEEL = 0x20A;

            public bool PreFilterMessage(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_KEYDOWN:
                    case WM_SYSKEYDOWN:
                        down[KeyOf(m)] = true;
                        break;
                    case WM_KEYUP:
                    case WM_SYSKEYUP:
                        down[KeyOf(m)] = false;
                        break;
                    case WM_MOUSEWHEEL:
                        Mouse.scrollWheel += (short)((long)m.WParam >> 16);
                        break;
                }
                return false;
            }

            /// <summary>
            /// Windows gives Control and Alt the scan codes 0x1D and 0x38, marked extended on the right, and the right
            /// Shift the scan code 0x36; Mono under X11 passes the X key code instead (62, 105 and 108 on the right).
            /// </summary>
            private static int KeyOf(Message m)
            {
                int key = (int)((long)m.WParam & 0xFF);
                long flags = (long)m.LParam;
                long scan = (flags >> 16) & 0xFF;
                bool right = scan == 0x1D || scan == 0x38 ? (flags & (1 << 24)) != 0 : scan == 0x36 || scan == 62 || scan == 105 || scan == 108;
                switch ((System.Windows.Forms.Keys)key)
                {
                    case System.Windows.Forms.Keys.ShiftKey:
                        return (int)(right ? Keys.RightShift : Keys.LeftShift);
                    case System.Windows.Forms.Keys.ControlKey:
                        return (int)(right ? Keys.RightControl : Keys.LeftControl);
                    case System.Windows.Forms.Keys.Menu:
                        return (int)(right ? Keys.RightAlt : Keys.LeftAlt);
                }
                return key;
            }
        }
    }

    public struct KeyboardState
    {
        private readonly Keys[] pressed;

        internal KeyboardState(Keys[] pressed)
        {
            this.pressed = pressed;
        }

        public Keys[] GetPressedKeys()
        {
            return pressed ?? new Keys[0];
        }

        public bool IsKeyDown(Keys key)
        {
            return pressed != null && System.Array.IndexOf(pressed, key) >= 0;
        }
    }
}
