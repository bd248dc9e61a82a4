/*
 * Supplies scaled seekbar rectangles, builds the hit sound type from the whistle and finish
 * toggles, and changes object timing, playback rate and grid size. Rate and grid changes are also
 * passed on to GameBase.EditorControl.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Configuration;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;

namespace osu.GameModes
{
    partial class Editor : DrawableGameComponent
    {
        #region Properties

        /// <summary>
        /// Base coordinates are multiplied by WindowRatio and moved down by WindowVOffset. At ratio
        /// 2 the area starts at x 240 and y 920 plus the offset, and it is 400 by 40. Update uses
        /// it to map the cursor to a seek position and to show the bookmark buttons.
        /// </summary>
        static Rectangle seekbarRectangle
        {
            get
            { return new Rectangle((int)(120 * GameBase.WindowRatio), (int)(460 * GameBase.WindowRatio + GameBase.WindowVOffset), (int)(GameBase.WindowRatio * 200), (int)(GameBase.WindowRatio * 20)); }
        }

        /// <summary>
        /// This is the same strip, extended 30 units higher and twice as tall. While the cursor
        /// stays inside it, Update keeps the bookmark buttons shown.
        /// </summary>
        static Rectangle seekbarRectangle2
        {
            get
            { return new Rectangle((int)(120 * GameBase.WindowRatio), (int)(430 * GameBase.WindowRatio + GameBase.WindowVOffset), (int)(GameBase.WindowRatio * 200), (int)(GameBase.WindowRatio * 40)); }
        }

        static HitObjectSoundType soundAdditionSoundType
        {
            get
            {
                // The result starts at Normal and adds flags. With both toggles on it is Normal,
                // Whistle and Finish together.
                HitObjectSoundType sType = HitObjectSoundType.Normal;
                if (soundAdditionStatus[SoundAdditions.Whistle]) sType |= HitObjectSoundType.Whistle;
                if (soundAdditionStatus[SoundAdditions.Finish]) sType |= HitObjectSoundType.Finish;

                return sType;
            }
        }

        #endregion

        /// <summary>
        /// Move the selected hit objects in the specified direction by the snap rate of the song.
        /// </summary>
        /// <param name="direction">The direction to move the hit objects in.</param>
        internal void beatShiftCircle(int direction)
        {
            if (selectedObjects.Count > 0)
            {
                // One interval, taken at the first selected object's time, is used for every
                // selected object. A 500 ms beat with divisor 4 gives 125 ms.
                double interval = AudioEngine.beatLengthAt(selectedObjects[0].StartTime) / beatSnapDivisor;

                foreach (HitObject h in selectedObjects)
                    h.ModifyTime(beatSnapValue(h.StartTime) + (int)(direction * interval));
            }
        }

        internal void ChangeAudioRate(int i)
        {
            // Values outside 25 to 100 are ignored, and nothing is changed or sent.
            if (i < 25 || i > 100)
                return;

            AudioEngine.audioRate = i;

            // Rate 25 maps to x 480 and rate 100 to x 600. Rate 50 gives 25/75 of 120, so x is
            // 520.
            float newRateArrowXPosition = ((i - 25f) / 75f) * 120f + 480; //start + (i/steps) * distance
            rateArrow.MoveTo(new Vector2(newRateArrowXPosition, 460), 300);

            GameBase.EditorControl.AudioRateChanged(i);
        }

        internal void ChangeGridSize(GridSizes size)
        {
            ChangeGridSize((int)size);
        }

        internal void ChangeGridSize(int size)
        {
            // Update rounds snapped coordinates to multiples of this value, so it must stay above
            // zero.
            gridSize = size;
            
            GameBase.EditorControl.GridSizeChanged((GridSizes)size);
        }
    }
}
