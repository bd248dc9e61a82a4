/*
 * Builds and runs the main menu screen: a pulsing logo, four mode buttons, status text, a row of
 * music controls and a rotating background song with a sliding "now playing" banner. Initialize
 * creates every sprite and subscribes to GameBase's static input and fade events, and Dispose
 * unsubscribes them again. The first song starts only after the first Draw has run, because Draw
 * sets `started` to 1 and the next Update then picks a song. Each song change goes through
 * ChooseRandomSong. That method reads and writes BeatmapManager.Current and the two checksum
 * stacks that previous/next use to move back and forth. Update keeps the music going by picking a
 * new random song whenever audio stops, unless the user stopped or paused it on purpose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.Gameplay_Elements;
using osu.Graphics;

namespace osu.Game_Modes
{
    class Menu : DrawableGameComponent
    {
        private readonly GameBase main;
        /// <summary>
        /// Loads textures from the embedded Resource1 resources rather than from files; Dispose
        /// unloads it.
        /// </summary>
        private ContentManager content;
        /// <summary>
        /// s_Osu is the clickable logo; s_Osu2 is a second copy drawn just above it, tinted black,
        /// used as a fading beat flash.
        /// </summary>
        private pSprite s_Osu, s_Osu2;
        private pSprite s_Exit, s_Edit, s_Options, s_Play;
        private pSprite s_MenuBackground;
        private SpriteManager spriteManager;
        /// <summary>
        /// generalText and loginText are white text; the "2" sprites hold the same text in black,
        /// one pixel lower and to the right, and are drawn underneath as drop shadows.
        /// </summary>
        private pSprite generalText;
        private pSprite loginText;
        private pSprite generalText2;
        private pSprite loginText2;
        /// <summary>
        /// 0 until the first Draw, 1 after it, 2 once Update has started the first song; this makes
        /// the first song wait until something has been drawn.
        /// </summary>
        private int started;
        /// <summary>
        /// Music volume at the time the menu was set up, restored in Dispose so Up/Down adjustments
        /// made here do not outlast the menu.
        /// </summary>
        private int initialAudioVolume;
        /// <summary>
        /// True when the user stopped or paused playback; while it is true, Update does not start
        /// another song automatically.
        /// </summary>
        private bool manualPause;

        /// <summary>
        /// Static, so the login prompt in GameBase_FadeInComplete appears at most once per process,
        /// not every time a Menu is created.
        /// </summary>
        private static bool firstLoad = true;

        private Color pink = new Color(255,173, 188);

        private pSprite avatar;

        /// <summary>
        /// Checksums of beatmaps played before the current one; p_prev pops from here and p_next
        /// pushes here.
        /// </summary>
        Stack<string> playHistory = new Stack<string>();
        /// <summary>
        /// Checksums skipped over by p_prev, replayed in reverse order by p_next before any new
        /// random song is chosen.
        /// </summary>
        Stack<string> playFuture = new Stack<string>();

        internal Menu(Game game)
            : base(game)
        {
            main = (GameBase)game;
            content = new ResourceContentManager(GameBase.Instance.Services, Resource1.ResourceManager);
        }

        public override void Initialize()
        {
            base.Initialize();
            // Captured before any key handler can change it.
            initialAudioVolume = AudioEngine.VolumeMusicRaw;

            // These are static events, so the handlers keep this instance reachable until Dispose
            // removes them.
            GameBase.OnKeyPressed += Game1_OnKeyPressed;
            GameBase.OnKeyRepeat += GameBase_OnKeyRepeat;
            GameBase.OnClick += Game1_OnClick;

            spriteManager = new SpriteManager();

            s_Osu = new pSprite(content.Load<Texture2D>("menu-osu"), FieldTypes.Window,
                                OriginTypes.Centre,
                                ClockTypes.Game,
                                new Vector2(180, 200),
                                0.9f, true, Color.White);
            // Clicking the logo does the same as the Play button.
            s_Osu.OnClick += s_Play_OnClick;
            s_Osu.HoverEffect = new Transformation();
            // The logo uses a round hit area of radius 300 rather than its rectangle.
            s_Osu.Circular = true;
            s_Osu.Radius= 300;
            s_Osu.IsClickable=true;
            spriteManager.Add(s_Osu);

            s_Play = new pSprite(content.Load<Texture2D>("menu-button-play"),
                                   FieldTypes.Window,
                                    OriginTypes.TopLeft,
                                    ClockTypes.Game,
                                    new Vector2(100, 75),
                                    0.8f, true, Color.White);
            s_Play.IsClickable = true;
            {
                // Each mode button shares this hover pattern: over 200 ms it slides 20 px right
                // and blends from white to pink.
                Transformation t = new Transformation(s_Play.CurrentPosition, s_Play.CurrentPosition + new Vector2(20,0), 0, 200);
                t.Easing = EasingTypes.In;
                t.Type |= TransformationType.Colour;
                t.StartColour = Color.White;
                t.EndColour = pink;
                s_Play.HoverEffect = t;
            }
            s_Play.OnClick += s_Play_OnClick;
            spriteManager.Add(s_Play);


            s_Edit = new pSprite(content.Load<Texture2D>("menu-button-edit"),
                                    FieldTypes.Window,
                                    OriginTypes.TopLeft,
                                    ClockTypes.Game,
                                    new Vector2(120, 140),
                                    0.8f, true, Color.White);
            s_Edit.IsClickable=true;
            {
                Transformation t = new Transformation(s_Edit.CurrentPosition, s_Edit.CurrentPosition + new Vector2(20, 0), 0, 200);
                t.Easing = EasingTypes.In;
                t.Type |= TransformationType.Colour;
                t.StartColour = Color.White;
                t.EndColour = pink;
                s_Edit.HoverEffect = t;
            }
            s_Edit.OnClick += s_Edit_OnClick;
            spriteManager.Add(s_Edit);

            s_Options = new pSprite(content.Load<Texture2D>("menu-button-options"),
                                       FieldTypes.Window,
                                        OriginTypes.TopLeft,
                                        ClockTypes.Game,
                                        new Vector2(110, 205),
                                        0.8f, true, Color.White);
            s_Options.IsClickable = true;
            {
                Transformation t = new Transformation(s_Options.CurrentPosition, s_Options.CurrentPosition + new Vector2(20, 0), 0, 200);
                t.Easing = EasingTypes.In;
                t.Type |= TransformationType.Colour;
                t.StartColour = Color.White;
                t.EndColour = pink;
                s_Options.HoverEffect = t;
            }
            s_Options.OnClick += s_Options_OnClick;
            spriteManager.Add(s_Options);


            s_Exit = new pSprite(content.Load<Texture2D>("menu-button-exit"),
                                    FieldTypes.Window,
                                    OriginTypes.TopLeft,
                                    ClockTypes.Game,
                                    new Vector2(90, 270),
                                    0.8f, true, Color.White);
            s_Exit.IsClickable = true;
            {
                Transformation t = new Transformation(s_Exit.CurrentPosition, s_Exit.CurrentPosition + new Vector2(20, 0), 0, 200);
                t.Easing = EasingTypes.In;
                t.Type |= TransformationType.Colour;
                t.StartColour = Color.White;
                t.EndColour = pink;

                s_Exit.HoverEffect = t;
            }
            s_Exit.OnClick += s_Exit_OnClick;
            spriteManager.Add(s_Exit);


            // Same texture and position as s_Osu, but at depth 0.92 against 0.9, so it is drawn on
            // top; Draw sets its colour and scale every frame.
            s_Osu2 = new pSprite(content.Load<Texture2D>("menu-osu"), FieldTypes.Window,
                                OriginTypes.Centre,
                                ClockTypes.Game,
                                new Vector2(180, 200),
                                0.92f, true, Color.White);

            // Depth 0 keeps the background behind every other sprite, which sit between 0.1 and
            // 0.94.
            s_MenuBackground = new pSprite(content.Load<Texture2D>("menu-background"), FieldTypes.Window,
                                OriginTypes.Centre,
                                ClockTypes.Game,
                                new Vector2(320, 240),
                                0f, true, Color.White);
            spriteManager.Add(s_MenuBackground);

            pSprite copyright = new pSprite(content.Load<Texture2D>("menu-copyright"),
                                    FieldTypes.Window,
                                    OriginTypes.TopLeft,
                                    ClockTypes.Game,
                                    new Vector2(130, 380),
                                    0.1f, true, Color.White);
            copyright.IsClickable = true;
            copyright.HoverEffect = new Transformation(Color.White, Color.LightSteelBlue, 0, 200);
            copyright.OnClick += copyright_OnClick;
            spriteManager.Add(copyright);

            spriteManager.Add(s_Osu2);

            // Shadow copy of generalText: offset by (1,1), black, and one depth step lower so it
            // sits behind the white text.
            generalText2 = new pSprite(GameBase.SmallFont, "",
                                FieldTypes.Window,
                                OriginTypes.TopLeft,
                                ClockTypes.Game,
                                new Vector2(241, 1),
                                0.93f,
                                true,
                                Color.Black);
            generalText2.CurrentScale = 0.8f;
            spriteManager.Add(generalText2);


            generalText = new pSprite(GameBase.SmallFont, "",
                                FieldTypes.Window,
                                OriginTypes.TopLeft,
                                ClockTypes.Game,
                                new Vector2(240, 0),
                                0.94f,
                                true,
                                Color.White);
            generalText.CurrentScale = 0.8f;
            spriteManager.Add(generalText);

            // Must run after both generalText sprites exist, since it writes to both.
            UpdateGeneral();

            // Shadow for loginText; Draw copies loginText's current text into it every frame.
            loginText2 = new pSprite(GameBase.SmallFont, "",
                                FieldTypes.Window,
                                OriginTypes.TopLeft,
                                ClockTypes.Game,
                                new Vector2(64, 1),
                                0.93f,
                                true,
                                Color.Black);
            loginText2.CurrentScale = 0.8f;
            spriteManager.Add(loginText2);

            loginText = new pSprite(GameBase.SmallFont, "",
                                FieldTypes.Window,
                                OriginTypes.TopLeft,
                                ClockTypes.Game,
                                new Vector2(64, 0),
                                0.94f,
                                true,
                                Color.White);
            loginText.CurrentScale = 0.8f;
            spriteManager.Add(loginText);
            // Clicking the login text opens the login entry, like the first-run prompt does.
            loginText.OnClick += loginText_OnClick;
            loginText.IsClickable = true;


            // Both effects are shared by all five music buttons below. Hovering scales from 1 to
            // 1.4 over 100 ms; clicking starts from 1.1 instead.
            Transformation bounceEffect = new Transformation(TransformationType.Scale, 1f, 1.4f, 0, 100);
            bounceEffect.Easing = EasingTypes.In;
            Transformation bounceEffectClick = new Transformation(TransformationType.Scale, 1.1f, 1.4f, 0, 100);
            bounceEffectClick.Easing = EasingTypes.In;


            pSprite p;
            // The media buttons go into the chat engine's sprite manager, not this menu's, and
            // carry the tag "b". ChooseRandomSong finds them by that tag to slide them.
            p = new pSprite(content.Load<Texture2D>("editor-button-ff"),
            FieldTypes.Window,
            OriginTypes.Centre,
            ClockTypes.Game,
            new Vector2(540, 15), 0.9f, true, Color.White, "b");
            p.IsClickable = true;
            p.ClickEffect = bounceEffectClick;
            p.HoverEffect = bounceEffect;
            p.CatchUniversal = true;
            // Rotating the fast-forward texture by pi turns it round to serve as the "previous"
            // button.
            p.CurrentRotation = (float)Math.PI;

            p.OnClick += p_prev;
            Chat.ChatEngine.spriteManager.Add(p);

            p = new pSprite(content.Load<Texture2D>("editor-button-play"),
            FieldTypes.Window,
            OriginTypes.Centre,
            ClockTypes.Game,
            new Vector2(560, 15), 0.9f, true, Color.White, "b");
            p.IsClickable = true;
            p.ClickEffect = bounceEffectClick;
            p.HoverEffect = bounceEffect;
            p.CatchUniversal = true;

            p.OnClick += p_play;
            Chat.ChatEngine.spriteManager.Add(p);

            p = new pSprite(content.Load<Texture2D>("editor-button-pause"),
            FieldTypes.Window,
            OriginTypes.Centre,
            ClockTypes.Game,
            new Vector2(580, 15), 0.9f, true, Color.White, "b");
            p.IsClickable = true;
            p.ClickEffect = bounceEffectClick;
            p.HoverEffect = bounceEffect;
            p.CatchUniversal = true;

            p.OnClick += p_pause;
            Chat.ChatEngine.spriteManager.Add(p);

            p = new pSprite(content.Load<Texture2D>("editor-button-stop"),
            FieldTypes.Window,
            OriginTypes.Centre,
            ClockTypes.Game,
            new Vector2(600, 15), 0.9f, true, Color.White, "b");
            p.IsClickable = true;
            p.ClickEffect = bounceEffectClick;
            p.HoverEffect = bounceEffect;
            p.CatchUniversal = true;

            p.OnClick += p_stop;
            Chat.ChatEngine.spriteManager.Add(p);

            p = new pSprite(content.Load<Texture2D>("editor-button-ff"),
            FieldTypes.Window,
            OriginTypes.Centre,
            ClockTypes.Game,
            new Vector2(620, 15), 0.9f, true, Color.White, "b");
            p.IsClickable = true;
            p.ClickEffect = bounceEffectClick;
            p.HoverEffect = bounceEffect;
            p.CatchUniversal = true;

            p.OnClick += p_next;
            Chat.ChatEngine.spriteManager.Add(p);

            
            // Writes the user's stats into loginText; the black shadow copy is synced from it in
            // Draw.
            ScoreManager.ShowStats(loginText, false);

            // Subscribed last, after the sprites the handler uses have been created.
            GameBase.FadeInComplete += GameBase_FadeInComplete;

            GameBase.LoadComplete();
        }

        private void copyright_OnClick(object sender, EventArgs e)
        {
            // Opens the site in the default handler only when no update is pending.
            if (!GameBase.UpdateAvailable)
                System.Diagnostics.Process.Start(@"http://game.example/");
        }

        /// <summary>
        /// Handles repeats of a held key as well as the first press. Up and Down change the volume
        /// by 5 and clamp it to 0–100, so 97 goes to 100 and 3 goes to 0. Left and Right behave
        /// like the previous and next buttons.
        /// </summary>
        void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            switch (k)
            {
                case Keys.Down:
                    AudioEngine.VolumeMusicRaw = Math.Max(0, AudioEngine.VolumeMusicRaw - 5);
                    AudioEngine.SetVolumeMusic(AudioEngine.VolumeMusicRaw);
                    break;
                case Keys.Up:
                    AudioEngine.VolumeMusicRaw = Math.Min(100, AudioEngine.VolumeMusicRaw + 5);
                    AudioEngine.SetVolumeMusic(AudioEngine.VolumeMusicRaw);
                    break;
                case Keys.Left:
                    p_prev(null, null);
                    break;
                case Keys.Right:
                    p_next(null, null);
                    break;
            }
        }

        /// <summary>
        /// Replays songs that p_prev stepped back over before falling back to a new random pick.
        /// With an empty future, ChooseRandomSong(true) picks a random song and itself pushes the
        /// current checksum onto playHistory. Either way it clears manualPause so auto-advance
        /// resumes.
        /// </summary>
        void p_next(object sender, EventArgs e)
        {
            if (playFuture.Count > 0)
            {
                // Only runs when playFuture is non-empty. Entries there come from a non-null
                // Current, so Current is set here.
                playHistory.Push(BeatmapManager.Current.BeatmapChecksum);
                BeatmapManager.Current = BeatmapManager.GetBeatmapByChecksum(playFuture.Pop());
                // force is false, so this only loads and announces the beatmap just set rather
                // than picking a random one.
                ChooseRandomSong(false, false);
            }
            else
                ChooseRandomSong(true, false);

            manualPause = false;
        }
        void p_stop(object sender, EventArgs e)
        {
            // Setting manualPause afterwards stops Update from treating the stopped state as the
            // end of a song.
            AudioEngine.Stop();
            manualPause = true;
        }

        void p_pause(object sender, EventArgs e)
        {
            // Takes the result of Pause as the new manualPause value, so whether auto-advance is
            // held off follows what Pause reports.
            manualPause = AudioEngine.Pause();
        }

        void p_play(object sender, EventArgs e)
        {
            // When paused, playback goes through Pause; otherwise the current beatmap's audio is
            // loaded again from the start, with no random pick because force is false.
            if (AudioEngine.Paused)
                AudioEngine.Pause();
            else
                ChooseRandomSong(false, false);

            manualPause = false;
        }

        /// <summary>
        /// Moves the current song onto playFuture and restores the last one from playHistory. With
        /// an empty history it reloads the current song instead. If Current is null,
        /// ChooseRandomSong picks at random because Current is null.
        /// </summary>
        void p_prev(object sender, EventArgs e)
        {
            if (playHistory.Count > 0)
            {
                playFuture.Push(BeatmapManager.Current.BeatmapChecksum);
                BeatmapManager.Current = BeatmapManager.GetBeatmapByChecksum(playHistory.Pop());
            }
            ChooseRandomSong(false, false);
            manualPause = false;
        }

        void GameBase_FadeInComplete(object sender, EventArgs e)
        {
            // Prompts for login only on the first fade-in of the process and only with no saved
            // username. It then refreshes the login and general text so they reflect the entry.
            if (firstLoad && ConfigManager.sUsername == "")
            {
                GameBase.ShowLoginEntry();
                ScoreManager.ShowStats(loginText, true);
                UpdateGeneral();
            }
            firstLoad = false;
        }

        /// <summary>
        /// force picks a new random beatmap even when one is current. previewPosition is passed
        /// straight to LoadAndPreviewMp3. After loading audio it replaces the "np" banner and
        /// slides the "b" buttons. Nothing happens at all when no beatmaps are available.
        /// </summary>
        void ChooseRandomSong(bool force, bool previewPosition)
        {
            if (BeatmapManager.BeatmapAvailable.Count > 0)
            {
                //choose a random beatmap if we are playing anew
                if ((BeatmapManager.Current == null) | force)
                {
                    Beatmap b = BeatmapManager.BeatmapAvailable[GameBase.random.Next(0, BeatmapManager.BeatmapAvailable.Count)];

                    int tries = 0;
                    //do not play the same beatmap twice in a row if there are more than one in the collection.
                    if (BeatmapManager.Current != null)
                    {
                        // Re-rolls while the pick shares the current title or has no audio. tries
                        // is tested before it is incremented, so the test succeeds on the 7th
                        // re-roll; that pick is kept even if it still matches.
                        while (b.SortTitle == BeatmapManager.Current.SortTitle || !b.AudioPresent)
                        {
                            b = BeatmapManager.BeatmapAvailable[GameBase.random.Next(0, BeatmapManager.BeatmapAvailable.Count)];
                            if (tries++ > 5) break;
                        }
                    }

                    // The outgoing song goes into the history, so p_prev can return to songs
                    // chosen at random.
                    if (BeatmapManager.Current != null)
                        playHistory.Push(BeatmapManager.Current.BeatmapChecksum);
                    BeatmapManager.Current = b;
                }

                AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, previewPosition);

                if (BeatmapManager.Current != null)
                {
                    // Removes the previous banner first, so quick song changes do not stack
                    // banners.
                    Chat.ChatEngine.spriteManager.RemoveTagged("np");

                    string nowPlaying = "\u266A " + BeatmapManager.Current.SortTitle;
                    pSprite p = new pSprite(GameBase.JapaneseFont, nowPlaying,
                        FieldTypes.Window,
                        OriginTypes.TopLeft,
                        ClockTypes.Game,
                        Vector2.Zero,
                        0.999f,
                        false,
                        Color.White,
                        "np");
                    // Shifts the banner left by 0.625 of the measured text width, so longer titles
                    // start further left. For text 200 px wide the offset is 125, so it moves from
                    // x=595 to x=505.
                    float textOffset = p.MeasureText().X * 0.625f;

                    pSprite p2 = new pSprite(content.Load<Texture2D>("menu-button-background"),
                        FieldTypes.Window,
                        OriginTypes.TopLeft,
                        ClockTypes.Game,
                        new Vector2(620, 0),
                        0.998f,
                        false,
                        new Color(0, 0, 0, 180),
                        "np");
                    p2.OriginPosition = new Vector2(24, 70);

                    // Fades in while moving 90 px left over the first second. t2 below is the
                    // reverse of t1, running from 6 to 8 seconds, so the banner is visible for
                    // about six seconds before it fades out.
                    Transformation t1 = new Transformation();


                    t1.Type = TransformationType.Movement | TransformationType.Fade;
                    t1.Easing = EasingTypes.In;
                    t1.StartAlpha = 0;
                    t1.EndAlpha = 1;
                    t1.StartPosition = new Vector2(720 - textOffset, 0);
                    t1.EndPosition = new Vector2(630 - textOffset, 0);
                    t1.Time1 = GameBase.Time;
                    t1.Time2 = GameBase.Time + 1000;

                    Transformation t2 = t1.CloneReverse();
                    t2.Time1 = GameBase.Time + 6000;
                    t2.Time2 = GameBase.Time + 8000;

                    p.Transformations.Add(t1);
                    p.Transformations.Add(t2);
                    // The same two Transformation objects are added to the text and to its dark
                    // backing plate, so both move and fade together.
                    p2.Transformations.Add(t1);
                    p2.Transformations.Add(t2);

                    Chat.ChatEngine.spriteManager.Add(p);
                    Chat.ChatEngine.spriteManager.Add(p2);

                    Vector2 diff = new Vector2(0, 20);

                    // Moves the media buttons 20 px down for 400 ms while the banner is shown, and
                    // back from 7.6 to 8 seconds as it fades. Clearing their old transformations
                    // and starting from CurrentPosition avoids jumps when songs change quickly.
                    // Aiming at StartPosition means repeated changes never add up to an extra
                    // offset.
                    foreach (pSprite b in Chat.ChatEngine.spriteManager.GetTagged("b"))
                    {
                        b.Transformations.Clear();
                        t1 = new Transformation(b.CurrentPosition, b.StartPosition + diff, GameBase.Time, GameBase.Time + 400);
                        t2 = t1.CloneReverse();
                        t2.EndPosition = b.StartPosition;
                        t2.Time1 = GameBase.Time + 7600;
                        t2.Time2 = GameBase.Time + 8000;
                        b.Transformations.Add(t1);
                        b.Transformations.Add(t2);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the login entry, then refreshes the stats and general text for whoever logs in.
        /// </summary>
        void loginText_OnClick(object sender, EventArgs e)
        {
            GameBase.ShowLoginEntry();

            ScoreManager.ShowStats(loginText, true);
            UpdateGeneral();
        }

        /// <summary>
        /// Shows the beatmap count with chat key hints once a username is set, or a login reminder
        /// without one. It writes the text to both the white sprite and its shadow.
        /// </summary>
        private void UpdateGeneral()
        {
            string text = "";
            if (ConfigManager.sUsername.Length > 0)
                text = string.Format("Beatmaps Available: {0}\nHit 'F8' open the chat console!\n'F9' to toggle extended chat mode!",
                    BeatmapManager.BeatmapAvailable.Count);
            else
                text = string.Format("Beatmaps Available: {0}\nPlease login to enable online facilities.",
                    BeatmapManager.BeatmapAvailable.Count);
            generalText.Text = text;
            generalText2.Text = text;
        }

        #region IDisposable Members

        /// <summary>
        /// Removing the static event handlers first stops GameBase from calling into this instance
        /// after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            GameBase.OnKeyPressed -= Game1_OnKeyPressed;
            GameBase.OnKeyRepeat -= GameBase_OnKeyRepeat;
            GameBase.FadeInComplete -= GameBase_FadeInComplete;
            GameBase.OnClick -= Game1_OnClick;

            // Puts back the raw volume captured in Initialize.
            AudioEngine.VolumeMusicRaw = initialAudioVolume;

            GameBase.spriteManagerOverlay.RemoveTagged("b");
            GameBase.spriteManagerOverlay.RemoveTagged("np");

            if (spriteManager != null)
                spriteManager.Dispose();

            content.Unload();

            base.Dispose(disposing);
        }
        #endregion

        #region Updating and Drawing

        public override void Draw(GameTime gameTime)
        {
            // Marks the first Draw; Update then starts the first song once.
            if (started == 0) started = 1;

            // loginText is written elsewhere by ScoreManager, so the shadow is refreshed every
            // frame to keep matching it.
            loginText2.Text = loginText.Text;

            // Falls back to a one-second cycle of the game clock when there is no beat timing to
            // follow.
            int beatProgress = gameTime.TotalGameTime.Milliseconds % 1000;
            int beatLength = 1000;

            // Follows the music's beat only when a beatmap is current, beat sync is on and
            // playback has passed the beat offset. While the logo is hovered, the modulo uses half
            // a beat, so the pulse runs twice as fast.
            if (BeatmapManager.Current != null && AudioEngine.beatSync && AudioEngine.Time - AudioEngine.beatOffset > 0)
            {
                beatProgress = (int)((AudioEngine.Time - AudioEngine.beatOffset) % (s_Osu.Hovering ? AudioEngine.beatLength / 2 : AudioEngine.beatLength));
                beatLength = (int)AudioEngine.beatLength;
            }


            // Adds a star only in the first 50 ms of each beat, which is a few frames per beat.
            // While hovering the limit is 2000. That is more than the 1000 ms fallback cycle, so
            // in that case a star is added on every drawn frame.
            if (beatProgress < (s_Osu.Hovering ? 2000 : 50))
            {
                // Each star appears at a random point on a 640x480 field. Over one second it
                // doubles in size, fades out and rotates between two random angles in the range -2
                // to 2 radians.
                pSprite p = new pSprite(GameBase.content.Load<Texture2D>("star2"), FieldTypes.Window,
                                        OriginTypes.Centre,
                                        ClockTypes.Game,
                                        new Vector2((float)GameBase.random.Next(0, 640), (float)GameBase.random.Next(0, 480)),
                                        0.2f, false, Color.White);
                p.CurrentScale = 0.8f;
                Transformation ps = new Transformation(TransformationType.Scale, 1, 2, GameBase.Time, GameBase.Time + 1000);
                ps.Type |= TransformationType.Fade | TransformationType.Rotation;
                ps.StartAlpha = 1;
                ps.EndAlpha = 0;
                ps.StartRotation = ((float)GameBase.random.NextDouble() * 4 - 2);
                ps.EndRotation = ((float)GameBase.random.NextDouble() * 4 - 2);
                ps.Easing = EasingTypes.In;
                p.Transformations.Add(ps);
                spriteManager.Add(p);
            }


            // Eases the logo's scale between 1.05 and 1 over the beat, or between 1.15 and 1.1
            // while hovered.
            s_Osu.CurrentScale = SpriteManager.easeInVal(beatProgress, s_Osu.Hovering ? 1.15F : 1.05f, s_Osu.Hovering ? 1.1f : 1f, beatLength);
            // The overlay's alpha follows the beat, easing between 0.7 × 255 (178 after the byte
            // cast) and 0. The black copy therefore darkens on the beat and then clears.
            s_Osu2.CurrentColour = new Color(0, 0, 0, (byte)(255 * SpriteManager.easeInVal(beatProgress, 0.7f, 0f, beatLength)));
            s_Osu2.CurrentScale = SpriteManager.easeInVal(beatProgress, s_Osu.Hovering ? 1.15F : 1.05f, s_Osu.Hovering ? 1.16f : 1.06f, beatLength);

            spriteManager.Draw();
            base.Draw(gameTime);
        }

        public override void Update(GameTime gameTime)
        {
            // Runs once, after the first Draw. It passes previewPosition true for the very first
            // song.
            if (started == 1)
            {
                ChooseRandomSong(false, true);
                started = 2;
            }

            // Auto-advance: a stopped song is followed by a new random one. This is skipped if the
            // user stopped or paused it, if there are no beatmaps, or while a screen fade is
            // running.
            if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped && !manualPause && 
                BeatmapManager.BeatmapAvailable.Count > 0 &&
                GameBase.FadeState == GameBase.FadeStates.Idle)
            {
                ChooseRandomSong(true, false);
            }

            // Follows ScoreManager's current avatar sprite: it swaps the old one out of this
            // menu's sprite manager and places the new one at the top-left corner.
            if (avatar != ScoreManager.AvatarSprite)
            {
                spriteManager.Remove(avatar);
                avatar = ScoreManager.AvatarSprite;

                if (avatar != null)
                {
                    avatar.CurrentPosition = Vector2.Zero;
                    spriteManager.Add(avatar);
                }
            }
            base.Update(gameTime);
        }

        #endregion

        #region Responders

        /// <summary>
        /// Sets continuePlayback before switching, for the Play, Edit and Options buttons. Exit
        /// does not set it.
        /// </summary>
        private void s_Play_OnClick(object sender, EventArgs e)
        {
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.SelectPlay);
        }

        private void s_Edit_OnClick(object sender, EventArgs e)
        {
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.SelectEdit);
        }

        private void s_Options_OnClick(object sender, EventArgs e)
        {
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.Options);
        }

        private void s_Exit_OnClick(object sender, EventArgs e)
        {
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.Quit);
        }

        private void Game1_OnClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Keyboard shortcuts: P and E open the play and edit selection, R forces a new random
        /// song, and Q or Escape quits. Each key is tested separately.
        /// </summary>
        private void Game1_OnKeyPressed(object sender, Keys k)
        {
            if (k == (Keys.P))
                main.ChangeMode(GameStates.SelectPlay);
            if (k == Keys.E)
                main.ChangeMode(GameStates.SelectEdit);
            if (k == Keys.R)
            {
                ChooseRandomSong(true, false);
            }
            if ((k == (Keys.Q)) || (k == (Keys.Escape)))
                main.ChangeMode(GameStates.Quit);
        }

        #endregion
    }
}
