using System;
using System.Collections.Generic;
using osu.GameplayElements.Events;
using osu.GameplayElements.HitObjects;
using System.IO;
using osu.Graphics.Sprites;
using osu.Audio;
using Microsoft.Xna.Framework;
using System.Windows.Forms;
using osu.Forms;
using Microsoft.Xna.Framework.Input;
using osu.Helpers;
using System.Net;
using System.Web;
#if DIAGNOSTICS
#endif


namespace osu.GameplayElements.Beatmaps
{
    class BeatmapManager
    {
        internal static List<Beatmap> BeatmapAvailable;
        internal static Beatmap Current;

        internal static int TotalAudioOnly;
        internal static int TotalUniqueFolders;

        internal static WebClient webClient = new WebClient();

        internal static double AdjustDifficulty(double difficulty)
        {
            if (GameBase.GameState == GameStates.Play && osu.GameModes.Player.currentScore != null && ModManager.CheckActive(osu.GameModes.Player.currentScore.enabledMods, Mods.EasyMode))
                difficulty = Math.Max(0, difficulty / 2);
            if (GameBase.GameState == GameStates.Play && osu.GameModes.Player.currentScore != null && ModManager.CheckActive(osu.GameModes.Player.currentScore.enabledMods, Mods.HardRock))
                difficulty = Math.Min(10, difficulty * 1.3);
            return (difficulty - 5) / 5;
        }

        internal static double MapDifficultyRange(double difficulty, double min, double mid, double max)
        {
            if (GameBase.GameState == GameStates.Play && osu.GameModes.Player.currentScore != null && ModManager.CheckActive(osu.GameModes.Player.currentScore.enabledMods, Mods.EasyMode))
                difficulty = Math.Max(0, difficulty / 2);
            if (GameBase.GameState == GameStates.Play && osu.GameModes.Player.currentScore != null && ModManager.CheckActive(osu.GameModes.Player.currentScore.enabledMods, Mods.HardRock))
                difficulty = Math.Min(10, difficulty * 1.4);

            if (difficulty > 5) return mid + (max - mid) * (difficulty - 5) / 5;
            if (difficulty < 5) return mid - (mid - min) * (5 - difficulty) / 5;
            return mid;
        }

        internal static void SetCurrent(string filename)
        {
            Current = BeatmapAvailable.Find(delegate(Beatmap b) { return b.Filename.Equals(filename); });
        }

        internal static Beatmap GetBeatmap(string filename)
        {
            return BeatmapAvailable.Find(delegate(Beatmap b) { return b.Filename.Equals(filename); });            
        }

        internal static  Beatmap GetBeatmapByChecksum(string hash)
        {
            return BeatmapAvailable.Find(delegate(Beatmap b) { return b.BeatmapPresent && b.BeatmapChecksum.Equals(hash); });
        }

        internal static bool CheckNewFiles()
        {
            return osu.Forms.ProcessBeatmaps.Check();
        }

        internal static void ProcessBeatmaps()
        {
            if (BeatmapAvailable == null)
                BeatmapAvailable = new List<Beatmap>();
            else
                BeatmapAvailable.Clear();
            BeatmapTreeManager.Root.Children.Clear();

            TotalUniqueFolders = 0;
            TotalAudioOnly = 0;

            foreach (string folder in Directory.GetDirectories("Songs"))
                ProcessFolder(folder, BeatmapTreeManager.Root);

            Console.WriteLine("Loaded " + BeatmapAvailable.Count);

            if (Current != null)
                SetCurrent(Current.Filename);
        }

