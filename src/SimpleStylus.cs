/*
 * Maps stylus events to GameBase's pending left-button state: pen down presses the button and
 * flags a click, while pen up releases it but leaves the click flag as it is.
 */
using Microsoft.StylusInput;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;

namespace osu
{
    /// <summary>
    /// Turns pen contact into the left mouse button.
    /// </summary>
    internal class SimpleStylus : IStylusAsyncPlugin
    {
        public void StylusDown(RealTimeStylus sender)
        {
            GameBase.pendingMouseLeft = ButtonState.Pressed;
            GameBase.pendingMouseLeftClick = true;
        }

        public void StylusUp(RealTimeStylus sender)
        {
            GameBase.pendingMouseLeft = ButtonState.Released;
        }
    }
}
