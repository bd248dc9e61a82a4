/*
 * End-to-end editor tests run against the shared GameHost. Each test writes a map and a silent
 * audio file with TestData, rescans the library, and enters Edit by way of SelectEdit. Input
 * reaches the editor in two steps: the real pointer is moved over gamefield positions, and the
 * editor's private click, key and drag handlers are then called by reflection. The results are
 * checked as Describe strings of HitObjectManager.hitObjects, after saving and reloading, undoing,
 * answering modal dialogs through Answer, and reading timeline pixels from the graphics device's
 * back buffer. Every test returns to Menu in a finally block, so a failure does not leave the
 * editor open for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.Configuration;
using osu.GameModes;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.HitObjects;
using Xunit;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace osu.Tests
{
    /// <summary>
    /// Under Xvfb the game window is never the active form, so GameBase raises no input events:
    /// the test moves the real pointer and calls the editor's own handlers as GameBase would.
    /// </summary>
    [Collection("Game")]
    public class EditorTests
    {
        /// <summary>
        /// Timed from 1000 ms at 150 BPM, with a storyboard sprite and nothing placed yet.
        /// </summary>
        private const string SPRITE = "4,Foreground,Centre,100,100,2000,3000,over.png";
        /// <summary>
        /// The sprite line, with a trailing newline, becomes the map's events. The save test checks
        /// that this exact line is still in the saved file.
        /// </summary>
        private static readonly string MAP = TestData.Map("Edit Song", "Edit", SPRITE + "\n", "1000,400,4,1,0", "");

        private readonly GameHost game;

        public EditorTests(GameHost game)
        {
            this.game = game;
        }

        /// <summary>
        /// The method is looked up by name among private instance methods. A wrong name makes
        /// GetMethod return null, and the call then throws. Exceptions from the handler itself
        /// arrive wrapped in TargetInvocationException.
        /// </summary>
        private static object Call(Editor editor, string method, params object[] args)
        {
            return typeof(Editor).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, args);
        }

        /// <summary>
        /// Moves the pointer over a gamefield position and lets the editor see it for a few frames.
        /// </summary>
        private void PointAt(float x, float y)
        {
            int time = game.Do(() =>
            {
                // Gamefield coordinates (512×384 space, as the positions used below suggest) are
                // turned into window client coordinates. Mouse.SetPosition expects those and
                // truncates them to whole pixels.
                Vector2 display = GameBase.GamefieldToDisplay(new Vector2(x, y));
                Mouse.SetPosition((int)display.X, (int)display.Y);
                return GameBase.Time;
            });
            // Waiting for more than 100 ms of game time lets several frames read the new pointer
            // position before the next step.
            GameHost.WaitFor(() => GameBase.Time > time + 100);
        }

        private void Click(Editor editor, bool right)
        {
            game.Do(() =>
            {
                // The handler reads GameBase's button fields rather than the mouse, so they are
                // set around the call. They are released straight afterwards so later frames see
                // no held button.
                GameBase.mouseLeft = right ? ButtonState.Released : ButtonState.Pressed;
                GameBase.mouseRight = right ? ButtonState.Pressed : ButtonState.Released;
                Call(editor, "Game1_OnClick", null, EventArgs.Empty);
                GameBase.mouseLeft = GameBase.mouseRight = ButtonState.Released;
            });
        }

        private void Key(Editor editor, Keys key)
        {
            game.Do(() => Call(editor, "Game1_OnKeyPressed", null, key));
        }

        private void SeekTo(int time)
        {
            // seekTo takes seconds of stream, and Time is the stream position plus the offset. So
            // the offset is subtracted first: map time 1800 with a 200 ms offset seeks to 1.6 s.
            game.Do(() => AudioEngine.seekTo((time - ConfigManager.sOffset) / 1000f));
        }

        /// <summary>
        /// Writes an empty map with the given timing beside a silent audio of the given length and opens it in the editor.
        /// </summary>
        private Editor Edit(string title, string timingPoint, int seconds)
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // The same helper sets both the map's title and its audio length in seconds. An empty
            // timing string gives a map with no timing at all.
            TestData.WriteMap(title, "Edit", seconds, TestData.Map(title, "Edit", "", timingPoint, ""));
            game.Do(() =>
            {
                BeatmapManager.ProcessBeatmaps();
                BeatmapManager.Current = BeatmapManager.BeatmapAvailable.Find(b => b.Title == title);
            });
            game.ChangeModeAndWait(GameStates.SelectEdit);
            game.Do(() => GameBase.Instance.ChangeMode(GameStates.Edit));
            // Waiting until the fade is idle means the editor is fully running before any input is
            // sent to it.
            GameHost.WaitFor(() => GameBase.GameState == GameStates.Edit && GameBase.FadeState == GameBase.FadeStates.Idle);
            return game.Do(() => (Editor)GameBase.running);
        }

        /// <summary>
        /// Starts the job on the game thread, gives each modal dialog it opens the next answer, and waits for it to return.
        /// </summary>
        private void Answer(Action job, params DialogResult[] answers)
        {
            // BeginInvoke queues the job on the form's thread and returns at once. This thread
            // stays free to answer the modal dialogs that the job blocks on.
            IAsyncResult done = GameBase.Form.BeginInvoke(job);
            List<Form> answered = new List<Form>();
            foreach (DialogResult answer in answers)
            {
                Form dialog = null;
                // Each loop picks the first modal form not yet answered, so answers go to dialogs
                // in the order they open. Polling repeats until such a form appears.
                GameHost.WaitFor(() => (dialog = game.Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !answered.Contains(f)))) != null);
                answered.Add(dialog);
                // Setting DialogResult on a form shown modally closes it, and that lets the job
                // run on to its next dialog or to its end.
                game.Do(() => dialog.DialogResult = answer);
            }
            // The method returns only once the job itself has finished, after its last dialog.
            GameHost.WaitFor(() => done.IsCompleted);
        }

        [Fact]
        public void PlacedObjectsAreSavedToAFileThatLoadsBackTheSame()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // WriteMap returns the map's path, and an 8×8 over.png is written beside it for the
            // storyboard sprite. The audio is 8 seconds long.
            TestData.WriteImage(Path.Combine(Path.GetDirectoryName(TestData.WriteMap("Edit Song", "Edit", 8, MAP)), "over.png"), 8, 8);
            game.Do(() =>
            {
                BeatmapManager.ProcessBeatmaps();
                BeatmapManager.Current = BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Edit Song");
            });
            game.ChangeModeAndWait(GameStates.SelectEdit);
            try
            {
                game.Do(() => GameBase.Instance.ChangeMode(GameStates.Edit));
                GameHost.WaitFor(() => GameBase.GameState == GameStates.Edit && GameBase.FadeState == GameBase.FadeStates.Idle);
                Editor editor = game.Do(() => (Editor)GameBase.running);

                // W is pressed before the click and again after it. The circle gets Whistle, while
                // the slider placed later has the Normal sound, as the expected strings show.
                SeekTo(1800);
                PointAt(128, 128);
                Key(editor, Keys.W);
                Click(editor, false);
                Key(editor, Keys.W);

                // After D3 and Q, the next object comes out as a slider flagged SliderNewCombo in
                // the expected strings.
                Key(editor, Keys.D3);
                Key(editor, Keys.Q);
                // The left click at 2600 starts the slider at 256,192. The pointer then moves to
                // 384,192, and a right click at 3400 finishes it. The expected end is 3331, not
                // 3400, with one segment 128 long between the two points.
                SeekTo(2600);
                PointAt(256, 192);
                Click(editor, false);
                PointAt(384, 192);
                SeekTo(3400);
                Click(editor, true);

                // After D4 and E, a spinner with Finish runs from 4200 to 5000. The expected
                // string places it at 256,192 even though the pointer is at 256,320.
                Key(editor, Keys.D4);
                Key(editor, Keys.E);
                SeekTo(4200);
                PointAt(256, 320);
                Click(editor, false);
                SeekTo(5000);
                Click(editor, true);

                game.Do(() =>
                {
                    editor.SaveFile();
                    List<string> placed = HitObjectManager.hitObjects.ConvertAll(Describe);
                    Assert.Equal(new[]
                    {
                        "HitCircle 128,128 1800-1800 Normal Whistle",
                        "Slider 256,192 2600-3331 SliderNewCombo Normal 2x128 256,192;384,192",
                        "Spinner 256,192 4200-5000 Spinner Finish"
                    }, placed);

                    Beatmap saved = BeatmapManager.Current;
                    // Saving updates the current map's counts: one object of each kind, three in
                    // all.
                    Assert.Equal(new[] { 1, 1, 1, 3 }, new[] { saved.countNormal, saved.countSlider, saved.countSpinner, saved.ObjectCount });
                    Assert.Contains(SPRITE, File.ReadAllLines(saved.Filename));

                    // Unsaved setup and timing edits are reverted with the objects, so nothing is left to save.
                    saved.DifficultyHpDrainRate = 2;
                    // The timing edit is made on the live timing point. The reload below must
                    // throw it away together with the changed HP value.
                    AudioEngine.TimingPoints[0].beatLength = 399.6;
                    editor.LoadFile(false);
                    Assert.Equal(placed, HitObjectManager.hitObjects.ConvertAll(Describe));
                    // After the reload there is nothing left to save, so CheckForChanges returns
                    // false.
                    Assert.False((bool)Call(editor, "CheckForChanges"));
                });

                Key(editor, Keys.Escape);
                // Escape leaves the editor for SelectEdit. The wait for the fade to end comes
                // before the finally block starts another mode change.
                GameHost.WaitFor(() => GameBase.GameState == GameStates.SelectEdit && GameBase.FadeState == GameBase.FadeStates.Idle);
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }

        [Fact]
        public void DragsAndClonesAreUndoneOneStepEach()
        {
            Editor editor = Edit("Undo Song", "1000,400,4,1,0", 8);
            try
            {
                SeekTo(1800);
                PointAt(128, 128);
                Click(editor, false);
                // D1 and a second click on the same spot select the placed circle, going by the
                // drag that follows.
                Key(editor, Keys.D1);
                PointAt(128, 128);
                Click(editor, false);
                PointAt(128, 128);

                // The first Game1_OnDrag starts at the circle. The second one sees the pointer at
                // 192,192.
                game.Do(() => Call(editor, "Game1_OnDrag", null, EventArgs.Empty));
                PointAt(192, 192);
                game.Do(() => Call(editor, "Game1_OnDrag", null, EventArgs.Empty));
                // The pointer leaves the field at -64,192 before Game1_OnEndDrag, yet the circle
                // stays where the last drag put it.
                PointAt(-64, 192);
                game.Do(() =>
                {
                    Call(editor, "Game1_OnEndDrag", null, EventArgs.Empty);
                    Assert.Equal(new[] { "HitCircle 192,192 1800-1800 Normal Normal" }, HitObjectManager.hitObjects.ConvertAll(Describe));
                    // A single Undo reverts the whole drag, not each drag step.
                    editor.Undo();
                    Assert.Equal(new[] { "HitCircle 128,128 1800-1800 Normal Normal" }, HitObjectManager.hitObjects.ConvertAll(Describe));

                    editor.SelectAll();
                    // Cloning the selected circle doubles the count, and one Undo removes the
                    // whole clone.
                    editor.CloneSelection();
                    Assert.Equal(2, HitObjectManager.hitObjects.Count);
                    editor.Undo();
                    Assert.Equal(new[] { "HitCircle 128,128 1800-1800 Normal Normal" }, HitObjectManager.hitObjects.ConvertAll(Describe));
                });
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }

        [Fact]
        public void CancelledOpenAndSubmitGiveTheEditorItsInputBack()
        {
            Editor editor = Edit("Cancel Song", "1000,400,4,1,0", 8);
            try
            {
                SeekTo(1800);
                PointAt(128, 128);
                // A circle is placed first, so the editor has unsaved work when the dialogs open.
                Click(editor, false);

                // Open shows one dialog, which is cancelled. The editor must have its input back
                // afterwards, with no menu left active.
                Answer(editor.Open, DialogResult.Cancel);
                Assert.False(game.Do(() => GameBase.MenuActive));

                game.Do(() => ConfigManager.sUsername = "");
                // With the username empty, Submit opens two dialogs in turn. The first gets Cancel
                // and the second OK.
                Answer(editor.Submit, DialogResult.Cancel, DialogResult.OK);
                Assert.False(game.Do(() => GameBase.MenuActive));
            }
            finally
            {
                // The username is set back to "tester" even if an assertion fails.
                game.Do(() => ConfigManager.sUsername = "tester");
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }

        /// <summary>
        /// Zoomed in, far from the start of a map with no timing, the ticks drawn along the timeline's bottom row
        /// must sit at the multiples of the editor's 250 ms spacing (the centre marker's columns aside).
        /// </summary>
        [Fact]
        public void TimelineTicksOfAnUntimedMapLieOnMultiplesOfTheirSpacing()
        {
            // An empty timing string gives a map with no timing points, and 40 s of audio leaves
            // room to seek to 32000.
            Editor editor = Edit("Untimed Song", "", 40);
            try
            {
                SeekTo(32000);
                game.Do(() =>
                {
                    // Ten presses of the zoom-in button widen the gap between ticks.
                    for (int i = 0; i < 10; i++)
                        Call(editor, "timelinePlus_OnClick", null, EventArgs.Empty);
                });
                PointAt(256, 192);
                game.Do(() =>
                {
                    GraphicsDevice device = GameBase.graphics.GraphicsDevice;
                    device.Clear(Microsoft.Xna.Framework.Graphics.Color.Black);
                    // The timeline is drawn alone onto a cleared black frame, so any pixel that is
                    // not black on the checked row comes from the timeline.
                    Call(editor, "DrawTimeline");
                    // The bitmap that the graphics device draws into is a private field, so it is
                    // read by reflection.
                    Bitmap frame = (Bitmap)typeof(GraphicsDevice).GetField("backBuffer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
                    Rectangle timeline = (Rectangle)typeof(Editor).GetProperty("TimelineRectangle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor, null);
                    int centre = timeline.Left + timeline.Width / 2;
                    List<int> drawn = new List<int>();
                    // The scan stays one pixel inside the left and right borders, on the row two
                    // pixels above the bottom. It skips the three columns around the centre
                    // marker.
                    for (int x = timeline.Left + 1; x < timeline.Right - 1; x++)
                        if (Math.Abs(x - centre) > 1 && frame.GetPixel(x, timeline.Bottom - 2).ToArgb() != System.Drawing.Color.Black.ToArgb())
                            drawn.Add(x);
                    List<int> expected = new List<int>();
                    // Expected ticks start at the first multiple of 250 after the time at the left
                    // edge. A left edge at 31870 gives 31870 / 250 × 250 + 250 = 32000. They
                    // continue every 250 ms up to the right edge, and each time is turned back
                    // into a column.
                    for (int t = (int)Call(editor, "TimelinePosToTime", timeline.Left + 1) / 250 * 250 + 250; t < (int)Call(editor, "TimelinePosToTime", timeline.Right - 1); t += 250)
                    {
                        int x = (int)Call(editor, "TimeToTimelinePos", (double)t);
                        if (Math.Abs(x - centre) > 1)
                            expected.Add(x);
                    }
                    // The columns must match exactly and in order, with no extra or missing tick.
                    Assert.Equal(expected, drawn);
                });
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }

        private static string Describe(HitObject h)
        {
            // The format is type name, position, start–end, type flags and sound. For example:
            // "HitCircle 128,128 1800-1800 Normal Whistle".
            string s = h.GetType().Name + " " + h.Position.X + "," + h.Position.Y + " " + h.StartTime + "-" + h.EndTime + " " + h.Type + " " + h.SoundType;
            Slider slider = h as Slider;
            // Sliders add their segment count, length and curve points, as in "2x128
            // 256,192;384,192".
            if (slider != null)
                s += " " + slider.SegmentCount + "x" + slider.sliderLength + " " + string.Join(";", slider.sliderCurvePoints.ConvertAll(p => p.X + "," + p.Y).ToArray());
            return s;
        }
    }
}
