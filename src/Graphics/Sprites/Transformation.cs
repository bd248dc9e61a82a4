/*
 * Describes one timed change to a sprite between Time1 and Time2. Fade, scale and rotation are
 * float pairs, movement is a Vector2 pair and colour is a Color pair, and the Type flags say which
 * pairs apply. The fields are set by the constructors or directly. Clone copies every field, and
 * CloneReverse builds the return trip of the same change over the same times.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace osu.Graphics.Sprites
{
    internal class Transformation
    {
        internal TransformationType Type;
        internal EasingTypes Easing;
        internal int Time1;
        internal int Time2;
        internal float StartAlpha;
        internal float EndAlpha;
        internal float StartScale;
        internal float EndScale;
        internal float StartRotation;
        internal float EndRotation;
        internal Vector2 StartPosition;
        internal Vector2 EndPosition;
        internal Color StartColour;
        internal Color EndColour;
        internal bool Loop;
        internal int NumericalTag;

        internal Transformation()
        {
        }

        /// <summary>
        /// The two values go to every float kind in type: alpha, scale and rotation.
        /// </summary>
        internal Transformation(TransformationType type, float start, float end, int time1, int time2)
        {
            Type = type;
            // Type can combine flags, so Fade | Scale with 0 and 1 fills both the alpha and scale
            // pairs. Pairs whose flag is absent stay at zero.
            if (testFlag(type, TransformationType.Fade))
            {
                StartAlpha = start;
                EndAlpha = end;
            }
            if (testFlag(type, TransformationType.Scale))
            {
                StartScale = start;
                EndScale = end;
            }
            if (testFlag(type, TransformationType.Rotation))
            {
                StartRotation = start;
                EndRotation = end;
            }
            Time1 = time1;
            Time2 = time2;
        }

        internal Transformation(Vector2 start, Vector2 end, int time1, int time2)
        {
            Type = TransformationType.Movement;
            StartPosition = start;
            EndPosition = end;
            Time1 = time1;
            Time2 = time2;
        }

        internal Transformation(Color start, Color end, int time1, int time2)
        {
            Type = TransformationType.Colour;
            StartColour = start;
            EndColour = end;
            Time1 = time1;
            Time2 = time2;
        }

        internal int Duration
        {
            // Time2 - Time1 with no clamping; 1000 to 1500 gives 500.
            get { return Time2 - Time1; }
        }

        internal Transformation Clone()
        {
            // MemberwiseClone copies each field, so changing the copy's fields leaves this
            // instance as it was.
            return (Transformation)MemberwiseClone();
        }

        /// <summary>
        /// Every start and end pair is swapped; type, times and easing are kept.
        /// </summary>
        internal Transformation CloneReverse()
        {
            // All five pairs are swapped whatever Type says, while the times stay. A fade of 0 to
            // 1 from 1000 to 1500 becomes 1 to 0 over the same span.
            Transformation t = Clone();
            t.StartAlpha = EndAlpha;
            t.EndAlpha = StartAlpha;
            t.StartScale = EndScale;
            t.EndScale = StartScale;
            t.StartRotation = EndRotation;
            t.EndRotation = StartRotation;
            t.StartPosition = EndPosition;
            t.EndPosition = StartPosition;
            t.StartColour = EndColour;
            t.EndColour = StartColour;
            return t;
        }

        internal static bool testFlag(TransformationType value, TransformationType flag)
        {
            // True only when every bit of flag is set in value. With flag Fade | Scale, a value of
            // just Fade gives false.
            return (value & flag) == flag;
        }
    }
}
