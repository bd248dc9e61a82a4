/*
 * Keeps the game settings as a static string-to-string dictionary that LoadConfig fills from
 * osu!.cfg and SaveConfig writes back, with typed static properties that parse or format one entry
 * on each access. LoadConfig must run before anything else touches the class, since every property
 * and the IntConfiguration indexer read or write Configuration, which stays null until then.
 * Getters fall back to a built-in default when the key is absent, but the parsing getters throw
 * when a stored value does not parse. Setters change only the dictionary, so nothing reaches disk
 * until SaveConfig. Offset and the two chat flags also keep a cached copy after their first read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.GameplayElements.HitObjects;
using System.Security.Cryptography;

namespace osu.Configuration
{
    internal class ConfigManager
    {
        /// <summary>
        /// Keys are the trimmed text left of the first '=' in each line of the file, and values the
        /// trimmed text right of it. LoadConfig replaces the whole dictionary rather than clearing
        /// it.
        /// </summary>
        internal static Dictionary<string, string> Configuration;

        /// <summary>
        /// The integer settings, read from and written to Configuration, so they are loaded and
        /// saved with the rest.
        /// </summary>
        internal static readonly IntConfiguration ConfigurationInt = new IntConfiguration();

        internal class IntConfiguration
        {
            internal bool ContainsKey(string key)
            {
                return Configuration.ContainsKey(key);
            }

            internal int this[string key]
            {
                // Throws KeyNotFoundException for an absent key and FormatException for a
                // non-integer value, so check ContainsKey first when a default is wanted.
                get { return Int32.Parse(Configuration[key]); }
                set { Configuration[key] = value.ToString(); }
            }
        }

        /// <summary>
        /// The first read parses Offset once and caches it, with 0 when the key is absent, and the
        /// setter updates both the dictionary and the cache. LoadConfig does not touch the cache,
        /// so after the first read a reload leaves this getter returning the cached value.
        /// </summary>
        public static int sOffset
        {
            get
            {
                if (sOffsetLocalSet)
                    return sOffsetLocal;

                if (Configuration.ContainsKey("Offset"))
                    sOffsetLocal = Int32.Parse(Configuration["Offset"]);
                else sOffsetLocal = 0;

                sOffsetLocalSet = true;
                return sOffsetLocal;
            }
            set
            {
                Configuration["Offset"] = value.ToString();
                sOffsetLocalSet = true;
                sOffsetLocal = value;
            }
        }
        private static int sOffsetLocal;
        private static bool sOffsetLocalSet;

        public static bool sComboFire
        {
            // Stored as "1" or "0"; any other integer reads as false, and a missing key reads as
            // true.
            get
            {
                if (Configuration.ContainsKey("ComboFire"))
                    return Int32.Parse(Configuration["ComboFire"]) == 1;
                return true;
            }
            set { Configuration["ComboFire"] = value ? "1" : "0"; }
        }

        public static bool sFullscreen
        {
            // A missing key or any value other than 1 reads as false, unlike ComboFire, whose
            // default is true.
            get { return Configuration.ContainsKey("Fullscreen") && Int32.Parse(Configuration["Fullscreen"]) == 1; }
            set { Configuration["Fullscreen"] = value ? "1" : "0"; }
        }

        public static bool sOnlineDefault
        {
            get { return Configuration.ContainsKey("OnlineDefault") && Int32.Parse(Configuration["OnlineDefault"]) == 1; }
            set { Configuration["OnlineDefault"] = value ? "1" : "0"; }
        }

        public static bool sVideo
        {
            // Defaults to on: a missing key reads as true, and otherwise only 1 counts as true.
            get { return !Configuration.ContainsKey("Video") || Int32.Parse(Configuration["Video"]) == 1; }
            set { Configuration["Video"] = value ? "1" : "0"; }
        }

        public static int sBeatSnapDivisor
        {
            get
            {
                if (Configuration.ContainsKey("EditorBeatDivisor"))
                    return Int32.Parse(Configuration["EditorBeatDivisor"]);
                return 1;
            }
            set { Configuration["EditorBeatDivisor"] = value.ToString(); }
        }

        public static double sDistanceSpacing
        {
            // The stored text is parsed with GameBase.nfi and rounded to one decimal, so a saved
            // 0.84 reads back as 0.8. The default is 0.8.
            get { return Math.Round(Configuration.ContainsKey("DistanceSpacing") ? Double.Parse(Configuration["DistanceSpacing"], GameBase.nfi) : 0.8, 1); }
            set { Configuration["DistanceSpacing"] = value.ToString(GameBase.nfi); }
        }

        public static double sMouseSpeed
        {
            get { return Math.Round(Configuration.ContainsKey("MouseSpeed") ? Double.Parse(Configuration["MouseSpeed"], GameBase.nfi) : 1, 1); }
            // The dictionary keeps the full-precision text, while GameBase.mouseSpeed gets the
            // value rounded to one decimal, which matches what the getter returns.
            set { Configuration["MouseSpeed"] = value.ToString(GameBase.nfi); GameBase.mouseSpeed = Math.Round(value, 1); }
        }

        public static int sGridSize
        {
            get { return Configuration.ContainsKey("EditorGridSize") ? Int32.Parse(Configuration["EditorGridSize"]) : 32; }
            set { Configuration["EditorGridSize"] = value.ToString(); }
        }

        public static Slider.CurveTypes sSliderCurveType
        {
            // The stored text is an enum member name as written by the setter, and Enum.Parse
            // throws if it names no member of Slider.CurveTypes. Bezier is the default.
            get { return Configuration.ContainsKey("EditorSliderCurveType") ? (Slider.CurveTypes)Enum.Parse(typeof(Slider.CurveTypes), Configuration["EditorSliderCurveType"]) : Slider.CurveTypes.Bezier; }
            set { Configuration["EditorSliderCurveType"] = value.ToString(); }
        }

        public static string sUsername
        {
            get { return Configuration.ContainsKey("Username") ? Configuration["Username"] : ""; }
            set { Configuration["Username"] = value; }
        }

        public static string sPassword
        {
            get { return Configuration.ContainsKey("Password") ? Configuration["Password"] : ""; }
            set { Configuration["Password"] = value; }
        }

        public static string sSkin
        {
            get { return Configuration.ContainsKey("Skin") ? Configuration["Skin"] : "Default"; }
            set { Configuration["Skin"] = value; }
        }

        public static bool sLoadSubmittedThread
        {
            get { return !Configuration.ContainsKey("LoadSubmittedThread") || Int32.Parse(Configuration["LoadSubmittedThread"]) == 1; }
            set { Configuration["LoadSubmittedThread"] = value ? "1" : "0"; }
        }
        /// <summary>
        /// Uses the same caching pattern as sOffset: parsed once, false when absent, and the setter
        /// writes both the dictionary and the cached value.
        /// </summary>
        public static bool sAutoChatLogin
        {
            get
            {
                if (sAutoChatLoginLocalSet)
                    return sAutoChatLoginLocal;

                if (Configuration.ContainsKey("AutoChatLogin"))
                    sAutoChatLoginLocal = Int32.Parse(Configuration["AutoChatLogin"]) == 1;
                else sAutoChatLoginLocal = false;

                sAutoChatLoginLocalSet = true;
                return sAutoChatLoginLocal;
            }
            set
            {
                Configuration["AutoChatLogin"] = value ? "1" : "0";
                sAutoChatLoginLocalSet = true;
                sAutoChatLoginLocal = value;
            }
        }
        private static bool sAutoChatLoginLocal;
        private static bool sAutoChatLoginLocalSet;

        /// <summary>
        /// Cached like sAutoChatLogin, but a missing key reads as true.
        /// </summary>
        public static bool sAutoChatHide
        {
            get
            {
                if (sAutoChatHideLocalSet)
                    return sAutoChatHideLocal;

                if (Configuration.ContainsKey("AutoChatHide"))
                    sAutoChatHideLocal = Int32.Parse(Configuration["AutoChatHide"]) == 1;
                else sAutoChatHideLocal = true;

                sAutoChatHideLocalSet = true;
                return sAutoChatHideLocal;
            }
            set
            {
                Configuration["AutoChatHide"] = value ? "1" : "0";
                sAutoChatHideLocalSet = true;
                sAutoChatHideLocal = value;
            }
        }
        private static bool sAutoChatHideLocal;
        private static bool sAutoChatHideLocalSet;

        public static int sWidth
        {
            get { return Configuration.ContainsKey("Width") ? Int32.Parse(Configuration["Width"]) : GameBase.WindowDefaultWidth; }
            set { Configuration["Width"] = value.ToString(); }
        }

        public static int sHeight
        {
            get { return Configuration.ContainsKey("Height") ? Int32.Parse(Configuration["Height"]) : GameBase.WindowDefaultHeight; }
            set { Configuration["Height"] = value.ToString(); }
        }

        public static int sVolumeUniversal
        {
            // Each of the three volume settings defaults to 100 when absent, and no range is
            // enforced here.
            get { return Configuration.ContainsKey("VolumeUniversal") ? Int32.Parse(Configuration["VolumeUniversal"]) : 100; }
            set { Configuration["VolumeUniversal"] = value.ToString(); }
        }

        public static int sVolumeMusic
        {
            get { return Configuration.ContainsKey("VolumeMusic") ? Int32.Parse(Configuration["VolumeMusic"]) : 100; }
            set { Configuration["VolumeMusic"] = value.ToString(); }
        }

        public static int sVolumeEffect
        {
            get { return Configuration.ContainsKey("VolumeEffect") ? Int32.Parse(Configuration["VolumeEffect"]) : 100; }
            set { Configuration["VolumeEffect"] = value.ToString(); }
        }


        internal static void LoadConfig()
        {
            // A fresh dictionary is created before the file check, so a missing osu!.cfg leaves it
            // empty rather than holding values from an earlier load.
            Configuration = new Dictionary<string, string>();

            if (!File.Exists("osu!.cfg"))
                return;

            StreamReader sr = File.OpenText("osu!.cfg");

            while (!sr.EndOfStream)
            {
                // The key ends at the first '=', and the value is the rest of the line. Lines without
                // '=' are skipped, and a repeated key keeps its last value.
                string[] split = sr.ReadLine().Split(new char[] { '=' }, 2);
                if (split.Length < 2)
                    continue;
                // Whitespace on both sides is dropped, which undoes the spaces SaveConfig puts
                // around '='. For example, "Skin = Default" gives the key "Skin" and the value
                // "Default".
                Configuration[split[0].Trim()] = split[1].Trim();
            }

            sr.Close();
        }

        internal static void SaveConfig()
        {
            // Overwrites osu!.cfg entirely, because append is false. It writes every key in the
            // dictionary, including keys that no property reads.
            StreamWriter sw = new StreamWriter("osu!.cfg", false);

            foreach (KeyValuePair<string, string> pair in Configuration)
            {
                // Written as "key = value". LoadConfig splits at the first '=', so values may
                // contain '=' but keys must not.
                sw.WriteLine("{0} = {1}", pair.Key, pair.Value);
            }

            sw.Close();
        }
    }
}
