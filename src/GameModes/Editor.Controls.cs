/*
 * Handles the editor's button actions on state shared through static classes: bookmarks in
 * HitObjectManager.Bookmarks, timing in AudioEngine, difficulty values on BeatmapManager.Current,
 * and hit objects in HitObjectManager. Most selection edits return on an empty selection, call
 * UndoPush, and then change each object. For sliders they move the curve points and the start
 * circle together and call ForceUpdate. LoadMenu switches between the Compose, Timing and Design
 * screens by fading tagged sprites, then rebuilds the left and right control sets. The
 * sound-addition toggles keep soundAdditionStatus, their sprites and the selected objects in step.
 */
using System;
using System.Collections.Generic;
using osu.Graphics;
using osu.Graphics.Sprites;
using Microsoft.Xna.Framework.Graphics;
using System.Timers;
using osu.Configuration;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using Microsoft.Xna.Framework;
using osu.Audio;
using System.Windows.Forms;
using osu.Forms.Editor;

namespace osu.GameModes
{
    partial class Editor : DrawableGameComponent
    {
        static void bookmarkPrev_OnClick(object sender, EventArgs e)
        {
            // Bookmarks are walked in ascending order, which the Sort after each add and delete
            // keeps. The last one more than 500 ms before the playhead wins, so pressing again
            // just after landing on a bookmark still steps back past it. With none earlier, prev
            // stays -1 and nothing happens.
            int prev = -1;
            foreach (int b in HitObjectManager.Bookmarks)
            {
                if (b >= AudioEngine.Time-500)
                    break;
                prev = b;
            }

            // Bookmarks are in milliseconds and are divided by 1000 before seeking.
            if (prev >= 0)
                AudioEngine.seekTo((float)prev / 1000);
        }

        static void bookmarkNext_OnClick(object sender, EventArgs e)
        {
            // Seeks to the first bookmark more than 50 ms past the playhead; the margin skips a
            // bookmark the playhead is sitting on. With none later, nothing happens.
            foreach (int b in HitObjectManager.Bookmarks)
            {
                if (b > AudioEngine.Time+50)
                {
                    AudioEngine.seekTo((float)b / 1000);
                    break;
                }
            }
        }

        static void bookmarkReset_OnClick(object sender, EventArgs e)
        {
            if (MessageBox.Show(GameBase.Form, @"Remove all bookmarks?", "osu!", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1)
                == DialogResult.OK)
            HitObjectManager.Bookmarks.Clear();
        }
        
        static void bookmarkDelete_OnClick(object sender, EventArgs e)
        {
            // Removes at most one bookmark: the first, in list order, that lies within 2000 ms
            // either side of the playhead.
            for (int index = 0; index < HitObjectManager.Bookmarks.Count; index++)
                if (Math.Abs(HitObjectManager.Bookmarks[index] - AudioEngine.Time)<2000)
                {
                    HitObjectManager.Bookmarks.RemoveAt(index);
                    break;
                }
            HitObjectManager.Bookmarks.Sort();
        }

        static void bookmarkAdd_OnClick(object sender, EventArgs e)
        {
            // The playhead is snapped to the beat grid before it is stored, so adding twice near
            // the same beat keeps one entry. Sorting keeps the ascending order that the previous
            // and next handlers rely on.
            if (!HitObjectManager.Bookmarks.Contains(beatSnapValue(AudioEngine.Time)))
                HitObjectManager.Bookmarks.Add(beatSnapValue(AudioEngine.Time));
            HitObjectManager.Bookmarks.Sort();
        }

        private void changeColour_OnClick(object sender, EventArgs e)
        {
            ColorDialog cd = new ColorDialog();
            // The chosen System.Drawing colour is passed on as an XNA Color built from its red,
            // green and blue channels.
            if (DialogResult.OK == cd.ShowDialog(GameBase.Form))
                EventManager.ChangeColour(new Color(cd.Color.R, cd.Color.G, cd.Color.B));
        }

        private void insertBackground_OnClick(object sender, EventArgs e)
        {
            InsertBackground();
        }

        private void InsertBackground()
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.RestoreDirectory = true;

            if (DialogResult.Cancel == fd.ShowDialog(GameBase.Form))
                return;

