/*
 * Loads the current map's hit objects and events from its text file, keeps them in time order with
 * combo numbers, colours and stack counts, judges them as audio time passes, and writes the map
 * back out. LoadFile fills the static lists and calls Sort. Each frame, Update rebuilds the
 * visible subset, judges objects whose windows have passed and reorders their sprites, and Draw
 * then renders slider bodies and sprites. Every judgement goes through Judge, which tracks
 * per-combo results and raises ForcedHit. Timing windows and radius are static values that
 * UpdateStaticVars recomputes; LoadFile calls it before sorting because stacking compares gaps
 * against PreEmpt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.GameModes;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Events;
using osu.Graphics.Sprites;
using osu.Managers;

namespace osu.GameplayElements.HitObjects
{
    /// <summary>
    /// The handler gets the judgement, whether the combo grows (every call in this class passes
    /// true) and the combo-end suffix: "", "b", "k" or "g".
    /// </summary>
    internal delegate void ForcedHitHandler(IncreaseScoreType value, bool increaseCombo, string comboBonus);

    /// <summary>
    /// Holds the current map's objects. Most state is static, because Player, the editor and
    /// GameBase reach it through the type.
    /// </summary>
    internal class HitObjectManager
    {
        /// <summary>
        /// The full map, in the order Sort leaves it. Dispose sets it to null, and Update and
        /// UpdateSliders check for that.
        /// </summary>
        internal static List<HitObject> hitObjects;
        /// <summary>
        /// The objects that were visible at the last Update, in the same order as hitObjects; hit
        /// lookups and drawing read only this list.
        /// </summary>
        internal static List<HitObject> hitObjectsMinimal = new List<HitObject>();
        /// <summary>
        /// Set by Sort to the latest object, or to null when the map is empty.
        /// </summary>
        internal static HitObject lastHitObject;
        internal static EventManager eventManager;
        internal static SpriteManager spriteManager;
        internal static List<int> Bookmarks = new List<int>();
        /// <summary>
        /// Read only in editor mode, where it decides whether objects play their sounds as playback
        /// passes them.
        /// </summary>
        internal static bool AutoPlay;
        internal static bool Hidden;

        /// <summary>
        /// These defaults equal the middle value of each MapDifficultyRange call in
        /// UpdateStaticVars, which replaces them once a map is current.
        /// </summary>
        internal static int PreEmpt = 1200;
        internal static int FadeIn = 400;
        internal static int FadeOut = 200;
        internal static int Hit50 = 150;
        internal static int Hit100 = 100;
        internal static int Hit300 = 50;
        internal static float HitObjectRadius = 32;

        /// <summary>
        /// Raised for every judgement the player does not click: misses, slider and spinner ends,
        /// and unclicked slider starts.
        /// </summary>
        internal static event ForcedHitHandler ForcedHit;

        /// <summary>
        /// Bumped when the gamefield moves on screen; sliders convert their bodies again.
        /// </summary>
        internal static int DisplayVersion;

        /// <summary>
        /// Counts judgements since the combo began that were neither 300 nor 100; Judge clears it
        /// at each combo end.
        /// </summary>
        internal int CurrentComboBad;
        /// <summary>
        /// Counts 100s since the combo began; it is cleared together with CurrentComboBad.
        /// </summary>
        internal int CurrentComboKatu;
        private readonly bool editorMode;

        /// <summary>
        /// Replaces the static lists and sprite manager, so objects held for an earlier manager are
        /// dropped.
        /// </summary>
        internal HitObjectManager(bool editorMode)
        {
            this.editorMode = editorMode;
            spriteManager = new SpriteManager();
            hitObjects = new List<HitObject>();
            hitObjectsMinimal = new List<HitObject>();
            lastHitObject = null;
        }

        /// <summary>
        /// Hit-object art is 128 pixels across for a radius of 64.
        /// </summary>
        internal static float SpriteRatio
        {
            // With a radius of 32 this is 0.5 times GamefieldRatio.
            get { return HitObjectRadius / 64 * GameBase.GamefieldRatio; }
        }

        internal static float SliderScoringPointDistance
        {
            // Example: a multiplier of 1.4 and a tick rate of 2 give 100 × 1.4 / 2 = 70 pixels
            // between scoring points.
            get { return (float)(100 * BeatmapManager.Current.DifficultySliderMultiplier / BeatmapManager.Current.DifficultySliderTickRate); }
        }

        /// <summary>
        /// Pixels per second: 100 times the slider multiplier per beat.
        /// </summary>
        internal static double SliderVelocityAt(int time)
        {
            // Example: a multiplier of 1.4 and a 500 ms beat give 100 × 1.4 × 1000 / 500 = 280
            // pixels per second.
            return 100 * BeatmapManager.Current.DifficultySliderMultiplier * 1000 / AudioEngine.beatLengthAt(time);
        }

        /// <summary>
        /// Recomputes windows, preempt, radius and the Hidden flag for the current map, and does
        /// nothing when no map is current.
        /// </summary>
        internal static void UpdateStaticVars()
        {
            Beatmap b = BeatmapManager.Current;
            if (b == null)
                return;
            // Each value comes from the difficulty through three given points; for PreEmpt these
            // run from 1800 through 1200 down to 450.
            PreEmpt = (int)BeatmapManager.MapDifficultyRange(b.DifficultyOverall, 1800, 1200, 450);
            Hit50 = (int)BeatmapManager.MapDifficultyRange(b.DifficultyOverall, 200, 150, 100);
            Hit100 = (int)BeatmapManager.MapDifficultyRange(b.DifficultyOverall, 140, 100, 60);
            Hit300 = (int)BeatmapManager.MapDifficultyRange(b.DifficultyOverall, 80, 50, 20);
            HitObjectRadius = (float)BeatmapManager.MapDifficultyRange(b.DifficultyCircleSize, 54.4, 32, 9.6);
            // Hidden is true only during play when the current score's mods include Hidden.
            Hidden = GameBase.GameState == GameStates.Play && Player.currentScore != null && ModManager.CheckActive(Player.currentScore.enabledMods, Mods.Hidden);
            // In the editor, difficulty changes are followed at once by a full redraw and retime
            // of all sliders.
            if (GameBase.GameState == GameStates.Edit)
                UpdateSliders();
        }

        internal static void UpdateProjectionMatrix()
        {
            // Bumps DisplayVersion alone and leaves slider timing untouched.
            DisplayVersion++;
        }

        internal static void UpdateSliders()
        {
            UpdateSliders(true, true);
        }

        /// <summary>
        /// Redraw converts the slider bodies to the display again; retime rebuilds every slider from
        /// the current timing and difficulty.
        /// </summary>
        internal static void UpdateSliders(bool redraw, bool retime)
        {
            // Redrawing costs only a version bump. Retiming calls ForceUpdate on each slider, and
            // is skipped when the list is null after Dispose.
            if (redraw)
                DisplayVersion++;
            if (!retime || hitObjects == null)
                return;
            foreach (HitObject h in hitObjects)
                if (h is Slider)
                    ((Slider)h).ForceUpdate();
        }

        /// <summary>
        /// Reads [HitObjects] and [Events] of the current map. The rest of the file is read by
        /// BeatmapManager.ProcessHeaders.
        /// </summary>
        internal bool LoadFile()
        {
            // Everything is reset before parsing, and UpdateStaticVars runs first so that Sort
            // stacks with this map's PreEmpt.
            hitObjects = new List<HitObject>();
            hitObjectsMinimal.Clear();
            spriteManager.Clear();
            eventManager = new EventManager();
            UpdateStaticVars();

            Beatmap b = BeatmapManager.Current;
            // A missing file still leaves an empty, sorted map, and the method returns false.
            bool success = File.Exists(b.Filename);
            if (success)
            {
                // Lines before the first header, and lines under headers that this method doesn't
                // handle, fall through both branches below and are ignored.
                FileSection section = FileSection.Unknown;
                try
                {
                    // Any parse error ends the read and makes the result false. Objects and events
                    // read before it are kept and still sorted.
                    foreach (string l in File.ReadAllLines(b.Filename))
                    {
                        string line = l.Trim();
                        if (line.Length == 0)
                            continue;
                        if (line[0] == '[')
                        {
                            try
                            {
                                // Example: "[Events]" becomes the name "Events". A name that
                                // FileSection lacks throws ArgumentException, and that section's
                                // lines are skipped.
                                section = (FileSection)Enum.Parse(typeof(FileSection), line.Trim('[', ']'));
                            }
                            catch (ArgumentException)
                            {
                                section = FileSection.Unknown;
                            }
                            continue;
                        }

                        if (section == FileSection.HitObjects)
                            hitObjects.Add(ParseHitObject(line.Split(',')));
                        else if (section == FileSection.Events)
                            ParseEvent(line);
                    }
                }
                catch (Exception)
                {
                    success = false;
                }
            }

            // Objects are sorted here and not on each Add, so the file's own line order does not
            // matter.
            eventManager.Sort();
            Sort(false);
            return success;
        }

        /// <summary>
        /// x,y,time,type,sound then, for sliders, curve|x:y|..., passes, length, and for spinners
        /// the end time.
        /// </summary>
        private static HitObject ParseHitObject(string[] split)
        {
            // Coordinates and slider lengths are read with GameBase.nfi, while the integer fields
            // use the default parse.
            Vector2 pos = new Vector2(float.Parse(split[0], GameBase.nfi), float.Parse(split[1], GameBase.nfi));
            int time = int.Parse(split[2]);
            HitObjectType type = (HitObjectType)int.Parse(split[3]);
            HitObjectSoundType sound = (HitObjectSoundType)int.Parse(split[4]);
            // NewCombo is a flag bit, so it can be set alongside any of the kinds below.
            bool newCombo = (type & HitObjectType.NewCombo) > 0;

            // The slider bit is tested first, so a type carrying both the slider and spinner bits
            // becomes a slider.
            if ((type & HitObjectType.Slider) > 0)
            {
                // curve[0] is the curve type's name. Example: "B|100:200|150:250" with the head at
                // (64,64) gives the points (64,64), (100,200), (150,250).
                string[] curve = split[5].Split('|');
                List<Vector2> points = new List<Vector2>();
                points.Add(pos);
                for (int i = 1; i < curve.Length; i++)
                {
                    string[] xy = curve[i].Split(':');
                    points.Add(new Vector2(float.Parse(xy[0], GameBase.nfi), float.Parse(xy[1], GameBase.nfi)));
                }
                // split[6] is saved back as SegmentCount and split[7] as sliderLength.
                return new Slider(pos, time, newCombo, sound, (Slider.CurveTypes)Enum.Parse(typeof(Slider.CurveTypes), curve[0]),
                                  int.Parse(split[6]), double.Parse(split[7], GameBase.nfi), points);
            }

            if ((type & HitObjectType.Spinner) > 0)
            {
                // For spinners, field 5 is the end time; the position fields are read but not
                // passed on.
                Spinner s = new Spinner(time, int.Parse(split[5]), sound);
                s.NewCombo = newCombo;
                return s;
            }

            // Only the whistle and finish bits of the sound reach a circle.
            return new HitCircle(pos, time, newCombo, (sound & HitObjectSoundType.Whistle) > 0, (sound & HitObjectSoundType.Finish) > 0);
        }

        /// <summary>
        /// 0,0,file (background); 1,time,file (video); 2,start,end (break); 3,0,r,g,b (colour);
        /// 4,layer,origin,x,y,start,end,file (sprite); 5,time,layer,file (sample).
        /// </summary>
        private static void ParseEvent(string line)
        {
            string[] split = line.Split(',');
            // Casting an unlisted number does not throw; its line matches no case and is ignored.
            switch ((EventTypes)int.Parse(split[0]))
            {
                case EventTypes.Background:
                case EventTypes.Video:
                    // Limiting the split to three parts keeps a file name that contains commas
                    // whole. The number in field 1 is passed as the time.
                    eventManager.Add(line.Split(new char[] { ',' }, 3)[2], int.Parse(split[1]));
                    break;
                case EventTypes.Break:
                    eventManager.Add(new EventBreak(int.Parse(split[1]), int.Parse(split[2])));
                    break;
                case EventTypes.Colour:
                    // Field 1 is not read; the colour is stored on the static EventManager, not on
                    // this map's instance.
                    EventManager.ChangeColour(new Color(byte.Parse(split[2]), byte.Parse(split[3]), byte.Parse(split[4])));
                    break;
                case EventTypes.Sprite:
                    // Splitting into at most eight parts keeps the file name, which comes last,
                    // whole.
                    split = line.Split(new char[] { ',' }, 8);
                    eventManager.Add(new EventSprite(split[7], new Vector2(float.Parse(split[3], GameBase.nfi), float.Parse(split[4], GameBase.nfi)),
                                                     (OriginTypes)Enum.Parse(typeof(OriginTypes), split[2]), (StoryLayer)Enum.Parse(typeof(StoryLayer), split[1]),
                                                     int.Parse(split[5]), int.Parse(split[6])));
                    break;
                case EventTypes.Sample:
                    // As with sprites, the last field, the file name, keeps any commas it
                    // contains.
                    split = line.Split(new char[] { ',' }, 4);
                    eventManager.Add(new EventSample(split[3], int.Parse(split[1]), (StoryLayer)Enum.Parse(typeof(StoryLayer), split[2])));
                    break;
            }
        }

        /// <summary>
        /// Writes the current map in the layout LoadFile and ProcessHeaders read. With checkOnly
        /// nothing is written and the result tells whether the file would change; otherwise false
        /// means the user cancelled.
        /// </summary>
        internal bool SaveFile(bool askConfirm, bool saveAs, bool checkOnly)
        {
            Beatmap b = BeatmapManager.Current;
            // Save-as names the file from the artist, title, creator and version, stripped by
            // WindowsFilenameStrip, in the map's folder.
            string filename = saveAs
                                  ? Path.Combine(b.ContainingFolder, GameBase.WindowsFilenameStrip(b.Artist + " - " + b.Title + " (" + b.Creator + ") [" + b.Version + "]") + ".osu")
                                  : b.Filename;
            // The old lines serve both for change detection and as the source of the [Colours]
            // section.
            string[] old = File.Exists(filename) ? File.ReadAllLines(filename) : new string[0];

            List<string> lines = new List<string>();
            lines.Add("osu file format v" + b.BeatmapVersion);
            lines.Add("");
            lines.Add("[General]");
            lines.Add("AudioFilename: " + FileName(b.AudioFilename));
            // The hash line is written only when a hash is set.
            if (!string.IsNullOrEmpty(b.AudioExpectedMd5))
                lines.Add("AudioHash: " + b.AudioExpectedMd5);
            lines.Add("AudioLeadIn: " + b.AudioLeadIn);
            lines.Add("PreviewTime: " + b.PreviewTime);
            lines.Add("Countdown: " + (b.Countdown ? 1 : 0));
            lines.Add("SampleSet: " + b.DefaultSampleSet);
            lines.Add("CustomSamples: " + (AudioEngine.CustomSamples ? 1 : 0));
            lines.Add("SampleVolume: " + b.SampleVolume);
            lines.Add("");
            lines.Add("[Metadata]");
            lines.Add("Title: " + b.Title);
            lines.Add("Artist: " + b.Artist);
            lines.Add("Creator: " + b.Creator);
            lines.Add("Version: " + b.Version);
            lines.Add("");
            lines.Add("[Difficulty]");
            lines.Add("HPDrainRate: " + b.DifficultyHpDrainRate);
            lines.Add("CircleSize: " + b.DifficultyCircleSize);
            lines.Add("OverallDifficulty: " + b.DifficultyOverall);
            // Fractional difficulty values use GameBase.nfi so that ParseHitObject and
            // ProcessHeaders can read them back.
            lines.Add("SliderMultiplier: " + b.DifficultySliderMultiplier.ToString(GameBase.nfi));
            lines.Add("SliderTickRate: " + b.DifficultySliderTickRate.ToString(GameBase.nfi));
            lines.Add("");

            lines.Add("[Events]");
            Color colour = EventManager.backgroundColour;
            // The background colour is always written first, whether or not the file had a colour
            // event.
            lines.Add("3,0," + colour.R + "," + colour.G + "," + colour.B);
            foreach (Event e in eventManager.events)
            {
                switch (e.Type)
                {
                    case EventTypes.Background:
                        lines.Add("0,0," + FileName(e.Filename));
                        break;
                    case EventTypes.Video:
                        lines.Add("1," + e.StartTime + "," + FileName(e.Filename));
                        break;
                    case EventTypes.Break:
                        lines.Add("2," + e.StartTime + "," + e.EndTime);
                        break;
                    case EventTypes.Sprite:
                        // Fields follow the order ParseEvent reads: layer, origin, x, y, start,
                        // end, then file last.
                        lines.Add("4," + e.Layer + "," + ((EventSprite)e).Origin + "," + e.Sprite.StartPosition.X.ToString(GameBase.nfi) + "," +
                                  e.Sprite.StartPosition.Y.ToString(GameBase.nfi) + "," + e.StartTime + "," + e.EndTime + "," + e.Filename);
                        break;
                    case EventTypes.Sample:
                        lines.Add("5," + e.StartTime + "," + e.Layer + "," + e.Filename);
                        break;
                }
            }
            lines.Add("");

            lines.Add("[TimingPoints]");
            foreach (TimingPoint t in AudioEngine.TimingPoints)
                lines.Add(t.offset.ToString(GameBase.nfi) + "," + t.beatLength.ToString(GameBase.nfi) + "," + (int)t.timeSignature + "," + (int)t.sampleSet + "," +
                          (t.customSamples ? 1 : 0) + "," + t.sampleVolume);
            lines.Add("");

            // Colours are not read here, so the section is kept as it was.
            int colours = Array.FindIndex(old, l => l.Trim() == "[Colours]");
            if (colours >= 0)
            {
                lines.Add("[Colours]");
                // Copies the old lines up to the next header, dropping blank ones. Example:
                // "[Colours]", "Combo1 : 255,0,0", "", "[HitObjects]" yields just the Combo1 line.
                for (int i = colours + 1; i < old.Length && !old[i].Trim().StartsWith("["); i++)
                    if (old[i].Trim().Length > 0)
                        lines.Add(old[i]);
                lines.Add("");
            }

            lines.Add("[HitObjects]");
            foreach (HitObject h in hitObjects)
            {
                // Layout is x,y,time,type,sound, matching ParseHitObject's fields 0 to 4.
                string line = h.Position.X.ToString(GameBase.nfi) + "," + h.Position.Y.ToString(GameBase.nfi) + "," + h.StartTime + "," + (int)h.Type + "," + (int)h.SoundType;
                Slider s = h as Slider;
                if (s != null)
                {
                    line += "," + s.CurveType;
                    // Point 0 is the head, already given by x,y, so it is skipped; ParseHitObject
                    // puts it back.
                    for (int i = 1; i < s.sliderCurvePoints.Count; i++)
                        line += "|" + s.sliderCurvePoints[i].X.ToString(GameBase.nfi) + ":" + s.sliderCurvePoints[i].Y.ToString(GameBase.nfi);
                    line += "," + s.SegmentCount + "," + s.sliderLength.ToString(GameBase.nfi);
                }
                else if (h is Spinner)
                    line += "," + h.EndTime;
                lines.Add(line);
            }

            // Save-as always counts as a change. Otherwise a different line count or any differing
            // line counts; an unchanged file compares equal line by line.
            bool changed = saveAs || lines.Count != old.Length;
            for (int i = 0; !changed && i < old.Length; i++)
                changed = lines[i] != old[i];

            if (checkOnly)
                return changed;
            // With nothing changed, a normal save writes nothing and reports success.
            if (!changed)
                return true;
            if (askConfirm)
            {
                // Cancel returns false so the caller can stop; No returns true without writing.
                DialogResult result = MessageBox.Show("Would you like to save your changes?", "osu!", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Cancel)
                    return false;
                if (result == DialogResult.No)
                    return true;
            }

            File.WriteAllLines(filename, lines.ToArray());
            // After a save-as the map points at the new file, and its headers are read again from
            // what was written.
            b.Filename = filename;
            BeatmapManager.ProcessHeaders(b);
            return true;
        }

        /// <summary>
        /// The map's paths may use either separator.
        /// </summary>
        private static string FileName(string path)
        {
            // Example: "Songs\\a/b.mp3" gives "b.mp3". With no separator, LastIndexOfAny returns
            // -1 and the whole string is kept.
            return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        internal void Add(HitObject h)
        {
            Add(h, true);
        }

        internal void Add(HitObject h, bool sort)
        {
            // Pass sort as false when adding many objects, then call Sort once.
            hitObjects.Add(h);
            if (sort)
                Sort(false);
        }

        internal void Remove(HitObject h, bool sort)
        {
            hitObjects.Remove(h);
            // The object also leaves the visible list at once, so lookups cannot find it before
            // the next Update.
            hitObjectsMinimal.Remove(h);
            if (sort)
                Sort(false);
        }

        internal void Remove(HitObject[] objects)
        {
            foreach (HitObject h in objects)
                Remove(h, false);
            // Sorting once after the loop renumbers combos and restacks for all removals together.
            Sort(false);
        }

        internal void Clear()
        {
            // Neither sprites nor events are touched; sprites still in the manager are removed on
            // the next Update by their tag.
            hitObjects.Clear();
            hitObjectsMinimal.Clear();
            lastHitObject = null;
        }

        internal List<HitObject> Clone()
        {
            // Returns a new list built from each object's Clone(), leaving hitObjects in place.
            return hitObjects.ConvertAll(h => h.Clone());
        }

        /// <summary>
        /// Takes the list itself as the map's objects.
        /// </summary>
        internal void LoadObjects(List<HitObject> objects)
        {
            // The caller's list becomes the map, so later changes to it change the map.
            hitObjects = objects;
            hitObjectsMinimal.Clear();
            Sort(false);
        }

        /// <summary>
        /// Orders the objects by time and numbers and colours their combos. An object is stacked
        /// when the next one starts on its end before its approach would begin.
        /// </summary>
        internal void Sort(bool updateSliders)
        {
            // Ordering comes from HitObject's own comparison.
            hitObjects.Sort();

            List<Color> colours = new List<Color>();
            // Reads skin colours Combo1, Combo2 and so on until the first missing key, skipping
            // fully transparent ones. An empty result falls back to white, so the modulo below
            // never divides by zero.
            for (int i = 1; SkinManager.Colours.ContainsKey("Combo" + i); i++)
                if (SkinManager.Colours["Combo" + i].A > 0)
                    colours.Add(SkinManager.Colours["Combo" + i]);
            if (colours.Count == 0)
                colours.Add(Color.White);

            int colour = 0;
            int number = 0;
            for (int i = 0; i < hitObjects.Count; i++)
            {
                HitObject h = hitObjects[i];
                // The first object always starts combo 1 in the first colour. Example: new-combo
                // flags on objects 0 and 3 give numbers 1,2,3,1 and colour indices 0,0,0,1.
                if (i > 0 && h.NewCombo)
                {
                    colour++;
                    number = 0;
                }
                h.SetCombo(++number, colours[colour % colours.Count]);
                h.StackCount = 0;
            }

            // Walking backwards lets each count build on the next object's. Example: three circles
            // at one spot, 100 ms apart, with PreEmpt at 1200, get counts 2, 1, 0.
            for (int i = hitObjects.Count - 2; i >= 0; i--)
                if (Vector2.Distance(hitObjects[i].EndPosition, hitObjects[i + 1].Position) < 3 && hitObjects[i + 1].StartTime - hitObjects[i].EndTime < PreEmpt)
                    hitObjects[i].StackCount = hitObjects[i + 1].StackCount + 1;

            lastHitObject = hitObjects.Count > 0 ? hitObjects[hitObjects.Count - 1] : null;

            if (updateSliders)
                UpdateSliders();
        }

        internal static HitObject FindCircleAt(float x, float y, bool unhitOnly)
        {
            // Uses the current radius, ignores slider ends, and applies the unhitOnly choice.
            return FindCircleAt(x, y, unhitOnly, false, HitObjectRadius);
        }

        /// <summary>
        /// The earliest visible circle or slider start at a gamefield point; with includeEnds a
        /// slider's far end counts too.
        /// </summary>
        internal static HitObject FindCircleAt(float x, float y, bool unhitOnly, bool includeEnds, float radius)
        {
            Vector2 pos = new Vector2(x, y);
            // Find returns the first match, and the list is in time order, so the earliest
            // candidate wins. Objects outside the last Update's visible set are never found.
            return hitObjectsMinimal.Find(delegate(HitObject h)
                                              {
                                                  if ((h.Type & HitObjectType.Spinner) > 0 || !h.IsVisible)
                                                      return false;
                                                  // For a slider, only its start circle's hit state
                                                  // counts.
                                                  if (unhitOnly && (h is Slider ? ((Slider)h).sliderStartCircle.IsHit : h.IsHit))
                                                      return false;
                                                  return Vector2.Distance(pos, h.Position) < radius || (includeEnds && Vector2.Distance(pos, h.Position2) < radius);
                                              });
        }

        /// <summary>
        /// The earliest visible object at a gamefield point: a circle, any part of a slider, or a
        /// spinner's centre.
        /// </summary>
        internal static HitObject FindObjectAt(int x, int y, float radius)
        {
            Vector2 pos = new Vector2(x, y);
            return hitObjectsMinimal.Find(delegate(HitObject h)
                                              {
                                                  if (!h.IsVisible)
                                                      return false;
                                                  // Position2 lets a spinner match at its centre and a
                                                  // slider match at its end.
                                                  if (Vector2.Distance(pos, h.Position) < radius || Vector2.Distance(pos, h.Position2) < radius)
                                                      return true;
                                                  Slider s = h as Slider;
                                                  // Only the start point of each smoothed body segment
                                                  // is tested.
                                                  return s != null && s.sliderCurveSmoothLines.Exists(l => Vector2.Distance(pos, l.p1) < radius);
                                              });
        }

        internal void Hit(HitObject h)
        {
            // Expects a HitCircle. A score of 0 plays no sound, and any score other than 300, 100
            // or 50 is judged a miss.
            int score = ((HitCircle)h).Hit();
            if (score > 0)
                h.PlaySound();
            Judge(h, score == 300 ? IncreaseScoreType.Hit300 : score == 100 ? IncreaseScoreType.Hit100 : score == 50 ? IncreaseScoreType.Hit50 : IncreaseScoreType.Miss);
        }

        /// <summary>
        /// Reports an object's only judgement. At a combo end it gets the g (all 300s), k (no 50 or
        /// miss) or m suffix, and Player hears "g", "k" or "b".
        /// </summary>
        private void Judge(HitObject h, IncreaseScoreType value)
        {
            // Anything that is not a 300 or a 100, including misses, counts as bad.
            if (value == IncreaseScoreType.Hit100)
                CurrentComboKatu++;
            else if (value != IncreaseScoreType.Hit300)
                CurrentComboBad++;

            string comboBonus = "";
            int index = hitObjects.IndexOf(h);
            // The combo ends here when this is the last object or the next one starts a new combo.
            if (index == hitObjects.Count - 1 || hitObjects[index + 1].NewCombo)
            {
                if (CurrentComboBad > 0)
                {
                    comboBonus = "b";
                    // A miss at a bad combo end keeps its value, so its texture stays "hit0".
                    if (value != IncreaseScoreType.Miss)
                        value += 1;
                }
                else if (CurrentComboKatu > 0)
                {
                    comboBonus = "k";
                    value += 2;
                }
                else
                {
                    comboBonus = "g";
                    value += 3;
                }
                // Both counters restart for the next combo only after a combo-end judgement.
                CurrentComboBad = 0;
                CurrentComboKatu = 0;
            }

            // Non-misses name their texture "hit" plus the value rounded down to a multiple of 50,
            // then the suffix; a "b" suffix adds nothing.
            string texture = value == IncreaseScoreType.Miss ? "hit0" : "hit" + (int)value / 50 * 50 + (comboBonus == "b" ? "" : comboBonus);
            int time = AudioEngine.Time;
            // Drawn at the object's end position on the audio clock: it grows from 0.6 to full
            // size over 100 ms, holds to 400 ms and fades out by 600 ms.
            pSprite p = new pSprite(SkinManager.Load(texture), FieldTypes.Gamefield, OriginTypes.Centre, ClockTypes.Audio, h.EndPosition, 0.9f, false, Color.White);
            p.Transformations.Add(new Transformation(TransformationType.Scale, 0.6f, 1, time, time + 100));
            p.Transformations.Add(new Transformation(TransformationType.Fade, 1, 1, time, time + 400));
            p.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, time + 400, time + 600));
            spriteManager.Add(p);

            // Every judgement raises the event, combo end or not, provided something has
            // subscribed.
            if (ForcedHit != null)
                ForcedHit(value, true, comboBonus);
        }

        internal void Update()
        {
            if (hitObjects == null)
                return;
            int time = AudioEngine.Time;

            // Visibility is sampled once here; lookups and drawing use this snapshot until the
            // next call.
            hitObjectsMinimal.Clear();
            foreach (HitObject h in hitObjects)
                if (h.IsVisible)
                    hitObjectsMinimal.Add(h);

            if (editorMode)
            {
                foreach (HitObject h in hitObjects)
                {
                    // Seeking back before an object rearms it. It sounds only under AutoPlay while
                    // audio plays, and only within 100 ms of its start, so a jump forward does not
                    // fire a burst.
                    if (h.StartTime > time)
                        h.Sounded = false;
                    else if (!h.Sounded)
                    {
                        h.Sounded = true;
                        if (AutoPlay && AudioEngine.AudioState == AudioEngine.AudioStates.Playing && time - h.StartTime < 100)
                            h.PlaySound();
                    }
                }
            }
            else
            {
                foreach (HitObject h in hitObjects)
                {
                    // Relies on time order: once an object is still before its PreEmpt, every
                    // later one is too.
                    if (h.StartTime - PreEmpt > time)
                        break;
                    if (h.IsHit)
                        continue;

                    Slider s = h as Slider;
                    if (s != null)
                    {
                        // A start circle left unclicked beyond the 50 window is marked hit, and
                        // only an HP-only miss is reported; the slider itself is judged at its
                        // end.
                        if (!s.sliderStartCircle.IsHit && time > s.StartTime + Hit50)
                        {
                            s.sliderStartCircle.Hit();
                            if (ForcedHit != null)
                                ForcedHit(IncreaseScoreType.MissHpOnly, true, "");
                        }
                        // A slider is judged once its end time is reached and either its scoring
                        // is done or it is no longer visible.
                        if (time >= s.EndTime && (s.ScoringDone || !s.IsVisible))
                        {
                            s.IsHit = true;
                            Judge(s, s.FinalJudgement());
                        }
                    }
                    else if (h is Spinner)
                    {
                        if (time >= h.EndTime)
                        {
                            h.IsHit = true;
                            Judge(h, ((Spinner)h).FinalJudgement());
                        }
                    }
                    else if (time > h.StartTime + Hit50)
                    {
                        h.IsHit = true;
                        Judge(h, IncreaseScoreType.Miss);
                    }
                }
            }

            foreach (HitObject h in hitObjectsMinimal)
                h.Update();

            // Earlier objects go last so they are drawn on top; judgements stay above them all.
            spriteManager.spriteList.RemoveAll(p => p.Tag is HitObject);
            int index = 0;
            // Example: a visible list A, B gives the order B's sprites, A's sprites, then the
            // judgements. Sprites whose ShowSprite returns false are left out for this frame.
            for (int i = hitObjectsMinimal.Count - 1; i >= 0; i--)
            {
                HitObject h = hitObjectsMinimal[i];
                foreach (pSprite p in h.SpriteCollection)
                    if (h.ShowSprite(p))
                    {
                        p.Tag = h;
                        spriteManager.spriteList.Insert(index++, p);
                    }
            }
        }

        internal void Draw()
        {
            // Slider bodies are drawn, latest first, before spriteManager.Draw puts all sprites
            // over them.
            for (int i = hitObjectsMinimal.Count - 1; i >= 0; i--)
            {
                Slider s = hitObjectsMinimal[i] as Slider;
                if (s != null)
                    s.DrawBody();
            }
            spriteManager.Draw();
        }

        /// <summary>
        /// The event manager is left to its owner, which disposes it.
        /// </summary>
        internal static void Dispose()
        {
            // Nulling hitObjects makes Update and UpdateSliders return early until a new list is
            // set.
            if (spriteManager != null)
                spriteManager.Dispose();
            hitObjects = null;
            hitObjectsMinimal.Clear();
            lastHitObject = null;
        }
    }
}
