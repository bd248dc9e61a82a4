/*
 * Loads the chosen skin's settings from its skin.ini and serves textures by name, looking first
 * for a png in the current beatmap's folder, then in the skin folder, then in the embedded
 * resources. LoadSkin disposes and forgets every cached texture, resets the colours and metadata
 * to defaults, then parses skin.ini line by line while tracking the current section. Load fills
 * localCache, where a null entry records that the embedded resource is used for that name. Calling
 * LoadSkin invalidates any texture handed out by Load.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace osu.Managers
{
    class SkinManager
    {
        internal static Dictionary<string, Color> Colours = new Dictionary<string, Color>();
        /// <summary>
        /// Backs the embedded-resource fallback; it is unloaded in LoadSkin along with the file
        /// cache.
        /// </summary>
        internal static ContentManager content = new ResourceContentManager(GameBase.Instance.Services, osu.Resource1.ResourceManager);

        /// <summary>
        /// Copied into Combo1 to Combo5 by ResetColours; the fifth entry is fully transparent
        /// (alpha 0).
        /// </summary>
        public static Color[] DefaultColours = new Color[] { new Color(255, 150, 0), new Color(5, 240, 5), new Color(5, 5, 240), new Color(240, 5, 5), new Color(0, 0, 0, 0) };

        /// <summary>
        /// Maps a texture name to a texture read from disk, or to null when the embedded resource
        /// is used.
        /// </summary>
        internal static Dictionary<string, Texture2D> localCache = new Dictionary<string, Texture2D>();
        internal static string SkinAuthor;
        internal static string SkinName;
        public static bool SliderBallFlip;
        internal static int SliderBallFrames;

        public static void LoadSkin()
        {
            // Textures made by Texture2D.FromFile are not owned by the content manager, so they
            // are disposed here before the cache is cleared.
            foreach (Texture2D t in localCache.Values)
                if (t != null)
                    t.Dispose();

            localCache.Clear();
            content.Unload();

            Colours.Clear();

            SliderBallFlip = false;
            SliderBallFrames = 10;
            ResetColours();

            SkinName = "osu!";
            SkinAuthor = "skinmaker (Default)";

            // Without a readable skin.ini the setting is forced back to Default, so Load stops
            // looking in that skin folder.
            if (Configuration.ConfigManager.sSkin != "Default" && File.Exists(Path.Combine("Skins", Configuration.ConfigManager.sSkin, "skin.ini")))
            {
                Section targetSection = Section.General;

                using (StreamReader r = File.OpenText(Path.Combine("Skins", Configuration.ConfigManager.sSkin, "skin.ini")))
                while (!r.EndOfStream)
                {
                    string line = r.ReadLine();
                    // A line containing "//" anywhere is skipped whole, so "Name: a//b" sets
                    // nothing.
                    if (line.Length == 0 || line.Contains("//")) continue;

                    // An unknown header leaves targetSection unchanged, so its keys are read as
                    // part of the previous section.
                    if (line[0] == '[')
                    {
                        //set section.
                        switch (line.Trim(new char[] { '[', ']' }))
                        {
                            case "General":
                                targetSection = Section.General;
                                break;
                            case "Colours":
                                targetSection = Section.Colours;
                                break;
                        }

                        continue;
                    }

                    if (!line.Contains(":")) continue;

                    // Only the text between the first and second colon is used, so "Name: a:b"
                    // gives " a" before trimming.
                    string[] split = line.Split(new char[] { ':' });
                    string[] hex = split[1].Split(new char[] { ',' });

                    switch (targetSection)
                    {
                        case Section.General:
                            switch (split[0].Trim())
                            {
                                case "Name":
                                    SkinName = split[1].Trim();
                                    break;
                                case "Author":
                                    SkinAuthor = split[1].Trim();
                                    break;

                                case "SliderBallFlip":
                                    SliderBallFlip = split[1].Trim() == "1";
                                    break;

                                case "SliderBallFrames":
                                    // Convert.ToInt32 throws on a non-numeric value, which aborts
                                    // the load.
                                    SliderBallFrames = Convert.ToInt32(split[1].Trim());
                                    break;
                            }
                            break;

                        case Section.Colours:
                            switch (split[0].Trim())
                            {
                                default:
                                    // Needs at least three comma-separated parts; "Combo1:
                                    // 255,128,0" replaces the default Combo1, and any other key is
                                    // added. Values are cast to byte, so 300 wraps to 44.
                                    if (hex.Length > 2)
                                        Colours[split[0].Trim()] = new Color((byte)Convert.ToInt32(hex[0]), (byte)Convert.ToInt32(hex[1]), (byte)Convert.ToInt32(hex[2]));
                                    break;
                            }
                            break;
                    }
                }
            }
            else
            {
                Configuration.ConfigManager.sSkin = "Default";
            }
        }

        internal static void ResetColours()
        {
            Colours.Clear();
            Colours.Add("Combo1", DefaultColours[0]);
            Colours.Add("Combo2", DefaultColours[1]);
            Colours.Add("Combo3", DefaultColours[2]);
            Colours.Add("Combo4", DefaultColours[3]);
            Colours.Add("Combo5", DefaultColours[4]);

            Colours.Add("SliderBorder", new Color(255,255,255));
        }

        public static Texture2D Load(string name)
        {
            return Load(name, true);
        }

        public static Texture2D Load(string name, bool skinnable)
        {
            // A null entry means the file lookup already failed, so the embedded resource is
            // loaded without checking the disk again.
            if (localCache.ContainsKey(name))
            {
                if (localCache[name] != null) return localCache[name];
                else return content.Load<Texture2D>(name);
            }

            // Stays empty when no beatmap is current, and File.Exists on an empty path is false.
            string perBMFile = "";

            if (GameplayElements.Beatmaps.BeatmapManager.Current != null)
                perBMFile = Path.Combine(GameplayElements.Beatmaps.BeatmapManager.Current.ContainingFolder, name + ".png");

            if (skinnable)
            {
                // A beatmap's own png is used even with the Default skin, and it wins over the
                // skin folder.
                if (Configuration.ConfigManager.sSkin != "Default" || File.Exists(perBMFile))
                {
                    string t;
                    if (GameplayElements.Beatmaps.BeatmapManager.Current != null && File.Exists(perBMFile))
                        t = perBMFile;
                    else
                        t = Path.Combine("Skins", Configuration.ConfigManager.sSkin, name + ".png");

                    if (File.Exists(t))
                    {
                        localCache[name] = Texture2D.FromFile(GameBase.graphics.GraphicsDevice, t);
                        return localCache[name];
                    }
                }
            }

            // Caching is by name only, so a file or null result stays in place across beatmap
            // changes until LoadSkin runs.
            localCache[name] = null;
            return content.Load<Texture2D>(name);
        }

        /// <summary>
        /// Tracks which skin.ini header the following keys belong to.
        /// </summary>
        enum Section
        {
            General,
            Colours
        }
    }
}
