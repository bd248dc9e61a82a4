/*
 * Holds one beatmap's file, metadata, difficulty and timing data, derives tempo, star rating and a
 * grouping key from them, and fetches its online leaderboard. GetOnlineScores clears OnlineScores
 * and queues a request keyed by checksum and file name. When the request completes, the list and
 * submissionStatus are replaced and OnGotOnlineScores is raised. CancelRequests drops every
 * subscriber, so a late answer notifies no one.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Audio;

using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using osu.GameplayElements.Scoring;
using osu.Graphics;
using osu.Audio;
using osu.Online;

namespace osu.GameplayElements.Beatmaps
{
    internal delegate void GotOnlineScoresHandler(object sender);

    /// <summary>
    /// Set from the integer on the first line of the online score answer, so 0 to 4 map to Unknown
    /// through Ranked in this order.
    /// </summary>
    internal enum SubmissionStatus
    {
        Unknown,
        NotSubmitted,
        Pending,
        UpdateAvailable,
        Ranked
    }

    internal class Beatmap
    {
        internal string Filename = "";
        internal string ContainingFolder = "";
        internal string AudioFilename = "";
        internal string AudioExpectedMd5 = "";
        internal string BeatmapChecksum = "";
        internal bool AudioPresent;
        internal bool BeatmapPresent;
        internal bool IncorrectChecksum;
        internal DateTime DateModified;
        internal int BeatmapVersion = 4;

        internal string Artist = "";
        internal string Title = "";
        internal string Creator = "";
        internal string Version = "";
        internal string SortTitle = "";
        internal string DisplayTitle = "";
        internal string DisplayTitleNoArtist = "";

        internal int AudioLeadIn;
        internal int PreviewTime = -1;
        internal int SampleVolume = 100;
        internal bool Countdown = true;
        internal bool CustomColours;
        internal SampleSet DefaultSampleSet = SampleSet.Normal;

        internal int DifficultyHpDrainRate;
        internal int DifficultyCircleSize;
        internal int DifficultyOverall;
        internal double DifficultySliderMultiplier = 1.4;
        internal double DifficultySliderTickRate = 1;

        internal int ObjectCount;
        internal int countNormal;
        internal int countSlider;
        internal int countSpinner;
        /// <summary>
        /// Seconds of play between the first and last object, less breaks.
        /// </summary>
        internal int DrainLength;
        /// <summary>
        /// Start time of the last object, in ms.
        /// </summary>
        internal int TotalLength;

        internal List<TimingPoint> TimingPoints = new List<TimingPoint>();
        internal List<Score> Scores = new List<Score>();

        internal double BeatsPerMinute
        {
            // Tempo comes from the first timing point only: a beat length of 500 ms gives 60000 /
            // 500 = 120. With no timing points the result is 0 rather than indexing an empty list.
            get { return TimingPoints.Count > 0 ? 60000 / TimingPoints[0].beatLength : 0; }
        }

        /// <summary>
        /// 0 to 5: the mean of drain rate, circle size and overall difficulty, halved.
        /// </summary>
        internal double DifficultyStarsRaw
        {
            // Example: drain 5, circle size 4 and overall 6 sum to 15, and 15 / 6.0 = 2.5.
            get { return (DifficultyHpDrainRate + DifficultyCircleSize + DifficultyOverall) / 6.0; }
        }

        /// <summary>
        /// Whole stars, banded as the Difficulty tab bands them.
        /// </summary>
        internal int DifficultyStars
        {
            // Subtracting 0.25 before rounding up gives n stars for raw values above n - 0.75 up
            // to n + 0.25. So 2.5 becomes Ceiling(2.25) = 3, while 2.2 becomes Ceiling(1.95) = 2.
            get { return (int)Math.Ceiling(DifficultyStarsRaw - 0.25); }
        }

        /// <summary>
        /// The same for every difficulty of one song set.
        /// </summary>
        internal string GroupTitle
        {
            // Two sets with the same sort title but different creators get different keys.
            get { return SortTitle + "|" + Creator; }
        }

        internal SubmissionStatus submissionStatus;
        internal List<Score> OnlineScores = new List<Score>();
        internal event GotOnlineScoresHandler OnGotOnlineScores;

        /// <summary>
        /// The answer is a status line, then one line per player:
        /// player|score|combo|50|100|300|miss|katu|geki|perfect|mods|yyyyMMddHHmmss
        /// </summary>
        internal void GetOnlineScores()
        {
            OnlineScores.Clear();

            // The query carries the checksum and the bare file name, without its folder.
            StringNetRequest r = new StringNetRequest(String.Format(osu.Constants.Urls.SCORES_GET, BeatmapChecksum, System.IO.Path.GetFileName(Filename)));
            // Attached before AddRequest, so the handler is in place by the time the request is
            // queued.
            r.onFinish += delegate(string _result, Exception e)
            {
                if (e == null)
                {
                    // Empty entries are dropped, so a trailing newline adds no score line.
                    string[] lines = _result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    List<Score> scores = new List<Score>();
                    for (int i = 1; i < lines.Length; i++)
                    {
                        // Fields are read by position. A missing or non-numeric field throws from
                        // indexing or Parse, leaving OnlineScores empty from the Clear above and
                        // skipping the handler call.
                        string[] v = lines[i].Split('|');
                        Score s = new Score(BeatmapChecksum, v[0], Int32.Parse(v[1]), Int32.Parse(v[2]));
                        s.count50 = Int32.Parse(v[3]);
                        s.count100 = Int32.Parse(v[4]);
                        s.count300 = Int32.Parse(v[5]);
                        s.countMiss = Int32.Parse(v[6]);
                        s.countKatu = Int32.Parse(v[7]);
                        s.countGeki = Int32.Parse(v[8]);
                        // Only the exact text "1" counts as perfect.
                        s.perfect = v[9] == "1";
                        // The integer is a bit set of Mods values; for example, 24 is Hidden plus
                        // HardRock.
                        s.enabledMods = (Mods)Int32.Parse(v[10]);
                        // An exact pattern with invariant culture parses the same whatever the
                        // machine's regional settings.
                        s.date = DateTime.ParseExact(v[11], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        s.pass = true;
                        s.isOnline = true;
                        scores.Add(s);
                    }
                    // Status and list are assigned only after every score line has parsed, so a
                    // failure part way leaves both as they were.
                    submissionStatus = (SubmissionStatus)Int32.Parse(lines[0]);
                    OnlineScores = scores;
                }

                // Copied to a local so a CancelRequests call between the null check and the call
                // cannot leave a null delegate to invoke. The event also fires on error, with
                // OnlineScores left empty.
                GotOnlineScoresHandler h = OnGotOnlineScores;
                if (h != null)
                    h(this);
            };
            NetManager.AddRequest(r);
        }

        /// <summary>
        /// A request still under way then tells no one when it ends.
        /// </summary>
        internal void CancelRequests()
        {
            // Removes every subscriber at once, including those added by other callers.
            OnGotOnlineScores = null;
        }
    }
}
