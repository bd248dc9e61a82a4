/*
 * Models one clickable circle. It builds body, overlay, number, selection and approach sprites at
 * the circle's position and schedules their fades against the audio clock. A click is judged by
 * how far it falls in time from StartTime. One appear and one disappear transformation object are
 * shared by all the body sprites, which is why HitObject.ModifyTime moves each transformation only
 * once. SetCombo supplies the number text and colours, and Hit replaces all scheduled animation
 * with a hit or miss fade.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Graphics.Sprites;
using osu.Managers;

namespace osu.GameplayElements.HitObjects
{
    internal class HitCircle : HitObject
    {
        internal pSprite SpriteHitCircle1;
        internal pSprite SpriteHitCircle2;
        internal pSprite SpriteHitCircleText;
        internal pSprite SpriteSelectionCircle;
        internal pSprite SpriteApproachCircle;
        /// <summary>
        /// Holds the three body sprites, leaving out the selection ring and the approach circle.
        /// </summary>
        internal List<pSprite> DimCollection = new List<pSprite>();

        /// <summary>
        /// 300, 100 or 50 when hit inside the windows, 0 otherwise.
        /// </summary>
        internal int HitValue;

        internal HitCircle(int x, int y, int startTime, bool newCombo)
            : this(new Vector2(x, y), startTime, newCombo, false, false)
        {
        }

        internal HitCircle(Vector2 pos, int startTime, bool newCombo, bool addWhistle, bool addFinish)
        {
            Position = pos;
            StartTime = startTime;
            EndTime = startTime;
            Type = HitObjectType.Normal;
            NewCombo = newCombo;
            Whistle = addWhistle;
            Finish = addFinish;

            // Draw orders step down from startTime to startTime - 4, so the five layers of one
            // circle keep a fixed order relative to each other.
            SpriteHitCircle1 = new pSprite(SkinManager.Load(@"hitcircle"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, pos, SpriteManager.drawOrderBwd(startTime), false, Colour);
            SpriteHitCircle2 = new pSprite(SkinManager.Load(@"hitcircleoverlay"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, pos, SpriteManager.drawOrderBwd(startTime - 1), false, Color.White);
            SpriteHitCircleText = new pSprite(GameBase.HitCircleFont, "", FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, pos, SpriteManager.drawOrderBwd(startTime - 2), false, Color.White);
            SpriteSelectionCircle = new pSprite(SkinManager.Load(@"hitcircleselect"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, pos, SpriteManager.drawOrderBwd(startTime - 3), false, Color.White);
            SpriteApproachCircle = new pSprite(SkinManager.Load(@"approachcircle"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, pos, SpriteManager.drawOrderBwd(startTime - 4), false, Colour);

            SpriteCollection.AddRange(new pSprite[] { SpriteHitCircle1, SpriteHitCircle2, SpriteHitCircleText, SpriteSelectionCircle });
            DimCollection.AddRange(new pSprite[] { SpriteHitCircle1, SpriteHitCircle2, SpriteHitCircleText });

            // The circle starts to appear PreEmpt ms before it is due and reaches full opacity
            // FadeIn ms after that.
            int appearTime = startTime - HitObjectManager.PreEmpt;
            Transformation appear = new Transformation(TransformationType.Fade, 0, 1, appearTime, appearTime + HitObjectManager.FadeIn);
            // Hidden fades the circle out before it is due; otherwise it stays until its 50 window
            // has passed.
            Transformation disappear = HitObjectManager.Hidden
                                           ? new Transformation(TransformationType.Fade, 1, 0, startTime - HitObjectManager.PreEmpt * 6 / 10, startTime - HitObjectManager.PreEmpt * 3 / 10)
                                           : new Transformation(TransformationType.Fade, 1, 0, startTime + HitObjectManager.Hit50, startTime + HitObjectManager.Hit50 + HitObjectManager.FadeOut);
            // The same two transformation objects go into every sprite's list. With a PreEmpt of
            // 1000 the Hidden fade runs from startTime - 600 to startTime - 300, because the
            // integer maths multiplies before it divides.
            foreach (pSprite p in SpriteCollection)
            {
                p.Transformations.Add(appear);
                p.Transformations.Add(disappear);
            }

            if (!HitObjectManager.Hidden)
            {
                // The approach ring shrinks from 4x to 1x by the moment the circle is due and then
                // drops to zero opacity at once. Under Hidden it gets no transformations and is
                // left out of SpriteCollection.
                SpriteApproachCircle.Transformations.Add(appear);
                SpriteApproachCircle.Transformations.Add(new Transformation(TransformationType.Scale, 4, 1, appearTime, startTime));
                SpriteApproachCircle.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, startTime, startTime));
                SpriteCollection.Add(SpriteApproachCircle);
            }
        }

        internal override void SetCombo(int number, Color colour)
        {
            base.SetCombo(number, colour);
            SpriteHitCircle1.StartColour = colour;
            SpriteApproachCircle.StartColour = colour;
            SpriteHitCircleText.Text = number.ToString();
        }

        internal override bool ShowSprite(pSprite p)
        {
            return p != SpriteSelectionCircle || Selected;
        }

        /// <summary>
        /// Circles are scored through Hit rather than through this per-frame poll.
        /// </summary>
        internal override IncreaseScoreType GetScorePoints(Vector2 currentMousePos)
        {
            return IncreaseScoreType.Ignore;
        }

        /// <summary>
        /// Judges a click now. The circle is finished either way.
        /// </summary>
        internal int Hit()
        {
            int time = AudioEngine.Time;
            // Early and late clicks are treated alike. With example windows of 50, 100 and 150 ms,
            // a click 120 ms early gives 50, and a click exactly 50 ms off gives 100 because the
            // tests are strict.
            int offset = Math.Abs(time - StartTime);
            if (offset < HitObjectManager.Hit300)
                HitValue = 300;
            else if (offset < HitObjectManager.Hit100)
                HitValue = 100;
            else if (offset < HitObjectManager.Hit50)
                HitValue = 50;
            else
                HitValue = 0;
            IsHit = true;

            foreach (pSprite p in SpriteCollection)
            {
                // Opacity is read before the list is cleared, so the fade-out starts from whatever
                // the circle currently shows, even halfway through its fade-in.
                float alpha = p.CurrentColour.A / 255f;
                p.Transformations.Clear();
                // The approach circle loses its transformations and is given no new ones.
                if (p == SpriteApproachCircle)
                    continue;
                p.Transformations.Add(new Transformation(TransformationType.Fade, alpha, 0, time, time + HitObjectManager.FadeOut));
                // Only a scoring hit also grows the sprites to 1.4x; a zero leaves them fading at
                // their current size.
                if (HitValue > 0)
                    p.Transformations.Add(new Transformation(TransformationType.Scale, 1, 1.4f, time, time + HitObjectManager.FadeOut));
            }
            return HitValue;
        }

        internal override HitObject Clone()
        {
            // Constructing a new circle gives the copy its own sprites and transformations.
            // Selected and the combo are copied; IsHit and HitValue are not.
            HitCircle h = new HitCircle(Position, StartTime, NewCombo, Whistle, Finish);
            h.Selected = Selected;
            h.SetCombo(ComboNumber, Colour);
            return h;
        }
    }
}
