/*
 * Runs a spinner centred on the gamefield. It builds the background, circle and shrinking approach
 * sprites. While a button is held, it turns the cursor's angle around the centre into accumulated
 * rotation and pays out points per half turn. At the end it grades by full turns. Update rebuilds
 * the sprites whenever StartTime or EndTime has changed since the last build, and shows the
 * accumulated rotation on the circle.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.GameplayElements.Beatmaps;
using osu.Graphics.Sprites;
using osu.Managers;

namespace osu.GameplayElements.HitObjects
{
    /// <summary>
    /// Spins are counted from the cursor's angle around the centre while a button is held, in
    /// either direction.
    /// </summary>
    internal class Spinner : HitObject
    {
        /// <summary>
        /// Full turns needed for a 300.
        /// </summary>
        internal int rotationRequirement;

        private pSprite spriteCircle;
        private int builtStartTime;
        private int builtEndTime;
        /// <summary>
        /// Signed radians: turning one way adds and turning the other way subtracts.
        /// </summary>
        private double rotation;
        private float lastAngle;
        private bool spinning;
        /// <summary>
        /// Number of half turns already paid out by GetScorePoints.
        /// </summary>
        private int halfTurns;

        internal Spinner(int startTime, int endTime, HitObjectSoundType soundType)
        {
            Position = new Vector2(GameBase.GamefieldDefaultWidth / 2, GameBase.GamefieldDefaultHeight / 2);
            StartTime = startTime;
            EndTime = endTime;
            Type = HitObjectType.Spinner;
            SoundType = soundType;
            Build();
        }

        private void Build()
        {
            builtStartTime = StartTime;
            builtEndTime = EndTime;
            // Duration in seconds times a rate taken from the difficulty, truncated: 3000 ms at a
            // rate of 1.5 gives 4.
            rotationRequirement = (int)((EndTime - StartTime) / 1000f * BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyOverall, 1, 1.5, 2.5));

            // Unlike circles, the spinner fades in during the FadeIn ms just before StartTime.
            Transformation appear = new Transformation(TransformationType.Fade, 0, 1, StartTime - HitObjectManager.FadeIn, StartTime);
            Transformation disappear = new Transformation(TransformationType.Fade, 1, 0, EndTime, EndTime + HitObjectManager.FadeOut);

            pSprite background = new pSprite(SkinManager.Load(@"spinner-background"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Audio, Vector2.Zero, SpriteManager.drawOrderBwd(StartTime), false, Color.White);
            spriteCircle = new pSprite(SkinManager.Load(@"spinner-circle"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, Position, SpriteManager.drawOrderBwd(StartTime - 1), false, Color.White);
            pSprite approach = new pSprite(SkinManager.Load(@"spinner-approachcircle"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, Position, SpriteManager.drawOrderBwd(StartTime - 2), false, Color.White);
            approach.Transformations.Add(new Transformation(TransformationType.Scale, 1, 0.1f, StartTime, EndTime));

            SpriteCollection.Clear();
            SpriteCollection.AddRange(new pSprite[] { background, spriteCircle, approach });
            foreach (pSprite p in SpriteCollection)
            {
                p.Transformations.Add(appear);
                p.Transformations.Add(disappear);
            }
        }

        internal override void Update()
        {
            // Catches StartTime or EndTime being changed directly; rebuilding keeps rotation and
            // halfTurns.
            if (StartTime != builtStartTime || EndTime != builtEndTime)
                Build();
            spriteCircle.CurrentRotation = (float)rotation;
        }

        internal override IncreaseScoreType GetScorePoints(Vector2 currentMousePos)
        {
            int time = AudioEngine.Time;
            if (IsHit || time < StartTime || time > EndTime)
                return IncreaseScoreType.Ignore;

            if (GameBase.mouseLeft != ButtonState.Pressed && GameBase.mouseRight != ButtonState.Pressed)
            {
                // Forgetting the angle on release means the next press starts from its own angle
                // instead of counting the jump as rotation.
                spinning = false;
                return IncreaseScoreType.Ignore;
            }

            Vector2 offset = GameBase.DisplayToGamefield(currentMousePos) - Position;
            float angle = (float)Math.Atan2(offset.Y, offset.X);
            if (spinning)
            {
                // Wrapping into -π to π takes the short way round: going from 3.0 to -3.0 is -6.0
                // raw, which becomes +0.28 after adding 2π.
                double delta = angle - lastAngle;
                if (delta > Math.PI)
                    delta -= 2 * Math.PI;
                else if (delta < -Math.PI)
                    delta += 2 * Math.PI;
                rotation += delta;
            }
            lastAngle = angle;
            spinning = true;

            // At most one half turn is paid per call, so a large jump is paid out over the calls
            // that follow.
            if ((int)(Math.Abs(rotation) / Math.PI) <= halfTurns)
                return IncreaseScoreType.Ignore;
            halfTurns++;
            // Odd half turns give SpinnerSpin. Each full turn gives SpinnerSpinPoints, or
            // SpinnerBonus once past the requirement: with a requirement of 4, the fifth full turn
            // is the first bonus.
            if (halfTurns % 2 == 1)
                return IncreaseScoreType.SpinnerSpin;
            return halfTurns / 2 > rotationRequirement ? IncreaseScoreType.SpinnerBonus : IncreaseScoreType.SpinnerSpinPoints;
        }

        internal IncreaseScoreType FinalJudgement()
        {
            int turns = halfTurns / 2;
            if (turns > 0)
                PlaySound();
            // With a requirement of 4, 4 turns give 300, 2 or 3 give 100, and 1 gives 50. A
            // requirement of 0 gives 300 even with no turns.
            if (turns >= rotationRequirement)
                return IncreaseScoreType.Hit300;
            if (turns * 2 >= rotationRequirement)
                return IncreaseScoreType.Hit100;
            return turns > 0 ? IncreaseScoreType.Hit50 : IncreaseScoreType.Miss;
        }

        internal override void ModifyTime(int time)
        {
            // EndTime is moved by the same amount first, so the duration is kept.
            EndTime += time - StartTime;
            StartTime = time;
            Build();
        }

        /// <summary>
        /// Spinners stay in the centre.
        /// </summary>
        internal override void ModifyPosition(Vector2 pos)
        {
        }

        internal override HitObject Clone()
        {
            Spinner s = new Spinner(StartTime, EndTime, SoundType);
            // The constructor sets Type to Spinner alone, so copying Type carries over other flags
            // such as NewCombo. Spin progress is not copied.
            s.Type = Type;
            s.Selected = Selected;
            return s;
        }
    }
}
