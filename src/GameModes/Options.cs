/*
 * Builds and runs the options screen, where the player sets resolution, detail toggles, login,
 * skin, volumes, audio offset and mouse speed. The constructor lays out every sprite in two
 * columns (x 160 and x 480), moving a running height value down each column. Toggle buttons flip
 * ConfigManager flags and recolour themselves. The five sliders are added to the game's component
 * list, and Update copies their values into AudioEngine and ConfigManager while no fade is
 * running. A skin change starts a countdown that switches to the Options mode again. Dispose
 * detaches the key handler and sliders and flags a changed offset.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using osu.Graphics.Sprites;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.UserInterface;
using osu.Configuration;
using osu.Audio;
using osu.Managers;

namespace osu.GameModes
{
    /// <summary>
    /// Its sprites are drawn through its own SpriteManager in Draw, while the sliders update as
    /// separate game components.
    /// </summary>
    class Options : DrawableGameComponent
    {
        /// <summary>
        /// Holds every sprite built in the constructor and is handed to each slider. Draw renders
        /// it and Dispose disposes it.
        /// </summary>
        SpriteManager spriteManager;

        /// <summary>
        /// Label on the login button. Its text is rewritten by updateAccount after construction and
        /// after each login prompt.
        /// </summary>
        pSprite account;

        /// <summary>
        /// The sliders are added to game.Components rather than owned by this screen, so Dispose
        /// must remove each one explicitly.
        /// </summary>
        pSliderBar masterVolume;
        pSliderBar musicVolume;
        pSliderBar effectVolume;
        pSliderBar audioOffset;
        pSliderBar mouseSpeed;

        /// <summary>
        /// Offset at the moment the screen opened. Dispose compares it with the final value to
        /// decide whether to set OffsetOverride.
        /// </summary>
        int startOffset;
        /// <summary>
        /// Beat index seen on the previous update while the offset slider was hovered. Update
        /// compares it with the current beat to fire one metronome tick per beat.
        /// </summary>
        int lastMetronomeBeat;
        int currBeatTotal;

        pSprite audioOffsetText, skinText, mouseSpeedText, skinPreview;
        /// <summary>
        /// Countdown toward a skin reload. 0 means idle, and any value above 1 falls by 16 per idle
        /// update. Reaching 1 triggers the mode switch and resets it to 0. Starting from 1200, it
        /// reaches 16 after 74 idle updates and clamps to 1 on the 75th, which reloads in that same
        /// update.
        /// </summary>
        int skinPending;

        internal Options(Game game)
            : base(game)
        {
            // GameBase.OnKeyPressed is static, so this subscription must be undone in Dispose. A
            // new delegate for the same method and target removes it there.
            GameBase.OnKeyPressed += new GameBase.KeyEventHandler(GameBase_OnKeyPressed);
            spriteManager = new SpriteManager();

            // Left column cursor: rows start at y 60 and step 50. The resolution and fullscreen
            // rows land at 60, 110, 160 and 210, the Detail heading at 260, Combo Fire at 310 and
            // Video at 360.
            int line_height = 50;
            int height = 60;

            // Captured before any slider can change it, so Dispose can tell whether this visit
            // altered the offset.
            startOffset = ConfigManager.sOffset;

            // Called before the first SkinManager.Load below, which looks up every texture on this
            // screen.
            SkinManager.LoadSkin();

            // Back button anchored at the bottom-left (y 480). It uses a fade hover effect like
            // the other buttons and the same handler that plays the menu-back sample.
            pSprite p = new pSprite(SkinManager.Load(@"menu-back"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 480), 0.8F, true, new Color(255, 255, 255, 153));
            p.OriginPosition = new Vector2(0, 146);
            p.OnClick += new EventHandler(back_OnClick);
            p.IsClickable = true;
            p.HoverEffect = new Transformation(TransformationType.Fade, 0.6f, 1f, 0, 300);
            spriteManager.Add(p);
            
            // AntiqueWhite with alpha 178 out of 255, about 70% opaque, used for the three
            // resolution buttons.
            Color colourTransparentish = new Color(Color.AntiqueWhite.R, Color.AntiqueWhite.G, Color.AntiqueWhite.B, 178);

            // Playfield texture tinted blue and added before the buttons and labels.
            pSprite bg = new pSprite(SkinManager.Load("playfield"), FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0, true, new Color(85, 143, 208));
           spriteManager.Add(bg);

            //Graphics Resolution
            pSprite tempSprite = new pSprite(GameBase.SmallFont, "Graphics Resolution", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, 20), 1, true, Color.White);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);

            //Low Res
            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 0.8f, true, colourTransparentish);
            // Each resolution button pairs a clickable background with a separate text sprite at
            // the same position. The text is not clickable, and only the background carries
            // OnClick.
            tempSprite.OnClick += new EventHandler(delegate { GameBase.SetScreenSize(640, 480); });
            tempSprite.CurrentScale = 0.7f;
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);
            tempSprite = new pSprite(GameBase.SmallFont, "640x480", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);
            // Moves the left-column cursor down one row (50) for the next button.
            height += line_height;

            //Medium Res
            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 0.8f, true, colourTransparentish);
            tempSprite.OnClick += new EventHandler(delegate { GameBase.SetScreenSize(800, 600); });
            tempSprite.CurrentScale = 0.7f;
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);
            tempSprite = new pSprite(GameBase.SmallFont, "800x600", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);
            height += line_height;

            //High Res
            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 0.8f, true, colourTransparentish);
            tempSprite.OnClick += new EventHandler(delegate { GameBase.SetScreenSize(1024, 768); });
            tempSprite.CurrentScale = 0.7f;
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);
            tempSprite = new pSprite(GameBase.SmallFont, "1024x768", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);
            height += line_height;
            
            //Fullscreen
            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 0.8f, true, GameBase.graphics.IsFullScreen ? Color.Green : Color.Red);
            tempSprite.OnClick += new EventHandler(fullscreen_OnClick);
            tempSprite.CurrentScale = 0.7f;
            tempSprite.CurrentColour = new Color(0,0,0,178);
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);
            tempSprite = new pSprite(GameBase.SmallFont, "Fullscreen Mode", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);
            height += line_height;


            //Detail Settings
            tempSprite = new pSprite(GameBase.SmallFont, "Detail Settings", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 1, true, Color.White);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);
            height += line_height;

            // Combo Fire
            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 0.8f, true, ConfigManager.sComboFire ? Color.Green : Color.Red);
            tempSprite.OnClick += new EventHandler(comboFire_OnClick);
            tempSprite.CurrentScale = 0.7f;
            tempSprite.CurrentColour = new Color(0, 0, 0, 178);
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);
            tempSprite = new pSprite(GameBase.SmallFont, "Combo Fire", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);
            height += line_height;

            //Video
            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 0.8f, true, ConfigManager.sVideo ? Color.Green : Color.Red);
            tempSprite.OnClick += new EventHandler(video_OnClick);
            tempSprite.CurrentScale = 0.7f;
            tempSprite.CurrentColour = new Color(0, 0, 0, 178);
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);
            tempSprite = new pSprite(GameBase.SmallFont, "Video Support", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(160, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);

            //online rank
            tempSprite = new pSprite(GameBase.SmallFont, "Online Ranking", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, 20), 1, true, Color.White);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);

            // Right column starts again at y 60, level with the first resolution button.
            height = 60;

            //login
            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height), 0.8f, true, Color.White);
            tempSprite.OnClick += new EventHandler(provideLogin_OnClick);
            tempSprite.CurrentScale = 0.7f;
            tempSprite.CurrentColour = new Color(0, 0, 0, 178);
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);

            //account status
            account = new pSprite(GameBase.SmallFont, "Register Account Details", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height), 1, true, Color.Black);
            account.CurrentScale = 1.4f;
            spriteManager.Add(account);

            // Moves height from 60 to 90, then to 125 once the row spacing drops to 35.
            height += 30;
            line_height = 35;
            height += line_height;

            //Skin Heading
            tempSprite = new pSprite(GameBase.SmallFont, "Skin", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height - 48 + 32), 1, true, Color.White);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);

            // Two judgement images at x 400 and 560, both at y 109, loaded through SkinManager,
            // which show images from the loaded skin beside the heading.
            tempSprite = new pSprite(SkinManager.Load(@"hit300g"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480-80, height - 16), 0.3f, true, Color.White);
            tempSprite.CurrentScale = 0.8f;
            spriteManager.Add(tempSprite);
            tempSprite = new pSprite(SkinManager.Load(@"hit100k"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480+80, height - 16), 0.3f, true, Color.White);
            tempSprite.CurrentScale = 0.8f;
            spriteManager.Add(tempSprite);

            // height becomes 160. The skin name and the change-skin button below share this
            // position, with the text over the button.
            height += line_height;

            //Name of current theme
            skinText = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height), 1, true, Color.Black);
            skinText.CurrentScale = 1.4f;
            spriteManager.Add(skinText);

            //Change skin

            tempSprite = new pSprite(SkinManager.Load(@"menu-button-background"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height), 0.8f, true, Color.White);
            tempSprite.OnClick += new EventHandler(changeSkin_OnClick);
            tempSprite.CurrentScale = 0.7f;
            tempSprite.CurrentColour = new Color(0, 0, 0, 178);
            tempSprite.IsClickable = true;
            tempSprite.HoverEffect = new Transformation(TransformationType.Fade, 0.7f, 1f, 0, 200);
            spriteManager.Add(tempSprite);

            // Extra 10 pixels of gap, so the Volume heading lands at 205.
            height += line_height + 10;

            tempSprite = new pSprite(GameBase.SmallFont, "Volume Settings", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height), 1, true, Color.White);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);

            // Volume rows start at 240 and step by 25: Master at 240, Music at 265, Effect at 290.
            height += line_height;
            line_height = 25;

            tempSprite = new pSprite(GameBase.SmallFont, "Master", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(390, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.3f;
            spriteManager.Add(tempSprite);
            // Range 0 to 100, starting from the current universal volume, at x 440 and 180 pixels
            // wide. Adding it to game.Components lets it update itself, and Update reads its
            // current value.
            masterVolume = new pSliderBar(spriteManager, 0, 100, AudioEngine.VolumeUniversal, new Vector2(440, height), 180);
            game.Components.Add(masterVolume);

            height += line_height;

            tempSprite = new pSprite(GameBase.SmallFont, "Music", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(390, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.3f;
            spriteManager.Add(tempSprite);
            // Starts from AudioEngine.VolumeMusicRaw, while Update writes the slider value to
            // AudioEngine.VolumeMusic.
            musicVolume = new pSliderBar(spriteManager, 0, 100, AudioEngine.VolumeMusicRaw, new Vector2(440, height), 180);
            game.Components.Add(musicVolume);

            height += line_height;

            tempSprite = new pSprite(GameBase.SmallFont, "Effect", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(390, height), 1, true, Color.Black);
            tempSprite.CurrentScale = 1.3f;
            spriteManager.Add(tempSprite);

            // Spacing widens to 35 after the Effect row, placing the Audio Offset heading at 325.
            line_height = 35;

            effectVolume = new pSliderBar(spriteManager, 0, 100, AudioEngine.VolumeEffectRaw, new Vector2(440, height), 180);
            game.Components.Add(effectVolume);

            height += line_height;

            //Offsets

            tempSprite = new pSprite(GameBase.SmallFont, "Audio Offset", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height), 1, true, Color.White);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);
            // Two-line note centred at 325 + 17 + 5 = 347, using integer division of 35 / 2.
            tempSprite = new pSprite(GameBase.FixedFont, "This is automatically determined the first time you run osu!\nMake sure you have a well-timed song playing when adjusting.", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height + (line_height / 2) + 5), 1, true, Color.White);
            spriteManager.Add(tempSprite);

            height += line_height + 15;

            // Offset range is -500 to 500, placed at y 375. Update truncates its value to an int
            // and shows it in audioOffsetText as, for example, "-12ms".
            audioOffset = new pSliderBar(spriteManager, -500, 500, ConfigManager.sOffset, new Vector2(370, height), 200);
            game.Components.Add(audioOffset);

            audioOffsetText = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, height), 1, true, Color.White);
            audioOffsetText.CurrentScale = 1.3f;
            spriteManager.Add(audioOffsetText);

            height += line_height;
            tempSprite = new pSprite(GameBase.SmallFont, "Mouse Speed", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height), 1, true, Color.White);
            tempSprite.CurrentScale = 1.4f;
            spriteManager.Add(tempSprite);

            // Subtitle at 410 + 17 = 427, between the Mouse Speed heading (410) and its slider
            // (445).
            tempSprite = new pSprite(GameBase.SmallFont, "Default rate is the same as windows mouse.", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, height + (line_height / 2)), 1, true, Color.White);
            tempSprite.CurrentScale = 0.8f;
            spriteManager.Add(tempSprite);

            height += line_height;

            // Range 0.5 to 4. Unlike the other sliders, its value is stored as a double without
            // truncation and shown with one decimal, for example "1.5x".
            mouseSpeed = new pSliderBar(spriteManager, 0.5, 4, ConfigManager.sMouseSpeed, new Vector2(370, height), 200);
            game.Components.Add(mouseSpeed);

            mouseSpeedText = new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, height), 1, true, Color.White);
            mouseSpeedText.CurrentScale = 1.3f;
            spriteManager.Add(mouseSpeedText);

            updateAccount();
            // Argument 1 is the skin name and argument 0 the author, so the text reads "name by
            // author".
            skinText.Text = String.Format("{1} by {0}", SkinManager.SkinAuthor, SkinManager.SkinName);

            // GameBase.LoadComplete is also called from Initialize.
            GameBase.LoadComplete();
        }

        /// <summary>
        /// Cycles ConfigManager.sSkin in the order GetDirectories returns: Default, then the first
        /// folder, then each next one, then back to Default. Folder paths are compared after
        /// removing the "Skins" prefix and separator. With folders A and B, the steps are Default →
        /// A, A → B, then B → Default. B reaches Default because the loop stops one entry short and
        /// the not-found branch takes over. An unknown current name, or no folders at all, also
        /// gives Default.
        /// </summary>
        private void changeSkin_OnClick(object sender, EventArgs e)
        {
            // Relative path, resolved against the process working directory.
            // Directory.GetDirectories throws if the folder does not exist.
            string[] directories = System.IO.Directory.GetDirectories("Skins");

            if (directories.Length == 0 || ConfigManager.sSkin == directories[directories.Length - 1])
                ConfigManager.sSkin = "Default";
            else if (ConfigManager.sSkin == "Default")
                ConfigManager.sSkin = directories[0].Replace("Skins" + System.IO.Path.DirectorySeparatorChar, "");
            else
            {
                bool found = false;
                // Stops at Length - 1 so directories[i + 1] always exists. A match on the last
                // folder therefore falls through to the not-found branch.
                for (int i = 0; i < directories.Length - 1; i++)
                {
                    if (directories[i].Replace("Skins" + System.IO.Path.DirectorySeparatorChar, "") == ConfigManager.sSkin)
                    {
                        ConfigManager.sSkin = directories[i + 1].Replace("Skins" + System.IO.Path.DirectorySeparatorChar, "");
                        found = true;
                        break;
                    }
                }

                if (!found)
                    ConfigManager.sSkin = "Default";
            }

            // The skin is not applied here. Update counts this down and then switches to the
            // Options mode, while skinText shows the pending choice in the meantime.
            skinPending = 1200;
            skinText.Text = String.Format("{0}", ConfigManager.sSkin);
        }

        /// <summary>
        /// Any username other than the empty string is shown in brackets. An empty one restores the
        /// logged-out prompt.
        /// </summary>
        private void updateAccount()
        {
            if (ConfigManager.sUsername != "")
            {
                account.Text = "Logged in as [" + ConfigManager.sUsername + "]";
            }
            else
            {
                account.Text = "Register Account Details";
            }
        }

        /// <summary>
        /// Reads IsFullScreen back after toggling instead of flipping the config flag, so
        /// sFullscreen and the button colour follow the actual graphics state.
        /// </summary>
        private void fullscreen_OnClick(object sender, EventArgs e)
        {
            GameBase.ToggleFullscreen();

            ConfigManager.sFullscreen = GameBase.graphics.IsFullScreen;
            if (GameBase.graphics.IsFullScreen)
            {
                ((pSprite)sender).StartColour = Color.Green;
            }
            else
            {
                ((pSprite)sender).StartColour = Color.Red;
            }
        }

        /// <summary>
        /// Flips the stored flag first, then colours the button from the new value: green for on,
        /// red for off.
        /// </summary>
        private void comboFire_OnClick(object sender, EventArgs e)
        {
            ConfigManager.sComboFire = !ConfigManager.sComboFire;
            
            if (ConfigManager.sComboFire)
            {
                ((pSprite)sender).StartColour = Color.Green;
            }
            else
            {
                ((pSprite)sender).StartColour = Color.Red;
            }
        }

        /// <summary>
        /// Same pattern as comboFire_OnClick, applied to ConfigManager.sVideo.
        /// </summary>
        private void video_OnClick(object sender, EventArgs e)
        {
            ConfigManager.sVideo = !ConfigManager.sVideo;

            if (ConfigManager.sVideo)
            {
                ((pSprite)sender).StartColour = Color.Green;
            }
            else
            {
                ((pSprite)sender).StartColour = Color.Red;
            }
        }

        private void back_OnClick(object sender, EventArgs e)
        {
            // continuePlayback is set before the back sample and the mode change to the menu.
            AudioEngine.continuePlayback = true;
            AudioEngine.PlaySample(AudioEngine.s_MenuBack);

            GameBase.Instance.ChangeMode(GameStates.Menu);
        }

        private void provideLogin_OnClick(object sender, EventArgs e)
        {
            // updateAccount runs right after ShowLoginEntry returns and refreshes the label from
            // whatever ConfigManager.sUsername then holds.
            GameBase.ShowLoginEntry();
            updateAccount();
        }

        void GameBase_OnKeyPressed(object sender, Microsoft.Xna.Framework.Input.Keys k)
        {
            // Escape and Q both return to the menu directly, without the back sample or
            // continuePlayback that back_OnClick sets.
            if (k == Microsoft.Xna.Framework.Input.Keys.Escape || k == Microsoft.Xna.Framework.Input.Keys.Q)
                GameBase.Instance.ChangeMode(GameStates.Menu);
        }

        protected override void Dispose(bool disposing)
        {
            // Without this, the static event would keep a reference to this disposed screen and
            // keep calling its handler.
            GameBase.OnKeyPressed -= new GameBase.KeyEventHandler(GameBase_OnKeyPressed);

            // These sliders live in the game's component list, so leaving them there would keep
            // them updating after the screen is gone.
            GameBase.Instance.Components.Remove(masterVolume);
            GameBase.Instance.Components.Remove(musicVolume);
            GameBase.Instance.Components.Remove(effectVolume);
            GameBase.Instance.Components.Remove(audioOffset);
            GameBase.Instance.Components.Remove(mouseSpeed);

            // Sets OffsetOverride to 1 only when this visit changed the offset. Opening and
            // closing without touching the slider leaves the key as it was.
            if (startOffset != ConfigManager.sOffset)
            {
                ConfigManager.ConfigurationInt["OffsetOverride"] = 1;
            }

            spriteManager.Dispose();

            base.Dispose(disposing);
        }

        public override void Update(GameTime gameTime)
        {

            // Slider values are pushed into settings only while no screen fade is running, and the
            // skin countdown pauses during fades too.
            if (GameBase.FadeState == GameBase.FadeStates.Idle)
            {
                // Casts truncate toward zero, so a slider value of 37.9 becomes 37 and -12.7
                // becomes -12.
                AudioEngine.VolumeUniversal = (int)masterVolume.current;
                AudioEngine.VolumeEffect = (int)effectVolume.current;
                AudioEngine.VolumeMusic = (int)musicVolume.current;
                ConfigManager.sOffset = (int)audioOffset.current;
                ConfigManager.sMouseSpeed = mouseSpeed.current;

                // Decrements by 16 and clamps at 1, so the equality check below fires exactly once
                // per countdown.
                if (skinPending > 1)
                    skinPending = Math.Max(1, skinPending - 16);

                if (skinPending == 1)
                {
                    // Switches to GameStates.Options again, and resets the counter to 0 so the
                    // switch is not repeated.
                    GameBase.Instance.ChangeMode(GameStates.Options, true);
                    skinPending = 0;
                }
            }

            // Runs on every update, fades included, so the labels always match the sliders.
            audioOffsetText.Text = (int)audioOffset.current + "ms";
            mouseSpeedText.Text = String.Format("{0:0.0}x", mouseSpeed.current);

            if (this.audioOffset.hovering)
            {
                // Beat index counted from the current timing point. With Time 2600, beatOffset 100
                // and beatLength 500, floor(2500 / 500) gives beat 5.
                currBeatTotal = (int)Math.Floor((AudioEngine.Time - AudioEngine.beatOffset) / AudioEngine.beatLength);
                // Ticks when the index has advanced by exactly one, or has gone backwards, as when
                // the song restarts. A jump of two or more beats, for example after the hover was
                // interrupted, gives no tick until the next single step.
                if (lastMetronomeBeat == currBeatTotal - 1 || lastMetronomeBeat > currBeatTotal)
                {
                    if (AudioEngine.AudioState == AudioEngine.AudioStates.Playing)
                        AudioEngine.PlaySample(AudioEngine.s_MetronomeHigh);
                }
                // Updated only while hovering, so a stale value can remain after the pointer
                // leaves the slider.
                lastMetronomeBeat = currBeatTotal;
            }

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            // The base draw runs first, then all of this screen's sprites.
            base.Draw(gameTime);
            spriteManager.Draw();
        }

        public override void Initialize()
        {
            base.Initialize();
            // Repeats the LoadComplete call made at the end of the constructor, once the component
            // is initialised.
            GameBase.LoadComplete();
        }
    }
}
