/*
 * Holds the state of the beatmap editor and wires it into the game: Initialize loads the map into
 * a fresh HitObjectManager, builds the menus, restores the editor settings saved in ConfigManager
 * and subscribes to GameBase's input events, and Dispose writes those settings back, unsubscribes
 * and disposes the managers. Between the two, the selection list, the undo and redo histories, the
 * timeline geometry and the drag state are shared by the methods of this partial class. Helpers
 * here insert or prune break events around hit objects, keep each object's Selected flag in step
 * with the selection list, and package the map folder as an .osz archive.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using osu.Gameplay_Elements;
using Un4seen.Bass;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using osu.Graphics;
using osu.Audio;
using osu.Events;
using osu.Managers;
using osu.Graphics.UI_Elements;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

namespace osu.Game_Modes
{
    partial class Editor : DrawableGameComponent
    {
        List<int>beatMemory=new List<int>();
        bool bookmarkMenuActive;
        ContentManager content;
        int currBeat;
        int currStanza;
        bool distSnapOverride;
        internal EventManager eventManager;
        bool gridSnapOverride;
        internal HitObjectManager HitObjectManager;
        int lastMetronomeBeat;
        LineManager lineManager;
        int s_metronomeHigh;
        int s_metronomeLow;
        /// <summary>
        /// Semi-transparent colours for lines drawn by the editor; the fourth component is alpha,
        /// so 170 of 255 is about two-thirds opaque.
        /// </summary>
        readonly Color lineColourAlphaBlue = new Color(50, 128, 255, 170);
        readonly Color lineColourAlphaOrange = new Color(255, 255, 0, 160);
        readonly Color lineColourAlphaRed = new Color(255, 0, 0, 170);
        readonly Color lineColourAlphaViolet = new Color(128, 0, 128, 160);
        readonly Color lineColourAlphaWhite = new Color(255, 255, 255, 200);
        readonly Color lineColourWhite = new Color(255, 255, 255, 230);
        List<HitObject> TimelineVisibleObjects;
        /// <summary>
        /// Fixed timeline placement and height in pixels; the width, tick height and magnification
        /// below are mutable.
        /// </summary>
        readonly int TimelineHeight = 35;
        readonly int TimelineX = 20;
        readonly int TimelineY = 25;
        /// <summary>
        /// Static, so the divisor is shared by all editor instances and readable from outside;
        /// Dispose copies it into ConfigManager.
        /// </summary>
        internal static int beatSnapDivisor;
        double TickSpacing = 250;
        float TimelineMagnification = 1;
        int TimelineTickHeight = 10;
        int TimelineWidth = 420;
        int lastBeat;
        public bool Metronome = true;

        /// <summary>
        /// Static map of which sound additions are currently switched on.
        /// </summary>
        static Dictionary<SoundAdditions, bool> soundAdditionStatus;
        pSprite beatBpmDisplay;
        pSprite beatDisplay;
        pSprite beatOffsetDisplay;
        pSprite[] beatSquares;
        pSprite[] composeToolSprites;
        ComposeTools CurrentComposeTool;
        LeftControlset CurrentLeftControlset;
        Menus CurrentMenu;
        int gridSize;
        bool HelpDisplayed;
        pSprite[] helpScreens;
        pSprite rateArrow;
        pSprite seekbar1;
        pSprite sliderVelocityDisplay;
        pSprite timeText;
        pSprite topmenuSelection;
        SpriteManager uiManager;

        internal List<HitObject> copyingObjects;
        List<HitObject> selectedObjects;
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

        bool altPressed;
        bool controlPressed;
        bool dragSelection;
        Vector2 dragStartPosOffset;
        int dragStartTimeOffset;
        /// <summary>
        /// Undo history as a list and redo history as a stack; both are replaced with empty
        /// collections on each Initialize.
        /// </summary>
        List<UndoState> HistoryBackward;
        Stack<UndoState> HistoryForward;
        Event hoveredEvent;
        HitObject hoveredObject;
        bool InGamefield;
        bool InTimeline;
        bool IsDragging;
        bool IsDragModified;
        HitObject mouseCircle;
        Slider sliderPlacementCircle;
        Vector2 sliderPlacementPoint;
        int snapX;
        int snapY;
        Spinner spinnerPlacementCircle;

        float altSpacingFactor;
        SliderBar beatDivisorSlider;
        pSprite beatDivisorText;
        int currBeatTotal;
        int currTimingPoint;
        bool hoveredResizeMode;
        pSprite seekAdd;
        pSprite seekDel;
        pSprite seekNext;
        pSprite seekPrev;
        pSprite seekReset;
        bool ShiftPressed;
        pSprite sliderBarTitle;
        Slider.CurveTypes SliderCurveType;
        pSprite sliderTickDisplay;
        pSprite[] soundAdditionSprites;
        pSprite timeText2;

        internal Editor(Game game)
            : base(game)
        {
            // Loads content from the compiled Resource1 resources rather than the content folder;
            // Dispose unloads it.
            content = new ResourceContentManager(GameBase.Instance.Services, Resource1.ResourceManager);
        }

        /// <summary>
        /// Snapping to beats needs a tempo reference, so it is only available once at least one
        /// timing point exists.
        /// </summary>
        internal static bool isBeatSnapping
        {
            get
            {
                return AudioEngine.TimingPoints.Count > 0;
            }
        }

        /// <summary>
        /// Creates a break between the hit objects on either side of the current playback time.
        /// </summary>
        private void BreakTimeInsert()
        {
            int startTime = 0, endTime = 0;
            // If hitObjects is in time order, startTime ends as 200 ms after the last object that
            // ends before the playhead, and the loop stops at the first object starting after it.
            // An object spanning the playhead sets neither value.
            foreach (HitObject h in HitObjectManager.hitObjects)
            {
                if (h.EndTime < AudioEngine.Time)
                    startTime = h.EndTime + 200;
                else if (h.StartTime > AudioEngine.Time)
                {
                    // The break ends PreEmpt early so it is over before the next object starts to
                    // appear; with objects ending at 10000 and starting at 15000 and a PreEmpt of
                    // 1200, the break covers 10200 to 13800.
                    endTime = h.StartTime - HitObjectManager.PreEmpt;
                    break;
                }
            }

            // A value of 0 is read as "no neighbour found", so nothing is inserted at the map's
            // edges or when the gap is too short for start to precede end.
            if (startTime != 0 && endTime != 0 && startTime < endTime)
            {
                // Every break starting at or after the new start is removed, including later ones
                // beyond this gap; FindAll builds a separate list, so removing while looping is
                // allowed.
                foreach (EventBreak b in eventManager.eventBreaks.FindAll(delegate(EventBreak br)
                {
                    return br.StartTime >= startTime;
                }))
                    eventManager.Remove(b);
                eventManager.Add(new EventBreak(startTime, endTime));
            }
        }

        /// <summary>
        /// Deletes every break that contains the start or end time of any hit object.
        /// </summary>
        private void BreakTimeFix()
        {
            // Breaks are collected first and removed afterwards so eventBreaks is not changed
            // while it is being enumerated.
            List<Event> removal = new List<Event>();
            foreach (HitObject h in HitObjectManager.hitObjects)
                foreach (EventBreak b in eventManager.eventBreaks)
                    if (h.StartTime >= b.StartTime && h.StartTime <= b.EndTime ||
                        h.EndTime >= b.StartTime && h.EndTime <= b.EndTime)
                        removal.Add(b);

            foreach (Event b in removal)
                eventManager.Remove(b);
        }

        public override void Initialize()
        {
            SkinManager.LoadSkin();
            osu.Chat.ChatEngine.SetWatching("");
            // The editor runs windowed, so fullscreen is switched off on entry.
            if (GameBase.graphics.IsFullScreen)
                GameBase.ToggleFullscreen();
            HistoryBackward = new List<UndoState>();
            HistoryForward = new Stack<UndoState>();
            HitObjectManager.Bookmarks = new List<int>();
            ModManager.Reset();
            Player.currentScore = null;
            GameBase.ShowMenu(this);
            GameBase.WindowsMouse(true);
            // An untitled map takes its title and artist from the loaded audio's tags.
            if (BeatmapManager.Current.Title.Length == 0)
            {
                BeatmapManager.Current.Title = AudioEngine.audioTitle;
                BeatmapManager.Current.Artist = AudioEngine.audioArtist;
            }

            lastBeat = 0;
            selectedObjects = new List<HitObject>();
            TimelineVisibleObjects = new List<HitObject>();
            // A new manager is created before LoadFile so the map's objects load into it.
            HitObjectManager = new HitObjectManager(true);
            LoadFile(false);
            timelineManager = new SpriteManager();
            CreateMenus();
            ChangeComposeTool(ComposeTools.Normal);
            // These four settings are the ones Dispose saves back to ConfigManager.
            ChangeGridSize(ConfigManager.sGridSize);
            ChangeSnapDivisor(ConfigManager.sBeatSnapDivisor);
            ChangeSliderCurve(ConfigManager.sSliderCurveType);
            ChangeAltDistance((float)ConfigManager.sDistanceSpacing);
            GameBase.EditorControl.AudioRateChanged(100);
            GameBase.EditorControl.TimeSignatureChanged(AudioEngine.timeSignature);
            lineManager = new LineManager();
            lineManager.Init(GameBase.graphics.GraphicsDevice, content);
            base.Initialize();
            // Each handler added here must be removed in Dispose, or input would keep reaching a
            // disposed editor.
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
            // Gets channel handles for the two metronome samples once, for reuse on each tick.
            s_metronomeHigh = Bass.BASS_SampleGetChannel(AudioEngine.s_MetronomeHigh, false);
            s_metronomeLow = Bass.BASS_SampleGetChannel(AudioEngine.s_MetronomeLow, false);

            // A map with no timing points opens in the Timing menu, since snapping and composing
            // depend on them.
            if (AudioEngine.TimingPoints.Count == 0)
                LoadMenu(Menus.Timing);
            else
                LoadMenu(Menus.Compose);

            GameBase.EditorControl.MenuChanged(CurrentMenu);

            GameBase.EditorControl.SliderCurveTypeChanged(SliderCurveType);

            // In test mode, playback jumps to the stored test time, converted from milliseconds to
            // seconds; the flag is then cleared so it applies only once.
            if (GameBase.TestMode)
            {
                AudioEngine.seekTo((float)GameBase.TestTime / (float)1000);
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


            // Persists the editor settings so the next session's Initialize restores them.
            ConfigManager.sBeatSnapDivisor = beatSnapDivisor;
            ConfigManager.sGridSize = gridSize;
            ConfigManager.sSliderCurveType = SliderCurveType;
            ConfigManager.sDistanceSpacing = altSpacingFactor;
            // The beat divisor slider is a separate game component and must be removed explicitly.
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

            // Each manager is null-checked because they are created at different points and may
            // not exist.
            if (uiManager != null)
                uiManager.Dispose();

            if (eventManager != null)
                eventManager.Dispose();

            if (HitObjectManager != null)
                HitObjectManager.Dispose();

            base.Dispose(disposing);
        }

        internal void PackageOsz()
        {
            // Saves first so the packaged .osu file matches the editor's state.
            SaveFile();
            // MenuActive is held while the modal dialogs are open and released at the end.
            GameBase.MenuActive = true;
            SaveFileDialog s = new SaveFileDialog();
            s.RestoreDirectory = true;
            s.AddExtension = true;
            s.Filter = "Packaged Beatmaps|*.osz";
            s.DefaultExt = ".osz";
            s.FileName = GameBase.WindowsFilenameStrip(BeatmapManager.Current.SortTitle) + ".osz";
            DialogResult d = s.ShowDialog(GameBase.Form);
            // The cleanup prompt runs whether or not the save dialog was confirmed.
            DeleteUnnecessaryFiles();
            if (d == DialogResult.OK)
            {
                // Sets SharpZipLib's default code page for entry names to 932 (Shift-JIS).
                ICSharpCode.SharpZipLib.Zip.ZipConstants.DefaultCodePage = 932;
                ICSharpCode.SharpZipLib.Zip.FastZip f = new ICSharpCode.SharpZipLib.Zip.FastZip();
                // Zips the map folder's top-level files, without subfolders, filtered by the given
                // regex.
                f.CreateZip(s.FileName, BeatmapManager.Current.ContainingFolder, false, "[^z]+$");
                MessageBox.Show("Package created!", "osu!", MessageBoxButtons.OK);
            }

            GameBase.MenuActive = false;
        }

        /// <summary>
        /// Offers to delete files in the map folder that nothing references.
        /// </summary>
        private void DeleteUnnecessaryFiles()
        {
            List<string> unusedFiles = new List<string>();

            // Files ending .osu or .wav and the path equal to the audio filename are never
            // candidates.
            foreach (string s in Directory.GetFiles(BeatmapManager.Current.ContainingFolder))
                if (Path.GetExtension(s) != ".osu" && s != BeatmapManager.Current.AudioFilename && Path.GetExtension(s) != ".wav")
                {
                    bool referenced = false;
                    // A file counts as used only if some event's Filename equals its bare file
                    // name.
                    foreach (Event e in eventManager.events)
                        if (e.Filename == Path.GetFileName(s))
                            referenced = true;

                    if (!referenced)
                        unusedFiles.Add(s);
                }

            // The user is asked once for the whole list, and files are deleted only on Yes.
            if (unusedFiles.Count > 0 && DialogResult.Yes == MessageBox.Show("There are files in this beatmap's directory that are not used!  Do you wish to remove these? (recommended)", "osu!", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                foreach (string s in unusedFiles)
                    File.Delete(s);
        }

        /// <summary>
        /// Clears each object's Selected flag before emptying the list, so no object stays
        /// highlighted.
        /// </summary>
        internal void SelectNone()
        {
            for (int i = 0; i < selectedObjects.Count; i++)
            {
                selectedObjects[i].Selected = false;
            }

            selectedObjects.Clear();
        }

        internal void Select(HitObject h)
        {
            // The Contains check keeps duplicates out of the list, so calling this twice selects
            // once.
            if (!selectedObjects.Contains(h))
            {
                selectedObjects.Add(h);
                h.Selected = true;
            }
        }

        internal void Deselect(HitObject h)
        {
            // Objects not in the selection are ignored, leaving their Selected flag as it was.
            if (selectedObjects.Contains(h))
            {
                selectedObjects.Remove(h);
                h.Selected = false;
            }
        }
    }
}
