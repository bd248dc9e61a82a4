using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;
using osu.GameplayElements.Beatmaps;

namespace osu.GameplayElements.Events
{
    class EventSprite : Event
    {
        int startTime = 0;
        int endTime;
        internal OriginTypes Origin;

        /// <summary>
        /// Wraps an existing sprite with zero-length fades, so it appears at start and vanishes at
        /// end with no transition.
        /// </summary>
        public EventSprite(pSprite sprite, string filename, int start, int end)
        {
            Sprite = sprite;

            startTime = start;
            endTime = end;

            Sprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, start, start));
            Sprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, end, end));

            // Only the file name is kept; any directory part is dropped.
            Filename = System.IO.Path.GetFileName(filename);
        }

        public EventSprite(string filename, Vector2 startPosition, OriginTypes origin, StoryLayer layer)
        {
            // Texture is resolved against the current beatmap's folder. This constructor adds no
            // transformations, and both times stay 0 until set.
            Microsoft.Xna.Framework.Graphics.Texture2D texture = SpriteCache.GetTexture(BeatmapManager.Current.ContainingFolder + "\\" + filename);
            Sprite = new pSprite(texture, 
                FieldTypes.GamefieldRatio, 
                origin, 
                ClockTypes.Audio, 
                startPosition, 
                EventManager.GetIncreasingDrawDepth(layer), 
                false, 
                Color.White);
            Layer = layer;
            Origin = origin;
            Type = EventTypes.Sprite;

            Filename = System.IO.Path.GetFileName(filename);
        }

        internal override int StartTime
        {
            get
            {
                return startTime;
            }
            // Plain fields: unlike EventBreak, changing times here does not move fades already on
            // the sprite.
            set
            {
                startTime = value;
            }
        }
        internal override int EndTime
        {
            get
            {
                return endTime;
            }
            set
            {
                endTime = value;
            }
        }
    }
}