            // A file whose path does not contain the beatmap folder path (compared
            // case-insensitively) is copied into that folder. Any file there with the same name is
            // deleted first, because File.Copy without overwrite throws when the target exists.
            if (!fd.FileName.ToLower().Contains(BeatmapManager.Current.ContainingFolder.ToLower()))
            {
                System.IO.File.Delete(System.IO.Path.Combine(BeatmapManager.Current.ContainingFolder, System.IO.Path.GetFileName(fd.FileName)));
                System.IO.File.Copy(fd.FileName, System.IO.Path.Combine(BeatmapManager.Current.ContainingFolder, System.IO.Path.GetFileName(fd.FileName)));
            }

            // Every event except breaks is removed, and then the new background is added at time
            // 0. e is stepped back after each removal so the element that slides into its slot is
            // not skipped.
            for (int e = 0; e < eventManager.events.Count; e++)
            {
                if (eventManager.events[e].Type != EventTypes.Break)
                {
                    eventManager.Remove(eventManager.events[e]);
                    e--;
                }
            }

            eventManager.Add(System.IO.Path.GetFileName(fd.FileName), 0);
        }

        static void sliderTickRight_OnClick(object sender, EventArgs e)
        {
            // The tick rate steps along 0.5, 1, 2, 3, 4: from 0.5 it jumps to 1, then adds 1 while
            // below 4, so 4 is the top. UpdateStaticVars runs only when the value changes.
            if (BeatmapManager.Current.DifficultySliderTickRate == 0.5)
            {
                BeatmapManager.Current.DifficultySliderTickRate = 1;
                HitObjectManager.UpdateStaticVars();

            }
            else if (BeatmapManager.Current.DifficultySliderTickRate < 4)
            {
                BeatmapManager.Current.DifficultySliderTickRate += 1;
                HitObjectManager.UpdateStaticVars();
            }
        }

        static void sliderTickLeft_OnClick(object sender, EventArgs e)
        {
            // Mirrors the right button: whole steps down to 1, then from 1 to 0.5. At 0.5 nothing
            // changes.
            if (BeatmapManager.Current.DifficultySliderTickRate == 1)
            {
                BeatmapManager.Current.DifficultySliderTickRate = 0.5;
                HitObjectManager.UpdateStaticVars();

            }
            else if (BeatmapManager.Current.DifficultySliderTickRate > 1)
            {
                BeatmapManager.Current.DifficultySliderTickRate -= 1;
                HitObjectManager.UpdateStaticVars();
            }
        }

        private void insertBreakTime_OnClick(object sender, EventArgs e)
        {
            BreakTimeInsert();
        }

        internal static void ManualTiming()
        {
            // MenuActive stays true for the whole modal TimingEntry session and is cleared once
            // the dialog closes. Sliders are then recalculated so they follow any timing points
            // changed in it.
            GameBase.MenuActive = true;
            TimingEntry te = new TimingEntry();
            te.ShowDialog(GameBase.Form);
            GameBase.MenuActive = false;
            HitObjectManager.UpdateSliders();
        }

        static void sliderVelocityRight_OnClick(object sender, EventArgs e)
        {
            // Velocity moves in steps of 0.1, clamped to the range 0.4 to 2.6, and
            // UpdateStaticVars then recomputes the values derived from it.
            BeatmapManager.Current.DifficultySliderMultiplier = Math.Min(2.6, BeatmapManager.Current.DifficultySliderMultiplier + 0.1);
            HitObjectManager.UpdateStaticVars();
        }

        static void sliderVelocityLeft_OnClick(object sender, EventArgs e)
        {
            BeatmapManager.Current.DifficultySliderMultiplier = Math.Max(0.4, BeatmapManager.Current.DifficultySliderMultiplier - 0.1);
            HitObjectManager.UpdateStaticVars();
        }

        private void buttonPlay_OnClick(object sender, EventArgs e)
        {
            // Play starts playback only from Stopped; in any other state it calls Pause instead.
            if (AudioEngine.AudioState == osu.Audio.AudioEngine.AudioStates.Stopped)
                AudioEngine.Play();
            else
                Pause();
        }

        private void buttonPause_OnClick(object sender, EventArgs e)
        {
            Pause();
        }

        void Pause()
        {
            // Besides pausing the track, StopSound is called on every hit object; Stop does the
            // same.
            AudioEngine.Pause();

            foreach (HitObject h in HitObjectManager.hitObjects)
                h.StopSound();
        }

        private void buttonStop_OnClick(object sender, EventArgs e)
        {
            AudioEngine.Stop();

            foreach (HitObject h in HitObjectManager.hitObjects)
                h.StopSound();
        }

