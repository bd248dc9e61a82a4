/*
 * Runs the beatmap editor as a game component. Initialize resets the editing state, loads the
 * beatmap, builds the menus and restores the last snap, grid, curve and spacing settings from
 * config. It then subscribes to GameBase's input events and opens the Timing menu if the song has
 * no timing points, or the Compose menu if it does. Dispose unwinds the same steps in reverse and
 * writes those settings back to config. Between the two, the class keeps a selection list with a
 * change flag, inserts or removes break events around hit objects, and zips the beatmap folder
 * into an .osz package.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Configuration;
using osu.Forms.Editor;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Graphics.UserInterface;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using osu.Audio;
using osu.Managers;
using osu.Online;
using Un4seen.Bass;

#pragma warning disable 162

namespace osu.GameModes
{
    partial class Editor : DrawableGameComponent
    {
        internal Editor(Game game)
            : base(game)
        {
            // The editor control is created only once and kept on GameBase, so later Editor
            // instances reuse it.
            if (GameBase.EditorControl == null)
                GameBase.EditorControl = new EditorControl();
            

            // Loads content from the embedded Resource1 resources; Dispose unloads this manager.
            content = new ResourceContentManager(GameBase.Instance.Services, Resource1.ResourceManager);
        }

        internal static bool isBeatSnapping
        {
            get
            {
                // Snapping to beats needs a timing point to measure beats from, so it is off until
                // at least one exists.
                return AudioEngine.TimingPoints.Count > 0;
            }
        }

        /// <summary>
        /// Fills the gap around the current audio time with a break. The start is 200 ms after the
        /// last object that ended before now, and the end is the next object's start minus the
        /// pre-empt time. For example, an object ending at 10000, a next one starting at 20000 and
        /// PreEmpt 1200 give a break from 10200 to 18800. An object that spans the current time
        /// matches neither branch, and with no object on one side that bound stays 0, so nothing is
        /// inserted.
        /// </summary>
        private void BreakTimeInsert()
        {
            int startTime = 0;
            int endTime = 0;
            foreach (HitObject h in HitObjectManager.hitObjects)
            {
                if (h.EndTime < AudioEngine.Time)
                {
                    startTime = h.EndTime + 200;
                }
                else if (h.StartTime > AudioEngine.Time)
                {
                    endTime = h.StartTime - HitObjectManager.PreEmpt;
                    break;
                }
            }
            if (startTime != 0 && endTime != 0 && startTime < endTime)
            {
                // Existing breaks whose start or end falls inside the new range are removed first,
                // so the new break replaces them rather than overlapping.
                var removeBrk =
                    eventManager.eventBreaks.FindAll(e => e.StartTime >= startTime && e.StartTime <= endTime 
                                                       || e.EndTime >= startTime && e.EndTime <= endTime);
                foreach (EventBreak eb in removeBrk)
                    eventManager.Remove(eb);
                eventManager.Add(new EventBreak(startTime, endTime));
            }
        }


        /// <summary>
        /// Removes every break that contains the start or end time of any hit object. Matches are
        /// only collected in the loops and removed afterwards, because removing from eventBreaks
        /// while enumerating it would invalidate the enumeration.
        /// </summary>
        private void BreakTimeFix()
        {
            List<osu.GameplayElements.Events.Event> removeBreaks = new List<osu.GameplayElements.Events.Event>();
            foreach (HitObject h in HitObjectManager.hitObjects)
            {
                foreach (EventBreak b in eventManager.eventBreaks)
                {
                    if (h.StartTime >= b.StartTime && h.StartTime <= b.EndTime || h.EndTime >= b.StartTime && h.EndTime <= b.EndTime)
                    {
                        removeBreaks.Add(b);
                    }
                }
            }
            foreach (osu.GameplayElements.Events.Event b in removeBreaks) eventManager.Remove(b);
        }

        /// <summary>
        /// Order matters here. A fresh HitObjectManager must exist before LoadFile runs, and the
        /// ChangeX calls depend on the menus created just before them.
        /// </summary>
        public override void Initialize()
        {
            SkinManager.LoadSkin();
            ChatEngine.SetWatching("");

            if (GameBase.graphics.IsFullScreen)
                GameBase.ToggleFullscreen();

            HistoryBackward = new List<UndoState>();
            HistoryForward = new Stack<UndoState>();

            HitObjectManager.Bookmarks = new List<int>(); 
            ModManager.Reset();
            Player.currentScore = null;

            GameBase.ShowMenu(this);
            GameBase.WindowsMouse(true);
            
            // Only when the beatmap has no title are both title and artist taken from the audio
            // file's metadata, so an existing artist is kept otherwise.
            if (BeatmapManager.Current.Title.Length == 0)
            {
                BeatmapManager.Current.Title = AudioEngine.audioTitle;
                BeatmapManager.Current.Artist = AudioEngine.audioArtist;
            }

            lastBeat = 0;
            selectedObjects = new List<HitObject>();
            TimelineVisibleObjects = new List<HitObject>();
            HitObjectManager = new HitObjectManager(true);

            LoadFile(false);
            
            timelineManager = new SpriteManager();

            CreateMenus();

            ChangeComposeTool(ComposeTools.Normal);
            ChangeGridSize(ConfigManager.sGridSize);
            ChangeSnapDivisor(ConfigManager.sBeatSnapDivisor);
            ChangeSliderCurve(ConfigManager.sSliderCurveType);
            ChangeAltDistance((float)ConfigManager.sDistanceSpacing);

            GameBase.EditorControl.AudioRateChanged(100);
            GameBase.EditorControl.TimeSignatureChanged(AudioEngine.timeSignature);

            lineManager = new LineManager();
            lineManager.Init(GameBase.graphics.GraphicsDevice, content);
            
            base.Initialize();

            // These nine handlers are attached to static GameBase events. Dispose detaches the
            // same nine, and any handler added here must also be removed there, or the static
            // events keep calling into a disposed editor.
            GameBase.OnClick += Game1_OnClick;
            GameBase.OnDoubleClick += Game1_OnDoubleClick;
            GameBase.OnDrag += Game1_OnDrag;
            GameBase.OnKeyPressed += Game1_OnKeyPressed;
            GameBase.OnKeyRepeat += Game1_OnKeyRepeat;
            GameBase.OnClickRepeat += GameBase_OnClickRepeat;
            GameBase.OnEndDrag += Game1_OnEndDrag;
            GameBase.OnMouseWheelDown += GameBase_OnMouseWheelDown;
            GameBase.OnMouseWheelUp += GameBase_OnMouseWheelUp;
            
            AudioEngine.SetVolumeMusic(100);

			// Takes a playback channel from each metronome sample and keeps the handle for later
			// ticks.
			s_metronomeHigh = Bass.BASS_SampleGetChannel(AudioEngine.s_MetronomeHigh, false);
			s_metronomeLow = Bass.BASS_SampleGetChannel(AudioEngine.s_MetronomeLow, false);

            // A beatmap without timing points opens on the Timing menu, since beat snapping
            // depends on them.
            if (AudioEngine.TimingPoints.Count == 0)
                LoadMenu(Menus.Timing);
            else
                LoadMenu(Menus.Compose);

            GameBase.EditorControl.MenuChanged(CurrentMenu);

            GameBase.EditorControl.SliderCurveTypeChanged(SliderCurveType);

            // Returning from a test play seeks back to the tested position. TestTime is in
            // milliseconds and seekTo takes seconds, so 45000 becomes 45.0. The flag is then
            // cleared so the seek happens only once.
            if (GameBase.TestMode) {
                AudioEngine.seekTo((float)GameBase.TestTime / 1000);
                GameBase.TestMode = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            GameBase.HideMenu();
            GameBase.WindowsMouse(false);
            GameBase.ResizeGamefield(GameBase.GamefieldDefaultWidth);
            GameBase.ChangeCursor();
            
            content.Unload();

            // Persists the current editor settings so the next Initialize restores them through
            // the ChangeX calls.
            ConfigManager.sBeatSnapDivisor = beatSnapDivisor;
            ConfigManager.sGridSize = this.gridSize;
            ConfigManager.sSliderCurveType = this.SliderCurveType;
            ConfigManager.sDistanceSpacing = this.altSpacingFactor;

            GameBase.Game.Components.Remove(beatDivisorSlider);

            GameBase.OnClick -= Game1_OnClick;
            GameBase.OnDoubleClick -= Game1_OnDoubleClick;
            GameBase.OnDrag -= Game1_OnDrag;
            GameBase.OnKeyPressed -= Game1_OnKeyPressed;
            GameBase.OnKeyRepeat -= Game1_OnKeyRepeat;
            GameBase.OnEndDrag -= Game1_OnEndDrag;
            GameBase.OnClickRepeat -= GameBase_OnClickRepeat;
            GameBase.OnMouseWheelDown -= GameBase_OnMouseWheelDown;
            GameBase.OnMouseWheelUp -= GameBase_OnMouseWheelUp;

            // The managers are checked for null because Dispose may run before they were ever
            // created.
            if (uiManager != null) uiManager.Dispose();

            if (eventManager != null) eventManager.Dispose();

            if (HitObjectManager != null) HitObjectManager.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Saves first so the package contains the current state of the beatmap. MenuActive stays
        /// set while the modal dialogs are open.
        /// </summary>
        internal void PackageOsz()
        {
            SaveFile();
            GameBase.MenuActive = true;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.AddExtension = true;
            saveFileDialog.Filter = "Packaged Beatmaps|*.osz";
            saveFileDialog.DefaultExt = ".osz";
            saveFileDialog.FileName = GameBase.WindowsFilenameStrip(BeatmapManager.Current.SortTitle) + ".osz";
            DialogResult result = saveFileDialog.ShowDialog(GameBase.Form);

            // The cleanup prompt runs whether or not the save dialog was confirmed.
            DeleteUnnecessaryFiles();

            if (result == DialogResult.OK)
            {
                // ZipStrings.CodePage is a static setting, so it also affects every later zip
                // operation in the process.
                ICSharpCode.SharpZipLib.Zip.ZipStrings.CodePage = 932;
                ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();
                // Only top-level files of the beatmap folder are added, since recursion is off.
                // The filter requires a final run of non-'z' characters, so names ending in 'z',
                // such as earlier .osz packages, are left out.
                fz.CreateZip(saveFileDialog.FileName, BeatmapManager.Current.ContainingFolder, false, @"[^z]+$");

                MessageBox.Show("Package created!", @"osu!", MessageBoxButtons.OK);
            }
            GameBase.MenuActive = false;
        }

        /// <summary>
        /// A file is kept if it is a .osu or .wav file, equals the audio filename, or is named by
        /// any event's Filename. Every other file is offered for deletion, and files are deleted
        /// only if the user answers Yes. No prompt appears when nothing qualifies.
        /// </summary>
        private void DeleteUnnecessaryFiles()
        {
            List<string> toDelete = new List<string>();
            foreach (string file in Directory.GetFiles(BeatmapManager.Current.ContainingFolder))
            {
                if (Path.GetExtension(file) == ".osu" || file == BeatmapManager.Current.AudioFilename || Path.GetExtension(file) == ".wav") continue;
                bool found = false;
                foreach (osu.GameplayElements.Events.Event e in eventManager.events)
                    if (e.Filename == Path.GetFileName(file))
                        found = true;
                if (found) continue;
                toDelete.Add(file);
            }
            if (toDelete.Count > 0 && DialogResult.Yes == MessageBox.Show("There are files in this beatmap's directory that are not used!  Do you wish to remove these? (recommended)",
                                   "osu!", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                foreach (string file in toDelete)
                    File.Delete(file);
        }

        /// <summary>
        /// Each object's Selected flag mirrors its membership in selectedObjects, so the flags are
        /// cleared before the list is emptied.
        /// </summary>
        internal void SelectNone() {
            for (int i=0;i<selectedObjects.Count;i++) {
                HitObject h = selectedObjects[i];
                h.Selected = false;
            }
            // selectionChanged is set even when nothing was selected, so code reading the flag may
            // redo its work needlessly but never misses a change.
            selectionChanged = true;
            selectedObjects.Clear();
        }

        internal void Select(HitObject h) {
            // The Contains check keeps selectedObjects free of duplicates.
            if (!selectedObjects.Contains(h)) {
                selectedObjects.Add(h);
                h.Selected = true;
            }
            selectionChanged = true;
        }

        internal void Deselect(HitObject h) {
            if (selectedObjects.Contains(h)) {
                selectedObjects.Remove(h);
                h.Selected = false;
            }
            selectionChanged = true;
        }

        public bool Metronome = true;
        /// <summary>
        /// The line colours are semi-transparent, with alpha values between 160 and 230.
        /// </summary>
        readonly Microsoft.Xna.Framework.Graphics.Color lineColourWhite = new Microsoft.Xna.Framework.Graphics.Color(255, 255, 255, 230);
        readonly Microsoft.Xna.Framework.Graphics.Color lineColourAlphaWhite = new Microsoft.Xna.Framework.Graphics.Color(255, 255, 255, 200);
        readonly Microsoft.Xna.Framework.Graphics.Color lineColourAlphaBlue = new Microsoft.Xna.Framework.Graphics.Color(50, 128, 255, 170);
        readonly Microsoft.Xna.Framework.Graphics.Color lineColourAlphaOrange = new Microsoft.Xna.Framework.Graphics.Color(255, 255, 0, 160);
        readonly Microsoft.Xna.Framework.Graphics.Color lineColourAlphaViolet = new Microsoft.Xna.Framework.Graphics.Color(128, 0, 128, 160);
        readonly Microsoft.Xna.Framework.Graphics.Color lineColourAlphaRed = new Microsoft.Xna.Framework.Graphics.Color(255, 0, 0, 170);
        float altSpacingFactor;
        pSliderBar beatDivisorSlider;
        pSprite beatDivisorText;
        int currBeat, currBeatTotal;
        int currStanza;
        int currTimingPoint;
        bool distSnapOverride;
        internal EventManager eventManager;
        bool gridSnapOverride;
        int gridSize;
        bool HelpDisplayed;
        pSprite[] helpScreens;
        bool hoveredResizeMode;
        internal HitObjectManager HitObjectManager;
        int lastMetronomeBeat;
        pSprite rateArrow;
        pSprite seekAdd;
        pSprite seekDel;
        pSprite seekNext;
        pSprite seekPrev;
        pSprite seekReset;
        pSprite seekbar1;
        bool ShiftPressed;
        pSprite sliderBarTitle;
        Slider.CurveTypes SliderCurveType;
        pSprite sliderTickDisplay;
        pSprite sliderVelocityDisplay;
        pSprite[] soundAdditionSprites;
        pSprite timeText;
        pSprite timeText2;
        pSprite topmenuSelection;
        SpriteManager uiManager;

        LineManager lineManager;

        internal List<HitObject> copyingObjects;

        /// <summary>
        /// Select, Deselect and SelectNone all set selectionChanged whether or not membership
        /// actually changed.
        /// </summary>
        bool selectionChanged; //whether the selection of objects has changed.
        List<HitObject> selectedObjects;
        List<HitObject> TimelineVisibleObjects;
        Slider selectedSlider;
        int selectedSliderIndex;

        DragCapture DragCaptured;
        Vector2 DragPoint1;
        Vector2 DragPoint2;
        int TimelineDisplayRange;
        int timelineDrag1;
        int timelineDrag2;
        bool timelineDragSelect;
        int TimelineLeftBound;
        SpriteManager timelineManager;
        int TimelineRightBound;
        /// <summary>
        /// These hold the channel handles obtained in Initialize, not the sample handles
        /// themselves.
        /// </summary>
        int s_metronomeHigh;
        int s_metronomeLow;

        int lastBeat;
        /// <summary>
        /// Timeline position and size in pixels: the timeline starts at (20, 25) and is 420 wide by
        /// 35 high.
        /// </summary>
        readonly int TimelineHeight = 35;
        readonly int TimelineX = 20;
        readonly int TimelineY = 25;
        double TickSpacing = 250;
        float TimelineMagnification = 1f;
        int TimelineTickHeight = 10;
        int TimelineWidth = 420;

        bool altPressed;
        bool controlPressed;
        bool dragSelection;
        Vector2 dragStartPosOffset;
        int dragStartTimeOffset;
        /// <summary>
        /// Undo history goes into HistoryBackward and redo history into HistoryForward, and
        /// Initialize recreates both as empty collections.
        /// </summary>
        List<UndoState> HistoryBackward;
        Stack<UndoState> HistoryForward;
        osu.GameplayElements.Events.Event hoveredEvent;
        HitObject hoveredObject;
        bool InGamefield;
        bool InTimeline;
        bool IsDragging;
        bool IsDragModified;
        HitObject mouseCircle;
        ContentManager content;
        bool bookmarkMenuActive;

        pSprite[] composeToolSprites;
        ComposeTools CurrentComposeTool;
        LeftControlset CurrentLeftControlset;
        Menus CurrentMenu;

        static Dictionary<SoundAdditions, bool> soundAdditionStatus;

        pSprite beatBpmDisplay;
        pSprite beatDisplay;
        pSprite beatOffsetDisplay;
        pSprite[] beatSquares;
        /// <summary>
        /// beatSnapDivisor is static, so it is shared by every Editor instance and written to
        /// config on Dispose.
        /// </summary>
        internal static int beatSnapDivisor;
        Slider sliderPlacementCircle;
        Vector2 sliderPlacementPoint;
        int snapX;
        int snapY;
        Spinner spinnerPlacementCircle;
    }
}
