/*
 * Base class for playfield objects. It holds timing, position, the type and hit-sound flags, and
 * the sprite list that subclasses fill and that rendering reads. Subclasses override its default
 * hooks for scoring, combo colouring, sprite visibility, time and position edits, and cloning. It
 * also gives a time-based visibility window and a shake effect. CompareTo orders objects by
 * StartTime, so a sorted list plays in time order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Graphics.Sprites;

namespace osu.GameplayElements.HitObjects
{
    /// <summary>
    /// Positions are in gamefield coordinates (512x384) and times in audio milliseconds.
    /// </summary>
    internal abstract class HitObject : IComparable<HitObject>
    {
        internal int StartTime;
        internal int EndTime;
        internal HitObjectType Type;
        internal HitObjectSoundType SoundType;
        internal Vector2 Position;
        internal bool IsHit;
        internal bool Sounded;
        internal bool Selected;
        internal double MaxHp;
        internal int StackCount;
        internal int ComboNumber;
        internal Color Colour = Color.White;
        internal List<pSprite> SpriteCollection = new List<pSprite>();

        internal pSprite[] Sprites
        {
            // Builds a new array on each call, so changing the array does not change
            // SpriteCollection.
            get { return SpriteCollection.ToArray(); }
        }

        /// <summary>
        /// Where the object finishes in time.
        /// </summary>
        internal virtual Vector2 EndPosition
        {
            get { return Position; }
        }

        /// <summary>
        /// The far end of the object's shape.
        /// </summary>
        internal virtual Vector2 Position2
        {
            get { return Position; }
        }

        /// <summary>
        /// From the start of the approach until the 50 window has passed and the object has faded.
        /// </summary>
        internal bool IsVisible
        {
            get { return AudioEngine.Time >= StartTime - HitObjectManager.PreEmpt && AudioEngine.Time <= EndTime + HitObjectManager.Hit50 + HitObjectManager.FadeOut; }
        }

        internal bool NewCombo
        {
            // NewCombo, Whistle and Finish each read or toggle one bit of a flag field and leave
            // the other bits as they are.
            get { return (Type & HitObjectType.NewCombo) > 0; }
            set { Type = value ? Type | HitObjectType.NewCombo : Type & ~HitObjectType.NewCombo; }
        }

        internal bool Whistle
        {
            get { return (SoundType & HitObjectSoundType.Whistle) > 0; }
            set { SoundType = value ? SoundType | HitObjectSoundType.Whistle : SoundType & ~HitObjectSoundType.Whistle; }
        }

        internal bool Finish
        {
            get { return (SoundType & HitObjectSoundType.Finish) > 0; }
            set { SoundType = value ? SoundType | HitObjectSoundType.Finish : SoundType & ~HitObjectSoundType.Finish; }
        }

        /// <summary>
        /// Called every frame while the object is on screen; the position is in display
        /// coordinates.
        /// </summary>
        internal abstract IncreaseScoreType GetScorePoints(Vector2 currentMousePos);

        internal abstract HitObject Clone();

        internal virtual void Update()
        {
        }

        internal virtual void SetCombo(int number, Color colour)
        {
            ComboNumber = number;
            Colour = colour;
        }

        internal virtual bool ShowSprite(pSprite p)
        {
            return true;
        }

        internal virtual void PlaySound()
        {
            // The normal sample always plays; the whistle and finish samples are added when their
            // bits are set.
            AudioEngine.PlaySample(AudioEngine.s_HitNormal);
            if (Whistle)
                AudioEngine.PlaySample(AudioEngine.s_HitWhistle);
            if (Finish)
                AudioEngine.PlaySample(AudioEngine.s_HitFinish);
        }

        internal virtual void StopSound()
        {
        }

        internal void Shake()
        {
            int time = AudioEngine.Time;
            // Four 30 ms moves take the sprites from Position to 8 right, 8 left, 8 right and back
            // to Position, 120 ms in all.
            float[] offsets = new float[] { 0, 8, -8, 8, 0 };
            foreach (pSprite p in SpriteCollection)
            {
                // Earlier movements are removed first, so a second shake replaces the first
                // instead of overlapping it.
                p.Transformations.RemoveAll(t => t.Type == TransformationType.Movement);
                for (int i = 0; i < offsets.Length - 1; i++)
                    p.Transformations.Add(new Transformation(Position + new Vector2(offsets[i], 0), Position + new Vector2(offsets[i + 1], 0), time + i * 30, time + i * 30 + 30));
            }
        }

        internal virtual void ModifyTime(int time)
        {
            // Everything moves by the same offset: moving a circle from 1000 to 1500 adds 500 to
            // StartTime, EndTime and every transformation time.
            int offset = time - StartTime;
            // Sprites may share one transformation, so each is moved once.
            List<Transformation> moved = new List<Transformation>();
            foreach (pSprite p in SpriteCollection)
                foreach (Transformation t in p.Transformations)
                    if (!moved.Contains(t))
                    {
                        t.Time1 += offset;
                        t.Time2 += offset;
                        moved.Add(t);
                    }
            StartTime += offset;
            EndTime += offset;
        }

        internal virtual void ModifyPosition(Vector2 pos)
        {
            Position = pos;
            foreach (pSprite p in SpriteCollection)
            {
                // Only movements are removed; fades and scales keep their times, and each sprite
                // is placed straight at the new point.
                p.Transformations.RemoveAll(t => t.Type == TransformationType.Movement);
                p.CurrentPosition = pos;
            }
        }

        public int CompareTo(HitObject other)
        {
            // Objects with the same StartTime compare as equal, so their order after a sort
            // depends on the sort.
            return StartTime.CompareTo(other.StartTime);
        }
    }
}
