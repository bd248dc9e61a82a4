/*
 * Builds the in-memory beatmap library by walking the songs directory. ProcessBeatmaps clears the
 * shared list and the TreeManager tree, then ProcessFolder recurses through each folder. It adds
 * one tree level per folder and one Beatmap per .osu file, or a single audio-only entry for a
 * folder that has audio but no .osu file. ProcessHeaders reads each .osu file line by line to fill
 * in metadata, difficulty values, timing points, object counts and lengths, and it also sets the
 * global AudioEngine sample options as it goes. Lookups search BeatmapAvailable by file name or
 * checksum, and the two difficulty helpers scale a 0 to 10 setting for the mods of the score being
 * played.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using osu_common.Helpers;
using osu.Audio;
using osu.Graphics.Drawables;
using osu.Graphics.Renderers;
using System.Security.Cryptography;
using Managers;
using osu.Game_Modes.Options_Forms;
using osu_common;
using BassNamespace;
using System.Net;
using osu.Graphics.Skins;
using Microsoft.Xna.Framework.Input;

namespace osu.Gameplay_Elements
{
    internal class BeatmapManager
    {
        /// <summary>
        /// Flat list of every entry found by the last ProcessBeatmaps run, in the order visited.
        /// The tree under TreeManager.Root holds the same objects grouped by folder.
        /// </summary>
        internal static List<Beatmap> BeatmapAvailable;
        /// <summary>
        /// Rebound by SetCurrent, and null when no entry matches the requested file name.
        /// </summary>
        internal static Beatmap Current;
        internal static int TotalAudioOnly;
        internal static int TotalUniqueFolders;

        /// <summary>
        /// The mods apply only while playing and with a current score: EasyMode halves the value,
        /// and HardRock multiplies it by 1.3 with a cap of 10. When both are on, both apply in that
        /// order. The result maps 0..10 onto -1..1. For example, 8 with HardRock becomes 10.4, is
        /// capped to 10 and returns 1, while an unmodded 5 returns 0.
        /// </summary>
        internal static double AdjustDifficulty(double difficulty)
        {
            if (GameBase.GameState == GameStates.Play && Game_Modes.Player.currentScore != null && ModManager.CheckActive(Game_Modes.Player.currentScore.enabledMods,Mods.EasyMode))
                difficulty = Math.Max(0, difficulty / 2);
            if (GameBase.GameState == GameStates.Play && Game_Modes.Player.currentScore != null && ModManager.CheckActive(Game_Modes.Player.currentScore.enabledMods,Mods.HardRock))
                difficulty = Math.Min(10, difficulty * 1.3);

            return (difficulty - 5) / 5; 
        }

        /// <summary>
        /// Interpolates piecewise linearly so that 0 gives min, 5 gives mid and 10 gives max, and
        /// HardRock multiplies by 1.4 here. With min 1, mid 3 and max 4, a difficulty of 7 gives 3
        /// + 1 * 2 / 5 = 3.4, and a difficulty of 3 gives 3 - 2 * 2 / 5 = 2.2. Only the HardRock
        /// cap limits the upper end, so an unmodded value past 10 goes beyond max.
        /// </summary>
        internal static double MapDifficultyRange(double difficulty, double min, double mid, double max)
        {
            if (GameBase.GameState == GameStates.Play && Game_Modes.Player.currentScore != null && ModManager.CheckActive(Game_Modes.Player.currentScore.enabledMods, Mods.EasyMode))
                difficulty = Math.Max(0, difficulty / 2);
            if (GameBase.GameState == GameStates.Play && Game_Modes.Player.currentScore != null && ModManager.CheckActive(Game_Modes.Player.currentScore.enabledMods, Mods.HardRock))
                difficulty = Math.Min(10, difficulty * 1.4);

            if (difficulty > 5)
                return mid + ((max - mid) * (difficulty - 5) / 5);
            if (difficulty < 5)
                return mid - ((mid - min) * (5 - difficulty) / 5);

            return mid;
        }

        /// <summary>
        /// Matches with string.Equals, which is ordinal and case-sensitive, and takes the first
        /// match. Current becomes null when nothing matches.
        /// </summary>
        internal static void SetCurrent(string filename)
        {
            Current = BeatmapAvailable.Find(delegate(Beatmap b) { return b.Filename.Equals(filename); });
        }

        internal static Beatmap GetBeatmap(string filename)
        {
            return BeatmapAvailable.Find(delegate(Beatmap b) { return b.Filename.Equals(filename); });
        }

        /// <summary>
        /// BeatmapPresent is tested first, so audio-only entries, which never pass through
        /// ProcessHeaders, are skipped before their checksum is read.
        /// </summary>
        internal static Beatmap GetBeatmapByChecksum(string hash)
        {
            return BeatmapAvailable.Find(delegate(Beatmap b) { return b.BeatmapPresent && b.BeatmapChecksum.Equals(hash); });
        }

        internal static bool CheckNewFiles()
        {
            // The name is fully qualified because inside this class ProcessBeatmaps would resolve
            // to the method below rather than to the options-form class.
            return Game_Modes.Options_Forms.ProcessBeatmaps.Check();
        }

        internal static void ProcessBeatmaps()
        {
            if (BeatmapAvailable == null)
                BeatmapAvailable = new List<Beatmap>();
            else
                BeatmapAvailable.Clear();

            // The tree, the counters and the list are all rebuilt from scratch, so each run
            // reflects only what is on disk now. The existing list object is reused, so other
            // holders of it see the new contents.
            TreeManager.Root.Children.Clear();
            TotalUniqueFolders = 0;
            TotalAudioOnly = 0;

            // The relative path is resolved against the current working directory, and
            // Directory.GetDirectories throws if songs does not exist. Only subfolders of songs
            // are scanned, not files sitting directly in it.
            foreach (string folder in Directory.GetDirectories("songs"))
                ProcessFolder(folder, TreeManager.Root);

            Console.WriteLine("Loaded " + BeatmapAvailable.Count);

            // The old Current object is no longer in the rebuilt list, so it is swapped for the
            // new entry with the same file name, or set to null if that file is gone.
            if (Current != null)
                SetCurrent(Current.Filename);
        }

        internal static WebClient webClient = new WebClient();

        internal static void ProcessFolder(string folder, TreeLevel parent)
        {
            TreeLevel thisFolder = new TreeLevel(folder, parent);
            parent.Children.Add(thisFolder);

            // The first .ogg returned wins over any .mp3, and that file becomes the default audio
            // for every beatmap in the folder. An .osu file can override it through its
            // AudioFilename key.
            string[] oggSearch = Directory.GetFiles(folder, "*.ogg");
            string[] mp3Search = Directory.GetFiles(folder, "*.mp3");

            string audioFilename = "";

            if (oggSearch.Length > 0)
                audioFilename = oggSearch[0];
            else if (mp3Search.Length > 0)
                audioFilename = mp3Search[0];

            int folderBeatmaps = 0;

            foreach (string file in Directory.GetFiles(folder, "*.osu"))
            {
                folderBeatmaps++;
                Beatmap newBeatmap = new Beatmap();

                newBeatmap.ContainingFolder = folder;
                newBeatmap.AudioFilename = audioFilename;
                newBeatmap.AudioPresent = true;
                newBeatmap.BeatmapPresent = true;

                newBeatmap.Filename = file;

                ProcessHeaders(newBeatmap);

                if (newBeatmap.AudioPresent || newBeatmap.BeatmapPresent)
                {
                    BeatmapAvailable.Add(newBeatmap);
                    thisFolder.Beatmaps.Add(newBeatmap);
                }
            }

            // A folder with audio but no .osu file still gets an entry so the song can be picked.
            // Its Filename names a .osu file after the audio file, but no such file is in the
            // folder, and BeatmapPresent is not set to true.
            if (folderBeatmaps == 0 && audioFilename.Length > 0)
            {
                Beatmap newBeatmap = new Beatmap();
                newBeatmap.AudioFilename = audioFilename;
                newBeatmap.Filename = string.Format("{0}\\{1}.osu", folder, Path.GetFileNameWithoutExtension(audioFilename));
                newBeatmap.DisplayTitle = Path.GetFileName(audioFilename);
                newBeatmap.SortTitle = Path.GetFileName(audioFilename);
                newBeatmap.AudioPresent = true;
                newBeatmap.ContainingFolder = folder;

                BeatmapAvailable.Add(newBeatmap);
                thisFolder.Beatmaps.Add(newBeatmap);

                TotalAudioOnly++;
            }

            if (folderBeatmaps > 0)
                TotalUniqueFolders++;

            // Subfolders are visited after the folder's own files, and each becomes a child level
            // of this one.
            foreach (string subFolder in Directory.GetDirectories(folder))
                ProcessFolder(subFolder, thisFolder);
        }

        internal static void ProcessHeaders(Beatmap b)
        {
            #region Clean up
            // Every derived field is reset first, so parsing the same Beatmap again starts from
            // defaults, and version 4 is assumed until a format line says otherwise.
            // AudioEngine.CustomSamples is global, so the file parsed last decides its value.
            b.TimingPoints.Clear();
            b.PreviewTime = -1;
            b.AudioLeadIn = 0;
            b.ObjectCount = 0;
            b.DrainLength = 0;
            b.countSlider = 0;
            b.countNormal = 0;
            b.countSpinner = 0;
            b.BeatmapVersion = 4;
            b.DefaultSampleSet = SampleSet.Normal;
            AudioEngine.CustomSamples = false;
            b.IncorrectChecksum = false;
            #endregion

            b.BeatmapPresent = File.Exists(b.Filename);

            if (!b.BeatmapPresent)
                return;

            // The checksum is taken with GameBase.GetMd5 before parsing, and GetBeatmapByChecksum
            // looks entries up by this value.
            b.BeatmapChecksum = GameBase.GetMd5(b.Filename);

            StreamReader sr = File.OpenText(b.Filename);

            b.DateModified = File.GetLastWriteTimeUtc(b.Filename);

            FileSection section = FileSection.Unknown;
            int drainSubtract = 0;

            int firstObject = -1;
                int lastObject = -1;

            using (sr)
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().Trim();

                if (line.Length == 0)
                    continue;

                // The number after the last 'v' is the format version, so "osu file format v3"
                // gives 3. Files older than version 4 switch custom samples on.
                if (line.Contains("osu file format"))
                {
                    b.BeatmapVersion = int.Parse(line.Remove(0, line.LastIndexOf('v') + 1));
                    AudioEngine.CustomSamples = b.BeatmapVersion < 4;
                }

                string key = "";
                string val = "";

                // Key and value split at the first ':', so values may contain further colons.
                // Lines with no ':' leave both empty.
                if (line.IndexOf(':') >= 0)
                {
                    key = line.Remove(line.IndexOf(':')).Trim();
                    val = line.Substring(line.IndexOf(':') + 1).Trim();
                }

                // An unknown section name throws inside Enum.Parse. The catch sets the section to
                // Unknown, so its lines are skipped.
                if (line[0] == '[')
                {
                    try
                    {
                        section = (FileSection)Enum.Parse(typeof(FileSection), line.Trim(new char[] { '[', ']' }));
                    }
                    catch { section = FileSection.Unknown; continue; }
                    continue;
                }

                string[] split = line.Split(',');

                switch (section)
                {
                    case FileSection.TimingPoints:
                        // A five-field line gives the offset, the beat length, a time signature
                        // name, a sample set name and a flag that is true only for "1". A
                        // two-field line gives the offset and beat length, and lines with other
                        // field counts are dropped.
                        if (split.Length == 5)
                            b.TimingPoints.Add(new TimingPoint(double.Parse(split[0].Trim(), GameBase.nfi), double.Parse(split[1].Trim(), GameBase.nfi), (TimeSignatures)Enum.Parse(typeof(TimeSignatures), split[2].Trim()), (SampleSet)Enum.Parse(typeof(SampleSet), split[3].Trim()), split[4].Trim()=="1"));
                        else if (split.Length == 2)
                            b.TimingPoints.Add(new TimingPoint(double.Parse(split[0].Trim(), GameBase.nfi), double.Parse(split[1].Trim(), GameBase.nfi)));
                        break;
                    case FileSection.General:
                        switch (key)
                        {
                            case "SampleSet":
                                b.DefaultSampleSet = (SampleSet)Enum.Parse(typeof(SampleSet), val);
                                AudioEngine.CurrentSampleSet = b.DefaultSampleSet;
                                break;
                            case "CustomSamples":
                                AudioEngine.CustomSamples = int.Parse(val) == 1;
                                break;
                            case "AudioFilename":
                                if (val.Length > 0)
                                    b.AudioFilename = string.Format("{0}\\{1}", b.ContainingFolder, val); break;
                            case "AudioHash":
                                b.AudioExpectedMd5 = val; break;
                            case "AudioLeadIn":
                                b.AudioLeadIn = int.Parse(val); break;
                            case "PreviewTime":
                                b.PreviewTime = int.Parse(val); break;
                        }
                        break;
                    case FileSection.Metadata:
                        switch (key)
                        {
                            case "Artist":
                                b.Artist = val; break;
                            case "Title":
                                b.Title = val; break;
                            case "Creator":
                                b.Creator = val; break;
                            case "Version":
                                b.Version = val; break;
                        }
                        break;
                    case FileSection.Difficulty:

                        switch (key)
                        {
                            case "HPDrainRate":
                                // These three values are parsed as integers, so a value with a
                                // fraction throws. The two slider values below accept decimals.
                                b.DifficultyHpDrainRate = int.Parse(val, GameBase.nfi); break;
                            case "CircleSize":
                                b.DifficultyCircleSize = int.Parse(val, GameBase.nfi); break;
                            case "OverallDifficulty":
                                b.DifficultyOverall = int.Parse(val, GameBase.nfi); break;
                            case "SliderMultiplier":
                                b.DifficultySliderMultiplier = double.Parse(val, GameBase.nfi); break;
                            case "SliderTickRate":
                                b.DifficultySliderTickRate = double.Parse(val, GameBase.nfi); break;
                        }

                        break;
                    case FileSection.Events:
                        int evtType;
                        // Only break events count: fields 1 and 2 are the break's start and end
                        // times, and their sum is later taken off the drain length. The continue
                        // just moves on to the next line.
                        if (!int.TryParse(split[0], out evtType) || evtType != (int)EventTypes.Break) continue;
                        drainSubtract += int.Parse(split[2]) - int.Parse(split[1]);
                        break;
                    case FileSection.HitObjects:
                        // Field 2 is the object's time and field 3 its type flags. The first
                        // object's time is taken once, while lastObject is updated on every line,
                        // so it ends as the time on the last line of the section.
                        if (firstObject == -1) firstObject = int.Parse(split[2]);

                        HitObjectType type = (HitObjectType)int.Parse(split[3]);

                        // An object with both the Normal and Slider bits counts only as normal.
                        // Spinner is tested separately and can be counted as well.
                        if ((type & HitObjectType.Normal) > 0)
                            b.countNormal++;
                        else if ((type & HitObjectType.Slider) > 0)
                            b.countSlider++;
                        if ((type & HitObjectType.Spinner) > 0)
                            b.countSpinner++;

                        lastObject = int.Parse(split[2]);
                        b.ObjectCount++;
                        break;
                    case FileSection.Colours:
                        // Any non-empty line in Colours marks the beatmap as having custom
                        // colours, but the colours themselves are not read here.
                        b.CustomColours = true;
                        break;
                }
            }

            sr.Close();

            // With artist "A", title "B" and version "Hard", SortTitle is "A - B" and DisplayTitle
            // is "A - B [Hard]". With neither artist nor title, both fall back to the file name
            // without the version.
            if (b.Artist.Length > 0)
                b.SortTitle = b.Artist + " - " + b.Title;
            else if (b.Title.Length > 0)
                b.SortTitle = b.Title;
            else
                b.SortTitle = Path.GetFileName(b.Filename);

            string version = b.Version != "" ? " [" + b.Version + "]" : "";
            if (b.Artist.Length > 0)
                b.DisplayTitle = b.Artist + " - " + b.Title + version;
            else if (b.Title.Length > 0)
                b.DisplayTitle = b.Title + version;
            else
                b.DisplayTitle = Path.GetFileName(b.Filename);

            // Times are in milliseconds, so integer division gives whole seconds of play minus
            // breaks. A first object at 1000, a last at 91500 and 10000 of breaks give 80500 /
            // 1000 = 80. TotalLength is the last object's time in milliseconds, or -1 when there
            // are no hit objects.
            b.DrainLength = ((lastObject - firstObject - drainSubtract) / 1000);
            b.TotalLength = lastObject;
        }
    }
}
