/*
 * Runs one play of a beatmap, or a saved or live-streamed replay of one, as a game component.
 * Initialize loads the skin, audio and hit objects, builds the HUD, skip button, warning arrows
 * and countdown, and simulates a perfect play once to find the per-millisecond HP drain. Each
 * Update then moves through lead-in, pause, fail and break states, drains and eases HP, records
 * replay frames and ends the play. Draw renders events, the combo fire and the sprite layers.
 * Judgements from clicks here and from the hit object manager's ForcedHit event all go through
 * IncreaseScoreHit, where score, combo and HP change together. Much state is static and outlives a
 * play, so Initialize resets it, and Dispose submits the score and unhooks the events Initialize
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;

using System.IO;
using osu.Graphics.Sprites;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.HitObjects;
using osu.GameplayElements.Scoring;
using osu.Helpers;
using osu.GameplayElements.Events;
using osu.Online;
using osu.Audio;
using osu.Configuration;
using osu.Managers;

using Un4seen.Bass;

namespace osu.GameModes
{
    /// <summary>
    /// One instance runs at a time: the constructor stores itself in Instance, and static members
    /// such as DoSkip and TogglePause work on static state shared with that instance.
    /// </summary>
    internal class Player : DrawableGameComponent
    {
        /// <summary>
        /// Set when HP reaches zero, when SuddenDeath sees a miss, or when the map ends without
        /// every object judged; while it is set, Update runs only the fail slowdown.
        /// </summary>
        internal static bool Failed = false;
        internal static bool Paused = false;
        /// <summary>
        /// Audio time of the first recorded replay frame, then of the last frame flushed by
        /// PurgeReplayData; ReplayPush flushes once the clock is more than 1200 ms past it.
        /// </summary>
        internal static int StreamSyncPoint = 0;

        /// <summary>
        /// Extra HP for judgements with a g, k or m suffix, scaled by ComboHealthMultiplier and
        /// added to the normal hit gain; with both multipliers at 1, Hit300g gives 14 + 6 = 20 HP.
        /// </summary>
        internal static double ComboGekiHp = 14;
        internal static double ComboKatuHp = 10;
        internal static double ComboMuHp = 6;
        /// <summary>
        /// Base HP gains per judgement. The 100 and 50 values go through
        /// BeatmapManager.MapDifficultyRange with eight times the value as the first bound, while
        /// 300 hits and slider parts use their constant directly.
        /// </summary>
        internal static double Hit100Hp = 2.2;
        internal static double Hit300Hp = 6;
        internal static double Hit50Hp = 0.4;
        /// <summary>
        /// Whether the current section counts as passed. UpdatePassing sets it from HP at each
        /// break or from combo-end letters, and long breaks append it to the score's section
        /// results.
        /// </summary>
        internal static bool Passing = true;
        internal static double SliderRepeatHp = 4;
        internal static double SliderTickHp = 3;

        /// <summary>
        /// Set by the constructor, so static code can reach the running play.
        /// </summary>
        internal static Player Instance;
        /// <summary>
        /// True while Update drives AudioEngine.Time from leadInAccumulated instead of the audio;
        /// cleared when the lead-in runs out or DoSkip jumps ahead.
        /// </summary>
        private static bool leadInActive;
        /// <summary>
        /// Built on the first pause of a play and reused. Index 0 is the dimming overlay, index 1
        /// the menu image in replay mode or the continue button otherwise, and indexes 2 and 3
        /// (retry and back) exist only outside replay mode.
        /// </summary>
        private static List<pSprite> pauseSprites;
        /// <summary>
        /// Audio time a skip jumps to, with 0 meaning no skip. Replay recording and the submission
        /// length check in SubmitScore also count from it.
        /// </summary>
        internal static int skipBoundary;
        /// <summary>
        /// True while a spinner has started and not yet ended; it forces a replay frame every
        /// update and suppresses the combo flame.
        /// </summary>
        internal static bool Spinning;
        /// <summary>
        /// HUD layer. spriteManagerAdd is drawn after it with additive blending and holds the star
        /// trails.
        /// </summary>
        private static SpriteManager spriteManager;
        private static SpriteManager spriteManagerAdd;
        private readonly GameBase main;
        private pSprite arrow1;
        private pSprite arrow2;
        private pSprite arrow3;
        private pSprite arrow4;
        private ContentManager content;
        /// <summary>
        /// Counts Update calls, so every replayFrameSkip-th update is recorded even without input
        /// changes.
        /// </summary>
        private int currentFrame;
        private EventManager eventManager;

        /// <summary>
        /// Frequency written to the audio stream during the fail animation. It starts at the
        /// stream's normal frequency and drops by 300 each update.
        /// </summary>
        private int failFreq;

        /// <summary>
        /// Combo fire shader, loaded only when combo fire is enabled. fireTime and fireHeight are
        /// handles to its parameters, set on every DrawFlame call.
        /// </summary>
        private Effect fire;

        private EffectParameter fireHeight;
        private EffectParameter fireTime;
        /// <summary>
        /// Counts Update calls during breaks, so a trail star is spawned on every fourth call.
        /// </summary>
        private int frame;
        private HitObjectManager hitObjectManager;
        /// <summary>
        /// HP lost per millisecond of audio during active play, found once by CalculateHpDropRate.
        /// </summary>
        internal double HpDropRate;
        /// <summary>
        /// Ki icons for normal HP, for HP below three eighths of the bar and for HP below one
        /// eighth.
        /// </summary>
        internal Texture2D kiDanger;
        internal Texture2D kiDanger2;
        internal Texture2D kiNormal;
        /// <summary>
        /// Mouse button states from the previous update; any change forces a replay frame.
        /// </summary>
        private ButtonState lastLeft;
        private ButtonState lastRight;
        /// <summary>
        /// Milliseconds of lead-in elapsed. AudioEngine.Time is set to this value minus
        /// AudioLeadIn, so the clock counts up from a negative value to zero.
        /// </summary>
        private double leadInAccumulated;
        /// <summary>
        /// MD5 of totalScore and hitCombo. It is recomputed after each change made through
        /// ResetScore or IncreaseScoreHit and compared again before the next judgement.
        /// </summary>
        private string scoreChecksum;
        /// <summary>
        /// Total score at the end of the previous update; a change forces a replay frame.
        /// </summary>
        private int scorePreviousFrame;
        private pSprite skip;
        /// <summary>
        /// Quad and vertex layout used only by the fire shader; both are disposed in Dispose.
        /// </summary>
        private VertexBuffer vb;
        private VertexDeclaration vd;
        /// <summary>
        /// Set in Draw when the combo reaches a milestone. DrawFlame uses it once to spawn a star
        /// burst, and flameFlashLast keeps the same combo value from triggering again.
        /// </summary>
        private bool flameFlash;
        private int flameFlashLast;
        /// <summary>
        /// Audio time of the previous recorded frame; streamed frames carry the delta from it.
        /// </summary>
        private int lastFrame;
        internal static Score currentScore;
        /// <summary>
        /// HP as drawn. It eases toward currentHp each update, and the bar width is displayHp /
        /// HpBarMaximum of the full texture.
        /// </summary>
        private static double displayHp;
        /// <summary>
        /// Current combo: a positive judgement adds one and a non-positive one resets it to zero.
        /// </summary>
        internal static int hitCombo;
        /// <summary>
        /// True during the opening fill, when displayHp rises linearly at displayHpFirstRate per
        /// millisecond. The first time displayHp has to fall, this ends.
        /// </summary>
        private bool displayHpFirst = true;
        private double displayHpFirstRate = 0.02;
        /// <summary>
        /// Cleared once the HUD has been faded out at the end of the map, so that fade happens only
        /// once.
        /// </summary>
        private bool hpBarVisible = true;

        /// <summary>
        /// Minimum recording rate: one replay frame every this many updates.
        /// </summary>
        private int replayFrameSkip = 10;

        /// <summary>
        /// HP clamped to 0..HpBarMaximum. currentHpUncapped gets the same gains unclamped and feeds
        /// the average check in CalculateHpDropRate.
        /// </summary>
        private double currentHp;

        private double currentHpUncapped;
        /// <summary>
        /// Combo shown on screen; it moves toward hitCombo by one step per update.
        /// </summary>
        private int displayCombo;
        /// <summary>
        /// Main combo counter. s_hitComboS is its black shadow one pixel down-right, and
        /// s_hitCombo2 is a copy that shows the new value first with a pop animation.
        /// </summary>
        private pSprite s_hitCombo;

        #region Game-Wide vars
        public static bool Playing;

        /// <summary>
        /// Makes the first ReplayPush of a play set StreamSyncPoint.
        /// </summary>
        private bool firstReplayPush = true;
        /// <summary>
        /// Holds a skip asked for before it could be applied. Initialize runs it only in replay
        /// mode and then clears it.
        /// </summary>
        private static bool queueSkip;
        /// <summary>
        /// Asks for a spectate sync message; PurgeReplayData sends it after its next flush and
        /// clears it.
        /// </summary>
        public static bool queueSync;

        /// <summary>
        /// Replay frames waiting to be streamed, as comma-terminated "delta|x|y|buttons" records.
        /// </summary>
        private string sendqueue = "";
        /// <summary>
        /// True from unpause until the dimming overlay is invisible. During this time TogglePause
        /// is ignored and Update does no gameplay.
        /// </summary>
        private static bool Unpausing;
        /// <summary>
        /// True once the HUD has been hidden for the current break, so break entry runs once per
        /// break and break exit once after it.
        /// </summary>
        private bool breakAccounted;
        private bool comboFire;
        private bool denied;
        /// <summary>
        /// Audio time from which the opening bar fill begins.
        /// </summary>
        private int displayHpFirstStart;
        /// <summary>
        /// Score as shown; it closes a tenth of the gap to totalScore each update.
        /// </summary>
        private int displayScore;
        /// <summary>
        /// True only while CalculateHpDropRate simulates a play, so IncreaseScoreHit skips its
        /// checksum comparison.
        /// </summary>
        private bool dropRateCalculation;
        private bool GoodSyncFrame;
        /// <summary>
        /// Full HP. The danger textures switch below 1/8 (25) and 3/8 (75) of this value.
        /// </summary>
        private double HpBarMaximum = 200;
        internal List<Vector2> HpChart;
        /// <summary>
        /// The replay speed button. Under DoubleTime the speed button is never created, so this
        /// still holds the end-replay button, and ToggleFF returns before touching it.
        /// </summary>
        private pSprite overlayFF;
        /// <summary>
        /// Set when the map ended with a pass; Escape then goes straight to PassProgress.
        /// </summary>
        private bool Passed;
        /// <summary>
        /// Scale combo-end and normal HP gains. CalculateHpDropRate raises them while tuning, and
        /// the raised values stay for the real play.
        /// </summary>
        internal double ComboHealthMultiplier = 1;
        internal double NormalHealthMultiplier = 1;
        /// <summary>
        /// Flashed at long breaks to show the section result; they stay transparent until a break
        /// schedules their fades.
        /// </summary>
        private pSprite sectionPassSprite;
        private pSprite sectionFailSprite;
        private pSprite s_hitCombo2;
        private pSprite s_hitComboS;
        private pSprite s_score;
        private pSprite s_scoreBar;
        private pSprite s_scoreBg;
        private pSprite s_scoreKi;
        private pSprite s_scoreS;
        private pSprite spectatorList;
        private pSprite testInfo;
        /// <summary>
        /// Filled by CalculateHpDropRate with the count of objects, slider repeats and ticks. At
        /// the end of the map it is compared with maxCombo to set perfect.
        /// </summary>
        private int totalHits;

        /// <summary>
        /// Last progress bar put into the window title, so the title is set only when the bar
        /// changes.
        /// </summary>
        private string prevProgressText;
        /// <summary>
        /// Audio time of the latest update spent in break mode, or -1. While it is 0 or more HP
        /// does not drain, and it is reset once an object starting at or after it has begun.
        /// </summary>
        private int queuedBreak = -1;
        #endregion

        internal Player(Game game)
            : base(game)
        {
            main = (GameBase)game;
            // Reads the fire shader, mod icons and replay overlay buttons from embedded resources;
            // Dispose unloads it.
            content = new ResourceContentManager(GameBase.Instance.Services, Resource1.ResourceManager);
            Instance = this;
        }

        /// <summary>
        /// Read-only view of GoodSyncFrame, recomputed each Update.
        /// </summary>
        public bool GoodSyncFrame_ { get { return GoodSyncFrame; } }

        #region Update/Draw logics
        /// <summary>
        /// The order of steps matters: skin and audio first, then the hit objects, then sprites and
        /// the countdown that depend on object times, and then the drop-rate simulation, which
        /// needs the finished object list and is followed by a second ResetScore.
        /// </summary>
        public override void Initialize()
        {
            // The skin is loaded before any SkinManager.Load call below.
            SkinManager.LoadSkin();

            base.Initialize();

            hitCombo = 0;

            // Sprites tagged "mouse" on the overlay are reset to white at the start of each play.
            GameBase.spriteManagerOverlay.GetTagged("mouse")
                .ForEach(s => s.CurrentColour = Color.White);

            // Audio is reloaded only when the beatmap's file differs from the one already loaded;
            // the reset runs in both cases.
            if (AudioEngine.audioFilename != BeatmapManager.Current.AudioFilename)
                AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, false);
            AudioEngine.ResetMp3();
            // Stores the normal playback frequency as the starting point of the fail slowdown.
            failFreq = (int) AudioEngine.audioFrequency;

            // These statics keep their values from the previous play, so they are reset here.
            Paused = false;
            Failed = false;
            queueSync = false;

            leadInActive = true;

            StreamSyncPoint = 0;
            pauseSprites = null;

            // Test mode starts at the editor's test time when it lies beyond the lead-in. A stream
            // joined mid-play starts 5 ms after its start point. Everything else starts at 0.
            if (GameBase.TestMode && GameBase.TestTime > BeatmapManager.Current.AudioLeadIn)
                AudioEngine.seekTo((GameBase.TestTime)/1000F);
            else if (GameBase.ReplayStreamingStart > 0 && GameBase.ReplayStreaming)
                AudioEngine.seekTo((GameBase.ReplayStreamingStart + 5)/1000F);
            else
                AudioEngine.seekTo(0);

            // These loads throw away their return values; only the scorebar textures below are
            // kept in fields.
            SkinManager.Load("hit50");
            SkinManager.Load("hit100");
            SkinManager.Load("hit100k");
            SkinManager.Load("hit300");
            SkinManager.Load("hit300g");
            SkinManager.Load("hit300k");
            SkinManager.Load("hit0");
            for (int i = 0; i < 10; i++)
                SkinManager.Load("sliderb" + i);

            kiNormal = SkinManager.Load("scorebar-ki");
            kiDanger = SkinManager.Load("scorebar-kidanger");
            kiDanger2 = SkinManager.Load("scorebar-kidanger2");

            HpChart = new List<Vector2>();

            // This instance handles updating, drawing and hitting, while the object list, event
            // manager and Dispose are reached through static members of HitObjectManager.
            hitObjectManager = new HitObjectManager(false);
            // Judgements made by the manager reach IncreaseScoreHit through this handler; Dispose
            // removes it again.
            HitObjectManager.ForcedHit += hitObjectManager_ForcedHit;

            // Creates currentScore and clears the manager's combo counters before the file loads.
            // It runs a second time after the drop-rate simulation.
            ResetScore();

            hitObjectManager.LoadFile();
            eventManager = HitObjectManager.eventManager;

            // No objects or no audio file: control goes back to song select, and denied makes
            // Update and Draw return at once from then on.
            if (HitObjectManager.hitObjects.Count == 0 || !File.Exists(BeatmapManager.Current.AudioFilename))
            {
                GameBase.LoadComplete();
                main.ChangeMode(GameStates.SelectPlay);
                GameBase.ShowMessage("Beatmap or audio could not be loaded successfully.");
                denied = true;
                return;
            }

            // A saved replay with no frames goes to the rank screen when a watch target is set,
            // and to the menu otherwise.
            if (GameBase.ReplayMode && !GameBase.ReplayStreaming && GameBase.ReplayScore.replay.Count == 0)
            {
                GameBase.LoadComplete();
                if (ChatEngine.watchTarget != "")
                    main.ChangeMode(GameStates.Rank);
                else
                    main.ChangeMode(GameStates.Menu);
                GameBase.ShowMessage("No replay data.");
                denied = true;
                return;
            }

            if (!GameBase.ReplayMode) ChatEngine.SetWatchingRaw("");

            comboFire = ConfigManager.sComboFire;

            // Sets the shader's three textures once and keeps handles to the time and height
            // parameters for DrawFlame.
            if (comboFire)
            {
                fire = content.Load<Effect>(@"Fire");
                fire.CurrentTechnique = fire.Techniques["Fire"];

                fire.Parameters["fire_base_Tex"].
                    SetValue(SkinManager.Load("FireBase"));
                fire.Parameters["fire_distortion_Tex"].
                    SetValue(SkinManager.Load("FireDistortion"));
                fire.Parameters["fire_opacity_Tex"].
                    SetValue(SkinManager.Load("FireOpacity"));
                fireTime =
                    fire.Parameters["Fire_Effects_Fire_Single_Pass_Vertex_Shader_time_0_X"];
                fireHeight = fire.Parameters["height"];

                fire.CommitChanges();

                // Two triangles covering clip-space x from -1 to 1 and y from -1 to 0, the lower
                // half of the screen. All texture coordinates are zero.
                customvertex[] vertices = new customvertex[6];

                vertices[0] = new customvertex(new Vector4(-1.0f, -1.0f, 0, 1), new Vector3
                                                                                    (0, 0, 0));
                vertices[1] = new customvertex(new Vector4(1.0f, -1.0f, 0, 1), new Vector3(0, 0,
                                                                                           0));
                vertices[2] = new customvertex(new Vector4(1.0f, 0.0f, 1, 1), new Vector3(0, 0,
                                                                                          0));

                vertices[3] = new customvertex(new Vector4(-1.0f, -1.0f, 0, 1), new Vector3(0, 0,
                                                                                            0));
                vertices[4] = new customvertex(new Vector4(-1.0f, 0.0f, 0, 1), new Vector3(0, 0,
                                                                                           0));
                vertices[5] = new customvertex(new Vector4(1.0f, 0.0f, 0, 1), new Vector3(0, 0,
                                                                                          0));

                // Six vertices of customvertex.SizeInBytes (28) each, 168 bytes in all.
                vb = new VertexBuffer(GraphicsDevice,
                                      customvertex.SizeInBytes*6, ResourceUsage.WriteOnly);
                vb.SetData(vertices);
                vd = new VertexDeclaration(GraphicsDevice, customvertex.Elements);
            }

            #region Setup sprites
            // New managers each play. They are static so that TogglePause, itself static, can add
            // the pause sprites.
            spriteManager = new SpriteManager();
            spriteManagerAdd = new SpriteManager { Additive = true };

            sectionPassSprite = new pSprite(SkinManager.Load("section-pass"),
                                            FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio,
                                            new Vector2(320, 240), 0.96F, true, Color.TransparentWhite);
            sectionFailSprite = new pSprite(SkinManager.Load("section-fail"),
                                            FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio,
                                            new Vector2(320, 240), 0.96F, true, Color.TransparentWhite);
            spriteManager.Add(sectionPassSprite);
            spriteManager.Add(sectionFailSprite);

            s_hitCombo = new pSprite(GameBase.HitCircleFont, "0x", FieldTypes.Window,
                                     OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5, 470),
                                     0.9f, true, Color.TransparentWhite);
            // All three combo sprites share this origin and the 1.6 scale, so text swaps between
            // them keep the same position.
            s_hitCombo.OriginPosition = new Vector2(0, GameBase.HitCircleFont.LineSpacing - 20);
            s_hitCombo.CurrentScale = 1.6f;
            s_hitComboS = new pSprite(GameBase.HitCircleFont, "0x", FieldTypes.Window,
                                      OriginTypes.TopLeft, ClockTypes.Game, new Vector2(6, 471),
                                      0.89f, true, Color.TransparentBlack);
            s_hitComboS.OriginPosition = new Vector2(0, GameBase.HitCircleFont.LineSpacing - 20);
            s_hitComboS.CurrentScale = 1.6f;
            s_hitCombo2 = new pSprite(GameBase.HitCircleFont, "0x", FieldTypes.Window,
                                      OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5, 470),
                                      0.9f, true, Color.TransparentWhite);
            s_hitCombo2.OriginPosition = new Vector2(0, GameBase.HitCircleFont.LineSpacing - 20);
            s_hitCombo2.CurrentScale = 1.6f;

            s_score = new pSprite(GameBase.HitCircleFont, "00000000", FieldTypes.Window,
                                  OriginTypes.TopLeft, ClockTypes.Game, new Vector2(420, 0), 0.96f,
                                  true, Color.White);
            s_score.CurrentScale = 1.3f;
            s_scoreS = new pSprite(GameBase.HitCircleFont, "00000000", FieldTypes.Window,
                                   OriginTypes.TopLeft, ClockTypes.Game, new Vector2(421, 1),
                                   0.95f, true, Color.Black);
            s_scoreS.CurrentScale = 1.3f;

            s_scoreBar = new pSprite(SkinManager.Load("scorebar-colour"), FieldTypes.Window,
                                     OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3, 10), 0.95f,
                                     true, Color.White);

            // The X set here is replaced on every Draw by the right edge of the bar, so the ki
            // icon follows the HP level.
            s_scoreKi = new pSprite(kiNormal, FieldTypes.WindowScaleOnly, OriginTypes.Centre,
                                    ClockTypes.Game, new Vector2(0, 16), 0.97f, true, Color.White);

            s_scoreBg = new pSprite(SkinManager.Load("scorebar-bg"), FieldTypes.Window,
                                    OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.9f, true,
                                    Color.White);
            #endregion

            #region First skip button
            // The skip button is offered only when the first object starts after 6 s and playback
            // has not passed 6 s. With beat sync the target is four beats before the first object
            // (start 10000, beat 500 gives 8000); without it, two seconds before.
            skipBoundary = 0;
            if (HitObjectManager.hitObjects[0].StartTime > 6000 && AudioEngine.Time <= 6000)
            {
                if (AudioEngine.beatSync)
                    skipBoundary = (int) (HitObjectManager.hitObjects[0].StartTime -
                                          AudioEngine.beatLength * 4);
                else
                    skipBoundary = HitObjectManager.hitObjects[0].StartTime - 2000;

                skip = new pSprite(SkinManager.Load("play-skip"), FieldTypes.Window,
                                   OriginTypes.TopLeft, ClockTypes.Audio, new Vector2(505, 389),
                                   0.96F, true, new Color(255, 255, 255, 153));
                skip.OnClick += skip_OnClick;
                skip.IsClickable = true;
                skip.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1.0f, 0, 300);
                skip.FadeIn(1000);

                // In replay mode the button sits on the overlay layer, catches input there, and is
                // tagged "play" so Dispose's RemoveTagged takes it away.
                if (GameBase.ReplayMode)
                {
                    skip.CatchUniversal = true;
                    skip.Depth = 0.2f;
                    skip.Tag = "play";
                    GameBase.spriteManagerOverlay.Add(skip);
                }
                else
                    spriteManager.Add(skip);
            }
            #endregion

            spriteManager.Add(s_scoreBg);
            spriteManager.Add(s_scoreBar);
            spriteManager.Add(s_scoreKi);
            spriteManager.Add(s_score);
            spriteManager.Add(s_scoreS);
            spriteManager.Add(s_hitCombo);
            spriteManager.Add(s_hitComboS);
            spriteManager.Add(s_hitCombo2);

            if (!GameBase.ReplayStreaming)
                ChatEngine.SetWatching("");

            // DoubleTime plays at 150; Dispose returns the rate to 100.
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                AudioEngine.audioRate = 150;
            GameBase.SetTitle(BeatmapManager.Current.DisplayTitle);

            GameBase.ReplayFrame = 0;
            if (GameBase.ReplayMode)
            {
                if (!GameBase.graphics.IsFullScreen)
                    main.IsMouseVisible = true;

                #region Build replay mod display
                // Mod icons are shown only for replays, at x 30, 100, 170, 240 and 310, in this
                // fixed order.
                if (ModManager.CheckActive(currentScore.enabledMods, Mods.NoFail))
                {
                    spriteManager.Add(
                        new pSprite(content.Load<Texture2D>(@"selection-mod-nofail"),
                                    FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                    new Vector2(30, 56), 0.94F, true, new Color(255, 255, 255, 200)));
                }
                if (ModManager.CheckActive(currentScore.enabledMods, Mods.EasyMode))
                {
                    spriteManager.Add(
                        new pSprite(content.Load<Texture2D>(@"selection-mod-easy"),
                                    FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                    new Vector2(100, 56), 0.94F, true, new Color(255, 255, 255, 200)));
                }
                if (ModManager.CheckActive(currentScore.enabledMods, Mods.Hidden))
                {
                    spriteManager.Add(
                        new pSprite(content.Load<Texture2D>(@"selection-mod-hidden"),
                                    FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                    new Vector2(170, 56), 0.94F, true, new Color(255, 255, 255, 200)));
                }
                if (ModManager.CheckActive(currentScore.enabledMods, Mods.HardRock))
                {
                    spriteManager.Add(
                        new pSprite(content.Load<Texture2D>(@"selection-mod-hardrock"),
                                    FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                    new Vector2(240, 56), 0.94F, true, new Color(255, 255, 255, 200)));
                }
                if (ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                {
                    spriteManager.Add(
                        new pSprite(content.Load<Texture2D>(@"selection-mod-doubletime"),
                                    FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                    new Vector2(310, 56), 0.94F, true, new Color(255, 255, 255, 200)));
                }
                #endregion

                #region Spectator / Replay title
                string title;
                if (GameBase.ReplayStreaming)
                    title = "SPECTATOR MODE - Watching " + ChatEngine.UserToActual(ChatEngine.watchTarget) +
                            " play " + BeatmapManager.Current.DisplayTitle;
                else
                    title = "REPLAY MODE - Watching " + GameBase.ReplayScore.playerName + " play " +
                            BeatmapManager.Current.DisplayTitle;

                // The title fades in over 4 s and scrolls at y 45 from x 640 until its full width
                // has left the screen, repeating every 20 s.
                pSprite scroller = new pSprite(GameBase.SmallFont, title, FieldTypes.Window,
                                               OriginTypes.CentreLeft, ClockTypes.Game,
                                               new Vector2(320, 460), 1, true, Color.White);

                Transformation fadeIn = new Transformation(TransformationType.Fade, 0, 1,
                                                           GameBase.Time, GameBase.Time + 4000);
                scroller.Transformations.Add(fadeIn);
                Transformation a = new Transformation(new Vector2(640, 45),
                                                      new Vector2(-scroller.MeasureText().X, 45),
                                                      GameBase.Time, GameBase.Time + 20000);
                a.Loop = true;
                scroller.Transformations.Add(a);

                spriteManager.Add(scroller);
                #endregion

                #region End Replay (from overlay)
                // Hover tint from white to pink over 100 ms, shared by both overlay buttons.
                Transformation down = new Transformation(Color.White, Color.Pink, 0, 100);
                overlayFF = new pSprite(content.Load<Texture2D>(@"overlay-endreplay"),
                                        FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                        new Vector2(600, 85), 0.1f, true, Color.White, "play");
                overlayFF.FadeInFromZero(500);
                overlayFF.HoverEffect = down;
                overlayFF.IsClickable = true;
                overlayFF.OnClick += overlayEndReplay_OnClick;
                GameBase.spriteManagerOverlay.Add(overlayFF);
                #endregion


                // Under DoubleTime no speed button is offered, since ToggleFF does nothing with
                // that mod.
                if (!ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                {
                    #region Fast Forward (from overlay)
                    overlayFF = new pSprite(content.Load<Texture2D>(@"overlay-1x"),
                                            FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                                            new Vector2(600, 65), 0.10f, true, Color.White, "play");
                    overlayFF.FadeInFromZero(500);
                    overlayFF.HoverEffect = down;
                    overlayFF.IsClickable = true;
                    overlayFF.OnClick += overlayFF_OnClick;
                    GameBase.spriteManagerOverlay.Add(overlayFF);
                }
                #endregion
            }
            else if (GameBase.TestMode)
            {
                testInfo = new pSprite(GameBase.SmallFont, "", FieldTypes.Window,
                                       OriginTypes.TopLeft, ClockTypes.Game, new Vector2(2, 48), 1,
                                       true, Color.White);
                testInfo.CurrentScale = 0.8f;
                spriteManager.Add(testInfo);
            }

            // Dispose removes each of these handlers except FadeInComplete, which removes itself
            // the first time it runs.
            GameBase.OnClick += GameBase_OnClick;
            GameBase.OnKeyPressed += GameBase_OnKeyPressed;
            GameBase.FadeInComplete += GameBase_FadeInComplete;
            GameBase.OnKeyRepeat += GameBase_OnKeyRepeat;
            GameBase.OnMouseWheelUp += GameBase_OnMouseWheelUp;
            GameBase.OnMouseWheelDown += GameBase_OnMouseWheelDown;

            #region Setup warning arrows
            // Four warning arrows near the corners, with the right pair mirrored. They start
            // transparent and only flash on the fades added below.
            arrow1 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window,
                                 OriginTypes.Centre, ClockTypes.Audio, new Vector2(80, 100), 1, false,
                                 Color.TransparentWhite);
            arrow2 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window,
                                 OriginTypes.Centre, ClockTypes.Audio, new Vector2(80, 380), 1, false,
                                 Color.TransparentWhite);
            arrow3 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window,
                                 OriginTypes.Centre, ClockTypes.Audio, new Vector2(560, 100), 1, false,
                                 Color.TransparentWhite);
            arrow3.SpriteEffect = SpriteEffects.FlipHorizontally;
            arrow4 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window,
                                 OriginTypes.Centre, ClockTypes.Audio, new Vector2(560, 380), 1, false,
                                 Color.TransparentWhite);
            arrow4.SpriteEffect = SpriteEffects.FlipHorizontally;

            spriteManager.Add(arrow1);
            spriteManager.Add(arrow2);
            spriteManager.Add(arrow3);
            spriteManager.Add(arrow4);

            // When the first object starts after 6 s, seven flashes are added for i = 0, 200, ...,
            // 1200: each arrow becomes visible at t-1000+i and hidden 100 ms later, where t is
            // when the first object appears. With t = 9000 the flashes run from 8000 to 9200.
            if (HitObjectManager.hitObjects[0].StartTime > 6000)
            {
                int time = HitObjectManager.hitObjects[0].StartTime - HitObjectManager.PreEmpt;
                for (int i = 0; i < 1300; i += 200)
                {
                    Transformation aIn = new Transformation(TransformationType.Fade, 0, 1, time - 1000 + i, time - 1000 + i);
                    Transformation aOut = new Transformation(TransformationType.Fade, 1f, 0f, time - 900 + i, time - 900 + i);
                    arrow1.Transformations.Add(aIn);
                    arrow1.Transformations.Add(aOut);
                    arrow2.Transformations.Add(aIn);
                    arrow2.Transformations.Add(aOut);
                    arrow3.Transformations.Add(aIn);
                    arrow3.Transformations.Add(aOut);
                    arrow4.Transformations.Add(aIn);
                    arrow4.Transformations.Add(aOut);
                }
            }
            // The same seven flashes lead up to the end of each break; a break ending at 20000
            // flashes from 19000 to 20200.
            foreach (EventBreak b in eventManager.eventBreaks)
            {
                for (int i = 0; i < 1300; i += 200)
                {
                    Transformation aIn = new Transformation(TransformationType.Fade, 0, 1, b.EndTime - 1000 + i, b.EndTime - 1000 + i);
                    Transformation aOut = new Transformation(TransformationType.Fade, 1f, 0f, b.EndTime - 900 + i, b.EndTime - 900 + i);
                    arrow1.Transformations.Add(aIn);
                    arrow1.Transformations.Add(aOut);
                    arrow2.Transformations.Add(aIn);
                    arrow2.Transformations.Add(aOut);
                    arrow3.Transformations.Add(aIn);
                    arrow3.Transformations.Add(aOut);
                    arrow4.Transformations.Add(aIn);
                    arrow4.Transformations.Add(aOut);
                }
            }
            #endregion

            if (AudioEngine.TimingPoints.Count > 0)
            {
                // The countdown is aligned to beats: starting from beatOffset-5, effectStartTime
                // moves by whole beats until it is the first beat at or after one beat before the
                // first object, and then moves back one more beat. With the first object at 10000,
                // offset 1005 and beat 500, 1000 rises to 9500 and then becomes 9000.
                double time = HitObjectManager.hitObjects[0].StartTime;
                double effectStartTime = AudioEngine.beatOffset - 5;
                double effectStartLength = AudioEngine.beatLength;

                // This downward pass runs only when the offset is at or after the first object;
                // the upward loop below would not lower it.
                if (effectStartTime >= time)
                    while (effectStartTime > time - effectStartLength) effectStartTime -= effectStartLength;

                while (effectStartTime < time - effectStartLength)
                    effectStartTime += effectStartLength;

                effectStartTime -= effectStartLength;

                // The countdown is built only when the point four beats before time_ lies after
                // zero. When it is built, the skip target becomes 5.5 beats before time_, which is
                // 6250 in the example above.
                bool efx = effectStartTime - 4 * effectStartLength > 0;
                int time_ = (int) effectStartTime;
                int length = (int) effectStartLength;

                // Beatmaps of version 4 and above get the sample set of the active timing point
                // before the countdown samples are queued.
                if (BeatmapManager.Current != null &&
                    BeatmapManager.Current.BeatmapVersion > 3 && AudioEngine.activeTimingPoint >= 0)
                    AudioEngine.LoadSampleSet(
                        AudioEngine.TimingPoints[AudioEngine.activeTimingPoint].sampleSet);

                if (efx)
                {
                    skipBoundary = (int) (time_ - 5.5*length);

                    // Timeline in beats before time_: "ready" fades in, scales from 3 to 1 and
                    // turns upright from 5.5 to 4.5, then fades out and grows from 4 to 3. Count
                    // 3, 2 and 1 finish appearing at 3, 2 and 1 beats, and "go" at 0, with their
                    // samples queued at the same moments.
                    if (BeatmapManager.Current.Countdown)
                    {
                        pSprite readySprite = new pSprite(SkinManager.Load("ready"), FieldTypes.Window,
                                                          OriginTypes.Centre, ClockTypes.Audio,
                                                          new Vector2(320, 240), 0.91f, false,
                                                          Color.TransparentWhite);
                        AudioEngine.SampleCache.Add(new SampleCacheItem((int) (time_ - 5.4*length),
                                                                        AudioEngine.s_Ready));

                        readySprite.Transformations.Add(new Transformation
                                                            (TransformationType.Fade, 0, 1,
                                                             (int) (time_ - 5.5*length),
                                                             (int) (time_ - 4.5*length)));
                        readySprite.Transformations.Add(new Transformation
                                                            (TransformationType.Scale, 3, 1,
                                                             (int) (time_ - 5.5*length),
                                                             (int) (time_ - 4.5*length)));
                        readySprite.Transformations.Add(new Transformation(TransformationType.Rotation,
                                                                           -0.4f, 0,
                                                                           (int) (time_ - 5.5*length),
                                                                           (int) (time_ - 4.5*length)));

                        readySprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0,
                                                                           time_ - 4*length,
                                                                           time_ - 3*length));
                        readySprite.Transformations.Add(new Transformation(TransformationType.Scale, 1,
                                                                           1.8f, time_ - 4*length,
                                                                           time_ - 3*length));

                        pSprite countThree = new pSprite(SkinManager.Load("count3"),
                                                         FieldTypes.Window, OriginTypes.TopLeft,
                                                         ClockTypes.Audio, new Vector2(0, 0), 0.9f,
                                                         false, Color.TransparentWhite);
                        pSprite countTwo = new pSprite(SkinManager.Load("count2"), FieldTypes.Window,
                                                       OriginTypes.TopLeft, ClockTypes.Audio,
                                                       new Vector2(398, 0), 0.89f, false,
                                                       Color.TransparentWhite);
                        pSprite countOne = new pSprite(SkinManager.Load("count1"), FieldTypes.Window,
                                                       OriginTypes.TopLeft, ClockTypes.Audio,
                                                       new Vector2(155, 0), 0.88f, false,
                                                       Color.TransparentWhite);
                        pSprite go = new pSprite(SkinManager.Load("go"), FieldTypes.Window,
                                                 OriginTypes.Centre, ClockTypes.Audio,
                                                 new Vector2(320, 240), 0.91f, false,
                                                 Color.TransparentWhite);

                        AudioEngine.SampleCache.Add(new SampleCacheItem(time_ - 3*length,
                                                                        AudioEngine.s_Count3));
                        AudioEngine.SampleCache.Add(new SampleCacheItem(time_ - 2*length,
                                                                        AudioEngine.s_Count2));
                        AudioEngine.SampleCache.Add(new SampleCacheItem(time_ - 1*length,
                                                                        AudioEngine.s_Count1));
                        AudioEngine.SampleCache.Add(new SampleCacheItem(time_ - 0*length,
                                                                        AudioEngine.s_Go));

                        countThree.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1,
                                                                          time_ - (int) (3.2*length),
                                                                          time_ - 3*length));
                        countTwo.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1,
                                                                        time_ - (int) (2.2*length),
                                                                        time_ - 2*length));
                        countOne.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1,
                                                                        time_ - (int) (1.2*length),
                                                                        time_ - 1*length));
                        go.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1,
                                                                  time_ - (int) (0.6*length),
                                                                  time_ - 0*length));

                        // All three numbers stay on screen together and fade out between 0.2 beats
                        // before and 0.2 beats after time_.
                        countThree.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0,
                                                                          time_ - (int) (0.2*length),
                                                                          time_ + (int) (0.2*length)));
                        countTwo.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0,
                                                                        time_ - (int) (0.2*length),
                                                                        time_ + (int) (0.2*length)));
                        countOne.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0,
                                                                        time_ - (int) (0.2*length),
                                                                        time_ + (int) (0.2*length)));
                        go.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0,
                                                                  time_ + (int) (0.3*length), time_ + length));

                        // "go" spins from -4 radians and grows from 0.2 to full size during the
                        // last 0.6 beat, then fades out between 0.3 and 1 beat after time_.
                        Transformation tGo = new Transformation(TransformationType.Rotation, -4, 0,
                                                                time_ - (int) (0.6*length),
                                                                time_ + (int) (0.2*length));
                        tGo.Easing = EasingTypes.In;
                        tGo.Type |=
                            TransformationType.Scale;
                        tGo.StartScale = 0.2F;
                        tGo.EndScale = 1;
                        go.Transformations.Add(tGo);

                        // These go to the event manager's layer on the audio clock, so they follow
                        // seeks and skips.
                        eventManager.spriteManager.Add(readySprite);

                        eventManager.spriteManager.Add(countThree);
                        eventManager.spriteManager.Add(countTwo);
                        eventManager.spriteManager.Add(countOne);
                        eventManager.spriteManager.Add(go);
                    }
                }
            }

            // The simulation calls IncreaseScoreHit, which changes score, combo, counts and HP, so
            // the flag turns off the checksum comparison and ResetScore clears the results. The
            // raised health multipliers are kept.
            dropRateCalculation = true;
            HpDropRate = CalculateHpDropRate();
            dropRateCalculation = false;

            ResetScore();

            // When joining a stream mid-play, the score and combo come from the replay data
            // already received, with a fresh HP graph.
            if (GameBase.ReplayStreamingStart > 0 && GameBase.ReplayMode)
            {
                currentScore = GameBase.ReplayScore;
                currentScore.hpGraph = new List<Vector2>();
                hitCombo = GameBase.ReplayCombo;
            }

            // With a lead-in, the opening fill can start as soon as the clock starts counting from
            // its negative value.
            if (BeatmapManager.Current.AudioLeadIn > 0)
                displayHpFirstStart = -BeatmapManager.Current.AudioLeadIn;

            // The default of 0.02 per ms fills 200 HP in 10 s. If the first object comes sooner,
            // the rate is set to fill over the lead-in plus the time to that object: start 4000
            // with a 1000 lead-in gives 0.04 per ms. If the first object comes after 10 s, the
            // fill starts 10 s before it.
            if (HitObjectManager.hitObjects[0].StartTime * displayHpFirstRate < HpBarMaximum)
                displayHpFirstRate = HpBarMaximum /
                                     (HitObjectManager.hitObjects[0].StartTime + BeatmapManager.Current.AudioLeadIn);
            else if (HitObjectManager.hitObjects[0].StartTime > 10000)
                displayHpFirstStart = HitObjectManager.hitObjects[0].StartTime - 10000;

            // DoubleTime plays 1.5 times faster, so the fill rate goes up by the same factor.
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                displayHpFirstRate *= 1.5;

            AudioEngine.SetVolumeMusic(100);

            GameBase.LoadComplete();

            // A live play gets two frames with the cursor off-screen at (-500, -500) and no
            // buttons, at 0 and just before skipBoundary. Update records real frames only from
            // skipBoundary on, so these two cover the time before it.
            if (!GameBase.ReplayMode)
            {
                ChatEngine.SendNowPlaying();
                currentScore.replay.Add(new
                    ReplayFrame(0, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));
                currentScore.replay.Add(new
                    ReplayFrame(skipBoundary - 1, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));

                spectatorList = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.CentreLeft,
                                            ClockTypes.Game, new Vector2(0, 60), 1, true, Color.White);
                spectatorList.CurrentScale = 0.8f;
                spriteManager.Add(spectatorList);
            }
            else if (queueSkip)
                DoSkip();

            // Cleared in every mode, so a skip queued before a live play is dropped.
            queueSkip = false;

            #region Preloading...
            // When starting mid-map, the lead-in counts as done. Each object that has already
            // ended is marked hit, and HP is set to the MaxHp that the simulation stored on the
            // last of them.
            if ((GameBase.TestMode && GameBase.TestTime > BeatmapManager.Current.AudioLeadIn
                 || GameBase.ReplayStreamingStart > 0))
            {
                leadInAccumulated = BeatmapManager.Current.AudioLeadIn;
                for (int i = 0; i < HitObjectManager.hitObjects.Count; i++)
                    if (HitObjectManager.hitObjects[i].EndTime <= AudioEngine.Time)
                    {
                        HitObjectManager.hitObjects[i].IsHit = true;
                        currentHp =
                            HitObjectManager.hitObjects[i].
                                MaxHp;
                    }
            }

            ChatEngine.SendSpectateSync();
            #endregion
        }

        /// <summary>
        /// Leaves the replay for the editor in test mode, or for song select otherwise, and turns
        /// fast-forward off.
        /// </summary>
        private void overlayEndReplay_OnClick(object sender, EventArgs e)
        {
            ChatEngine.SetWatching("");

            GameBase.ReplayModeFF = false;
            if (GameBase.TestMode)
                main.ChangeMode(GameStates.Edit);
            else
                main.ChangeMode(GameStates.SelectPlay);
        }

        private void overlayFF_OnClick(object sender, EventArgs e)
        {
            ToggleFF();
        }

        private static void skip_OnClick(object sender, EventArgs e)
        {
            DoSkip();
        }

        /// <summary>
        /// Acts only in the Play state, before skipBoundary and while not paused: it flashes the
        /// screen, plays a sound, seeks, and tells spectators. In Play but past the boundary or
        /// paused, a streamed replay queues the skip; outside Play any request is queued.
        /// </summary>
        internal static void DoSkip()
        {
            if (GameBase.GameState == GameStates.Play)
            {
                if (AudioEngine.Time < skipBoundary && !Paused)
                {
                    GameBase.fadeLevel = 80;
                    GameBase.FadeState = GameBase.FadeStates.FadeIn;
                    AudioEngine.PlaySample(AudioEngine.s_MenuHit);
                    AudioEngine.seekTo(skipBoundary/1000F);
                    ChatEngine.SendSpectateSkip();

                    // Pause is used as a toggle here: during a lead-in the audio is still paused,
                    // so this call starts playback as the lead-in ends.
                    if (leadInActive)
                    {
                        AudioEngine.Pause();
                        leadInActive = false;
                    }

                    // Puts the bar almost full right away instead of waiting for the slow opening
                    // fill.
                    displayHp = 190;
                }
                else if (GameBase.ReplayStreaming)
                    queueSkip = true;
            }
            else
                queueSkip = true;
        }

        /// <summary>
        /// New score under the beatmap checksum and configured user name, with mods taken from the
        /// replay or from current selection. HP is full but displayHp starts at 1, so the bar fills
        /// visibly. The checksum is computed last, after hitCombo has been set.
        /// </summary>
        private void ResetScore()
        {
            currentScore =
                new Score(BeatmapManager.Current.BeatmapChecksum, ConfigManager.sUsername, 0, 0);
            if (GameBase.ReplayMode)
                currentScore.enabledMods = GameBase.ReplayScore.enabledMods;
            else
                currentScore.enabledMods = ModManager.ModStatus;

            currentScore.hpGraph = new List<Vector2>();

            hitCombo = 0;
            displayCombo = 0;
            currentHp = HpBarMaximum;
            currentHpUncapped = HpBarMaximum;
            displayHp = 1;

            hitObjectManager.CurrentComboBad = 0;
            hitObjectManager.CurrentComboKatu = 0;

            scoreChecksum = CalcScoreChecksum();
            Passing = true;
        }

        /// <summary>
        /// MD5 of the score and combo as decimal text joined with fixed words; a score of 1200 with
        /// combo 4 hashes the text "1200moocow4yeah".
        /// </summary>
        private static string CalcScoreChecksum()
        {
            return osu.Helpers.MathHelper.GetMd5String(currentScore.totalScore +
                                                       "moocow" + hitCombo + "yeah");
        }

        private void GameBase_OnKeyPressed(object sender, Keys k)
        {
            // Escape is ignored during a screen fade.
            if (k == Keys.Escape && GameBase.FadeState == GameBase.FadeStates.Idle)
            {
                if (Passed)
                    PassProgress();
                else if (GameBase.ReplayMode || Failed)
                {
                    ChatEngine.SetWatching("");

                    GameBase.ReplayModeFF = false;
                    // While failing in a live play and not yet paused, Escape sets failFreq to
                    // 300. The next update writes 300 and drops it to 0, and the update after that
                    // opens the pause menu, ending the slowdown early.
                    if (Paused || GameBase.ReplayMode)
                    {
                        if (GameBase.TestMode)
                            main.ChangeMode(GameStates.Edit);
                        else
                            main.ChangeMode(GameStates.SelectPlay);
                    }
                    else
                        failFreq = 300;
                }
                else
                    TogglePause();
            }

            // F switches replay speed only in replay mode; Space tries a skip in every mode.
            if (k == Keys.F && (GameBase.ReplayMode))
                ToggleFF();
            if (k == Keys.Space)
                skip_OnClick(null, null);
        }

        /// <summary>
        /// Switches between 200 and 100 playback rate and the matching button image. It does
        /// nothing under DoubleTime, which keeps its own 150 rate.
        /// </summary>
        private void ToggleFF()
        {
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                return;

            GameBase.ReplayModeFF = !GameBase.ReplayModeFF;
            if (GameBase.ReplayModeFF)
            {
                AudioEngine.audioRate = 200;
                overlayFF.Texture = content.Load<Texture2D>(@"overlay-2x");
            }
            else
            {
                AudioEngine.audioRate = 100;
                overlayFF.Texture = content.Load<Texture2D>(@"overlay-1x");
            }
        }

        /// <summary>
        /// Ignored while an unpause is fading out or before any play has built its sprite managers.
        /// Pausing stops the sounds of the active objects, pauses the audio and fades in the menu.
        /// Unpausing only starts the fade-out; Update restarts the audio afterwards.
        /// </summary>
        internal static void TogglePause()
        {
            if (Unpausing || spriteManager == null) return;

            Paused = !Paused;
            if (Paused)
            {
                foreach (HitObject h in HitObjectManager.hitObjectsMinimal)
                    h.StopSound();

                if (!AudioEngine.Paused)
                    AudioEngine.Pause();

                if (pauseSprites == null)
                {
                    pauseSprites = new List<pSprite>();
                    // A white texture scaled to the window and tinted black, so fading it in dims
                    // everything drawn below it.
                    pSprite gray = new pSprite(GameBase.White, FieldTypes.WindowNone,
                                               OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.98f,
                                               true, Color.TransparentBlack);
                    gray.UseVectorScale = true;
                    gray.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight);
                    pauseSprites.Add(gray);

                    if (GameBase.ReplayMode)
                    {
                        pSprite menu = new pSprite(SkinManager.Load("menu-osu"), FieldTypes.Window,
                                                   OriginTypes.Centre, ClockTypes.Game,
                                                   new Vector2(320, 240), 1, true,
                                                   new Color(100, 100, 100, 0));
                        pauseSprites.Add(menu);
                    }
                    else
                    {
                        pSprite continuePause = new pSprite(SkinManager.Load("pause-continue"),
                                                            FieldTypes.Window, OriginTypes.Centre,
                                                            ClockTypes.Game, new Vector2(320, 140), 1,
                                                            true, Color.TransparentWhite);
                        continuePause.OnClick +=
                            delegate
                                {
                                    AudioEngine.PlaySample(AudioEngine.s_MenuBack);
                                    TogglePause();
                                };
                        continuePause.IsClickable = true;
                        continuePause.HoverEffect = new Transformation
                                                        (TransformationType.Scale, 1, 1.2f, 0, 200);
                        pauseSprites.Add(continuePause);

                        pSprite retryPause = new pSprite(SkinManager.Load("pause-retry"),
                                                         FieldTypes.Window, OriginTypes.Centre,
                                                         ClockTypes.Game, new Vector2(320, 250), 1,
                                                         true, Color.TransparentWhite);
                        // Changing to Play with the extra flag starts the same map again.
                        retryPause.OnClick +=
                            delegate
                                {
                                    AudioEngine.PlaySample(AudioEngine.s_MenuHit);
                                    GameBase.Instance.ChangeMode(GameStates.Play, true);
                                };
                        retryPause.IsClickable = true;
                        retryPause.HoverEffect = new Transformation
                                                     (TransformationType.Scale, 1, 1.2f, 0, 200);
                        pauseSprites.Add(retryPause);

                        pSprite exitPause = new pSprite(SkinManager.Load("pause-back"),
                                                        FieldTypes.Window, OriginTypes.Centre,
                                                        ClockTypes.Game, new Vector2(320, 360), 1,
                                                        true, Color.TransparentWhite);
                        exitPause.OnClick +=
                            delegate
                                {
                                    AudioEngine.PlaySample(AudioEngine.s_MenuBack);
                                    if (GameBase.TestMode)
                                        GameBase.Instance.ChangeMode(GameStates.Edit);
                                    else
                                        GameBase.Instance.ChangeMode(GameStates.SelectPlay);
                                };
                        exitPause.IsClickable = true;
                        exitPause.HoverEffect = new Transformation
                                                    (TransformationType.Scale, 1, 1.2f, 0, 200);

                        pauseSprites.Add(exitPause);
                    }

                    spriteManager.Add(pauseSprites.ToArray());
                }

                // Replays dim to half and show only a logo with no buttons; live play dims to
                // 0.95.
                if (GameBase.ReplayMode)
                {
                    pauseSprites[0].Transformations
                        .Add(new Transformation(TransformationType.Fade, 0f, 0.5f, GameBase.Time,
                                                GameBase.Time + 500));
                    pauseSprites[1].FadeIn(500);
                }
                else
                {
                    pauseSprites[0].Transformations
                        .Add(new Transformation(TransformationType.Fade, 0f, 0.95f, GameBase.Time,
                                                GameBase.Time + 300));

                    // After a fail the continue button stays hidden, leaving retry and back.
                    if (!Failed)
                        pauseSprites[1].FadeIn(300);
                    pauseSprites[2].FadeIn(300);
                    pauseSprites[3].FadeIn(300);

                    pauseSprites[1].IsClickable = true;
                    pauseSprites[2].IsClickable = true;
                    pauseSprites[3].IsClickable = true;
                }
            }
            else
            {
                // The overlay fades over 800 ms. Update does nothing until it is invisible and
                // then resumes the audio.
                Unpausing = true;

                pauseSprites[0].FadeOut(800);
                pauseSprites[1].FadeOut(300);

                if (!GameBase.ReplayMode)
                {
                    pauseSprites[2].FadeOut(300);
                    pauseSprites[3].FadeOut(300);

                    pauseSprites[1].IsClickable = false;
                    pauseSprites[2].IsClickable = false;
                    pauseSprites[3].IsClickable = false;
                }
            }
        }

        /// <summary>
        /// Runs at most once per subscription, because it removes itself.
        /// </summary>
        private static void GameBase_FadeInComplete(object sender, EventArgs e)
        {
            GameBase.FadeInComplete -= GameBase_FadeInComplete;
        }

        /// <summary>
        /// The score is submitted first, while currentScore and the beatmap are still in place.
        /// Then the playback rate is reset, handlers are unhooked, sprites, buffers and overlay
        /// items tagged "play" are released, and spectators are told the play ended.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!ChatEngine.IsFullVisible)
                GameBase.Instance.IsMouseVisible = false;

            SubmitScore();

            AudioEngine.audioRate = 100;

            GameBase.OnClick -= GameBase_OnClick;
            GameBase.OnKeyPressed -= GameBase_OnKeyPressed;
            GameBase.OnMouseWheelDown -= GameBase_OnMouseWheelDown;
            GameBase.OnMouseWheelUp -= GameBase_OnMouseWheelUp;
            GameBase.OnKeyRepeat -= GameBase_OnKeyRepeat;

            HitObjectManager.ForcedHit -= hitObjectManager_ForcedHit;
            if (hitObjectManager != null) HitObjectManager.Dispose();
            if (eventManager != null) eventManager.Dispose();
            if (spriteManager != null) spriteManager.Dispose();
            if (vb != null) vb.Dispose();
            if (vd != null) vd.Dispose();

            GameBase.spriteManagerOverlay.RemoveTagged("play");

            ChatEngine.SendSpectateEnd(this);

            content.Unload();

            base.Dispose(disposing);
        }

        #region Score Submission
        /// <summary>
        /// The date is always stamped. Submission needs a live play, not a replay or test, that
        /// either lasted more than 8 s past skipBoundary or passed: quitting at 14000 with a
        /// boundary of 6250 gives 7750 and is not sent. It also needs a score above zero and a
        /// beatmap status other than the three excluded ones.
        /// </summary>
        internal static void SubmitScore()
        {
            currentScore.date = DateTime.Now;

            if (!GameBase.ReplayMode && !GameBase.TestMode &&
                (AudioEngine.Time - skipBoundary > 8000 || currentScore.pass))
            {
                if (currentScore.totalScore > 0 &&
                    BeatmapManager.Current.submissionStatus != SubmissionStatus.NotSubmitted &&
                    BeatmapManager.Current.submissionStatus != SubmissionStatus.Pending &&
                    BeatmapManager.Current.submissionStatus != SubmissionStatus.UpdateAvailable)
                    currentScore.SubmitScore();
            }

            // Every play takes the beatmap off the new-files list, whether or not it was
            // submitted.
            if (GameBase.NewFiles.Contains(BeatmapManager.Current.BeatmapChecksum))
                GameBase.NewFiles.Remove(BeatmapManager.Current.BeatmapChecksum);
        }
        #endregion

        public override void Update(GameTime gameTime)
        {
            #region Handle Denies
            if (denied) return;
            #endregion

            #region Hide skip button
            // The skip button fades once the clock passes the skip target, whether or not it was
            // used.
            if (AudioEngine.Time >= skipBoundary && skip != null && skip.IsVisible)
                skip.FadeOut(100);
            #endregion

            #region Title Progress
            // The window title gets a 20-slot progress bar, updated only when the bar changes.
            if (prevProgressText != makeProgressText())
            {
                prevProgressText = makeProgressText();
                GameBase.SetTitle(BeatmapManager.Current.DisplayTitle + " " + prevProgressText);
            }
            #endregion

            #region Spectator user listing
            // Lists the spectators during live play, one per line under a heading, or shows
            // nothing when there are none.
            if (!GameBase.ReplayMode && spectatorList != null)
            {
                int n = ChatEngine.ReplayNames.Count;
                if (n > 0)
                {
                    string t = "Spectators:\n";
                    for (int i = 0; i < n; i++)
                        t += ChatEngine.UserToActual(ChatEngine.ReplayNames[i]) + "\n";
                    spectatorList.Text = t;
                }
                else
                    spectatorList.Text = "";
            }
            #endregion

            #region Set time if we are leading in
            // Runs before the pause check, so the clock holds at its lead-in value while paused.
            if (leadInActive)
                AudioEngine.Time = (int) leadInAccumulated - BeatmapManager.Current.AudioLeadIn;
            #endregion

            #region Handle in-game pausing
            if (Paused) return;
            if (Unpausing)
            {
                // Resumes once the overlay is invisible, or at once if no pause menu was ever
                // built. During a lead-in the audio stays paused, because the lead-in code below
                // starts it.
                if (pauseSprites == null || (pauseSprites.Count > 0 && !pauseSprites[0].IsVisible))
                {
                    Unpausing = false;
                    if (AudioEngine.Paused && !leadInActive)
                        AudioEngine.Pause();
                }
                else
                    return;
            }
            #endregion

            #region Increment lead-in time
            if (leadInActive)
            {
                // The lead-in advances only while no screen fade is running. When it has run out,
                // the audio is started if it is paused.
                if (leadInAccumulated >= BeatmapManager.Current.AudioLeadIn &&
                    GameBase.FadeState == GameBase.FadeStates.Idle)
                {
                    if (AudioEngine.Paused)
                        AudioEngine.Pause();
                    leadInActive = false;
                }
                else if (GameBase.FadeState == GameBase.FadeStates.Idle)
                    leadInAccumulated += gameTime.ElapsedGameTime.TotalMilliseconds;
            }
            #endregion

            #region Failure Handling
            // Fail animation, one step per update: sounds stop, the pitch drops by 300, hit
            // objects fade by 0.007 alpha, lose their movement, sink by 1% of their Y and keep
            // turning. Starting at 44100 Hz, the frequency passes 101 after 147 updates; the play
            // then ends spectating and opens the pause menu.
            if (Failed)
            {
                s_scoreBar.DrawWidth = 0;

                foreach (HitObject h in
                    HitObjectManager.
                        hitObjectsMinimal)
                    h.StopSound();

                if (failFreq > 101)
                {
                    Bass.BASS_ChannelSetAttribute(AudioEngine.audioStream, BASSAttribute.BASS_ATTRIB_FREQ,
                                                  failFreq);

                    if (HitObjectManager.spriteManager.Alpha > 0)
                        HitObjectManager.spriteManager.Alpha = Math.Max(0,
                                                                        HitObjectManager.
                                                                            spriteManager.Alpha -
                                                                        0.007f);

                    foreach (pSprite p in HitObjectManager.spriteManager.spriteList)
                    {
                        p.Transformations.RemoveAll(
                            delegate(Transformation t)
                            { return t.Type == TransformationType.Movement; });
                        p.CurrentPosition = new Vector2(p.CurrentPosition.X, p.CurrentPosition.Y*1.01f);
                        // An unrotated sprite gets a random tilt from -0.02 to 0.01, as Next
                        // excludes its upper bound, and from then on keeps turning in that
                        // direction by 0.01 per update.
                        if (p.CurrentRotation == 0)
                            p.CurrentRotation += (GameBase.random.Next(-2, 2) * 0.01f);
                        else if (p.CurrentRotation > 0)
                            p.CurrentRotation += 0.01f;
                        else
                            p.CurrentRotation -= 0.01f;
                    }
                }
                else if (GameBase.FadeState == GameBase.FadeStates.Idle)
                {
                    ChatEngine.SendSpectateEnd(this);
                    TogglePause();
                }

                failFreq -= 300;

                return;
            }
            #endregion

            // Under SuddenDeath any miss fails at once; the fail animation starts on the next
            // update.
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.SuddenDeath) &&
                currentScore.countMiss > 0)
                Failed = true;

            #region setup variables
            // Event state is updated before the break checks below read EventManager.BreakMode.
            eventManager.Update();
            #endregion

            #region enter break mode
            if (EventManager.BreakMode)
            {
                // Marks the break as still in effect, which stops HP drain until an object starts
                // after it.
                queuedBreak = AudioEngine.Time;
                // Post-increment: frame is tested as 0, 1, 2 and 3 and reset on 3, so a star
                // spawns every fourth update.
                if (frame++ > 2)
                {
                    frame = 0;
                    pSprite trail = new pSprite(SkinManager.Load("star2"), FieldTypes.Window,
                                                OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, 0.05f,
                                                false, Color.White);
                    Transformation fade = new Transformation(TransformationType.Scale, 1, (float) (GameBase.random.NextDouble()*2),
                                                             GameBase.Time,
                                                             GameBase.Time + GameBase.random.Next(300, 1000));
                    fade.Type |= TransformationType.Rotation | TransformationType.Fade |
                                 TransformationType.Movement;
                    // Stars start at the cursor. With both buttons held they fly up to 160 px in
                    // any direction, with left only leftward, with right only rightward, and with
                    // no button they drift down up to 60 px.
                    fade.StartPosition = GameBase.MousePosition / GameBase.WindowRatio;
                    if (GameBase.mouseLeft == ButtonState.Pressed && GameBase.mouseRight == ButtonState.Pressed)
                    {
                        fade.EndPosition =
                            fade.StartPosition +
                            new Vector2(GameBase.random.Next(-160, 160), GameBase.random.Next(-160, 160));
                    }
                    else if (GameBase.mouseLeft == ButtonState.Pressed)
                    {
                        fade.EndPosition =
                            fade.StartPosition + new Vector2(GameBase.random.Next(-160, 0), GameBase.random.Next(-40, 40));
                    }
                    else if (GameBase.mouseRight == ButtonState.Pressed)
                    {
                        fade.EndPosition =
                            fade.StartPosition + new Vector2(GameBase.random.Next(0, 160), GameBase.random.Next(-40, 40));
                    }
                    else
                    {
                        fade.EndPosition = fade.StartPosition + new Vector2(GameBase.random.Next(-5, 5), GameBase.random.Next(0, 60));
                    }
                    fade.StartAlpha = 1;
                    fade.EndAlpha = 0;
                    fade.StartRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                    fade.EndRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                    fade.Easing = EasingTypes.In;
                    trail.Transformations.Add(fade);
                    spriteManagerAdd.Add(trail);
                }
            }
            #endregion

            // The break hold ends once some object in the active list has started between the
            // break's last moment and now.
            if (queuedBreak >= 0)
                if (HitObjectManager.hitObjectsMinimal.FindIndex(
                    h => h.StartTime <= AudioEngine.Time && h.StartTime >= queuedBreak) >= 0)
                    queuedBreak = -1;

            #region handle (within) normal gameplay
            // Gameplay runs only when no screen fade is running and the lead-in is over.
            if (GameBase.FadeState == GameBase.FadeStates.Idle && !leadInActive)
            {
                // HP drains only after the test start time, after the stream's start point,
                // between the first object's appearance and the last object's end, and outside
                // breaks. At 0.05 per ms, a 16 ms update costs 0.8 HP.
                if ((!GameBase.TestMode || AudioEngine.TimeLastFrame > GameBase.TestTime) &&
                    GameBase.ReplayStreamingStart < AudioEngine.TimeLastFrame &&
                    AudioEngine.Time >=
                    HitObjectManager.hitObjects[0].StartTime -
                    HitObjectManager.PreEmpt &&
                    AudioEngine.Time <=
                    HitObjectManager.hitObjects[
                        HitObjectManager.hitObjects.Count - 1].EndTime && queuedBreak < 0)
                {
                    currentHp -= HpDropRate * (AudioEngine.Time - AudioEngine.TimeLastFrame);
                }
                else if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped ||
                    AudioEngine.Time >
                    HitObjectManager.hitObjects[HitObjectManager.hitObjects.Count - 1].EndTime + 200)
                {
                    // Objects left unclicked are judged as misses first, so the count below covers them.
                    hitObjectManager.Update();

                    // A pass needs a replay, or a positive score together with test mode or a
                    // judgement for every object.
                    if (GameBase.ReplayMode ||
                        (currentScore.totalScore > 0 && (GameBase.TestMode ||
                                                         currentScore.count300 + currentScore.count100 +
                                                         currentScore.count50 + currentScore.countMiss ==
                                                         HitObjectManager.hitObjects.Count)))
                    {
                        Passed = true;
                        // Perfect means maxCombo reached totalHits, the simulated count of
                        // objects, repeats and ticks.
                        currentScore.perfect = totalHits - currentScore.maxCombo <= 0;
                        currentScore.pass = true;
                    }
                    else
                        Failed = true;

                    // The arrows are removed at once so their scheduled flashes cannot show again;
                    // all other HUD sprites fade out.
                    if (hpBarVisible)
                    {
                        spriteManager.Remove(arrow1);
                        spriteManager.Remove(arrow2);
                        spriteManager.Remove(arrow3);
                        spriteManager.Remove(arrow4);
                        foreach (pSprite p in spriteManager.spriteList)
                            p.FadeOut(500);

                        hpBarVisible = false;
                    }
                }

                // The play ends 3 s after the last object, or when the audio stops.
                if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped ||
                    HitObjectManager.hitObjects[HitObjectManager.hitObjects.Count - 1].EndTime + 3000 <=
                    AudioEngine.Time)
                    if (GameBase.FadeState == GameBase.FadeStates.Idle && !leadInActive)
                    {
                        ChatEngine.SendSpectateEnd(this);
                        PassProgress();
                    }

                #region Break Mode handling
                // Break entry: ignored before the first object, and run once per break.
                if (EventManager.BreakMode && AudioEngine.Time > HitObjectManager.hitObjects[0].StartTime &&
                    !breakAccounted)
                {
                    UpdatePassing();

                    breakAccounted = true;
                    // The bar and its background slide up 20 px while fading; the combo slides 80
                    // px left.
                    Vector2 movement = new Vector2(0, 20);

                    s_scoreBar.FadeOut(500);
                    s_scoreBar.MoveTo(s_scoreBar.StartPosition - movement, 500);
                    s_scoreBg.FadeOut(500);
                    s_scoreBg.MoveTo(s_scoreBg.StartPosition - movement, 500);
                    // The start position takes the current X so the ki icon fades where it stands.
                    s_scoreKi.StartPosition = new Vector2(s_scoreKi.CurrentPosition.X, s_scoreKi.StartPosition.Y);
                    Console.WriteLine("set start");
                    s_scoreKi.FadeOut(500);
                    s_scoreKi.Transformations.Add(new Transformation
                                                      (TransformationType.Scale, 1, 2, GameBase.Time,
                                                       GameBase.Time + 500));

                    s_hitCombo.FadeOut(500);
                    s_hitCombo.MoveTo(s_hitCombo.StartPosition - new Vector2(80, 0), 1000);
                    s_hitComboS.FadeOut(100);
                    s_hitComboS.MoveTo(s_hitComboS.StartPosition - new Vector2(80, 0), 1000);

                    // Only breaks longer than 2880 ms show a section result, and only while the
                    // play is neither passed nor failed.
                    if (EventManager.BreakCurrent != null &&
                        EventManager.BreakCurrent.Length > 2880 &&
                        !Passed && !Failed)
                    {
                        currentScore.scoringSectionResults.Add(Passing);

                        int breakLength = EventManager.BreakCurrent.Length;
                        // The result shows halfway through the break if half the break is more
                        // than 2880 ms, otherwise 2880 ms before it ends. A 4000 ms break from
                        // 10000 shows at 11120; an 8000 ms break from 10000 shows at 14000.
                        int displayAt = breakLength / 2 > 2880 ? EventManager.BreakCurrent.StartTime + breakLength / 2 : EventManager.BreakCurrent.EndTime - 2880;

                        // A pass blinks on at +20, +160 and +280 ms with short gaps, then fades
                        // from +1280 to +1480; a fail blinks at +130 and +280.
                        if (Passing)
                        {
                            AudioEngine.SampleCache.Add(new SampleCacheItem(displayAt + 20, AudioEngine.s_SectionPass));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, displayAt + 20, displayAt + 20));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, displayAt + 100, displayAt + 100));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, displayAt + 160, displayAt + 160));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, displayAt + 230, displayAt + 230));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, displayAt + 280, displayAt + 280));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, displayAt + 1280, displayAt + 1480));
                        }
                        else
                        {
                            AudioEngine.SampleCache.Add(new SampleCacheItem(displayAt + 130, AudioEngine.s_SectionFail));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, displayAt + 130, displayAt + 130));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, displayAt + 230, displayAt + 230));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, displayAt + 280, displayAt + 280));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, displayAt + 1280, displayAt + 1480));
                            spriteManager.Add(sectionFailSprite);
                        }
                    }

                }
                else if (!EventManager.BreakMode && s_scoreKi.CurrentColour.A == 0 && !Passed && !Failed && breakAccounted)
                {
                    // The HUD returns after the break, once the ki icon's fade-out has reached
                    // zero alpha.
                    breakAccounted = false;
                    s_scoreBar.FadeIn(500);
                    s_scoreBar.MoveTo(s_scoreBar.StartPosition, 500);
                    s_scoreBg.FadeIn(500);
                    s_scoreBg.MoveTo(s_scoreBg.StartPosition, 500);
                    s_scoreKi.FadeIn(500);
                    s_scoreKi.Transformations.Add(new Transformation
                        (TransformationType.Scale, 2, 1, GameBase.Time, GameBase.Time + 500));

                    s_hitCombo.MoveTo(s_hitCombo.StartPosition, 1000);
                    s_hitComboS.Transformations.Clear();
                    s_hitComboS.MoveTo(s_hitComboS.StartPosition, 1000);
                    // The combo comes back only if there is a combo to show; its shadow fades in
                    // 900 ms later.
                    if (displayCombo > 0)
                    {
                        s_hitCombo.FadeIn(1000);
                        s_hitComboS.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time + 900, GameBase.Time + 1000));
                    }


                }
                #endregion
            }
            #endregion

            #region Handle HP Bar display correction
            // The ki icon changes only after the opening fill ends, or when the fill starts after
            // zero.
            if (!displayHpFirst || displayHpFirstStart > 0)
            {
                if (displayHp < HpBarMaximum/8)
                {
                    if (s_scoreKi.localTexture != kiDanger2)
                        s_scoreKi.localTexture = kiDanger2;
                }
                else if (displayHp < HpBarMaximum*3/8)
                {
                    if (s_scoreKi.localTexture != kiDanger)
                        s_scoreKi.localTexture = kiDanger;
                }
                else if (s_scoreKi.localTexture != kiNormal)
                    s_scoreKi.localTexture = kiNormal;
            }

            // HP at zero fails a live play, or a replay when ReplayToEnd is set, but never in test
            // mode or with NoFail.
            if (currentHp <= 0 && !ModManager.CheckActive(currentScore.enabledMods, Mods.NoFail))
            {
                if (!GameBase.ReplayMode || GameBase.ReplayToEnd)
                {
                    if (!GameBase.TestMode)
                    {
                        Failed = true;
                        foreach (HitObject h in HitObjectManager.hitObjects)
                            h.StopSound();
                        AudioEngine.PlaySample(AudioEngine.s_FailSound);
                    }
                }
            }

            // Every visible slider and spinner is asked for points at the current cursor position
            // on every update.
            foreach (
                HitObject hho in
                HitObjectManager.hitObjectsMinimal.FindAll(h => ((h.Type & HitObjectType.Slider) > 0 || (h.Type & HitObjectType.Spinner) > 0) && h.IsVisible))
            {
                IncreaseScoreHit(hho.GetScorePoints(GameBase.MousePosition));
            }

            Spinning = null !=
                       HitObjectManager.hitObjectsMinimal.Find(

                           h =>
                           (h.Type & HitObjectType.Spinner) > 0 &&
                           h.StartTime <= AudioEngine.Time && !(h.EndTime < AudioEngine.Time));

            // True only when no object in the active list is in progress, and none starts within
            // 400 ms, except ones already hit that start before now.
            GoodSyncFrame = null ==
                            HitObjectManager.hitObjectsMinimal.Find(
                                delegate(HitObject h)
                                { return h.StartTime <= AudioEngine.Time && h.EndTime >= AudioEngine.Time || Math.Abs(h.StartTime - AudioEngine.Time) <= 400 && (!h.IsHit || (h.StartTime > AudioEngine.Time && h.IsHit)); });

            // NoFail and test mode hold HP at zero instead of letting it go negative.
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.NoFail) || GameBase.TestMode)
            {
                if (currentHp < 0)
                    currentHp = 0;
            }

            // After the opening fill, displayHp closes a quarter of the gap per frame ratio when
            // rising and a sixth when falling. Rising from 100 toward 180 gives 120; falling from
            // 180 toward 100 gives about 166.7.
            if (displayHp < currentHp)
            {
                if (displayHpFirst)
                {
                    // The opening fill starts only after displayHpFirstStart. A ki pulse is added
                    // whenever none is running.
                    if (displayHpFirstStart < AudioEngine.Time)
                    {
                        displayHp += displayHpFirstRate *
                                     gameTime.ElapsedGameTime.TotalMilliseconds;
                        if (s_scoreKi.Transformations.Count == 0)
                            s_scoreKi.Transformations.Add(new Transformation
                                                              (TransformationType.Scale, 1.2f, 0.8f,
                                                               GameBase.Time, GameBase.Time + 150));
                    }
                }
                else
                    displayHp += (Math.Abs(currentHp - displayHp) / 4 * GameBase.FrameRatio);
            }
            else if (displayHp > currentHp)
            {
                displayHpFirst = false;
                displayHp -= (Math.Abs(displayHp - currentHp) / 6) * GameBase.FrameRatio;
            }

            // Draws only part of the bar texture: displayHp of 100 shows half its width.
            s_scoreBar.DrawWidth = (int)(s_scoreBar.Width * (displayHp / HpBarMaximum));
            #endregion

            // Objects are updated after the HP change for this update, so judgements made now land
            // on the drained value.
            hitObjectManager.Update();

            #region Huge Pushining
            // Live play records frames only from the skip target on. A frame is recorded while
            // spinning, when the score changed, every tenth update, or outside breaks while a
            // button is held or has just changed.
            if (!GameBase.ReplayMode && AudioEngine.Time >= skipBoundary)
            {
                if (Spinning || scorePreviousFrame != currentScore.totalScore
                    || currentFrame%replayFrameSkip == 0 ||
                    (!EventManager.BreakMode && (GameBase.mouseLeft == ButtonState.Pressed
                        || GameBase.mouseRight == ButtonState.Pressed
                        || GameBase.mouseLeft !=
                        lastLeft || GameBase.mouseRight !=
                                    lastRight)))
                {
                    ReplayPush();
                }
            }

            // These values from this update are what the next update compares against.
            scorePreviousFrame = currentScore.totalScore;
            lastRight = GameBase.mouseRight;
            lastLeft = GameBase.mouseLeft;
            currentFrame++;
            #endregion

            #region Composite

            // The counter appears once its text is not "0x", outside breaks and before the end; it
            // hides when both combos are zero.
            if (s_hitCombo.Text != "0x" && !s_hitCombo.IsVisible && !EventManager.BreakMode && !Passed)
            {
                s_hitCombo.FadeIn(120);
                s_hitComboS.FadeIn(300);
            }
            else if (displayCombo == 0 && hitCombo == 0 && s_hitCombo.IsVisible)
            {
                s_hitCombo.FadeOut(120);
                s_hitComboS.FadeOut(10);
            }

            // The shown score catches up by a tenth of the gap, at least 1 point: from 0 toward
            // 1000 it shows 100, then 190, then 271.
            if (displayScore < currentScore.totalScore)
            {
                displayScore += Math.Max(1, (currentScore.totalScore - displayScore) / 10);
            }

            {
                if (displayCombo > hitCombo)
                {
                    // A combo reset counts down one step per update; if a new combo has already
                    // started, the shown value drops straight to zero and then counts up.
                    if (hitCombo == 0)
                        displayCombo--;
                    else
                        displayCombo = 0;
                }
                else if (displayCombo < hitCombo)
                {
                    // On each step up, the main counter takes the old text, and the pop copy gets
                    // the new value with a 300 ms scale from 2.4 to 1.6 and fade from 0.6 alpha.
                    displayCombo++;
                    s_hitCombo.Text = s_hitCombo2.Text;
                    Transformation f = new Transformation(TransformationType.Scale,
                                                          2.4f,
                                                          1.6f, GameBase.Time,
                                                          GameBase.Time + 300);
                    f.Type |= TransformationType.Fade;
                    f.StartAlpha = 0.6f;
                    f.EndAlpha = 0;
                    s_hitCombo2.Transformations.Add(f);
                }

                s_hitCombo2.Text = displayCombo + "x";

                // The main counter takes the new value once the oldest pop will end within 170 ms,
                // about 130 ms after a pop starts.
                if (s_hitCombo2.Transformations.Count == 0 ||
                    s_hitCombo2.Transformations[0].Time2 < GameBase.Time + 170)
                    s_hitCombo.Text = s_hitCombo2.Text;
                s_hitComboS.Text = s_hitCombo.Text;
            }
            #endregion

            #region If test mode, display test info
            if (GameBase.TestMode)
            {
                // Current time is shown as minutes, seconds and hundredths: 83456 ms gives
                // 01:23:45.
                testInfo.Text = String.Format(
                    "Current: {6:00}:{7:00}:{8:00}\nStar Rating: {0:0.00}\nTotal Play Length: {1}s\n\n300 x {2}\n" +
                    "100 x {3}\n50 x {4}\nMiss x {5}",
                    BeatmapManager.Current.DifficultyStarsRaw,
                    BeatmapManager.Current.DrainLength,
                    currentScore.count300, currentScore.count100, currentScore.count50,
                    currentScore.countMiss, AudioEngine.Time / 1000 / 60, AudioEngine.Time % 60000 / 1000, AudioEngine.Time % 1000 / 10);
            }
            #endregion

            base.Update(gameTime);
        }

        private string makeProgressText()
        {
            string progress = "[";
            // audioLength is scaled by 1000 to match the millisecond clock. 60 s into a 120 s
            // track puts the marker at slot 10 of 20, and a value of 20 or more leaves no marker.
            int numDashes = (int)(AudioEngine.Time / (AudioEngine.audioLength * 1000.0) * 20);
            for (int i = 0; i < 20; i++)
                progress += i == numDashes ? "|" : "-";
            progress += "]";
            return progress;
        }

        /// <summary>
        /// "g" and "k" mark the section as passing, "b" as failing, and other letters change
        /// nothing. Any change darkens the event layer by 0.2.
        /// </summary>
        internal void UpdatePassing(string comboAddition)
        {
            bool oldP = Passing;
            switch (comboAddition)
            {
                case "g":
                    Passing = true;
                    break;
                case "k":
                    Passing = true;
                    break;
                case "b":
                    Passing = false;
                    break;
            }
            if (oldP != Passing)
                eventManager.spriteManager.Blackness = 0.2f;
        }

        internal void UpdatePassing()
        {
            bool oldP = Passing;
            // Passing when the shown HP is at least 3/8 of the bar, which is 75.
            Passing = displayHp >= HpBarMaximum * 3.0 / 8;
            if (oldP != Passing)
                eventManager.spriteManager.Blackness = 0.2f;
        }

        /// <summary>
        /// Test mode goes back to the editor. A score ranked F shows an error and goes to song
        /// select; anything else goes to the rank screen.
        /// </summary>
        private void PassProgress()
        {
            if (GameBase.TestMode)
            {
                main.ChangeMode(GameStates.Edit);
                return;
            }

            if (currentScore.ranking == Rankings.F)
            {
                GameBase.ShowMessage("An error occurred during score calculation.");
                main.ChangeMode(GameStates.SelectPlay);
            }
            else
                main.ChangeMode(GameStates.Rank);
        }

        public override void Draw(GameTime gameTime)
        {
            // After a denied start nothing is drawn, since the objects and sprites were never set
            // up.
            if (denied) return;

            eventManager.Draw();

            // A reset combo re-arms every milestone flash.
            if (hitCombo == 0)
                flameFlashLast = 0;
            // Milestones are 30, 60, and every multiple of 50 from 100 on.
            if ((hitCombo == 30 || hitCombo == 60 || (hitCombo > 99 && hitCombo % 50 == 0)) && flameFlashLast < hitCombo)
                flameFlash = true;
            // Flame height rises with combo beyond 29, scaled by the bar's opacity and capped at
            // 0.25: a combo of 59 gives 0.1, and 104 or more gives 0.25 at full opacity. The flame
            // is not drawn while spinning.
            if (!Spinning)
                DrawFlame(Microsoft.Xna.Framework.MathHelper.Clamp((displayCombo - 29) / 300.0f * (s_scoreBar.CurrentColour.A / 255f), 0, 0.25f));

            s_score.Text = String.Format("{0:00000000}", displayScore);
            s_scoreS.Text = s_score.Text;

            // The ki icon sits on the right edge of the visible part of the bar.
            s_scoreKi.CurrentPosition = new Vector2(s_scoreBar.Rectangle.Right,
                                                    s_scoreKi.CurrentPosition.Y);

            hitObjectManager.Draw();

            spriteManager.Draw();
            spriteManagerAdd.Draw();

            base.Draw(gameTime);
        }

        /// <summary>
        /// Returns at once for zero height, so no flash or fire is drawn while the flame is off.
        /// The milestone burst is spawned here, before the fire.
        /// </summary>
        internal void DrawFlame(float height)
        {
            if (height == 0)
                return;
            if (flameFlash)
            {
                flameFlashLast = hitCombo;
                flameFlash = false;
                eventManager.spriteManager.Blackness = 0f;
                double random = GameBase.random.NextDouble();
                // The burst runs min(16, combo / 6) times: 5 at 30, 10 at 60, 16 from 96 on. Below
                // 100 a single random draw puts all the stars on one side; from 100 on, both sides
                // get stars.
                for (int i = 0; i < Math.Min(16, hitCombo / 6); i++)
                {
                    if (random > 0.5 || hitCombo >= 100)
                    {
                        pSprite trail = new pSprite(SkinManager.Load("star2"), FieldTypes.Window,
                                                    OriginTypes.Centre, ClockTypes.Game, Vector2.Zero,
                                                    0.05f, false, Color.White);
                        Transformation fade = new Transformation(TransformationType.Scale, 1,
                                                                 (float) (GameBase.random.NextDouble()*2) + 1, GameBase.Time,
                                                                 GameBase.Time + GameBase.random.Next(300, 1000));
                        fade.Type |= TransformationType.Rotation | TransformationType.Fade |
                                     TransformationType.Movement;
                        // Left-side stars start just off-screen at x -10 and fly right 10 to 200
                        // px; right-side stars start at 650 and fly left.
                        fade.StartPosition = new Vector2(-10, GameBase.random.Next(0, 480));
                        fade.EndPosition = fade.StartPosition +
                                           new Vector2(GameBase.random.Next(10, 200), 0);
                        fade.StartAlpha = 1;
                        fade.EndAlpha = 0;
                        fade.StartRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        fade.EndRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        fade.Easing = EasingTypes.In;
                        trail.Transformations.Add(fade);
                        spriteManagerAdd.Add(trail);
                    }
                    if (random <= 0.5 || hitCombo >= 100)
                    {
                        pSprite trail = new pSprite(SkinManager.Load("star2"), FieldTypes.Window,
                                                    OriginTypes.Centre, ClockTypes.Game, Vector2.Zero,
                                                    0.05f, false, Color.White);
                        Transformation fade = new Transformation(TransformationType.Scale, 1,
                                                                 (float) (GameBase.random.NextDouble()*2) + 1, GameBase.Time,
                                                                 GameBase.Time + GameBase.random.Next(300, 1000));
                        fade.Type |= TransformationType.Rotation | TransformationType.Fade |
                                     TransformationType.Movement;
                        fade.StartPosition = new Vector2(650, GameBase.random.Next(0, 480));
                        fade.EndPosition = fade.StartPosition -
                                           new Vector2(GameBase.random.Next(10, 200), 0);
                        fade.StartAlpha = 1;
                        fade.EndAlpha = 0;
                        fade.StartRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        fade.EndRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        fade.Easing = EasingTypes.In;
                        trail.Transformations.Add(fade);
                        spriteManagerAdd.Add(trail);
                    }
                }
            }
            // Any exception while drawing the fire turns the effect off in the settings and for
            // this play.
            if (comboFire)
            {
                try
                {
                    // Time is in seconds, from the audio clock.
                    fireTime.SetValue(AudioEngine.Time/1000f);
                    fireHeight.SetValue(height);
                    fire.CommitChanges();

                    fire.Begin();
                    foreach (EffectPass pass in fire.CurrentTechnique.Passes)
                    {
                        pass.Begin();
                        GraphicsDevice.VertexDeclaration = vd;
                        GraphicsDevice.Vertices[0].
                            SetSource(vb, 0,
                                      customvertex.SizeInBytes);
                        GraphicsDevice.DrawPrimitives(
                            PrimitiveType.TriangleList, 0, 2);
                        pass.End();
                    }
                    fire.End();
                }
                catch (Exception)
                {
                    ConfigManager.sComboFire = false;
                    comboFire = false;
                    GameBase.ShowMessage("Rendering of fire effect failed - automatically disabling.");
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Wheel and Up/Down keys change the shared volume in steps of 5, kept within 0 to 100.
        /// </summary>
        private static void GameBase_OnMouseWheelDown(object sender, EventArgs e)
        {
            AudioEngine.VolumeUniversal = Math.Max(0, AudioEngine.VolumeUniversal - 5);
        }

        private static void GameBase_OnMouseWheelUp(object sender, EventArgs e)
        {
            AudioEngine.VolumeUniversal = Math.Min(100, AudioEngine.VolumeUniversal + 5);
        }

        private static void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            switch (k)
            {
                case Keys.Down:
                    AudioEngine.VolumeUniversal = Math.Max(0, AudioEngine.VolumeUniversal - 5);
                    break;
                case Keys.Up:
                    AudioEngine.VolumeUniversal = Math.Min(100, AudioEngine.VolumeUniversal + 5);
                    break;
            }
        }

        private void GameBase_OnClick(object sender, EventArgs e)
        {
            // A middle click toggles pause during play; the checks below then block hits while
            // paused or unpausing.
            if (GameBase.mouseMiddle == ButtonState.Pressed && GameBase.GameState == GameStates.Play)
                TogglePause();

            if (Failed || Paused || Unpausing)
                return;

            // Clicks the game has not registered as gameplay input are ignored.
            if (!GameBase.gameClickRegistered) return;

            Vector2 posCursor = GameBase.DisplayToGamefield(GameBase.MousePosition);

            HitObject h = HitObjectManager.FindCircleAt(posCursor.X, posCursor.Y, true);
            if (h != null)
            {
                if ((h.Type & HitObjectType.Normal) > 0)
                {
                    // A stacked object just before this one that is still visible and not yet hit
                    // blocks the click, so stacks are hit in order.
                    int index = HitObjectManager.hitObjectsMinimal.IndexOf(h);
                    if (index > 0 &&
                        HitObjectManager.hitObjectsMinimal[index - 1].StackCount > 0 &&
                        HitObjectManager.hitObjectsMinimal[index - 1].IsVisible &&
                        !HitObjectManager.hitObjectsMinimal[index - 1].IsHit)
                        return;


                    // The first object in the list that is still hittable (not hit and within
                    // Hit50 after its start) must be this one or start no earlier. Otherwise the
                    // click shakes the circle.
                    bool ok = true;

                    {
                        foreach (HitObject hn in HitObjectManager.hitObjectsMinimal)
                        {
                            if (hn.StartTime + HitObjectManager.Hit50 >
                                AudioEngine.Time && !hn.IsHit)
                            {
                                if (hn.StartTime < h.StartTime && hn != h)
                                    ok = false;
                                break;
                            }
                        }
                    }
                    // A click more than 400 ms from the circle's start time only shakes it.
                    if (ok && Math.Abs(h.StartTime - AudioEngine.Time) < 400)
                        hitObjectManager.Hit(h);
                    else
                        h.Shake();
                }
                else if ((h.Type & HitObjectType.Slider) > 0 && !((Slider)h).sliderStartCircle.IsHit)
                {
                    // A positive hit on a slider head raises the head's sprite depth by 0.1, plays
                    // the sound and scores like a repeat; a missed head costs HP and breaks the
                    // combo without counting a miss.
                    if (((Slider) h).sliderStartCircle.Hit() > 0)
                    {
                        foreach (pSprite s2 in ((Slider)h).sliderStartCircle.Sprites)
                            s2.Depth += 0.1f;
                        h.PlaySound();
                        IncreaseScoreHit(IncreaseScoreType.SliderRepeat);
                    }
                    else
                        IncreaseScoreHit(IncreaseScoreType.MissHpOnly);
                }
            }
        }

        /// <summary>
        /// Each pushed frame goes into the saved replay. When streaming, the queue is flushed first
        /// if more than 1200 ms have passed since the sync point or it holds over 350 characters,
        /// and then the new frame is added.
        /// </summary>
        private void ReplayPush()
        {
            ReplayFrame c = new
                ReplayFrame(AudioEngine.Time, GameBase.DisplayToGamefield(GameBase.MousePosition), GameBase.mouseLeft,
                            GameBase.mouseRight);

            currentScore.replay.Add(c);

            if (firstReplayPush)
            {
                StreamSyncPoint = AudioEngine.Time;
                firstReplayPush = false;
            }

            if (ChatEngine.StreamMyReplay)
            {
                if (AudioEngine.Time - StreamSyncPoint > 1200 || sendqueue.Length > 350)
                    PurgeReplayData();

                // Positions use the game's number format and the buttons are packed into one value
                // by Score.pMouseCreate.
                sendqueue += string.Format("{0}|{1}|{2}|{3},",
                                           AudioEngine.Time - lastFrame, c.position.X.ToString(GameBase.nfi),
                                           c.position.Y.ToString(GameBase.nfi),
                                           (int) Score.pMouseCreate(c.left, c.right));
            }

            lastFrame = AudioEngine.Time;
        }


        /// <summary>
        /// An empty queue sends nothing. After a send, the sync point moves to the last recorded
        /// frame, and a pending sync request goes out right after.
        /// </summary>
        internal void PurgeReplayData()
        {
            if (sendqueue == "") return;
            ChatEngine.SendMessageRaw(ChatEngine.ChannelReplay, sendqueue);
            sendqueue = "";
            StreamSyncPoint = lastFrame;
            if (queueSync)
            {
                queueSync = false;
                ChatEngine.SendSpectateSync();
            }
        }

        private void hitObjectManager_ForcedHit(IncreaseScoreType value, bool increaseCombo, string comboBonus)
        {
            IncreaseScoreHit(value, increaseCombo);

            // An empty combo bonus leaves the section state unchanged.
            if (comboBonus != "") UpdatePassing(comboBonus);

            // Hit judgements add an HP graph point: HP as a fraction of the last object's
            // simulated MaxHp, capped at 1.
            if (value >= IncreaseScoreType.Hit50 && value <= IncreaseScoreType.Hit300g)
                currentScore.hpGraph.Add(new Vector2(AudioEngine.Time, (float)Math.Min(1, currentHp / HitObjectManager.lastHitObject.MaxHp)));
        }

        internal void IncreaseScoreHit(IncreaseScoreType value)
        {
            IncreaseScoreHit(value, true);
        }

        /// <summary>
        /// The checksum is compared first, except during the simulation and in replays; a mismatch,
        /// or a combo above maxCombo, sends a raw message and throws. Then points, HP gain and
        /// counters are chosen by judgement type, the combo is updated, HP is clamped, and the
        /// checksum is renewed.
        /// </summary>
        internal void IncreaseScoreHit(IncreaseScoreType value, bool increaseCombo)
        {
            if (!dropRateCalculation && !GameBase.ReplayMode)
            {
                if (CalcScoreChecksum() != scoreChecksum || hitCombo > currentScore.maxCombo)
                {
                    ChatEngine.SendMessageRaw("#global", "moderator moderator moderator i am hacking");
                    throw new Exception("The transformation matrices are falling apart!");
                }
            }

            double hPoints;
            int points = 0;

            // Combo bonus is (hitCombo - 1) × ((int)value / 25 × stars × mod multiplier),
            // truncated to int, and zero for the first hit of a combo. The division by 25 is
            // integer division, done before the star and mod factors.
            int bonus = (int)(Math.Max(0, hitCombo - 1) * ((int)value / 25 *
                BeatmapManager.Current.DifficultyStars *
                ModManager.ScoreMultiplier(currentScore.enabledMods)));

            switch (value)
            {
                case IncreaseScoreType.Hit50:
                    points = 50 + bonus;
                    hPoints = NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit50Hp * 8, Hit50Hp, Hit50Hp);
                    currentScore.count50++;
                    break;
                case IncreaseScoreType.Hit100:
                    points = 100 + bonus;
                    hPoints = NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit100Hp * 8, Hit100Hp, Hit100Hp);
                    currentScore.count100++;
                    break;
                case IncreaseScoreType.Hit300:
                    points = 300 + bonus;
                    hPoints = NormalHealthMultiplier * Hit300Hp;
                    currentScore.count300++;
                    break;
                // Suffixed judgements (m, k, g) add the matching combo-end HP on top of the normal
                // gain; k and g also count katu and geki.
                case IncreaseScoreType.Hit50m:
                    points = 50 + bonus;
                    hPoints = ComboHealthMultiplier * ComboMuHp +
                              NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit50Hp * 8, Hit50Hp, Hit50Hp);
                    currentScore.count50++;
                    break;
                case IncreaseScoreType.Hit100m:
                    points = 100 + bonus;
                    hPoints = ComboHealthMultiplier * ComboMuHp +
                              NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit100Hp * 8, Hit100Hp, Hit100Hp);
                    currentScore.count100++;
                    break;
                case IncreaseScoreType.Hit300m:
                    points = 300 + bonus;
                    hPoints = ComboHealthMultiplier * ComboMuHp + NormalHealthMultiplier * Hit300Hp;
                    currentScore.count300++;
                    break;
                case IncreaseScoreType.Hit50k:
                    points = 50 + bonus;
                    hPoints = ComboHealthMultiplier * ComboKatuHp +
                              NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit50Hp * 8, Hit50Hp, Hit50Hp);
                    currentScore.count50++;
                    currentScore.countKatu++;
                    break;
                case IncreaseScoreType.Hit100k:
                    points = 100 + bonus;
                    hPoints = ComboHealthMultiplier * ComboKatuHp +
                              NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit100Hp * 8, Hit100Hp, Hit100Hp);
                    currentScore.count100++;
                    currentScore.countKatu++;
                    break;
                case IncreaseScoreType.Hit300k:
                    points = 300 + bonus;
                    hPoints = ComboHealthMultiplier * ComboKatuHp + NormalHealthMultiplier * Hit300Hp;
                    currentScore.count300++;
                    currentScore.countKatu++;
                    break;
                case IncreaseScoreType.Hit50g:
                    points = 50 + bonus;
                    hPoints = ComboHealthMultiplier * ComboGekiHp +
                              NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit50Hp * 8, Hit50Hp, Hit50Hp);
                    currentScore.count50++;
                    currentScore.countGeki++;
                    break;
                case IncreaseScoreType.Hit100g:
                    points = 100 + bonus;
                    hPoints = ComboHealthMultiplier * ComboGekiHp +
                              NormalHealthMultiplier *
                              BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                                Hit100Hp * 8, Hit100Hp, Hit100Hp);
                    currentScore.count100++;
                    currentScore.countGeki++;
                    break;
                case IncreaseScoreType.Hit300g:
                    points = 300 + bonus;
                    hPoints = ComboHealthMultiplier * ComboGekiHp + NormalHealthMultiplier * Hit300Hp;
                    currentScore.count300++;
                    currentScore.countGeki++;
                    break;
                // Both HP-only misses cost HP without counting a miss. The NoCombo variant also
                // leaves the combo alone, while the other resets it below.
                case IncreaseScoreType.MissHpOnlyNoCombo:
                    hPoints = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, -2 * 2, -7.5 * 2, -14 * 2);
                    increaseCombo = false;
                    break;
                case IncreaseScoreType.MissHpOnly:
                    hPoints = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, -2 * 2, -7.5 * 2, -14 * 2);
                    break;
                case IncreaseScoreType.Miss:
                    hPoints = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, -6, -25, -40);
                    currentScore.countMiss++;
                    break;
                // Ignore returns before anything changes, including the checksum.
                case IncreaseScoreType.Ignore:
                    return;
                // Spinner spins give HP and points but never touch the combo.
                case IncreaseScoreType.SpinnerSpin:
                    points = 0;
                    hPoints = NormalHealthMultiplier * 1.7;
                    increaseCombo = false;
                    break;
                case IncreaseScoreType.SpinnerSpinPoints:
                    points = 100;
                    hPoints = NormalHealthMultiplier * 1.7;
                    increaseCombo = false;
                    break;
                case IncreaseScoreType.SpinnerBonus:
                    points = 1000 + 100;
                    hPoints = NormalHealthMultiplier * 2;
                    increaseCombo = false;
                    break;
                case IncreaseScoreType.SliderTick:
                    points = 10;
                    hPoints = NormalHealthMultiplier * SliderTickHp;
                    break;
                case IncreaseScoreType.SliderRepeat:
                    points = 30;
                    hPoints = NormalHealthMultiplier * SliderRepeatHp;
                    break;
                // Any other judgement type throws.
                default:
                    throw new Exception("hmm should i be here?");
            }

            if (increaseCombo)
            {
                // Judgements with a positive underlying value extend the combo and can raise
                // maxCombo; all others reset it to zero.
                if ((int) value > 0)
                    currentScore.maxCombo = Math.Max(currentScore.maxCombo, ++hitCombo);
                else
                    hitCombo = 0;
            }

            if (hPoints > 0)
            {
                // Any HP gain restarts the ki pulse, removing running scale changes first so
                // pulses do not stack.
                s_scoreKi.Transformations.RemoveAll(
                    delegate(Transformation t)
                    { return (t.Type & TransformationType.Scale) > 0; });
                s_scoreKi.Transformations.Add(new Transformation(TransformationType.Scale, 1.2f, 0.8f,
                                                                 GameBase.Time,
                                                                 GameBase.Time + 150));

                // Above 180 HP, each gain also sends a fading flash of the ki icon from its
                // current spot.
                if (currentHp > 180)
                {
                    pSprite flash = new pSprite(kiNormal, FieldTypes.WindowScaleOnly, OriginTypes.Centre,
                                                ClockTypes.Game, s_scoreKi.CurrentPosition, 1, false,
                                                Color.White, null);
                    Transformation finout = new Transformation(TransformationType.Scale, 1, 1.6f,
                                                               GameBase.Time, GameBase.Time + 120);
                    finout.Type |= TransformationType.Fade;
                    finout.StartAlpha = 1;
                    finout.EndAlpha = 0;
                    finout.Easing = EasingTypes.In;
                    flash.Transformations.Add(finout);
                    spriteManager.Add(flash);
                }
            }

            // HP stays within 0..200; the uncapped copy gets the full change, so the simulation
            // can see gains beyond a full bar.
            currentHp = Math.Max(0, Math.Min(currentHp + hPoints, HpBarMaximum));
            currentHpUncapped += hPoints;

            currentScore.totalScore += points;
            // Must follow the score and combo changes above, or the next call's comparison fails.
            scoreChecksum = CalcScoreChecksum();
        }

        /// <summary>
        /// Simulates a perfect play, with 300g at each combo end and 300 elsewhere, and tunes the
        /// drain until HP never falls to lowestAcceptableHp, ends above lowestHpEnd, and gains at
        /// least lowestAcceptableUHp per object on average. Each failed check lowers the drain
        /// and/or raises the health multipliers, then starts over from full HP.
        /// </summary>
        internal double CalculateHpDropRate()
        {
            // Starting drain is 0.05 HP per ms; the four thresholds all come from the beatmap's HP
            // drain difficulty.
            double lowestHp = 0.05;
            double lowestHpEnd = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                              198, 180, 80);

            double lowestHpComboEnd = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                              198, 170, 80);

            double lowestAcceptableHp = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                              195, 160, 60);

            double lowestAcceptableUHp = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate,
                                                              8, 4, 0);
            
            double prevLowestHp;

            bool adjusted;

            do
            {
                totalHits = 0;
                currentHp = HpBarMaximum;
                currentHpUncapped = HpBarMaximum;

                prevLowestHp = currentHp;

                // The first gap is measured from when the first object appears.
                int lastTime = HitObjectManager.hitObjects[0].StartTime - HitObjectManager.PreEmpt;

                adjusted = false;
                // Counts combo ends reached with HP below lowestHpComboEnd. Because of the
                // short-circuit, it only counts while that holds.
                int perfectCombo = 0 ;

                for (int i = 0; i < HitObjectManager.hitObjects.Count; i++)
                {
                    HitObject h = HitObjectManager.hitObjects[i];
                    // A break lying fully inside the gap before this object is left out of the
                    // drain. For a 2000 ms gap holding a 1000 ms break at 0.05 per ms, the cost is
                    // 50 HP.
                    Event break_ = eventManager.events.Find(e => e.Type == EventTypes.Break && e.StartTime >= lastTime && e.EndTime <= h.StartTime);
                    int breakLength = 0;
                    if (break_ != null)
                        breakLength = break_.Length;

                    currentHp -= lowestHp * (h.StartTime - lastTime - breakLength);
                    currentHpUncapped -= lowestHp * (h.StartTime - lastTime - breakLength);
                    // The next gap starts at this object's end.
                    lastTime = h.EndTime;

                    if (currentHp < prevLowestHp) prevLowestHp = currentHp;

                    // Dropping to the acceptable minimum cuts the drain by 4% and restarts the
                    // pass.
                    if (currentHp <= lowestAcceptableHp)
                    {
                        adjusted = true;
                        lowestHp *= 0.96;
                        break;
                    }

                    // The object's own duration drains only the capped value.
                    currentHp -= lowestHp * (h.EndTime - h.StartTime);

                    if (i == HitObjectManager.hitObjects.Count - 1 || (HitObjectManager.hitObjects[i + 1].Type & HitObjectType.NewCombo) > 0)  // Hit300g
                    {
                        IncreaseScoreHit(IncreaseScoreType.Hit300g);
                        // On the third combo end with HP below lowestHpComboEnd, combo gains rise
                        // 7% and normal gains 3%, and the pass restarts.
                        if (currentHp < lowestHpComboEnd && ++perfectCombo > 2)
                        {
                            ComboHealthMultiplier *= 1.07;
                            NormalHealthMultiplier *= 1.03;
                            adjusted = true;
                            break;
                        }
                    }
                    else
                        IncreaseScoreHit(IncreaseScoreType.Hit300);

                    totalHits++;

                    // A slider gives one repeat award per repeat point plus one, and one tick per
                    // remaining score timing point. With 1 repeat point and 5 timing points, that
                    // is 2 repeats and 2 ticks.
                    if ((h.Type & HitObjectType.Slider) > 0)
                    {
                        Slider s = ((Slider)h);

                        int repeats = s.sliderRepeatPoints.Count + 1;
                        int points = s.sliderScoreTimingPoints.Count - s.sliderRepeatPoints.Count - 1;
                        totalHits += repeats + points;

                        for (int u = 0; u < repeats; u++)
                            IncreaseScoreHit(IncreaseScoreType.SliderRepeat);
                        for (int u = 0; u < points; u++)
                            IncreaseScoreHit(IncreaseScoreType.SliderTick);
                    }
                    else if ((h.Type & HitObjectType.Spinner) > 0)
                    {
                        // A spinner gives one point-bearing spin per required rotation.
                        Spinner sp = (Spinner)h;
                        for (int spins = 0; spins < sp.rotationRequirement; spins++)
                            IncreaseScoreHit(IncreaseScoreType.SpinnerSpinPoints);
                    }

                    // Stores the HP a perfect play has after this object; the HP graph and mid-map
                    // starts read it.
                    h.MaxHp = currentHp;
                }

                // Ending below lowestHpEnd cuts the drain by 6% and raises both multipliers by 1%.
                if (!adjusted && currentHp < lowestHpEnd)
                {
                    adjusted = true;
                    lowestHp *= 0.94;
                    ComboHealthMultiplier *= 1.01;
                    NormalHealthMultiplier *= 1.01;
                }

                // Average uncapped gain per object; with 100 objects and an uncapped total of
                // 1000, it is 8.
                double average = (currentHpUncapped - HpBarMaximum) / HitObjectManager.hitObjects.Count;
                if (!adjusted && average < lowestAcceptableUHp)
                {
                    adjusted = true;
                    lowestHp *= 0.96;
                    ComboHealthMultiplier *= 1.02;
                    NormalHealthMultiplier *= 1.01;                    
                }
            } while (adjusted);

            return lowestHp;
        }

        #endregion

        #region Vertex Declaration

        /// <summary>
        /// Vertex with a 4-component position and a 3-component texture coordinate. The field order
        /// must match Elements, whose second entry starts at byte 16, right after the Vector4.
        /// </summary>
        private struct customvertex
        {
            internal static VertexElement[] Elements = new VertexElement[]
                                                           {
                                                               new VertexElement(0, 0,
                                                                                 VertexElementFormat.Vector4,
                                                                                 VertexElementMethod.
                                                                                     Default,
                                                                                 VertexElementUsage.
                                                                                     Position, 0),
                                                               new VertexElement(0, 16,
                                                                                 VertexElementFormat.
                                                                                     Vector3,
                                                                                 VertexElementMethod.
                                                                                     Default,
                                                                                 VertexElementUsage.
                                                                                     TextureCoordinate, 0)
                                                           };

            /// <summary>
            /// 7 floats of 4 bytes each, so 28 bytes per vertex, used as the buffer stride in
            /// DrawFlame.
            /// </summary>
            internal static
                int SizeInBytes = (4 + 3) * sizeof (float);

            private Vector4 position;
            private Vector3 texturepos;

            internal customvertex(Vector4 position, Vector3 texturepos)
            {
                this.position = position;
                this.texturepos = texturepos;
            }
        }

        #endregion
    }
}
