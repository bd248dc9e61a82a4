using System;
using System.Collections.Generic;
using System.IO;
using osu.GameplayElements.Beatmaps;
using osu.Graphics.Sprites;

namespace osu.GameplayElements.Scoring
{
    /// <summary>
    /// Keeps the local high scores, best first, in scores.db beside the config file: one line per
    /// score of checksum, date ticks, syncFormatted and player name, separated by tabs. Each replay
    /// is kept in the Replays folder in the stream format.
    /// </summary>
    class ScoreManager
    {
        private const string ScoresFilename = "scores.db";
        private const int ScoresPerBeatmap = 6;

        internal static List<Score> scoreList;

        /// <summary>
        /// Loads the local scores on the first call; every call gives each beatmap its own.
        /// </summary>
        internal static void InitializeScoreManager()
        {
            if (scoreList == null)
            {
                scoreList = new List<Score>();

                if (File.Exists(ScoresFilename))
                    foreach (string line in File.ReadAllLines(ScoresFilename))
                    {
                        string[] v = line.Split(new char[] { '\t' }, 4);
                        Score s = new Score(v[2]);
                        s.fileChecksum = v[0];
                        s.date = new DateTime(Int64.Parse(v[1]));
                        s.playerName = v[3];
                        scoreList.Add(s);
                    }
            }

            foreach (Beatmap b in BeatmapManager.BeatmapAvailable)
                b.Scores = scoreList.FindAll(s => s.fileChecksum == b.BeatmapChecksum);
        }

        /// <summary>
        /// Returns the 1-based place the score takes among its beatmap's local scores, or -1 when it
        /// does not make the list. Unless checkOnly, the score is inserted and saved with its replay.
        /// </summary>
        internal static int NewScore(Score score, bool checkOnly)
        {
            List<Score> beatmapScores = scoreList.FindAll(s => s.fileChecksum == score.fileChecksum);
            int position = beatmapScores.FindAll(s => s.totalScore >= score.totalScore).Count;

            if (position >= ScoresPerBeatmap)
                return -1;
            if (checkOnly)
                return position + 1;

            scoreList.Insert(scoreList.FindAll(s => s.totalScore >= score.totalScore).Count, score);

            if (beatmapScores.Count >= ScoresPerBeatmap)
            {
                Score dropped = beatmapScores[beatmapScores.Count - 1];
                scoreList.Remove(dropped);
                File.Delete(ReplayFilename(dropped));
            }

            Directory.CreateDirectory("Replays");
            File.WriteAllText(ReplayFilename(score), score.WriteReplayData());

            List<string> lines = new List<string>();
            foreach (Score s in scoreList)
                lines.Add(s.fileChecksum + "\t" + s.date.Ticks + "\t" + s.syncFormatted + "\t" + s.playerName);
            File.WriteAllLines(ScoresFilename, lines.ToArray());

            InitializeScoreManager();

            return position + 1;
        }

        internal static string ReplayFilename(Score score)
        {
            return Path.Combine("Replays", score.fileChecksum + "-" + score.date.Ticks + ".txt");
        }

        internal static pSprite AvatarSprite;

        /// <summary>
        /// Asks the server for the player's stats, which is also the login check, and writes them
        /// or a login prompt into target. refresh downloads the avatar again.
        /// </summary>
        internal static void ShowStats(pSprite target, bool refresh)
        {
            if (osu.Configuration.ConfigManager.sUsername == "")
            {
                target.Text = "Click here to log in!";
                AvatarSprite = null;
                return;
            }

            target.Text = "Loading stats...";
            osu.Online.StringNetRequest r = new osu.Online.StringNetRequest(String.Format(osu.Constants.Urls.USER_STATS,
                osu.Configuration.ConfigManager.sUsername, osu.Configuration.ConfigManager.sPassword));
            r.onFinish += delegate(string _result, Exception e)
            {
                if (e != null)
                {
                    target.Text = "The server could not be reached.";
                    return;
                }
                if (_result.Length == 0)
                {
                    target.Text = "Login failed! Click here to try again.";
                    AvatarSprite = null;
                    return;
                }

                string[] v = _result.Split('|');
                target.Text = String.Format(GameBase.nfi, "{0} (#{1})\nScore: {2:#,0}\nAccuracy: {3:0.00}%", osu.Configuration.ConfigManager.sUsername,
                                            Int32.Parse(v[4], GameBase.nfi), Int32.Parse(v[0], GameBase.nfi), Double.Parse(v[1], GameBase.nfi) * 100);

                if (v[5] == "0")
                {
                    AvatarSprite = null;
                    return;
                }

                string file = Path.Combine("Avatars", Path.GetFileName(v[5]));
                osu.Online.FileNetRequest.RequestCompleteHandler showAvatar = delegate(string _fileLocation, Exception ex)
                {
                    if (ex != null)
                        return;
                    try
                    {
                        Microsoft.Xna.Framework.Graphics.Texture2D t = Microsoft.Xna.Framework.Graphics.Texture2D.FromFile(GameBase.graphics.GraphicsDevice, file);
                        pSprite p = new pSprite(t, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Microsoft.Xna.Framework.Vector2.Zero, 0.9f, true, Microsoft.Xna.Framework.Graphics.Color.White);
                        p.CurrentScale = 64f / 0.625f / Math.Max(t.Width, t.Height);
                        AvatarSprite = p;
                    }
                    catch (Exception e2) { Console.WriteLine(e2); }
                };

                if (File.Exists(file) && !refresh)
                    showAvatar(file, null);
                else
                {
                    osu.Online.FileNetRequest f = new osu.Online.FileNetRequest(file, String.Format(osu.Constants.Urls.USER_AVATAR, v[5]));
                    f.onFinish += showAvatar;
                    osu.Online.NetManager.AddRequest(f);
                }
            };
            osu.Online.NetManager.AddRequest(r);
        }
    }
}