        private void buttonTest_OnClick(object sender, EventArgs e)
        {
            testLevel();
        }

        private void timelinePlus_OnClick(object sender, EventArgs e)
        {
            // Magnification moves in steps of 0.1 and is clamped to the range 0.1 to 2.
            TimelineMagnification = MathHelper.Clamp(TimelineMagnification + 0.1f, 0.1f, 2f);
        }

        private void timelineMinus_OnClick(object sender, EventArgs e)
        {
            TimelineMagnification = MathHelper.Clamp(TimelineMagnification - 0.1f, 0.1f, 2f);
        }

        private void offsetLeft_OnClick(object sender, EventArgs e)
        {
            offsetDecrease();
        }

        private void offsetRight_OnClick(object sender, EventArgs e)
        {
            offsetIncrease();
        }

        private void bpmDown_OnClick(object sender, EventArgs e)
        {
            bpmDecrease();
        }

        private void bpmUp_OnClick(object sender, EventArgs e)
        {
            bpmIncrease();
        }


        private void bpmIncrease()
        {
            // Acts only when beatSync is on. A higher BPM means a shorter beatLength: Shift steps
            // 1 ms, otherwise 0.1 ms, so 500 becomes 499.9. UpdateSliders runs either way.
            if (AudioEngine.beatSync)
            {
                if (ShiftPressed)
                    AudioEngine.beatLength -= 1;
                else
                    AudioEngine.beatLength -= .1;
            }
            HitObjectManager.UpdateSliders();
        }

        private void bpmDecrease()
        {
            // The inverse of bpmIncrease: beatLength grows by 1 ms with Shift or by 0.1 ms
            // otherwise, which lowers the BPM.
            if (AudioEngine.beatSync)
            {
                if (ShiftPressed)
                    AudioEngine.beatLength += 1;
                else
                    AudioEngine.beatLength += .1;
            }
            HitObjectManager.UpdateSliders();
        }

        private void offsetIncrease()
        {
            // The beat offset moves later by 10 ms with Shift held and by 2 ms otherwise. Unlike
            // the BPM steps, this ignores beatSync and does not update sliders.
            if (ShiftPressed)
                AudioEngine.beatOffset += 10;
            else
                AudioEngine.beatOffset += 2;
        }

        private void offsetDecrease()
        {
            if (ShiftPressed)
                AudioEngine.beatOffset -= 10;
            else
                AudioEngine.beatOffset -= 2;
        }
        

        private void resetButton_OnClick(object sender, EventArgs e)
        {
            TimingReset();
        }
        
        internal void ToggleHelp()
        {
            // Help exists only on the Compose screen. Showing it fades in that menu's help screen;
            // hiding it fades out every sprite tagged Help.
            if (CurrentMenu != Menus.Compose)
                return;

            if (HelpDisplayed == false)
                helpScreens[(int)CurrentMenu].FadeIn(100);
            else
                uiManager.GetTagged(Menus.Help).ForEach(delegate(pSprite p) { p.FadeOut(100); });

            HelpDisplayed = !HelpDisplayed;
        }

