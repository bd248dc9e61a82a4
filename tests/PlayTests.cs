using osu.GameModes;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Scoring;
using Xunit;

namespace osu.Tests
{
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

        private readonly GameHost game;

        public PlayTests(GameHost game)
        {
            this.game = game;
        }

        [Fact]
        public void ReplayedPlayJudgesEachCircleOnceAndReachesTheRankingScreen()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            TestData.WriteMap("Short Song", "Replay", 3, MAP);
            game.Do(() =>
            {
                BeatmapManager.ProcessBeatmaps();
                // Song selection loads the local scores before any play; Ranking needs them.
                ScoreManager.InitializeScoreManager();
                BeatmapManager.Current = BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Short Song");
                Score replay = new Score(BeatmapManager.Current.BeatmapChecksum, "tester", 0, 0);
                replay.ReadReplayData(REPLAY);
                GameBase.ReplayMode = true;
                GameBase.ReplayScore = replay;
                GameBase.Instance.ChangeMode(GameStates.Play);
            });
            GameHost.WaitFor(() => GameBase.GameState == GameStates.Rank && GameBase.FadeState == GameBase.FadeStates.Idle, 20);

            Score played = game.Do(() => Player.currentScore);
            Assert.Equal(2, played.count300);
            Assert.Equal(0, played.count100);
            Assert.Equal(0, played.count50);
            Assert.Equal(2, played.countMiss);
            Assert.Equal(600, played.totalScore);
            Assert.Equal(1, played.maxCombo);
            Assert.True(played.pass);
            Assert.False(game.Do(() => GameBase.ReplayMode));

            game.ChangeModeAndWait(GameStates.Menu);
        }
    }
}
