/*
 * Holds one chat line as a plain record: the sender's name, the message text and the colour it is
 * drawn in.
 */
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;
using Microsoft.Xna.Framework;
using osu.Graphics.Renderers;
using osu.Helpers;

namespace osu.Online
{
    class Message
    {
        internal string Name;
        internal string Content;
        internal Color Colour;

        internal Message(string name, string message, Color colour)
        {
            Name = name;
            Content = message;
            Colour = colour;
        }
    }
}