        internal void LoadMenu(Menus menu)
        {
            // ToggleHelp only acts while CurrentMenu is Compose, so help has to be hidden before
            // CurrentMenu changes.
            if (HelpDisplayed)
                ToggleHelp();

            // Every menu except Timing is refused until at least one timing point exists. This
            // check comes before the same-menu early return.
            if (AudioEngine.TimingPoints.Count == 0 && menu != Menus.Timing)
            {
                MessageBox.Show(@"Please time the song first!  This is imperative to creating a good beatmap.  Read the guide on the site if you don't understand timing, or ask in the Beatmap Help forum.", "denied", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            if (menu == CurrentMenu)
                return;

            // Any half-placed slider or spinner is ended before the screen changes.
            SliderPlacementEnd();
            SpinnerPlacementEnd();

            // Outgoing sprites fade out over 300 ms while moving 40 units up in 400 ms. Incoming
            // sprites fade in and slide from 40 units up back down to StartPosition over the same
            // 400 ms.
            uiManager.GetTagged(CurrentMenu).ForEach(delegate(pSprite p) 
            {
                p.FadeOut(300); 
                p.MoveTo(p.StartPosition + new Vector2(0, -40), 400);
            });

            CurrentMenu = menu;
            uiManager.GetTagged(CurrentMenu).ForEach(delegate(pSprite p) 
            { p.FadeIn(300); 
                p.Transformations.Add(new Transformation(p.StartPosition + new Vector2(0, -40), p.StartPosition, GameBase.Time, GameBase.Time + 400));
            });

            // The highlight moves 100 units per menu, with menu value 1 at x 0, so a menu whose
            // value is 3 puts it at x 200.
            topmenuSelection.MoveTo(new Vector2((int)(CurrentMenu - 1) * 100, 0), 500);

            // Both control loaders branch on CurrentMenu, so they run only after it has been
            // updated.
            LoadLeftControls();
            LoadRightControls();

            // Each screen sets the gamefield width, the timeline geometry and the background dim.
            // Compose and Timing use the default width with 120-alpha black over the background.
            // Timing shrinks the timeline to 200 wide at 0.4 magnification. Design narrows the
            // field to 400 and blacks the background out fully.
            switch (menu)
            {
                case Menus.Compose:
                    GameBase.ResizeGamefield(GameBase.GamefieldDefaultWidth);
                    TimelineTickHeight = 8;
                    TimelineWidth = 420;
                    TimelineMagnification = 1;

                    beatDivisorSlider.Visible = true;

                    EventManager.backgroundTexture.CurrentColour = new Color(0, 0, 0, 120);
                    break;
                case Menus.Timing:
                    GameBase.ResizeGamefield(GameBase.GamefieldDefaultWidth);
                    TimelineTickHeight = 5;
                    TimelineWidth = 200;
                    TimelineMagnification = 0.4f;

                    beatDivisorSlider.Visible = false;

                    EventManager.backgroundTexture.CurrentColour = new Color(0, 0, 0, 120);
                    break;
                case Menus.Design:
                    GameBase.ResizeGamefield(400);
                    TimelineTickHeight = 5;
                    TimelineWidth = 420;
                    TimelineMagnification = 1;

                    beatDivisorSlider.Visible = false;

                    EventManager.backgroundTexture.CurrentColour = new Color(0,0,0,255);
                    break;
            }
            
            // The editor control is notified last, once all of the screen's state is in place.
            GameBase.EditorControl.MenuChanged(menu);
        }


        private void LoadLeftControls()
        {
            // The previous left control set fades out first. Only Compose brings a set back, and
            // it reapplies the current tool, which also ends any slider or spinner placement.
            uiManager.GetTagged(CurrentLeftControlset).ForEach(delegate(pSprite p) { p.FadeOut(300); });

            if (CurrentMenu == Menus.Compose)
            {
                ChangeComposeTool(CurrentComposeTool);
                CurrentLeftControlset = LeftControlset.ComposeTools;
            }
            else
                CurrentLeftControlset = LeftControlset.None;
        }

        private void LoadRightControls()
        {
            // Compose shows whistle, finish, new combo and both snap toggles, Design shows only
            // grid snap, and every other screen shows none.
            switch (CurrentMenu)
            {
                case Menus.Compose:
                    ShowSoundAddition(SoundAdditions.Whistle
                        | SoundAdditions.Finish
                        | SoundAdditions.NewCombo
                        | SoundAdditions.GridSnap
                        | SoundAdditions.DistSnap);
                    break;
                case Menus.Design:
                    ShowSoundAddition(SoundAdditions.GridSnap);
                    break;
                default:
                    ShowSoundAddition(0);
                    break;
            }
        }
        
        private void ChangeComposeTool(object sender, EventArgs e)
        {
            // The clicked sprite's index in composeToolSprites is used as the ComposeTools value,
            // so the array order has to match the enum. A sender that is not in the array changes
            // nothing.
            for (int pc = 0; pc < composeToolSprites.Length; pc++)
                if (composeToolSprites[pc].Equals(sender))
                {
                    ChangeComposeTool((ComposeTools)pc);
                    return;
                }
        }


        private void ChangeComposeTool(ComposeTools tool)
        {
            SliderPlacementEnd();
            SpinnerPlacementEnd();

            CurrentComposeTool = tool;
            // Unselected tools fade from their current alpha to 0.4, and the chosen tool fades
            // from 1 to 0.9, each over 100 ms.
            for (int pc = 0; pc < composeToolSprites.Length; pc++)
            {
                if (pc != (int)CurrentComposeTool)
                    composeToolSprites[pc].Transformations.Add(new Transformation(TransformationType.Fade, composeToolSprites[pc].CurrentColour.A / 255f, 0.4f, GameBase.Time, GameBase.Time + 100));
                else
                    composeToolSprites[pc].Transformations.Add(new Transformation(TransformationType.Fade, 1, 0.9f, GameBase.Time, GameBase.Time + 100));
            }
        }

        private void ShowSoundAddition(SoundAdditions add)
        {
            // Each SoundAdditions value is tested against the flag set. Included values are
            // redrawn from their status; for the others, the first sprite tagged with that value
            // fades out over 300 ms.
            foreach (SoundAdditions sa in Enum.GetValues(typeof(SoundAdditions)))
                if ((sa & add) > 0)
                {
                     ShowSoundAdditionStatus(sa);
                }
                else
                {
                    uiManager.GetTagged(sa)[0].FadeOut(300);
                }
        }

        private void ChangeSoundAddition(object sender, EventArgs e)
        {
            ChangeSoundAddition((SoundAdditions)((pSprite)sender).Tag);
        }

        internal void ChangeSoundAddition(SoundAdditions add)
        {
            // Clicks come here to toggle the flag and push it to the selection. The two-argument
            // overload sets a flag without touching selected objects.
            ChangeSoundAddition(add, !soundAdditionStatus[add], true);
        }

        private void ChangeSoundAddition(SoundAdditions add, bool value)
        {
            ChangeSoundAddition(add, value, false);
        }

        private void ChangeSoundAddition(SoundAdditions add, bool value, bool updateSelection)
        {
            // Setting the current value returns early, so neither sprites nor objects are touched.
            if (soundAdditionStatus[add] == value)
                return;

            soundAdditionStatus[add] = value;

            // The sprite is redrawn only while it is visible, so a toggle that ShowSoundAddition
            // has hidden does not fade back in.
            if (uiManager.GetTagged(add)[0].IsVisible)
                ShowSoundAdditionStatus(add);

            // Only whistle, finish and new combo map onto hit object properties; the snap toggles
            // change just their status. A new-combo change re-sorts HitObjectManager once for each
            // selected object.
            if (updateSelection)
                foreach (HitObject h in selectedObjects)
                {
                    switch (add)
                    {
                        case SoundAdditions.Whistle:
                            h.Whistle = soundAdditionStatus[add];
                            break;
                        case SoundAdditions.Finish:
                            h.Finish = soundAdditionStatus[add];
                            break;
                        case SoundAdditions.NewCombo:
                            h.NewCombo = soundAdditionStatus[add];
                            HitObjectManager.Sort(false);
                            break;
                    }
                }
        }

        private void ShowSoundAdditionStatus(SoundAdditions add)
        {
            pSprite p = uiManager.GetTagged(add)[0];
            // On fades from 1 to 0.9, and off fades from the current alpha to 0.4, the same levels
            // as the compose tool highlight.
            if (soundAdditionStatus[add])
                p.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0.9f, GameBase.Time, GameBase.Time + 100));
            else
                p.Transformations.Add(new Transformation(TransformationType.Fade, p.CurrentColour.A / 255f, 0.4f, GameBase.Time, GameBase.Time + 100));
        }

