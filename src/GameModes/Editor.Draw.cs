/*
 * Renders the beatmap editor and holds a few editing commands. UpdateTimeline clears and rebuilds
 * the timeline sprites and the TimelineVisibleObjects list for a time window centred on the
 * current audio position, using a different layout for the Compose and Timing menus. Draw runs
 * each frame and paints the layers in order: the timing-menu beat indicators, events, hit objects,
 * the playfield grid and outline, the UI, the timing-menu slider preview, the timeline, selection
 * boxes, the seek bar and the control points of the selected slider. The other methods change
 * shared editor state: they clear objects after a confirmation, set the snap divisor or distance
 * spacing, move objects onto the timing grid, and round a time to its nearest snap position.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Configuration;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using osu.Managers;
#endregion

namespace osu.GameModes
{
    internal partial class Editor : DrawableGameComponent
    {
        private void UpdateTimeline()
        {
            // Both collections are rebuilt from nothing on every call, so sprites or objects that
            // scrolled out of the window do not linger.
            timelineManager.Clear();
            TimelineVisibleObjects.Clear();
            // The visible span in milliseconds shrinks as magnification grows. A magnification of
            // 1 gives 6000 ms and 2 gives 3000 ms, and the window is split evenly either side of
            // the playhead.
            TimelineDisplayRange = (int)(6000f / TimelineMagnification);

            TimelineLeftBound = AudioEngine.Time - TimelineDisplayRange / 2;
            TimelineRightBound = AudioEngine.Time + TimelineDisplayRange / 2;

            switch (CurrentMenu)
            {
                case Menus.Compose:
                    //Breaks first so they are at the bottom
                    for (int i = 0; i < eventManager.eventBreaks.Count; i++)
                    {
                        EventBreak break1 = eventManager.eventBreaks[i];

                        // A break gets a label only when its start falls inside the window. A
                        // break that started earlier but is still running shows no label.
                        if (break1.StartTime >= TimelineLeftBound && break1.StartTime <= TimelineRightBound)
                        {
                            int xPos = TimeToTimelinePosNoOffset(break1.StartTime);
                            // Fades a marker in over the 40 pixels nearest either timeline edge. A
                            // marker 20 px from the left edge gets 255 * 20/40 = 127, and anything
                            // 40 px or more from both edges is capped at 255.
                            byte alph = (byte)Math.Min(255, 255 * (Math.Min(xPos - TimelineX, TimelineWidth - (xPos - TimelineX)) / 40f));
                            Color c = new Color(255, 255, 255, alph);
                            pSprite dot = new pSprite(GameBase.NormalFont, "Break", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Audio, new Vector2(xPos + 5, 45), 1, true, c, null);
                            dot.CurrentScale = 0.8f;
                            timelineManager.Add(dot);
                        }
                    }
                    for (int i = 0; i < HitObjectManager.hitObjects.Count; i++)
                    {
                        HitObject h = HitObjectManager.hitObjects[i];
                        // A start marker is drawn when the object starts inside the window, and
                        // also when it started before the window but is still running at the left
                        // bound. This keeps long sliders and spinners listed as visible.
                        if (h.StartTime >= TimelineLeftBound && h.StartTime <= TimelineRightBound || h.StartTime < TimelineLeftBound && h.EndTime >= TimelineLeftBound)
                        {
                            int xPos = TimeToTimelinePosNoOffset(h.StartTime);

                            byte alph = (byte)Math.Min(255, 255 * (Math.Min(xPos - TimelineX, TimelineWidth - (xPos - TimelineX)) / 40f));
                            Color c = new Color(255, 255, 255, alph);
                            Color c2 = new Color(h.Colour.R, h.Colour.G, h.Colour.B, alph);
                            // The hit object is passed as the sprite's tag, which links the
                            // coloured circle back to its object. Each later layer uses a draw
                            // order keyed to the time minus 1, 2 or 3, so the layers of one object
                            // get distinct depths.
                            pSprite dot = new pSprite(SkinManager.Load("hitcircle"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(h.StartTime), true, c2, h);
                            dot.CurrentScale = 0.4f;
                            pSprite overlayDot = new pSprite(SkinManager.Load("hitcircleoverlay"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(h.StartTime - 1), true, c);
                            overlayDot.CurrentScale = 0.4f;
                            pSprite number = new pSprite(GameBase.HitCircleFont, h.ComboNumber.ToString(), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(h.StartTime - 2), true, c);
                            number.CurrentScale = 0.4f;

                            if (h.Selected)
                            {
                                pSprite selectDot = new pSprite(content.Load<Texture2D>("hitcircleselect"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(h.StartTime - 3), true, c);
                                selectDot.CurrentScale = 0.4f;
                                timelineManager.Add(selectDot);
                            }

                            timelineManager.Add(dot);
                            timelineManager.Add(overlayDot);
                            timelineManager.Add(number);
                            // TimelineVisibleObjects receives each object whose start marker was
                            // built, so code working on what the timeline shows can use it.
                            TimelineVisibleObjects.Add(h);
                        }

                        // For an object with a duration, the end marker and any repeat markers are
                        // tested against the window on their own. An object can therefore show
                        // only its end or only some repeats.
                        if (h.EndTime != h.StartTime)
                        {
                            if (h.EndTime >= TimelineLeftBound && h.EndTime <= TimelineRightBound)
                            {
                                // The Contains check stops an object whose start and end both fall
                                // in the window from being listed twice.
                                if (!TimelineVisibleObjects.Contains(h)) { TimelineVisibleObjects.Add(h); }

                                int xPos = TimeToTimelinePosNoOffset(h.EndTime);

                                byte alph = (byte)Math.Min(255, 255 * (Math.Min(xPos - TimelineX, TimelineWidth - (xPos - TimelineX)) / 40f));
                                Color c = new Color(255, 255, 255, alph);
                                Color c2 = new Color(h.Colour.R, h.Colour.G, h.Colour.B, alph);
                                pSprite dot = new pSprite(SkinManager.Load("hitcircle"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(h.EndTime), true, c2, h);
                                dot.CurrentScale = 0.4f;
                                pSprite overlayDot = new pSprite(SkinManager.Load("hitcircleoverlay"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(h.EndTime - 1), true, c);
                                overlayDot.CurrentScale = 0.4f;

                                if (h.Selected)
                                {
                                    pSprite selectDot = new pSprite(content.Load<Texture2D>("hitcircleselect"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(h.EndTime - 2), true, c);
                                    selectDot.CurrentScale = 0.4f;
                                    timelineManager.Add(selectDot);
                                }

                                timelineManager.Add(dot);
                                timelineManager.Add(overlayDot);

                            }
                            // Type is a bit flag, so the masked test matches any object that
                            // carries the Slider flag, even alongside other flags.
                            if ((h.Type & HitObjectType.Slider) > 0)
                            {
                                // Each repeat time gets a circle, an overlay and a reverse arrow,
                                // and each is tested against the window separately.
                                foreach (int i2 in ((Slider)h).sliderRepeatPoints)
                                {
                                    if (i2 >= TimelineLeftBound && i2 <= TimelineRightBound)
                                    {
                                        int xPos = TimeToTimelinePosNoOffset(i2);

                                        byte alph = (byte)Math.Min(255, 255 * (Math.Min(xPos - TimelineX, TimelineWidth - (xPos - TimelineX)) / 40f));
                                        Color c = new Color(255, 255, 255, alph);
                                        Color c2 = new Color(h.Colour.R, h.Colour.G, h.Colour.B, alph);
                                        pSprite dot = new pSprite(SkinManager.Load("hitcircle"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(i2), true, c2, h);
                                        dot.CurrentScale = 0.4f;
                                        pSprite overlayDot = new pSprite(SkinManager.Load("hitcircleoverlay"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(i2 - 1), true, c);
                                        overlayDot.CurrentScale = 0.4f;
                                        pSprite reverseArrow = new pSprite(SkinManager.Load("reversearrow"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(xPos, 45), SpriteManager.drawOrderBwd(i2 - 2), true, c);
                                        reverseArrow.CurrentScale = 0.4f;

                                        timelineManager.Add(reverseArrow);
                                        timelineManager.Add(dot);
                                        timelineManager.Add(overlayDot);
                                    }
                                }
                            }
                        }
                    }
                    break;
                case Menus.Timing:
                    foreach (TimingPoint tp in AudioEngine.TimingPoints)
                    {
                        if (tp.offset >= TimelineLeftBound && tp.offset <= TimelineRightBound)
                        {
                            // Shifting 4 px left lines the timing-info graphic up with the point's
                            // time.
                            int xPos = TimeToTimelinePosNoOffset((int)tp.offset) - 4;

                            // The inner Math.Max clamps the edge distance at zero before scaling,
                            // so a point whose position lies outside the timeline area gets alpha
                            // 0.
                            byte alph = (byte)Math.Min(255, 255 * (Math.Max(0, Math.Min(xPos - TimelineX, TimelineWidth - (xPos - TimelineX))) / 40f));
                            Color c = new Color(255, 255, 255, alph);
                            Color c2 = new Color(0, 0, 0, alph);

                            // BPM is 60000 divided by the beat length, so a 500 ms beat shows 120.
                            // The offset is shown in seconds to zero decimals, so 12000 ms shows
                            // as 12s.
                            string label = string.Format("BPM:{0:0}\nOffset:{1:0}s", 1000f / tp.beatLength * 60, tp.offset / 1000f);

                            pSprite dot = new pSprite(content.Load<Texture2D>("editor-timeline-timinginfo"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Audio, new Vector2(xPos, TimelineY + TimelineHeight - 37), SpriteManager.drawOrderBwd((int)tp.offset), true, c);
                            pSprite dot2 = new pSprite(GameBase.NormalFont, label, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Audio, new Vector2(xPos + 7, TimelineY + TimelineHeight - 34), SpriteManager.drawOrderBwd((int)tp.offset - 2), true, c2, null);
                            dot2.CurrentScale = 0.7f;
                            timelineManager.Add(dot);
                            timelineManager.Add(dot2);
                        }
                    }
                    break;
            }
        }
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (CurrentMenu == Menus.Timing)
            {
                byte red = 0;
                byte green = 0;
                byte blue = 0;
                byte white = 0;

                if (AudioEngine.beatSync)
                {

                    beatBpmDisplay.Text = string.Format("{0:N}", 60000f / AudioEngine.beatLength);
                    beatOffsetDisplay.Text = string.Format("{0:0,0}", AudioEngine.beatOffset);

                    sliderVelocityDisplay.Text = string.Format("{0:N}", BeatmapManager.Current.DifficultySliderMultiplier);
                    sliderTickDisplay.Text = string.Format("{0}", BeatmapManager.Current.DifficultySliderTickRate);

                    beatDisplay.Text = string.Format("Current Stanza: {0}:{1}", currStanza, currBeat);

                    if (AudioEngine.Time >= AudioEngine.beatOffset)
                    {
                        // Counts down through the bar from the time signature. With 4 beats, a 500
                        // ms beat length, a zero offset and Time 250, the bar position is 250 %
                        // 2000 / 500 = 0.5, so beat = 3.5. The % and / bind left to right, so the
                        // remainder is taken before dividing.
                        double beat = (int)AudioEngine.timeSignature - (AudioEngine.Time - AudioEngine.beatOffset) % (AudioEngine.beatLength * (int)AudioEngine.timeSignature) / AudioEngine.beatLength;

                        // Exactly one channel is lit for each beat, and it fades from 255 to 0
                        // across that beat. Red covers the first beat of the bar (beat from 4 to
                        // 3), then green, blue and white. At beat 3.5 red is 255 * 0.5 = 127.
                        if (beat <= 1) { white = (byte)(255 * (beat)); }
                        if (beat <= 2 && beat > 1) { blue = (byte)(255 * (beat - 1)); }
                        if (beat <= 3 && beat > 2) { green = (byte)(255 * (beat - 2)); }
                        if (beat <= 4 && beat > 3) { red = (byte)(255 * (beat - 3)); }
                    }
                }
                else
                {
                    beatDisplay.Text = "This timing section is not yet timed.\nTo begin, tap from the first beat.";
                    beatBpmDisplay.Text = "-";
                    beatOffsetDisplay.Text = "-";
                }

                // The four squares are assigned from the channel values on every frame. When the
                // section is untimed, or before the first beat, all four stay at 0.
                beatSquares[0].StartColour = new Color(red, red, red, (byte)0);
                beatSquares[1].StartColour = new Color(green, green, green, (byte)0);
                beatSquares[2].StartColour = new Color(blue, blue, blue, (byte)0);
                beatSquares[3].StartColour = new Color(white, white, white, (byte)0);

            }

            eventManager.Draw();

            HitObjectManager.Draw();

            Color gridColour = new Color(255, 255, 255, 25);
            Color gridCentreColour = new Color(255, 255, 255, 75);
            // Grid spacing is the snap grid size scaled into display pixels. The loops step from 0
            // up to and including the field size.
            float spacing = GameBase.GamefieldRatio * gridSize;
            Vector2 gridOffset = GameBase.GamefieldOffsetVector1;

            GameBase.primitiveBatch.Begin(PrimitiveType.LineList);

            bool centreDrawn = false;
            for (float xPos = 0; xPos <= GameBase.GamefieldWidth; xPos += spacing)
            {
                // Only the first vertical line at or past the horizontal midpoint is highlighted.
                // If the spacing does not divide the width evenly, the highlighted line is the
                // first one just past the middle.
                if (!centreDrawn && xPos >= GameBase.GamefieldWidth / 2)
                {
                    centreDrawn = true;
                    GameBase.primitiveBatch.AddVertex(new Vector2(xPos, 0) + gridOffset, gridCentreColour);
                    GameBase.primitiveBatch.AddVertex(new Vector2(xPos, GameBase.GamefieldHeight) + gridOffset, gridCentreColour);
                }
                else
                {
                    GameBase.primitiveBatch.AddVertex(new Vector2(xPos, 0) + gridOffset, gridColour);
                    GameBase.primitiveBatch.AddVertex(new Vector2(xPos, GameBase.GamefieldHeight) + gridOffset, gridColour);
                }
            }

            // The flag is reset so the horizontal lines can get their own highlighted centre line.
            centreDrawn = false;
            for (float yPos = 0; yPos <= GameBase.GamefieldHeight; yPos += spacing)
            {
                if (!centreDrawn && yPos >= GameBase.GamefieldHeight / 2)
                {
                    centreDrawn = true;
                    GameBase.primitiveBatch.AddVertex(new Vector2(0, yPos) + gridOffset, gridCentreColour);
                    GameBase.primitiveBatch.AddVertex(new Vector2(GameBase.GamefieldWidth, yPos) + gridOffset, gridCentreColour);
                }
                else
                {
                    GameBase.primitiveBatch.AddVertex(new Vector2(0, yPos) + gridOffset, gridColour);
                    GameBase.primitiveBatch.AddVertex(new Vector2(GameBase.GamefieldWidth, yPos) + gridOffset, gridColour);
                }
            }

            int fieldWidth = (int)(GameBase.WindowWidth * GameBase.GamefieldRatioWindowIndependent);
            int fieldHeight = (int)(GameBase.WindowHeight * GameBase.GamefieldRatioWindowIndependent);
            int fieldLeft = (GameBase.WindowWidth - fieldWidth) / 2;
            // Three quarters of the spare vertical space goes above the field and one quarter
            // below, and then the window's vertical offset is added.
            int fieldTop = (GameBase.WindowHeight - fieldHeight) / 4 * 3 + GameBase.WindowVOffset;

            // LineList takes independent vertex pairs, so each of the four edges repeats its
            // corner vertices.
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft, fieldTop), gridColour);
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft + fieldWidth, fieldTop), gridColour);
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft + fieldWidth, fieldTop), gridColour);
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft + fieldWidth, fieldTop + fieldHeight), gridColour);
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft + fieldWidth, fieldTop + fieldHeight), gridColour);
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft, fieldTop + fieldHeight), gridColour);
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft, fieldTop + fieldHeight), gridColour);
            GameBase.primitiveBatch.AddVertex(new Vector2(fieldLeft, fieldTop), gridColour);

            // One Begin/End batch draws both the grid and the field outline.
            GameBase.primitiveBatch.End();

            uiManager.Draw();

            if (CurrentMenu == Menus.Timing)
            {
                List<Line> taps = new List<Line>();

                Color c = new Color(250, 250, 250, 140);
                Color c2 = new Color(50, 50, 50, 140);
                Vector2 startLine1 = new Vector2(330, 360);

                // The multiplier is turned into whole pixels per beat. For example, 1.4 becomes
                // 140.
                int sliderMultiplier = (int)(100 * BeatmapManager.Current.DifficultySliderMultiplier);
                // The bar length is rounded down to a whole number of beats' worth of distance.
                // With 140, 300 / 140 = 2 in integer division, so the length is 280.
                int lineSize = Math.Min(300, 300 / sliderMultiplier * sliderMultiplier);

                Vector2 offset = new Vector2(lineSize / 2f, 0);

                // The bar is centred on a fixed position, and WindowRatioApply scales it to the
                // window before drawing.
                taps.Add(new Line(GameBase.WindowRatioApply(startLine1 - offset), GameBase.WindowRatioApply(startLine1 + offset)));

                GameBase.lineManager.Draw(taps, HitObjectManager.HitObjectRadius, c, 0, "Standard", true);

                taps.Clear();

                Vector2 curPos = startLine1 - offset;
                Vector2 newFactor = new Vector2(HitObjectManager.SliderScoringPointDistance, 0);

                // Tick dots are placed every slider scoring distance from the bar's left end, up
                // to and including its right end.
                while (curPos.X <= startLine1.X + offset.X)
                {
                    // A line with identical endpoints draws as a single dot.
                    taps.Add(new Line(GameBase.WindowRatioApply(curPos), GameBase.WindowRatioApply(curPos)));
                    curPos += newFactor;
                }

                GameBase.lineManager.Draw(taps, HitObjectManager.HitObjectRadius * 0.2f, Color.White, 0, "Standard", true);

                taps.Clear();

                double currentOffset = AudioEngine.beatOffsetActualAt(AudioEngine.Time);
                // Counts beats elapsed since the active section's offset, as a fraction.
                double currentBeat = ((AudioEngine.Time - currentOffset)) / AudioEngine.beatLengthAt(AudioEngine.Time);

                // The ball travels back and forth along the bar. Beats are turned into pixels
                // travelled, wrapped into one round trip of twice the length, and mapped back on
                // the return half. With a length of 280, 3 beats at 140 is 420 px; that is at
                // least 280, so the position becomes 560 - 420 = 140.
                currentBeat *= sliderMultiplier;
                currentBeat %= lineSize * 2;
                // Times before the offset give a negative remainder, and this loop lifts it back
                // into range.
                while (currentBeat < 0) { currentBeat += lineSize * 2; }
                if (currentBeat >= lineSize) { currentBeat = (lineSize * 2 - currentBeat); }

                curPos = startLine1 - offset + new Vector2((float)currentBeat, 0);
                taps.Add(new Line(GameBase.WindowRatioApply(curPos), GameBase.WindowRatioApply(curPos)));

                GameBase.lineManager.Draw(taps, HitObjectManager.HitObjectRadius, c2, 0, "Standard", true);
            }

            DrawTimeline();

            // The box is drawn only while a drag is active and has both a non-zero width and a
            // non-zero height. It gets an outline and a faint filled quad.
            if (dragSelection && DragPoint1.X != DragPoint2.X && DragPoint1.Y != DragPoint2.Y)
            {
                Color c = new Color(255, 255, 255, 180);
                Vector2 corner1 = new Vector2(DragPoint2.X, DragPoint1.Y);
                Vector2 corner2 = new Vector2(DragPoint1.X, DragPoint2.Y);
                GameBase.primitiveBatch.Begin(PrimitiveType.LineList);
                GameBase.primitiveBatch.AddVertex(DragPoint1, c);
                GameBase.primitiveBatch.AddVertex(corner1, c);
                GameBase.primitiveBatch.AddVertex(corner1, c);
                GameBase.primitiveBatch.AddVertex(DragPoint2, c);
                GameBase.primitiveBatch.AddVertex(DragPoint2, c);
                GameBase.primitiveBatch.AddVertex(corner2, c);
                GameBase.primitiveBatch.AddVertex(corner2, c);
                GameBase.primitiveBatch.AddVertex(DragPoint1, c);
                GameBase.primitiveBatch.End();
                Color c2 = new Color(255, 255, 255, 20);
                GameBase.lineManager.DrawQuad(DragPoint1, DragPoint2, c2, 0, "NoBlur");
            }
            else if (timelineDragSelect && timelineDrag1 != timelineDrag2)
            {
                Color c = new Color(255, 255, 255, 50);
                // The dragged time range is clamped to the timeline rectangle. It is drawn only if
                // its clamped width is not zero, which happens when the whole range lies off one
                // side.
                int First = Math.Max(TimelineRectangle.Left, TimeToTimelinePos(Math.Min(timelineDrag1, timelineDrag2)));
                int Last = Math.Min(TimelineRectangle.Right, TimeToTimelinePos(Math.Max(timelineDrag1, timelineDrag2)));
                if (First != Last)
                {
                    GameBase.lineManager.DrawQuad(new Vector2(First, TimelineRectangle.Top), new Vector2(Last, TimelineRectangle.Bottom), c, 0, "NoBlur");
                }
            }

            Color c1 = new Color(255, 255, 255, 180);
            Color c3 = new Color(58, 110, 170, 240);
            GameBase.primitiveBatch.Begin(PrimitiveType.LineList);
            GameBase.primitiveBatch.AddVertex(new Vector2(seekbarRectangle.Left, seekbarRectangle.Top + seekbarRectangle.Height / 2), c1);
            GameBase.primitiveBatch.AddVertex(new Vector2(seekbarRectangle.Right, seekbarRectangle.Top + seekbarRectangle.Height / 2), c1);

            foreach (int i in HitObjectManager.Bookmarks)
            {
                // Bookmarks are in milliseconds and audioLength is in seconds, hence the factor of
                // 1000. A bookmark at 50000 ms in a 200 s track sits a quarter of the way along
                // the bar.
                GameBase.primitiveBatch.AddVertex(new Vector2((float)(seekbarRectangle.Left + seekbarRectangle.Width * (i / (AudioEngine.audioLength * 1000))), seekbarRectangle.Top), c3);
                GameBase.primitiveBatch.AddVertex(new Vector2((float)(seekbarRectangle.Left + seekbarRectangle.Width * (i / (AudioEngine.audioLength * 1000))), seekbarRectangle.Top + seekbarRectangle.Height), c3);
            }

            GameBase.primitiveBatch.End();

            // Shows minutes, seconds and hundredths of a second. Time 83456 ms formats as
            // 01:23:45.
            timeText.Text = String.Format("{0:00}:{1:00}:{2:00}", AudioEngine.Time / 60000, (AudioEngine.Time % 60000) / 1000, (AudioEngine.Time % 1000) / 10);
            // Dividing milliseconds by 10 and then by the length in seconds gives a percentage.
            // 30000 ms of a 120 s track shows 25.0%.
            timeText2.Text = String.Format("{0:0.0}%", AudioEngine.Time / 10f / AudioEngine.audioLength);

            // The seek marker glides to the current playback fraction of the bar rather than
            // jumping there.
            seekbar1.MoveTo(new Vector2(seekbarRectangle.Left + (float)(AudioEngine.Time / (AudioEngine.audioLength * 1000)) * seekbarRectangle.Width, seekbarRectangle.Top + seekbarRectangle.Height / 2), 50);

            if (selectedSlider != null)
            {
                Color c = new Color(255, 255, 255, 150);
                Color c2 = new Color(0, 0, 0, 100);
                Color c4 = new Color(255, 255, 255, 255);
                // Each control point is a dark 8 px square under a 6 px square. The point at
                // selectedSliderIndex is drawn opaque white and the others translucent.
                for (int j = 0; j < selectedSlider.sliderCurvePoints.Count; j++)
                {
                    Vector2 p = GameBase.GamefieldToDisplay(selectedSlider.sliderCurvePoints[j]);
                    GameBase.lineManager.DrawQuad(p - Vector2.One * 4, p + Vector2.One * 4, c2, 0, "NoBlur");
                    GameBase.lineManager.DrawQuad(p - Vector2.One * 3, p + Vector2.One * 3, j == selectedSliderIndex ? c4 : c, 0, "NoBlur");
                }

                GameBase.primitiveBatch.Begin(PrimitiveType.LineList);
                // Segments join consecutive control points. Each end takes its own point's colour,
                // so the segments touching the selected point blend toward white.
                for (int j = 1; j < selectedSlider.sliderCurvePoints.Count; j++)
                {
                    GameBase.primitiveBatch.AddVertex(GameBase.GamefieldToDisplay(selectedSlider.sliderCurvePoints[j - 1]), (j - 1) == selectedSliderIndex ? c4 : c);
                    GameBase.primitiveBatch.AddVertex(GameBase.GamefieldToDisplay(selectedSlider.sliderCurvePoints[j]), j == selectedSliderIndex ? c4 : c);
                }
                GameBase.primitiveBatch.End();
            }

            // The first Draw call that finds the fade waiting for load completes it, so the editor
            // is shown only once it has drawn.
            if (GameBase.FadeState == GameBase.FadeStates.WaitingLoad) { GameBase.LoadComplete(); }
        }
        internal void Clear()
        {
            // Yes empties the hit objects and the undo history. Cancel and No both leave
            // everything unchanged.
            switch (MessageBox.Show("Are you sure you want to clear all beats?", "osu!", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
            {
                case DialogResult.Cancel:
                    break;
                case DialogResult.Yes:
                    HitObjectManager.Clear();
                    HistoryClear();
                    break;
            }
        }
        internal void ChangeSnapDivisor(int div)
        {
            // Only 5 and 7 are remapped, down to 4 and 6. Every other divisor is stored as given.
            if (div == 5) { div = 4; }
            if (div == 7) { div = 6; }
            beatSnapDivisor = div;
            GameBase.EditorControl.BeatSnapDivisorChanged(div);

            // While Alt is held, the shared slider and its label show distance spacing instead, so
            // they are updated only when Alt is up. ChangeAltDistance does the reverse.
            if (!altPressed) { beatDivisorSlider.SetValue(div); beatDivisorText.Text = "1/" + div.ToString(); }
        }
        internal void ChangeAltDistance(float f)
        {
            altSpacingFactor = f;
            if (altPressed) { beatDivisorSlider.SetValue(f); beatDivisorText.Text = string.Format("{0:0.0}x", altSpacingFactor); }
        }
        internal void beatSnapSong()
        {
            this.beatSnapSong(false);
        }
        /// <summary>
        /// The undo state is pushed before any object moves, so the whole snap can be undone in one
        /// step. With no timing points the method returns first and pushes nothing.
        /// </summary>
        internal void beatSnapSong(bool currentTimingSectionOnly)
        {
            if (AudioEngine.TimingPoints.Count == 0) { return; }
            UndoPush();

            int start = 0;
            int end;
            if (currentTimingSectionOnly)
            {
                // Limiting the range to the active section alone makes the loop run exactly once.
                start = AudioEngine.activeTimingPoint;
                end = start + 1;
            }
            else
            {
                end = AudioEngine.TimingPoints.Count;
            }

            for (int i = start; i < end; i++)
            {
                TimingPoint tp = AudioEngine.TimingPoints[i];

                double currentPos = tp.offset;
                // For the first section, the walk starts from a multiple of beats at or before
                // zero. Objects placed before the first timing point are snapped too.
                if (i == 0) { while (currentPos > 0) { currentPos -= tp.beatLength; } }

                // The spacing between snap positions is the beat length divided by the divisor. A
                // 500 ms beat at 1/4 gives 125 ms, and each position catches objects within 62.5
                // ms either side.
                double snapPower = tp.beatLength / (beatSnapDivisor);

                // Each section runs up to the next timing point, and the last one runs to the end
                // of the audio in milliseconds.
                double endTime = i < AudioEngine.TimingPoints.Count - 1 ? AudioEngine.TimingPoints[i + 1].offset : AudioEngine.audioLength * 1000;

                List<HitObject> UsableList = new List<HitObject>();

                while (currentPos < endTime)
                {
                    double a = currentPos - snapPower / 2;
                    double b = currentPos + snapPower / 2;
                    UsableList.Clear();
                    bool Spinner = false;
                    foreach (HitObject h in HitObjectManager.hitObjects)
                    {
                        if (h.StartTime >= a && h.StartTime <= b)
                        {
                            UsableList.Add(h);
                        }
                        // Spinners are also matched by their end time, so their end can be snapped
                        // to the grid.
                        if ((h.Type & HitObjectType.Spinner) > 0 && h.EndTime >= a && h.EndTime <= b)
                        {
                            UsableList.Add(h);
                            Spinner = true;
                        }
                    }
                    // An object is moved only when it is the only candidate in the window, and
                    // crowded windows are left as they are. A spinner whose start and end both
                    // fall in one window counts twice, so it is not moved.
                    if (UsableList.Count == 1)
                    {
                        if (Spinner)
                        {
                            // When the single candidate is a spinner matched by its end, only
                            // EndTime changes. Other matches are moved as a whole through
                            // ModifyTime.
                            UsableList[0].EndTime = (int)currentPos;
                        }
                        else
                        {
                            UsableList[0].ModifyTime((int)currentPos);
                        }
                    }
                    currentPos += snapPower;
                }
            }

            // Sliders are refreshed once at the end, after all the moves.
            HitObjectManager.UpdateSliders();
        }
        internal void TimingResetAll()
        {
            AudioEngine.TimingPoints.Clear();
            // lastBeat is reset together with the timing points, so tapping starts again from
            // scratch.
            lastBeat = 0;
        }
        private static int beatSnapValue(double time)
        {
            // With no timing points there is no grid, so the time is only truncated to an int.
            if (AudioEngine.TimingPoints.Count == 0) { return (int)time; }
            double offset = AudioEngine.beatOffsetAt(time);
            double beatLength = AudioEngine.beatLengthAt(time) / beatSnapDivisor;

            // Finds the snap position at or before the time. With an offset of 1000, a 500 ms beat
            // at 1/4 (125 ms) and a time of 1190, floor(190 / 125) = 1, so the neighbours are 1125
            // and 1250. The distances are 65 and 60, so the result is 1250.
            int beat1 = (int)Math.Floor((time - offset) / beatLength);

            double beatBefore = beat1 * beatLength + offset;
            double beatAfter = (beat1 + 1) * beatLength + offset;

            // A tie goes to the later beat, because the comparison is strict.
            if (time - beatBefore < beatAfter - time)
            {
                return (int)beatBefore;
            }
            else
            {
                return (int)beatAfter;
            }
        }
    }
}
