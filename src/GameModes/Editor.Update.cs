/*
 * Runs each frame of the editor. It reads modifier keys to switch grid and distance snapping, then
 * works out the snapped cursor point snapX/snapY. Next it applies the current drag: a slider curve
 * point, a timeline shift, resize or selection, or a gamefield move or box selection. After that
 * it refreshes hover state, the preview object under the cursor, the sound-addition toggles, the
 * bookmark buttons and the timing metronome. The order matters: distance snapping runs before grid
 * rounding, and both finish before any drag or placement reads snapX/snapY. The preview
 * mouseCircle is removed early in each frame and added again only where placement still needs it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Un4seen.Bass;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Configuration;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Audio;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace osu.GameModes
{
    partial class Editor : DrawableGameComponent
    {
        /// <summary>
        /// The drag mode, stored in DragCaptured and related flags, is set elsewhere when a drag
        /// begins. Here those flags are only cleared when no drag is active, and then acted on
        /// while it lasts.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Modifier states are read again each frame. Either the left or the right key counts.
            controlPressed = GameBase.keyboard.IsKeyDown(Keys.LeftControl) || GameBase.keyboard.IsKeyDown(Keys.RightControl);
            altPressed = GameBase.keyboard.IsKeyDown(Keys.LeftAlt) || GameBase.keyboard.IsKeyDown(Keys.RightAlt);
            ShiftPressed = GameBase.keyboard.IsKeyDown(Keys.LeftShift) || GameBase.keyboard.IsKeyDown(Keys.RightShift);

            // ChangeSoundAddition(GridSnap) is called once when Shift goes down and once when it
            // is released. gridSnapOverride records which edge was last seen, so the call is not
            // repeated on every frame the key is held.
            if (ShiftPressed)
            {
                if (!gridSnapOverride)
                {
                    ChangeSoundAddition(SoundAdditions.GridSnap);
                    gridSnapOverride = true;
                }
            }
            else
            {
                if (gridSnapOverride)
                {
                    ChangeSoundAddition(SoundAdditions.GridSnap);
                    gridSnapOverride = false;
                }
            }

            // Holding Alt does more than the DistSnap call. The beat divisor slider is relabelled
            // and given a 0 to 2 range for distance spacing, and the current spacing factor is
            // applied again. On release the slider goes back to the 1 to 8 divisor range, and the
            // current divisor is applied again.
            if (altPressed)
            {
                if (!distSnapOverride)
                {
                    ChangeSoundAddition(SoundAdditions.DistSnap);

                    sliderBarTitle.Text = "Distance spacing:";
                    beatDivisorSlider.min = 0;
                    beatDivisorSlider.max = 2;
                    ChangeAltDistance(altSpacingFactor);

                    distSnapOverride = true;
                }
            }
            else
            {
                if (distSnapOverride)
                {
                    ChangeSoundAddition(SoundAdditions.DistSnap);

                    sliderBarTitle.Text = "Beat snap divisor:";
                    beatDivisorSlider.min = 1;
                    beatDivisorSlider.max = 8;
                    ChangeSnapDivisor(beatSnapDivisor);

                    distSnapOverride = false;
                }
            }

            eventManager.Update();

            // The preview from the last frame is removed here. Otherwise the scans of
            // HitObjectManager.hitObjects below, such as the previous-object search and
            // FindObjectAt, would see it.
            if (mouseCircle != null)
            {
                HitObjectManager.Remove(mouseCircle, false);
            }
            UpdateTimeline();

            int MouseGameX = GameBase.DisplayToGamefieldX(GameBase.MousePoint.X);
            int MouseGameY = GameBase.DisplayToGamefieldY(GameBase.MousePoint.Y);
            Vector2 MousePos = GameBase.MousePosition;
            Vector2 realMousePos = new Vector2(MouseGameX, MouseGameY);
            // The snap point starts as the raw gamefield cursor. The distance and grid steps below
            // may move it.
            snapX = MouseGameX;
            snapY = MouseGameY;

            bool distSnapHandled = false;
            // Distance snapping applies only while dragging or while a preview exists, with
            // DistSnap on and no slider being placed. When a slider curve point is being dragged,
            // it applies only to the start point (index 0). Other curve points are not
            // distance-snapped.
            if (IsDragging || mouseCircle != null)
            {
                if (soundAdditionStatus[SoundAdditions.DistSnap] && sliderPlacementCircle == null)
                {
                    if (selectedSlider == null || selectedSliderIndex < 1)
                    {
                        distSnapHandled = true;

                        // The reference time is the first selected object's start if there is a
                        // selection. Otherwise it is the current audio time.
                        int CurrentTime = AudioEngine.Time;
                        if (selectedObjects.Count > 0)
                        {
                            CurrentTime = selectedObjects[0].StartTime;
                        }

                        Vector2 prevObjectPos = Vector2.Zero;
                        int prevObjectTime = -1;
                        // The walk stops at the first object that ends at or after the reference
                        // time. It keeps the end position and end time of the last non-spinner
                        // object before that point, so the result depends on the list being in
                        // time order.
                        foreach(HitObject h in HitObjectManager.hitObjects)
                        {
                            if (h.EndTime >= CurrentTime) break;
                            if ((h.Type & HitObjectType.Spinner) > 0) continue;
                            prevObjectPos = h.EndPosition;
                            prevObjectTime = h.EndTime;
                        }

                        // A time of -1 means no earlier object was found, so the cursor position
                        // stays as it is.
                        if (prevObjectTime >= 0)
                        {
                            Vector2 direction = Vector2.Normalize(new Vector2(snapX, snapY) - prevObjectPos);
                            // The snap point lies along the line from the previous end toward the
                            // cursor. Its distance is the slider velocity times the spacing factor
                            // times the time gap in seconds. A velocity of 140, a factor of 1 and
                            // a 500 ms gap put it 70 units from the previous end.
                            Vector2 idealPos = prevObjectPos + direction * (((float)HitObjectManager.SliderVelocityAt(CurrentTime)) * altSpacingFactor * (CurrentTime - prevObjectTime) / 1000f);

                            // If the ideal point falls outside the default gamefield, the raw
                            // cursor is kept and the fifth sound-addition sprite fades to red.
                            if (idealPos.X >= 0 && idealPos.X < GameBase.GamefieldDefaultWidth && idealPos.Y >= 0 && idealPos.Y < GameBase.GamefieldDefaultHeight)
                            {
                                snapX = (int)idealPos.X;
                                snapY = (int)idealPos.Y;

                                // The fade back to white starts only while the sprite is red. This
                                // avoids restarting the same fade on every frame.
                                if (soundAdditionSprites[4].StartColour == Color.Red)
                                    soundAdditionSprites[4].FadeColour(Color.White, 100);
                            }
                            else soundAdditionSprites[4].FadeColour(Color.Red, 100);
                        }
                    }
                }
            }

            // The red tint is also cleared on frames where distance snapping was not attempted.
            if (!distSnapHandled && soundAdditionSprites[4].StartColour == Color.Red)
            {
                soundAdditionSprites[4].FadeColour(Color.White, 100);
            }

            if (soundAdditionStatus[SoundAdditions.GridSnap])
            {
                // Each coordinate is rounded to the nearest grid multiple, and exact halves round
                // down. With grid 16, x 25 has remainder 9, which is above 8, so it becomes 32. x
                // 24 has remainder 8, which is not above 8, so it becomes 16.
                snapX = snapX / gridSize + (snapX % gridSize > gridSize / 2 ? 1 : 0);
                snapY = snapY / gridSize + (snapY % gridSize > gridSize / 2 ? 1 : 0);
                snapX *= gridSize;
                snapY *= gridSize;
            }

            // Only timeline sprites that carry a tag are kept. The hover search below casts each
            // tag to the HitObject it belongs to.
            List<pSprite> sprites = timelineManager.spriteList.FindAll(delegate(pSprite s) { return s.Tag != null; });

            InGamefield = GameBase.IsDisplayInGamefield(MousePos);
            InTimeline = TimelineRectangle.Contains(new Point(GameBase.MousePoint.X, GameBase.MousePoint.Y));

            // With no drag active, the drag mode, the selection modes and the dragged curve-point
            // index are cleared. The hover code below may pick a new curve point, and that index
            // stays fixed through the following drag because this reset is skipped while dragging.
            if (!IsDragging)
            {
                DragCaptured = DragCapture.None;
                dragSelection = false;
                timelineDragSelect = false;
                selectedSliderIndex = -1;
            }

            // While the seekbar is held and the cursor is past either end, playback steps ten
            // seconds that way. audioTime is in seconds, as the millisecond offsets below are
            // divided by 1000. The step happens only in the first 16 ms of each 125 ms window of
            // GameBase.Time, which limits how often it repeats.
            if (DragCaptured == DragCapture.Seekbar && GameBase.Time % 125 < 16)
            {
                if (GameBase.MousePoint.X < seekbar1.Rectangle.Left)
                    AudioEngine.seekTo((float)AudioEngine.audioTime - 10);

                if (GameBase.MousePoint.X > seekbar1.Rectangle.Right)
                    AudioEngine.seekTo((float)AudioEngine.audioTime + 10);
            }

            if (DragCaptured == DragCapture.SeekbarFollow)
            {
                // The cursor's fraction across the seekbar is scaled to the song length. At 50
                // units into a 200-unit bar the seek goes to a quarter of the length. It runs
                // every frame when stopped and is throttled otherwise.
                if (GameBase.Time % 125 < 16 || AudioEngine.AudioState == AudioEngine.AudioStates.Stopped)
                    AudioEngine.seekTo((float)AudioEngine.audioLength * ((float)(GameBase.MousePoint.X - seekbarRectangle.Left) / (float)seekbarRectangle.Width));
            }

            if (CurrentMenu == Menus.Compose)
            {
                // The shared slider drives the snap divisor, rounded to a whole number, when Alt
                // is up. When Alt is down it drives the spacing factor.
                if (!altPressed)
                {
                    if (beatDivisorSlider.Visible && beatDivisorSlider.current != beatSnapDivisor)
                        ChangeSnapDivisor((int)Math.Round(beatDivisorSlider.current));
                }
                else
                {
                    if (beatDivisorSlider.Visible && beatDivisorSlider.current != altSpacingFactor)
                        ChangeAltDistance((float)beatDivisorSlider.current);
                }

                Vector2 origSliderPoint;

                // The index is at least 0 only while a curve point is being dragged, because it is
                // reset to -1 on every frame without a drag.
                if (selectedSlider != null && selectedSliderIndex >= 0)
                {
                    origSliderPoint = selectedSlider.sliderCurvePoints[selectedSliderIndex];
                    // The last point follows the snapped cursor. The first point also moves the
                    // slider's Position and its start circle. Middle points follow the raw,
                    // unsnapped cursor.
                    if (selectedSliderIndex == selectedSlider.sliderCurvePoints.Count - 1)
                    {
                        selectedSlider.sliderCurvePoints[selectedSliderIndex] = new Vector2(snapX, snapY);
                        IsDragModified = true;
                    }
                    else if (selectedSliderIndex == 0)
                    {
                        Vector2 tempPosition = new Vector2(snapX, snapY);
                        if (tempPosition != selectedSlider.Position)
                        {
                            selectedSlider.sliderCurvePoints[selectedSliderIndex] = tempPosition;
                            selectedSlider.Position = tempPosition;
                            selectedSlider.sliderStartCircle.ModifyPosition(tempPosition);
                            IsDragModified = true;
                        }
                    }
                    else
                    {
                        if (selectedSlider.sliderCurvePoints[selectedSliderIndex] != realMousePos)
                        {
                            selectedSlider.sliderCurvePoints[selectedSliderIndex] = realMousePos;
                            IsDragModified = true;
                        }
                    }

                    // The length is cleared and the curve is rebuilt from the new points. If the
                    // rebuilt length is zero, the moved point, along with the position and start
                    // circle for index 0, is put back and the curve is rebuilt again.
                    selectedSlider.sliderLength = 0;
                    selectedSlider.ForceUpdate();
                    selectedSlider.Update();

                    if (selectedSlider.sliderLength == 0)
                    {
                        selectedSlider.sliderCurvePoints[selectedSliderIndex] = origSliderPoint;
                        if (selectedSliderIndex == 0)
                        {
                            selectedSlider.Position = origSliderPoint;
                            selectedSlider.sliderStartCircle.ModifyPosition(origSliderPoint);
                        }
                        selectedSlider.sliderLength = 0;
                        selectedSlider.ForceUpdate();
                    }
                }
                else if (DragCaptured == DragCapture.Timeline)
                {
                    timelineDrag2 = TimelinePosToTime(GameBase.MousePoint.X);


                    // While audio is not playing, dragging beyond the visible timeline scrolls it
                    // by the overshoot. The overshoot is in milliseconds and is divided by 1000
                    // for audioTime. A drag 200 ms past the right bound seeks 0.2 s forward on
                    // that frame.
                    if (AudioEngine.AudioState != AudioEngine.AudioStates.Playing)
                    {
                        float offset = 0;
                        if (timelineDrag2 < TimelineLeftBound)
                        {
                            offset = timelineDrag2 - TimelineLeftBound;
                        }
                        else if (timelineDrag2 > TimelineRightBound)
                        {
                            offset = timelineDrag2 - TimelineRightBound;
                        }

                        if (offset != 0)
                            AudioEngine.seekTo((float)AudioEngine.audioTime + offset / 1000f);
                    }

                    // Resizing a slider changes its repeat count to match the dragged time.
                    // Resizing a spinner sets its end to the beat-snapped time.
                    if (hoveredResizeMode)
                    {
                        if ((hoveredObject.Type & HitObjectType.Slider) > 0)
                        {
                            ((Slider)(hoveredObject)).AdjustRepeats(timelineDrag2);
                        }
                        else if ((hoveredObject.Type & HitObjectType.Spinner) > 0)
                        {
                            hoveredObject.EndTime = beatSnapValue(timelineDrag2);
                        }
                        IsDragModified = true;
                        hoveredObject.Update();
                    }
                    else if (timelineDragSelect)
                    {
                        // The drag end is clamped to the visible range. An object is selected if
                        // its start or end lies between the two drag times, in either order. All
                        // other objects are deselected on each frame.
                        int finalTime = Math.Min(Math.Max(TimelineLeftBound, timelineDrag2), TimelineRightBound);
                        for (int i = 0; i < HitObjectManager.hitObjects.Count; i++)
                        {
                            HitObject h = HitObjectManager.hitObjects[i];
                            if ((h.StartTime >= timelineDrag1 && h.StartTime <= finalTime) ||
                                (h.StartTime <= timelineDrag1 && h.StartTime >= finalTime) ||
                                (h.EndTime >= timelineDrag1 && h.EndTime <= finalTime) ||
                                (h.EndTime <= timelineDrag1 && h.EndTime >= finalTime))
                            {
                                Select(h);
                            }
                            else Deselect(h);
                        }
                    }
                    else if (selectedObjects.Count > 0 && hoveredObject != null)
                    {
                        int targetTime = TimelinePosToTime(GameBase.MousePoint.X);
                        if (!ShiftPressed)
                            targetTime = beatSnapValue(targetTime - dragStartTimeOffset);
                        else
                            targetTime -= dragStartTimeOffset;

                        int timeDiff = targetTime - hoveredObject.StartTime;
                        bool canTimeShift = true;
                        // The move is all or nothing. If any object would start before 0 or at or
                        // after the song length (seconds times 1000), no object moves.
                        for (int i = 0; i < selectedObjects.Count; i++)
                        {
                            HitObject h = selectedObjects[i];
                            if (h.StartTime + timeDiff < 0 || h.StartTime + timeDiff >= AudioEngine.audioLength * 1000)
                            {
                                canTimeShift = false;
                                break;
                            }
                        }
                        if (canTimeShift)
                        {
                            IsDragModified = true;
                            for (int i = 0; i < selectedObjects.Count; i++)
                            {
                                HitObject h = selectedObjects[i];
                                h.ModifyTime(h.StartTime + timeDiff);
                            }
                        }
                    }
                    else
                    {
                        // A drag on empty timeline starts a box selection. It anchors at the
                        // cursor time and clears the current selection.
                        timelineDrag1 = TimelinePosToTime(GameBase.MousePoint.X);
                        timelineDrag2 = timelineDrag1;
                        SelectNone();
                        timelineDragSelect = true;
                    }
                }
                else if (DragCaptured == DragCapture.Gamefield && CurrentComposeTool == ComposeTools.Select)
                {
                    if (dragSelection)
                    {
                        DragPoint2 = MousePos;
                        // The box is built in display coordinates. Each visible object's position
                        // is converted to display space before it is tested.
                        Rectangle dragTemp = new Rectangle((int)Math.Min(DragPoint1.X, DragPoint2.X), (int)Math.Min(DragPoint1.Y, DragPoint2.Y), (int)(Math.Abs(DragPoint2.X - DragPoint1.X)), (int)(Math.Abs(DragPoint2.Y - DragPoint1.Y)));
                        List<HitObject> targets = HitObjectManager.hitObjects.FindAll(delegate(HitObject h) { return h.IsVisible; });
                        foreach (HitObject h in targets)
                        {
                            if (dragTemp.Contains(GameBase.GamefieldToDisplayX((int)h.Position.X), GameBase.GamefieldToDisplayY((int)h.Position.Y)))
                            {
                                Select(h);
                            }
                            else Deselect(h);
                        }
                        // An empty box selection turns off the whistle, finish and new combo
                        // toggles.
                        if (selectedObjects.Count == 0)
                        {
                            ChangeSoundAddition(SoundAdditions.Whistle, false);
                            ChangeSoundAddition(SoundAdditions.Finish, false);
                            ChangeSoundAddition(SoundAdditions.NewCombo, false);
                        }
                    }
                    else if (selectedObjects.Count > 0)
                    {
                        if (hoveredObject != null && selectedObjects.Count > 0)
                        {
                            bool canPositionShift = true;

                            // With DistSnap on, the target is the snapped point computed above.
                            // Otherwise it is the cursor minus the grab offset, rounded to the
                            // grid when GridSnap is on. In that case the grab offset is removed
                            // before rounding, not after.
                            int tempHitX = snapX;
                            int tempHitY = snapY;
                            if (!soundAdditionStatus[SoundAdditions.DistSnap])
                            {
                                if (soundAdditionStatus[SoundAdditions.GridSnap])
                                {
                                    tempHitX = (MouseGameX - (int)dragStartPosOffset.X) / gridSize + ((MouseGameX - (int)dragStartPosOffset.X) % gridSize > gridSize / 2 ? 1 : 0);
                                    tempHitY = (MouseGameY - (int)dragStartPosOffset.Y) / gridSize + ((MouseGameY - (int)dragStartPosOffset.Y) % gridSize > gridSize / 2 ? 1 : 0);
                                    tempHitX *= gridSize;
                                    tempHitY *= gridSize;
                                }
                                else
                                {
                                    tempHitX = MouseGameX - (int)dragStartPosOffset.X;
                                    tempHitY = MouseGameY - (int)dragStartPosOffset.Y;
                                }
                            }
                            int posShiftDiffX = tempHitX - (int)hoveredObject.Position.X;
                            int posShiftDiffY = tempHitY - (int)hoveredObject.Position.Y;
                            // Both the start (Position) and end (Position2) of every selected
                            // object are checked. If any would leave the gamefield, the move is
                            // skipped for all of them.
                            foreach (HitObject h in selectedObjects)
                            {
                                if (!GameBase.IsInGamefield(new Vector2(h.Position.X + posShiftDiffX, h.Position.Y + posShiftDiffY)) ||
                                    !GameBase.IsInGamefield(new Vector2(h.Position2.X + posShiftDiffX, h.Position2.Y + posShiftDiffY)))
                                {
                                    canPositionShift = false;
                                    break;
                                }
                            }
                            if (canPositionShift)
                            {
                                IsDragModified = true;
                                foreach (HitObject h in selectedObjects)
                                {
                                    h.ModifyPosition(new Vector2(h.Position.X + posShiftDiffX, h.Position.Y + posShiftDiffY));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Dragging from empty gamefield with nothing selected starts a box
                        // selection, with both corners at the cursor.
                        dragSelection = true;
                        SelectNone();
                        DragPoint1 = MousePos;
                        DragPoint2 = MousePos;
                    }
                }
            }

            Event newHoveredEvent = null;
            if (!IsDragging)
            {
                if (selectedSlider != null)
                {
                    // The first curve point within 4 gamefield units of the cursor becomes the
                    // point to drag.
                    for (int s = 0; s < selectedSlider.sliderCurvePoints.Count; s++)
                    {
                        if (Vector2.Distance(realMousePos, selectedSlider.sliderCurvePoints[s]) < 4)
                        {
                            selectedSliderIndex = s;
                            break;
                        }
                    }
                }
                else selectedSliderIndex = -1;

                //Check for hovered events
                newHoveredEvent = null;
                if (InTimeline)
                {
                    // On the timeline, the first break whose span strictly contains the cursor
                    // time becomes the hovered event.
                    for (int i = 0; i < eventManager.eventBreaks.Count; i++)
                    {
                        EventBreak ev = eventManager.eventBreaks[i];
                        if (TimelinePosToTime(GameBase.MousePoint.X) > ev.StartTime && TimelinePosToTime(GameBase.MousePoint.X) < ev.EndTime)
                        {
                            newHoveredEvent = ev;
                            break;
                        }
                    }
                }
                hoveredEvent = newHoveredEvent;
                

                HitObject newHoveredObject = null;
                // Selected objects are checked first. An object is hovered if the cursor is within
                // one radius of its position or of the start point of any smoothed curve line, for
                // visible sliders.
                for (int i = 0; i < selectedObjects.Count; i++)
                {
                    HitObject h = selectedObjects[i];
                    if (Vector2.Distance(GameBase.DisplayToGamefield(MousePos), h.Position) < HitObjectManager.HitObjectRadius)
                    {
                        newHoveredObject = h;
                    }
                    if ((h.Type & HitObjectType.Slider) > 0 && h.IsVisible)
                    {
                        foreach (Line l in ((Slider)h).sliderCurveSmoothLines)
                        {
                            if (Vector2.Distance(GameBase.DisplayToGamefield(MousePos), l.p1) < HitObjectManager.HitObjectRadius)
                            {
                                newHoveredObject = h;
                                break;
                            }
                        }
                    }
                    if (newHoveredObject != null) break;
                }
                // If no selected object is hovered, the select tool searches all objects at 80% of
                // the radius around the raw cursor. The placement tools search for circles around
                // the snapped point.
                if (newHoveredObject == null)
                {
                    if (CurrentMenu == Menus.Compose && CurrentComposeTool == ComposeTools.Select)
                        newHoveredObject = HitObjectManager.FindObjectAt(MouseGameX, MouseGameY, HitObjectManager.HitObjectRadius * 0.8f);
                    else if (CurrentMenu == Menus.Compose)
                        newHoveredObject = HitObjectManager.FindCircleAt(snapX, snapY, false, true, HitObjectManager.HitObjectRadius * 0.8f);
                }

                bool addCircleForResizing = false;
                if (newHoveredObject == null && sliderPlacementCircle == null)
                {
                    // Timeline sprites are matched if the cursor is within a fifth of their drawn
                    // width. The nearest match wins, but a selected object wins at once. A cursor
                    // time inside an object's span on the timeline also matches, whatever the
                    // distance.
                    double distance = 1000;
                    for (int s = 0; s < sprites.Count; s++)
                    {
                        pSprite spr = sprites[s];
                        double distTemp = Vector2.Distance(MousePos, spr.CurrentPosition * GameBase.WindowRatio + new Vector2(0, GameBase.WindowVOffset));
                        HitObject o = (HitObject)spr.Tag;
                        bool isInside = TimelinePosToTime(GameBase.MousePoint.X) > o.StartTime && TimelinePosToTime(GameBase.MousePoint.X) < o.EndTime && InTimeline;
                        bool isSelected = selectedObjects.Contains(o);
                        if ((distTemp < spr.DrawWidth * spr.CurrentScale * GameBase.WindowRatio / 5 && (distTemp < distance || isSelected)) || isInside)
                        {
                            addCircleForResizing = true;
                            distance = distTemp;
                            newHoveredObject = o;
                            if (isSelected) break;
                        }
                    }
                }
                // The resize cursor appears when the hover came from the timeline, the object is
                // not a Normal circle, and the cursor is within 6 pixels of the object's end on
                // the timeline.
                if (addCircleForResizing && (newHoveredObject.Type & HitObjectType.Normal) == 0 && Math.Abs(GameBase.MousePoint.X - TimeToTimelinePos(newHoveredObject.EndTime)) < 6)
                {
                    GameBase.ChangeCursor(Cursors.SizeWE);
                    hoveredResizeMode = true;
                }
                else if (InGamefield && CurrentMenu == Menus.Compose && CurrentComposeTool != ComposeTools.Select)
                    GameBase.ChangeCursor(Cursors.Cross);
                else
                {
                    GameBase.ChangeCursor();
                    hoveredResizeMode = false;
                }

                hoveredObject = newHoveredObject;

                if (CurrentMenu == Menus.Compose && CurrentComposeTool == ComposeTools.Spinner && spinnerPlacementCircle == null && InGamefield)
                {
                    // The spinner preview spans 2 ms around the current time and is drawn at 0.4
                    // scale. Transformations on sprites with a top-left origin are cleared. It is
                    // marked as hit and sounded before it is added.
                    mouseCircle = new Spinner(AudioEngine.Time - 1, AudioEngine.Time + 1, soundAdditionSoundType);
                    for (int i = 0; i < mouseCircle.Sprites.Length; i++)
                    {
                        pSprite p = mouseCircle.Sprites[i];
                        p.CurrentScale = 0.4f;
                        if (p.OriginType == OriginTypes.TopLeft)
                            p.Transformations.Clear();
                    }
                    mouseCircle.IsHit = true;
                    mouseCircle.Sounded = true;
                    HitObjectManager.Add(mouseCircle, false);
                }
                else
                {
                    if (CurrentMenu == Menus.Compose && (CurrentComposeTool == ComposeTools.Normal || (CurrentComposeTool == ComposeTools.Slider && sliderPlacementCircle == null)))
                    {
                        if (InGamefield)
                        {
                            // Over a hovered object, the preview snaps onto its start if the
                            // cursor is within a radius of it. Otherwise it snaps onto its end
                            // point (Position2).
                            if (hoveredObject != null)
                            {
                                if (Vector2.Distance(realMousePos, hoveredObject.Position) < HitObjectManager.HitObjectRadius)
                                {
                                    snapX = (int)hoveredObject.Position.X;
                                    snapY = (int)hoveredObject.Position.Y;
                                }
                                else
                                {
                                    snapX = (int)hoveredObject.Position2.X;
                                    snapY = (int)hoveredObject.Position2.Y;
                                }
                            }

                            // The preview sits 1 ms before the current time, and the list is
                            // sorted again after it is added.
                            mouseCircle = new HitCircle(snapX, snapY, AudioEngine.Time - 1, soundAdditionStatus[SoundAdditions.NewCombo]);
                            mouseCircle.IsHit = true;
                            mouseCircle.Sounded = true;

                            HitObjectManager.Add(mouseCircle, false);
                            HitObjectManager.Sort(false);
                        }
                        else
                        {
                            if (mouseCircle != null)
                            {
                                // The preview was already removed at the start of the frame. Here
                                // the list is re-sorted and the reference is dropped, so no
                                // preview appears outside the gamefield.
                                HitObjectManager.Sort(false);
                                mouseCircle = null;
                            }
                        }
                    }
                    else if (mouseCircle != null)
                    {
                        HitObjectManager.Sort(false);
                        mouseCircle = null;
                    }
                }
            }
            if (selectedObjects.Count > 0)
            {
                // The selection is cleared, and the three toggles turned off, outside the Compose
                // menu. It is also cleared when a placement tool is used in the gamefield without
                // a timeline drag.
                if (CurrentMenu != Menus.Compose || ((DragCaptured != DragCapture.Timeline) && CurrentComposeTool != ComposeTools.Select && InGamefield))
                {
                    ChangeSoundAddition(SoundAdditions.Whistle, false);
                    ChangeSoundAddition(SoundAdditions.Finish, false);
                    ChangeSoundAddition(SoundAdditions.NewCombo, false);
                    SelectNone();
                }
                else
                {
                    // A toggle shows on only if every selected object has that flag. With two
                    // objects where only one has whistle, whistle shows off.
                    bool foundFinish = true;
                    bool foundWhistle = true;
                    bool foundNewCombo = true;
                    foreach (HitObject h in selectedObjects)
                    {
                        foundNewCombo &= ((h.Type & HitObjectType.NewCombo) > 0);
                        foundWhistle &= ((h.SoundType & HitObjectSoundType.Whistle) > 0);
                        foundFinish &= ((h.SoundType & HitObjectSoundType.Finish) > 0);
                    }

                    ChangeSoundAddition(SoundAdditions.Whistle, foundWhistle);
                    ChangeSoundAddition(SoundAdditions.Finish, foundFinish);
                    ChangeSoundAddition(SoundAdditions.NewCombo, foundNewCombo);
                }
            }

            // selectedSlider is a single selected slider if there is one, otherwise the slider
            // being placed, otherwise a hovered slider.
            if (selectedObjects.Count == 1 && ((selectedObjects[0].Type & HitObjectType.Slider) > 0))
                selectedSlider = (Slider)selectedObjects[0];
            else if (sliderPlacementCircle != null)
                selectedSlider = sliderPlacementCircle;
            else if (hoveredObject != null && ((hoveredObject.Type & HitObjectType.Slider) > 0))
                selectedSlider = (Slider)hoveredObject;
            else
                selectedSlider = null;

            if (CurrentMenu == Menus.Compose && CurrentComposeTool == ComposeTools.Slider && sliderPlacementCircle != null)
            {
                // The slider being placed follows the snapped cursor, and its repeats are adjusted
                // to the current audio time.
                sliderPlacementPoint = new Vector2(snapX, snapY);
                sliderPlacementCircle.AdjustRepeats2(AudioEngine.Time);
                sliderPlacementCircle.PlacePointNext(sliderPlacementPoint);
            }
            else if (CurrentMenu == Menus.Compose && CurrentComposeTool == ComposeTools.Spinner && spinnerPlacementCircle != null)
            {
                // The spinner being placed ends one beat after the snapped current time. That end
                // is never earlier than its start.
                spinnerPlacementCircle.EndTime = Math.Max(spinnerPlacementCircle.StartTime, GetCurrentSnappedTime() + (int)AudioEngine.beatLength);
            }

            // Autoplay stays on in every menu except Timing.
            HitObjectManager.AutoPlay = !(CurrentMenu == Menus.Timing);

            HitObjectManager.Update();

            // Beat index inside the bar. Before beatOffset the integer remainder is zero or
            // negative, and adding one less than the beats per bar maps it into range. For
            // example, in four beats per bar -1 becomes 2. A remainder of 0 becomes 3.
            currBeat = (int)((AudioEngine.Time - AudioEngine.beatOffset) / AudioEngine.beatLength) % (int)AudioEngine.timeSignature;
            // Math.Floor sends negative positions to the earlier beat, so -0.5 beats gives -1.
            // currBeat and currStanza use truncating casts instead.
            currBeatTotal = (int)Math.Floor((AudioEngine.Time - AudioEngine.beatOffset) / AudioEngine.beatLength);
            currStanza = (int)((AudioEngine.Time - AudioEngine.beatOffset) / AudioEngine.beatLength) / (int)AudioEngine.timeSignature;
            if ((AudioEngine.Time - AudioEngine.beatOffset) < 0)
            {
                currBeat = (int)AudioEngine.timeSignature - 1 + currBeat;
                // The bar index truncates toward zero, so it needs this decrement before the
                // offset. In four beats per bar, -1.5 beats gives 0, which then becomes -1.
                currStanza--;
            }

            if (seekbarRectangle.Contains(GameBase.MousePoint))
            {
                // The fades start only when no transformation is running, so they are not
                // restarted on every frame the cursor stays over the seekbar.
                if (seekAdd.Transformations.Count == 0)
                {
                    seekAdd.FadeIn(200);
                    seekDel.FadeIn(200);
                    seekPrev.FadeIn(200);
                    seekNext.FadeIn(200);
                    seekReset.FadeIn(200);
                }
                bookmarkMenuActive = false;
            }
            else if (!seekbarRectangle2.Contains(GameBase.MousePoint) && seekAdd.CurrentColour.A == 255)
            {
                seekAdd.FadeOut(200);
                seekDel.FadeOut(200);
                seekPrev.FadeOut(200);
                seekNext.FadeOut(200);
                seekReset.FadeOut(200);
                bookmarkMenuActive = false;
            }
            else if (seekAdd.IsVisible)
            {
                if (mouseCircle != null)
                {
                    HitObjectManager.Remove(mouseCircle, false);
                }
                bookmarkMenuActive = true;
            }
            else bookmarkMenuActive = false;

            if (CurrentMenu == Menus.Timing && AudioEngine.beatSync)
            {
                // A click plays when the total beat advanced by exactly one since the last frame,
                // or went backwards after a seek back. A jump forward of more than one beat makes
                // no click.
                if (lastMetronomeBeat == currBeatTotal - 1 || lastMetronomeBeat > currBeatTotal)
                {
                    if (AudioEngine.AudioState == AudioEngine.AudioStates.Playing && Metronome)
                    {
                        switch (AudioEngine.timeSignature)
                        {
                            case TimeSignatures.SimpleQuadruple:
                                switch (currBeat)
                                {
                                    case 0:
                                        // Beat 0 uses the high sound at full universal volume,
                                        // divided by 100 for the channel's 0 to 1 volume.
                                        Bass.BASS_ChannelSetAttribute(s_metronomeHigh, BASSAttribute.BASS_ATTRIB_VOL, AudioEngine.VolumeUniversal / 100F);
                                        Bass.BASS_ChannelPlay(s_metronomeHigh, true);
                                        break;
                                    case 2:
                                        // The third beat of four plays the low sound at 60%. At
                                        // universal volume 50 that is 30/100, or 0.3.
                                        Bass.BASS_ChannelSetAttribute(s_metronomeLow, BASSAttribute.BASS_ATTRIB_VOL, Math.Max(0, (int)(AudioEngine.VolumeUniversal * 0.6)) / 100F);
                                        Bass.BASS_ChannelPlay(s_metronomeLow, true);
                                        break;
                                    case 1:
                                    case 3:
                                        // The second and fourth beats play the low sound at 80%.
                                        // Passing true to BASS_ChannelPlay restarts the sound from
                                        // its beginning.
                                        Bass.BASS_ChannelSetAttribute(s_metronomeLow, BASSAttribute.BASS_ATTRIB_VOL, Math.Max(0, (int)(AudioEngine.VolumeUniversal * 0.8)) / 100F);
                                        Bass.BASS_ChannelPlay(s_metronomeLow, true);
                                        break;
                                }
                                break;
                            case TimeSignatures.SimpleTriple:
                                switch (currBeat)
                                {
                                    case 0:
                                        Bass.BASS_ChannelSetAttribute(s_metronomeHigh, BASSAttribute.BASS_ATTRIB_VOL, AudioEngine.VolumeUniversal / 100F);
                                        Bass.BASS_ChannelPlay(s_metronomeHigh, true);
                                        break;
                                    case 1:
                                    case 2:
                                        Bass.BASS_ChannelSetAttribute(s_metronomeLow, BASSAttribute.BASS_ATTRIB_VOL, Math.Max(0, (int)(AudioEngine.VolumeUniversal * 0.8)) / 100F);
                                        Bass.BASS_ChannelPlay(s_metronomeLow, true);
                                        break;
                                }
                                break;
                        }
                    }
                }
                // The beat is stored on every frame in Timing mode with beat sync, even when no
                // click plays, so the next comparison uses this frame's beat.
                lastMetronomeBeat = currBeatTotal;
            }

            // The time signature and beat sync are forwarded to the editor control only when the
            // active timing point changes.
            if (AudioEngine.activeTimingPoint != currTimingPoint)
            {
                currTimingPoint = AudioEngine.activeTimingPoint;
                GameBase.EditorControl.TimeSignatureChanged(AudioEngine.timeSignature);
                GameBase.EditorControl.BeatSnapChanged(AudioEngine.beatSync);
            }
        }
    }
}