        private void rateChangeButton(object sender, EventArgs e)
        {
            // The sprite's Tag holds the rate passed to ChangeAudioRate. The sprite then pulses
            // from scale 1.2 back to 1 over 100 ms.
            ChangeAudioRate((int)((pSprite)sender).Tag);
            ((pSprite)sender).Transformations.Add(new Transformation(TransformationType.Scale, 1.2f, 1f, GameBase.Time, GameBase.Time + 100));
        }

        private void tapButton_OnClick(object sender, EventArgs e)
        {
            // A tap counts toward the tempo only when an earlier tap (lastBeat nonzero) lies
            // within 1000 ms. If beatLength is still 0, the tap interval becomes the beat length.
            // Otherwise, if the beat count implied by the interval differs from the count implied
            // by beatLength by more than half a beat, beatLength moves 2% toward the interval. If
            // not, it is nudged 5% using the phase within the current beat.
            if (lastBeat != 0 && Math.Abs(AudioEngine.Time - lastBeat) < 1000)
            {
                if (AudioEngine.beatLength == 0)
                    AudioEngine.beatLength = AudioEngine.Time - lastBeat;
                else
                {
                    // Example: offset 0, beatLength 500, lastBeat 9600, Time 10100. sinceLastBeat
                    // is 100, both beat counts are 20.2, and the phase is under half a beat, so
                    // beatLength becomes 0.95*500 + 0.05*600 = 505.
                    double sinceLastBeat = (AudioEngine.Time - AudioEngine.beatOffset) % AudioEngine.beatLength;
                    double calculatedBeat = (AudioEngine.Time - AudioEngine.beatOffset) / AudioEngine.beatLength;
                    double actualBeat = (AudioEngine.Time - AudioEngine.beatOffset) / (AudioEngine.Time - lastBeat);


                    if (Math.Abs(calculatedBeat - actualBeat) > 0.5)
                        AudioEngine.beatLength = 0.98 * AudioEngine.beatLength + (0.02 * (AudioEngine.Time - lastBeat));
                    else if (sinceLastBeat > AudioEngine.beatLength / 2)
                        AudioEngine.beatLength = 0.95 * AudioEngine.beatLength + 0.05 * (AudioEngine.beatLength - (AudioEngine.beatLength - sinceLastBeat));
                    else
                        AudioEngine.beatLength = 0.95 * AudioEngine.beatLength + 0.05 * (AudioEngine.beatLength + sinceLastBeat);
                }
            }

            // Without beatSync, every tap also moves the offset to the tap time. lastBeat is then
            // recorded for the next interval.
            if (!AudioEngine.beatSync)
                AudioEngine.beatOffset = AudioEngine.Time;

            lastBeat = AudioEngine.Time;
        }

