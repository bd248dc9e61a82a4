/*
 * Builds the circle shown at a slider's head or repeat points. It reuses the base circle's sprites
 * but drops the selection and approach circles, and for reverse points it replaces the number text
 * with an arrow sprite. The constructor gives every sprite a fade-in tied to the slider's start
 * and a disappearance tied to this point's own time. Arm and Disarm swap that disappearance
 * between an instant hide and a fade with a scale-up, so whichever was called last before
 * startTime decides what plays.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;
using osu.Managers;


namespace osu.GameplayElements.HitObjects
{
    internal class SliderHitCircle : HitCircle
    {
        /// <summary>
        /// Instant hide at startTime; this is the disappearance kept while disarmed.
        /// </summary>
        private readonly Transformation disappear1;
        /// <summary>
        /// Fade-out and 1 to 2.6 scale-up over FadeOut, added together only while armed.
        /// </summary>
        private readonly Transformation disappear21;
        private readonly Transformation disappear22;

        internal SliderHitCircle(Vector2 pos, int startTime, int sliderStart, bool reverse, bool addWhistle, bool addFinish, float angle)
            : base(pos, startTime, false, addWhistle, addFinish)
        {
            SpriteCollection.Remove(SpriteSelectionCircle);
            SpriteCollection.Remove(SpriteApproachCircle);

            SpriteCollection.Remove(SpriteHitCircleText);
            if (reverse)
            {
                // The arrow takes the text sprite's slot, so it is also dimmed and handled by the
                // sprite loops below.
                SpriteHitCircleText = new pSprite(SkinManager.Load(@"reversearrow"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, Position, SpriteManager.drawOrderBwd(startTime - 2), false, Color.White);
                SpriteCollection.Add(SpriteHitCircleText);
                DimCollection.Add(SpriteHitCircleText);
            }

            // Keyed to sliderStart rather than startTime, so repeat circles fade in with the
            // slider body instead of PreEmpt before their own time.
            Transformation appear = new Transformation(TransformationType.Fade, 0, 1, sliderStart - HitObjectManager.PreEmpt, sliderStart - HitObjectManager.PreEmpt + HitObjectManager.FadeIn);
            disappear1 = new Transformation(TransformationType.Hide, 1, 0, startTime, startTime);
            disappear21 = new Transformation(TransformationType.Fade, 1F, 0F, startTime, startTime + HitObjectManager.FadeOut);
            disappear22 = new Transformation(TransformationType.Scale, 1F, 2.600000F, startTime, startTime + HitObjectManager.FadeOut) { Easing = EasingTypes.In };
            Disarm();

            foreach (pSprite p in SpriteCollection)
            {
                // Clearing drops whatever the base constructor set, leaving only the fade-in and
                // the hide.
                p.Transformations.Clear();
                p.Transformations.Add(appear);
                p.Transformations.Add(disappear1);
            }

            if (reverse)
            {
                // Pulses every 300 ms until startTime, scaling from 1.3 to 1 and rocking angle ±
                // π/32. For example, a fade-in at 1000 and startTime 1700 give pulses at 1000,
                // 1300 and 1600, the last running to 1900.
                for (int cTime = sliderStart - HitObjectManager.PreEmpt; cTime < startTime; cTime += 300)
                {
                    SpriteHitCircleText.Transformations.Add(new Transformation(TransformationType.Scale, 1.3F, 1F, cTime, cTime + 300));
                    SpriteHitCircleText.Transformations.Add(new Transformation(TransformationType.Rotation, angle + MathHelper.Pi / 32, angle - MathHelper.Pi / 32, cTime, cTime + 300));
                }
            }

        }

        internal void Disarm()
        {
            foreach (pSprite p in SpriteCollection)
            {
                // All three are removed before one is added back, so repeated Arm/Disarm calls
                // never stack duplicates.
                p.Transformations.Remove(disappear1);
                p.Transformations.Remove(disappear21);
                p.Transformations.Remove(disappear22);
                p.Transformations.Add(disappear1);
            }
        }

        internal void Arm()
        {
            // In the editor Arm does nothing, so the sprites keep the instant hide.
            if (GameBase.GameState == GameStates.Edit)
                return;

            foreach (pSprite p in SpriteCollection)
            {
                p.Transformations.Remove(disappear1);
                p.Transformations.Remove(disappear21);
                p.Transformations.Remove(disappear22);
                p.Transformations.Add(disappear21);
                p.Transformations.Add(disappear22);
            }

        }
    }
}
