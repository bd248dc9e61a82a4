using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace osu.GameplayElements.Scoring
{
    /// <summary>
    /// One play of one beatmap: its counts, score, mods, HP graph and replay.
    /// </summary>
    class Score
    {
        internal int count100;
        internal int count300;
        internal int count50;
        internal int countGeki;
        internal int countKatu;
        internal int countMiss;
        internal DateTime date;
        internal Mods enabledMods;
        internal string fileChecksum;
        internal List<Vector2> hpGraph;
        internal bool isOnline;
        internal int maxCombo;
        internal bool pass;
        internal bool perfect;
        internal string playerName;
        internal List<ReplayFrame> replay = new List<ReplayFrame>();
        internal List<bool> scoringSectionResults = new List<bool>();
        internal int totalScore;

        internal Score(string beatmapChecksum, string playerName, int totalScore, int maxCombo)
        {
            fileChecksum = beatmapChecksum;
            this.playerName = playerName;
            this.totalScore = totalScore;
            this.maxCombo = maxCombo;
            date = DateTime.Now;
        }

        /// <summary>
        /// Reads back the text made by syncFormatted.
        /// </summary>
        internal Score(string syncFormatted)
        {
            string[] v = syncFormatted.Split('|');
            count300 = Int32.Parse(v[0]);
            count100 = Int32.Parse(v[1]);
            count50 = Int32.Parse(v[2]);
            countGeki = Int32.Parse(v[3]);
            countKatu = Int32.Parse(v[4]);
            countMiss = Int32.Parse(v[5]);
            totalScore = Int32.Parse(v[6]);
            maxCombo = Int32.Parse(v[7]);
            perfect = Boolean.Parse(v[8]);
            pass = Boolean.Parse(v[9]);
            enabledMods = (Mods)Int32.Parse(v[10]);
            date = DateTime.Now;
        }

        /// <summary>
        /// Counts, score, combo, flags and mods in one token with no '+', space or line break, so it
        /// can travel inside a CHK message.
        /// </summary>
        internal string syncFormatted
        {
            get
            {
                return String.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}", count300, count100, count50,
                                     countGeki, countKatu, countMiss, totalScore, maxCombo, perfect, pass,
                                     (int)enabledMods);
            }
        }

        /// <summary>
        /// 300s, 100s and 50s weighted over 300 points per judgement, misses included; 0 to 1.
        /// </summary>
        internal float accuracy
        {
            get
            {
                int total = count300 + count100 + count50 + countMiss;
                if (total == 0) return 0;
                return (float)(count300 * 300 + count100 * 100 + count50 * 50) / (total * 300);
            }
        }

        /// <summary>
        /// F for a play that did not pass; otherwise by accuracy, with the H grades under Hidden.
        /// </summary>
        internal Rankings ranking
        {
            get
            {
                if (!pass) return Rankings.F;

                bool hidden = ModManager.CheckActive(enabledMods, Mods.Hidden);
                float acc = accuracy;

                if (acc == 1) return hidden ? Rankings.XH : Rankings.X;
                if (acc >= 0.95f) return hidden ? Rankings.SH : Rankings.S;
                if (acc >= 0.9f) return Rankings.A;
                if (acc >= 0.8f) return Rankings.B;
                if (acc >= 0.7f) return Rankings.C;
                return Rankings.D;
            }
        }

        internal static pButtonState pMouseCreate(ButtonState left, ButtonState right)
        {
            return (left == ButtonState.Pressed ? pButtonState.Left : pButtonState.None) |
                   (right == ButtonState.Pressed ? pButtonState.Right : pButtonState.None);
        }

        /// <summary>
        /// Appends frames written as "delta|x|y|buttons,", each delta counted from the last frame
        /// already in the replay.
        /// </summary>
        internal void ReadReplayData(string data)
        {
            int time = replay.Count > 0 ? replay[replay.Count - 1].time : 0;

            foreach (string frame in data.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] v = frame.Split('|');
                time += Int32.Parse(v[0]);
                replay.Add(new ReplayFrame(time, new Vector2(Single.Parse(v[1], GameBase.nfi), Single.Parse(v[2], GameBase.nfi)),
                                           (pButtonState)Int32.Parse(v[3])));
            }
        }

        /// <summary>
        /// The replay in the format ReadReplayData reads, deltas counted from 0.
        /// </summary>
        internal string WriteReplayData()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int lastTime = 0;
            foreach (ReplayFrame f in replay)
            {
                sb.AppendFormat("{0}|{1}|{2}|{3},", f.time - lastTime, f.position.X.ToString(GameBase.nfi),
                                f.position.Y.ToString(GameBase.nfi), (int)pMouseCreate(f.left, f.right));
                lastTime = f.time;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a local score's replay from the file ScoreManager saved it to.
        /// </summary>
        internal void LoadReplay()
        {
            string filename = ScoreManager.ReplayFilename(this);
            if (File.Exists(filename))
                ReadReplayData(File.ReadAllText(filename));
        }

        internal event GotReplayDataHandler GotReplayData;

        private bool submitted;

        /// <summary>
        /// Posts the score line and the replay in the stream format, once per play. Score line:
        /// checksum|score|combo|50|100|300|miss|katu|geki|perfect|mods|yyyyMMddHHmmss|pass
        /// </summary>
        internal void SubmitScore()
        {
            if (submitted)
                return;
            submitted = true;

            string line = String.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}", fileChecksum, totalScore,
                                        maxCombo, count50, count100, count300, countMiss, countKatu, countGeki, perfect ? 1 : 0,
                                        (int)enabledMods, date.ToString("yyyyMMddHHmmss"), pass ? 1 : 0);

            osu.Online.FileUploadNetRequest r = new osu.Online.FileUploadNetRequest(System.Text.Encoding.UTF8.GetBytes(WriteReplayData()),
                String.Format(osu.Constants.Urls.SCORE_SUBMIT, osu.Configuration.ConfigManager.sUsername, osu.Configuration.ConfigManager.sPassword),
                delegate(string boundary)
                {
                    return "--" + boundary + "\r\nContent-Disposition: form-data; name=\"score\"\r\n\r\n" + line + "\r\n--" + boundary +
                           "\r\nContent-Disposition: form-data; name=\"replay\"; filename=\"replay\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                });
            r.onFinish += delegate(string _result, Exception e) { Console.WriteLine(e != null ? e.ToString() : "score submission: " + _result); };
            osu.Online.NetManager.AddRequest(r);
        }

        /// <summary>
        /// Fetches an online score's replay; replay is null when that fails.
        /// </summary>
        internal void GetReplayData()
        {
            osu.Online.StringNetRequest r = new osu.Online.StringNetRequest(String.Format(osu.Constants.Urls.REPLAY_GET, fileChecksum, playerName));
            r.onFinish += delegate(string _result, Exception e)
            {
                if (e == null)
                {
                    replay = new List<ReplayFrame>();
                    ReadReplayData(_result);
                }
                else
                    replay = null;

                if (GotReplayData != null)
                    GotReplayData(this);
            };
            osu.Online.NetManager.AddRequest(r);
        }
    }
}
