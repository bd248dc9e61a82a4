/*
 * Runs the main menu game mode. It builds the clickable menu sprites and a row of music buttons,
 * plays random beatmap audio with back and forward browsing kept in two checksum stacks, and
 * pulses the logo and spawns stars in time with the beat. Initialize subscribes to key and fade
 * events. The first Draw sets started to 1, the next Update chooses the first song and sets it to
 * 2, and later Updates move to another song when audio stops unless the user paused or stopped it.
 * Dispose removes the key handlers and puts back the music volume saved in Initialize.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.GameModes;
using System.Diagnostics;
using osu.Graphics.Sprites;
using Microsoft.Xna.Framework.Graphics;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Scoring;
using osu.Online;
using osu.Configuration;
using System.Collections.Generic;

namespace osu.GameModes
{
    class Menu : DrawableGameComponent
    {
        GameBase main;

        pSprite s_Osu;
        /// <summary>
        /// Second copy of the logo at depth 0.92, just above s_Osu; it is not clickable, and Draw
        /// tints it black with a beat-driven alpha and a slightly larger scale.
        /// </summary>
        pSprite s_Osu2;

        pSprite s_Play;
        pSprite s_Exit;
        pSprite s_Edit;
        pSprite s_Options;

        /// <summary>
        /// End colour of the hover effect on the Play, Edit, Options and Exit buttons.
        /// </summary>
        Microsoft.Xna.Framework.Graphics.Color pink = new Microsoft.Xna.Framework.Graphics.Color(255, 173, 188);

        pSprite s_MenuBackground;

        pSprite avatar;

        /// <summary>
        /// Music volume captured in Initialize; the Up and Down keys change the volume and Dispose
        /// writes this value back.
        /// </summary>
        int initialAudioVolume;

        /// <summary>
        /// Static, so it is shared by every Menu instance; only the first fade-in can open the
        /// login prompt.
        /// </summary>
        internal static bool firstLoad = true;

        Microsoft.Xna.Framework.Content.ContentManager content;

        SpriteManager spriteManager;

        /// <summary>
        /// The "2" sprites are black copies one pixel lower (and one pixel right for generalText2)
        /// at depth 0.93, under the white texts at 0.94, which gives a drop shadow; each pair must
        /// hold the same text.
        /// </summary>
        pSprite generalText;
        pSprite generalText2;
        pSprite loginText;
        pSprite loginText2;

        /// <summary>
        /// Set when the user stops or pauses the music; while true, Update does not move to another
        /// song when audio is stopped.
        /// </summary>
        bool manualPause;

        /// <summary>
        /// 0 before the first Draw, 1 after it, and 2 once Update has chosen the first song, so the
        /// first song is only loaded after a frame has been drawn.
        /// </summary>
        int started;

        /// <summary>
        /// Beatmap checksums: p_prev moves the current one onto playFuture and pops playHistory,
        /// p_next does the opposite, and a random choice pushes the outgoing beatmap onto
        /// playHistory.
        /// </summary>
        Stack<string> playHistory = new Stack<string>();
        Stack<string> playFuture = new Stack<string>();

        internal Menu(Game game)
            : base(game)
        {
            main = (GameBase)game;
            // Textures come from the embedded resource manager; Dispose unloads them.
            content = new Microsoft.Xna.Framework.Content.ResourceContentManager(GameBase.Instance.Services, osu.Resource1.ResourceManager);
        }

        public override void Initialize()
        {
            base.Initialize();

            initialAudioVolume = AudioEngine.VolumeMusicRaw;

            // Dispose removes these with new delegates for the same methods on this instance,
            // which compare equal, so the handlers really are detached.
            GameBase.OnKeyPressed += new GameBase.KeyEventHandler(Game1_OnKeyPressed);
            GameBase.OnKeyRepeat += new GameBase.RepeatKeyEventHandler(GameBase_OnKeyRepeat);

            spriteManager = new SpriteManager();

            // Clicking the logo does the same as the Play button.
            s_Osu = new pSprite(content.Load<Texture2D>(@"menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(180, 200), 0.9f, true, Color.White);
            s_Osu.OnClick += s_Play_OnClick;
            s_Osu.HoverEffect = new Transformation();
            s_Osu.Circular = true;
            s_Osu.Radius = 300;
            s_Osu.IsClickable = true;
            spriteManager.Add(s_Osu);

            s_Play = new pSprite(content.Load<Texture2D>(@"menu-button-play"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(100, 75), 0.8f, true, Color.White);
            s_Play.IsClickable = true;

            // Hovering slides the button 20 px right over 200 ms while its colour goes from white
            // to pink; Edit, Options and Exit repeat this setup with their own positions.
            Transformation trans = new Transformation(s_Play.CurrentPosition, s_Play.CurrentPosition + new Vector2(20, 0), 0, 200);
            trans.Easing = EasingTypes.In;
            trans.Type |= TransformationType.Colour;
            trans.StartColour = Color.White;
            trans.EndColour = pink;
            s_Play.HoverEffect = trans;
            s_Play.OnClick += s_Play_OnClick;
            spriteManager.Add(s_Play);

            s_Edit = new pSprite(content.Load<Texture2D>(@"menu-button-edit"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(120, 140), 0.8f, true, Color.White);
            s_Edit.IsClickable = true;

            trans = new Transformation(s_Edit.CurrentPosition, s_Edit.CurrentPosition + new Vector2(20, 0), 0, 200);
            trans.Easing = EasingTypes.In;
            trans.Type |= TransformationType.Colour;
            trans.StartColour = Color.White;
            trans.EndColour = pink;
            s_Edit.HoverEffect = trans;
            s_Edit.OnClick += s_Edit_OnClick;
            spriteManager.Add(s_Edit);

            s_Options = new pSprite(content.Load<Texture2D>(@"menu-button-options"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(110, 205), 0.8f, true, Color.White);
            s_Options.IsClickable = true;

            trans = new Transformation(s_Options.CurrentPosition, s_Options.CurrentPosition + new Vector2(20, 0), 0, 200);
            trans.Easing = EasingTypes.In;
            trans.Type |= TransformationType.Colour;
            trans.StartColour = Color.White;
            trans.EndColour = pink;
            s_Options.HoverEffect = trans;
            s_Options.OnClick += s_Options_OnClick;
            spriteManager.Add(s_Options);

            s_Exit = new pSprite(content.Load<Texture2D>(@"menu-button-exit"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(90, 270), 0.8f, true, Color.White);
            s_Exit.IsClickable = true;

            trans = new Transformation(s_Exit.CurrentPosition, s_Exit.CurrentPosition + new Vector2(20, 0), 0, 200);
            trans.Easing = EasingTypes.In;
            trans.Type |= TransformationType.Colour;
            trans.StartColour = Color.White;
            trans.EndColour = pink;
            s_Exit.HoverEffect = trans;
            s_Exit.OnClick += s_Exit_OnClick;
            spriteManager.Add(s_Exit);

            s_Osu2 = new pSprite(content.Load<Texture2D>(@"menu-osu"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(180, 200), 0.92f, true, Color.White);

            s_MenuBackground = new pSprite(content.Load<Texture2D>(@"menu-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(320, 240), 0, true, Color.White);
            spriteManager.Add(s_MenuBackground);

            pSprite copyright = new pSprite(content.Load<Texture2D>(@"menu-copyright"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(130, 380), 0.1f, true, Color.White);
            copyright.IsClickable = true;
            copyright.HoverEffect = new Transformation(Color.White, Color.LightSteelBlue, 0, 200);
            copyright.OnClick += copyright_OnClick;
            spriteManager.Add(copyright);

            spriteManager.Add(s_Osu2);

            // UpdateGeneral is called only after both general text sprites exist, because it
            // writes to both.
            generalText2 = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(241, 1), 0.93f, true, Color.Black);
            generalText2.CurrentScale = 0.8f;
            spriteManager.Add(generalText2);
            generalText = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(240, 0), 0.94f, true, Color.White);
            generalText.CurrentScale = 0.8f;
            spriteManager.Add(generalText);
            UpdateGeneral();

            loginText2 = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(64, 1), 0.93f, true, Color.Black);
            loginText2.CurrentScale = 0.8f;
            spriteManager.Add(loginText2);
            loginText = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(64, 0), 0.94f, true, Color.White);
            loginText.CurrentScale = 0.8f;
            spriteManager.Add(loginText);
            loginText.OnClick += loginText_OnClick;
            loginText.IsClickable = true;

            // One hover and one click transformation object is shared by all five music buttons.
            Transformation hover = new Transformation(TransformationType.Scale, 1, 1.4f, 0, 100);
            hover.Easing = EasingTypes.In;

            Transformation click = new Transformation(TransformationType.Scale, 1.1f, 1.4f, 0, 100);
            click.Easing = EasingTypes.In;

            // The music buttons live in ChatEngine's sprite manager with tag "b", which is how
            // ChooseRandomSong finds and moves them; this first one reuses the fast-forward
            // texture turned by pi to act as "previous".
            pSprite button = new pSprite(content.Load<Texture2D>(@"editor-button-ff"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(540, 15), 0.9f, true, Color.White, "b");
            button.IsClickable = true;
            button.ClickEffect = click;
            button.HoverEffect = hover;
            button.CatchUniversal = true;
            button.CurrentRotation = MathHelper.Pi;
            button.OnClick += p_prev;
            ChatEngine.spriteManager.Add(button);

            button = new pSprite(content.Load<Texture2D>(@"editor-button-play"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(560, 15), 0.9f, true, Color.White, "b");
            button.IsClickable = true;
            button.ClickEffect = click;
            button.HoverEffect = hover;
            button.CatchUniversal = true;
            button.OnClick += p_play;
            ChatEngine.spriteManager.Add(button);

            button = new pSprite(content.Load<Texture2D>(@"editor-button-pause"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(580, 15), 0.9f, true, Color.White, "b");
            button.IsClickable = true;
            button.ClickEffect = click;
            button.HoverEffect = hover;
            button.CatchUniversal = true;
            button.OnClick += p_pause;
            ChatEngine.spriteManager.Add(button);

            button = new pSprite(content.Load<Texture2D>(@"editor-button-stop"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, 15), 0.9f, true, Color.White, "b");
            button.IsClickable = true;
            button.ClickEffect = click;
            button.HoverEffect = hover;
            button.CatchUniversal = true;
            button.OnClick += p_stop;
            ChatEngine.spriteManager.Add(button);

            button = new pSprite(content.Load<Texture2D>(@"editor-button-ff"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(620, 15), 0.9f, true, Color.White, "b");
            button.IsClickable = true;
            button.ClickEffect = click;
            button.HoverEffect = hover;
            button.CatchUniversal = true;
            button.OnClick += p_next;
            ChatEngine.spriteManager.Add(button);

            ScoreManager.ShowStats(loginText, false);

            // The handler removes itself after its first call.
            GameBase.FadeInComplete += new EventHandler(GameBase_FadeInComplete);
            // Called only after every sprite and handler above is in place.
            GameBase.LoadComplete();
        }

        void copyright_OnClick(object sender, EventArgs e)
        {
            // Opens the web page in the default handler only when no update is flagged.
            if (!GameBase.UpdateAvailable)
                Process.Start(@"http://game.example/");
        }

        /// <summary>
        /// Up and Down change the raw volume by 5, clamped to 0..100 (for example 98 + 5 gives 100,
        /// and 3 − 5 gives 0), then apply it. Left and Right act like the previous and next
        /// buttons. The first flag is not used.
        /// </summary>
        void GameBase_OnKeyRepeat(object sender, Microsoft.Xna.Framework.Input.Keys k, bool first)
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
        /// With entries in playFuture, the current beatmap goes onto playHistory and the popped one
        /// becomes current. The unforced ChooseRandomSong then just plays it. Otherwise a forced
        /// random choice is made, which pushes the outgoing beatmap onto playHistory itself.
        /// </summary>
        private void p_next(object sender, EventArgs e)
        {
            if (playFuture.Count > 0)
            {
                playHistory.Push(BeatmapManager.Current.BeatmapChecksum);
                BeatmapManager.Current = BeatmapManager.GetBeatmapByChecksum(playFuture.Pop());
                ChooseRandomSong(false, false);
            }
            else
                ChooseRandomSong(true, false);
            manualPause = false;
        }

        /// <summary>
        /// Setting manualPause keeps Update from starting a new song after the stop.
        /// </summary>
        private void p_stop(object sender, EventArgs e)
        {
            AudioEngine.Stop();
            manualPause = true;
        }

        private void p_pause(object sender, EventArgs e)
        {
            // manualPause takes whatever bool AudioEngine.Pause returns.
            manualPause = AudioEngine.Pause();
        }

        private void p_play(object sender, EventArgs e)
        {
            // When audio is paused, a second Pause call is used to leave that state; otherwise the
            // current beatmap's audio is loaded again through an unforced ChooseRandomSong.
            if (AudioEngine.Paused)
                AudioEngine.Pause();
            else
                ChooseRandomSong(false, false);
            manualPause = false;
        }

        /// <summary>
        /// With history, the current beatmap goes onto playFuture and the previous one becomes
        /// current. With empty history, the current song is simply loaded again.
        /// </summary>
        private void p_prev(object sender, EventArgs e)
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
            if (firstLoad)
            {
                // Only on the very first fade-in, and only with an empty stored username, is the
                // login entry opened and the stats and help text refreshed.
                if (ConfigManager.sUsername == "")
                {
                    GameBase.ShowLoginEntry();
                    ScoreManager.ShowStats(loginText, true);
                    UpdateGeneral();
                }
            }

            firstLoad = false;
            GameBase.FadeInComplete -= GameBase_FadeInComplete;
        }

        /// <summary>
        /// Picks a random beatmap when forced or when none is current, otherwise keeps Current. It
        /// then loads its audio, passing previewPosition through, and shows a "now playing" banner
        /// that fades in and later out, while the "b" buttons drop out of its way and come back.
        /// </summary>
        void ChooseRandomSong(bool force, bool previewPosition)
        {
            // With no beatmaps there is nothing to play, so nothing changes.
            if (BeatmapManager.BeatmapAvailable.Count == 0)
                return;

            if (BeatmapManager.Current == null || force)
            {
                Beatmap new_b = BeatmapManager.BeatmapAvailable[GameBase.random.Next(0, BeatmapManager.BeatmapAvailable.Count)];

                // Redraws while the title matches the current one or the pick has no audio. The
                // check runs after each redraw: backoff goes 0..5 without breaking and breaks at
                // 6, so at most seven redraws happen, and the last pick is kept even if it still
                // matches.
                int backoff = 0;

                //we must guarantee a new audio track (check title in case it's un-sung)
                if (BeatmapManager.Current != null)
                    while (new_b.SortTitle == BeatmapManager.Current.SortTitle || !new_b.AudioPresent)
                    {
                        new_b = BeatmapManager.BeatmapAvailable[GameBase.random.Next(0, BeatmapManager.BeatmapAvailable.Count)];
                        if (backoff++ > 5)
                            break;
                    }

                //if this is the first song, don't put it into the history (for back functionality)
                if (BeatmapManager.Current != null)
                    playHistory.Push(BeatmapManager.Current.BeatmapChecksum);

                BeatmapManager.Current = new_b;
            }

            AudioEngine.LoadAndPreviewMp3(BeatmapManager.Current.AudioFilename, previewPosition);
            if (BeatmapManager.Current != null)
            {
                // Removes the previous banner sprites before adding new ones.
                ChatEngine.spriteManager.RemoveTagged("np");
                string title = "♪ " + BeatmapManager.Current.SortTitle;
                pSprite nowPlaying = new pSprite(GameBase.JapaneseFont, title, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.999f, false, Color.White, "np");
                // The text slides left 90 px from 720 − offset to 630 − offset while fading in
                // over one second; the reversed copy fades it out between 6 and 8 seconds. For
                // example, a 160 px wide title gives offset 100, so it moves from 620 to 530.
                float offset = nowPlaying.MeasureText().X * 0.625f;

                Transformation t = new Transformation();
                t.Type = TransformationType.Fade | TransformationType.Movement;
                t.Easing = EasingTypes.In;
                t.StartAlpha = 0;
                t.EndAlpha = 1;
                t.StartPosition = new Vector2(720 - offset, 0);
                t.EndPosition = new Vector2(630 - offset, 0);
                t.Time1 = GameBase.Time;
                t.Time2 = GameBase.Time + 1000;

                Transformation t2 = t.CloneReverse();
                t2.Time1 = GameBase.Time + 6000;
                t2.Time2 = GameBase.Time + 8000;
                nowPlaying.Transformations.Add(t);
                nowPlaying.Transformations.Add(t2);
                ChatEngine.spriteManager.Add(nowPlaying);

                // Dark panel behind the title; it gets the same two transformation objects, so it
                // moves and fades together with the text.
                nowPlaying = new pSprite(content.Load<Texture2D>(@"menu-button-background"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(620, 0), 0.998f, false, new Color(0, 0, 0, 180), "np");
                nowPlaying.OriginPosition = new Vector2(24, 70);
                nowPlaying.Transformations.Add(t);
                nowPlaying.Transformations.Add(t2);
                ChatEngine.spriteManager.Add(nowPlaying);

                Vector2 moveHeight = new Vector2(0, 20);

                // Each button drops 20 px below its start position over 400 ms and returns to that
                // start between 7.6 and 8 seconds, which is just as the banner finishes fading.
                foreach (pSprite p in ChatEngine.spriteManager.GetTagged("b"))
                {
                    // Clearing first stops movements from earlier song changes from piling up.
                    p.Transformations.Clear();
                    t = new Transformation(p.CurrentPosition, p.StartPosition + moveHeight, GameBase.Time, GameBase.Time + 400);
                    t2 = t.CloneReverse();
                    t2.EndPosition = p.StartPosition;
                    t2.Time1 = GameBase.Time + 7600;
                    t2.Time2 = GameBase.Time + 8000;
                    p.Transformations.Add(t);
                    p.Transformations.Add(t2);

                }
            }
        }

        void loginText_OnClick(object sender, EventArgs e)
        {
            GameBase.ShowLoginEntry();
            ScoreManager.ShowStats(loginText, true);
            UpdateGeneral();
        }

        /// <summary>
        /// The text depends on whether a username is stored, and it is written to both the text and
        /// its shadow copy.
        /// </summary>
        private void UpdateGeneral()
        {
            string text;
            if (ConfigManager.sUsername.Length > 0)
                text = "Beatmaps Available: " + BeatmapManager.BeatmapAvailable.Count + "\nHit 'F8' open the chat console!\n'F9' to toggle extended chat mode!";
            else
                text = "Beatmaps Available: " + BeatmapManager.BeatmapAvailable.Count + "\nPlease login to enable online facilities.";

            generalText.Text = text;
            generalText2.Text = text;

        }

        protected override void Dispose(bool disposing)
        {
            GameBase.OnKeyPressed -= new GameBase.KeyEventHandler(Game1_OnKeyPressed);
            GameBase.OnKeyRepeat -= new GameBase.RepeatKeyEventHandler(GameBase_OnKeyRepeat);

            // Only VolumeMusicRaw is written back here; SetVolumeMusic is not called.
            AudioEngine.VolumeMusicRaw = initialAudioVolume;

            GameBase.spriteManagerOverlay.RemoveTagged("b");
            GameBase.spriteManagerOverlay.RemoveTagged("np");

            if (spriteManager != null)
                spriteManager.Dispose();

            // Releases the textures loaded through content after the sprite manager is disposed.
            content.Unload();
            base.Dispose(disposing);

        }


        public override void Draw(GameTime gameTime)
        {
            // Marks that a frame has been drawn, so the next Update picks the first song.
            if (started == 0)
                started = 1;

            // loginText can be changed outside this method, so its shadow is copied on every
            // frame.
            loginText2.Text = loginText.Text;

            // Without beat sync the phase is the millisecond within the current second, over a
            // 1000 ms period.
            int thisTime = gameTime.TotalGameTime.Milliseconds % 1000;
            int dm = 1000;

            // With beat sync after the offset, the phase is the time into the current beat, or
            // half beat while hovering. For example, beatLength 500 and 1730 ms past the offset
            // gives 230 either way. The period dm stays one full beat.
            if (BeatmapManager.Current != null && AudioEngine.beatSync
                && AudioEngine.Time - AudioEngine.beatOffset > 0)
            {
                thisTime = (int)((AudioEngine.Time - AudioEngine.beatOffset) % (s_Osu.Hovering ? (AudioEngine.beatLength / 2) : AudioEngine.beatLength));
                dm = (int)AudioEngine.beatLength;
            }

            // Without hover a star appears on every frame in the first 50 ms of a period, so
            // possibly several per beat. While hovering the limit is 2000, which every phase is
            // below when there is no beat sync and also whenever half a beat is under 2000 ms, so
            // a star then appears each frame.
            if (thisTime < (s_Osu.Hovering ? 2000 : 50))
            {
                pSprite star = new pSprite(content.Load<Texture2D>(@"star2"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(GameBase.random.Next(0, 640), GameBase.random.Next(0, 480)), 0.2f, false, Color.White);
                star.CurrentScale = 0.8f;
                
                // Each star doubles in scale, fades out and turns between two random angles in
                // −2..2 over one second.
                Transformation t = new Transformation(TransformationType.Scale, 1, 2, GameBase.Time, GameBase.Time + 1000);
                t.Type |= TransformationType.Fade | TransformationType.Rotation;
                t.StartAlpha = 1;
                t.EndAlpha = 0;
                t.StartRotation = (float)(GameBase.random.NextDouble() * 4 - 2);
                t.EndRotation = (float)(GameBase.random.NextDouble() * 4 - 2);
                t.Easing = EasingTypes.In;
                star.Transformations.Add(t);

                spriteManager.Add(star);
            }

            // The logo eases over dm from 1.05 to 1 (1.15 to 1.1 while hovering). The black
            // overlay's alpha goes from 0.7 × 255 to 0, and its scale stays 0.01 above the logo's
            // end value.
            s_Osu.CurrentScale = SpriteManager.easeInVal(thisTime, s_Osu.Hovering ? 1.15f : 1.05f, s_Osu.Hovering ? 1.1f : 1, dm);
            s_Osu2.CurrentColour = new Color(0, 0, 0, (byte)(255 * SpriteManager.easeInVal(thisTime, 0.7f, 0, dm)));
            s_Osu2.CurrentScale = SpriteManager.easeInVal(thisTime, s_Osu.Hovering ? 1.15f : 1.05f, s_Osu.Hovering ? 1.16f : 1.06f, dm);

            spriteManager.Draw();

            base.Draw(gameTime);
        }

        public override void Update(GameTime gameTime)
        {
            if (started == 1)
            {
                // The first song starts at the preview position; later automatic choices do not.
                ChooseRandomSong(false, true);
                started = 2;
            }
            
            // Moves on only when audio is stopped without a user stop or pause, beatmaps exist,
            // and no screen fade is running.
            if (AudioEngine.AudioState == AudioEngine.AudioStates.Stopped && !manualPause
                    && BeatmapManager.BeatmapAvailable.Count > 0
                && GameBase.FadeState == GameBase.FadeStates.Idle)
                ChooseRandomSong(true, false);

            // Swaps in a new avatar sprite whenever ScoreManager replaces it, placing it at the
            // top-left corner.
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

        void s_Play_OnClick(object sender, EventArgs e)
        {
            // Play, Edit and Options set continuePlayback before the mode change; Exit does not.
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.SelectPlay);
        }

        void s_Edit_OnClick(object sender, EventArgs e)
        {
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.SelectEdit);
        }

        void s_Options_OnClick(object sender, EventArgs e)
        {
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.Options);
        }

        void s_Exit_OnClick(object sender, EventArgs e)
        {
            AudioEngine.PlaySample(AudioEngine.s_MenuHit);
            main.ChangeMode(GameStates.Quit);
        }

        /// <summary>
        /// R forces a new random song. Q and Escape quit directly, without the hit sample that the
        /// Exit button plays.
        /// </summary>
        void Game1_OnKeyPressed(object sender, Keys k)
        {
            if (k == Keys.P) s_Play_OnClick(null, null);
            if (k == Keys.E) s_Edit_OnClick(null, null);
            if (k == Keys.R) ChooseRandomSong(true, false);
            if (k == Keys.O) s_Options_OnClick(null, null);
            if (k == Keys.Q || k == Keys.Escape) main.ChangeMode(GameStates.Quit);
        }
    }
}
