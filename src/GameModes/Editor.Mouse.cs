/*
 * Turns mouse clicks, double-clicks and drags on the editor screen into editing actions: picking a
 * menu tab, placing circles, sliders and spinners, selecting objects, deleting them and dragging
 * them. It also opens, reloads, saves and submits the beatmap and edits timing points. Click
 * handling branches first on screen area (top control strip or the rest), then on the active menu
 * and compose tool, then on the mouse button. Sliders and spinners are placed in two steps. A left
 * click creates the object and keeps it in sliderPlacementCircle or spinnerPlacementCircle, and a
 * right click finishes it through SliderPlacementEnd or SpinnerPlacementEnd. Drags push an undo
 * state when they begin, and Game1_OnEndDrag pops it again if nothing changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

namespace osu.GameModes
{
    internal partial class Editor : DrawableGameComponent
    {
        /// <summary>
        /// Sets MenuActive while the save prompt runs so the editor is marked as being in a menu.
        /// It returns false and stays in the editor when SaveFile reports failure or cancellation.
        /// The config values are written only on the successful path, after the mode change has
        /// been requested.
        /// </summary>
        internal bool Exit( bool requireConfirmation )
        {
            GameBase.MenuActive = true;

            // Takes mouseCircle out of the object list before saving, so it is not written into
            // the file.
            if ( mouseCircle != null )
                HitObjectManager.Remove( mouseCircle, false );

            if ( HitObjectManager.SaveFile( requireConfirmation, false, false ) )
            {
                GameBase.Instance.ChangeMode( GameStates.SelectEdit );
            }
            else
            {
                GameBase.MenuActive = false;
                return false;
            }
            ConfigManager.sBeatSnapDivisor = beatSnapDivisor;
            ConfigManager.sGridSize = gridSize;
            ConfigManager.sSliderCurveType = SliderCurveType;

            GameBase.MenuActive = false;

            return true;
        }

        /// <summary>
        /// Seeks playback to the first selected object, as long as the click is in the gamefield
        /// with the Select tool or anywhere in the timeline. StartTime is in milliseconds and
        /// seekTo takes seconds, so 12500 becomes 12.5.
        /// </summary>
        void Game1_OnDoubleClick( object sender, EventArgs e )
        {
            if ( bookmarkMenuActive )
                return;

            if ( selectedObjects.Count > 0 && CurrentMenu == Menus.Compose )
            {
                if ( ( InGamefield && CurrentComposeTool == ComposeTools.Select ) || InTimeline )
                    AudioEngine.seekTo( selectedObjects[0].StartTime / 1000.0f );
            }
        }

        /// <summary>
        /// Clicks in the top strip pick a menu tab or open song setup. Other clicks act only when
        /// the compose tools are shown. With the Compose menu, the left button places or selects
        /// objects. The right button runs through a chain of checks in priority order, and only the
        /// first one that matches is applied.
        /// </summary>
        void Game1_OnClick( object sender, EventArgs e )
        {
            if ( bookmarkMenuActive )
                return;

            bool lmb = GameBase.mouseLeft == ButtonState.Pressed;
            bool rmb = GameBase.mouseRight == ButtonState.Pressed;

            // ControlBox area.
            if ( GameBase.MousePoint.Y <= GameBase.WindowRatio * 16 + GameBase.WindowVOffset && GameBase.MousePoint.Y >= GameBase.WindowVOffset && GameBase.MousePoint.X <= GameBase.WindowRatio * 400 )
            {
                // The strip is 400 scaled pixels wide and split into four 100-pixel cells. X at
                // 300 scaled pixels or more is the fourth cell, which opens song setup.
                if ( GameBase.MousePoint.X / ( GameBase.WindowRatio * 100.0 ) >= 3 )
                {
                    ShowSongSetup();
                }
                else
                {
                    // The cell index plus one matches the Menus values. X at 150 scaled pixels
                    // gives 1.5 + 1 = 2.5, which the cast truncates to 2 (Design). The first cell
                    // gives Compose.
                    LoadMenu( (Menus)Math.Max( 0, GameBase.MousePoint.X / ( GameBase.WindowRatio * 100.0 ) + 1 ) );
                }
            }
            else
            {
                // Plazement.
                if ( CurrentLeftControlset == LeftControlset.ComposeTools )
                {
                    if ( lmb )
                    {
                        if ( CurrentMenu == Menus.Compose )
                        {
                            switch ( CurrentComposeTool )
                            {
                                case ComposeTools.Normal:
                                    if ( InGamefield )
                                    {
                                        // Pushes the undo state before adding, so one undo removes
                                        // the new circle.
                                        UndoPush();
                                        HitCircle newCircle = new HitCircle( new Vector2( snapX, snapY ), GetCurrentSnappedTime(), soundAdditionStatus[SoundAdditions.NewCombo], soundAdditionStatus[SoundAdditions.Whistle], soundAdditionStatus[SoundAdditions.Finish] );
                                        HitObjectManager.Add( newCircle );
                                        // New combo is a one-shot flag: once it is used on a
                                        // placed object, ChangeSoundAddition is called to switch
                                        // it back.
                                        if ( soundAdditionStatus[SoundAdditions.NewCombo] )
                                            ChangeSoundAddition( SoundAdditions.NewCombo );
                                    }
                                    break;
                                case ComposeTools.Slider:
                                    // The first left click creates the slider at the snapped
                                    // position and time. Later clicks, while the slider is still
                                    // being placed, call PlacePoint(false) on it.
                                    if ( sliderPlacementCircle == null )
                                    {
                                        if ( InGamefield )
                                        {
                                            Slider slider = new Slider( new Vector2( snapX, snapY ), GetCurrentSnappedTime(), soundAdditionStatus[SoundAdditions.NewCombo], soundAdditionSoundType, SliderCurveType );
                                            HitObjectManager.Add( slider );
                                            sliderPlacementCircle = slider;
                                            if ( soundAdditionStatus[SoundAdditions.NewCombo] )
                                                ChangeSoundAddition( SoundAdditions.NewCombo );
                                        }
                                    }
                                    else
                                    {
                                        sliderPlacementCircle.PlacePoint( false );
                                    }
                                    break;
                                case ComposeTools.Spinner:
                                    if ( InGamefield && spinnerPlacementCircle == null )
                                    {
                                        // The end time of StartTime + 1 is only a placeholder.
                                        // SpinnerPlacementEnd sets the real end on right click, or
                                        // removes the spinner.
                                        spinnerPlacementCircle = new Spinner( GetCurrentSnappedTime(), GetCurrentSnappedTime() + 1, soundAdditionSoundType );
                                        HitObjectManager.Add( spinnerPlacementCircle );
                                    }
                                    break;
                                default:
                                    break;
                            }

                            if ( CurrentComposeTool == ComposeTools.Select || InTimeline )
                            {
                                // Ctrl-click on the curve of a single selected slider inserts a
                                // new control point there. This applies only when no control point
                                // is selected and no slider is being placed. The return statements
                                // below stop the click from also changing the selection.
                                if ( controlPressed && selectedSliderIndex < 0 && sliderPlacementCircle == null && selectedObjects.Count == 1 && InGamefield && selectedObjects[0].Type.HasFlag( HitObjectType.Slider ) && controlPressed )
                                {
                                    Slider slider = (Slider)selectedObjects[0];
                                    float l = 0;
                                    Vector2 sp = Vector2.Zero;
                                    float md = 0, cp = 0;
                                    
                                    // Walks the smoothed curve segments and adds up their lengths
                                    // in l. It stops at the first segment whose start point is
                                    // within HitObjectRadius of the mouse in gamefield
                                    // coordinates, and records how far along the curve that point
                                    // lies in cp.
                                    foreach (Line sl in slider.sliderCurveSmoothLines)
                                    {
                                        float d = Vector2.Distance( GameBase.DisplayToGamefield( GameBase.MousePosition ), sl.p1 );
                                        if ( md == 0 || d < md )
                                        {
                                            if ( d < HitObjectManager.HitObjectRadius )
                                            {
                                                sp = sl.p1;
                                                cp = l;
                                                break;
                                            }
                                        }
                                        l += sl.rho;
                                    }

                                    // A zero sp means no segment start was close enough, so the
                                    // click falls through to normal selection handling.
                                    if ( sp != Vector2.Zero )
                                    {
                                        float l2 = 0;
                                        // Adds up the straight distances between control points
                                        // and inserts the mouse position after the first control
                                        // point whose running total passes cp. With legs of 100
                                        // and 80 and cp = 130, i = 0 gives 100 (not past 130). i =
                                        // 1 gives 180, so the point is inserted at index 2.
                                        for ( int i = 0; i < slider.sliderCurvePoints.Count - 1; i++ )
                                        {
                                            l2 += Vector2.Distance( slider.sliderCurvePoints[i], slider.sliderCurvePoints[i + 1] );
                                            if ( l2 > cp )
                                            {
                                                slider.sliderCurvePoints.Insert( i + 1, GameBase.DisplayToGamefield( GameBase.MousePosition ) );
                                                slider.ForceUpdate();

                                                return;
                                            }
                                        }
                                        return;
                                    }
                                }
                                // Ctrl-click on an object toggles it in or out of the selection
                                // and leaves the rest of the selection as it is.
                                if ( GameBase.keyboard.IsKeyDown( Keys.LeftControl ) || GameBase.keyboard.IsKeyDown( Keys.RightControl ) )
                                {
                                    if ( hoveredObject != null )
                                    {
                                        if ( selectedObjects.Contains( hoveredObject ) )
                                        {
                                            // Deselect the clicked object.
                                            Deselect( hoveredObject );
                                        }
                                        else
                                        {
                                            // Add this object to selection.
                                            Select( hoveredObject );
                                        }

                                        return;
                                    }
                                }

                                // A plain click on empty space, or on an unselected object, clears
                                // the Whistle, Finish and NewCombo toggles. It then replaces the
                                // selection with the hovered object, or with nothing. A click on
                                // an object that is already selected keeps the selection, so a
                                // group can then be dragged.
                                if ( ( InGamefield || InTimeline ) && selectedSliderIndex < 0 && ( hoveredObject == null || !selectedObjects.Contains( hoveredObject ) ) )
                                {
                                    ChangeSoundAddition( SoundAdditions.Whistle, false );
                                    ChangeSoundAddition( SoundAdditions.Finish, false );
                                    ChangeSoundAddition( SoundAdditions.NewCombo, false );

                                    SelectNone();

                                    if ( hoveredObject != null )
                                        Select( hoveredObject );
                                }
                            }
                        }
                    }
                    else if ( rmb )
                    {
                        // The right-button checks run in this order: remove a hovered break,
                        // finish a slider being placed, finish a spinner being placed, delete the
                        // selected slider control point, delete the selection, delete the hovered
                        // object, toggle new combo.
                        if ( hoveredEvent != null && hoveredEvent.Type == EventTypes.Break )
                        {
                            eventManager.Remove( hoveredEvent );
                        }
                        else if ( CurrentComposeTool == ComposeTools.Slider && sliderPlacementCircle != null )
                        {
                            SliderPlacementEnd();
                        }
                        else if ( CurrentComposeTool == ComposeTools.Spinner && spinnerPlacementCircle != null )
                        {
                            SpinnerPlacementEnd();
                        }
                        else if ( selectedSlider != null && selectedSliderIndex >= 0 && selectedSlider.sliderCurvePoints.Count > 2 )
                        {
                            UndoPush();
                            selectedSlider.sliderCurvePoints.RemoveAt( selectedSliderIndex );

                            // When the first point is removed, the slider's position is moved to
                            // the new first point so the head matches the curve.
                            if ( selectedSliderIndex == 0 )
                            {
                                selectedSlider.Position = selectedSlider.sliderCurvePoints[0];
                                selectedSlider.ModifyPosition( selectedSlider.sliderCurvePoints[0] );
                            }

                            // Resets sliderLength to zero before ForceUpdate on the edited slider.
                            selectedSlider.sliderLength = 0;
                            selectedSlider.ForceUpdate();
                        }
                        else if ( selectedObjects.Count > 0 && selectedObjects.Contains( hoveredObject ) )
                        {
                            DeleteSelection();
                        }
                        else if ( hoveredObject != null && ( AudioEngine.AudioState == AudioEngine.AudioStates.Stopped || CurrentComposeTool == ComposeTools.Select ) )
                        {
                            UndoPush();
                            HitObjectManager.Remove( hoveredObject, true );
                        }
                        else if ( CurrentComposeTool == ComposeTools.Normal || CurrentComposeTool == ComposeTools.Slider )
                            ChangeSoundAddition( SoundAdditions.NewCombo );
                    }
                }
            }
        }

        private static int GetCurrentSnappedTime()
        {
            // Uses the time snapped by beatSnapValue when beatSync is on, and the raw audio time
            // otherwise.
            return AudioEngine.beatSync ? beatSnapValue( AudioEngine.Time ) : AudioEngine.Time;
        }

        private void SpinnerPlacementEnd()
        {
            if ( spinnerPlacementCircle != null )
            {
                UndoPush();
                // Clamps the end so it is never before the start. A spinner with start 5000
                // finished at 4800 gets EndTime 5000, and the check below then removes it because
                // its length is zero.
                spinnerPlacementCircle.EndTime = Math.Max( spinnerPlacementCircle.StartTime, GetCurrentSnappedTime() );
                if ( spinnerPlacementCircle.EndTime <= spinnerPlacementCircle.StartTime )
                    HitObjectManager.Remove( spinnerPlacementCircle, true );
                // Clearing the field ends placement, so the next left click starts a new spinner.
                spinnerPlacementCircle = null;
            }
        }

        private void SliderPlacementEnd()
        {
            if ( sliderPlacementCircle != null )
            {
                UndoPush();

                // Repeats are fitted to the current audio time before PlacePoint(true) is called
                // for the last time.
                sliderPlacementCircle.AdjustRepeats( AudioEngine.Time );

                sliderPlacementCircle.PlacePoint( true );

                // A slider left with one control point, or with zero length, is removed instead of
                // being kept.
                if ( sliderPlacementCircle.sliderCurvePoints.Count == 1 || sliderPlacementCircle.sliderLength == 0 )
                    HitObjectManager.Remove( sliderPlacementCircle, true ); // Remove empty sliders.

                sliderPlacementCircle = null;
            }
        }
        static void GameBase_OnClickRepeat( object sender, EventArgs e )
        {
        }

        /// <summary>
        /// Runs on every drag event, but the setup only runs on the first one of a gesture, while
        /// IsDragging is false. The undo state is pushed here so the whole drag can be undone in
        /// one step.
        /// </summary>
        private void Game1_OnDrag( object sender, EventArgs e )
        {
            if ( bookmarkMenuActive )
                return;
            
            if ( !IsDragging )
            {
                IsDragModified = false;
                UndoPush();
                IsDragging = true;

                // Picks where the drag belongs from where it started: timeline, gamefield, seekbar
                // follow area, or seekbar. If it started anywhere else, DragCaptured is not
                // changed.
                Point mp = new Point( GameBase.MousePoint.X, GameBase.MousePoint.Y );

                if ( InTimeline )
                {
                    DragCaptured = DragCapture.Timeline;
                    if ( hoveredObject != null )
                        dragStartTimeOffset = TimelinePosToTime( GameBase.MousePoint.X ) - hoveredObject.StartTime;
                }
                else if ( InGamefield )
                {
                    DragCaptured = DragCapture.Gamefield;
                    if ( hoveredObject != null )
                        dragStartPosOffset = GameBase.DisplayToGamefield( GameBase.MousePosition ) - hoveredObject.Position;
                }
                else
                {
                    if ( seekbar1.Rectangle.Contains( mp ) )
                        DragCaptured = DragCapture.SeekbarFollow;
                    else if ( seekbarRectangle.Contains(mp ))
                        DragCaptured = DragCapture.Seekbar;
                }
            }
        }

        private void Game1_OnEndDrag( object sender, EventArgs e )
        {
            // If the drag changed nothing, the undo state pushed when it began is popped, so empty
            // drags leave no history. Otherwise the objects are re-sorted and BreakTimeFix runs,
            // because moved objects may now be out of order.
            if ( !IsDragModified )
                UndoPop();
            else
            {
                HitObjectManager.Sort( true );
                BreakTimeFix();
            }

            IsDragging = false;
        }

        internal void TimingReset()
        {
            // A negative activeTimingPoint means no timing point is active, and then only the sort
            // runs.
            if ( AudioEngine.activeTimingPoint >= 0 )
            {
                // Clears the active point's beat length. The first point gets offset 0. Any other
                // point gets an offset 1000 after the one before it, so with the previous offset
                // at 2500 the new offset is 3500.
                AudioEngine.TimingPoints[AudioEngine.activeTimingPoint].beatLength = 0;

                if ( AudioEngine.activeTimingPoint == 0 )
                    AudioEngine.TimingPoints[AudioEngine.activeTimingPoint].offset = 0;
                else
                    AudioEngine.TimingPoints[AudioEngine.activeTimingPoint].offset = AudioEngine.TimingPoints[AudioEngine.activeTimingPoint - 1].offset + 1000;

                // Every timing edit sets lastBeat to 0 and then sorts the list, because offsets
                // and list order can change.
                lastBeat = 0;
            }
            AudioEngine.TimingPoints.Sort();
        }
        internal void TimingAdd()
        {
            // Adds a point at the current time with the current beat length, but only when a point
            // is active and the beat length is positive.
            if ( AudioEngine.activeTimingPoint >= 0 && AudioEngine.beatLength > 0 )
                AudioEngine.TimingPoints.Add(new TimingPoint(AudioEngine.Time, AudioEngine.beatLength));
            lastBeat = 0;
            AudioEngine.TimingPoints.Sort();
        }
        internal void TimingDelete()
        {
            if ( AudioEngine.activeTimingPoint >= 0 )
                AudioEngine.TimingPoints.RemoveAt(AudioEngine.activeTimingPoint);
            lastBeat = 0;
            AudioEngine.TimingPoints.Sort();
        }

        internal void ChangeSliderCurve( Slider.CurveTypes curveType )
        {
            // Stores the new type as the default for sliders placed from now on. It also tells the
            // editor form, and applies the type to the selected slider if there is one.
            SliderCurveType = curveType;
            GameBase.EditorControl.SliderCurveTypeChanged( curveType );

            if ( selectedSlider != null )
            {
                selectedSlider.CurveType = curveType;
                selectedSlider.ForceUpdate();
            }
        }

        internal void SaveFile()
        {
            // Takes mouseCircle out of the object list before saving, so it is not written into
            // the file.
            if ( mouseCircle != null )
                HitObjectManager.Remove( mouseCircle, false );

            HitObjectManager.SaveFile( false, false, false );
        }

        internal void LoadFile()
        {
            LoadFile( true );
        }

        internal void LoadFile( bool warn )
        {
            // Only asks for confirmation when warn is true and CheckForChanges returns true. Any
            // answer other than Yes leaves the current state alone.
            if ( warn && CheckForChanges() )
            {
                GameBase.MenuActive = true;
                System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show( "Revert file to last saved state?", "osu!", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button1 );
                GameBase.MenuActive = false;
                if ( result == System.Windows.Forms.DialogResult.Cancel || result == System.Windows.Forms.DialogResult.No )
                    return;
            }

            GameBase.SetTitle( Path.GetFileName( BeatmapManager.Current.Filename ) );

            selectedObjects.Clear();
            hoveredObject = null;

            // The timing points and header settings come from the file, as when the editor starts on it.
            BeatmapManager.ProcessHeaders( BeatmapManager.Current );
            // Copies the timing points into a new list, so adding or removing points in the editor
            // does not change the beatmap's own list.
            AudioEngine.TimingPoints = new List<TimingPoint>( BeatmapManager.Current.TimingPoints );

            // Opens song setup when loading the objects fails or the beatmap has no creator set.
            if ( !HitObjectManager.LoadFile() || BeatmapManager.Current.Creator.Length == 0 )
                ShowSongSetup();

            // Disposes the previous event manager before taking the one from HitObjectManager.
            if ( eventManager != null )
                eventManager.Dispose();

            eventManager = HitObjectManager.eventManager;

            if ( CurrentMenu != Menus.Timing )
                EventManager.backgroundTexture.CurrentColour = new Color( 0, 0, 0, 120 );

            BeatmapManager.Current.BeatmapVersion = 4;
        }

        /// <summary>
        /// Removes mouseCircle first. Its result is what SaveFile returns with its third argument
        /// set, and LoadFile uses that to decide whether to ask before reverting.
        /// </summary>
        private bool CheckForChanges()
        {
            if ( mouseCircle != null )
                HitObjectManager.Remove( mouseCircle, false );

            return HitObjectManager.SaveFile( false, false, true );
        }

        internal void Open()
        {
            GameBase.MenuActive = true;

            if ( mouseCircle != null )
                HitObjectManager.Remove( mouseCircle, false );

            // If the user cancels the save prompt, the editor stays on the current map.
            if ( !HitObjectManager.SaveFile( true, false, false ) )
            {
                GameBase.MenuActive = false;
                return;
            }

            // Only the chosen file's name is kept, and the path is rebuilt in the current
            // beatmap's folder. A file picked from another folder is therefore looked up in this
            // folder.
            OpenDialog openDialog = new OpenDialog();
            if ( openDialog.ShowDialog( GameBase.Form ) == System.Windows.Forms.DialogResult.OK )
            {
                string previousFilename = BeatmapManager.Current.Filename;
                string folder = BeatmapManager.Current.ContainingFolder;

                BeatmapManager.ProcessBeatmaps();
                BeatmapManager.SetCurrent( Path.Combine( folder, Path.GetFileName( openDialog.FileName ) ) );

                // If SetCurrent finds no beatmap, the previous file is made current again and an
                // error is shown.
                if ( BeatmapManager.Current != null )
                {
                    LoadFile( false );
                    // Clears the undo history so undo cannot go back into the previous map.
                    HistoryClear();
                }
                else
                {
                    BeatmapManager.SetCurrent( previousFilename );
                    System.Windows.Forms.MessageBox.Show( "Cannot load this file!" );
                }
            }

            GameBase.MenuActive = false;
        }

        internal void Submit()
        {
            // Saves first, so the form works on the map as it is now.
            SaveFile();

            GameBase.MenuActive = true;

            // An empty username counts as not logged in. After the login dialog the value is
            // checked again, and submitting stops if it is still empty.
            if ( ConfigManager.sUsername == "" )
            {
                osu.Forms.LoginEntry loginEntry = new osu.Forms.LoginEntry();
                loginEntry.ShowDialog( GameBase.Form );

                if ( ConfigManager.sUsername == "" )
                {
                    System.Windows.Forms.MessageBox.Show( GameBase.Form, "You must be logged in to submit a beatmap" );
                    GameBase.MenuActive = false;
                    return;
                }
            }

            DeleteUnnecessaryFiles();

            Submit submitForm = new Submit();
            submitForm.ShowDialog( GameBase.Form );

            GameBase.MenuActive = false;
        }

        internal void SaveAs()
        {
            GameBase.MenuActive = true;

            MetadataEntry metadataEntry = new MetadataEntry( true );
            // Saves only when the metadata dialog returns OK. The beatmap list is refreshed and
            // the static values updated whether or not it did.
            if ( metadataEntry.ShowDialog( GameBase.Form ) == System.Windows.Forms.DialogResult.OK )
                HitObjectManager.SaveFile( false, true, false );

            BeatmapManager.ProcessBeatmaps();

            GameBase.MenuActive = false;

            HitObjectManager.UpdateStaticVars();
        }

        public void beatRecalcSliders()
        {
            // One undo push covers the recalculation of every slider.
            UndoPush();

            // FindAll picks only objects with the Slider flag, so the cast in the foreach loop
            // holds for each one. Each slider's length is reset, then it is forced to update and
            // updated.
            foreach ( Slider slider in HitObjectManager.hitObjects.FindAll( h => h.Type.HasFlag( HitObjectType.Slider ) ) )
            {
                slider.sliderLength = 0;
                slider.ForceUpdate();
                slider.Update();
            }
        }

        public void ChangeTimeSignature( TimeSignatures ts )
        {
            // Does nothing when there are no timing points.
            if ( AudioEngine.TimingPoints.Count == 0 )
                return;

            AudioEngine.timeSignature = ts;
            GameBase.EditorControl.TimeSignatureChanged( ts );
        }

        /// <summary>
        /// Holds the object list it is given as a reference. It does not copy the list.
        /// </summary>
        internal class UndoState
        {
            internal List<HitObject> objects;

            internal UndoState( List<HitObject> objects )
            {
                this.objects = objects;
            }
        }

        private enum ComposeTools
        {
            Select = 0,
            Normal = 1,
            Slider = 2,
            Spinner = 3
        }

        private enum DragCapture
        {
            None = 0,
            Timeline = 1,
            Gamefield = 2,
            Seekbar = 3,
            SeekbarFollow = 4
        }

        internal enum GridSizes
        {
            Tiny = 8,
            Small = 16,
            Medium = 32,
            Large = 64
        }

        private enum LeftControlset
        {
            None = 0,
            ComposeTools = 1
        }

        /// <summary>
        /// The values run from 1 to 3 in the same order as the first three cells of the control
        /// strip, which is why the click handler can add one to the cell index.
        /// </summary>
        internal enum Menus
        {
            None = 0,
            Compose = 1,
            Design = 2,
            Timing = 3,
            Help = 4
        }

        /// <summary>
        /// Each value is a distinct power of two, so the values can be combined as bit flags.
        /// </summary>
        internal enum SoundAdditions
        {
            NewCombo = 1,
            Whistle = 2,
            Finish = 4,
            GridSnap = 8,
            DistSnap = 16
        }
    }
}
