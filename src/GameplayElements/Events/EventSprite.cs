/*
 * Represents a storyboard image shown between a start and an end time. The public constructor that
 * takes a position and origin builds the pSprite from a texture in the beatmap folder and takes
 * its draw depth from EventManager for the layer. It then chains to the constructor that wraps an
 * existing sprite, which adds the show and hide fades and stores only the file name part of the
 * path.
 */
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

        public EventSprite(pSprite sprite, string filename, int start, int end)
        {
            Sprite = sprite;

            startTime = start;
            endTime = end;

            // Both fades have zero duration, so the sprite appears instantly at start and vanishes
            // instantly at end.
            Sprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, start, start));
            Sprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, end, end));

            Filename = System.IO.Path.GetFileName(filename);
        }

        /// <summary>
        /// A storyboard sprite shown from start to end. Texture is resolved against the current beatmap's folder.
        /// </summary>
        public EventSprite(string filename, Vector2 startPosition, OriginTypes origin, StoryLayer layer, int start, int end)
            : this(new pSprite(SpriteCache.GetTexture(System.IO.Path.Combine(BeatmapManager.Current.ContainingFolder, filename)),
                FieldTypes.GamefieldRatio, 
                origin, 
                ClockTypes.Audio, 
                startPosition, 
                EventManager.GetIncreasingDrawDepth(layer), 
                false, 
                Color.White), filename, start, end)
        {
            // This body runs after the chained constructor; calling the wrapping constructor alone
            // leaves Layer, Origin and Type at their defaults.
            Layer = layer;
            Origin = origin;
            Type = EventTypes.Sprite;
        }

        internal override int StartTime
        {
            get
            {
                return startTime;
            }
            // Changes only the stored time; the fades added in the constructor keep their original
            // times, and the same holds for EndTime.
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
