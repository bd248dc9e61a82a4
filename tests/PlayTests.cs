/*
 * Drives real plays in the running game: a replay judged to the ranking screen, Sudden Death
 * failing at the first miss, an unclicked last circle, and storyboard and break layers checked at
 * set audio times. Each play starts with SelectMap, which writes a map, rescans beatmaps, loads
 * local scores and sets the current beatmap before ChangeMode(Play). At polls the audio clock and
 * then asserts on the frame drawn at that time. RatingTests opens the ranking screen for a made-up
 * passed score, clicks a rating star, and polls a test rating server until it shows the rating as
 * sent.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Configuration;
using osu.GameModes;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using osu.GameplayElements.Scoring;
using osu.Graphics.Sprites;
using Xunit;

namespace osu.Tests
{
    /// <summary>
    /// Shares the "Game" collection with the other game tests, so no two of them drive the single
    /// running game at once.
    /// </summary>
    [Collection("Game")]
    public class PlayTests
    {
        /// <summary>
        /// Four circles in under three seconds of audio, so play ends when the audio stops.
        /// </summary>
        private static readonly string MAP = TestData.Map("Short Song", "Replay", "", "0,500,4,1,0",
                                                          "100,100,500,1,0\n200,200,1000,1,0\n300,300,1500,1,0\n400,200,2000,1,0\n");

        /// <summary>
        /// As a live play records it: two off-screen frames, then the circle at 500 hit on time and
        /// clicked again, the one at 1000 left alone, the one at 1500 clicked 250 ms early (outside
        /// the 50 window) and the one at 2000 hit on time.
        /// </summary>
        private const string REPLAY = "0|-500|-500|0,-1|-500|-500|0,481|100|100|0,20|100|100|1,30|100|100|0,30|100|100|1,30|100|100|0," +
                                      "600|300|300|0,60|300|300|1,30|300|300|0,720|400|200|1,50|400|200|0,450|400|200|0,100|400|200|0,";

        /// <summary>
        /// A circle before and after a break from 1500 to 4500, over a background image, with a storyboard sprite in
        /// each layer: under (1000-5000), fail and pass (0-6000), over (2000-3000).
        /// </summary>
        private static readonly string STORY = TestData.Map("Story Song", "Normal",
                                                            "0,0,bg.png\n2,1500,4500\n4,Background,Centre,100,100,1000,5000,under.png\n" +
                                                            "4,Failing,Centre,200,100,0,6000,fail.png\n4,Passing,Centre,300,100,0,6000,pass.png\n" +
                                                            "4,Foreground,Centre,400,100,2000,3000,over.png\n",
                                                            "0,500,4,1,0", "256,192,500,1,0\n256,192,5500,1,0\n");

        private readonly GameHost game;

        public PlayTests(GameHost game)
        {
            this.game = game;
        }

        /// <summary>
        /// Writes the map and makes it the current beatmap, as song selection does before a play.
        /// </summary>
        private string SelectMap(string title, string version, int seconds, string map)
        {
            // Goes to the menu first, so the beatmap rescan does not run under an active play.
            game.ChangeModeAndWait(GameStates.Menu);
            string path = TestData.WriteMap(title, version, seconds, map);
            game.Do(() =>
            {
                // Rescans the songs folder so the newly written map is in BeatmapAvailable, and
                // then the Find by title can pick it.
                BeatmapManager.ProcessBeatmaps();
                // Song selection loads the local scores before any play; Ranking needs them.
                ScoreManager.InitializeScoreManager();
                // Selects the map by title only, so two maps with the same title would be
                // ambiguous here.
                BeatmapManager.Current = BeatmapManager.BeatmapAvailable.Find(b => b.Title == title);
            });
            // Returns the map's folder so callers can write its images beside it.
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Waits for the play's audio to reach from, then checks the frame last drawn, which must be before to.
        /// </summary>
        private void At(int from, int to, Action check)
        {
            // Reads the audio time in separate game-thread calls until it reaches from, giving up
            // at the limit of 15.
            GameHost.WaitFor(() => game.Do(() => AudioEngine.Time) >= from, 15);
            game.Do(() =>
            {
                // The time is read again inside the same call as check. If a frame slipped past to
                // before WaitFor returned, this assert fails instead of checking a later state.
                Assert.InRange(AudioEngine.Time, from, to);
                check();
            });
        }

        [Fact]
        public void ReplayedPlayJudgesEachCircleOnceAndReachesTheRankingScreen()
        {
            SelectMap("Short Song", "Replay", 3, MAP);
            game.Do(() =>
            {
                // The replay is tied to the current map's checksum and read from the REPLAY frames
                // before the mode change, so Play starts in replay mode.
                Score replay = new Score(BeatmapManager.Current.BeatmapChecksum, "tester", 0, 0);
                replay.ReadReplayData(REPLAY);
                GameBase.ReplayMode = true;
                GameBase.ReplayScore = replay;
                GameBase.Instance.ChangeMode(GameStates.Play);
            });
            // Waits for the ranking screen with its fade finished, so the score read next is
            // final.
            GameHost.WaitFor(() => GameBase.GameState == GameStates.Rank && GameBase.FadeState == GameBase.FadeStates.Idle, 20);

            Score played = game.Do(() => Player.currentScore);
            // The 500 and 2000 circles give 300s. The 1000 circle is never clicked, and the 1250
            // click falls outside the 1500 circle's window, so both are misses. The extra press at
            // 560 must not judge the first circle twice.
            Assert.Equal(2, played.count300);
            Assert.Equal(0, played.count100);
            Assert.Equal(0, played.count50);
            Assert.Equal(2, played.countMiss);
            // Two 300s add to 600, and since a miss lies between the two hits the longest combo is
            // 1.
            Assert.Equal(600, played.totalScore);
            Assert.Equal(1, played.maxCombo);
            Assert.True(played.pass);
            // Reaching the ranking screen leaves replay mode switched off.
            Assert.False(game.Do(() => GameBase.ReplayMode));

            game.ChangeModeAndWait(GameStates.Menu);
        }

        [Fact]
        public void ChosenSuddenDeathFailsThePlayAtTheFirstMiss()
        {
            SelectMap("Short Song", "Replay", 3, MAP);
            try
            {
                game.Do(() =>
                {
                    // Play is started live with no replay and no input, so the first circle goes
                    // unhit and Sudden Death must fail the play at that miss.
                    ModManager.ModSuddenDeath = true;
                    GameBase.ReplayMode = false;
                    GameBase.Instance.ChangeMode(GameStates.Play);
                });
                GameHost.WaitFor(() => game.Do(() => Player.Failed), 10);
                // Only the first miss should be counted before the failure stops judging.
                Assert.Equal(1, game.Do(() => Player.currentScore.countMiss));
            }
            finally
            {
                // Clears the mod so later plays run without Sudden Death.
                game.Do(() => ModManager.Reset());
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }

        /// <summary>
        /// At overall difficulty 0 the last circle's 50 window closes on the frame where the play is judged.
        /// </summary>
        [Fact]
        public void LastCircleLeftUnclickedCountsAsAMissAndThePlayPasses()
        {
            // Two circles at 1000 and 1500, with overall difficulty set to 0 by replacing the
            // value the map helper writes.
            SelectMap("Last Song", "Easy", 3, TestData.Map("Last Song", "Easy", "", "0,500,4,1,0", "256,192,1000,1,0\n256,192,1500,1,0\n")
                                                      .Replace("OverallDifficulty:5", "OverallDifficulty:0"));
            try
            {
                game.Do(() =>
                {
                    GameBase.ReplayMode = false;
                    GameBase.Instance.ChangeMode(GameStates.Play);
                });
                // Waits until play has started and audio is still before 800, so the 900 check
                // below catches the first circle before its judgement.
                GameHost.WaitFor(() => game.Do(() => GameBase.GameState == GameStates.Play && AudioEngine.Time < 800));
                // The time is checked and the circle hit in one game-thread call, so no frame comes between them.
                GameHost.WaitFor(() => game.Do(() =>
                {
                    if (AudioEngine.Time < 900)
                        return false;
                    // Reaches the running Player's private HitObjectManager by reflection and hits
                    // the first circle directly, with no mouse input.
                    HitObjectManager manager = (HitObjectManager)typeof(Player).GetField("hitObjectManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameBase.running);
                    manager.Hit(HitObjectManager.hitObjects[0]);
                    return true;
                }), 15);
                // The second circle gets no input, so the play must reach ranking with one miss
                // and still count as passed.
                GameHost.WaitFor(() => GameBase.GameState == GameStates.Rank, 15);
                Assert.Equal(1, game.Do(() => Player.currentScore.countMiss));
                Assert.True(game.Do(() => Player.currentScore.pass));
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }

        /// <summary>
        /// Starts a play of the STORY map with its images written, and returns its event manager.
        /// </summary>
        private EventManager PlayStory()
        {
            // Seven seconds of audio covers the second circle at 5500 and the end of the
            // storyboard sprites at 6000.
            string folder = SelectMap("Story Song", "Normal", 7, STORY);
            // Every image the map names is written at 16 by 16, so each event gets a sprite to
            // show.
            foreach (string image in new[] { "bg.png", "under.png", "fail.png", "pass.png", "over.png" })
                TestData.WriteImage(Path.Combine(folder, image), 16, 16);
            game.Do(() =>
            {
                GameBase.ReplayMode = false;
                GameBase.Instance.ChangeMode(GameStates.Play);
            });
            // Waits for the play's event manager to exist, since the storyboard sprites are built
            // from it.
            GameHost.WaitFor(() => GameBase.GameState == GameStates.Play && HitObjectManager.eventManager != null);
            return game.Do(() => HitObjectManager.eventManager);
        }

        [Fact]
        public void BreakAndStoryboardLayersShowAtTheirTimes()
        {
            try
            {
                EventManager events = PlayStory();
                // Finds each event's sprite by file name. A sprite counts as shown only if it is
                // both visible and still in the manager's sprite list.
                Func<string, pSprite> sprite = name => events.events.Find(e => e.Filename == name).Sprite;
                Func<string, bool> shown = name => sprite(name).IsVisible && events.spriteManager.spriteList.Contains(sprite(name));

                // Before 1000 the under sprite has not started. While the player is passing, the
                // pass layer shows and the fail layer does not.
                At(100, 900, () =>
                {
                    Assert.False(shown("under.png"));
                    Assert.True(shown("pass.png"));
                    Assert.False(shown("fail.png"));
                });
                // Inside the break from 1500 to 4500, the break must not darken the screen. The
                // break sprite, the background and the top bar must sit in the sprite list in that
                // order, and both the under and over sprites are active.
                At(2300, 2900, () =>
                {
                    Assert.True(EventManager.BreakMode);
                    Assert.True(events.spriteManager.Blackness <= 0);
                    pSprite bar = (pSprite)typeof(EventManager).GetField("breakTop", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(events);
                    Assert.True(bar.IsVisible);
                    Assert.Equal(new[] { events.eventBreaks[0].Sprite, sprite("bg.png"), bar },
                                 events.spriteManager.spriteList.FindAll(p => p == events.eventBreaks[0].Sprite || p == sprite("bg.png") || p == bar));
                    Assert.True(shown("under.png"));
                    Assert.True(shown("over.png"));
                    // Switches to failing while the over sprite is still on, so the next check
                    // sees the fail and pass layers swap.
                    Player.Passing = false;
                });
                // After 3000 the over sprite has ended, and with Passing false the fail layer
                // replaces the pass layer.
                At(3200, 4400, () =>
                {
                    Assert.False(shown("over.png"));
                    Assert.True(shown("fail.png"));
                    Assert.False(shown("pass.png"));
                });
                // The break has ended at 4500 and the under sprite at 5000.
                At(5100, 5400, () =>
                {
                    Assert.False(EventManager.BreakMode);
                    Assert.False(shown("under.png"));
                });
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }

        [Fact]
        public void RemovedStoryboardSpriteStaysOutWhenThePassStateChanges()
        {
            try
            {
                EventManager events = PlayStory();
                // Takes the fail event before the play reaches it, so it can be removed while
                // hidden.
                Event fail = game.Do(() => events.events.Find(e => e.Filename == "fail.png"));

                At(100, 900, () =>
                {
                    // Removes the event, then flips Passing to false, the state in which the fail
                    // layer would normally be shown.
                    events.Remove(fail);
                    Player.Passing = false;
                });
                // Once the pass state has changed, the removed sprite must not have been put back
                // into the sprite list.
                At(1000, 1500, () => Assert.DoesNotContain(fail.Sprite, events.spriteManager.spriteList));
            }
            finally
            {
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }
    }

    [Collection("Game")]
    public class RatingTests : IClassFixture<ServerFixture>
    {
        private readonly GameHost game;

        public RatingTests(GameHost game, ServerFixture server)
        {
            this.game = game;
        }

        /// <summary>
        /// Asks the rating endpoint about a player and map checksum with the name and password
        /// URL-escaped. Any WebException, such as an error status, yields an empty string.
        /// </summary>
        private static string Check(string name, string password, string checksum)
        {
            using (WebClient web = new WebClient())
                try
                {
                    // Escaping keeps a name such as "tom&jerry" from splitting into a second query
                    // parameter.
                    return web.DownloadString("http://rating.example/rating/ingame-rate.php?u=" + Uri.EscapeDataString(name) +
                                              "&p=" + Uri.EscapeDataString(password) + "&c=" + checksum);
                }
                catch (WebException)
                {
                    return "";
                }
        }

        /// <summary>
        /// Two players on one server, "tom" and "tom&jerry": the ranking screen checks and sends the rating as the second.
        /// </summary>
        [Fact]
        public void RankingChecksAndSendsTheRatingAsTheLoggedInPlayer()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            string checksum = game.Do(() => BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song").BeatmapChecksum);
            // Sends a request as the other player "tom" before the test player rates, so the
            // server has a player whose name is a prefix of the test player's.
            Check("tom", "other", checksum);
            try
            {
                game.Do(() =>
                {
                    ConfigManager.sUsername = "tom&jerry";
                    ScoreManager.InitializeScoreManager();
                    BeatmapManager.Current = BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song");
                    // A fresh passed score for the test player with no replay, as if a play had
                    // just ended.
                    Player.currentScore = new Score(checksum, "tom&jerry", 0, 0);
                    Player.currentScore.pass = true;
                    GameBase.ReplayMode = false;
                });
                game.ChangeModeAndWait(GameStates.Rank);
                Ranking ranking = (Ranking)GameBase.running;
                FieldInfo acceptRating = typeof(Ranking).GetField("acceptRating", BindingFlags.NonPublic | BindingFlags.Instance);
                // Polls the Ranking screen's private acceptRating flag, which must become true
                // before a star click is expected to send anything.
                GameHost.WaitFor(() => (bool)acceptRating.GetValue(ranking), 10);

                // The star handler is given this placeholder as the sender, and its TagNumeric of
                // 7 is the rating to send.
                pSprite star = new pSprite((Texture2D)null, FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero);
                star.TagNumeric = 7;
                game.Do(() => typeof(Ranking).GetMethod("star_OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ranking, new object[] { star, EventArgs.Empty }));
                // Polls the server with the test player's name and password until it answers "no"
                // for this map.
                GameHost.WaitFor(() => Check("tom&jerry", ConfigManager.sPassword, checksum) == "no", 10);
            }
            finally
            {
                // Puts the username back to "tester" for the other tests.
                game.Do(() => ConfigManager.sUsername = "tester");
                game.ChangeModeAndWait(GameStates.Menu);
            }
        }
    }
}
