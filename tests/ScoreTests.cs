/*
 * Unit tests of Score and its enums, with no running game: ranking from counts, passing and mods;
 * the sync string used in chat; replay frame parsing; and the value rules of IncreaseScoreType.
 * LocalScoreTests in the "Game" collection go through ScoreManager with the running game. They
 * check the position that NewScore reports, whether it inserts, replays written to and read back
 * from disk, and the six-score limit per map.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.HitObjects;
using osu.GameplayElements.Scoring;
using Xunit;

namespace osu.Tests
{
    public class ScoreTests
    {
        /// <summary>
        /// Builds a score with set counts and mods. Counts are set directly, so totalScore stays at
        /// the constructor's 0.
        /// </summary>
        private static Score Judged(bool pass, int count300, int count100, int count50, int countMiss, Mods mods)
        {
            Score s = new Score("checksum", "tester", 0, 0);
            s.pass = pass;
            s.count300 = count300;
            s.count100 = count100;
            s.count50 = count50;
            s.countMiss = countMiss;
            s.enabledMods = mods;
            return s;
        }

        [Fact]
        public void RankingIsFExactlyWhenNotPassedAndOtherwiseFollowsAccuracy()
        {
            // Without a pass the rank is F even with all 300s.
            Assert.Equal(Rankings.F, Judged(false, 10, 0, 0, 0, Mods.None).ranking);
            // The passing cases run from 10 of 10 300s down through 19 of 20, 9 of 10, 8 of 10
            // with a miss, 7 of 10 with two misses, and 2 of 4. Hidden alone or with HardRock
            // turns X and S into XH and SH, while the 9-of-10 Hidden score stays A.
            Assert.Equal(Rankings.X, Judged(true, 10, 0, 0, 0, Mods.None).ranking);
            Assert.Equal(Rankings.XH, Judged(true, 10, 0, 0, 0, Mods.Hidden | Mods.HardRock).ranking);
            Assert.Equal(Rankings.S, Judged(true, 19, 1, 0, 0, Mods.None).ranking);
            Assert.Equal(Rankings.SH, Judged(true, 19, 1, 0, 0, Mods.Hidden).ranking);
            Assert.Equal(Rankings.A, Judged(true, 9, 1, 0, 0, Mods.Hidden).ranking);
            Assert.Equal(Rankings.B, Judged(true, 8, 1, 0, 1, Mods.None).ranking);
            Assert.Equal(Rankings.C, Judged(true, 7, 1, 0, 2, Mods.None).ranking);
            Assert.Equal(Rankings.D, Judged(true, 2, 0, 0, 2, Mods.None).ranking);
        }

        [Fact]
        public void SyncFormattedTravelsInOneChatTokenAndParsesBack()
        {
            Score s = Judged(true, 301, 102, 53, 4, Mods.DoubleTime | Mods.HardRock);
            s.countGeki = 25;
            s.countKatu = 16;
            s.totalScore = 1234567;
            s.maxCombo = 389;
            s.perfect = true;

            string sync = s.syncFormatted;
            // The sync string must hold no '+', space or line break, so it can ride as one token
            // in a '+' separated chat message.
            Assert.Equal(-1, sync.IndexOfAny(new char[] { '+', ' ', '\r', '\n' }));

            // Splitting the formatted message on '+' gives exactly five chunks only if none of the
            // other values holds a '+'.
            string[] chunks = String.Format("CHK+{0}+{1}+{2}+{3}", "checksum", 5000, 12, sync).Split('+');
            Assert.Equal(5, chunks.Length);

            // The string constructor parses the sync form back. Counts, total, combo, the perfect
            // flag, pass and mods must all round-trip.
            Score r = new Score(chunks[4]);
            Assert.Equal(new[] { 301, 102, 53, 25, 16, 4, 1234567, 389 },
                         new[] { r.count300, r.count100, r.count50, r.countGeki, r.countKatu, r.countMiss, r.totalScore, r.maxCombo });
            Assert.True(r.perfect);
            Assert.True(r.pass);
            Assert.Equal(Mods.DoubleTime | Mods.HardRock, r.enabledMods);
        }

        [Fact]
        public void ReplayDataDeltasCountFromTheLastFrameAlreadyRead()
        {
            Score s = new Score("checksum", "tester", 0, 0);
            // Two frames already in the replay, the last at 5000, so the deltas read next start
            // from 5000 rather than 0.
            s.replay.Add(new ReplayFrame(0, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));
            s.replay.Add(new ReplayFrame(5000, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));

            // A second ReadReplayData call continues from the last frame read: 5000+16=5016, then
            // 5033, then 5133. Fractional positions are kept as floats, and button values 1, 2 and
            // 3 become Left, Right and Both.
            s.ReadReplayData("16|10.5|20.25|1,17|11|21|2,");
            s.ReadReplayData("100|0|384|3,");

            Assert.Equal(5, s.replay.Count);
            Assert.Equal(new[] { 5016, 5033, 5133 }, new[] { s.replay[2].time, s.replay[3].time, s.replay[4].time });
            Assert.Equal(new Vector2(10.5f, 20.25f), s.replay[2].position);
            Assert.Equal(new Vector2(0, 384), s.replay[4].position);
            Assert.Equal(new[] { pButtonState.Left, pButtonState.Right, pButtonState.Both },
                         new[] { Score.pMouseCreate(s.replay[2].left, s.replay[2].right), Score.pMouseCreate(s.replay[3].left, s.replay[3].right),
                                 Score.pMouseCreate(s.replay[4].left, s.replay[4].right) });
        }

        [Fact]
        public void IncreaseScoreTypeValuesKeepPlayersRules()
        {
            IncreaseScoreType[] all = (IncreaseScoreType[])Enum.GetValues(typeof(IncreaseScoreType));
            // No two names may share a value, since a repeat would make the set smaller than the
            // name list.
            Assert.Equal(Enum.GetNames(typeof(IncreaseScoreType)).Length, new System.Collections.Generic.HashSet<IncreaseScoreType>(all).Count);

            // Miss kinds must be zero or negative and slider ticks and repeats positive.
            Assert.True((int)IncreaseScoreType.Miss <= 0 && (int)IncreaseScoreType.MissHpOnly <= 0 && (int)IncreaseScoreType.MissHpOnlyNoCombo <= 0);
            Assert.True((int)IncreaseScoreType.SliderTick > 0 && (int)IncreaseScoreType.SliderRepeat > 0);

            foreach (IncreaseScoreType v in all)
            {
                string name = v.ToString();
                bool hit = name.StartsWith("Hit");
                // Only names starting with "Hit" may lie between Hit50 and Hit300g, so the Hit
                // values must be contiguous in value.
                Assert.Equal(hit, v >= IncreaseScoreType.Hit50 && v <= IncreaseScoreType.Hit300g);
                if (hit)
                    Assert.Equal(name.StartsWith("Hit300") ? 12 : name.StartsWith("Hit100") ? 4 : 2, (int)v / 25);
            }
        }
    }

    [Collection("Game")]
    public class LocalScoreTests
    {
        private readonly GameHost game;

        public LocalScoreTests(GameHost game)
        {
            this.game = game;
        }

        [Fact]
        public void LocalHighScoreIsListedForItsMapAndItsReplayLoadsBack()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            Score score = null;
            int expected = 0, checkedPosition = 0, savedPosition = 0;
            bool insertedByCheck = true;
            game.Do(() =>
            {
                ScoreManager.InitializeScoreManager();
                Beatmap map = BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song");
                score = new Score(map.BeatmapChecksum, "tester", 987654, 3);
                score.count300 = 3;
                score.pass = true;
                // Adds a replay of press and release frames, whose write and read back to disk is
                // compared below.
                score.ReadReplayData("0|-500|-500|0,-1|-500|-500|0,1001|256.5|192|1,40|256.5|192|0,960|100|100|3,40|100|100|0,");
                // The expected position counts existing scores with an equal or higher total and
                // places the new score after them.
                expected = map.Scores.FindAll(s => s.totalScore >= score.totalScore).Count + 1;
                // Passing true only reports the position: the score must not appear in scoreList
                // afterwards. Passing false then saves it at the same position.
                checkedPosition = ScoreManager.NewScore(score, true);
                insertedByCheck = ScoreManager.scoreList.Contains(score);
                savedPosition = ScoreManager.NewScore(score, false);
            });
            Assert.Equal(expected, checkedPosition);
            Assert.False(insertedByCheck);
            Assert.Equal(expected, savedPosition);

            // Read back from disk, as at the next start.
            Score loaded = game.Do(() =>
            {
                // Clearing the list first makes InitializeScoreManager read scores from disk, as
                // on a new start, rather than keeping the list in memory.
                ScoreManager.scoreList = null;
                ScoreManager.InitializeScoreManager();
                // The saved score is found by its date on the map's score list, and its replay is
                // loaded from its file before comparing frames.
                Score s = BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song").Scores.Find(x => x.date == score.date);
                if (s != null)
                    s.LoadReplay();
                return s;
            });
            Assert.NotNull(loaded);
            Assert.Equal("tester", loaded.playerName);
            Assert.Equal(987654, loaded.totalScore);
            Assert.Equal(3, loaded.count300);
            Assert.True(loaded.pass);
            Assert.Equal(score.replay, loaded.replay);
        }

        [Fact]
        public void EachMapKeepsItsSixBestScores()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            const string checksum = "six-best";
            Score lowest = null;
            int[] positions = game.Do(() =>
            {
                ScoreManager.InitializeScoreManager();
                // Six scores of 1000 to 6000 on one checksum with distinct dates fill the map's
                // six places, and the 1000 score is kept as the one to be pushed out.
                for (int i = 1; i <= 6; i++)
                {
                    Score s = new Score(checksum, "tester", i * 1000, 0);
                    s.date = new DateTime(2000, 1, i);
                    ScoreManager.NewScore(s, false);
                    if (i == 1)
                        lowest = s;
                }
                Score best = new Score(checksum, "tester", 7000, 0);
                best.date = new DateTime(2000, 1, 7);
                // A check of 500 is below all six and gives -1. A check of 3000 ranks behind the
                // four scores of 3000 or more and gives 5. Saving 7000 gives 1, leaves six scores
                // on the map, and drops the 1000 score.
                return new[]
                       {
                           ScoreManager.NewScore(new Score(checksum, "tester", 500, 0), true),
                           ScoreManager.NewScore(new Score(checksum, "tester", 3000, 0), true),
                           ScoreManager.NewScore(best, false),
                           ScoreManager.scoreList.FindAll(s => s.fileChecksum == checksum).Count,
                           ScoreManager.scoreList.Contains(lowest) ? 1 : 0
                       };
            });
            Assert.Equal(new[] { -1, 5, 1, 6, 0 }, positions);
            // Dropping a score also deletes its replay file.
            Assert.False(File.Exists(ScoreManager.ReplayFilename(lowest)));
        }
    }
}