        internal static void ProcessFolder(string folder, BeatmapTreeLevel parent)
        {
            BeatmapTreeLevel currentFolder = new BeatmapTreeLevel(folder, parent);
            parent.Children.Add(currentFolder);

            string[] oggList = Directory.GetFiles(folder, "*.ogg");
            string[] mp3List = Directory.GetFiles(folder, "*.mp3");
            string audioFileName = "";

            if (oggList.Length > 0)
                audioFileName = oggList[0];
            else if (mp3List.Length > 0)
                audioFileName = mp3List[0];

            int count = 0;

            foreach (string file in Directory.GetFiles(folder, "*.osu"))
            {
                count++;

                Beatmap b = new Beatmap();
                b.ContainingFolder = folder;
                b.AudioFilename = audioFileName;
                b.AudioPresent = true;
                b.BeatmapPresent = true;
                b.Filename = file;
                ProcessHeaders(b);

                if (b.AudioPresent || b.BeatmapPresent)
                {
                    BeatmapAvailable.Add(b);
                    currentFolder.Beatmaps.Add(b);
                }
            }

            if (count == 0 && audioFileName.Length > 0)
            {
                Beatmap b = new Beatmap();
                b.AudioFilename = audioFileName;
                b.Filename = Path.Combine(folder, Path.GetFileNameWithoutExtension(audioFileName) + ".osu");
                b.DisplayTitle = Path.GetFileName(audioFileName);
                b.SortTitle = Path.GetFileName(audioFileName);
                b.AudioPresent = true;
                b.ContainingFolder = folder;
                BeatmapAvailable.Add(b);
                currentFolder.Beatmaps.Add(b);
                TotalAudioOnly++;
            }

            if (count > 0)
                TotalUniqueFolders++;

            foreach (string subFolder in Directory.GetDirectories(folder))
                ProcessFolder(subFolder, currentFolder);
        }