        internal void CopySelection()
        {
            // The clipboard list is reused and refilled with the Clone of each selected object,
            // not the selected objects themselves.
            if (copyingObjects == null)
                copyingObjects = new List<HitObject>();
            else
                copyingObjects.Clear();

            foreach (HitObject h in selectedObjects)
            {
                copyingObjects.Add(h.Clone());
            }
        }

        internal void CutSelection()
        {
            if (selectedObjects.Count == 0)
                return;

            // Undo state is pushed before the copy and the removal, so undoing brings back the cut
            // objects.
            UndoPush();
            CopySelection();
            HitObjectManager.Remove(selectedObjects.ToArray());
            selectedObjects.Clear();
        }

        internal void PasteSelection()
        {
            if (copyingObjects == null)
                return;

            UndoPush();

            SelectNone();
            // Sorting by StartTime makes the first entry the earliest. Its offset from the
            // playhead (snapped when beatSync is on) shifts every pasted object; for example,
            // copies at 1000 and 1500 pasted at 4000 land at 4000 and 4500.
            copyingObjects.Sort(delegate(HitObject h1, HitObject h2) { return h1.StartTime.CompareTo(h2.StartTime); });

            int offset = 0;

            if (copyingObjects.Count > 0)
                offset = ((AudioEngine.beatSync ? beatSnapValue(AudioEngine.Time) : AudioEngine.Time) - copyingObjects[0].StartTime);

            // Each object is cloned again on paste, so the clipboard can be pasted repeatedly. Any
            // existing object with the same StartTime is dropped before the clone is added and
            // selected.
            foreach (HitObject h in copyingObjects)
            {
                HitObject c = h.Clone();
                c.ModifyTime(c.StartTime + offset);
                HitObjectManager.hitObjects.RemoveAll(delegate(HitObject o) { return o.StartTime == c.StartTime; });
                HitObjectManager.Add(c);
                Select(c);
            }

            HitObjectManager.Sort(false);
        }


