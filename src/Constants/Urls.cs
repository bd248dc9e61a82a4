namespace osu.Constants
{
    class Urls
    {
        /// <summary>
        /// string.Format fills u, p and r from arguments {0}, {1} and {2}, in that order.
        /// </summary>
        public const string SUBMIT_GET_ID = @"http://community-site.example/web/osu-bmsubmit-getid2.php?u={0}&p={1}&r={2}";
        public const string USER_AVATAR = @"http://community-site.example/forum/download.php?avatar={0}";
        /// <summary>
        /// Ends with a slash so a file name can be appended directly.
        /// </summary>
        public const string PATH_MAPS = @"http://community-site.example/web/maps/";
        public const string USER_STATS = @"http://community-site.example/web/osu-stat.php?u={0}&p={1}";
        /// <summary>
        /// Beatmap checksum and file name.
        /// </summary>
        public const string SCORES_GET = @"http://community-site.example/web/osu-getscores.php?c={0}&f={1}";
        public const string SCORE_SUBMIT = @"http://community-site.example/web/osu-submit.php?u={0}&p={1}";
        /// <summary>
        /// Beatmap checksum and player name.
        /// </summary>
        public const string REPLAY_GET = @"http://community-site.example/web/osu-getreplay.php?c={0}&u={1}";
        /// <summary>
        /// Posts the .osz as the part "osz"; u, p and the set id from SUBMIT_GET_ID.
        /// </summary>
        public const string SUBMIT_UPLOAD = @"http://community-site.example/web/osu-bmsubmit-upload.php?u={0}&p={1}&s={2}";
        internal const string CUSTOM_SAMPLES = @"http://community-site.example/forum/viewtopic.php?f=10&t=729";
        public const string CUSTOM_COUNTDOWN = @"http://community-site.example/forum/viewtopic.php?f=15&t=2003";
    }
}
