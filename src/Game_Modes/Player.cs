/*
 * Runs one play session of a beatmap as a game component. Initialize loads audio, skin textures
 * and hit objects, builds the HUD sprites, simulates a perfect play to tune the HP drain rate, and
 * subscribes to input events. Update runs once per frame: it advances the lead-in clock, drains
 * HP, decides pass or fail, animates breaks, combo and score, and records replay frames. Draw
 * renders events, the combo flame, hit objects and the HUD. Every score change goes through
 * IncreaseScoreHit, which updates counts, combo, HP and a checksum. Much of the state is static,
 * so the static DoSkip, TogglePause and SubmitScore can act on the current session from outside.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Un4seen.Bass;
using osu.Audio;
using osu.Events;
using osu.Gameplay_Elements;
using osu.Graphics;
using osu.Managers;

namespace osu.Game_Modes
{
    class Player : DrawableGameComponent
    {
        //Scoring and organization
        internal static Score currentScore;
        /// <summary>
        /// HP value the bar actually shows. It eases toward currentHp each frame, and the bar's
        /// width is Width * displayHp / 200. It is static so the static DoSkip can set it to 190
        /// and the bar appears nearly full at once.
        /// </summary>
        static double displayHp;
        /// <summary>
        /// Live combo. IncreaseScoreHit increments it for judgements with a positive numeric value
        /// and zeroes it for the others, unless combo changes are disabled for that call.
        /// </summary>
        internal static int hitCombo = 0;
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed Player.
        /// </summary>
        internal static Player Instance;
        /// <summary>
        /// True while the audio clock is driven by leadInAccumulated rather than by playback.
        /// Update clears it once the lead-in time has elapsed, and DoSkip clears it early.
        /// </summary>
        private static bool leadInActive;
        /// <summary>
        /// Built on the first pause and reused afterwards. Index 0 is the dark overlay. It is
        /// followed by either one logo sprite (replay) or the continue, retry and back buttons.
        /// Initialize resets it to null so each session builds a new set.
        /// </summary>
        static List<pSprite> pauseSprites = null;
        /// <summary>
        /// Audio time in ms that the skip button jumps to. It stays 0 when no skip is offered,
        /// which also lets replay recording run from time 0.
        /// </summary>
        internal static int skipBoundary = 0;
        /// <summary>
        /// True while a spinner spans the current audio time. Draw uses it to suppress the combo
        /// flame.
        /// </summary>
        internal static bool Spinning = false;
        static SpriteManager spriteManager;
        /// <summary>
        /// Additive-blend layer used for the star particles of breaks and combo milestones.
        /// </summary>
        static SpriteManager spriteManagerAdd;

        internal static bool Failed = false;
        internal static bool Paused = false;
        /// <summary>
        /// Audio time of the first pushed replay frame, later of the last frame flushed to
        /// spectators. ReplayPush flushes once more than 1200 ms have passed since it.
        /// </summary>
        internal static int StreamSyncPoint = 0;

        private GameBase main;

        pSprite arrow1;
        pSprite arrow2;
        pSprite arrow3;
        pSprite arrow4;

        /// <summary>
        /// Counts Update calls that get as far as replay recording. Modulo replayFrameSkip, it
        /// forces a replay frame at a regular interval.
        /// </summary>
        int currentFrame;

        EventManager eventManager;

        /// <summary>
        /// Playback frequency used for the fail slowdown. It starts at the stream's frequency and
        /// drops by 300 every failed frame until it reaches 101 or less.
        /// </summary>
        int failFreq = 0;
        Effect fire;
        EffectParameter fireHeight;
        EffectParameter fireTime;

        /// <summary>
        /// Throttle counter for break particles. With the post-increment test "&gt; 2", a star
        /// spawns on every fourth frame.
        /// </summary>
        int frame;
        HitObjectManager hitObjectManager;
        /// <summary>
        /// HP lost per millisecond of audio time during active play, computed once by
        /// CalculateHpDropRate.
        /// </summary>
        internal double HpDropRate;
        /// <summary>
        /// Ki icon textures, chosen in Update from displayHp: normal, danger below 3/8 of the bar,
        /// and danger2 below 1/8.
        /// </summary>
        internal Texture2D kiDanger;
        internal Texture2D kiDanger2;
        internal Texture2D kiNormal;
        /// <summary>
        /// Mouse button states from the previous frame. A change from these forces a replay frame.
        /// </summary>
        ButtonState lastLeft;
        ButtonState lastRight;

        /// <summary>
        /// Milliseconds of real game time elapsed during the lead-in. It only advances while no
        /// screen fade is running.
        /// </summary>
        double leadInAccumulated;
        /// <summary>
        /// Checksum of totalScore and hitCombo, taken after every legitimate change.
        /// IncreaseScoreHit compares it against a fresh calculation.
        /// </summary>
        string scoreChecksum;
        /// <summary>
        /// totalScore as of the previous frame. A difference forces a replay frame.
        /// </summary>
        int scorePreviousFrame;
        pSprite skip;
        /// <summary>
        /// Vertex buffer for the fire shader: six vertices, drawn as two triangles.
        /// </summary>
        VertexBuffer vb;
        /// <summary>
        /// flameFlash marks a combo milestone still waiting for its star burst. flameFlashLast
        /// holds the combo at which the last burst ran, so each milestone bursts only once until
        /// the combo resets to zero.
        /// </summary>
        private bool flameFlash = false;
        private int flameFlashLast = 0;
        /// <summary>
        /// Audio time of the previously recorded replay frame. Streamed frames carry the difference
        /// from it.
        /// </summary>
        private int lastFrame;

        /// <summary>
        /// currentHp is clamped to 0..HpBarMaximum. currentHpUncapped adds up every change without
        /// clamping, and CalculateHpDropRate uses it to measure the average surplus per object.
        /// </summary>
        double currentHp;
        double currentHpUncapped;
        int displayCombo;

        internal Player(Game game)
            : base(game)
        {
            // The cast throws InvalidCastException if the game is not a GameBase.
            main = (GameBase)game;
            Instance = this;
        }

        public override void Initialize()
        {
            SkinManager.LoadSkin();

            base.Initialize();

            // Combo is zeroed before anything else so that HUD and checksum start from zero.
            hitCombo = 0;

            // Cursor sprites tagged "mouse" are reset to white, since another mode may have tinted
            // them.
            GameBase.spriteManagerOverlay.GetTagged("mouse").ForEach(delegate(pSprite s) {
                s.CurrentColour = Color.White;
            });

            // The audio is reloaded only when a different file is loaded, then rewound.
            if (AudioEngine.audioFilename != BeatmapManager.Current.AudioFilename)
                AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, false);
            AudioEngine.ResetMp3();

            failFreq = (int)AudioEngine.audioFrequency;
            Paused = false;
            Failed = false;
            queueSync = false;
            leadInActive = true;
            StreamSyncPoint = 0;

            //Pause reset
            pauseSprites = null;

            // Seek priority: test mode seeks to TestTime if that lies past the lead-in; otherwise
            // a replay stream joined midway seeks 5 ms past its start; otherwise playback starts
            // at 0.
            if (GameBase.TestMode && GameBase.TestTime > BeatmapManager.Current.AudioLeadIn)
                AudioEngine.seekTo(GameBase.TestTime / 1000f);
            else if (GameBase.ReplayStreamingStart > 0 && GameBase.ReplayStreaming)
                AudioEngine.seekTo((GameBase.ReplayStreamingStart + 5) / 1000f); //note: testmode priority
            else
                AudioEngine.seekTo(0);

            // Judgement textures and the ten slider-ball frames sliderb0 to sliderb9 are loaded up
            // front.
            SkinManager.Load("hit50");
            SkinManager.Load("hit100");
            SkinManager.Load("hit100k");
            SkinManager.Load("hit300");
            SkinManager.Load("hit300g"); //tmp name
            SkinManager.Load("hit300k"); //tmp name
            SkinManager.Load("hit0");
            for (int i = 0; i < 10; i++)
                SkinManager.Load("sliderb" + i);

            kiNormal = SkinManager.Load("scorebar-ki");
            kiDanger = SkinManager.Load("scorebar-kidanger");
            kiDanger2 = SkinManager.Load("scorebar-kidanger2");

            HpChart = new List<Vector2>();

            // The manager must exist before ResetScore, which writes its combo counters. ForcedHit
            // is hooked before LoadFile so that no judgement is missed.
            hitObjectManager = new HitObjectManager(false);
            HitObjectManager.ForcedHit += hitObjectManager_ForcedHit;
            ResetScore();

            hitObjectManager.LoadFile();

            eventManager = HitObjectManager.eventManager;

            // With no hit objects, or no audio file, the session is abandoned. denied makes Update
            // and Draw return at once, and this guard protects the many later reads of
            // hitObjects[0].
            if (HitObjectManager.hitObjects.Count == 0 || !System.IO.File.Exists(BeatmapManager.Current.AudioFilename))
            {
                GameBase.LoadComplete();
                main.ChangeMode(GameStates.SelectPlay);
                GameBase.ShowMessage("Beatmap or audio could not be loaded successfully.");
                denied = true;
                return;
            }

            // A stored replay with no frames cannot be shown, so control goes straight to the
            // results screen.
            if (GameBase.ReplayMode && !GameBase.ReplayStreaming && GameBase.ReplayScore.replay.Count == 0)
            {
                GameBase.LoadComplete();
                main.ChangeMode(GameStates.Rank);
                GameBase.ShowMessage("No replay data.");
                denied = true;
                return;
            }


            // The fire shader and its geometry are set up only when the combo fire option is on.
            // DrawFlame checks the same flag.
            comboFire = ConfigManager.sComboFire;
            if (comboFire)
            {
                //Load that HLSL shader thing
                fire = GameBase.content.Load<Effect>("Fire");
                fire.CurrentTechnique = fire.Techniques["Fire"];

                fire.Parameters["fire_base_Tex"].SetValue(SkinManager.Load("FireBase"));
                fire.Parameters["fire_distortion_Tex"].SetValue(SkinManager.Load("FireDistortion"));
                fire.Parameters["fire_opacity_Tex"].SetValue(SkinManager.Load("FireOpacity"));
                fireTime = fire.Parameters["Fire_Effects_Fire_Single_Pass_Vertex_Shader_time_0_X"];
                fireHeight = fire.Parameters["height"];
                fire.CommitChanges();

                // The vertices are in clip space with w = 1. Both triangles span x from -1 to 1
                // and y from -1 to 0, covering the lower half of the screen. Their texture
                // coordinates are left at zero.
                customvertex[] cv = new customvertex[6];
                cv[0] = new customvertex(new Vector4(-1, -1, 0, 1), Vector3.Zero);
                cv[1] = new customvertex(new Vector4(1, -1, 0, 1), Vector3.Zero);
                cv[2] = new customvertex(new Vector4(1, 0, 1, 1), Vector3.Zero);
                cv[3] = new customvertex(new Vector4(-1, -1, 0, 1), Vector3.Zero);
                cv[4] = new customvertex(new Vector4(-1, 0, 0, 1), Vector3.Zero);
                cv[5] = new customvertex(new Vector4(1, 0, 0, 1), Vector3.Zero);
                // Size is 28 bytes per vertex times 6 vertices, which is 168 bytes.
                vb = new VertexBuffer(GraphicsDevice, customvertex.SizeInBytes * 6, ResourceUsage.WriteOnly);
                vb.SetData<customvertex>(cv);
            }

            spriteManager = new SpriteManager();
            spriteManagerAdd = new SpriteManager();
            spriteManagerAdd.Additive = true;

            // The section pass and fail sprites start fully transparent. Update blinks them
            // through scheduled fade transformations at long breaks.
            sectionPassSprite = new pSprite(SkinManager.Load("section-pass"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(320, 240), 0.96F, true, Color.TransparentWhite, null);
            sectionFailSprite = new pSprite(SkinManager.Load("section-fail"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(320, 240), 0.96F, true, Color.TransparentWhite, null);

            spriteManager.Add(sectionPassSprite);
            spriteManager.Add(sectionFailSprite);

            // Three combo texts share one position. s_hitCombo is the main text, s_hitComboS is a
            // black shadow 1 px down-right at a lower depth, and s_hitCombo2 is the copy that
            // pulses whenever the combo rises.
            s_hitCombo = new pSprite(GameBase.HitCircleFont, "0x", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5, 470), 0.9f, true, Color.TransparentWhite);
            s_hitCombo.OriginPosition = new Vector2(0, GameBase.HitCircleFont.LineSpacing - 20);
            s_hitCombo.CurrentScale = 1.6f;
            s_hitComboS = new pSprite(GameBase.HitCircleFont, "0x", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(6, 471), 0.89f, true, Color.TransparentBlack);
            s_hitComboS.OriginPosition = new Vector2(0, GameBase.HitCircleFont.LineSpacing - 20);
            s_hitComboS.CurrentScale = 1.6f;
            s_hitCombo2 = new pSprite(GameBase.HitCircleFont, "0x", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(5, 470), 0.9f, true, Color.TransparentWhite);
            s_hitCombo2.OriginPosition = new Vector2(0, GameBase.HitCircleFont.LineSpacing - 20);
            s_hitCombo2.CurrentScale = 1.6f;

            // The score text and its shadow, 1 px offset. Draw rewrites both every frame as eight
            // zero-padded digits.
            s_score = new pSprite(GameBase.HitCircleFont, "00000000", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(420, 0), 0.96f, true, Color.White);
            s_score.CurrentScale = 1.3F;
            s_scoreS = new pSprite(GameBase.HitCircleFont, "00000000", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(421, 1), 0.95f, true, Color.Black);
            s_scoreS.CurrentScale = 1.3F;

            s_scoreBar = new pSprite(SkinManager.Load("scorebar-colour"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3, 10), 0.95f, true, Color.White, null);
            s_scoreKi = new pSprite(kiNormal, FieldTypes.WindowScaleOnly, OriginTypes.Centre, ClockTypes.Game, new Vector2(0, 16), 0.97f, true, Color.White, null);
            s_scoreBg = new pSprite(SkinManager.Load("scorebar-bg"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.9f, true, Color.White, null);

            // A skip is offered only when the first object starts after 6 s and playback has not
            // passed 6 s. The boundary is four beats before the first object with beat sync,
            // otherwise 2 s before it. Example: first object at 20000 with beatLength 500 gives
            // 18000.
            skipBoundary = 0;
            if (HitObjectManager.hitObjects[0].StartTime > 6000 && AudioEngine.Time <= 6000)
            {
                if (AudioEngine.beatSync)
                    skipBoundary = (int)(HitObjectManager.hitObjects[0].StartTime - AudioEngine.beatLength * 4);
                else
                    skipBoundary = HitObjectManager.hitObjects[0].StartTime - 2000;

                skip = new pSprite(SkinManager.Load("play-skip"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Audio, new Vector2(505, 389), 0.96F, true, new Color(255, 255, 255, 153));
                skip.OnClick += skip_OnClick;
                skip.IsClickable = true;
                skip.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1, 0, 300);
                skip.FadeIn(1000);

                // In a replay the button lives in the overlay manager and catches universal
                // clicks. Its "play" tag lets Dispose remove it.
                if (GameBase.ReplayMode)
                {
                    skip.CatchUniversal = true;
                    skip.Depth = 0.2F;
                    skip.Tag = "play";
                    GameBase.spriteManagerOverlay.Add(skip);
                }
                else
                    spriteManager.Add(skip);
            }

            spriteManager.Add(s_scoreBg);
            spriteManager.Add(s_scoreBar);
            spriteManager.Add(s_scoreKi);

            spriteManager.Add(s_score);
            spriteManager.Add(s_scoreS);

            spriteManager.Add(s_hitCombo);
            spriteManager.Add(s_hitComboS);
            spriteManager.Add(s_hitCombo2);

            if (!GameBase.ReplayStreaming)
                Chat.ChatEngine.SetWatching("");

            // DoubleTime plays the audio at 150% rate.
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                AudioEngine.audioRate = 150;

#region Replay Mode
            GameBase.ReplayFrame = 0;

            if (GameBase.ReplayMode)
            {
                if (!GameBase.graphics.IsFullScreen)
                    Game.IsMouseVisible = true;

                // Active mod icons are placed 70 px apart, from x 30 to x 310.
                pSprite mods;
                if (ModManager.CheckActive(currentScore.enabledMods, Mods.NoFail))
                {
                    mods = new pSprite(GameBase.content.Load<Texture2D>(@"selection-mod-nofail"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(30, 56), 0.94f, true, new Color(255, 255, 255, 200));
                    spriteManager.Add(mods);
                }

                if (ModManager.CheckActive(currentScore.enabledMods, Mods.EasyMode))
                {
                    mods = new pSprite(GameBase.content.Load<Texture2D>(@"selection-mod-easy"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(100, 56), 0.94f, true, new Color(255, 255, 255, 200));
                    spriteManager.Add(mods);
                }

                if (ModManager.CheckActive(currentScore.enabledMods, Mods.Hidden))
                {
                    mods = new pSprite(GameBase.content.Load<Texture2D>(@"selection-mod-hidden"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(170, 56), 0.94f, true, new Color(255, 255, 255, 200));
                    spriteManager.Add(mods);
                }

                if (ModManager.CheckActive(currentScore.enabledMods, Mods.HardRock))
                {
                    mods = new pSprite(GameBase.content.Load<Texture2D>(@"selection-mod-hardrock"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(240, 56), 0.94f, true, new Color(255, 255, 255, 200));
                    spriteManager.Add(mods);
                }

                if (ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                {
                    mods = new pSprite(GameBase.content.Load<Texture2D>(@"selection-mod-doubletime"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(310, 56), 0.94f, true, new Color(255, 255, 255, 200));
                    spriteManager.Add(mods);
                }

                pSprite p;
                string watching;
                if (GameBase.ReplayStreaming)
                    watching = "SPECTATOR MODE - Watching " + Chat.ChatEngine.UserToActual(Chat.ChatEngine.watchTarget) + " play " + BeatmapManager.Current.DisplayTitle;
                else
                    watching = "REPLAY MODE - Watching " + GameBase.ReplayScore.playerName + " play " + BeatmapManager.Current.DisplayTitle;

                p = new pSprite(GameBase.SmallFont, watching, FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game, new Vector2(320, 460), 1, true, Color.White);

                Transformation trans;
                trans = new Transformation(TransformationType.Fade, 0, 1, GameBase.Time, GameBase.Time + 4000);
                p.Transformations.Add(trans);

                // The caption scrolls from x 640 to minus its own width over 20 s and loops.
                trans = new Transformation(new Vector2(640, 45), new Vector2(-p.MeasureText().X, 45), GameBase.Time, GameBase.Time + 20000);
                trans.Loop = true;
                p.Transformations.Add(trans);

                spriteManager.Add(p);

                Transformation hover = new Transformation(Color.White, Color.Pink, 0, 100);

                //End replay button
                overlayFF = new pSprite(GameBase.content.Load<Texture2D>(@"overlay-endreplay"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, 85), 0.1f, true, Color.White, "play");
                overlayFF.FadeInFromZero(500);
                overlayFF.HoverEffect = hover;
                overlayFF.IsClickable = true;
                overlayFF.OnClick += overlayEndReplay_OnClick;
                GameBase.spriteManagerOverlay.Add(overlayFF);

                //Fast-forward/Rewind
                if (!ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                {
                    overlayFF = new pSprite(GameBase.content.Load<Texture2D>(@"overlay-1x"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, 65), 0.1f, true, Color.White, "play");
                    overlayFF.FadeInFromZero(500);
                    overlayFF.HoverEffect = hover;
                    overlayFF.IsClickable = true;
                    overlayFF.OnClick += overlayFF_OnClick;
                    GameBase.spriteManagerOverlay.Add(overlayFF);
                }
            }
#endregion
            else if (GameBase.TestMode)
            {
                testInfo = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(2, 48), 1, true, Color.White);
                testInfo.CurrentScale = 0.8f;
                spriteManager.Add(testInfo);
            }

            // Dispose unhooks every handler except FadeInComplete, which unhooks itself on the
            // first fade-in.
            GameBase.OnClick += GameBase_OnClick;
            GameBase.OnKeyPressed += GameBase_OnKeyPressed;
            GameBase.FadeInComplete += GameBase_FadeInComplete;
            GameBase.OnKeyRepeat += GameBase_OnKeyRepeat;
            GameBase.OnMouseWheelUp += GameBase_OnMouseWheelUp;
            GameBase.OnMouseWheelDown += GameBase_OnMouseWheelDown;

            // Warning arrows sit in the four corners, with the right pair mirrored. They start
            // hidden and are flashed only by the transformations below.
            arrow1 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(80, 100), 1F, false, Color.TransparentWhite);
            arrow2 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(80, 380), 1F, false, Color.TransparentWhite);
            arrow3 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(560, 100), 1F, false, Color.TransparentWhite);
            arrow3.SpriteEffect = SpriteEffects.FlipHorizontally;
            arrow4 = new pSprite(SkinManager.Load("play-warningarrow"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Audio, new Vector2(560, 380), 1F, false, Color.TransparentWhite);
            arrow4.SpriteEffect = SpriteEffects.FlipHorizontally;

            spriteManager.Add(arrow1);
            spriteManager.Add(arrow2);

            spriteManager.Add(arrow3);
            spriteManager.Add(arrow4);

            // Before a late first object the arrows flash seven times. The offsets are 0, 200 and
            // so on up to 1200, and each flash shows for 100 ms starting 1000 ms before approach
            // start plus the offset. All four arrows share the same Transformation instances.
            if (HitObjectManager.hitObjects[0].StartTime > 6000)
            {
                int firstHit = HitObjectManager.hitObjects[0].StartTime - HitObjectManager.PreEmpt;
                for (int offset = 0; offset < 1300; offset += 200)
                {
                    Transformation t = new Transformation(TransformationType.Fade, 0, 1, firstHit - 1000 + offset, firstHit - 1000 + offset);
                    Transformation t2 = new Transformation(TransformationType.Fade, 1, 0, firstHit - 900 + offset, firstHit - 900 + offset);
                    arrow1.Transformations.Add(t);
                    arrow1.Transformations.Add(t2);
                    arrow2.Transformations.Add(t);
                    arrow2.Transformations.Add(t2);
                    arrow3.Transformations.Add(t);
                    arrow3.Transformations.Add(t2);
                    arrow4.Transformations.Add(t);
                    arrow4.Transformations.Add(t2);
                }
            }


            // The same seven flashes run in the 1000 ms before each break ends.
            foreach (EventBreak e in eventManager.eventBreaks)
            {
                for (int offset = 0; offset < 1300; offset += 200)
                {
                    Transformation t = new Transformation(TransformationType.Fade, 0, 1, e.EndTime - 1000 + offset, e.EndTime - 1000 + offset);
                    Transformation t2 = new Transformation(TransformationType.Fade, 1, 0, e.EndTime - 900 + offset, e.EndTime - 900 + offset);
                    arrow1.Transformations.Add(t);
                    arrow1.Transformations.Add(t2);
                    arrow2.Transformations.Add(t);
                    arrow2.Transformations.Add(t2);
                    arrow3.Transformations.Add(t);
                    arrow3.Transformations.Add(t2);
                    arrow4.Transformations.Add(t);
                    arrow4.Transformations.Add(t2);
                }
            }

            // The simulation calls IncreaseScoreHit many times. The flag turns off the checksum
            // test meanwhile, and the following ResetScore discards the counts and combo that the
            // simulation left behind.
            dropRateCalculation = true;
            HpDropRate = CalculateHpDropRate();
            dropRateCalculation = false;

            ResetScore();

            // When joining a replay stream midway, the streamed score and combo are taken over.
            // The HP graph is emptied.
            if (GameBase.ReplayStreamingStart > 0 && GameBase.ReplayMode)
            {
                currentScore = GameBase.ReplayScore;
                currentScore.hpGraph = new List<Vector2>(); //blank to save bandwidth.
                hitCombo = GameBase.ReplayCombo;
            }

            // Initial fill of the HP bar. It starts at -AudioLeadIn when there is a lead-in. If
            // the default 0.02 per ms would not fill 200 by the first object, the rate is raised
            // to fill over StartTime + lead-in; for example, a first object at 5000 with no
            // lead-in gives 0.04. A first object later than 10 s starts the fill 10 s before it.
            if (BeatmapManager.Current.AudioLeadIn > 0) displayHpFirstStart = -BeatmapManager.Current.AudioLeadIn;

            if ((double)HitObjectManager.hitObjects[0].StartTime * displayHpFirstRate < HpBarMaximum)
                displayHpFirstRate = HpBarMaximum / (HitObjectManager.hitObjects[0].StartTime + BeatmapManager.Current.AudioLeadIn);
            else if (HitObjectManager.hitObjects[0].StartTime > 10000)
                displayHpFirstStart = HitObjectManager.hitObjects[0].StartTime - 10000;

            // Under DoubleTime the fill is 1.5 times faster, so it keeps pace with the faster
            // audio.
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                displayHpFirstRate *= 3 / 2f;

            AudioEngine.SetVolumeMusic(100);
            GameBase.LoadComplete();

            // Local play sends now-playing and seeds the replay with two off-screen idle frames,
            // at 0 and just before skipBoundary. Recording itself only begins at skipBoundary.
            if (!GameBase.ReplayMode)
            {
                Chat.ChatEngine.SendNowPlaying();
                currentScore.replay.Add(new ReplayFrame(0, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));
                currentScore.replay.Add(new ReplayFrame(skipBoundary - 1, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));

                spectatorList = new pSprite(GameBase.NormalFont, "", FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game, new Vector2(0, 60), 1, true, Color.White);
                spectatorList.CurrentScale = 0.8f;
                spriteManager.Add(spectatorList);
            }
            else if (queueSkip)
                DoSkip();
            queueSkip = false;

            // When starting midway, every object that already ended is marked hit, and HP takes
            // the simulated MaxHp of the last such object.
            if (GameBase.TestMode && GameBase.TestTime > BeatmapManager.Current.AudioLeadIn || GameBase.ReplayStreamingStart > 0)
            {
                leadInAccumulated = BeatmapManager.Current.AudioLeadIn;
                //Need to fast-forward replay so it's in the current state.
                for (int i = 0; i < HitObjectManager.hitObjects.Count; i++)
                {
                    if (HitObjectManager.hitObjects[i].EndTime <= AudioEngine.Time)
                    {
                        HitObjectManager.hitObjects[i].IsHit = true;
                        currentHp = HitObjectManager.hitObjects[i].MaxHp;
                    }
                }
            }

            Chat.ChatEngine.SendSpectateSync();
        }


        /// <summary>
        /// Leaves the replay for the editor in test mode, otherwise for song select, with
        /// fast-forward switched off.
        /// </summary>
        void overlayEndReplay_OnClick(object sender, EventArgs e)
        {
            Chat.ChatEngine.SetWatching("");

            GameBase.ReplayModeFF = false;
            if (GameBase.TestMode)
                main.ChangeMode(GameStates.Edit);
            else
                main.ChangeMode(GameStates.SelectPlay);
        }

        void overlayFF_OnClick(object sender, EventArgs e)
        {
            ToggleFF();
        }

        void skip_OnClick(object sender, EventArgs e)
        {
            DoSkip();
        }

        /// <summary>
        /// Seeks to skipBoundary only while playing unpaused before the boundary. While spectating
        /// past that point, or before gameplay is running, the request is queued, and Initialize
        /// applies it.
        /// </summary>
        static internal void DoSkip()
        {
            if (GameBase.GameState == GameStates.Play)
            {
                if (AudioEngine.Time < skipBoundary && !Player.Paused)
                {
                    // A short fade-in from level 80 hides the jump in time.
                    GameBase.fadeLevel = 80;
                    GameBase.FadeState = GameBase.FadeStates.FadeIn;

                    AudioEngine.PlaySample(AudioEngine.s_MenuHit);
                    AudioEngine.seekTo(skipBoundary / 1000f);
                    osu.Chat.ChatEngine.SendSpectateSkip();
                    // During lead-in the audio is still held, so Pause is called here as a toggle
                    // to start it, as Update does elsewhere.
                    if (leadInActive) { AudioEngine.Pause(); leadInActive = false; }
                    displayHp = 190;
                }
                else if (GameBase.ReplayStreaming)
                {
                    queueSkip = true;
                }
            }
            else
            {
                queueSkip = true;
            }
        }

         /// <summary>
         /// Starts a clean score with full HP. Mods come from the replay being watched, or from the
         /// current selection.
         /// </summary>
         void ResetScore()
        {
            string name = ConfigManager.sUsername;

            currentScore = new Score(BeatmapManager.Current.BeatmapChecksum, name, 0, 0);
            if (GameBase.ReplayMode)
                currentScore.enabledMods = GameBase.ReplayScore.enabledMods;
            else
                currentScore.enabledMods = ModManager.ModStatus;

            currentScore.hpGraph = new List<Vector2>();
            hitCombo = 0;
            displayCombo = 0;
            currentHp = HpBarMaximum;
            currentHpUncapped = HpBarMaximum;
            // displayHp of 1 makes the bar refill visibly from near empty.
            displayHp = 1;

            hitObjectManager.CurrentComboBad = 0;
            hitObjectManager.CurrentComboKatu = 0;

            // The checksum must be retaken after resetting combo, or the next IncreaseScoreHit
            // would see a mismatch.
            scoreChecksum = CalcScoreChecksum();

            Passing = true;
        }

         /// <summary>
         /// MD5 of total score and combo joined with fixed text. Any change to either made outside
         /// IncreaseScoreHit or ResetScore makes the stored value stale.
         /// </summary>
         static string CalcScoreChecksum()
         {
             return GameBase.GetMd5String(currentScore.totalScore.ToString() + "moocow" + hitCombo.ToString() + "yeah");
         }


        void GameBase_OnKeyPressed(object sender, Keys k)
        {
            // Escape only acts while no screen fade is running. It goes to results after a pass,
            // leaves a replay or a failed run, and otherwise toggles pause.
            if (k == Keys.Escape && GameBase.FadeState == GameBase.FadeStates.Idle)
            {
                if (Passed)
                    PassProgress();
                else if (GameBase.ReplayMode || Failed)
                {
                    Chat.ChatEngine.SetWatching("");
                    GameBase.ReplayModeFF = false;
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

            // Speed toggling is only for replays without DoubleTime, whose rate is already fixed.
            if (k == Keys.F && GameBase.ReplayMode && !ModManager.CheckActive(currentScore.enabledMods, Mods.DoubleTime))
                ToggleFF();

            if (k == Keys.Space)
                skip_OnClick(null, null);
        }

        /// <summary>
        /// Flips between 2x and 1x playback and shows the matching button texture.
        /// </summary>
        void ToggleFF()
        {
            GameBase.ReplayModeFF = !GameBase.ReplayModeFF;
            if (GameBase.ReplayModeFF)
            {
                AudioEngine.audioRate = 200;
                overlayFF.Texture = GameBase.content.Load<Texture2D>(@"overlay-2x");
            }
            else
            {
                AudioEngine.audioRate = 100;
                overlayFF.Texture = GameBase.content.Load<Texture2D>(@"overlay-1x");
            }
        }

        internal static void TogglePause()
        {
            // Ignored while the unpause fade is still running, or before Initialize has created
            // the sprite manager.
            if (Unpausing || spriteManager == null) return;

            Paused = !Paused;

            if (Paused)
            {
                // Hit object sounds are stopped, and audio paused unless it already is.
                foreach (HitObject h in HitObjectManager.hitObjectsMinimal) h.StopSound();
                if (!AudioEngine.Paused)
                    AudioEngine.Pause();

                if (pauseSprites == null)
                {
                    pauseSprites = new List<pSprite>();

                    pSprite overlay = new pSprite(GameBase.White, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.98f, true, Color.TransparentBlack);
                    overlay.UseVectorScale = true;
                    overlay.VectorScale = new Vector2(GameBase.WindowWidth, GameBase.WindowHeight);
                    pauseSprites.Add(overlay);

                    if (GameBase.ReplayMode)
                    {
                        pSprite s = new pSprite(SkinManager.Load("menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 240), 1F, true, new Color(100, 100, 100, 0));
                        pauseSprites.Add(s);
                    }
                    else
                    {
                        // Continue, retry and back sit at y 140, 250 and 360. Retry reloads play
                        // mode; back returns to the editor in test mode, otherwise to song select.
                        pSprite pContinue = new pSprite(SkinManager.Load("pause-continue"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 140), 1F, true, Color.TransparentWhite);
                        pContinue.OnClick += delegate { AudioEngine.PlaySample(AudioEngine.s_MenuBack); TogglePause(); };
                        pContinue.IsClickable = true;
                        pContinue.HoverEffect = new Transformation(TransformationType.Scale, 1, 1.2f, 0, 200);
                        pauseSprites.Add(pContinue);

                        pSprite pRetry = new pSprite(SkinManager.Load("pause-retry"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 250), 1F, true, Color.TransparentWhite);
                        pRetry.OnClick += delegate { AudioEngine.PlaySample(AudioEngine.s_MenuHit); GameBase.Instance.ChangeMode(GameStates.Play, true); };
                        pRetry.IsClickable = true;
                        pRetry.HoverEffect = new Transformation(TransformationType.Scale, 1, 1.2f, 0, 200); 
                        pauseSprites.Add(pRetry);

                        pSprite pBack = new pSprite(SkinManager.Load("pause-back"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 360), 1F, true, Color.TransparentWhite);
                        pBack.OnClick += delegate { AudioEngine.PlaySample(AudioEngine.s_MenuBack); if (GameBase.TestMode) GameBase.Instance.ChangeMode(GameStates.Edit); else GameBase.Instance.ChangeMode(GameStates.SelectPlay); };
                        pBack.IsClickable = true;
                        pBack.HoverEffect = new Transformation(TransformationType.Scale, 1, 1.2f, 0, 200);
                        pauseSprites.Add(pBack);
                    }

                    spriteManager.Add(pauseSprites.ToArray());
                }

                if (GameBase.ReplayMode)
                {
                    // Replays dim to half and show only the logo. Normal play dims to 0.95 and
                    // shows the buttons, but continue fades in only if the run has not failed.
                    pauseSprites[0].Transformations.Add(new Transformation(TransformationType.Fade, 0, 0.5F, GameBase.Time, GameBase.Time + 500));
                    pauseSprites[1].FadeIn(500);
                }
                else
                {
                    pauseSprites[0].Transformations.Add(new Transformation(TransformationType.Fade, 0, 0.95F, GameBase.Time, GameBase.Time + 300));
                    if (!Failed) pauseSprites[1].FadeIn(300);
                    pauseSprites[2].FadeIn(300);
                    pauseSprites[3].FadeIn(300);

                    pauseSprites[1].IsClickable = true;
                    pauseSprites[2].IsClickable = true;
                    pauseSprites[3].IsClickable = true;
                }
            }
            else
            {
                // Unpausing stays set until Update sees the overlay finish its 800 ms fade. Only
                // then does the audio resume.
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
        /// Only needs to run once, so the handler removes itself.
        /// </summary>
        void GameBase_FadeInComplete(object sender, EventArgs e)
        {
            GameBase.FadeInComplete -= GameBase_FadeInComplete;
        }

        protected override void Dispose(bool disposing)
        {
            if (!Chat.ChatEngine.IsFullVisible) Game.IsMouseVisible = false;

            // The score is submitted before the managers are disposed.
            SubmitScore();

            AudioEngine.audioRate = 100;
            GameBase.OnClick -= GameBase_OnClick;
            GameBase.OnKeyPressed -= GameBase_OnKeyPressed;
            GameBase.OnMouseWheelDown -= GameBase_OnMouseWheelDown;
            GameBase.OnMouseWheelUp -= GameBase_OnMouseWheelUp;
            GameBase.OnKeyRepeat -= GameBase_OnKeyRepeat;
            HitObjectManager.ForcedHit -= hitObjectManager_ForcedHit;

            if (hitObjectManager != null)
                hitObjectManager.Dispose();

            if (eventManager != null)
                eventManager.Dispose();

            if (spriteManager != null)
                spriteManager.Dispose();

            // Removes the overlay buttons tagged "play", such as the replay controls and the
            // replay-mode skip button.
            GameBase.spriteManagerOverlay.RemoveTagged("play");
            Chat.ChatEngine.SendSpectateEnd(this);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Stamps the date, and submits only for local, non-test play that lasted more than 8 s
        /// past skipBoundary or passed. The score must also be above zero on a map whose status is
        /// not NotSubmitted, Pending or UpdateAvailable.
        /// </summary>
        internal static void SubmitScore()
        {
            currentScore.date = DateTime.Now;
            if (!GameBase.ReplayMode && !GameBase.TestMode &&
                (AudioEngine.Time - skipBoundary > 8000
                || currentScore.pass))
            {
                //Time to Submit
                if (currentScore.totalScore > 0 && BeatmapManager.Current.Status != Status.NotSubmitted &&
                    BeatmapManager.Current.Status != Status.Pending && BeatmapManager.Current.Status != Status.UpdateAvailable)
                    currentScore.SubmitScore();
            }

            // The map is removed from the new-files set whether or not the score was submitted.
            if (GameBase.NewFiles.Contains(BeatmapManager.Current.BeatmapChecksum))
                GameBase.NewFiles.Remove(BeatmapManager.Current.BeatmapChecksum);
        }

        /// <summary>
        /// True once the HUD has been hidden for the current break. It makes the break-entry code
        /// run once per break and enables the restore afterwards.
        /// </summary>
        bool breakAccounted;
        bool CloseCircle;

        bool comboFire;
        bool denied;

        /// <summary>
        /// Audio time at which the initial HP fill begins. displayHpFirst stays true until HP first
        /// drops, and displayHpFirstRate is the fill speed in HP per ms.
        /// </summary>
        int displayHpFirstStart;
        double displayHpFirstRate = 0.02;
        bool displayHpFirst = true;

        /// <summary>
        /// Score text value rolling up toward totalScore.
        /// </summary>
        int displayScore;
        bool dropRateCalculation = false;
        bool GoodSyncFrame;
        bool hpBarVisible = true;

        internal List<Vector2> HpChart;
        private pSprite overlayFF;
        /// <summary>
        /// Set when the map ends with a pass. Escape then goes to results.
        /// </summary>
        bool Passed;

        private pSprite sectionPassSprite, sectionFailSprite;

        /// <summary>
        /// A replay frame is forced at least on every tenth recorded Update.
        /// </summary>
        int replayFrameSkip = 10;
        bool firstReplayPush = true;
        private pSprite s_hitCombo;
        private pSprite s_hitCombo2;
        private pSprite s_hitComboS;

        private pSprite s_score;
        private pSprite s_scoreBar;
        private pSprite s_scoreBg;
        private pSprite s_scoreKi;
        private pSprite s_scoreS;

        bool scoreKiBurst;
        /// <summary>
        /// Replay frames waiting to be streamed to spectators, as comma-separated entries.
        /// </summary>
        string sendqueue = "";
        private pSprite spectatorList;

        private pSprite testInfo;
        /// <summary>
        /// Count of judgements in the simulated perfect play. Update compares it with maxCombo to
        /// set the perfect flag.
        /// </summary>
        int totalHits;

        public static bool Playing = false;
        /// <summary>
        /// queueSkip holds a skip request for later. queueSync asks for a spectate sync after the
        /// next replay flush.
        /// </summary>
        static bool queueSkip = false;
        public static bool queueSync = false;
        static bool Unpausing = false;
        /// <summary>
        /// Base HP gains. ComboGeki, ComboKatu and ComboMu are added on combo-ending hits, scaled
        /// by ComboHealthMultiplier. The rest are scaled by NormalHealthMultiplier, which
        /// CalculateHpDropRate tunes.
        /// </summary>
        internal static double ComboGekiHp = 14, ComboKatuHp = 10, ComboMuHp = 6, Hit100Hp = 2.2,
                    Hit300Hp = 6, Hit50Hp = 0.4, SliderRepeatHp = 4, SliderTickHp = 3;

        /// <summary>
        /// Full HP. Several thresholds are fractions of it, such as 1/8, 3/8 and 1/2.
        /// </summary>
        double HpBarMaximum = 200;
        internal double ComboHealthMultiplier = 1, NormalHealthMultiplier = 1;

        static internal bool Passing = true;
        /// <summary>
        /// Audio time of the latest break frame, or -1. While set, HP does not drain, until an
        /// object starting at or after that time is reached.
        /// </summary>
        int queuedBreak = -1;

        public override void Update(GameTime gameTime)
        {
            if (denied) return;

            if (AudioEngine.Time >= skipBoundary && skip != null && skip.IsVisible) skip.FadeOut(100);

            if (!GameBase.ReplayMode && spectatorList != null)
            {
                int spectators = Chat.ChatEngine.ReplayNames.Count;
                if (spectators > 0)
                {
                    string spectatorListText = "Spectators:\n";
                    for (int i = 0; i < spectators; i++) spectatorListText += Chat.ChatEngine.UserToActual(Chat.ChatEngine.ReplayNames[i]) + "\n";
                    spectatorList.Text = spectatorListText;
                }
                else
                {
                    spectatorList.Text = "";
                }
            }


            // This runs before the pause check, so the clock stays pinned during lead-in. It
            // counts from -AudioLeadIn up to 0.
            if (leadInActive)
                AudioEngine.Time = ((int)leadInAccumulated - BeatmapManager.Current.AudioLeadIn);

            if (Paused) return;

            // Gameplay is held until the pause overlay is no longer visible. The audio then
            // resumes, unless lead-in still owns it.
            if (Unpausing)
            {
                if (pauseSprites == null || pauseSprites.Count > 0 && !pauseSprites[0].IsVisible)
                {
                    Unpausing = false;
                    if (AudioEngine.Paused && !leadInActive)
                        AudioEngine.Pause();
                }
                else return;
            }

            if (leadInActive)
            {
                // Lead-in time advances only while no fade runs. Once it reaches AudioLeadIn the
                // audio is started.
                if (leadInAccumulated >= BeatmapManager.Current.AudioLeadIn && GameBase.FadeState == GameBase.FadeStates.Idle)
                {
                    if (AudioEngine.Paused)
                        AudioEngine.Pause();
                    leadInActive = false;
                }
                else if (GameBase.FadeState == GameBase.FadeStates.Idle)
                    leadInAccumulated += gameTime.ElapsedGameTime.TotalMilliseconds;
            }

            // Each frame of the fail slowdown: the bar is emptied, and the stream frequency is set
            // to failFreq. The hit object layer loses 0.007 alpha, and every hit sprite sinks by
            // 1% of its Y and tilts further. Example: at 44100 Hz the slowdown lasts about 147
            // frames. Once it is done the spectators are told and the pause menu opens.
            if (Failed)
            {
                s_scoreBar.DrawWidth = 0;
                foreach (HitObject h in HitObjectManager.hitObjectsMinimal) h.StopSound();
                if (failFreq > 101)
                {
                    Bass.BASS_ChannelSetAttribute(AudioEngine.audioStream, BASSAttribute.BASS_ATTRIB_FREQ, failFreq);
                    if (HitObjectManager.spriteManager.Alpha > 0)
                        HitObjectManager.spriteManager.Alpha = Math.Max(0, HitObjectManager.spriteManager.Alpha - 0.007f);
                    foreach (pSprite p in HitObjectManager.spriteManager.spriteList)
                    {
                        p.Transformations.RemoveAll(delegate(Transformation t) { return t.Type == TransformationType.Movement; });
                        p.CurrentPosition = new Vector2(p.CurrentPosition.X, p.CurrentPosition.Y * 1.01F);

                        if (p.CurrentRotation == 0)
                            p.CurrentRotation += GameBase.random.Next(-2, 2) * 0.01f;
                        else if (p.CurrentRotation > 0)
                            p.CurrentRotation += 0.01f;
                        else
                            p.CurrentRotation -= 0.01f;
                    }
                }
                else if (GameBase.FadeState == GameBase.FadeStates.Idle)
                {
                    Chat.ChatEngine.SendSpectateEnd(this);
                    TogglePause();
                }
                failFreq -= 300;
                return;
            }

            // Under SuddenDeath a single miss fails the run.
            if (ModManager.CheckActive(currentScore.enabledMods, Mods.SuddenDeath) && currentScore.countMiss > 0)
                Failed = true;

            eventManager.Update();

            //Create star particles at the cursor
            if (EventManager.BreakMode)
            {
                queuedBreak = AudioEngine.Time;

                if (frame++ > 2)
                {
                    frame = 0;

                    pSprite p = new pSprite(SkinManager.Load(@"star2"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, 0.05F, false, Color.White);
                    Transformation t = new Transformation(TransformationType.Scale, 1, (float)GameBase.random.NextDouble() * 2, GameBase.Time, GameBase.Time + GameBase.random.Next(300, 1000));
                    t.Type |= TransformationType.Movement | TransformationType.Fade | TransformationType.Rotation;
                    t.StartPosition = GameBase.MousePosition / GameBase.WindowRatio;
                    if (GameBase.mouseLeft == ButtonState.Pressed && GameBase.mouseRight == ButtonState.Pressed)
                        t.EndPosition = t.StartPosition + new Vector2(GameBase.random.Next(-80, 80), GameBase.random.Next(-40, 40));
                    else if (GameBase.mouseLeft == ButtonState.Pressed)
                        t.EndPosition = t.StartPosition + new Vector2(GameBase.random.Next(-80, 0), GameBase.random.Next(-40, 40));
                    else if (GameBase.mouseRight == ButtonState.Pressed)
                        t.EndPosition = t.StartPosition + new Vector2(GameBase.random.Next(0, 80), GameBase.random.Next(-40, 40));
                    else
                        t.EndPosition = t.StartPosition + new Vector2(GameBase.random.Next(-5, 5), GameBase.random.Next(0, 60));
                    t.StartAlpha = 1;
                    t.EndAlpha = 0;
                    t.StartRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                    t.EndRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                    t.Easing = EasingTypes.In;
                    p.Transformations.Add(t);
                    spriteManagerAdd.Add(p);
                }
            }

            //Cancel the queuedBreak if we found a HitObject with a startTime equal or after the break, but no later than the time of the break
            if (queuedBreak >= 0 && HitObjectManager.hitObjectsMinimal.FindIndex(delegate(HitObject h) { return h.StartTime <= AudioEngine.Time && !(h.StartTime < queuedBreak); }) >= 0)
                queuedBreak = -1;


            if (GameBase.FadeState == GameBase.FadeStates.Idle && !leadInActive)
            {
                // HP drains by rate times audio ms since the last frame, only between the first
                // object's approach and the last object's end, with no pending break. Example: a
                // rate of 0.05 over 16 ms drains 0.8 HP.
                if ((!GameBase.TestMode || AudioEngine.TimeLastFrame > GameBase.TestTime) //not testmode, or testmode and clock has passed TestTime.
                    && GameBase.ReplayStreamingStart < AudioEngine.TimeLastFrame &&
                    AudioEngine.Time >= HitObjectManager.hitObjects[0].StartTime - HitObjectManager.PreEmpt &&
                    AudioEngine.Time <= HitObjectManager.hitObjects[HitObjectManager.hitObjects.Count - 1].EndTime && queuedBreak < 0)
                    currentHp -= HpDropRate * (AudioEngine.Time - AudioEngine.TimeLastFrame);
                else if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped ||
                    AudioEngine.Time > HitObjectManager.hitObjects[HitObjectManager.hitObjects.Count - 1].EndTime + 200)
                {
                    if (GameBase.ReplayMode //we're in replay mode
                        || (currentScore.totalScore > 0 //or we did score a bit over our lifetime
                        && (GameBase.TestMode || //check if pass when in testmode
                        currentScore.count300 + currentScore.count100 + currentScore.count50 + currentScore.countMiss //if total hits is equal to the number of objects,
                        == HitObjectManager.hitObjects.Count))) //then we've seen it through to the end)
                    {
                        Passed = true;
                        // The run is perfect when maxCombo reaches the number of judgements
                        // counted in the simulated perfect play.
                        currentScore.perfect = (((totalHits - currentScore.maxCombo) <= 0));
                        currentScore.pass = true;
                    }
                    else
                    {
                        Failed = true;
                    }

                    // The arrows are removed and the HUD fades out only once.
                    if (hpBarVisible)
                    {
                        //Hide arrows
                        spriteManager.Remove(arrow1);
                        spriteManager.Remove(arrow2);

                        spriteManager.Remove(arrow3);
                        spriteManager.Remove(arrow4);

                        foreach (pSprite s in spriteManager.spriteList) s.FadeOut(500);
                        hpBarVisible = false;
                    }
                }

                // Three seconds after the last object, or when audio stops, control goes to the
                // results.
                if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped || 
                    HitObjectManager.hitObjects[HitObjectManager.hitObjects.Count - 1].EndTime + 3000 <= AudioEngine.Time)
                {
                    if (GameBase.FadeState == GameBase.FadeStates.Idle && !leadInActive)
                    {
                        Chat.ChatEngine.SendSpectateEnd(this);
                        PassProgress();
                    }
                }

                // On entering a break past the skip boundary, passing is judged from HP. The bar
                // and background then slide up 20 px and fade, the ki icon grows and fades, and
                // the combo slides 80 px left.
                if (EventManager.BreakMode && AudioEngine.Time > skipBoundary && !breakAccounted)
                {
                    UpdatePassing();
                    breakAccounted = true;

                    Vector2 headerOffset = new Vector2(0, 20);

                    s_scoreBar.FadeOut(500);
                    s_scoreBar.MoveTo(s_scoreBar.StartPosition - headerOffset, 500);
                    s_scoreBg.FadeOut(500);
                    s_scoreBg.MoveTo(s_scoreBg.StartPosition - headerOffset, 500);
                    s_scoreKi.StartPosition = new Vector2(s_scoreKi.CurrentPosition.X, s_scoreKi.StartPosition.Y);
                    Console.WriteLine("set start");
                    s_scoreKi.FadeOut(500);
                    s_scoreKi.Transformations.Add(new Transformation(TransformationType.Scale, 1, 2, GameBase.Time, GameBase.Time + 500));

                    s_hitCombo.FadeOut(500);
                    s_hitCombo.MoveTo(s_hitCombo.StartPosition - new Vector2(80, 0), 1000);
                    s_hitComboS.FadeOut(100);
                    s_hitComboS.MoveTo(s_hitComboS.StartPosition - new Vector2(80, 0), 1000);

                    // Breaks longer than 2880 ms get a section verdict, recorded in the score. Its
                    // sound and blinking sprite are scheduled relative to the break end: passing
                    // blinks from -2860 to -2600 and fades from -1600 to -1400.
                    if (EventManager.BreakCurrent != null && EventManager.BreakCurrent.Length > 2880 && !Passed && !Failed)
                    {
                        currentScore.scoringSectionResults.Add(Passing);
                        if (Passing)
                        {
                            AudioEngine.SampleCache.Add(new SampleCacheItem(EventManager.BreakCurrent.EndTime - 2860, AudioEngine.s_SectionPass));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, EventManager.BreakCurrent.EndTime - 2860, EventManager.BreakCurrent.EndTime - 2860));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, EventManager.BreakCurrent.EndTime - 2780, EventManager.BreakCurrent.EndTime - 2780));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, EventManager.BreakCurrent.EndTime - 2720, EventManager.BreakCurrent.EndTime - 2720));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, EventManager.BreakCurrent.EndTime - 2650, EventManager.BreakCurrent.EndTime - 2650));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, EventManager.BreakCurrent.EndTime - 2600, EventManager.BreakCurrent.EndTime - 2600));
                            sectionPassSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, EventManager.BreakCurrent.EndTime - 1600, EventManager.BreakCurrent.EndTime - 1400));
                        }
                        else
                        {
                            AudioEngine.SampleCache.Add(new SampleCacheItem(EventManager.BreakCurrent.EndTime - 2750, AudioEngine.s_SectionFail));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, EventManager.BreakCurrent.EndTime - 2750, EventManager.BreakCurrent.EndTime - 2750));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, EventManager.BreakCurrent.EndTime - 2650, EventManager.BreakCurrent.EndTime - 2650));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, EventManager.BreakCurrent.EndTime - 2600, EventManager.BreakCurrent.EndTime - 2600));
                            sectionFailSprite.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, EventManager.BreakCurrent.EndTime - 1600, EventManager.BreakCurrent.EndTime - 1400));
                            spriteManager.Add(sectionFailSprite);
                        }
                    }
                }
                else if (!EventManager.BreakMode && s_scoreKi.CurrentColour.A == 0 && !Passed && !Failed && breakAccounted) //break mode ended, and we weren't in the final bonus phase!
                {
                    breakAccounted = false;

                    s_scoreBar.FadeIn(500);
                    s_scoreBar.MoveTo(s_scoreBar.StartPosition, 500);
                    s_scoreBg.FadeIn(500);
                    s_scoreBg.MoveTo(s_scoreBg.StartPosition, 500);
                    s_scoreKi.FadeIn(500);
                    s_scoreKi.Transformations.Add(new Transformation(TransformationType.Scale, 2, 1, GameBase.Time, GameBase.Time + 500));

                    s_hitCombo.MoveTo(s_hitCombo.StartPosition, 1000);
                    s_hitComboS.Transformations.Clear();
                    s_hitComboS.MoveTo(s_hitComboS.StartPosition, 1000);

                    if (displayCombo > 0)
                    {
                        s_hitCombo.FadeIn(1000);
                        s_hitComboS.Transformations.Add(new Transformation(TransformationType.Fade, 0, 1, GameBase.Time + 900, GameBase.Time + 1000));
                    }
                }
            }

            // Ki texture thresholds on the 200 bar: below 25 is danger2 and below 75 is danger.
            // They apply once the initial fill has ended, or when it started late.
            if (!displayHpFirst || displayHpFirstStart > 0)
            {
                if (displayHp < HpBarMaximum / 8)
                {
                    if (s_scoreKi.localTexture != kiDanger2) s_scoreKi.localTexture = kiDanger2;
                }
                else if (displayHp < HpBarMaximum * 3 / 8)
                {
                    if (s_scoreKi.localTexture != kiDanger) s_scoreKi.localTexture = kiDanger;
                }
                else if (s_scoreKi.localTexture != kiNormal) s_scoreKi.localTexture = kiNormal;
            }

            // HP at zero fails the run, except under NoFail, in a replay not set to play to its
            // end, or in test mode, where HP is clamped at zero instead.
            if (currentHp <= 0 && !ModManager.CheckActive(currentScore.enabledMods, Mods.NoFail)
                && !(GameBase.ReplayMode && !GameBase.ReplayToEnd)) //unless we shouldn't be seeing the end of the replay
                if (!GameBase.TestMode)
                {
                    Failed = true;
                    foreach (HitObject h in HitObjectManager.hitObjects) h.StopSound();
                    AudioEngine.PlaySample(AudioEngine.s_FailSound);
                }

            // Visible sliders and spinners are polled every frame for score at the cursor
            // position.
            foreach (HitObject hitObject in HitObjectManager.hitObjectsMinimal.FindAll(delegate(HitObject h) { return ((h.Type & HitObjectType.Slider) > 0 || (h.Type & HitObjectType.Spinner) > 0) && h.IsVisible; }))
                IncreaseScoreHit(hitObject.GetScorePoints(GameBase.MousePosition));

            Spinning = HitObjectManager.hitObjectsMinimal.Find(delegate(HitObject h) { return (h.Type & HitObjectType.Spinner) > 0 && h.StartTime <= AudioEngine.Time && !(h.EndTime < AudioEngine.Time); }) != null;
            GoodSyncFrame = HitObjectManager.hitObjectsMinimal.Find(delegate (HitObject h) { return h.StartTime <= AudioEngine.Time && h.EndTime >= AudioEngine.Time || Math.Abs(h.StartTime - AudioEngine.Time) <= 400 && (!h.IsHit || h.StartTime > AudioEngine.Time && h.IsHit); }) == null;

            if (ModManager.CheckActive(currentScore.enabledMods, Mods.NoFail) || GameBase.TestMode)
                if (currentHp < 0) currentHp = 0;

            // During the first fill, display HP rises linearly and the ki icon pulses. Afterwards
            // it closes a quarter of the gap per frame going up and a sixth going down, scaled by
            // FrameRatio. Example: from 100 toward 180 it gains 20. The first drop ends fill mode
            // for good.
            if (displayHp < currentHp)
            {
                if (displayHpFirst)
                {
                    if (displayHpFirstStart < AudioEngine.Time)
                    {
                        displayHp += displayHpFirstRate * gameTime.ElapsedGameTime.TotalMilliseconds;

                        if (s_scoreKi.Transformations.Count == 0)
                            s_scoreKi.Transformations.Add(new Transformation(TransformationType.Scale, 1.2f, 0.8f, GameBase.Time, GameBase.Time + 150));
                    }
                }
                else
                {
                    displayHp += Math.Abs(currentHp - displayHp) / 4 * GameBase.FrameRatio;
                }
            }
            else if (displayHp > currentHp)
            {
                displayHpFirst = false;
                displayHp -= Math.Abs(displayHp - currentHp) / 6 * GameBase.FrameRatio;
            }

            // The literal 200 equals HpBarMaximum.
            s_scoreBar.DrawWidth = (int)((float)s_scoreBar.Width * ((float)displayHp / 200));

            hitObjectManager.Update();

            // Local play records a frame after skipBoundary when spinning, when score changed, on
            // every tenth frame, or outside breaks while a button is held or has changed.
            if (!GameBase.ReplayMode && AudioEngine.Time >= skipBoundary)
            {
                if (Spinning || scorePreviousFrame != currentScore.totalScore || currentFrame % replayFrameSkip == 0 ||
                    (!EventManager.BreakMode && (GameBase.mouseLeft == ButtonState.Pressed || GameBase.mouseRight == ButtonState.Pressed ||
                    GameBase.mouseLeft != lastLeft || GameBase.mouseRight != lastRight)))
                    ReplayPush();
            }

            scorePreviousFrame = currentScore.totalScore;
            lastRight = GameBase.mouseRight;
            lastLeft = GameBase.mouseLeft;
            currentFrame++;

            // The combo text appears once it is non-zero outside breaks and before a pass. It
            // hides again when both combo values are zero.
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

            // The score counter closes a tenth of the gap per frame, at least 1. Example: a 1000
            // gap gains 100, then 90, and so on.
            if (displayScore < currentScore.totalScore)
                displayScore += Math.Max(1, (currentScore.totalScore - displayScore) / 10);

            // A combo that dropped to zero counts down one per frame. A combo that dropped to a
            // smaller non-zero value snaps the display to 0, and it climbs again from there.
            if (displayCombo > hitCombo)
            {
                if (hitCombo == 0) displayCombo--;
                else displayCombo = 0;
            }
            else if (displayCombo < hitCombo)
            {
                displayCombo++;

                // Each displayed step copies the previous pulse text into the main text, then
                // restarts the pulse: scale 2.4 to 1.6 and alpha 0.6 to 0 over 300 ms.
                s_hitCombo.Text = s_hitCombo2.Text;
                Transformation b = new Transformation(TransformationType.Scale, 2.4f, 1.6f, GameBase.Time, GameBase.Time + 300);
                b.Type |= TransformationType.Fade;
                b.StartAlpha = 0.6f;
                b.EndAlpha = 0;
                s_hitCombo2.Transformations.Add(b);
            }

            s_hitCombo2.Text = displayCombo.ToString() + "x";

            // The main text catches up with the pulse once the pulse has less than 170 ms left.
            if (s_hitCombo2.Transformations.Count == 0 || s_hitCombo2.Transformations[0].Time2 < GameBase.Time + 170) s_hitCombo.Text = s_hitCombo2.Text;

            s_hitComboS.Text = s_hitCombo.Text;

            // The time is shown as minutes, seconds and hundredths. Example: 83450 ms shows
            // 01:23:45.
            if (GameBase.TestMode)
                testInfo.Text =
                    "Current: " + (AudioEngine.Time / 1000 / 60).ToString("00") + ":" + (AudioEngine.Time % 60000 / 1000).ToString("00") + ":" + (AudioEngine.Time % 1000 / 10).ToString("00") + "\n" +
                    "Star Rating: " + BeatmapManager.Current.DifficultyStarsRaw.ToString("0.00") + "\n" +
                    "Total Play Length: " + BeatmapManager.Current.DrainLength + "s\n" +
                    "\n" +
                    "300 x " + currentScore.count300 + "\n" +
                    "100 x " + currentScore.count100 + "\n" +
                    "50 x " + currentScore.count50 + "\n" +
                    "Miss x " + currentScore.countMiss;

            base.Update(gameTime);
        }

        /// <summary>
        /// "g" and "k" set passing and "b" clears it. Other strings leave it as it was. A change
        /// darkens the event layer briefly.
        /// </summary>
        internal void UpdatePassing(string comboAddition)
        {
            bool prev = Passing;
            switch (comboAddition)
            {
                case "g": //geki
                    Passing = true;
                    break;
                case "k": //katu
                    Passing = true;
                    break;
                case "b":
                    Passing = false;
                    break;
            }
            if (prev != Passing)
                eventManager.spriteManager.Blackness = 0.2f;
        }

        internal void UpdatePassing()
        {
            bool prev = Passing;
            // Passing means HP above half the bar, which is 100.
            Passing = (currentHp / HpBarMaximum > 0.5);
            if (prev != Passing)
                eventManager.spriteManager.Blackness = 0.2f;

        }

        /// <summary>
        /// Test mode returns to the editor. A score ranked F shows an error and goes to song
        /// select; otherwise the results screen opens.
        /// </summary>
        void PassProgress()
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
                return;
            }

            main.ChangeMode(GameStates.Rank);
        }

        public override void Draw(GameTime gameTime)
        {
            if (denied) return;

            eventManager.Draw();
            if (hitCombo == 0) flameFlashLast = 0;
            // Flame bursts happen at combos 30 and 60, then at every multiple of 50 from 100.
            if (hitCombo == 30 || hitCombo == 60 || (hitCombo > 99 && hitCombo % 50 == 0))
            {
                if (flameFlashLast < hitCombo) flameFlash = true;
            }

            if (!Spinning)
            {
                // The flame height is (displayCombo - 29) / 300, clamped to 0..0.25, so it maxes
                // out at combo 104. A.A / 255 is integer division, so the factor is 1 only while
                // the bar is fully opaque and 0 otherwise.
                DrawFlame(MathHelper.Clamp((((float)displayCombo) - 29) / 300 * (s_scoreBar.CurrentColour.A / 255), 0f, 0.25f));
            }


            s_score.Text = String.Format("{0:00000000}", displayScore);
            s_scoreS.Text = s_score.Text;

            // The ki icon follows the right edge of the drawn part of the bar.
            s_scoreKi.CurrentPosition = new Vector2(s_scoreBar.Rectangle.Right, s_scoreKi.CurrentPosition.Y);

            hitObjectManager.Draw();

            // The additive particle layer is drawn last, above the HUD.
            spriteManager.Draw();
            spriteManagerAdd.Draw();

            base.Draw(gameTime);
        }
        internal void DrawFlame(float height)
        {
            // At zero height there is neither a flame nor a pending burst. The burst waits until
            // the flame is visible.
            if (height == 0) return;

            if (flameFlash)
            {
                flameFlashLast = hitCombo;
                flameFlash = false;
                eventManager.spriteManager.Blackness = 0;
                double side = GameBase.random.NextDouble();
                // A burst has combo / 6 stars, capped at 16. Example: combo 30 gives 5 and combo
                // 96 or more gives 16. The random side picks the left or right edge, and from
                // combo 100 both edges burst. Left stars start at x -10 and move right; right
                // stars start at x 650 and move left.
                for (int i = 0; i < Math.Min(16, hitCombo / 6); i++)
                {
                    if (side > 0.5 || hitCombo >= 100)
                    {
                        pSprite p = new pSprite(SkinManager.Load(@"star2"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, 0.05F, false, Color.White);
                        Transformation t = new Transformation(TransformationType.Scale, 1, (float)(GameBase.random.NextDouble() * 2 + 1), GameBase.Time, GameBase.Time + GameBase.random.Next(300, 1000));
                        t.Type |= TransformationType.Movement | TransformationType.Fade | TransformationType.Rotation;
                        t.StartPosition = new Vector2(-10, GameBase.random.Next(0, 480));
                        t.EndPosition = t.StartPosition + new Vector2(GameBase.random.Next(10, 200), 0);
                        t.StartAlpha = 1;
                        t.EndAlpha = 0;
                        t.StartRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        t.EndRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        t.Easing = EasingTypes.In;
                        p.Transformations.Add(t);
                        spriteManagerAdd.Add(p);
                    }
                    if (side <= 0.5 || hitCombo >= 100)
                    {
                        pSprite p = new pSprite(SkinManager.Load(@"star2"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, 0.05F, false, Color.White);
                        Transformation t = new Transformation(TransformationType.Scale, 1, (float)(GameBase.random.NextDouble() * 2 + 1), GameBase.Time, GameBase.Time + GameBase.random.Next(300, 1000));
                        t.Type |= TransformationType.Movement | TransformationType.Fade | TransformationType.Rotation;
                        t.StartPosition = new Vector2(650, GameBase.random.Next(0, 480));
                        t.EndPosition = t.StartPosition - new Vector2(GameBase.random.Next(10, 200), 0);
                        t.StartAlpha = 1;
                        t.EndAlpha = 0;
                        t.StartRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        t.EndRotation = (float)GameBase.random.NextDouble() * 4 - 2;
                        t.Easing = EasingTypes.In;
                        p.Transformations.Add(t);
                        spriteManagerAdd.Add(p);
                    }
                }
            }

            if (comboFire)
            {
                try
                {
                    // The shader receives audio time in seconds and the flame height, and the quad
                    // is drawn once per pass.
                    fireTime.SetValue(AudioEngine.Time / 1000f);
                    fireHeight.SetValue(height);
                    fire.CommitChanges();

                    fire.Begin();

                    foreach (EffectPass pass in fire.CurrentTechnique.Passes)
                    {
                        pass.Begin();
                        GraphicsDevice.VertexDeclaration = new VertexDeclaration(GraphicsDevice, customvertex.Elements);
                        GraphicsDevice.Vertices[0].SetSource(vb, 0, customvertex.SizeInBytes);
                        GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
                        pass.End();
                    }
                    fire.End();
                }
                catch (Exception)
                {
                    // Any rendering error turns the fire off in the saved config and for this
                    // session.
                    ConfigManager.sComboFire = false;
                    comboFire = false;
                    GameBase.ShowMessage("Rendering of fire effect failed - automatically disabling.");
                }
            }
        }

        void GameBase_OnMouseWheelDown(object sender, EventArgs e)
        {
            // The mouse wheel and the Up and Down keys change volume by 5, clamped to 0..100.
            AudioEngine.VolumeUniversal = Math.Max(0, AudioEngine.VolumeUniversal - 5);
        }

        void GameBase_OnMouseWheelUp(object sender, EventArgs e)
        {
            AudioEngine.VolumeUniversal = Math.Min(100, AudioEngine.VolumeUniversal + 5);
        }

        void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            switch (k)
            {
                case Keys.Up:
                    AudioEngine.VolumeUniversal = Math.Min(100, AudioEngine.VolumeUniversal + 5);
                    break;
                case Keys.Down:
                    AudioEngine.VolumeUniversal = Math.Max(0, AudioEngine.VolumeUniversal - 5);
                    break;
            }
        }
        private void GameBase_OnClick(object sender, EventArgs e)
        {
            // A middle click toggles pause during play. Every other click is ignored while failed,
            // paused or unpausing, or when the game did not register it.
            if (GameBase.mouseMiddle == ButtonState.Pressed && GameBase.GameState == GameStates.Play) TogglePause();

            if (Failed || Paused || Unpausing) return;
            if (!GameBase.gameClickRegistered) return;

            Vector2 displayPosition = GameBase.DisplayToGamefield(GameBase.MousePosition);

            HitObject h = hitObjectManager.FindCircleAt(displayPosition.X, displayPosition.Y, true);
            if (h != null)
            {
                if ((h.Type & HitObjectType.Circle) > 0)
                {
                    int index = HitObjectManager.hitObjectsMinimal.IndexOf(h);
                    // A circle is ignored while the object before it in the list is stacked,
                    // visible and unhit, so stacked notes must be hit in order.
                    if (index > 0 && HitObjectManager.hitObjectsMinimal[index - 1].StackCount > 0 &&
                        HitObjectManager.hitObjectsMinimal[index - 1].IsVisible &&
                        !HitObjectManager.hitObjectsMinimal[index - 1].IsHit) return;

                    // The first unhit object whose 50 window is still open gets the click. If a
                    // different, earlier object is still open, the clicked circle shakes instead.
                    bool See50HitFirst = true;
                    foreach (HitObject h2 in HitObjectManager.hitObjectsMinimal)
                    {
                        if (h2.StartTime + HitObjectManager.Hit50 > AudioEngine.Time && !h2.IsHit)
                        {
                            if (h2.StartTime < h.StartTime && h2 != h)
                                See50HitFirst = false;
                            break;
                        }
                    }

                    // A hit also needs the click within 400 ms of the circle's start. Example:
                    // start 5000 and time 4700 gives 300, which counts.
                    if (See50HitFirst && Math.Abs(h.StartTime - AudioEngine.Time) < 400)
                        hitObjectManager.Hit(h);
                    else
                        h.Shake();
                }
                else if ((h.Type & HitObjectType.Slider) > 0)
                {
                    // The slider's start circle is judged once. A hit lifts its sprites, plays the
                    // sound and scores as a slider repeat; a miss costs HP only.
                    if (!((Slider)h).sliderStartCircle.IsHit)
                    {
                        if (((Slider)h).sliderStartCircle.Hit() > 0)
                        {
                            foreach (pSprite s in ((Slider)h).sliderStartCircle.Sprites) s.Depth += 0.1F;
                            h.PlaySound();
                            IncreaseScoreHit(IncreaseScoreType.SliderRepeat);
                        }
                        else
                        {
                            IncreaseScoreHit(IncreaseScoreType.MissHpOnly);
                        }
                    }
                }
            }
        }

        void ReplayPush()
        {
            // Positions are stored in gamefield coordinates.
            ReplayFrame frame = new ReplayFrame(AudioEngine.Time, GameBase.DisplayToGamefield(GameBase.MousePosition), GameBase.mouseLeft, GameBase.mouseRight);
            currentScore.replay.Add(frame);

            if (firstReplayPush)
            {
                StreamSyncPoint = AudioEngine.Time;
                firstReplayPush = false;
            }

            if (Chat.ChatEngine.StreamMyReplay)
            {
                // The queue is flushed before appending when more than 1200 ms have passed since
                // the sync point, or when it exceeds 350 characters.
                if (AudioEngine.Time - StreamSyncPoint > 1200
                    || sendqueue.Length > 350) //or we're approaching a packet limit
                    PurgeReplayData();

                // Each entry is "delta|x|y|buttons," where the delta is in ms since the previous
                // frame.
                sendqueue +=
                   ((AudioEngine.Time - lastFrame)).ToString() + "|" +
                    frame.position.X.ToString(GameBase.nfi) + "|" +
                    frame.position.Y.ToString(GameBase.nfi) + "|" +
                    (int)Score.pMouseCreate(frame.left, frame.right) + ",";
            }
            lastFrame = AudioEngine.Time;
        }

        internal void PurgeReplayData()
        {
            // Sends the queued frames on the replay channel, then moves the sync point to the last
            // frame and sends a sync that was requested.
            if (sendqueue == "") return;

            Chat.ChatEngine.SendMessageRaw(Chat.ChatEngine.ChannelReplay, sendqueue);
            sendqueue = "";
            StreamSyncPoint = lastFrame;

            if (queueSync)
            {
                queueSync = false;
                Chat.ChatEngine.SendSpectateSync();
            }
        }

        /// <summary>
        /// Judgements from the hit object manager. A non-empty combo bonus updates passing.
        /// </summary>
        void hitObjectManager_ForcedHit(IncreaseScoreType value, bool increaseCombo, string comboBonus)
        {
            IncreaseScoreHit(value, increaseCombo);
            if (comboBonus != "")
                UpdatePassing(comboBonus);

            //hp graph
            if ((int)value >= 50 && (int)value <= 302)
                currentScore.hpGraph.Add(new Vector2(AudioEngine.Time, (float)Math.Min(1, currentHp / HitObjectManager.lastHitObject.MaxHp)));
        }

        internal void IncreaseScoreHit(IncreaseScoreType value)
        {
            IncreaseScoreHit(value, true);
        }

        internal void IncreaseScoreHit(IncreaseScoreType value, bool increaseCombo)
        {
            // Outside the simulation and replays, a stale checksum, or a combo above maxCombo,
            // sends a raw message to "#global" and throws.
            if (!dropRateCalculation && !GameBase.ReplayMode)
            {
                if (CalcScoreChecksum() != scoreChecksum || hitCombo > currentScore.maxCombo)
                {
                    Chat.ChatEngine.SendMessageRaw("#global", "sam sam sam i am hacking");
                    throw new Exception("The transformation matrices are falling apart!");
                }
            }

            double hpChange;
            int scorePoints = 0;

            #region Combo and HP Calculations
            // The bonus is (combo - 1) times (value / 25) times stars times the mod multiplier,
            // using the combo before this hit. The division is integer. Example: combo 11, a value
            // of 300, 4 stars and multiplier 1 give 10 * 12 * 4, which is 480.
            int hitPerfectionBonus = (int)(Math.Max(0, hitCombo - 1) *  //current combo multiplier
                ((int)value / 25 * BeatmapManager.Current.DifficultyStars * ModManager.ScoreMultiplier(currentScore.enabledMods)));

            switch (value)
            {
                // Miss HP penalties come from MapDifficultyRange using the map's drain setting and
                // three anchor values.
                case IncreaseScoreType.MissHpOnlyNoCombo:
                    hpChange = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, -4, -15, -28);
                    increaseCombo = false;
                    break;
                case IncreaseScoreType.MissHpOnly: //from sliders and stuff that don't revert combo but don't raise it either
                    hpChange = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, -4, -15, -28);
                    break;
                case IncreaseScoreType.Miss:
                    hpChange = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, -6, -25, -40);
                    currentScore.countMiss++;
                    break;
                case IncreaseScoreType.Ignore:
                    // Ignore changes nothing and returns before the checksum refresh.
                    return;
                case IncreaseScoreType.Hit50:
                    scorePoints = 50 + hitPerfectionBonus;
                    hpChange = NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit50Hp * 8, Hit50Hp, Hit50Hp));
                    currentScore.count50++;
                    break;
                case IncreaseScoreType.Hit100:
                    scorePoints = 100 + hitPerfectionBonus;
                    hpChange = NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit100Hp * 8, Hit100Hp, Hit100Hp));
                    currentScore.count100++;
                    break;
                case IncreaseScoreType.Hit300:
                    scorePoints = 300 + hitPerfectionBonus;
                    hpChange = NormalHealthMultiplier * (Hit300Hp);
                    currentScore.count300++;
                    break;
                // The m, k and g variants add a combo-end HP bonus of 6, 10 or 14, times
                // ComboHealthMultiplier. The k and g variants also count katu or geki.
                case IncreaseScoreType.Hit50m:
                    scorePoints = 50 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboMuHp + NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit50Hp * 8, Hit50Hp, Hit50Hp));
                    currentScore.count50++;
                    break;
                case IncreaseScoreType.Hit100m:
                    scorePoints = 100 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboMuHp + NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit100Hp * 8, Hit100Hp, Hit100Hp));
                    currentScore.count100++;
                    break;
                case IncreaseScoreType.Hit300m:
                    scorePoints = 300 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboMuHp + NormalHealthMultiplier * (Hit300Hp);
                    currentScore.count300++;
                    break;
                case IncreaseScoreType.Hit50k:
                    scorePoints = 50 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboKatuHp + NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit50Hp * 8, Hit50Hp, Hit50Hp));
                    currentScore.count50++;
                    currentScore.countKatu++;
                    break;
                case IncreaseScoreType.Hit100k:
                    scorePoints = 100 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboKatuHp + NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit100Hp * 8, Hit100Hp, Hit100Hp));
                    currentScore.count100++;
                    currentScore.countKatu++;
                    break;
                case IncreaseScoreType.Hit300k:
                    scorePoints = 300 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboKatuHp + NormalHealthMultiplier * (Hit300Hp);
                    currentScore.count300++;
                    currentScore.countKatu++;
                    break;
                case IncreaseScoreType.Hit50g:
                    scorePoints = 50 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboGekiHp + NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit50Hp * 8, Hit50Hp, Hit50Hp));
                    currentScore.count50++;
                    currentScore.countGeki++;
                    break;
                case IncreaseScoreType.Hit100g:
                    scorePoints = 100 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboGekiHp + NormalHealthMultiplier * (BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, Hit100Hp * 8, Hit100Hp, Hit100Hp));
                    currentScore.count100++;
                    currentScore.countGeki++;
                    break;
                case IncreaseScoreType.Hit300g:
                    scorePoints = 300 + hitPerfectionBonus;
                    hpChange = ComboHealthMultiplier * ComboGekiHp + NormalHealthMultiplier * (Hit300Hp);
                    currentScore.count300++;
                    currentScore.countGeki++;
                    break;
                case IncreaseScoreType.SliderTick:
                    scorePoints = 10;
                    hpChange = NormalHealthMultiplier * (SliderTickHp);
                    break;
                case IncreaseScoreType.SliderRepeat:
                    scorePoints = 30;
                    hpChange = NormalHealthMultiplier * (SliderRepeatHp);
                    break;
                // Spinner judgements never change the combo.
                case IncreaseScoreType.SpinnerSpin:
                    scorePoints = 0;
                    hpChange = NormalHealthMultiplier * 1.7;
                    increaseCombo = false;
                    break;
                case IncreaseScoreType.SpinnerSpinPoints:
                    scorePoints = 100;
                    hpChange = NormalHealthMultiplier * (1.7);
                    increaseCombo = false;
                    break;
                case IncreaseScoreType.SpinnerBonus:
                    scorePoints = 1100;
                    hpChange = NormalHealthMultiplier * (2);
                    increaseCombo = false;
                    break;
                default:
                    throw new Exception("hmm should i be here?");
            }

            // A positive numeric value raises the combo and maxCombo; a zero or negative one
            // resets it to zero.
            if (increaseCombo)
            {
                if ((int)value > 0)
                    currentScore.maxCombo = Math.Max(currentScore.maxCombo, ++hitCombo);
                else
                    hitCombo = 0;
            }
            #endregion

            #region Display
            // Any HP gain pulses the ki icon. Above 180 it also spawns a fading ghost of it.
            if (hpChange > 0)
            {
                s_scoreKi.Transformations.RemoveAll(delegate (Transformation t) { return (t.Type & TransformationType.Scale) > 0; });
                s_scoreKi.Transformations.Add(new Transformation(TransformationType.Scale, 1.2f, 0.8f, GameBase.Time, GameBase.Time + 150));

                if (currentHp > 180)
                {
                    pSprite s3 = new pSprite(kiNormal, FieldTypes.WindowScaleOnly, OriginTypes.Centre, ClockTypes.Game, s_scoreKi.CurrentPosition, 1, false, Color.White, null);
                    Transformation s3a = new Transformation(TransformationType.Scale, 1f, 1.6f, GameBase.Time, GameBase.Time + 120);
                    s3a.Type |= TransformationType.Fade;
                    s3a.StartAlpha = 1;
                    s3a.EndAlpha = 0;
                    s3a.Easing = EasingTypes.In;
                    s3.Transformations.Add(s3a);
                    spriteManager.Add(s3);
                }
            }
            #endregion

            // HP is clamped to 0..200, while the uncapped total keeps the full change. The
            // checksum is retaken last, so it covers the new score and combo.
            currentHp = Math.Max(0, Math.Min(currentHp + hpChange, HpBarMaximum));
            currentHpUncapped += hpChange;
            currentScore.totalScore += scorePoints;
            scoreChecksum = CalcScoreChecksum();
        }

        /// <summary>
        /// Simulates a perfect play with the current drain rate and multipliers. It retunes them
        /// and repeats until no threshold is crossed, then returns the rate. The thresholds come
        /// from the map's drain setting. As side effects, it writes totalHits, each object's MaxHp,
        /// and score and combo state.
        /// </summary>
        internal double CalculateHpDropRate()
        {
            double newHp;

            double hpDropRate = 0.05;
            double passingHpCrush = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, 195, 160, 60);
            double extremeHpCrush = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, 198, 170, 80);
            double nofailHpCrush = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, 198, 180, 80);
            double noMissExtremeHpCrush = BeatmapManager.MapDifficultyRange(BeatmapManager.Current.DifficultyHpDrainRate, 8, 4, 0);

            double lowestHp;
            bool unstable;
            do
            {
                totalHits = 0;
                currentHp = HpBarMaximum;
                currentHpUncapped = HpBarMaximum;
                lowestHp = currentHp;
                // The first gap is measured from the first object's approach start.
                int lastTime = HitObjectManager.hitObjects[0].StartTime - HitObjectManager.PreEmpt;
                unstable = false;
                int perfects = 0;
                for (int i = 0; i < HitObjectManager.hitObjects.Count; i++)
                {
                    HitObject h = HitObjectManager.hitObjects[i];

                    // The first break lying wholly between the previous object's end and this
                    // object's start is excluded from the drain.
                    Event e = eventManager.events.Find(
                    delegate(Event tmp) 
                    { 
                        return tmp.Type == EventTypes.Break && tmp.StartTime >= lastTime && !(tmp.EndTime > h.StartTime); 
                    });
                    int length = 0;
                    if (e != null) length = e.Length;

                    // Example: with a rate of 0.05 and a 2000 ms gap without a break, 100 HP is
                    // drained.
                    currentHp -= hpDropRate * (h.StartTime - lastTime - length);
                    currentHpUncapped -= hpDropRate * (h.StartTime - lastTime - length);

                    lastTime = h.EndTime;
                    if (currentHp < lowestHp) lowestHp = currentHp;
                    // If HP before a note falls to passingHpCrush or below, the rate is cut by 4%
                    // and the simulation restarts.
                    if (currentHp <= passingHpCrush)
                    {
                        unstable = true;
                        hpDropRate *= 0.96;
                        break;
                    }
                    currentHp -= hpDropRate * (h.EndTime - h.StartTime); //HP drop while playing the note

                    #region "Standing really still" dropping checks
                    // The last object of each combo, where the next object starts a new combo or
                    // there is none, earns the geki judgement. Once HP there has been below
                    // extremeHpCrush more than twice, the multipliers are raised and the
                    // simulation restarts.
                    if (i == HitObjectManager.hitObjects.Count - 1 || (HitObjectManager.hitObjects[i + 1].Type & HitObjectType.NewCombo) > 0)
                    {
                        IncreaseScoreHit(IncreaseScoreType.Hit300g);
                        if (currentHp < extremeHpCrush && ++perfects > 2)
                        {
                            ComboHealthMultiplier *= 1.07;
                            NormalHealthMultiplier *= 1.03;
                            unstable = true;
                            break;
                        }
                    }
                    else
                    {
                        IncreaseScoreHit(IncreaseScoreType.Hit300);
                    }
                    totalHits++;

                    if ((h.Type & HitObjectType.Slider) > 0)
                    {
                        Slider s = ((Slider)h);
                        // A slider scores its repeats plus one as SliderRepeat, and its remaining
                        // scoring points as SliderTick. All of them count toward totalHits.
                        int totalRepeats = s.sliderRepeatPoints.Count + 1;
                        int fakeRepeats = s.sliderScoreTimingPoints.Count - s.sliderRepeatPoints.Count - 1;
                        totalHits += totalRepeats + fakeRepeats;

                        for (int k = 0; k < totalRepeats; k++)
                            IncreaseScoreHit(IncreaseScoreType.SliderRepeat);
                        for (int l = 0; l < fakeRepeats; l++)
                            IncreaseScoreHit(IncreaseScoreType.SliderTick);
                    }
                    else if ((h.Type & HitObjectType.Spinner) > 0)
                    {
                        Spinner s = ((Spinner)h);
                        for (int j = 0; j < s.rotationRequirement; j++)
                            IncreaseScoreHit(IncreaseScoreType.SpinnerSpinPoints);
                    }
                    #endregion

                    // Fast-forwarding and the HP graph read this simulated HP.
                    h.MaxHp = currentHp;
                }

                // Ending below nofailHpCrush slows the drain by 6% and raises both multipliers by
                // 1%.
                if (!unstable && currentHp < nofailHpCrush)
                {
                    unstable = true;
                    hpDropRate *= 0.94;
                    ComboHealthMultiplier *= 1.01;
                    NormalHealthMultiplier *= 1.01;
                }

                // This is the average uncapped HP surplus per object. Below noMissExtremeHpCrush
                // it slows the drain and raises the multipliers.
                newHp = (currentHpUncapped - HpBarMaximum) / HitObjectManager.hitObjects.Count;
                if (!unstable && newHp < noMissExtremeHpCrush)
                {
                    unstable = true;
                    hpDropRate *= 0.96;
                    ComboHealthMultiplier *= 1.02;
                    NormalHealthMultiplier *= 1.01;
                }

            } while (unstable);

            return hpDropRate;
        }
        /// <summary>
        /// The layout must match Elements: a 16-byte Vector4 position at offset 0, then a 12-byte
        /// Vector3 at offset 16. SetData copies the fields in this order.
        /// </summary>
        struct customvertex
        {
            Vector4 position;
            Vector3 texturepos;

            internal customvertex(Vector4 position, Vector3 texturepos)
            {
                this.position = position;
                this.texturepos = texturepos;
            }

            internal static VertexElement[] Elements =
            {
                new VertexElement(0, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 0),
                new VertexElement(0, 16, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
            };
            /// <summary>
            /// 16 + 12 bytes, used as the stride and to size the buffer.
            /// </summary>
            internal static int SizeInBytes = 28;
        }
    }
}
