/*
 * Declares two event handler delegates that take only a sender, and pButtonState, which names
 * which of left and right are pressed, with Both covering the two together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Graphics;
using Microsoft.Xna.Framework.Content;
using osu.Audio;

namespace osu.Gameplay_Elements
{
    internal delegate void GotReplayDataHandler(object sender);
    internal delegate void GotOnlineScoresHandler(object sender);
    
    internal enum pButtonState
    {
        None,
        Left,
        Right,
        Both
    }
}
