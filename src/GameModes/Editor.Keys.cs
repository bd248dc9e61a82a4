/*
 * Handles the editor's timeline drawing and its mouse-wheel and keyboard input, and keeps the
 * undo/redo history of hit objects. DrawTimeline reads the beat length, snap divisor, timing
 * points, breaks and bookmarks and maps times to pixels through TimeToTimelinePos, so every mark
 * shares one time-to-pixel scale. Wheel and key handlers turn modifier state (control, alt, shift)
 * and the current menu into calls such as SeekLeft/SeekRight, ChangeSnapDivisor and the selection
 * tools. Edits are bracketed by UndoPush, which snapshots HitObjectManager; Undo and Redo then
 * move snapshots between the HistoryBackward list and the HistoryForward stack and rebuild
 * selectedObjects from each object's Selected flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.Forms.Editor;
using osu.Configuration;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Managers;

namespace osu.GameModes
{
    partial class Editor : DrawableGameComponent
    {
        /// <summary>
        /// Draws, in order, coloured bars for sliders, spinners and breaks (compose menu only), the
        /// timeline manager's own content, and then one LineList batch of timing-point, frame,
        /// beat-tick and bookmark lines.
        /// </summary>
        private void DrawTimeline()
        {
            // With beat sync, ticks are spaced one snap division apart, e.g. a beat length of 500
            // ms and divisor 4 give a tick every 125 ms; otherwise the existing TickSpacing is
            // kept.
            if (AudioEngine.beatSync)
                TickSpacing = AudioEngine.beatLength / Editor.beatSnapDivisor;

            if (CurrentMenu == Menus.Compose)
            {
                // Picks sliders and spinners, excluding the cursor preview object, that start
                // inside the visible range, end inside it, or span the whole range; all
                // comparisons are strict, so a time exactly on a bound does not by itself qualify.
                foreach (HitObject h in HitObjectManager.hitObjects.FindAll(o => ((o.Type & HitObjectType.Slider) > 0 || (o.Type & HitObjectType.Spinner) > 0) && o != mouseCircle && ((TimelineLeftBound < o.StartTime && TimelineRightBound > o.StartTime) || (TimelineLeftBound < o.EndTime && TimelineRightBound > o.EndTime) || (TimelineLeftBound > o.StartTime && TimelineRightBound < o.EndTime))))
                {
                    List<Line> lines = new List<Line>();
                    // The bar runs from start to end time at the vertical middle of the timeline,
                    // shifted down by 3 pixels scaled by the window ratio; TimeToTimelinePos
                    // clamps both ends to the timeline edges.
                    lines.Add(new Line(new Vector2(TimeToTimelinePos(h.StartTime), TimelineRectangle.Top + (3 * GameBase.WindowRatio) + TimelineRectangle.Height / 2),
                        new Vector2(TimeToTimelinePos(h.EndTime), TimelineRectangle.Top + (3 * GameBase.WindowRatio) + TimelineRectangle.Height / 2)));
                    // Uses the object's own colour at alpha 170 so overlapping bars stay partly
                    // see-through.
                    GameBase.lineManager.Draw(lines, GameBase.SpriteTextureSize / 8 * GameBase.WindowRatio - 1, new Color(h.Colour.R, h.Colour.G, h.Colour.B, 170), 0, "Standard", true);
                }

                // Every break is drawn in translucent grey at the same height as the object bars,
                // without a range check; off-screen ends are clamped by TimeToTimelinePos.
                foreach (EventBreak e in eventManager.eventBreaks)
                {
                    List<Line> lines = new List<Line>();
                    lines.Add(new Line(
                        new Vector2(TimeToTimelinePos(e.StartTime), TimelineRectangle.Top + (3 * GameBase.WindowRatio) + TimelineRectangle.Height / 2),
                        new Vector2(TimeToTimelinePos(e.EndTime), TimelineRectangle.Top + (3 * GameBase.WindowRatio) + TimelineRectangle.Height / 2)));
                    GameBase.lineManager.Draw(lines, GameBase.SpriteTextureSize / 8 * GameBase.WindowRatio - 1, new Color(100, 100, 100, 100), 0, "NoBlur", false);
                }
            }

            timelineManager.Draw();

            // Every vertex from here to End is added in pairs, since a LineList turns each
            // consecutive pair into one segment; an unpaired vertex would shift every later line.
            GameBase.primitiveBatch.Begin(PrimitiveType.LineList);

            // Timing points are marked as full-height red lines except in the timing menu, and
            // only when their offset lies within the visible range, bounds included.
            if (CurrentMenu != Menus.Timing)
                foreach (TimingPoint p in AudioEngine.TimingPoints)
                    if (p.offset >= TimelineLeftBound && p.offset <= TimelineRightBound)
                    {
                        int xPos = TimeToTimelinePos((int)p.offset);
                        GameBase.primitiveBatch.AddVertex(new Vector2(xPos, TimelineRectangle.Top), new Color(180, 20, 20, 150));
                        GameBase.primitiveBatch.AddVertex(new Vector2(xPos, TimelineRectangle.Bottom), new Color(180, 20, 20, 150));
                    }

            // The bottom edge line, followed by two vertical lines one pixel either side of the
            // timeline's horizontal centre, which mark the current position.
            GameBase.primitiveBatch.AddVertex(new Vector2(TimelineRectangle.Left, TimelineRectangle.Bottom), lineColourWhite);
            GameBase.primitiveBatch.AddVertex(new Vector2(TimelineRectangle.Right, TimelineRectangle.Bottom), lineColourWhite);
            GameBase.primitiveBatch.AddVertex(new Vector2(TimelineRectangle.Left + TimelineRectangle.Width / 2 - 1, TimelineRectangle.Top), lineColourWhite);
            GameBase.primitiveBatch.AddVertex(new Vector2(TimelineRectangle.Left + TimelineRectangle.Width / 2 - 1, TimelineRectangle.Bottom), lineColourWhite);
            GameBase.primitiveBatch.AddVertex(new Vector2(TimelineRectangle.Left + TimelineRectangle.Width / 2 + 1, TimelineRectangle.Top), lineColourWhite);
            GameBase.primitiveBatch.AddVertex(new Vector2(TimelineRectangle.Left + TimelineRectangle.Width / 2 + 1, TimelineRectangle.Bottom), lineColourWhite);

            double firstTick;
            // With beat sync the first tick lands on the last beat at or before the left bound
            // (for a left bound past the offset), e.g. left 1300, offset 100, beat length 500:
            // (1300 - 100) / 500 truncates to 2, giving 2 * 500 + 100 = 1100. Starting on a beat
            // keeps beatCount 0 on a downbeat so the colour pattern lines up.
            if (AudioEngine.beatSync)
                firstTick = (((int)((TimelineLeftBound - AudioEngine.beatOffset) / AudioEngine.beatLength)) * AudioEngine.beatLength + AudioEngine.beatOffset);
            else
                firstTick = (int)(TimelineLeftBound / TickSpacing) * TickSpacing;

            // In the timing menu, ticks earlier than 50 ms before the beat offset reported for
            // that time are skipped one spacing at a time.
            if (CurrentMenu == Menus.Timing)
                while (firstTick < ((int)AudioEngine.beatOffsetAt(firstTick) - 50))
                    firstTick += TickSpacing;

            int beatCount = 0;
            // Ticks before the left bound are stepped through but not drawn, so beatCount still
            // advances and the colours of the visible ticks stay in phase with the beats.
            for (double t = firstTick; t < TimelineRightBound; t += TickSpacing)
            {
                int divisor = Editor.beatSnapDivisor;
                // modulo is the tick's index within the current beat; index 0 is the beat itself.
                int modulo = beatCount % divisor;
                Color colour = lineColourAlphaWhite;
                // Divisors with no branch here keep the default white for every tick.
                if (divisor == 1) colour = lineColourAlphaWhite;
                else if (divisor == 2) colour = modulo == 0 ? lineColourAlphaWhite : lineColourAlphaRed;
                else if (divisor == 4)
                {
                    // For quarters: the beat is white, the half-beat (index 2) red and the quarter
                    // ticks (1 and 3) blue.
                    if (modulo == 0) colour = lineColourAlphaWhite;
                    else if (modulo == 1 || modulo == 3) colour = lineColourAlphaBlue;
                    else colour = lineColourAlphaRed;
                }
                else if (divisor == 8)
                {
                    // For eighths: odd indices are orange, index 4 (the half-beat) red, and
                    // indices 2 and 6 blue.
                    if (modulo == 0) colour = lineColourAlphaWhite;
                    else if (modulo == 1 || modulo == 3 || modulo == 5 || modulo == 7) colour = lineColourAlphaOrange;
                    else  if (modulo == 4) colour = lineColourAlphaRed;
                    else colour = lineColourAlphaBlue;
                }
                else if (divisor == 3 || divisor == 6)
                {
                    // Index 3 can only occur with divisor 6, where it is the half-beat and is
                    // drawn red; the other non-beat ticks are violet.
                    if (modulo == 3) colour = lineColourAlphaRed;
                    else if (modulo == 0) colour = lineColourAlphaWhite;
                    else colour = lineColourAlphaViolet;
                }

                if (t >= TimelineLeftBound)
                {
                    // Beat ticks get the full tick height; subdivision ticks are drawn at seven
                    // eighths of it.
                    if (beatCount % divisor == 0)
                    {
                        GameBase.primitiveBatch.AddVertex(new Vector2(TimeToTimelinePos(t), TimelineRectangle.Bottom - TimelineTickHeight), colour);
                        GameBase.primitiveBatch.AddVertex(new Vector2(TimeToTimelinePos(t), TimelineRectangle.Bottom), colour);
                    }
                    else
                    {
                        GameBase.primitiveBatch.AddVertex(new Vector2(TimeToTimelinePos(t), TimelineRectangle.Bottom - TimelineTickHeight / 8 * 7), colour);
                        GameBase.primitiveBatch.AddVertex(new Vector2(TimeToTimelinePos(t), TimelineRectangle.Bottom), colour);
                    }
                }

                beatCount++;
            }

            // Bookmarks are full-height blue lines, shown only when within the visible range,
            // bounds included.
            Color bookmarkColour = new Color(58, 110, 170, 240);
            foreach (int i in HitObjectManager.Bookmarks)
                if (i >= TimelineLeftBound && i <= TimelineRightBound)
                {
                    GameBase.primitiveBatch.AddVertex(new Vector2(TimeToTimelinePos(i), TimelineRectangle.Top), bookmarkColour);
                    GameBase.primitiveBatch.AddVertex(new Vector2(TimeToTimelinePos(i), TimelineRectangle.Bottom), bookmarkColour);
                }

            GameBase.primitiveBatch.End();
        }

        /// <summary>
        /// Maps a time to an x position on the TimelineX/TimelineWidth scale rather than the
        /// timeline rectangle, clamped to that span.
        /// </summary>
        private int TimeToTimelinePosNoOffset(int audioTime)
        {
            return (int)Math.Min(Math.Max(TimelineX + ((double)(audioTime - TimelineLeftBound) / TimelineDisplayRange * TimelineWidth), TimelineX), TimelineX + TimelineWidth);
        }

        private int TimeToTimelinePos(double audioTime)
        {
            // Linear map from time to pixel, clamped to the rectangle; e.g. left bound 1000,
            // display range 4000, rectangle left 100 and width 400: time 3000 gives 100 + 2000 /
            // 4000 * 400 = 300, and times outside the range pin to 100 or 500.
            return (int)Math.Min(Math.Max(TimelineRectangle.Left + ((audioTime - TimelineLeftBound) / TimelineDisplayRange * TimelineRectangle.Width), TimelineRectangle.Left), TimelineRectangle.Right);
        }

        private int TimelinePosToTime(int xPos)
        {
            // Inverse of TimeToTimelinePos without clamping: with the same numbers x = 300 gives
            // 1000 + 200 / 400 * 4000 = 3000, while an x left of the rectangle yields a time
            // before the left bound.
            return (int)(TimelineLeftBound + ((double)(xPos - TimelineRectangle.Left) / TimelineRectangle.Width * TimelineDisplayRange));
        }

        /// <summary>
        /// Modifier checks run from most to least specific, and each branch returns so only one
        /// action fires per wheel step; with no modifier, wheel up seeks backwards.
        /// </summary>
        private void GameBase_OnMouseWheelUp(object sender, EventArgs e)
        {
            if (controlPressed && altPressed)
            {
                // Selects the previous compose tool; when the index is already 0, Math.Max returns
                // 0.1, which casts back to 0, so the tool stays on the first one.
                if (CurrentMenu == Menus.Compose)
                    ChangeComposeTool((ComposeTools)(int)Math.Max(0.1f, (int)CurrentComposeTool - 1));

                return;
            }

            if (altPressed)
            {
                // Over the timeline, alt+wheel acts as the timeline zoom button; elsewhere it
                // raises the alt spacing factor by 0.1, clamped to 0..2.
                if (InTimeline)
                    timelinePlus_OnClick(null, null);
                else
                    ChangeAltDistance(MathHelper.Clamp(altSpacingFactor + .1f, 0, 2));

                return;
            }

            if (controlPressed)
            {
                // Doubles the snap divisor up to 8: 1 to 2 to 4 to 8, and 3 to 6 to 8, since 12 is
                // capped.
                ChangeSnapDivisor(Math.Min(8, beatSnapDivisor * 2));
                return;
            }

            // Shift seeks four steps at once.
            SeekLeft(ShiftPressed ? 4 : 1);
        }

        void GameBase_OnMouseWheelDown(object sender, EventArgs e)
        {
            if (controlPressed && altPressed)
            {
                // Selects the next compose tool, stopping at Spinner.
                if (CurrentMenu == Menus.Compose)
                    ChangeComposeTool((ComposeTools)Math.Min((int)ComposeTools.Spinner, (int)CurrentComposeTool + 1));

                return;
            }

            if (altPressed)
            {
                if (InTimeline)
                    timelineMinus_OnClick(null, null);
                else
                    ChangeAltDistance(MathHelper.Clamp(altSpacingFactor - .1f, 0, 2));

                return;
            }

            if (controlPressed)
            {
                // Halves the snap divisor with integer division, never below 1: 8 to 4 to 2 to 1,
                // and 6 to 3 to 1.
                ChangeSnapDivisor(Math.Max(1, beatSnapDivisor / 2));
                return;
            }

            SeekRight(ShiftPressed ? 4 : 1);
        }

        /// <summary>
        /// Seeks backwards by a beat-based step and lands on a snapped time; without beat sync it
        /// steps back 0.4 seconds per rate unit instead.
        /// </summary>
        static void SeekLeft(int rate)
        {
            float seek;
            if (AudioEngine.beatSync)
            {
                // While playing, the step is enlarged for short beats: the multiplier is 250 /
                // beat length (integer) plus one, e.g. 500 ms gives 1, 100 ms gives 3.
                if (AudioEngine.AudioState == AudioEngine.AudioStates.Playing)
                    rate *= (250 / (int)AudioEngine.beatLength) + 1;
                // When stopped the step is one snap division (500 ms at divisor 4 is 125 ms); in
                // any other state it is a whole beat.
                int sDiv = AudioEngine.AudioState == AudioEngine.AudioStates.Stopped ? beatSnapDivisor : 1;
                seek = (float)(AudioEngine.beatLength / sDiv) * rate;
                // The target is snapped by beatSnapValue, has ConfigManager.sOffset subtracted,
                // and is converted from milliseconds to the seconds seekTo takes.
                AudioEngine.seekTo((beatSnapValue(AudioEngine.Time - seek) - ConfigManager.sOffset) / 1000f);
            }
            else
            {
                seek = 0.4f * rate;
                AudioEngine.seekTo(AudioEngine.Time / 1000f - seek);
            }
        }

        /// <summary>
        /// Mirror of SeekLeft, stepping forwards by the same amounts and snapping the same way.
        /// </summary>
        static void SeekRight(int rate)
        {
            float seek;
            if (AudioEngine.beatSync)
            {
                if (AudioEngine.AudioState == AudioEngine.AudioStates.Playing)
                    rate *= (250 / (int)AudioEngine.beatLength) + 1;
                int sDiv = AudioEngine.AudioState == AudioEngine.AudioStates.Stopped ? beatSnapDivisor : 1;
                seek = ((float)(AudioEngine.beatLength / sDiv)) * rate;
                AudioEngine.seekTo((beatSnapValue(AudioEngine.Time + seek) - ConfigManager.sOffset) / 1000f);
            }
            else
            {
                seek = 0.4f * rate;
                AudioEngine.seekTo(AudioEngine.Time / 1000f + seek);
            }
        }

        /// <summary>
        /// Handles keys that repeat while held; control switches the arrows from seeking and fine
        /// rate steps to bookmark navigation and coarse rate steps.
        /// </summary>
        void Game1_OnKeyRepeat(object sender, Keys k, bool first)
        {
            if (!controlPressed)
                switch (k)
                {
                    case (Keys.Left):
                        SeekLeft(ShiftPressed ? 4 : 1);
                        break;
                    case (Keys.Right):
                        SeekRight(ShiftPressed ? 4 : 1);
                        break;
                    case (Keys.Down):
                        // Without control the rate moves by 3 per repeat, with no clamp applied
                        // here.
                        ChangeAudioRate(AudioEngine.audioRate - 3);
                        break;
                    case (Keys.Up):
                        ChangeAudioRate(AudioEngine.audioRate + 3);
                        break;
                }
            else
                switch (k)
                {
                    case (Keys.Left):
                        bookmarkPrev_OnClick(null, null);
                        break;
                    case (Keys.Right):
                        bookmarkNext_OnClick(null, null);
                        break;
                    case (Keys.Down):
                        // With control the rate moves in steps of 25, clamped to 25..100.
                        ChangeAudioRate(Math.Max(25, AudioEngine.audioRate - 25));
                        break;
                    case (Keys.Up):
                        ChangeAudioRate(Math.Min(100, AudioEngine.audioRate + 25));
                        break;
                }
        }

        /// <summary>
        /// Input passes through stages in order: alt, control, shift, then unmodified keys, then
        /// function keys and Escape, then the current menu. A case that returns consumes the key; a
        /// case that only breaks, or a key with no case, lets it reach the later stages.
        /// </summary>
        void Game1_OnKeyPressed(object sender, Keys k)
        {
            if (altPressed)
                switch (k)
                {
                    // These empty cases only leave the switch, so alt+Q and alt+R fall through to
                    // the later stages, where in compose they set new combo and grid snap.
                    case (Keys.Q):
                        {
                            break;
                        }
                    case (Keys.R):
                    {
                        break;
                    }
                    case (Keys.S):
                        Submit();
                        return;
                    case (Keys.P):
                        testLevel();
                        return;
                    case (Keys.B):
                        bookmarkDelete_OnClick(null, null);
                        return;
                    case (Keys.T):
                        // Takes the BPM from calculateBpm, truncates it to a whole number and
                        // converts it to milliseconds per beat, e.g. 120.7 becomes 120 and a 500
                        // ms beat.
                        float BPM = AudioEngine.calculateBpm();
                        AudioEngine.beatLength = 60000d / (int)BPM;
                        return;
                }

            if (controlPressed)
                switch (k)
                {
                    // Empty cases pass control+J, K, M, Q and R on to the menu stage, where they
                    // flip vertically, nudge right, snap the song in timing, set new combo, or
                    // reverse the selection.
                    case (Keys.J):
                        {
                            break;
                        }
                    case (Keys.K):
                        {
                            break;
                        }
                    case (Keys.M):
                        {
                            break;
                        }
                    case (Keys.Q):
                        {
                            break;
                        }
                    case (Keys.R):
                        {
                            break;
                        }
                    case (Keys.P):
                        TimingAdd();
                        return;
                    case (Keys.I):
                        TimingDelete();
                        return;
                    case (Keys.B):
                        bookmarkAdd_OnClick(null, null);
                        return;
                    case (Keys.N):
                        Clear();
                        return;
                    case (Keys.S):
                        SaveFile();
                        return;
                    case (Keys.O):
                        Open();
                        return;
                    case (Keys.L):
                        LoadFile();
                        return;

                    // Control with a number key sets the grid size and returns, so the compose
                    // stage never sees it as a tool change.
                    case (Keys.D1):
                        ChangeGridSize(GridSizes.Tiny);
                        return;
                    case (Keys.D2):
                        ChangeGridSize(GridSizes.Small);
                        return;
                    case (Keys.D3):
                        ChangeGridSize(GridSizes.Medium);
                        return;
                    case (Keys.D4):
                        ChangeGridSize(GridSizes.Large);
                        return;
                }

            if (ShiftPressed)
                switch (k)
                {
                    // Shift with a number key sets the snap divisor directly; 5 and 7 have no case
                    // and fall through to the later stages.
                    case (Keys.D1):
                        ChangeSnapDivisor(1);
                        return;
                    case (Keys.D2):
                        ChangeSnapDivisor(2);
                        return;
                    case (Keys.D3):
                        ChangeSnapDivisor(3);
                        return;
                    case (Keys.D4):
                        ChangeSnapDivisor(4);
                        return;
                    case (Keys.D6):
                        ChangeSnapDivisor(6);
                        return;
                    case (Keys.D8):
                        ChangeSnapDivisor(8);
                        return;
                }

            if (!controlPressed)
            {
                // Cycles the snap divisor by doubling modulo 15, so 1, 2, 4 and 8 repeat, since 16
                // % 15 = 1.
                if (k == Keys.M)
                    ChangeSnapDivisor((beatSnapDivisor * 2) % 15);

                if (k == Keys.H)
                    ToggleHelp();
                if (k == Keys.X)
                    AudioEngine.Play();
                // V jumps to the end time of the last entry in the object list, or near the end of
                // the audio when there are no objects.
                if (k == Keys.V)
                    if (HitObjectManager.hitObjects.Count > 0)
                        AudioEngine.seekTo((float)HitObjectManager.hitObjects[HitObjectManager.hitObjects.Count - 1].EndTime / 1000);
                    else
                        AudioEngine.seekTo((float)Math.Max(0, AudioEngine.audioLength - 5));
                if (k == Keys.C || k == Keys.Space)
                    Pause();
                // G doubles the grid size value and wraps to Tiny once doubling would exceed
                // Large.
                if (k == Keys.G)
                    ChangeGridSize(gridSize * 2 <= (int)GridSizes.Large ? gridSize * 2 : (int)GridSizes.Tiny);
            }
            switch (k)
            {
                case Keys.F1:
                    LoadMenu(Menus.Compose);
                    break;
                case Keys.F2:
                    LoadMenu(Menus.Design);
                    break;
                case Keys.F3:
                    LoadMenu(Menus.Timing);
                    break;
                case Keys.F4:
                    ShowSongSetup();
                    break;
                case Keys.F5:
                    testLevel();
                    break;
                // Escape first cancels a slider still being placed, then a spinner being placed,
                // and only exits the editor when neither is pending.
                case Keys.Escape:
                    if (sliderPlacementCircle != null)
                    {
                        HitObjectManager.Remove(sliderPlacementCircle, true);
                        sliderPlacementCircle = null;
                    }
                    else if (spinnerPlacementCircle != null)
                    {
                        HitObjectManager.Remove(spinnerPlacementCircle, true);
                        spinnerPlacementCircle = null;
                    }
                    else
                    {
                        Exit();
                    }
                    break;
            }

            switch (CurrentMenu)
            {
                case Menus.Compose:
                    switch (k)
                    {
                        case (Keys.Delete):
                            DeleteSelection();
                            break;
                        case (Keys.D1):
                            ChangeComposeTool(ComposeTools.Select);
                            break;
                        case (Keys.D2):
                            ChangeComposeTool(ComposeTools.Normal);
                            break;
                        case (Keys.D3):
                            ChangeComposeTool(ComposeTools.Slider);
                            break;
                        case (Keys.D4):
                            ChangeComposeTool(ComposeTools.Spinner);
                            break;
                        case (Keys.Q):
                            ChangeSoundAddition(SoundAdditions.NewCombo);
                            break;
                        case (Keys.W):
                            ChangeSoundAddition(SoundAdditions.Whistle);
                            break;
                        case (Keys.E):
                            ChangeSoundAddition(SoundAdditions.Finish);
                            break;
                        case (Keys.R):
                            // Control+R reverses the selection; plain R toggles grid snap.
                            if (controlPressed)
                                ReverseSelection();
                            else
                                ChangeSoundAddition(SoundAdditions.GridSnap);
                            break;
                        case (Keys.T):
                            break;
                        case (Keys.Y):
                            if (controlPressed)
                                Redo();
                            break;
                        case (Keys.U):
                            break;
                        case (Keys.I):
                            break;
                        case (Keys.O):
                            break;
                        case (Keys.P):
                            break;
                        case (Keys.A):
                            if (controlPressed)
                                SelectAll();
                            break;
                        case (Keys.S):
                            break;
                        case (Keys.D):
                            // Control+D clones the selection; plain D toggles distance snap.
                            if (controlPressed)
                                CloneSelection();
                            else
                                ChangeSoundAddition(SoundAdditions.DistSnap);
                            break;
                        case (Keys.F):
                            break;
                        case (Keys.G):
                            break;
                        case (Keys.H):
                            if (controlPressed)
                                FlipSelectionHorizontal();
                            break;
                        case (Keys.J):
                            if (controlPressed)
                                FlipSelectionVertical();
                            else
                                NudgeLeft();
                            break;
                        case (Keys.K):
                            NudgeRight();
                            break;
                        case (Keys.L):
                            break;
                        case (Keys.OemComma):
                            if (controlPressed)
                                RotateSelectionAnticlockwise();
                            break;
                        case (Keys.OemPeriod):
                            if (controlPressed)
                                RotateSelectionClockwise();
                            break;
                        case (Keys.Z):
                            // Control+Z cancels an unfinished slider placement in place of
                            // undoing, so the half-placed slider is not left in the object list.
                            if (controlPressed)
                                if (sliderPlacementCircle != null)
                                {
                                    HitObjectManager.Remove(sliderPlacementCircle, true);
                                    sliderPlacementCircle = null;
                                }
                                else
                                    Undo();
                            break;
                        case (Keys.X):
                            if (controlPressed)
                                CutSelection();
                            break;
                        case (Keys.C):
                            if (controlPressed)
                                CopySelection();
                            break;
                        case (Keys.V):
                            if (controlPressed)
                                PasteSelection();
                            break;
                        case (Keys.B):
                            break;
                        case (Keys.N):
                            break;
                        case (Keys.M):
                            break;
                    }
                    break;
                case Menus.Timing:
                    // In the timing menu, control+M snaps the song and plain L calls
                    // beatShiftCircle with a zero shift.
                    if (k == Keys.M && controlPressed)
                        beatSnapSong();

                    if (k == Keys.L && !controlPressed)
                        beatShiftCircle(0);

                    if (k == Keys.B && controlPressed)
                        TimingResetAll();
                    break;
                case Menus.Design:
                    switch (k)
                    {
                        case (Keys.I):
                            InsertBackground();
                            break;
                        case (Keys.R):
                            ChangeSoundAddition(SoundAdditions.GridSnap);
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Starts a play test from the current time after saving the beatmap; with no objects
        /// nothing happens.
        /// </summary>
        internal void testLevel()
        {
            if (HitObjectManager.hitObjects.Count == 0)
                return;

            if (AudioEngine.AudioState == AudioEngine.AudioStates.Playing)
                Pause();

            // The cursor preview object is removed before saving so it is not written as part of
            // the map.
            if (mouseCircle != null)
                HitObjectManager.Remove(mouseCircle, false);

            GameBase.TestMode = true;
            GameBase.TestTime = AudioEngine.Time;

            // If no object starts after the current time, testing starts from time 0 in its place.
            if (HitObjectManager.hitObjects.FindAll(h => h.StartTime > AudioEngine.Time).Count == 0)
                GameBase.TestTime = 0;

            // MenuActive is set only for the duration of the save.
            GameBase.MenuActive = true;
            bool saved = HitObjectManager.SaveFile(true, false, false);
            GameBase.MenuActive = false;
            // Play mode is entered only after a successful save; on failure TestMode is reset so
            // the editor does not stay flagged as testing.
            if (saved)
                GameBase.Instance.ChangeMode(GameStates.Play);
            else
                GameBase.TestMode = false;
        }

        /// <summary>
        /// Requires a selection; the undo snapshot is taken before the shift so a single undo
        /// reverts the nudge.
        /// </summary>
        internal void NudgeLeft()
        {
            if (selectedObjects.Count == 0)
                return;

            UndoPush();
            beatShiftCircle(-1);
        }

        internal void NudgeRight()
        {
            if (selectedObjects.Count == 0)
                return;

            UndoPush();
            beatShiftCircle(1);
        }

        /// <summary>
        /// Must be called before an edit. BreakTimeFix runs and the cursor preview object is
        /// removed first, so neither a stale break nor the preview ends up in the snapshot.
        /// </summary>
        void UndoPush()
        {
            BreakTimeFix();
            if (mouseCircle != null)
                HitObjectManager.Remove(mouseCircle, true);

            // The oldest entry is dropped only when more than 20 exist before the add, so the list
            // tops out at 21 snapshots.
            if (HistoryBackward.Count > 20)
                HistoryBackward.RemoveAt(0);

            HistoryBackward.Add(new UndoState(HitObjectManager.Clone()));

            // Any new edit discards the redo stack, which also disables the redo menu item.
            RedoClear();
            GameBase.EditorControl.menuItemRedo.Enabled = false;
            GameBase.EditorControl.menuItemUndo.Enabled = true;
        }

        /// <summary>
        /// Removes the newest backward snapshot, which is the list's last element; does nothing
        /// when the list is empty.
        /// </summary>
        void UndoPop()
        {
            if (HistoryBackward.Count > 0)
                HistoryBackward.RemoveAt(HistoryBackward.Count - 1);
        }

        void HistoryClear()
        {
            HistoryBackward.Clear();
            HistoryForward.Clear();
            GameBase.EditorControl.menuItemRedo.Enabled = false;
            GameBase.EditorControl.menuItemUndo.Enabled = false;
        }

        /// <summary>
        /// Saves the current objects on the redo stack, loads the newest backward snapshot, then
        /// drops it; order matters because the snapshot is read before UndoPop removes it.
        /// </summary>
        internal void Undo()
        {
            BreakTimeFix();
            if (HistoryBackward.Count > 0)
            {
                if (mouseCircle != null)
                    HitObjectManager.Remove(mouseCircle, true);

                HistoryForward.Push(new UndoState(HitObjectManager.hitObjects));
                HitObjectManager.LoadObjects(HistoryBackward[HistoryBackward.Count - 1].objects);
                UndoPop();
                selectedObjects.Clear();
                // Selection is rebuilt from each restored object's Selected flag, so
                // selectedObjects refers to the loaded objects and not the replaced ones.
                foreach (HitObject h in HitObjectManager.hitObjects)
                    if (h.Selected)
                        selectedObjects.Add(h);

                // Slider state is refreshed after loading so restored sliders reflect their
                // restored data.
                HitObjectManager.UpdateSliders();

                if (HistoryBackward.Count == 0)
                    GameBase.EditorControl.menuItemUndo.Enabled = false;

                GameBase.EditorControl.menuItemRedo.Enabled = true;
            }
        }

        /// <summary>
        /// Mirror of Undo: the current objects go onto the backward list and the top of the redo
        /// stack is popped and loaded, with the selection and sliders rebuilt the same way.
        /// </summary>
        internal void Redo()
        {
            BreakTimeFix();
            if (HistoryForward.Count > 0)
            {
                if (mouseCircle != null)
                    HitObjectManager.Remove(mouseCircle, true);

                HistoryBackward.Add(new UndoState(HitObjectManager.hitObjects));
                HitObjectManager.LoadObjects(HistoryForward.Pop().objects);
                selectedObjects.Clear();
                foreach (HitObject h in HitObjectManager.hitObjects)
                    if (h.Selected)
                        selectedObjects.Add(h);

                HitObjectManager.UpdateSliders();

                if (HistoryForward.Count == 0)
                    GameBase.EditorControl.menuItemRedo.Enabled = false;

                GameBase.EditorControl.menuItemUndo.Enabled = true;
            }
        }

        internal void RedoClear()
        {
            HistoryForward.Clear();
        }

        /// <summary>
        /// Shows the metadata dialog modally, with MenuActive set while it is open, then refreshes
        /// HitObjectManager's static values so edits made in the dialog take effect.
        /// </summary>
        internal void ShowSongSetup()
        {
            GameBase.MenuActive = true;
            MetadataEntry f = new MetadataEntry();
            f.ShowDialog(GameBase.Form);
            GameBase.MenuActive = false;
            HitObjectManager.UpdateStaticVars();
        }

        /// <summary>
        /// Forwards to the Exit overload with true.
        /// </summary>
        internal void Exit()
        {
            Exit(true);
        }
    }
}