        internal void ReverseSelection()
        {
            if (selectedObjects.Count < 1)
                return;

            // The selection is sorted first, so the new-combo flags collected below can be handed
            // out in reverse order.
            selectedObjects.Sort();

            UndoPush();

            // selectionEnd holds the latest EndTime and selectionStart the earliest StartTime of
            // the selection.
            int selectionEnd = selectedObjects[0].EndTime;
            int selectionStart = selectedObjects[0].StartTime;

            bool[] newComboStatus = new bool[selectedObjects.Count];
            for (int s = 0; s < selectedObjects.Count; s++)
            {
                newComboStatus[s] = (selectedObjects[s].Type & HitObjectType.NewCombo) > 0;
                if (selectedObjects[s].EndTime > selectionEnd)
                    selectionEnd = selectedObjects[s].EndTime;
                if (selectedObjects[s].StartTime < selectionStart)
                    selectionStart = selectedObjects[s].StartTime;
            }


            // Each object takes the new-combo flag of its mirrored position and a start time
            // reflected within the span: selectionStart + (selectionEnd - EndTime). For example, a
            // circle at 1000 and a slider from 1500 to 2000 give a span of 1000 to 2000; the
            // circle moves to 2000 and the slider to 1000.
            int i = 1;
            foreach (HitObject h in selectedObjects)
            {
                h.NewCombo = newComboStatus[selectedObjects.Count - i];
                i++;

                h.ModifyTime(selectionStart + (selectionEnd - h.EndTime));

                // A slider is also reversed in space. Its start moves to its old end position
                // (Position2), its curve points are reversed with the first replaced by that new
                // start, and ForceUpdate rebuilds it.
                if ((h.Type & HitObjectType.Slider) > 0)
                {
                    Slider s = (Slider)h;
                    List<Vector2> cp = new List<Vector2>();
                    cp.AddRange(s.sliderCurvePoints);
                    Vector2 nl = h.Position2;
                    h.ModifyPosition(nl);
                    cp.Reverse();
                    cp[0] = nl;
                    s.sliderCurvePoints = cp;
                    s.ForceUpdate();
                }
            }

            
            
            HitObjectManager.Sort(true);
        }
         
        internal void CloneSelection()
        {
            if (selectedObjects.Count < 1)
                return;

            UndoPush();

            List<HitObject> newSelection = new List<HitObject>();


            // As in ReverseSelection, selectionEnd ends up as the latest EndTime and selectionStart
            // as the earliest StartTime.
            int selectionEnd = selectedObjects[0].EndTime;
            int selectionStart = selectedObjects[0].StartTime;

            for (int s = 0; s < selectedObjects.Count; s++)
            {
                if (selectedObjects[s].EndTime > selectionEnd)
                    selectionEnd = selectedObjects[s].EndTime;
                if (selectedObjects[s].StartTime < selectionStart)
                    selectionStart = selectedObjects[s].StartTime;
            }

            // Clones start one beat after the latest EndTime, snapped to the grid, and keep their
            // spacing from the earliest StartTime. For example, with a selection from 1000 to 2000
            // and beatLength 500, an object at 1500 goes to 3000 if 2500 is on the grid.
            selectionEnd = beatSnapValue(selectionEnd + AudioEngine.beatLength);

            foreach (HitObject h in selectedObjects)
            {
                HitObject c = h.Clone();
                
                c.ModifyTime(selectionEnd + (h.StartTime - selectionStart));
                newSelection.Add(c);
                HitObjectManager.Add(c);
            }
            
            // The originals are deselected, and the clones become the selection.
            SelectNone();
            selectedObjects = newSelection;
            foreach(HitObject h in selectedObjects)
            {
                h.Selected = true;
            }
            HitObjectManager.Sort(false);
        }

        internal void DeleteSelection()
        {
            if (selectedObjects.Count == 0)
                return;

            UndoPush();
            
            HitObjectManager.Remove(selectedObjects.ToArray());
            selectedObjects.Clear();
        }

        internal void SelectAll()
        {
            SelectNone();

            // Switching to the Select tool ends any slider or spinner placement before every
            // object is selected.
            ChangeComposeTool(ComposeTools.Select);

            selectedObjects.AddRange(HitObjectManager.hitObjects);

            foreach (HitObject h in selectedObjects)
                h.Selected = true;
        }

        internal void FlipSelectionHorizontal()
        {
            if (selectedObjects.Count == 0 )
                return;

            UndoPush();

            // Mirrors X across the default gamefield width. A slider has every curve point, its
            // start circle and its Position mirrored together, and ForceUpdate rebuilds its path;
            // other objects just move.
            foreach (HitObject h in selectedObjects)
            {
                if ((h.Type & HitObjectType.Slider) > 0)
                {
                    Slider s = (Slider)h;
                    for (int cp = 0; cp < s.sliderCurvePoints.Count; cp++)
                        s.sliderCurvePoints[cp] = new Vector2(GameBase.GamefieldDefaultWidth - s.sliderCurvePoints[cp].X, s.sliderCurvePoints[cp].Y);
                    s.sliderStartCircle.ModifyPosition(new Vector2(GameBase.GamefieldDefaultWidth - h.Position.X, h.Position.Y));
                    s.Position = new Vector2(GameBase.GamefieldDefaultWidth - h.Position.X, h.Position.Y);
                    s.ForceUpdate();
                }
                else
                    h.ModifyPosition(new Vector2(GameBase.GamefieldDefaultWidth - h.Position.X, h.Position.Y));
            }
        }

