using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace osu.Graphics
{
    internal class Line
    {
        internal Vector2 p1;
        internal Vector2 p2;
        internal Color color;
        internal float rho;

        internal Line(Vector2 p1, Vector2 p2)
        {
            this.p1 = p1;
            this.p2 = p2;
            rho = Vector2.Distance(p1, p2);
        }

        /// <summary>
        /// A line with its own colour, drawn instead of the one LineManager.Draw is given. The
        /// third value is accepted and not used.
        /// </summary>
        internal Line(Vector2 p1, Vector2 p2, float weight, Color color)
            : this(p1, p2)
        {
            this.color = color;
        }
    }
}
