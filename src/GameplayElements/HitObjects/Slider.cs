/*
 * Builds a slider from its control points. The Bezier curve is flattened into straight segments
 * cut at sliderLength, and its duration comes from the slider velocity at StartTime. The times of
 * ticks, repeats and the end are collected into one sorted list. ForceUpdate rebuilds all of this
 * and every sprite, and the editing methods change points, time or repeats and then call it.
 * During play Update moves the ball, GetScorePoints pays out one tick or repeat per call while the
 * cursor follows, and FinalJudgement grades the whole slider by the points caught.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Managers;

namespace osu.GameplayElements.HitObjects
{
    /// <summary>
    /// The ball runs sliderLength pixels along the curve, SegmentCount times, turning back at each
    /// repeat point.
    /// </summary>
    internal class Slider : HitObject
    {
        internal enum CurveTypes
        {
            Bezier
        }

        internal CurveTypes CurveType;
        internal List<Vector2> sliderCurvePoints;
        internal List<Line> sliderCurveSmoothLines = new List<Line>();
        internal double sliderLength;
        internal int SegmentCount;
        /// <summary>
        /// Times at which the ball turns back; entry i is the end of pass i.
        /// </summary>
        internal List<int> sliderRepeatPoints = new List<int>();
        /// <summary>
        /// Tick, repeat and end times in ascending order, ending with EndTime.
        /// </summary>
        internal List<int> sliderScoreTimingPoints = new List<int>();
        internal HitCircle sliderStartCircle;

        /// <summary>
        /// Indexed by pass: entry i sits where pass i ends.
        /// </summary>
        private readonly List<SliderHitCircle> sliderEndCircles = new List<SliderHitCircle>();
        private pSprite sliderBall;
        private pSprite sliderFollower;
        private Vector2 endPoint;
        private double velocity;
        private List<Line> displayLines;
        /// <summary>
        /// Compared with HitObjectManager.DisplayVersion to tell when the cached display-space
        /// lines are out of date; -1 forces a rebuild.
        /// </summary>
        private int displayVersion = -1;
        /// <summary>
        /// Position in sliderScoreTimingPoints of the next point to score.
        /// </summary>
        private int scoreIndex;
        private int scoringPointsHit;
        private bool sliderFollowing;
        private bool placingPoint;

        internal Slider(Vector2 pos, int startTime, bool newCombo, HitObjectSoundType soundType, CurveTypes curveType)
            : this(pos, startTime, newCombo, soundType, curveType, 1, 0, new List<Vector2>(new Vector2[] { pos }))
        {
        }

        internal Slider(Vector2 pos, int startTime, bool newCombo, HitObjectSoundType soundType, CurveTypes curveType, int segmentCount, double length, List<Vector2> points)
        {
            Position = pos;
            StartTime = startTime;
            Type = HitObjectType.Slider;
            NewCombo = newCombo;
            SoundType = soundType;
            CurveType = curveType;
            SegmentCount = segmentCount;
            sliderLength = length;
            sliderCurvePoints = points;
            ForceUpdate();
        }

        internal override Vector2 Position2
        {
            get { return endPoint; }
        }

        internal override Vector2 EndPosition
        {
            get { return SegmentCount % 2 == 1 ? endPoint : Position; }
        }

        /// <summary>
        /// Rebuilds the curve, the timing and the sprites from the control points. A sliderLength
        /// of 0 is taken from the whole curve.
        /// </summary>
        internal void ForceUpdate()
        {
            List<Vector2> curve = osu.Helpers.MathHelper.CreateBezier(sliderCurvePoints);
            // Appending the last control point makes the flattened curve reach it.
            curve.Add(sliderCurvePoints[sliderCurvePoints.Count - 1]);

            sliderCurveSmoothLines.Clear();
            double total = 0;
            // When sliderLength is set, the loop stops once the running total reaches it, so the
            // last segment can overshoot and PositionAtLength interpolates inside it.
            for (int i = 1; i < curve.Count && (sliderLength == 0 || total < sliderLength); i++)
            {
                // Zero-length segments are skipped, so PositionAtLength never divides by a rho of
                // 0.
                if (curve[i] == curve[i - 1])
                    continue;
                Line l = new Line(curve[i - 1], curve[i]);
                sliderCurveSmoothLines.Add(l);
                total += l.rho;
            }
            if (sliderLength == 0)
                sliderLength = total;
            endPoint = PositionAtLength(sliderLength);
            displayVersion = -1;

            // EndTime treats velocity as distance per millisecond: a slider of length 200 at 0.2
            // takes 1000 ms per pass, so two passes put EndTime at StartTime + 2000.
            velocity = HitObjectManager.SliderVelocityAt(StartTime) / 1000;
            double passTime = sliderLength / velocity;
            EndTime = StartTime + (int)(passTime * SegmentCount);

            sliderRepeatPoints.Clear();
            sliderScoreTimingPoints.Clear();
            double tickDistance = HitObjectManager.SliderScoringPointDistance;
            for (int pass = 0; pass < SegmentCount; pass++)
            {
                double passStart = StartTime + pass * passTime;
                // Ticks stop just short of the end. Odd passes run backwards, so a tick d along
                // the curve is reached sliderLength - d after that pass starts. With length 200,
                // spacing 80 and velocity 0.2, pass 0 gives 400 and 800, pass 1 gives 1600 and
                // 1200, and the repeat is at 1000.
                for (double d = tickDistance; d < sliderLength - 1; d += tickDistance)
                    sliderScoreTimingPoints.Add((int)(passStart + (pass % 2 == 0 ? d : sliderLength - d) / velocity));
                if (pass < SegmentCount - 1)
                    sliderRepeatPoints.Add((int)(passStart + passTime));
            }
            sliderScoreTimingPoints.AddRange(sliderRepeatPoints);
            sliderScoreTimingPoints.Add(EndTime);
            // Sorting interleaves them; the example becomes 400, 800, 1000, 1200, 1600, 2000.
            sliderScoreTimingPoints.Sort();
            scoreIndex = 0;
            scoringPointsHit = 0;

            SpriteCollection.Clear();
            sliderEndCircles.Clear();
            int appearTime = StartTime - HitObjectManager.PreEmpt;
            Transformation appear = new Transformation(TransformationType.Fade, 0, 1, appearTime, appearTime + HitObjectManager.FadeIn);

            // Later ends first, so the earliest repeat arrow is drawn on top.
            for (int pass = SegmentCount - 1; pass >= 0; pass--)
            {
                // Even passes end at endPoint and odd passes end back at Position. back is the
                // point one segment inward, so the angle passed in points back along the curve.
                // Repeat circles get their repeat time, and the last pass's circle gets EndTime
                // with the repeat flag false.
                bool atEnd = pass % 2 == 0;
                Vector2 pos = atEnd ? endPoint : Position;
                Vector2 back = sliderCurveSmoothLines.Count == 0 ? pos : atEnd ? sliderCurveSmoothLines[sliderCurveSmoothLines.Count - 1].p1 : sliderCurveSmoothLines[0].p2;
                SliderHitCircle c = new SliderHitCircle(pos, pass < SegmentCount - 1 ? sliderRepeatPoints[pass] : EndTime, StartTime, pass < SegmentCount - 1, Whistle, Finish, (float)Math.Atan2(back.Y - pos.Y, back.X - pos.X));
                // Inserting at the front while counting down leaves the list in pass order, which
                // matches the repeat indices used in GetScorePoints.
                sliderEndCircles.Insert(0, c);
                SpriteCollection.AddRange(c.SpriteCollection);
            }

            // Tick sprites are placed once per distance along the curve, not once per pass, and
            // they stay until EndTime.
            for (double d = tickDistance; d < sliderLength - 1; d += tickDistance)
            {
                pSprite tick = new pSprite(SkinManager.Load(@"sliderscorepoint"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, PositionAtLength(d), SpriteManager.drawOrderBwd(StartTime + 1), false, Color.White);
                tick.Transformations.Add(appear);
                tick.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, EndTime, EndTime + HitObjectManager.FadeOut));
                SpriteCollection.Add(tick);
            }

            // The head is an ordinary HitCircle whose sprites join this list; each ForceUpdate
            // makes a new one.
            sliderStartCircle = new HitCircle(Position, StartTime, NewCombo, Whistle, Finish);
            SpriteCollection.AddRange(sliderStartCircle.SpriteCollection);

            sliderBall = new pSprite(SkinManager.Load(@"sliderb0"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, Position, SpriteManager.drawOrderBwd(StartTime - 5), false, Color.White);
            // A constant-opacity fade from StartTime to EndTime ties the ball and the follower to
            // the slide's time span.
            sliderBall.Transformations.Add(new Transformation(TransformationType.Fade, 1, 1, StartTime, EndTime));
            sliderFollower = new pSprite(SkinManager.Load(@"sliderfollowcircle"), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, Position, SpriteManager.drawOrderBwd(StartTime - 6), false, Color.White);
            sliderFollower.Transformations.Add(new Transformation(TransformationType.Fade, 1, 1, StartTime, EndTime));
            SpriteCollection.Add(sliderBall);
            SpriteCollection.Add(sliderFollower);

            // The rebuilt start circle and end circles have no combo colour yet, so the stored
            // number and colour are applied again.
            SetCombo(ComboNumber, Colour);
        }

        private Vector2 PositionAtLength(double length)
        {
            // Walks the segments and subtracts each length: with segments of 50 and 100, a length
            // of 80 lands 30 into the second segment, at 0.3 of its way. Past the end it returns
            // the last point, and with no segments it returns Position.
            foreach (Line l in sliderCurveSmoothLines)
            {
                if (length <= l.rho)
                    return Vector2.Lerp(l.p1, l.p2, (float)(length / l.rho));
                length -= l.rho;
            }
            return sliderCurveSmoothLines.Count > 0 ? sliderCurveSmoothLines[sliderCurveSmoothLines.Count - 1].p2 : Position;
        }

        private Vector2 PositionAtTime(int time)
        {
            // Guards the division below when the slider has no duration.
            if (EndTime <= StartTime)
                return Position;
            // progress counts passes. With three passes, 40% of the way gives 1.2, which is pass 1
            // at 0.2; that pass runs backwards, so the ball is at 0.8 of sliderLength. Capping
            // pass keeps EndTime itself at the end of the last pass.
            double progress = (double)(Math.Min(Math.Max(time, StartTime), EndTime) - StartTime) / (EndTime - StartTime) * SegmentCount;
            int pass = Math.Min((int)progress, SegmentCount - 1);
            double along = progress - pass;
            return PositionAtLength((pass % 2 == 0 ? along : 1 - along) * sliderLength);
        }

        internal override void Update()
        {
            int time = AudioEngine.Time;
            Vector2 pos = PositionAtTime(time);
            sliderBall.CurrentPosition = pos;
            sliderFollower.CurrentPosition = pos;
            // The ball animation moves on one frame for every 8 units travelled and wraps at
            // SliderBallFrames; Max(1, ...) prevents a modulo by zero.
            int frame = (int)(Math.Max(0, time - StartTime) * velocity / 8) % Math.Max(1, SkinManager.SliderBallFrames);
            sliderBall.Texture = SkinManager.Load(@"sliderb" + frame);
        }

        internal void DrawBody()
        {
            int time = AudioEngine.Time;
            // Before StartTime the body fades in together with the circles. From StartTime on, the
            // second formula stays above 1 until EndTime and is clamped to 1, then fades over
            // FadeOut.
            float alpha = time < StartTime
                              ? (float)(time - StartTime + HitObjectManager.PreEmpt) / HitObjectManager.FadeIn
                              : 1 - (float)(time - EndTime) / HitObjectManager.FadeOut;
            alpha = MathHelper.Clamp(alpha, 0, 1) * HitObjectManager.spriteManager.Alpha;
            if (alpha <= 0 || sliderCurveSmoothLines.Count == 0)
                return;

            // Display-space lines are cached and rebuilt only when the display version changes.
            if (displayVersion != HitObjectManager.DisplayVersion)
            {
                displayLines = sliderCurveSmoothLines.ConvertAll(l => GameBase.GamefieldToDisplay(l));
                displayVersion = HitObjectManager.DisplayVersion;
            }

            float radius = HitObjectManager.HitObjectRadius * GameBase.GamefieldRatio;
            Color border = SkinManager.Colours[@"SliderBorder"];
            // The border is drawn at full radius, and the combo colour is drawn second at 0.85 of
            // it, leaving a rim of 15% of the radius.
            GameBase.lineManager.Draw(displayLines, radius, new Color(border.R, border.G, border.B, (byte)(alpha * 255)), 0, @"Standard", true);
            GameBase.lineManager.Draw(displayLines, radius * 0.85f, new Color(Colour.R, Colour.G, Colour.B, (byte)(alpha * 255)), 0, @"Standard", true);
        }

        internal override void SetCombo(int number, Color colour)
        {
            base.SetCombo(number, colour);
            sliderStartCircle.SetCombo(number, colour);
            foreach (SliderHitCircle c in sliderEndCircles)
                c.SpriteHitCircle1.StartColour = colour;
        }

        internal override bool ShowSprite(pSprite p)
        {
            if (p == sliderFollower)
                return sliderFollowing;
            return p != sliderStartCircle.SpriteSelectionCircle || Selected;
        }

        /// <summary>
        /// Scores one tick or repeat per call as the ball reaches it. The end is judged by the
        /// manager through FinalJudgement.
        /// </summary>
        internal override IncreaseScoreType GetScorePoints(Vector2 currentMousePos)
        {
            int time = AudioEngine.Time;
            if (IsHit || time < StartTime)
                return IncreaseScoreType.Ignore;

            bool held = GameBase.mouseLeft == ButtonState.Pressed || GameBase.mouseRight == ButtonState.Pressed;
            // Following needs a held button and the cursor within one radius of the ball. Once
            // following, the allowed distance grows to 2.4 radii, so small slips do not break it.
            sliderFollowing = held && Vector2.Distance(GameBase.DisplayToGamefield(currentMousePos), PositionAtTime(time)) < HitObjectManager.HitObjectRadius * (sliderFollowing ? 2.4f : 1);

            // ScoringDone is checked first, so the index never reaches the final EndTime entry,
            // which is left to FinalJudgement.
            if (ScoringDone || sliderScoreTimingPoints[scoreIndex] > time)
                return IncreaseScoreType.Ignore;

            // The index moves on whether or not the point is caught. A time found in
            // sliderRepeatPoints marks a repeat, and its index picks the end circle at that turn.
            int repeat = sliderRepeatPoints.IndexOf(sliderScoreTimingPoints[scoreIndex++]);
            if (repeat >= 0)
            {
                if (sliderFollowing)
                    sliderEndCircles[repeat].Arm();
                else
                    sliderEndCircles[repeat].Disarm();
            }
            if (!sliderFollowing)
                return IncreaseScoreType.MissHpOnly;

            scoringPointsHit++;
            if (repeat < 0)
                return IncreaseScoreType.SliderTick;
            PlaySound();
            return IncreaseScoreType.SliderRepeat;
        }

        /// <summary>
        /// Every tick and repeat before the end has been scored.
        /// </summary>
        internal bool ScoringDone
        {
            get { return scoreIndex >= sliderScoreTimingPoints.Count - 1; }
        }

        /// <summary>
        /// The start, every tick and repeat, and the end each count one point.
        /// </summary>
        internal IncreaseScoreType FinalJudgement()
        {
            // With the six timing points of the example above, total is 7: catching 4 gives 100
            // because 8 >= 7, and catching 3 gives 50.
            int total = sliderScoreTimingPoints.Count + 1;
            int caught = scoringPointsHit + (sliderStartCircle.HitValue > 0 ? 1 : 0);
            // Holding on at the moment of this call counts the end as caught.
            if (sliderFollowing)
            {
                caught++;
                sliderEndCircles[sliderEndCircles.Count - 1].Arm();
                PlaySound();
            }
            if (caught == total)
                return IncreaseScoreType.Hit300;
            if (caught * 2 >= total)
                return IncreaseScoreType.Hit100;
            return caught > 0 ? IncreaseScoreType.Hit50 : IncreaseScoreType.Miss;
        }

        internal void PlacePointNext(Vector2 point)
        {
            // While placingPoint is set, the last point is provisional and follows the cursor, so
            // it is replaced rather than appended.
            if (placingPoint)
                sliderCurvePoints[sliderCurvePoints.Count - 1] = point;
            else
                sliderCurvePoints.Add(point);
            placingPoint = true;
            // A length of zero makes ForceUpdate use the full length of the new curve.
            sliderLength = 0;
            ForceUpdate();
        }

        /// <summary>
        /// Keeps the point that follows the cursor; the next PlacePointNext starts a new one.
        /// </summary>
        internal void PlacePoint(bool final)
        {
            placingPoint = false;
            if (final)
            {
                sliderLength = 0;
                ForceUpdate();
            }
        }

        /// <summary>
        /// Sets the number of passes so that the slider ends nearest to time.
        /// </summary>
        internal bool AdjustRepeats2(int time)
        {
            double passTime = sliderLength / velocity;
            // With 1000 ms per pass and a time 2600 ms after StartTime, 2.6 rounds to 3 passes; at
            // least one pass is always kept.
            int segments = passTime > 0 ? Math.Max(1, (int)Math.Round((time - StartTime) / passTime)) : 1;
            if (segments == SegmentCount)
                return false;
            // Only the count changes here; AdjustRepeats calls ForceUpdate to rebuild the timing
            // and sprites.
            SegmentCount = segments;
            return true;
        }

        internal void AdjustRepeats(int time)
        {
            if (AdjustRepeats2(time))
                ForceUpdate();
        }

        internal override void ModifyTime(int time)
        {
            // Velocity is read again at the new time, so EndTime, ticks and repeats can change as
            // well as move.
            StartTime = time;
            ForceUpdate();
        }

        internal override void ModifyPosition(Vector2 pos)
        {
            Vector2 offset = pos - Position;
            Position = pos;
            // Every control point moves by the same offset, which keeps the shape.
            for (int i = 0; i < sliderCurvePoints.Count; i++)
                sliderCurvePoints[i] += offset;
            ForceUpdate();
        }

        internal override HitObject Clone()
        {
            // The point list is copied so that editing the clone leaves this slider's curve alone,
            // and passing sliderLength keeps the same cut.
            Slider s = new Slider(Position, StartTime, NewCombo, SoundType, CurveType, SegmentCount, sliderLength, new List<Vector2>(sliderCurvePoints));
            s.Selected = Selected;
            s.SetCombo(ComboNumber, Colour);
            return s;
        }
    }
}