        internal void RotateSelectionAnticlockwise()
        {
            if (selectedObjects.Count == 0)
                return;

            UndoPush();

            // A quarter turn about the gamefield centre: the offset (dx, dy) becomes (dy, -dx).
            // With Y growing downward, a point right of centre ends up above it.
            Vector2 cOrigin = new Vector2(GameBase.GamefieldDefaultWidth / 2, GameBase.GamefieldDefaultHeight / 2);

            foreach (HitObject h in selectedObjects)
            {
                Vector2 newPosition = new Vector2(h.Position.Y - cOrigin.Y + cOrigin.X, -(h.Position.X - cOrigin.X) + cOrigin.Y);

                if ((h.Type & HitObjectType.Slider) > 0)
                {
                    Slider s = (Slider)h;
                    for (int cp = 0; cp < s.sliderCurvePoints.Count; cp++)
                        s.sliderCurvePoints[cp] = 
                            new Vector2(s.sliderCurvePoints[cp].Y-cOrigin.Y+cOrigin.X, -(s.sliderCurvePoints[cp].X-cOrigin.X)+cOrigin.Y);
                    s.sliderStartCircle.ModifyPosition(newPosition);
                    s.Position = newPosition;
                    s.ForceUpdate();
                }
                else
                    h.ModifyPosition(newPosition);
            }
        }

        internal void RotateSelectionClockwise()
        {
            if (selectedObjects.Count == 0)
                return;

            UndoPush();

            Vector2 cOrigin = new Vector2(GameBase.GamefieldDefaultWidth / 2, GameBase.GamefieldDefaultHeight / 2);

            foreach (HitObject h in selectedObjects)
            {
                // A quarter turn the other way: (dx, dy) becomes (-dy, dx), so a point right of
                // centre ends up below it.
                Vector2 newPosition = new Vector2(-(h.Position.Y - cOrigin.Y) + cOrigin.X, (h.Position.X - cOrigin.X)+cOrigin.Y);

                if ((h.Type & HitObjectType.Slider) > 0)
                {
                    Slider s = (Slider)h;
                    for (int cp = 0; cp < s.sliderCurvePoints.Count; cp++)
                        s.sliderCurvePoints[cp] =
                            new Vector2(-(s.sliderCurvePoints[cp].Y - cOrigin.Y) + cOrigin.X, (s.sliderCurvePoints[cp].X - cOrigin.X) + cOrigin.Y);
                    s.sliderStartCircle.ModifyPosition(newPosition);
                    s.Position = newPosition;
                    s.ForceUpdate();
                }
                else
                    h.ModifyPosition(newPosition);
            }
        }

        internal void FlipSelectionVertical()
        {
            if (selectedObjects.Count == 0)
                return;

            UndoPush();

            // Mirrors Y across the default gamefield height; sliders are handled as in the
            // horizontal flip.
            foreach (HitObject h in selectedObjects)
            {
                if ((h.Type & HitObjectType.Slider) > 0)
                {
                    Slider s = (Slider)h;
                    for (int cp = 0; cp < s.sliderCurvePoints.Count; cp++)
                        s.sliderCurvePoints[cp] = new Vector2(s.sliderCurvePoints[cp].X, GameBase.GamefieldDefaultHeight - s.sliderCurvePoints[cp].Y);
                    s.sliderStartCircle.ModifyPosition(new Vector2(h.Position.X, GameBase.GamefieldDefaultHeight - h.Position.Y));
                    s.Position = new Vector2(h.Position.X, GameBase.GamefieldDefaultHeight - h.Position.Y);
                    s.ForceUpdate();
                }
                else
                    h.ModifyPosition(new Vector2(h.Position.X, GameBase.GamefieldDefaultHeight - h.Position.Y));
            }
        }

        /// <summary>
        /// The timeline's design-space position and size are scaled by WindowRatio, and the
        /// vertical window offset is added after Y is scaled.
        /// </summary>
        Rectangle TimelineRectangle
        { get { return new Rectangle((int)(GameBase.WindowRatio * TimelineX), (int)(GameBase.WindowRatio * TimelineY + GameBase.WindowVOffset), (int)(GameBase.WindowRatio * TimelineWidth), (int)(GameBase.WindowRatio * TimelineHeight)); } }
    }
}
