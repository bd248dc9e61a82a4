/*
 * Horizontal placement of an item: left, centre or right.
 */
using Microsoft.Xna.Framework;

namespace osu.Graphics
{
    internal enum Alignment
    {
        Left,
        Centre,
        Right
    }
}
