/*
 * Menu and song-selection tests run against the shared game, reading and writing game state only
 * inside Do so it happens on the UI thread. Call and Field reach the song selection screen's
 * non-public instance members by reflection. OnSongSelection moves the game into play-mode song
 * selection and hands the running screen to a test. Its finally block returns to the menu and
 * restores the tree sort read beforehand, so the next test starts from the same place. The cases
 * are the scanned test map, keys in an empty favourites tab, random with a search that matches
 * nothing, and late online scores.
 */
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using osu.GameModes;
using osu.GameplayElements.Beatmaps;
using Xunit;

namespace osu.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        private readonly GameHost game;

        public MenuTests(GameHost game)
        {
            this.game = game;
        }

        [Fact]
        public void StartsToTheMenuWithTheSongsFolderScanned()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // Find returns null when no map has this title, which NotNull reports; the version
            // checked is the one GameHost passed to WriteMap.
            Beatmap map = game.Do(() => BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song"));
            Assert.NotNull(map);
            Assert.Equal("Test Artist", map.Artist);
            Assert.Equal("Normal", map.Version);
        }

        private static object Call(SongSelectionMenu screen, string method, params object[] args)
        {
            // With only NonPublic in the flags, a misspelt or public name makes GetMethod return
            // null, so Invoke fails with a NullReferenceException.
            return typeof(SongSelectionMenu).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(screen, args);
        }

        private static FieldInfo Field(string name)
        {
            return typeof(SongSelectionMenu).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Runs the action on song selection in play mode, then goes back to the menu with the sort it found.
        /// </summary>
        private void OnSongSelection(System.Action<SongSelectionMenu> action)
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // The sort is read on the menu and written back in finally, so a test that loads
            // another tree does not leave its sort behind.
            TreeSortMode sortMode = game.Do(() => BeatmapTreeManager.CurrentSortMode);
            game.ChangeModeAndWait(GameStates.SelectPlay);
            try
            {
                action(game.Do(() => (SongSelectionMenu)GameBase.running));
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
                game.Do(() => BeatmapTreeManager.CurrentSortMode = sortMode);
            }
        }

        [Fact]
        public void UpAndDownInAnEmptyFavouritesTabChangeNothing()
        {
            OnSongSelection(screen => game.Do(() =>
            {
                // Load, both key repeats and the check all run in one UI-thread call, so no game
                // frame runs between them; the hover index must stay -1.
                Call(screen, "LoadTree", TreeSortMode.FavouritesA);
                Assert.Empty(BeatmapTreeManager.MenuItems);
                Call(screen, "GameBase_OnKeyRepeat", null, Keys.Up, true);
                Call(screen, "GameBase_OnKeyRepeat", null, Keys.Down, true);
                Assert.Equal(-1, Field("hoverIndex").GetValue(screen));
            }));
        }

        [Fact]
        public void RandomWithASearchThatMatchesNothingDoesNotSpin()
        {
            OnSongSelection(screen =>
            {
                bool spinning = game.Do(() =>
                {
                    // Z, Q and X are typed through the key handler to build a search. Random is
                    // clicked, then the roulette flag is read and cleared in the same call, before
                    // any frame can act on it.
                    foreach (Keys k in new[] { Keys.Z, Keys.Q, Keys.X })
                        Call(screen, "GameBase_OnKeyRepeat", null, k, true);
                    Call(screen, "buttonRandom_OnClick", null, null);
                    bool active = (bool)Field("rouletteActive").GetValue(screen);
                    Field("rouletteActive").SetValue(screen, false);
                    return active;
                });
                Assert.False(spinning);

                game.Do(() =>
                {
                    // The BeginInvoke afterwards completes only if the UI thread returns to its
                    // message loop within five seconds, so a loop stuck in this state fails the
                    // test.
                    Call(screen, "GameBase_OnKeyRepeat", null, Keys.Escape, true);
                    Call(screen, "buttonRandom_OnClick", null, null);
                    foreach (Keys k in new[] { Keys.Z, Keys.Q, Keys.X })
                        Call(screen, "GameBase_OnKeyRepeat", null, k, true);
                });
                Assert.True(GameBase.Form.BeginInvoke(new System.Action(() => { })).AsyncWaitHandle.WaitOne(5000));
            });
        }

        /// <summary>
        /// Online scores asked for, then the local scoreboard chosen before they arrive: the late answer is drawn once.
        /// </summary>
        [Fact]
        public void OnlineScoresArrivingAfterTheSwitchToLocalAreNotRedrawnEveryFrame()
        {
            OnSongSelection(screen =>
            {
                FieldInfo pending = Field("OnlineScoresPending");
                game.Do(() =>
                {
                    // A screen showing online scores is first toggled to the local board, then the
                    // handler is called directly with null, as a late answer would arrive.
                    if ((bool)Field("OnlineScoreDisplay").GetValue(screen))
                        Call(screen, "rankModeToggle_OnClick", null, null);
                    Call(screen, "Current_OnGotOnlineScores", new object[] { null });
                });
                // Polling from the test thread lets frames run; the pending flag must clear within
                // five seconds.
                GameHost.WaitFor(() => !(bool)pending.GetValue(screen), 5);
            });
        }
    }
}
