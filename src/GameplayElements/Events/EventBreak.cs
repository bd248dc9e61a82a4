/*
 * Models a break as a full-window sprite that fades in over the first 300 time units and out over
 * the last 300, with breaks ordered by start time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;

namespace osu.GameplayElements.Events
{
    class EventBreak : Event, IComparable<EventBreak>
    {
        int startTime;
        int endTime;
        internal override int StartTime
        {
            get
            {
                return startTime;
            }
            // Transformation 0 is the fade-in added by the constructor, so it must exist before
            // this setter runs.
            set
            {
                startTime = value;
                Sprite.Transformations[0].Time1 = startTime;
                Sprite.Transformations[0].Time2 = startTime + 300;
            }
        }

        internal override int EndTime
        {
            get
            {
                return endTime;
            }
            // Transformation 1 is the fade-out; an end of 15000 moves it to run from 14700 to
            // 15000.
            set
            {
                endTime = value;

                Sprite.Transformations[1].Time1 = endTime - 300;
                Sprite.Transformations[1].Time2 = endTime;
            }
        }
        internal EventBreak(int startTime, int endTime)
        {
            Type = EventTypes.Break;
            // Fields are set directly because Sprite is still null at this point and the property
            // setters would touch its transformations.
            this.startTime = startTime;
            this.endTime = endTime;

            Sprite = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Audio,
                Vector2.Zero, 0.02F, false, Color.TransparentBlack);
            Sprite.UseVectorScale = true;
            Sprite.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight);

            // For example, a start of 10000 gives a fade-in from 10000 to 10300; a break shorter
            // than 600 makes the two fade windows overlap.
            Sprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, startTime, startTime + 300));
            Sprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, endTime - 300, endTime));
        }

        /// <summary>
        /// Sorts breaks by start time only.
        /// </summary>
        public int CompareTo(EventBreak other)
        {
            return startTime.CompareTo(other.startTime);
        }
    }
}
