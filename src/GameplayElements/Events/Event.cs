/*
 * Abstract base for timeline events, holding type, file name, sprite and layer, while subclasses
 * define the start and end times.
 */
using System;
using osu.Graphics.Sprites;

namespace osu.GameplayElements.Events
{
    abstract class Event
    {
        internal EventTypes Type;
        internal string Filename;
        internal pSprite Sprite;
        internal StoryLayer Layer;

        internal abstract int StartTime { get; set; }
        internal abstract int EndTime { get; set; }

        /// <summary>
        /// Derived from the subclass times: start 1000 and end 4000 give 3000.
        /// </summary>
        internal virtual int Length
        {
            get
            {
                return EndTime - StartTime;
            }
        }

        internal Event()
        {
        }
    }
}