        internal static void ProcessHeaders(Beatmap b)
        {
            b.TimingPoints.Clear();
            b.PreviewTime = -1;
            b.AudioLeadIn = 0;
            b.ObjectCount = 0;
            b.DrainLength = 0;

            b.countSlider = 0;
            b.countNormal = 0;
            b.countSpinner = 0;
            b.BeatmapVersion = 4;
            b.Countdown = true;

            b.CustomColours = false;

            b.DefaultSampleSet = SampleSet.Normal;
            AudioEngine.CustomSamples = false;

            b.IncorrectChecksum = false;

            b.BeatmapPresent = File.Exists(b.Filename);

            if (!b.BeatmapPresent) return;
            
            b.BeatmapChecksum = osu.Helpers.MathHelper.GetMd5(b.Filename);

            StreamReader sr = File.OpenText(b.Filename);

            b.DateModified = File.GetLastWriteTimeUtc(b.Filename);

            FileSection currentSection = FileSection.Unknown;

            int firstHit = -1;
            int lastHit = -1;

            int breakLength = 0;
            
            try
            {
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine().Trim();
                    if (line.Length == 0)
                        continue;

                    if (line.Contains("osu file format"))
                    {
                        b.BeatmapVersion = Int32.Parse(line.Remove(0, line.LastIndexOf('v') + 1));
                        AudioEngine.CustomSamples = b.BeatmapVersion < 4;
                    }
                    
                    string key = "";
                    string value = "";
                    if (line.IndexOf(':') >= 0)
                    {
                        key = line.Remove(line.IndexOf(':')).Trim();
                        value = line.Substring(line.IndexOf(':') + 1).Trim();
                    }
                    
                    if (line[0] == '[')
                    {
                        try
                        {
                            currentSection = (FileSection)Enum.Parse(typeof(FileSection), line.Trim(new char[] { '[', ']' }));
                            continue;
                        }
                        catch
                        {
                            currentSection = FileSection.Unknown;
                            continue;
                        }
                    }

                    string[] split = line.Split(',');

                    switch (currentSection)
                    {
                        case FileSection.TimingPoints:
                            if (split.Length > 2)
                                b.TimingPoints.Add(new TimingPoint(double.Parse(split[0].Trim(), GameBase.nfi),
                                                                   double.Parse(split[1].Trim(), GameBase.nfi),
                                                                    (TimeSignatures)Enum.Parse(typeof(TimeSignatures), split[2].Trim()),
                                                                    (SampleSet)Enum.Parse(typeof(SampleSet), split[3].Trim()),
                                                                    split[4].Trim() == "1", split.Length > 5 ? Int32.Parse(split[5]) : b.SampleVolume));
                            else if (split.Length == 2)
                                b.TimingPoints.Add(new TimingPoint(double.Parse(split[0].Trim(), GameBase.nfi), double.Parse(split[1].Trim(), GameBase.nfi)));
                            break;
                        case FileSection.General:
                            switch (key)
                            {
                                case "SampleSet":
                                    b.DefaultSampleSet = (SampleSet)Enum.Parse(typeof(SampleSet), value);
                                    AudioEngine.CurrentSampleSet = b.DefaultSampleSet;
                                    break;
                                case "CustomSamples":
                                    AudioEngine.CustomSamples = int.Parse(value) == 1;
                                    break;
                                case "Countdown":
                                    b.Countdown = int.Parse(value) == 1;
                                    break;
                                case "AudioFilename":
                                    if (value.Length > 0)
                                        b.AudioFilename = Path.Combine(b.ContainingFolder, value);
                                    break;
                                case "AudioHash":
                                    b.AudioExpectedMd5 = value;
                                    break;
                                case "AudioLeadIn":
                                    b.AudioLeadIn = Int32.Parse(value);
                                    break;
                                case "PreviewTime":
                                    b.PreviewTime = Int32.Parse(value);
                                    break;
                                case "SampleVolume":
                                    b.SampleVolume = int.Parse(value);
                                    break;
                            }
                            break;
                        case FileSection.Metadata:
                            switch (key)
                            {
                                case "Artist":
                                    b.Artist = value;
                                    break;
                                case "Title":
                                    b.Title = value;
                                    break;
                                case "Creator":
                                    b.Creator = value;
                                    break;
                                case "Version":
                                    b.Version = value;
                                    break;
                            }
                            break;
                        case FileSection.Difficulty:
                            switch (key)
                            {
                                case "HPDrainRate":
                                    b.DifficultyHpDrainRate = Int32.Parse(value, GameBase.nfi);
                                    break;
                                case "CircleSize":
                                    b.DifficultyCircleSize = Int32.Parse(value, GameBase.nfi);
                                    break;
                                case "OverallDifficulty":
                                    b.DifficultyOverall = Int32.Parse(value, GameBase.nfi);
                                    break;
                                case "SliderMultiplier":
                                    b.DifficultySliderMultiplier = double.Parse(value, GameBase.nfi);
                                    break;
                                case "SliderTickRate":
                                    b.DifficultySliderTickRate = double.Parse(value, GameBase.nfi);
                                    break;
                            }
                            break;
                        case FileSection.Events:
                            int evtType;

                            if (!int.TryParse(split[0], out evtType) || evtType != (int)EventTypes.Break)
                                continue;

                            breakLength += Int32.Parse(split[2]) - Int32.Parse(split[1]);
                            break;
                        case FileSection.HitObjects:
                            if (firstHit == -1)
                                firstHit = Int32.Parse(split[2]);

                            HitObjectType objType = (HitObjectType)Int32.Parse(split[3]);

                            if ((objType & HitObjectType.Normal) > 0)
                                b.countNormal++;
                            else if ((objType & HitObjectType.Slider) > 0)
                                b.countSlider++;
                            if ((objType & HitObjectType.Spinner) > 0)
                                b.countSpinner++;

                            lastHit = Int32.Parse(split[2]);
                            b.ObjectCount++;
                            break;
                        case FileSection.Colours:
                            b.CustomColours = true;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Error with beatmap file " + Path.GetFileName(b.Filename));
            }
            finally
            {
                sr.Close();
            }

            if (b.Artist.Length > 0)
                b.SortTitle = b.Artist + " - " + b.Title;
            else if (b.Title.Length > 0)
                b.SortTitle = b.Title;
            else
                b.SortTitle = Path.GetFileName(b.Filename);

            string diffString = b.Version != "" ? " [" + b.Version + "]" : "";
            if (b.Artist.Length > 0)
                b.DisplayTitle = b.Artist + " - " + b.Title + diffString;
            else if (b.Title.Length > 0)
                b.DisplayTitle = b.Title + diffString;
            else
                b.DisplayTitle = Path.GetFileName(b.Filename);

            b.DisplayTitleNoArtist = b.Title + diffString;

            b.DrainLength = (lastHit - firstHit - breakLength) / 1000;
            b.TotalLength = lastHit;
        }
    }
}
