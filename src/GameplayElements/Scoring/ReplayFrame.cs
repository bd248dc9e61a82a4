using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using osu.Input;
using osu.GameplayElements;

namespace osu.GameplayElements.Scoring
{
    /// <summary>
    /// A value type, so copying a frame copies its time, position and button states.
    /// </summary>
    internal struct ReplayFrame
    {
        internal Microsoft.Xna.Framework.Input.ButtonState left;
        internal Microsoft.Xna.Framework.Vector2 position;
        internal Microsoft.Xna.Framework.Input.ButtonState right;
        internal int time;

        internal ReplayFrame(int time, Microsoft.Xna.Framework.Vector2 position, Microsoft.Xna.Framework.Input.ButtonState left, Microsoft.Xna.Framework.Input.ButtonState right)
        {
            this.position = position;
            this.left = left;
            this.right = right;
            this.time = time;
        }

        /// <summary>
        /// Converts a combined flag value into the two separate button states.
        /// </summary>
        internal ReplayFrame(int time, Microsoft.Xna.Framework.Vector2 position, pButtonState mouse)
        {
            this.position = position; 
            // Only the Left and Right bits are read; any other set bits in the flag value are ignored. A zero
            // flag value yields Released for both buttons.
            this.left = ((mouse & pButtonState.Left) > 0) ? ButtonState.Pressed : ButtonState.Released;
            this.right = ((mouse & pButtonState.Right) > 0) ? ButtonState.Pressed : ButtonState.Released;
            this.time = time;
        }
    }
}
