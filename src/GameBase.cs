/*
 * Hosts the game loop as an XNA Game subclass and keeps most shared state in static fields: window
 * and gamefield geometry, fonts, sprite managers, mouse and keyboard state, replay playback and
 * the current mode. The constructor loads configuration and sets up graphics and audio. Initialize
 * builds the shared sprites and starts the first mode, and after that the framework calls Update
 * and Draw each frame. Update turns physical or replayed input into the static mouse fields and
 * raises the static click, drag, wheel and key events that other components subscribe to. A mode
 * change goes through ChangeMode, which queues a state and starts a fade-out; ChangeModeCallback
 * swaps the running component when the fade completes, and LoadComplete starts the fade back in.
 * Positions convert between a 512×384 gamefield and the window through GamefieldRatio and
 * GamefieldOffsetVector1, which SetScreenSize and the per-frame gamefield resize keep current.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO;
using System.Windows.Forms;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu.Online;
using osu.GameplayElements;
using osu.GameplayElements.HitObjects;
using osu.Helpers;
using osu.GameModes;
using osu.Configuration;
using osu.GameplayElements.Beatmaps;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;

namespace osu
{
    /// <summary>
    /// The constructor stores itself in the static Game and Instance fields, which static helpers
    /// such as Form_DragDrop and SetTitle use to reach the running game.
    /// </summary>
    internal class GameBase : Game
    {
        /// <summary>
        /// Favourite entries, restored from the comma-separated FavouritesA config value in
        /// Initialize and written back the same way in OnExiting; blank entries are dropped on
        /// load.
        /// </summary>
        internal static List<string> FavouritesA = new List<string>();

        /// <summary>
        /// Handled like FavouritesA, under the FavouritesB config key.
        /// </summary>
        internal static List<string> FavouritesB = new List<string>();

        /// <summary>
        /// True when the form returned by GetForegroundWindow is the game window or the chat
        /// engine's ti window. It is recomputed at the start of each Update and gates mouse speed
        /// scaling, cursor clipping and input handling.
        /// </summary>
        static internal bool ActualIsActive;

        double ave;

        internal static osu.Audio.AudioEngine audioEngine;

        internal static ChatEngine chatEngine;

        private static pSprite cursor;

        internal static pSprite debugLog;

        internal static osu.Forms.Editor.EditorControl EditorControl;

        /// <summary>
        /// Windows Forms form behind the XNA window, taken from the window handle in the
        /// constructor; it carries the cursor, closing and drag-and-drop hooks.
        /// </summary>
        internal static Form Form;

        internal static Game Game;

        /// <summary>
        /// Last GameTime passed to Update; Initialize seeds it with zero spans so it is not null
        /// before the first frame.
        /// </summary>
        internal static GameTime GameTime;

        /// <summary>
        /// Control for the game window; ShowMenu parents the editor control to it.
        /// </summary>
        internal static Control GameWindow;

        internal static GraphicsDeviceManager graphics;

        internal static GameBase Instance;

        internal static osu.Graphics.LineManager lineManager;

        /// <summary>
        /// Set while ShowMenu has the editor control attached; Update then parks the sprite cursor
        /// off-screen.
        /// </summary>
        internal static bool MenuVisible;

        /// <summary>
        /// Major pixel shader version of the graphics device, read once in Initialize.
        /// </summary>
        internal static int PixelShaderVersion;

        internal static osu.Graphics.PrimitiveBatch primitiveBatch;

        /// <summary>
        /// Full-window black quad on the overlay whose alpha Draw derives from fadeLevel.
        /// SetScreenSize resizes it, so it has to exist before the first SetScreenSize call.
        /// </summary>
        internal static pSprite s_fadeScreen;

        internal static SpriteBatch spriteBatch;

        internal static SpriteManager spriteManager;

        internal static SpriteManager spriteManagerOverlay;

        /// <summary>
        /// Game clock in whole milliseconds of real time, set from TotalRealTime at the top of each
        /// Update; GetTime returns it for ClockTypes.Game.
        /// </summary>
        internal static int Time;

        /// <summary>
        /// 1×1 white texture made in Initialize; tinting and vector scaling turn it into the solid
        /// rectangles of the fade screen, tooltips and notices.
        /// </summary>
        internal static Texture2D White;

        /// <summary>
        /// Four trail sprites behind the cursor; each frame entry i moves to where entry i-1 is at
        /// that moment.
        /// </summary>
        private List<pSprite> cursorTrail;

        /// <summary>
        /// Milliseconds left in which a new press counts as a double click. It is set to 250 after
        /// OnClick and counted down by frame time in Update, never below 0.
        /// </summary>
        private int doubleClickTime;

        internal static Assembly asm;

        internal static ContentManager content;

        internal static SpriteFont HitCircleFont;

        internal static SpriteFont NormalFont;

        internal static SpriteFont SmallFont;

        internal static SpriteFont FixedFont;

        internal static SpriteFont JapaneseFont;

        /// <summary>
        /// Window height over the default 480: 1.0 at 640×480 and 1.6 at 1024×768. Set by
        /// SetScreenSize.
        /// </summary>
        internal static float WindowRatio;

        /// <summary>
        /// Window width over WindowSpriteRes (1024), so 0.625 for a 640-wide window.
        /// </summary>
        internal static float WindowSpriteRatio;

        /// <summary>
        /// Display pixels per gamefield unit, GamefieldHeight / 384; GamefieldRatioUpdate
        /// recomputes it whenever the gamefield size changes.
        /// </summary>
        internal static float GamefieldRatio;

        /// <summary>
        /// Display position of the gamefield's top-left corner, used by every display/gamefield
        /// conversion; GamefieldOffsetVectorUpdate recomputes it.
        /// </summary>
        internal static Vector2 GamefieldOffsetVector1;

        /// <summary>
        /// Fade amount. Draw clamps it to 0..100 and maps it to the fade screen's alpha 0..255, so
        /// 50 gives alpha 127 and anything above 100 is fully black. A fade-out raises it and a
        /// fade-in lowers it.
        /// </summary>
        internal static int fadeLevel;

        /// <summary>
        /// Mode that ChangeModeCallback switches to; written by ChangeMode, and by Initialize
        /// before the first callback.
        /// </summary>
        private static GameStates GameQueuedState;

        /// <summary>
        /// Component of the current mode; ChangeModeCallback removes and disposes it before
        /// creating the next one.
        /// </summary>
        internal static IGameComponent running;

        /// <summary>
        /// True only on a frame where the physical (or pending) left button goes from not pressed
        /// to pressed, whatever replay input says.
        /// </summary>
        internal static bool actualClickRegistered;

        /// <summary>
        /// Raw mouse position at the last press; Update raises OnDrag while the held mouse is away
        /// from this point.
        /// </summary>
        internal static Vector2 clickPosition;

        /// <summary>
        /// Length of the last frame in milliseconds.
        /// </summary>
        public static double ElapsedMilliseconds;

        internal static KeyboardState keyboard;

        private static bool localMenuActive;

        /// <summary>
        /// Mouse state read after the speed adjustment in Update; it is also the base point for the
        /// next frame's speed scaling.
        /// </summary>
        private static MouseState mouse;

        /// <summary>
        /// Effective left button used by gameplay: the replay frame's button during replay,
        /// otherwise the physical button, forced to pressed by the keyboard click keys.
        /// </summary>
        internal static ButtonState mouseLeft;

        /// <summary>
        /// Physical left button, forced to pressed by pendingMouseLeftClick or pendingMouseLeft.
        /// </summary>
        internal static ButtonState mouseLeftActual;

        /// <summary>
        /// mouseLeft from the previous Update iteration, used for press-edge tests and the replay
        /// frame skip.
        /// </summary>
        internal static ButtonState mouseLeftPrev;

        private ButtonState mouseLeftActualPrev;

        internal static ButtonState mouseRight;

        internal static ButtonState mouseRightActual;

        internal static ButtonState mouseRightPrev;

        internal static ButtonState mouseMiddle;

        private ButtonState mouseMiddlePrev;

        /// <summary>
        /// Integer copy of MousePosition.
        /// </summary>
        internal static Microsoft.Xna.Framework.Point MousePoint;

        internal static Microsoft.Xna.Framework.Point MousePointActual;

        /// <summary>
        /// Effective cursor position in display pixels: taken from the replay during replay,
        /// otherwise the physical position.
        /// </summary>
        internal static Vector2 MousePosition;

        internal static Vector2 MousePositionActual;

        /// <summary>
        /// Multiplier for cursor movement, from configuration; 1 leaves movement as it is and 2
        /// doubles each frame's delta.
        /// </summary>
        internal static double mouseSpeed;

        /// <summary>
        /// While Pressed, keeps mouseLeftActual pressed every frame, whatever the physical button
        /// does, until it is set back.
        /// </summary>
        internal static ButtonState pendingMouseLeft;

        /// <summary>
        /// One-shot flag: forces mouseLeftActual to pressed for a single frame, then Update clears
        /// it.
        /// </summary>
        public static bool pendingMouseLeftClick;

        /// <summary>
        /// Keys held in the previous frame. A key counts as newly pressed only when it is absent
        /// here; BlockKey prepends to it so that a held key is treated as already pressed.
        /// </summary>
        private static Keys[] pressedKeys;

        /// <summary>
        /// Milliseconds gathered toward the next key repeat. A new press resets it to -100, so with
        /// repeatTickRate 100 the first repeat comes 200 ms later and the following ones every 100
        /// ms.
        /// </summary>
        internal static int repeatTickCurrent;

        /// <summary>
        /// During replay, makes Update run its input loop twice per frame.
        /// </summary>
        public static bool ReplayModeFF;

        internal static bool ReplayOk;

        /// <summary>
        /// Score whose replay frames drive the mouse while ReplayMode is set.
        /// </summary>
        public static osu.GameplayElements.Scoring.Score ReplayScore;

        /// <summary>
        /// Replay data is still arriving; playback pauses near the end of the received frames until
        /// more arrive.
        /// </summary>
        internal static bool ReplayStreaming;

        public static int ReplayStreamingStart;

        public static int ReplayCombo;

        /// <summary>
        /// Play started from the editor: closing the window during Play returns to Edit, and
        /// leaving Edit keeps the windowed mode.
        /// </summary>
        public static bool TestMode;

        public static int TestTime;

        /// <summary>
        /// Last cumulative scroll wheel value seen; a change raises OnMouseWheelUp or
        /// OnMouseWheelDown once per frame, however far the wheel moved.
        /// </summary>
        private int scrollWheel;

        /// <summary>
        /// Set from the constructor argument; makes Initialize start in song selection for play
        /// instead of the main menu.
        /// </summary>
        private bool StartupNewFiles;

        /// <summary>
        /// Set by BlockKey. While true, key press and repeat events are withheld for the rest of
        /// the Update iteration, which clears it at the end.
        /// </summary>
        private static bool thisBlockKey;

        /// <summary>
        /// Tooltip text sprite, drawn over two background quads; Draw places all three near the
        /// cursor and fades them according to toolTipping.
        /// </summary>
        internal static pSprite toolTip;

        internal static pSprite toolTipBg;

        internal static pSprite toolTipBg2;

        /// <summary>
        /// Cleared at the start of Draw; if it is true once the overlay has drawn, the tooltip
        /// fades in, otherwise it fades out.
        /// </summary>
        internal static bool toolTipping;

        internal static List<string> files;

        /// <summary>
        /// Index into files used by the filename property.
        /// </summary>
        internal static int currentFile = 0;

        /// <summary>
        /// Target frame length, 1000/60 ms. FrameRatio is elapsed time over this, so a 33.3 ms
        /// frame gives 2 and fades take steps twice as large.
        /// </summary>
        internal static double FrameAimTime = 16.666666666666668d;

        internal static double FrameRatio = 0;

        internal static int GamefieldDefaultHeight = 384;

        /// <summary>
        /// The gamefield coordinate space is always 512×384 units; only its display scale and
        /// offset change.
        /// </summary>
        internal static int GamefieldDefaultWidth = 512;

        internal static int GamefieldHeight = (int)(GameBase.WindowHeight * 0.8);

        /// <summary>
        /// Target gamefield scale relative to the window (1.0 is the default share), set by
        /// ResizeGamefield; Update steps the real gamefield toward it by 4 pixels per frame.
        /// </summary>
        internal static double GamefieldSize = 1.0;

        internal static int GamefieldWidth = (int)(GameBase.WindowWidth * 0.8);

        internal static FadeStates FadeState = FadeStates.Idle;

        internal static GameStates GameState = GameStates.Menu;

        /// <summary>
        /// True only in the Update iteration in which a button press was detected.
        /// </summary>
        static internal bool gameClickRegistered = false;

        internal static int highCombo;

        internal static int highScore;

        bool IsDragging = false;

        /// <summary>
        /// Set on a press of left, right or middle; cleared once left and right are both released.
        /// </summary>
        internal static bool MouseDown = false;

        /// <summary>
        /// New song entries, stored as the comma-separated NewSongs config value.
        /// </summary>
        internal static List<string> NewFiles = new List<string>();

        /// <summary>
        /// en-US number format, with '.' as decimal separator, for number text that does not follow
        /// the user's culture.
        /// </summary>
        internal static System.Globalization.NumberFormatInfo nfi = new System.Globalization.CultureInfo("en-US", false).NumberFormat;

        /// <summary>
        /// Key repeat interval in milliseconds.
        /// </summary>
        internal static int repeatTickRate = 100;

        internal static System.Random random = new Random();

        /// <summary>
        /// Index of the current replay frame. Both advance steps only move it while it is below
        /// Count - 2, so ReplayFrame + 1 stays a valid index.
        /// </summary>
        internal static int ReplayFrame = 0;

        internal static bool ReplayMode = false;

        /// <summary>
        /// The streamed replay is complete; playback runs through the last frames instead of
        /// pausing.
        /// </summary>
        internal static bool ReplayToEnd = false;

        /// <summary>
        /// Set by updateCheckFinished when the remote hash differs.
        /// </summary>
        internal static bool UpdateAvailable = false;

        static internal int WindowDefaultHeight = 480;

        /// <summary>
        /// Reference window size; window and gamefield ratios are measured against 640×480.
        /// </summary>
        static internal int WindowDefaultWidth = 640;

        static internal int WindowHeight = 480;

        /// <summary>
        /// Width that WindowSpriteRatio is measured against.
        /// </summary>
        static internal int WindowSpriteRes = 1024;

        static internal int SpriteTextureSize = 128;

        /// <summary>
        /// Pixels reserved above the game area for the editor menu, added to the back buffer height
        /// and to the gamefield offsets; 0 while the menu is hidden.
        /// </summary>
        static internal int WindowVOffset = 0;

        static internal int WindowWidth = 640;

        /// <summary>
        /// Base address for the update check in Initialize; an empty value skips the request.
        /// </summary>
        private readonly string updateUrl = "http://updates.example/release/";

        /// <summary>
        /// Cursor clip rectangle at construction; Update restores it whenever play stops confining
        /// the cursor to the window.
        /// </summary>
        private System.Drawing.Rectangle cursorOriginalBounds = Cursor.Clip;

        /// <summary>
        /// Returns the handle of this process's active Windows Forms form through Form.ActiveForm,
        /// or IntPtr.Zero when none is active; Update compares it with the game and chat window
        /// handles.
        /// </summary>
        private static IntPtr GetForegroundWindow()
        {
            Form active = Form.ActiveForm;
            return active == null ? IntPtr.Zero : active.Handle;
        }

        /// <summary>
        /// P/Invoke to the user32 function that activates a window by its handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "SetActiveWindow")]
        public static extern int SetActiveWindow(IntPtr hwnd);

        /// <summary>
        /// Sets up, in this order: file association, configuration, window size, graphics device
        /// manager, form hooks, stylus input, content, timing and audio. Configuration loads first
        /// because the window size, the graphics fix and the audio choice all come from it.
        /// </summary>
        internal GameBase(bool startupNewFiles)
            : base()
        {
            StartupNewFiles = startupNewFiles;

            // Associates the .osz extension with the executable in the current directory; Register
            // swallows any failure, such as lacking rights to write the registry.
            Register("osz", "osuhax", "osu! beatmap", Environment.CurrentDirectory + "\\osu!.exe");
            ConfigManager.LoadConfig();

            WindowWidth = ConfigManager.sWidth;
            WindowHeight = ConfigManager.sHeight;

            // Computes the gamefield offset from the configured window size before a device
            // exists; Initialize recomputes it through SetScreenSize.
            GamefieldOffsetVectorUpdate();

            graphics = new GraphicsDeviceManager(this);
            // Only the presence of the GraphicsFix key matters, not its value. It selects a 16-bit
            // depth buffer and a 16-bit back buffer format.
            if (ConfigManager.ConfigurationInt.ContainsKey("GraphicsFix"))
            {
                graphics.PreferredDepthStencilFormat = DepthFormat.Depth16;
                graphics.PreferredBackBufferFormat = SurfaceFormat.Bgr565;
            }
            // The XNA window handle belongs to a Windows Forms form, which gives access to its
            // icon, closing and drag-and-drop events.
            Form = (Form)Control.FromHandle(this.Window.Handle);
            Form.Icon = System.Drawing.Icon.ExtractAssociatedIcon("osu!.exe");
            Form.FormClosing += new FormClosingEventHandler(Form_FormClosing);

            Form.AllowDrop = true;
            Form.DragEnter += new DragEventHandler(Form_DragEnter);
            Form.DragDrop += new DragEventHandler(Form_DragDrop);

            Game = this;
            Instance = this;

            // set up tablets
            if (TabletHelper.IsRunningOnTablet())
            {
                // On tablets only, attaches a RealTimeStylus to the game window and registers a
                // SimpleStylus plugin in its asynchronous plugin collection.
                Microsoft.StylusInput.RealTimeStylus stylusInterceptor = new Microsoft.StylusInput.RealTimeStylus(Window.Handle, false);
                SimpleStylus sp = new SimpleStylus();
                stylusInterceptor.AsyncPluginCollection.Add(sp); // add the intercepter to the stylus
                stylusInterceptor.Enabled = true;
            }

            // Content loads from embedded resources rather than from files, so names such as
            // "cursor" or "NormalFont" are resource names.
            content = new ResourceContentManager(Services, Resource1.ResourceManager);

            // Update runs at a fixed rate; FrameAimTime matches XNA's default target of 60 updates
            // per second.
            this.IsFixedTimeStep = true;

            // setup audio
            Un4seen.Bass.BassNet.Registration("user@registration.example", "BASS_REGISTRATION_KEY");

            // When the OffsetOverride key is absent, the device is opened with latency
            // measurement, the measured latency becomes the audio offset, and the key is set, so
            // later runs open the default device and keep the configured offset.
            if (ConfigManager.ConfigurationInt.ContainsKey("OffsetOverride"))
            {
                Un4seen.Bass.Bass.BASS_Init(-1, 44100, Un4seen.Bass.BASSInit.BASS_DEVICE_DEFAULT, Window.Handle, null);
            }
            else
            {
                Un4seen.Bass.Bass.BASS_Init(-1, 44100, Un4seen.Bass.BASSInit.BASS_DEVICE_LATENCY, Window.Handle, null);
                Un4seen.Bass.BASS_INFO info = Un4seen.Bass.Bass.BASS_GetInfo();
                ConfigManager.sOffset = info.latency;
                ConfigManager.ConfigurationInt["OffsetOverride"] = 1;
            }
        }

        /// <summary>
        /// While true, Update only snapshots the keyboard and returns, so no game input is handled.
        /// Every set, true or false, also blocks Escape, so the key that opened or closed a dialog
        /// is not seen as a new press.
        /// </summary>
        internal static bool MenuActive
        {
            get { return GameBase.localMenuActive; }
            set
            {
                GameBase.localMenuActive = value;
                GameBase.BlockKey(Keys.Escape);
            }
        }

        /// <summary>
        /// Only the first dropped file is used. Once AcceptNewFile has placed it in Songs, a forced
        /// mode change opens song selection for play when the extension is .osz in any letter case,
        /// otherwise song selection for editing. Exceptions are swallowed, so a failed drop leaves
        /// the mode as it was.
        /// </summary>
        private static void Form_DragDrop(object sender, DragEventArgs e)
        {
            try
            {
                Array data = ((Array)e.Data.GetData(DataFormats.FileDrop));

                if (data != null)
                {
                    string file = data.GetValue(0).ToString();
                    if (AcceptNewFile(file))
                    {
                        if (Path.GetExtension(file).ToLower() == ".osz")
                        {
                            Instance.ChangeMode(GameStates.SelectPlay, true);
                        }
                        else
                        {
                            Instance.ChangeMode(GameStates.SelectEdit, true);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the copy effect only for file drops; other data is refused.
        /// </summary>
        private static void Form_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Writes a shell file association under HKEY_CLASSES_ROOT. The extension key is created
        /// only when it does not exist, so an existing association is left alone. The program key
        /// and its open command are rewritten when missing or when the command differs: for
        /// executable C:\g\a.exe the command is "C:\g\a.exe" "%1". An empty extension does nothing,
        /// and every exception is swallowed.
        /// </summary>
        public static void Register(string extension, string progId, string description, string executable)
        {
            try
            {
                if (extension.Length != 0)
                {
                    // Takes the extension with or without a leading dot: "osz" becomes ".osz".
                    if (extension[0] != '.')
                    {
                        extension = "." + extension;
                    }

                    using (Microsoft.Win32.RegistryKey extKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension))
                    {
                        if (extKey == null)
                        {
                            using (Microsoft.Win32.RegistryKey cKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(extension))
                            {
                                cKey.SetValue(string.Empty, progId);
                            }
                        }
                    }

                    using (Microsoft.Win32.RegistryKey progKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId))
                    {
                        // Short-circuit order matters here: each later test reads a key that the
                        // earlier tests have shown to exist.
                        if (progKey == null || progKey.OpenSubKey("shell\\open\\command") == null || progKey.OpenSubKey("shell\\open\\command").GetValue(string.Empty).ToString() != string.Format("\"{0}\" \"%1\"", executable))
                        {
                            using (Microsoft.Win32.RegistryKey pKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(progId))
                            {
                                pKey.SetValue(string.Empty, description);

                                using (Microsoft.Win32.RegistryKey cKey = pKey.CreateSubKey("shell\\open\\command"))
                                {
                                    cKey.SetValue(string.Empty, string.Format("\"{0}\" \"%1\"", executable));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closing the window during Edit or Play only backs out of that mode, and from other modes
        /// it starts a fade-out to Quit; each of these cancels the close. The close is let through
        /// only in Quit or Update.
        /// </summary>
        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (GameBase.GameState == GameStates.Edit)
            {
                ((Editor)GameBase.running).Exit(true);
                // Removes the sleep XNA applies between frames while the window is inactive, so
                // the mode change that follows is not slowed down.
                this.InactiveSleepTime = new TimeSpan(0, 0, 0, 0, 0);
                e.Cancel = true;
            }
            else if (GameBase.GameState == GameStates.Play)
            {
                if (TestMode)
                    Instance.ChangeMode(GameStates.Edit);
                else
                    Instance.ChangeMode(GameStates.SelectPlay);
                this.InactiveSleepTime = new TimeSpan(0, 0, 0, 0, 0);
                e.Cancel = true;
            }
            else if (GameBase.GameState != GameStates.Quit && GameBase.GameState != GameStates.Update)
            {
                Instance.ChangeMode(GameStates.Quit);
                this.InactiveSleepTime = new TimeSpan(0, 0, 0, 0, 0);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Reapplies the current width; the height is derived from it again.
        /// </summary>
        internal static void SetScreenSize()
        {
            SetScreenSize(WindowWidth, WindowHeight);
        }

        /// <summary>
        /// Stores the three string lists as comma-joined config values (["a","b"] becomes "a,b", an
        /// empty list ""), stores the sort mode, submits a score in progress and sends the chat
        /// server a QUIT line. The configuration file is written only after that, so every value
        /// set above is included.
        /// </summary>
        protected override void OnExiting(object sender, EventArgs args)
        {
            string nFiles = "";
            foreach (string f in NewFiles)
            {
                nFiles += f + ",";
            }
            // Removes the trailing comma the loop leaves.
            nFiles = nFiles.Trim(new char[] { ',' });
            ConfigManager.Configuration["NewSongs"] = nFiles;

            nFiles = "";
            foreach (string f in FavouritesA)
            {
                nFiles += f + ",";
            }
            nFiles = nFiles.Trim(new char[] { ',' });
            ConfigManager.Configuration["FavouritesA"] = nFiles;

            nFiles = "";
            foreach (string f in FavouritesB)
            {
                nFiles += f + ",";
            }
            nFiles = nFiles.Trim(new char[] { ',' });
            ConfigManager.Configuration["FavouritesB"] = nFiles;

            ConfigManager.Configuration["TreeSortMode"] = BeatmapTreeManager.CurrentSortMode.ToString();

            if (GameState == GameStates.Play)
                Player.SubmitScore();

            // The QUIT line is best effort: a write or flush failure is ignored so that exiting
            // carries on.
            if (osu.Online.ChatEngine.IsConnected && osu.Online.ChatEngine.irc.IrcWriter != null)
            {
                try
                {
                    osu.Online.ChatEngine.irc.IrcWriter.WriteLine("QUIT :");
                    osu.Online.ChatEngine.irc.IrcWriter.Flush();
                }
                catch (Exception) { };
            }

            ConfigManager.SaveConfig();

            base.OnExiting(sender, args);
        }

        /// <summary>
        /// Height always follows width * 3 / 4, whatever height is passed. For width 1024: height
        /// 768, WindowRatio 1.6, gamefield 819×614 (1024/640*512 = 819.2 and 768/480*384 = 614.4,
        /// truncated) and offset (102.5, 115.5) plus WindowVOffset. The back buffer includes
        /// WindowVOffset, and the primitive and line batches are rebuilt for the current device.
        /// </summary>
        internal static void SetScreenSize(int width, int height)
        {
            WindowWidth = width;
            WindowHeight = width * 3 / 4;
            WindowRatio = (float)WindowHeight / (float)WindowDefaultHeight;
            WindowSpriteRatio = (float)WindowWidth / (float)WindowSpriteRes;

            ConfigManager.sHeight = WindowHeight;
            ConfigManager.sWidth = WindowWidth;

            GamefieldWidth = (int)((double)WindowWidth / (double)WindowDefaultWidth * (double)GamefieldDefaultWidth);
            GamefieldHeight = (int)((double)WindowHeight / (double)WindowDefaultHeight * (double)GamefieldDefaultHeight);

            GamefieldRatioUpdate();
            GamefieldOffsetVectorUpdate();

            graphics.PreferredBackBufferWidth = WindowWidth;
            graphics.PreferredBackBufferHeight = WindowHeight + WindowVOffset;
            // Applies the back buffer size, and any fullscreen flag set by ToggleFullscreen, to
            // the device; the steps below that use the device run after it.
            graphics.ApplyChanges();

            osu.GameplayElements.HitObjects.HitObjectManager.UpdateProjectionMatrix();
            primitiveBatch = new osu.Graphics.PrimitiveBatch(graphics.GraphicsDevice);

            lineManager = new osu.Graphics.LineManager();
            lineManager.Init(graphics.GraphicsDevice, content);

            // The editor control, when present, follows the new window width.
            if (EditorControl != null)
            {
                EditorControl.Width = width;
                EditorControl.ScreenSizeChanged();
            }

            // The fade quad covers the whole back buffer, editor area included.
            GameBase.s_fadeScreen.VectorScale = new Vector2(WindowWidth, WindowHeight + WindowVOffset);

            osu.GameplayElements.HitObjects.HitObjectManager.UpdateStaticVars();
        }

        internal static void ChangeCursor()
        {
            ChangeCursor(Cursors.Arrow);
        }

        /// <summary>
        /// Assigns only when the cursor differs from the current one.
        /// </summary>
        internal static void ChangeCursor(Cursor c)
        {
            if (GameBase.Form.Cursor != c)
                GameBase.Form.Cursor = c;
        }

        /// <summary>
        /// Audio returns the audio engine's playback time and Game returns GameBase.Time; any other
        /// clock type returns 0.
        /// </summary>
        internal static int GetTime(ClockTypes clock)
        {
            switch (clock)
            {
                case ClockTypes.Audio:
                    return osu.Audio.AudioEngine.Time;
                case ClockTypes.Game:
                    return GameBase.Time;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Clicking the update notice starts Update mode, except during Play or Edit, where the
        /// click is ignored.
        /// </summary>
        private void update_OnClick(object sender, EventArgs e)
        {
            if (GameBase.GameState != GameStates.Play && GameBase.GameState != GameStates.Edit)
            {
                ChangeMode(GameStates.Update);
            }
        }

        /// <summary>
        /// Removes every character that is invalid in a Windows file name: "a:b?.osu" becomes
        /// "ab.osu".
        /// </summary>
        internal static string WindowsFilenameStrip(string entry)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                entry = entry.Replace(c.ToString(), "");
            return entry;
        }

        /// <summary>
        /// Removes the same characters as WindowsFilenameStrip.
        /// </summary>
        internal static string WindowsPathStrip(string entry)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                entry = entry.Replace(c.ToString(), "");
            return entry;
        }

        /// <summary>
        /// Runs once the graphics device exists. Order matters: the White texture and fade screen
        /// come before SetScreenSize, which resizes the fade screen; fonts load before the tooltip
        /// uses FixedFont; the overlay sprites are in place before the first mode starts; and
        /// ChangeModeCallback is called directly, so the first mode appears without a fade-out.
        /// </summary>
        protected override void Initialize()
        {
            GameBase.GameWindow = Control.FromHandle(this.Window.Handle);

            if (!Directory.Exists("Songs"))
                Directory.CreateDirectory("Songs");

            if (!Directory.Exists("Avatars"))
                Directory.CreateDirectory("Avatars");

            if (!Directory.Exists("Skins"))
                Directory.CreateDirectory("Skins");

            // Beatmaps are scanned only when the manager has no list yet.
            if (BeatmapManager.BeatmapAvailable == null)
            {
                BeatmapManager.ProcessBeatmaps();
            }

            osu.Audio.AudioEngine.InitialiseAudioSamples();

            audioEngine = new osu.Audio.AudioEngine(this);

            // A single white pixel; tinting and vector scaling turn it into any solid rectangle.
            GameBase.White = new Texture2D(graphics.GraphicsDevice, 1, 1, 1, ResourceUsage.None, SurfaceFormat.Color);
            Color[] color = new Color[] { Color.White };
            GameBase.White.SetData<Color>(color);

            s_fadeScreen = new pSprite(GameBase.White, FieldTypes.WindowNoneNone, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 1, true, Color.TransparentBlack);
            s_fadeScreen.UseVectorScale = true;

            SetScreenSize();

            spriteBatch = new SpriteBatch(graphics.GraphicsDevice);

            spriteManagerOverlay = new SpriteManager();

            GameBase.spriteManager = new osu.Graphics.Sprites.SpriteManager();

            Application.EnableVisualStyles();

            // The update check runs unless AutoUpdate is set to 0; a missing key counts as
            // enabled.
            if (!ConfigManager.ConfigurationInt.ContainsKey("AutoUpdate") || ConfigManager.ConfigurationInt["AutoUpdate"] != 0)
            {
                if (updateUrl != "")
                {
                    osu.Online.StringNetRequest snr = new osu.Online.StringNetRequest(updateUrl + "update2.php");
                    // BeginInvoke runs updateCheckFinished on the form's thread, whatever thread
                    // raises onFinish; the result is dropped when the form has no handle yet.
                    snr.onFinish += (r, e) => { if (Form.IsHandleCreated) Form.BeginInvoke(new osu.Online.StringNetRequest.RequestCompleteHandler(updateCheckFinished), r, e); };
                    osu.Online.NetManager.AddRequest(snr);
                }
            }

            // Blank entries, from an empty value or doubled commas, are skipped: "a,,b" restores
            // as a and b.
            if (ConfigManager.Configuration.ContainsKey("NewSongs"))
            {
                string[] config = ConfigManager.Configuration["NewSongs"].Split(new char[] { ',' });
                foreach (string c in config)
                    if (c.Length > 0)
                        NewFiles.Add(c);
            }

            if (ConfigManager.Configuration.ContainsKey("FavouritesA"))
            {
                string[] config = ConfigManager.Configuration["FavouritesA"].Split(new char[] { ',' });
                foreach (string c in config)
                    if (c.Length > 0)
                        FavouritesA.Add(c);
            }

            if (ConfigManager.Configuration.ContainsKey("FavouritesB"))
            {
                string[] config = ConfigManager.Configuration["FavouritesB"].Split(new char[] { ',' });
                foreach (string c in config)
                    if (c.Length > 0)
                        FavouritesB.Add(c);
            }

            if (ConfigManager.Configuration.ContainsKey("TreeSortMode"))
            {
                // Parsed without regard to case; an unknown name makes Enum.Parse throw.
                BeatmapTreeManager.CurrentSortMode = (TreeSortMode)Enum.Parse(typeof(TreeSortMode), ConfigManager.Configuration["TreeSortMode"], true);
            }

            // The fade screen is the first sprite added to the overlay.
            spriteManagerOverlay.Add(s_fadeScreen);

            NormalFont = content.Load<SpriteFont>("NormalFont");
            SmallFont = content.Load<SpriteFont>("SmallFont");
            FixedFont = content.Load<SpriteFont>("FixedFont");
            JapaneseFont = content.Load<SpriteFont>("japanesefont");
            HitCircleFont = content.Load<SpriteFont>("HitCircleFont");

            // The three tooltip layers share a position and scale 0.9; depths 0.94, 0.95 and 0.96
            // order the light border, the dark background and the text relative to each other. All
            // start transparent until Draw fades them in.
            toolTip = new osu.Graphics.Sprites.pSprite(FixedFont, "testTip", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(320, 320), 0.96f, true, Color.TransparentWhite, "tooltip");
            toolTip.CurrentScale = 0.9f;
            toolTipBg = new osu.Graphics.Sprites.pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(320, 320), 0.95f, true, new Color(0, 0, 0, 190), "tooltip");
            toolTipBg.CurrentScale = 0.9f;
            toolTipBg.CurrentColour = Color.TransparentWhite;
            toolTipBg.UseVectorScale = true;
            toolTipBg2 = new osu.Graphics.Sprites.pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(320, 320), 0.94f, true, new Color(255, 255, 255, 170), "tooltip");
            toolTipBg2.CurrentScale = 0.9f;
            toolTipBg2.CurrentColour = Color.TransparentWhite;
            toolTipBg2.UseVectorScale = true;

            spriteManagerOverlay.Add(toolTipBg2);
            spriteManagerOverlay.Add(toolTipBg);
            spriteManagerOverlay.Add(toolTip);

            cursorTrail = new List<pSprite>();

            cursor = new pSprite(content.Load<Texture2D>("cursor"), FieldTypes.WindowScaleOnly, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, 0.95f, true, Color.White, "mouse");
            // Spins the cursor one full turn (2π) every 10000 ms, looping.
            Transformation t = new Transformation(TransformationType.Rotation, 0, (float)(Math.PI * 2), 0, 10000);
            t.Loop = true;
            cursor.Transformations.Add(t);

            spriteManagerOverlay.Add(cursor);

            // Trail alpha falls with the index: 255 * (1 - i/4) gives 255, 191, 127 and 63 after
            // truncation to byte.
            for (int i = 0; i < 4; i++)
            {
                cursorTrail.Add(new pSprite(content.Load<Texture2D>("cursortrail"), FieldTypes.WindowScaleOnly, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, 0.90f, true, new Color(255, 255, 255, (byte)(255 * (1 - (float)i / 4))), "mouse"));
            }
            spriteManagerOverlay.Add(cursorTrail.ToArray());

            asm = Assembly.GetAssembly((new AssemblyMarker()).GetType());

            // Flips the windowed default to fullscreen and applies it through SetScreenSize.
            if (ConfigManager.sFullscreen)
                ToggleFullscreen();

            mouseSpeed = ConfigManager.sMouseSpeed;

            PixelShaderVersion = graphics.GraphicsDevice.GraphicsDeviceCapabilities.PixelShaderVersion.Major;

            GameTime = new GameTime(new TimeSpan(0), new TimeSpan(0), new TimeSpan(0), new TimeSpan(0));

            if (StartupNewFiles)
                GameQueuedState = GameStates.SelectPlay;
            else
                GameQueuedState = GameStates.Menu;

            // Called directly instead of through ChangeMode: there is no running mode to fade out,
            // so the queued state is entered at once.
            ChangeModeCallback(this, null);

            // Chat is added to Components after the first mode's component.
            chatEngine = new ChatEngine(this);
            Components.Add(chatEngine);

            base.Initialize();
        }

        /// <summary>
        /// The response is lines of "name hash". For the line whose name matches the executable
        /// checked here, the hash is compared with that file's MD5, computed once and then cached
        /// in configuration. A match ends the check. A difference sets UpdateAvailable and adds a
        /// clickable notice: a dark button that slides up 24 pixels over 1500 ms, and a text line
        /// that rises on hover. A failed request, with e set, does nothing.
        /// </summary>
        private void updateCheckFinished(string _result, Exception e)
        {
            if (e == null)
            {
                string[] files = _result.Split('\n');
                foreach (string file in files)
                {
                    string[] parts = file.Split(' ');
                    string filename = parts[0];

                    if (filename == "osu!.exe")
                    {
                        string hash;
                        if (ConfigManager.Configuration.ContainsKey("h_osu!.exe"))
                            hash = ConfigManager.Configuration["h_osu!.exe"];
                        else
                        {
                            hash = osu.Helpers.MathHelper.GetMd5("osu!.exe");
                            ConfigManager.Configuration["h_osu!.exe"] = hash;
                        }

                        if (parts[1].Equals(hash))
                            return;

                        GameBase.UpdateAvailable = true;
                        Console.WriteLine("update is available " + parts[1]);

                        pSprite p = new pSprite(content.Load<Texture2D>("menu-button-background"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(-150, 460), 0.7f, true, Color.Black, "update");
                        p.CurrentScale = 2;
                        p.CurrentColour = new Color(0, 0, 0, 102);
                        p.MoveToRelative(new Vector2(0, -24), 1500);
                        Transformation t_hover = new Transformation(TransformationType.Fade, 0.4f, 1f, 0, 300);
                        t_hover.Easing = EasingTypes.Out;
                        p.IsClickable = true;
                        p.CatchUniversal = true;
                        p.OnClick += new EventHandler(update_OnClick);
                        p.HoverEffect = t_hover;
                        GameBase.spriteManagerOverlay.Add(p);

                        p = new pSprite(GameBase.SmallFont, "A new version of osu! is available!  Please click here to update.", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 492), 0.9f, true, Color.White, "update");
                        p.CurrentScale = 1.4f;
                        p.MoveToRelative(new Vector2(0, -24), 1500);
                        t_hover = new Transformation(new Vector2(320, 492), new Vector2(320, 468), 0, 200);
                        t_hover.Easing = EasingTypes.Out;
                        p.HoverEffect = t_hover;
                        GameBase.spriteManagerOverlay.Add(p);
                    }
                }
            }
        }

        bool FirstUpdate = true;

        /// <summary>
        /// Each frame: refresh the active state and clocks, advance the fade, step the gamefield
        /// size, then, unless a dialog holds MenuActive, read the mouse with speed scaling and run
        /// the input body. The body maps replay or physical input to the effective mouse fields,
        /// moves the cursor sprites and, when the window is active or a replay runs, raises wheel,
        /// key, click, drag and double-click events. With ReplayModeFF during replay the body runs
        /// twice, so replay input advances two steps per frame.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            int iterations = 0;

            IntPtr foreground = GetForegroundWindow();
            ActualIsActive = foreground.Equals(this.Window.Handle) || foreground.Equals(ChatEngine.ti.Handle);

            FirstUpdate = false;

            GameTime = gameTime;

            GameBase.ElapsedMilliseconds = GameBase.GameTime.ElapsedGameTime.TotalMilliseconds;
            // Counts the double-click window down by frame time, stopping at 0.
            if (doubleClickTime > 0)
                doubleClickTime = (int)Math.Max(0, doubleClickTime - ElapsedMilliseconds);

            // FrameRatio is 1 at 60 fps and 2 at 30 fps (33.3 ms), so per-frame steps such as the
            // fade scale with frame time.
            GameBase.FrameRatio = gameTime.ElapsedGameTime.TotalMilliseconds / GameBase.FrameAimTime;
            GameBase.Time = (int)gameTime.TotalRealTime.TotalMilliseconds;

            // handle screen fading if in flow
            if (GameBase.FadeState != FadeStates.Idle)
            {
                // The fade-in from LoadComplete's 200 steps down 4 per 60 fps frame. The screen
                // stays fully black until the level drops below 100, about 25 frames, and the
                // state turns Idle once the level is below 0, after about 51 frames.
                if (GameBase.FadeState == FadeStates.FadeIn)
                {
                    if (GameBase.fadeLevel < 0)
                    {
                        GameBase.FadeState = FadeStates.Idle;
                        if (FadeInComplete != null)
                            FadeInComplete(this, null);
                    }

                    fadeLevel -= (int)(4 * FrameRatio);
                }
                else if (GameBase.FadeState == FadeStates.FadeOut)
                {
                    // The fade-out steps up 8 per 60 fps frame and lowers music volume by 5 each
                    // frame. From 0 it passes 100 after 13 steps (104); then the state becomes
                    // WaitingLoad and FadeOutComplete fires, which runs ChangeModeCallback when a
                    // mode change is queued.
                    if (GameBase.fadeLevel > 100)
                    {
                        GameBase.FadeState = FadeStates.WaitingLoad;
                        if (FadeOutComplete != null)
                            FadeOutComplete(this, null);
                    }

                    fadeLevel += (int)(8 * FrameRatio);

                    osu.Audio.AudioEngine.SetVolumeMusic(osu.Audio.AudioEngine.volumeMusicCurrent - 5);
                }
            }

            // Repeats the threshold checks after this frame's step, so a level that crossed its
            // bound just now ends the fade in this frame and not the next.
            if (GameBase.FadeState != FadeStates.Idle)
            {
                if (GameBase.FadeState == FadeStates.FadeIn)
                {
                    if (GameBase.fadeLevel < 0)
                    {
                        GameBase.FadeState = FadeStates.Idle;
                        if (FadeInComplete != null)
                            FadeInComplete(this, null);
                    }
                }
                else if (GameBase.FadeState == FadeStates.FadeOut)
                {
                    if (GameBase.fadeLevel > 100)
                    {
                        GameBase.FadeState = FadeStates.WaitingLoad;
                        if (FadeOutComplete != null)
                            FadeOutComplete(this, null);
                    }

                }
            }

            // Moves the gamefield toward GamefieldSize in 4-pixel width steps, with height kept at
            // width * 3 / 4, until the ratio is within 4/width of the target. At 640×480
            // (WindowRatio 1), ResizeGamefield(384) sets the target 0.75, and the width goes 512,
            // 508, 504 … toward 384. Sliders are refreshed after each step.
            if (Math.Abs(GamefieldRatioWindowIndependent - GamefieldSize) > 4f / GamefieldWidth)
            {
                if (GamefieldRatioWindowIndependent > GamefieldSize)
                {
                    GamefieldWidth -= 4;
                    GamefieldHeight = GamefieldWidth * 3 / 4;
                    HitObjectManager.UpdateSliders(true, false);
                }
                else if (GamefieldSize > GamefieldRatioWindowIndependent)
                {
                    GamefieldWidth += 4;
                    GamefieldHeight = GamefieldWidth * 3 / 4;
                    HitObjectManager.UpdateSliders(true, false);
                }

                GamefieldRatioUpdate();
                GamefieldOffsetVectorUpdate();
            }

            // While a dialog holds MenuActive, input is frozen: pressedKeys takes the last stored
            // keyboard state and nothing else runs this frame.
            if (GameBase.MenuActive)
            {
                pressedKeys = (Keys[])GameBase.keyboard.GetPressedKeys().Clone();
                return;
            }

            MouseState mouseActual = Mouse.GetState();

            // Mouse speed: when the game is active and the cursor is inside the window, the OS
            // cursor is moved to the last position plus delta * mouseSpeed. From (100,100) to
            // (110,100) at speed 1.5 it is set to (115,100); the state is then read again.
            if (ActualIsActive)
            {
                if (mouseActual.X >= 0 && mouseActual.X < WindowWidth && mouseActual.Y >= 0 && mouseActual.Y < WindowHeight)
                {
                    Mouse.SetPosition((int)(GameBase.mouse.X + ((mouseActual.X - GameBase.mouse.X) * mouseSpeed)), (int)(GameBase.mouse.Y + ((mouseActual.Y - GameBase.mouse.Y) * mouseSpeed)));
                }
            }

            GameBase.mouse = Mouse.GetState();

            int trailConstant = 1;

            GameBase.MousePositionActual.X = GameBase.mouse.X;
            GameBase.MousePositionActual.Y = GameBase.mouse.Y;

            GameBase.MousePointActual.X = GameBase.mouse.X;
            GameBase.MousePointActual.Y = GameBase.mouse.Y;

            GameBase.mouseLeftActual = GameBase.mouse.LeftButton;

            // The pending flags let other code inject left presses: the click flag for one frame,
            // the button state for as long as it stays Pressed.
            if (pendingMouseLeftClick)
            {
                GameBase.mouseLeftActual = ButtonState.Pressed;
                pendingMouseLeftClick = false;
            }
            else if (pendingMouseLeft == ButtonState.Pressed)
            {
                GameBase.mouseLeftActual = pendingMouseLeft;
            }

            GameBase.mouseRightActual = GameBase.mouse.RightButton;
            GameBase.mouseMiddle = GameBase.mouse.MiddleButton;

            // Input body; the while condition below decides whether it runs a second time.
            do
            {
                GameBase.audioEngine.Update(gameTime);

                //control our mouse if we are running in replay mode and playing.
                if (GameBase.ReplayMode && GameBase.GameState == GameStates.Play && Player.currentScore != null && ReplayScore.replay.Count > 0 &&
                    ((ReplayFrame < (ReplayScore.replay.Count - 2) && (ReplayToEnd || !ReplayStreaming)) || ReplayScore.replay[ReplayScore.replay.Count - 1].time - osu.Audio.AudioEngine.Time > 4000) /* to save having to check if we are NOT in this state every cycle as well. */)
                {
                    // Reached while a replay drives Play and frames remain: either at least two
                    // frames follow the current one and the replay is complete or not streamed, or
                    // the last received frame is more than 4000 ms ahead of the audio clock.
                    int replayCount = ReplayScore.replay.Count;

                    // A streamed replay paused while waiting for data resumes here; continue skips
                    // the rest of the body for this iteration.
                    if (ReplayStreaming && !Player.Failed && Player.Paused)
                    {
                        Player.TogglePause();
                        Console.WriteLine("stream play");
                        continue;
                    }

                    // Advances at most one frame per iteration, when the next frame's time has
                    // arrived or a spinner is active; ReplayOk records whether it did.
                    if (ReplayFrame < replayCount - 2 && (ReplayScore.replay[ReplayFrame + 1].time <= osu.Audio.AudioEngine.Time || Player.Spinning))
                    {
                        ReplayFrame++;
                        GameBase.ReplayOk = true;
                    }
                    else
                        GameBase.ReplayOk = false;

                    // More than 100 ms behind: skips frames with no button held and no button
                    // change from the last iteration, as long as the following frame is also due,
                    // dropping idle movement to catch up.
                    if (osu.Audio.AudioEngine.Time - ReplayScore.replay[ReplayFrame].time > 100)
                    {
                        while (ReplayFrame < replayCount - 2 && ReplayScore.replay[ReplayFrame].left != ButtonState.Pressed &&
                            ReplayScore.replay[ReplayFrame].right != ButtonState.Pressed &&
                            ReplayScore.replay[ReplayFrame + 1].time <= osu.Audio.AudioEngine.Time &&
                            ReplayScore.replay[ReplayFrame].left == GameBase.mouseLeftPrev &&
                            ReplayScore.replay[ReplayFrame].right == GameBase.mouseRightPrev && !Player.Spinning)
                        {
                            Console.WriteLine("replay frame {0} skipped!!!!", ReplayFrame);
                            ReplayFrame++;
                        }
                    }

                    // During a break, or on frames with no button held, no button change and no
                    // spinner, the cursor position is interpolated. Frames with a button held or
                    // changed, or during a spinner, snap the cursor to the frame and set the audio
                    // clock to the frame's time.
                    if (osu.GameplayElements.Events.EventManager.BreakMode ||
                        !(ReplayScore.replay[ReplayFrame].left == ButtonState.Pressed ||
                        ReplayScore.replay[ReplayFrame].right == ButtonState.Pressed ||
                        ReplayScore.replay[ReplayFrame].left != GameBase.mouseLeftPrev ||
                        ReplayScore.replay[ReplayFrame].right != GameBase.mouseRightPrev ||
                        Player.Spinning))
                    {
                        // Two frames with the same time give a zero interpolation span, so the
                        // cursor jumps to the frame's position instead.
                        if (ReplayScore.replay[ReplayFrame].time == ReplayScore.replay[ReplayFrame + 1].time)
                        {
                            Console.WriteLine("remote skip");
                            GameBase.MousePosition = GamefieldToDisplay(ReplayScore.replay[ReplayFrame].position);
                        }
                        else
                        {
                            // When the current frame is still ahead, interpolate from the previous
                            // frame to it; otherwise from it to the next. The fraction is 1 -
                            // (to.time - now) / (to.time - from.time), floored at 0: from t=1000
                            // at (0,0) to t=1100 at (100,0), audio time 1050 gives 0.5, the
                            // midpoint, before GamefieldToDisplay.
                            if (ReplayScore.replay[ReplayFrame].time >= osu.Audio.AudioEngine.Time)
                            {
                                int lastMove = Math.Max(0, ReplayFrame - 1);
                                int thisMove = (ReplayFrame);

                                GameBase.MousePosition = Vector2.Lerp(GamefieldToDisplay(ReplayScore.replay[lastMove].position), GamefieldToDisplay(ReplayScore.replay[thisMove].position),
                                    Math.Max(0, 1 - (float)(ReplayScore.replay[thisMove].time - osu.Audio.AudioEngine.Time) / (float)(ReplayScore.replay[thisMove].time - ReplayScore.replay[lastMove].time)));
                                // Buttons come from the frame being moved toward.
                                GameBase.mouseLeft = ReplayScore.replay[thisMove].left;
                                GameBase.mouseRight = ReplayScore.replay[thisMove].right;
                            }
                            else
                            {
                                int lastMove = (ReplayFrame);
                                int thisMove = Math.Min(replayCount - 1, ReplayFrame + 1);

                                GameBase.MousePosition = Vector2.Lerp(GamefieldToDisplay(ReplayScore.replay[lastMove].position), GamefieldToDisplay(ReplayScore.replay[thisMove].position),
                                    Math.Max(0, 1 - (float)(ReplayScore.replay[thisMove].time - osu.Audio.AudioEngine.Time) / (float)(ReplayScore.replay[thisMove].time - ReplayScore.replay[lastMove].time)));
                                // Buttons come from the frame just passed.
                                GameBase.mouseLeft = ReplayScore.replay[lastMove].left;
                                GameBase.mouseRight = ReplayScore.replay[lastMove].right;
                            }
                        }
                    }
                    else
                    {
                        GameBase.MousePosition = GamefieldToDisplay(ReplayScore.replay[ReplayFrame].position);
                        osu.Audio.AudioEngine.Time = ReplayScore.replay[ReplayFrame].time;

                        ave = ave * 0.9 + Math.Abs((ReplayScore.replay[ReplayFrame].time - osu.Audio.AudioEngine.Time)) * 0.1;

                        GameBase.mouseLeft = ReplayScore.replay[ReplayFrame].left;
                        GameBase.mouseRight = ReplayScore.replay[ReplayFrame].right;
                    }

                    GameBase.MousePoint = new Microsoft.Xna.Framework.Point((int)GameBase.MousePosition.X, (int)GameBase.MousePosition.Y);

                    // Replay playback leaves Player.Playing false.
                    Player.Playing = false;
                }
                else // if we arne't replaying don't pause the game.
                {
                    // Streamed replay without enough buffered frames: once it is complete, unpause
                    // unless failed; otherwise pause when the audio reaches the first hit object's
                    // start minus PreEmpt, until the replay branch above can run again.
                    if (ReplayStreaming)
                    {
                        if (ReplayToEnd)
                        {
                            if (Player.Paused && !Player.Failed)
                                Player.TogglePause();
                        }
                        else if (!Player.Paused && HitObjectManager.hitObjects != null && osu.Audio.AudioEngine.Time >= (HitObjectManager.hitObjects[0]).StartTime - HitObjectManager.PreEmpt)
                            Player.TogglePause();
                    }
                    else
                    {
                        // Playing needs Play mode, audio past the skip boundary, no fail, pause or
                        // break, an active window, windowed mode and a score that has not passed.
                        Player.Playing = GameState == GameStates.Play && osu.Audio.AudioEngine.Time >= Player.skipBoundary && !Player.Failed && !Player.Paused && !osu.GameplayElements.Events.EventManager.BreakMode && GameBase.ActualIsActive && !graphics.IsFullScreen && !Player.currentScore.pass;
                        if (Player.Playing)
                        {
                            // While playing, the OS cursor is confined to the window's client area
                            // in screen coordinates; otherwise the bounds saved at construction
                            // come back. Each branch sets Clip only when it differs.
                            if (Cursor.Clip == cursorOriginalBounds)
                                Cursor.Clip = Form.RectangleToScreen(Form.ClientRectangle);
                        }
                        else
                        {
                            if (Cursor.Clip != cursorOriginalBounds)
                                Cursor.Clip = cursorOriginalBounds;
                        }

                        // Outside replay, the effective mouse is the physical one.
                        GameBase.MousePosition = GameBase.MousePositionActual;
                        GameBase.MousePoint = GameBase.MousePointActual;
                        GameBase.mouseLeft = GameBase.mouseLeftActual;
                        GameBase.mouseRight = GameBase.mouseRightActual;
                    }
                }

                // With the editor menu shown, the sprite cursor is parked off-screen at (-50,-50).
                if (MenuVisible)
                    cursor.CurrentPosition = new Vector2(-50, -50);
                else
                    cursor.CurrentPosition = GameBase.MousePosition;

                // A NaN position is kept out of the trail; the head keeps its earlier target.
                if (float.IsNaN(GameBase.MousePosition.X) || float.IsNaN(GameBase.MousePosition.Y))
                {
                    Console.WriteLine("?");
                }
                else
                    cursorTrail[0].MoveTo(GameBase.MousePosition, trailConstant);

                // Each trail sprite moves to its predecessor's current position over trailConstant
                // (1 ms), so each step of the trail lags one frame.
                for (int i = 1; i < cursorTrail.Count; i++)
                {
                    cursorTrail[i].MoveTo(cursorTrail[i - 1].CurrentPosition, trailConstant);
                }

                //Game form needs focus.  Otherwise dodgy input can result.
                if (GameBase.ActualIsActive || GameBase.ReplayMode)
                {
                    // Any change of the cumulative wheel value raises one event in its direction.
                    if (GameBase.mouse.ScrollWheelValue != scrollWheel)
                    {
                        if (GameBase.mouse.ScrollWheelValue > scrollWheel)
                        {
                            if (OnMouseWheelUp != null)
                                OnMouseWheelUp(this, null);
                        }
                        else
                        {
                            if (OnMouseWheelDown != null)
                                OnMouseWheelDown(this, null);
                        }
                        scrollWheel = mouse.ScrollWheelValue;
                    }

                    GameBase.keyboard = Keyboard.GetState();

                    // Keyboard click keys: Space, RightControl or Z press left, and LeftControl or
                    // X press right; only in Play outside replay, and not while paused with chat
                    // visible.
                    if (GameBase.ReplayMode == false)
                    {
                        if ((GameBase.keyboard.IsKeyDown(Keys.Space) || GameBase.keyboard.IsKeyDown(Keys.RightControl) || GameBase.keyboard.IsKeyDown(Keys.Z)) && !GameBase.ReplayMode && GameBase.GameState == GameStates.Play && (!Player.Paused || !osu.Online.ChatEngine.IsVisible))
                        {
                            GameBase.mouseLeft = ButtonState.Pressed;
                            GameBase.mouseLeftActual = ButtonState.Pressed;
                        }

                        if ((GameBase.keyboard.IsKeyDown(Keys.LeftControl) || GameBase.keyboard.IsKeyDown(Keys.X)) && !GameBase.ReplayMode && GameBase.GameState == GameStates.Play && (!Player.Paused || !osu.Online.ChatEngine.IsVisible))
                        {
                            GameBase.mouseRight = ButtonState.Pressed;
                        }
                    }

                    // New-press test: a key in this frame's list but not in pressedKeys (last
                    // frame's keys plus any blocked key) is new. pressedKeys is null before the
                    // first keyboard read, so no press events fire that frame.
                    Keys[] currentKeys = (Keys[])GameBase.keyboard.GetPressedKeys().Clone();
                    if (pressedKeys != null)
                        foreach (Keys k in currentKeys)
                        {
                            bool blocked = false;
                            foreach (Keys p in pressedKeys)
                            {
                                if (k == p)
                                {
                                    blocked = true;
                                    break;
                                }
                            }

                            // A new press, unless fading out, goes to chat when chat is visible;
                            // otherwise, unless a block is active this iteration, to OnKeyRepeat
                            // with first = true and then to OnKeyPressed.
                            if (!blocked && FadeState != FadeStates.FadeOut)
                            {
                                repeatTickCurrent = -100;
                                if (osu.Online.ChatEngine.IsVisible)
                                    ChatEngine.GameBase_OnKeyRepeat(this, k, true);
                                else if (!thisBlockKey)
                                {
                                    if (OnKeyRepeat != null)
                                        OnKeyRepeat(this, k, true);
                                    if (OnKeyPressed != null)
                                        OnKeyPressed(this, k);
                                }
                            }
                        }
                    // Becomes the reference for the next frame's new-press test.
                    pressedKeys = currentKeys;
                    // A dialog opened by one of these keys blocked Escape as it closed; the block outlasts this frame.
                    if (thisBlockKey)
                        BlockKey(Keys.Escape);

                    // Repeat timing: this frame's milliseconds are added, and once 100 is reached,
                    // 100 is subtracted and held keys repeat with first = false. Chat receives
                    // every held key; other listeners only outside fade-out and blocks. A held
                    // left button also raises OnClickRepeat.
                    repeatTickCurrent += gameTime.ElapsedGameTime.Milliseconds;
                    if (repeatTickCurrent >= repeatTickRate)
                    {
                        repeatTickCurrent -= repeatTickRate;

                        if (pressedKeys != null)
                        {
                            foreach (Keys k in currentKeys)
                            {
                                bool wasPressed = false;

                                foreach (Keys p in pressedKeys)
                                {
                                    if (k == p)
                                    {
                                        wasPressed = true;
                                        break;
                                    }
                                }

                                {
                                    if (osu.Online.ChatEngine.IsVisible)
                                        ChatEngine.GameBase_OnKeyRepeat(this, k, false);
                                    else if (wasPressed && OnKeyRepeat != null && FadeState != FadeStates.FadeOut && !thisBlockKey)
                                        OnKeyRepeat(this, k, false);
                                }
                            }
                        }

                        if (GameBase.mouseLeft == ButtonState.Pressed && OnClickRepeat != null && MouseDown && !(FadeState == FadeStates.FadeOut))
                            OnClickRepeat(this, null);
                    }

                    // OnDrag fires every frame the held left button is away from the press
                    // position; IsDragging is set so that the release can raise OnEndDrag.
                    if (GameBase.mouseLeft == ButtonState.Pressed && OnDrag != null && MouseDown &&
                        (new Vector2(GameBase.mouse.X, GameBase.mouse.Y) != GameBase.clickPosition) &&
                        GameBase.FadeState != FadeStates.FadeOut)
                    {
                        OnDrag(this, null);
                        IsDragging = true;
                    }

                    //doesn't respect fade and doesn't catch ReplayMode shit
                    GameBase.actualClickRegistered = ((GameBase.mouseLeftActual == ButtonState.Pressed) && mouseLeftActualPrev != ButtonState.Pressed);

                    // During replay, OnClick is also raised from physical left-button press edges.
                    if (GameBase.ReplayMode && actualClickRegistered && OnClick != null && GameBase.FadeState != FadeStates.FadeOut)
                    {
                        Graphics.Sprites.SpriteManager.ClickHandled = false;
                        GameBase.OnClick(this, null);
                    }

                    // Press edge of left, right or middle in the effective state: cursor and trail
                    // grow from 1 to 1.3 over 100 ms, the press position is stored and MouseDown
                    // is set. OnDoubleClick comes first when the previous OnClick was under 250 ms
                    // ago, and clears that window; OnClick then opens a new 250 ms window. Neither
                    // fires during fade-out.
                    if (GameBase.mouseLeft == ButtonState.Pressed && mouseLeftPrev != mouseLeft || GameBase.mouseRight == ButtonState.Pressed && GameBase.mouseRightPrev != mouseRight || GameBase.mouseMiddle == ButtonState.Pressed && mouseMiddlePrev != mouseMiddle)
                    {
                        Transformation t = new Transformation(TransformationType.Scale, 1, 1.3f, GameBase.Time, GameBase.Time + 100);
                        t.Easing = EasingTypes.In;
                        cursor.Transformations.Add(t);
                        foreach (pSprite p in cursorTrail)
                        {
                            p.Transformations.Add(t);
                        }
                        GameBase.clickPosition = new Vector2(GameBase.mouse.X, GameBase.mouse.Y);
                        GameBase.gameClickRegistered = true;
                        GameBase.MouseDown = true;
                        if (doubleClickTime > 0 && OnDoubleClick != null && !(GameBase.FadeState == FadeStates.FadeOut))
                        {
                            GameBase.OnDoubleClick(this, null);
                            doubleClickTime = 0;
                        }
                        if (OnClick != null && !(GameBase.FadeState == FadeStates.FadeOut))
                        {
                            Graphics.Sprites.SpriteManager.ClickHandled = false;
                            GameBase.OnClick(this, null);
                            doubleClickTime = 250;
                        }
                    }
                    else if (GameBase.mouseLeft == ButtonState.Released && GameBase.mouseRight == ButtonState.Released && GameBase.MouseDown)
                    {
                        // Release needs left and right both released while MouseDown; the cursor
                        // scales back from its current size to 1, and a drag in progress ends with
                        // OnEndDrag.
                        Transformation t = new Transformation(TransformationType.Scale, cursor.CurrentScale, 1, GameBase.Time, GameBase.Time + 100);
                        t.Easing = EasingTypes.In;
                        cursor.Transformations.Add(t);
                        foreach (pSprite p in cursorTrail)
                        {
                            p.Transformations.Add(t);
                        }

                        GameBase.gameClickRegistered = false;
                        GameBase.MouseDown = false;

                        if (IsDragging)
                        {
                            if (GameBase.OnEndDrag != null && GameBase.FadeState != FadeStates.FadeOut)
                                GameBase.OnEndDrag(this, null);
                            IsDragging = false;
                        }
                    }
                    else
                        gameClickRegistered = false;
                }

                // Copies for the next iteration's edge tests; the previous left and right states
                // also feed the replay frame skip.
                GameBase.mouseLeftPrev = GameBase.mouseLeft;
                mouseLeftActualPrev = GameBase.mouseLeftActual;
                GameBase.mouseRightPrev = GameBase.mouseRight;
                mouseMiddlePrev = GameBase.mouseMiddle;

                // Ends any key block from BlockKey for this iteration.
                GameBase.thisBlockKey = false;
                base.Update(gameTime);
            }
            while (GameBase.ReplayMode && GameBase.ReplayModeFF && ++iterations < 2);
        }

        /// <summary>
        /// Attaches the editor control above the game area and reserves its height in
        /// WindowVOffset; SetScreenSize then grows the back buffer and shifts the gamefield down by
        /// that height. Does nothing when the control is already attached. HideMenu reverses each
        /// step.
        /// </summary>
        internal static void ShowMenu(Editor e)
        {
            if (GameBase.EditorControl.Parent != null)
                return;
            GameBase.EditorControl.RegisterEditor(e);
            GameBase.MenuVisible = true;
            GameBase.EditorControl.Parent = GameBase.GameWindow;
            GameBase.WindowVOffset = GameBase.EditorControl.Height;
            GameBase.SetScreenSize();
        }

        internal static void HideMenu()
        {
            if (GameBase.EditorControl.Parent == null)
                return;
            GameBase.EditorControl.UnregisterEditor();
            GameBase.MenuVisible = false;
            GameBase.EditorControl.Parent = null;
            GameBase.WindowVOffset = 0;
            GameBase.SetScreenSize();
        }

        /// <summary>
        /// Order: clear, fade alpha, components through base.Draw, the main sprite manager, tooltip
        /// layout, then the overlay (fade screen, tooltips, cursor, notices), and last the tooltip
        /// fade decided from toolTipping.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            // When chat is fully visible it takes universal focus from sprites.
            SpriteManager.UniversalFocusCaught = ChatEngine.IsVisible && ChatEngine.IsFullVisible;
            GameBase.graphics.GraphicsDevice.Clear(Color.Black);
            if (s_fadeScreen.CurrentColour.A > 0 || s_fadeScreen.CurrentColour.A < 255)
            {
                // Alpha = 255 * clamp(fadeLevel, 0, 100) / 100: fadeLevel 40 gives 102 and 200
                // gives 255.
                GameBase.s_fadeScreen.CurrentColour = new Color(0, 0, 0, (byte)(255d * (Microsoft.Xna.Framework.MathHelper.Clamp(GameBase.fadeLevel, 0f, 100f) / 100d)));
            }

            toolTipping = false;

            base.Draw(gameTime);

            GameBase.spriteManager.Draw();

            // By default the tooltip sits above and left of the cursor, offset by -0.5625 times
            // its text size minus 25 window-scaled pixels; on an axis where the cursor is in the
            // left or top half, that axis uses +22/WindowRatio instead, keeping the tooltip on
            // screen. The cursor position is turned into 640×480 sprite units by removing the
            // editor offset and dividing by WindowRatio.
            float ttOffset = 22f / WindowRatio;
            if (toolTip.CurrentColour.A != 0 || toolTipping)
            {
                Vector2 ttSize = toolTip.MeasureText() * -0.5625f - new Vector2(25f / WindowRatio, 25f / WindowRatio);

                if (GameBase.MousePosition.X < GameBase.WindowWidth / 2)
                    ttSize.X = ttOffset;

                if (GameBase.MousePosition.Y < GameBase.WindowHeight / 2)
                    ttSize.Y = ttOffset;

                GameBase.toolTip.CurrentPosition = (GameBase.MousePosition - new Vector2(0, GameBase.WindowVOffset)) / GameBase.WindowRatio + ttSize;
                // The two backgrounds sit 2 and 3 ratio-scaled pixels up and left of the text and
                // are 4 and 8 pixels larger, giving a dark pad and a lighter border.
                GameBase.toolTipBg.CurrentPosition = GameBase.toolTip.CurrentPosition - Vector2.One * (2 * GameBase.WindowRatio);
                GameBase.toolTipBg.VectorScale = new Vector2(GameBase.toolTip.DrawWidth + 4 * GameBase.WindowRatio, GameBase.toolTip.DrawHeight + 4 * GameBase.WindowRatio);
                GameBase.toolTipBg2.CurrentPosition = GameBase.toolTip.CurrentPosition - Vector2.One * (3 * GameBase.WindowRatio);
                GameBase.toolTipBg2.VectorScale = new Vector2(GameBase.toolTip.DrawWidth + 8 * GameBase.WindowRatio, GameBase.toolTip.DrawHeight + 8 * GameBase.WindowRatio);
            }

            GameBase.spriteManagerOverlay.Draw();

            if (toolTipping)
            {
                GameBase.toolTip.FadeIn(200);
                GameBase.toolTipBg.FadeIn(200);
                GameBase.toolTipBg2.FadeIn(200);
            }
            else if (!toolTipping)
            {
                GameBase.toolTip.FadeOut(200);
                GameBase.toolTipBg.FadeOut(200);
                GameBase.toolTipBg2.FadeOut(200);
            }
        }

        /// <summary>
        /// Unloads the content manager only when all content is being released.
        /// </summary>
        protected override void UnloadGraphicsContent(bool unloadAllContent)
        {
            if (unloadAllContent == true)
            {
                content.Unload();
            }
        }

        internal static void GamefieldRatioUpdate()
        {
            GameBase.GamefieldRatio = (float)GameBase.GamefieldHeight / (float)GameBase.GamefieldDefaultHeight;
        }

        /// <summary>
        /// Gamefield scale with the window factor removed: about 1.0 when the gamefield holds its
        /// default share of the window, at any window size. Update compares it with GamefieldSize.
        /// </summary>
        internal static float GamefieldRatioWindowIndependent
        {
            get { return ((float)GameBase.GamefieldHeight / (float)GameBase.GamefieldDefaultHeight) / GameBase.WindowRatio; }
        }

        /// <summary>
        /// Gamefield-sized rectangle at the origin, one pixel larger each way, so that
        /// Rectangle.Contains, which excludes the right and bottom edges, accepts x =
        /// GamefieldWidth and y = GamefieldHeight.
        /// </summary>
        internal static Rectangle GamefieldActual
        {
            get { return new Rectangle(0, 0, GameBase.GamefieldWidth + 1, GameBase.GamefieldHeight + 1); }
        }

        /// <summary>
        /// Gamefield area in display pixels.
        /// </summary>
        internal static Rectangle GamefieldDisplay
        {
            get { return new Rectangle((int)GameBase.GamefieldOffsetVector1.X, (int)GameBase.GamefieldOffsetVector1.Y, GameBase.GamefieldWidth, GameBase.GamefieldHeight); }
        }

        /// <summary>
        /// Offset the default 512×384 gamefield would have: centred across, with three quarters of
        /// the spare height above it. At 640×480: (64, 72).
        /// </summary>
        internal static Vector2 GamefieldOffsetVectorDefault1
        {
            get
            {
                int x = (GameBase.WindowWidth - GameBase.GamefieldDefaultWidth) / 2;
                int y = ((GameBase.WindowHeight - GameBase.GamefieldDefaultHeight) / 4) * 3 + WindowVOffset;
                return new Vector2(x, y);
            }
        }

        /// <summary>
        /// Centres across and puts three quarters of the spare height above the gamefield (half ×
        /// 1.5), then moves it down by WindowVOffset. At 640×480 with a 512×384 gamefield: (64,
        /// 72).
        /// </summary>
        internal static void GamefieldOffsetVectorUpdate()
        {
            GameBase.GamefieldOffsetVector1 = new Vector2((float)GameBase.WindowWidth - GameBase.GamefieldWidth, (float)GameBase.WindowHeight - GameBase.GamefieldHeight) / 2 * new Vector2(1, 1.5f) + new Vector2(0, GameBase.WindowVOffset);
        }

        /// <summary>
        /// Placement with only a quarter of the spare height above: at 640×480 with the default
        /// gamefield, (64, 24).
        /// </summary>
        internal static Vector2 GamefieldOffsetVector2
        {
            get
            {
                int x = (GameBase.WindowWidth - GameBase.GamefieldWidth) / 2;
                int y = (GameBase.WindowHeight - GameBase.GamefieldHeight) / 4 + WindowVOffset;
                return new Vector2(x, y);
            }
        }

        /// <summary>
        /// Scales a default-window position by WindowRatio and moves it below the editor menu.
        /// </summary>
        internal static Vector2 WindowRatioApply(Vector2 vec)
        {
            return vec * GameBase.WindowRatio + new Vector2(0, WindowVOffset);
        }

        /// <summary>
        /// Inverse of GamefieldToDisplayX, truncated to int.
        /// </summary>
        internal static int DisplayToGamefieldX(int pos)
        {
            return (int)((float)(pos - GameBase.GamefieldOffsetVector1.X) / GamefieldRatio);
        }

        internal static int DisplayToGamefieldY(int pos)
        {
            return (int)((float)(pos - GameBase.GamefieldOffsetVector1.Y) / GamefieldRatio);
        }

        /// <summary>
        /// Inverse of GamefieldToDisplay: at 640×480, display (320, 264) maps back to gamefield
        /// (256, 192).
        /// </summary>
        internal static Vector2 DisplayToGamefield(Vector2 vec)
        {
            return (vec - GameBase.GamefieldOffsetVector1) / GamefieldRatio;
        }

        internal static int GamefieldToDisplayX(int pos)
        {
            return (int)((float)pos * GameBase.GamefieldRatio + GameBase.GamefieldOffsetVector1.X);
        }

        internal static int GamefieldToDisplayY(int pos)
        {
            return (int)((float)pos * GameBase.GamefieldRatio + GameBase.GamefieldOffsetVector1.Y);
        }

        /// <summary>
        /// Scales by GamefieldRatio, then adds the gamefield offset: at 640×480, (256, 192) becomes
        /// (320, 264).
        /// </summary>
        internal static Vector2 GamefieldToDisplay(Vector2 vec)
        {
            return new Vector2(vec.X * GameBase.GamefieldRatio + GameBase.GamefieldOffsetVector1.X, vec.Y * GameBase.GamefieldRatio + GameBase.GamefieldOffsetVector1.Y);
        }

        internal static osu.Graphics.Line GamefieldToDisplay(osu.Graphics.Line line)
        {
            return new osu.Graphics.Line(GameBase.GamefieldToDisplay(line.p1), GameBase.GamefieldToDisplay(line.p2));
        }

        /// <summary>
        /// Tests a display position against the gamefield's display rectangle, truncating
        /// coordinates.
        /// </summary>
        internal static bool IsDisplayInGamefield(Vector2 vector)
        {
            return GameBase.GamefieldDisplay.Contains(new Microsoft.Xna.Framework.Point((int)vector.X, (int)vector.Y));
        }

        /// <summary>
        /// Tests a position against GamefieldActual, which starts at the origin.
        /// </summary>
        internal static bool IsInGamefield(Vector2 vector)
        {
            return GameBase.GamefieldActual.Contains(new Microsoft.Xna.Framework.Point((int)vector.X, (int)vector.Y));
        }

        /// <summary>
        /// Sets only the target: ResizeGamefield(384) asks for 0.75 of the default size, and Update
        /// steps toward it.
        /// </summary>
        internal static void ResizeGamefield(int width)
        {
            GameBase.GamefieldSize = (double)width / GameBase.GamefieldDefaultWidth;
        }

        /// <summary>
        /// The entry at currentFile in files; throws when files is null or the index is out of
        /// range.
        /// </summary>
        internal static string filename
        {
            get
            {
                return GameBase.files[GameBase.currentFile];
            }
        }

        /// <summary>
        /// Same directory and base name with a .osu extension: Songs\x\map.mp3 gives
        /// Songs\x\map.osu.
        /// </summary>
        internal static string osuFilename
        {
            get
            {
                return Path.GetDirectoryName(filename) + "\\" + Path.GetFileNameWithoutExtension(filename) + ".osu";
            }
        }

        /// <summary>
        /// Whole back buffer, editor area included.
        /// </summary>
        public static Rectangle WindowRectangle
        {
            get { return new Rectangle(0, 0, WindowWidth, WindowHeight + WindowVOffset); }
        }

        #region Mode Switching

        internal void ChangeMode(GameStates newMode)
        {
            ChangeMode(newMode, false);
        }

        /// <summary>
        /// A request for the current mode is ignored unless forced. Removing the handler before
        /// adding it keeps at most one subscription, so several calls before the fade ends switch
        /// once, to the last queued mode.
        /// </summary>
        internal void ChangeMode(GameStates newMode, bool force)
        {
            if (newMode == GameState && !force)
                return;
            GameQueuedState = newMode;
            FadeOutComplete -= new EventHandler(ChangeModeCallback);
            FadeOutComplete += new EventHandler(ChangeModeCallback);
            FadeState = FadeStates.FadeOut;
        }

        /// <summary>
        /// Runs at the end of a fade-out or directly from Initialize. It unsubscribes itself,
        /// resets the title and sample cache, swaps the running component for one matching the
        /// queued state and sets the cursor sprite depths for that mode. FadeState stays as it is
        /// (WaitingLoad after a fade) until LoadComplete starts the fade-in.
        /// </summary>
        private void ChangeModeCallback(object sender, EventArgs e)
        {
            SetTitle();
            osu.Audio.AudioEngine.SampleCache.Clear();
            FadeOutComplete -= new EventHandler(ChangeModeCallback);

            // GameState still holds the mode being left: leaving Edit outside test mode goes back
            // to fullscreen when configured and currently windowed.
            if (!graphics.IsFullScreen && osu.Configuration.ConfigManager.sFullscreen &&
                (GameState == GameStates.Edit) && !TestMode)
                ToggleFullscreen();

            GameState = GameQueuedState;

            // The previous mode's component leaves the component list and is disposed before the
            // next one is built.
            if (running != null)
            {
                this.Components.Remove(running);
                ((GameComponent)running).Dispose();
                running = null;
            }

            // The first sprite tagged mouse gets a depth apart from the rest: 0.01 against 0 in
            // Play, 0.99 against 0.98 elsewhere.
            if (GameState == GameStates.Play)
            {
                bool first = true;

                foreach (pSprite p in GameBase.spriteManagerOverlay.GetTagged("mouse"))
                {
                    if (first)
                        p.Depth = 0.01f;
                    else
                        p.Depth = 0f;

                    first = false;
                }
            }
            else
            {
                bool first = true;

                foreach (pSprite p in GameBase.spriteManagerOverlay.GetTagged("mouse"))
                {
                    if (first)
                        p.Depth = 0.99f;
                    else
                        p.Depth = 0.98f;

                    first = false;
                }
            }

            // Quit and Update exit the game; Edit and Play hide and disable the update notice; the
            // menu and song selection enable it again; Busy and other states leave no running
            // component.
            switch (GameState)
            {
                default:
                    break;
                case GameStates.Quit:
                    Exit();
                    break;
                case GameStates.Update:
                    // Starts the external process named here before exiting.
                    System.Diagnostics.Process.Start("osume.exe");
                    Exit();
                    break;
                case GameStates.Edit:
                    osu.Audio.AudioEngine.ResetMp3();
                    foreach (pSprite p in GameBase.spriteManagerOverlay.GetTagged("update"))
                    {
                        p.FadeOut(200);
                        p.IsClickable = false;
                    }
                    running = new Editor(this);
                    this.Components.Add(running);
                    break;
                case GameStates.Play:
                    osu.Audio.AudioEngine.ResetMp3();
                    foreach (pSprite p in GameBase.spriteManagerOverlay.GetTagged("update"))
                    {
                        p.FadeOut(200);
                        p.IsClickable = false;
                    }
                    running = new Player(this);
                    this.Components.Add(running);
                    break;
                case GameStates.SelectPlay:
                    running = new SongSelectionMenu(this);
                    foreach (pSprite p in GameBase.spriteManagerOverlay.GetTagged("update"))
                    {
                        p.Transformations.Add(new Transformation(TransformationType.Fade, 0, 40, GameBase.Time, GameBase.Time + 200));
                        p.IsClickable = true;
                    }
                    this.Components.Add(running);
                    break;
                case GameStates.SelectEdit:
                    running = new SongSelectionMenu(this);
                    foreach (pSprite p in GameBase.spriteManagerOverlay.GetTagged("update"))
                    {
                        p.Transformations.Add(new Transformation(TransformationType.Fade, 0, 40, GameBase.Time, GameBase.Time + 200));
                        p.IsClickable = true;
                    }
                    this.Components.Add(running);
                    break;
                case GameStates.Options:
                    running = new Options(this);
                    this.Components.Add(running);
                    break;
                case GameStates.Menu:
                    running = new osu.GameModes.Menu(this);
                    if (GameBase.spriteManager != null)
                        foreach (pSprite p in GameBase.spriteManagerOverlay.GetTagged("update"))
                        {
                            p.Transformations.Add(new Transformation(TransformationType.Fade, 0, 40, GameBase.Time, GameBase.Time + 200));
                            p.IsClickable = true;
                        }
                    this.Components.Add(running);
                    break;
                case GameStates.Rank:
                    running = new Ranking(this);
                    this.Components.Add(running);
                    break;
                case GameStates.Busy:
                    break;
            }
        }

        /// <summary>
        /// Starts the fade-in from 200, so the screen stays black for about the first half of it.
        /// </summary>
        internal static void LoadComplete()
        {
            FadeState = FadeStates.FadeIn;
            fadeLevel = 200;
        }

        /// <summary>
        /// Raised when a fade-in drops below 0.
        /// </summary>
        internal static event EventHandler FadeInComplete;

        /// <summary>
        /// Raised when a fade-out passes 100; ChangeMode subscribes ChangeModeCallback to it.
        /// </summary>
        internal static event EventHandler FadeOutComplete;

        internal static event EventHandler OnClick;

        internal static event EventHandler OnDoubleClick;

        internal static event EventHandler OnClickRepeat;

        internal static event EventHandler OnDrag;

        internal static event EventHandler OnEndDrag;

        internal static event EventHandler OnMouseWheelUp;

        internal static event EventHandler OnMouseWheelDown;

        internal static event KeyEventHandler OnKeyPressed;

        /// <summary>
        /// The bool is true for the first press and false for repeats.
        /// </summary>
        internal static event RepeatKeyEventHandler OnKeyRepeat;

        #endregion Mode Switching

        /// <summary>
        /// Switches between the OS cursor and the sprite cursor. It returns early when both already
        /// match: OS cursor visibility equals show, and the sprite cursor is non-white exactly when
        /// show is true. Showing the OS cursor hides the mouse sprites, except during replay.
        /// Hiding it makes them white unless chat is fully visible, again except during replay.
        /// </summary>
        static internal void WindowsMouse(bool show)
        {
            if (show == Game.IsMouseVisible && show == (cursor.CurrentColour != Color.White)) return;

            Game.IsMouseVisible = show;

            if (show && !ReplayMode)
                spriteManagerOverlay.GetTagged("mouse").ForEach(delegate(pSprite s) { s.CurrentColour = Color.TransparentWhite; });
            else
            {
                if (!ChatEngine.IsFullVisible || !ChatEngine.IsVisible || ReplayMode)
                    spriteManagerOverlay.GetTagged("mouse").ForEach(delegate(pSprite s) { s.CurrentColour = Color.White; });
            }
        }

        /// <summary>
        /// Builds the window title from a fixed prefix, adding " - " and the given text when it is
        /// not empty.
        /// </summary>
        static internal void SetTitle(string title)
        {
            Instance.Window.Title = "osu! (b210)" + (title.Length > 0 ? " - " + title : "");
        }

        static internal void SetTitle()
        {
            SetTitle("");
        }

        /// <summary>
        /// Prepends key to pressedKeys so that, if it is held, the next new-press test treats it as
        /// already pressed, and sets thisBlockKey so no further key events go out in this Update
        /// iteration. Before the first keyboard read pressedKeys is null; the exception that
        /// follows is caught and nothing is blocked.
        /// </summary>
        static internal void BlockKey(Keys key)
        {
            try
            {
                Keys[] nK = new Keys[pressedKeys.Length + 1];
                pressedKeys.CopyTo(nK, 1);
                nK[0] = key;
                pressedKeys = (Keys[])nK.Clone();
                thisBlockKey = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Flips fullscreen; SetScreenSize applies it at the current size.
        /// </summary>
        static internal void ToggleFullscreen()
        {
            graphics.IsFullScreen = !graphics.IsFullScreen;
            SetScreenSize();
        }

        public static void ShowMessage(string s)
        {
            ShowMessage(s, Color.DarkRed, 4400);
        }

        /// <summary>
        /// Shows a notice at the bottom of the 640×480 layout: the text fades in over 200 ms while
        /// rising from y 495 to 480 minus its height, then fades out over duration ms. A background
        /// quad as wide as the window and as tall as the text does the same, goes in just before
        /// the last overlay sprite, and removes all notices when clicked. The default is dark red
        /// for 4400 ms.
        /// </summary>
        public static void ShowMessage(string s, Color background, int duration)
        {
            pSprite p = new pText(s, 12, new Vector2(2, 465), new Vector2(636, 400), 0.995f, false, Color.White, true);

            Vector2 size = p.MeasureText();

            p.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time, GameBase.Time + 200));
            Transformation t = new Transformation(new Vector2(2, 495), new Vector2(2, 480 - size.Y), GameBase.Time, GameBase.Time + 200);
            t.Easing = EasingTypes.In;
            p.Transformations.Add(t);
            p.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, GameBase.Time + 200, GameBase.Time + 200 + duration));
            p.Tag = "notice";

            GameBase.spriteManagerOverlay.Add(p);

            p = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 0), 0.99f, true, background);
            p.UseVectorScale = true;
            p.VectorScale = new Vector2(640 * WindowRatio, size.Y * WindowRatio);
            p.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time, GameBase.Time + 200));
            t = new Transformation(new Vector2(0, 480), new Vector2(0, 480 - size.Y), GameBase.Time, GameBase.Time + 200);
            t.Easing = EasingTypes.In;
            p.Tag = "notice";
            p.Transformations.Add(t);
            p.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, GameBase.Time + 200, GameBase.Time + 200 + duration));
            GameBase.spriteManagerOverlay.spriteList.Insert(GameBase.spriteManagerOverlay.spriteList.Count - 1, p);

            p.IsClickable = true;
            p.OnClick += new EventHandler(p_OnClick);
            p.HoverEffect = new Transformation(p.StartColour, Color.SlateBlue, 0, 200);
            p.CatchUniversal = true;
        }

        /// <summary>
        /// Fades every notice sprite over 500 ms and disables its clicks, then removes the tagged
        /// sprites from the overlay.
        /// </summary>
        static void p_OnClick(object sender, EventArgs e)
        {
            foreach (pSprite s in spriteManagerOverlay.GetTagged("notice"))
            {
                s.FadeOut(500);
                s.IsClickable = false;
            }
            spriteManagerOverlay.RemoveTagged("notice");
        }

        /// <summary>
        /// Injects a key as if typed: OnKeyPressed, then OnKeyRepeat with the caller's first flag,
        /// both with a null sender. Unlike Update, it ignores chat, blocks and fades.
        /// </summary>
        public static void SendKey(Keys key, bool first)
        {
            if (OnKeyPressed != null)
                OnKeyPressed(null, key);
            if (OnKeyRepeat != null)
                OnKeyRepeat(null, key, first);
        }

        /// <summary>
        /// Runs the login dialog modally in windowed mode. MenuActive is held for the duration, so
        /// Update ignores input, and clearing it blocks Escape; fullscreen returns afterwards when
        /// configured.
        /// </summary>
        public static void ShowLoginEntry()
        {
            if (graphics.IsFullScreen)
                ToggleFullscreen();

            osu.Forms.LoginEntry l = new osu.Forms.LoginEntry();
            GameBase.MenuActive = true;
            l.ShowDialog();
            GameBase.MenuActive = false;

            if (!graphics.IsFullScreen && osu.Configuration.ConfigManager.sFullscreen)
                ToggleFullscreen();
        }

        /// <summary>
        /// Puts the file into Songs under the startup folder, creating the folder if needed: files
        /// with a lowercase .osz extension are moved, others copied, keeping the file name. An
        /// existing destination or any other failure shows a message box and returns false.
        /// </summary>
        public static bool AcceptNewFile(string file)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Songs"));
                //move the file
                if (Path.GetExtension(file) == ".osz")
                    File.Move(file, Path.Combine(Application.StartupPath, "Songs", Path.GetFileName(file)));
                else
                    File.Copy(file, Path.Combine(Application.StartupPath, "Songs", Path.GetFileName(file)));
                return true;
            }
            catch (Exception)
            {
                MessageBox.Show("Error moving file " + file);
            }
            return false;
        }

        /// <summary>
        /// A mode change goes FadeOut, then WaitingLoad until LoadComplete, then FadeIn, then Idle.
        /// </summary>
        internal enum FadeStates
        {
            FadeOut = 0,
            FadeIn = 1,
            Idle = 2,
            WaitingLoad = 3
        }

        internal delegate void KeyEventHandler(object sender, Keys k);

        internal delegate void RepeatKeyEventHandler(object sender, Keys k, bool first);
    }
}
