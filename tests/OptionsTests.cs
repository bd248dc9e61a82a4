/*
 * Checks that settings changed on the live Options screen survive a config save and load, and that
 * choosing a skin folder replaces a default texture, with a fallback when the folder has no
 * skin.ini. Each test changes shared static settings or skin folders, so it restores them in a
 * finally block. SetOnOptionsScreen reaches the screen's private sliders and click handler by
 * reflection. It then polls until the screen has copied their values into ConfigManager, so later
 * steps read settled settings.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using osu.Configuration;
using osu.GameModes;
using osu.Graphics.Sprites;
using osu.Graphics.UserInterface;
using osu.Managers;
using Xunit;

namespace osu.Tests
{
    /// <summary>
    /// Tests in the "Game" collection are not run in parallel with each other by xUnit, so they can
    /// share one running game and its static settings.
    /// </summary>
    [Collection("Game")]
    public class OptionsTests
    {
        private readonly GameHost game;

        public OptionsTests(GameHost game)
        {
            this.game = game;
        }

        /// <summary>
        /// Moves the sliders of the running Options screen and sets its Video button by its click
        /// handler, then waits for the screen to copy them into the settings.
        /// </summary>
        private void SetOnOptionsScreen(int master, int music, int effect, int offset, double mouse, bool video)
        {
            // Runs as one game-thread call, so no frame can draw between the slider changes. It
            // expects GameBase.running to already be the Options screen and fails on the cast
            // otherwise.
            game.Do(() =>
            {
                Options options = (Options)GameBase.running;
                // Reads a private pSliderBar field by its name. A misspelt name makes GetField
                // return null, and the GetValue call then throws.
                Func<string, pSliderBar> slider = name => (pSliderBar)typeof(Options).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(options);
                slider("masterVolume").SetValue(master);
                slider("musicVolume").SetValue(music);
                slider("effectVolume").SetValue(effect);
                slider("audioOffset").SetValue(offset);
                slider("mouseSpeed").SetValue(mouse);
                // A placeholder sender for the click handler. It has no texture and is never
                // drawn.
                pSprite button = new pSprite(null, FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero);
                // The handler flips the setting, so it is only invoked when the current value
                // differs. Calling it every time would turn an already matching value the wrong
                // way.
                if (ConfigManager.sVideo != video)
                    typeof(Options).GetMethod("video_OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(options, new object[] { button, EventArgs.Empty });
            });
            // Polls only the effect volume, offset and mouse speed as the sign that the screen has
            // written its values back. Master, music and video are not waited on.
            GameHost.WaitFor(() => game.Do(() => ConfigManager.sVolumeEffect == effect && ConfigManager.sOffset == offset && ConfigManager.sMouseSpeed == mouse));
        }

        [Fact]
        public void SettingsMadeOnTheOptionsScreenLastAcrossAConfigSaveAndLoad()
        {
            game.ChangeModeAndWait(GameStates.Options);
            // Defaults for the originals, which the next game-thread call overwrites before the
            // try block.
            int master = 0, music = 0, effect = 0, offset = 0;
            double mouse = 0;
            bool video = false;
            string password = null;
            // Captures the current settings so the finally block can put them back for the other
            // tests.
            game.Do(() =>
            {
                password = ConfigManager.sPassword;
                master = ConfigManager.sVolumeUniversal;
                music = ConfigManager.sVolumeMusic;
                effect = ConfigManager.sVolumeEffect;
                offset = ConfigManager.sOffset;
                mouse = ConfigManager.sMouseSpeed;
                video = ConfigManager.sVideo;
            });
            try
            {
                // Every target differs from a typical current value: the offset is moved by 37 and
                // the video flag is inverted, so a load that kept stale values would fail the
                // asserts.
                SetOnOptionsScreen(80, 60, 40, offset - 37, 1.5, !video);

                // Saves, then changes music volume and video in memory before loading. The asserts
                // can only pass if LoadConfig overwrites those two changes with the saved 60 and
                // !video.
                game.Do(() =>
                {
                    // A password holding '=' signs must come back whole after the save and load.
                    ConfigManager.sPassword = "se=cr=et";
                    ConfigManager.SaveConfig();
                    ConfigManager.sVolumeMusic = 5;
                    ConfigManager.sVideo = video;
                    ConfigManager.LoadConfig();

                    Assert.Equal(80, ConfigManager.sVolumeUniversal);
                    Assert.Equal(60, ConfigManager.sVolumeMusic);
                    Assert.Equal(40, ConfigManager.sVolumeEffect);
                    // The offset is read through the raw ConfigurationInt table, and an
                    // OffsetOverride entry must also have been written.
                    Assert.Equal(offset - 37, ConfigManager.ConfigurationInt["Offset"]);
                    Assert.True(ConfigManager.ConfigurationInt.ContainsKey("OffsetOverride"));
                    Assert.Equal(1.5, ConfigManager.sMouseSpeed);
                    Assert.Equal(!video, ConfigManager.sVideo);
                    // The username is not touched here and must still be the test account's
                    // "tester".
                    Assert.Equal("tester", ConfigManager.sUsername);
                    Assert.Equal("se=cr=et", ConfigManager.sPassword);
                });
            }
            finally
            {
                // The password is restored before the settings and the save in the finally block,
                // so the final save writes the original password.
                game.Do(() => ConfigManager.sPassword = password);
                // Restores the five sliders and the video flag through the same screen path, then
                // leaves to the menu and saves so the config file matches the originals.
                SetOnOptionsScreen(master, music, effect, offset, mouse, video);
                game.ChangeModeAndWait(GameStates.Menu);
                game.Do(() => ConfigManager.SaveConfig());
            }
        }

        [Fact]
        public void ChosenSkinReplacesADefaultTextureAndAFolderWithoutSkinIniFallsBack()
        {
            // Both skin folders get a 17 by 13 hitcircle image, but only Blue gets a skin.ini.
            foreach (string skin in new[] { "Blue", "Bare" })
            {
                Directory.CreateDirectory(Path.Combine("Skins", skin));
                TestData.WriteImage(Path.Combine("Skins", skin, "hitcircle.png"), 17, 13);
            }
            // A minimal [General] section with a name and author is enough for Blue to load as a
            // skin.
            File.WriteAllText(Path.Combine("Skins", "Blue", "skin.ini"), "[General]\nName: Blue\nAuthor: tester\n");
            try
            {
                game.Do(() =>
                {
                    ConfigManager.sSkin = "Blue";
                    SkinManager.LoadSkin();
                    Assert.Equal("Blue", SkinManager.SkinName);
                    // A width of 17 shows the skin's own hitcircle.png replaced the default
                    // texture.
                    Assert.Equal(17, SkinManager.Load("hitcircle").Width);

                    ConfigManager.sSkin = "Bare";
                    SkinManager.LoadSkin();
                    // Loading Bare, which has no skin.ini, resets the chosen skin to "Default",
                    // and its hitcircle image is no longer used.
                    Assert.Equal("Default", ConfigManager.sSkin);
                    Assert.NotEqual(17, SkinManager.Load("hitcircle").Width);
                });
            }
            finally
            {
                // Switches back to Default before deleting the folders, so no loaded skin points
                // at removed files.
                game.Do(() =>
                {
                    ConfigManager.sSkin = "Default";
                    SkinManager.LoadSkin();
                });
                Directory.Delete(Path.Combine("Skins", "Blue"), true);
                Directory.Delete(Path.Combine("Skins", "Bare"), true);
            }
        }
    }
}
