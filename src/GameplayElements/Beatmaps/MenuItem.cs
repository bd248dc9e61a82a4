/*
 * Builds one song-list row as a stack of window-space sprites, and shows or hides it and its
 * direct children with 400 ms fades. A header row gets a background and a title. A beatmap row
 * also gets the creator line and, when the map is present, one star per difficulty star. Each
 * constructor creates its sprites at BeatmapTreeManager's shared draw depth and then advances that
 * depth, so rows created one after another sit at different depths.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;
using osu.Managers;

namespace osu.GameplayElements.Beatmaps
{
    /// <summary>
    /// One row of the song list: a header (level 0) or a beatmap. SpriteCollection holds the
    /// background [0], the title [1], a second line [2] (beatmap rows) and the stars [3+].
    /// </summary>
    internal class MenuItem
    {
        internal static Color colourRootActive = new Color(235, 235, 235);
        internal static Color colourRootInactive = new Color(28, 61, 130);
        internal static Color crimson = new Color(220, 20, 60);
        internal static Color orange = new Color(235, 130, 20);

        internal Beatmap Beatmap;
        internal int Level;
        internal bool Hidden;
        internal bool ChildrenHidden = true;
        internal MenuItem Parent;
        internal List<MenuItem> Children = new List<MenuItem>();
        internal List<pSprite> SpriteCollection = new List<pSprite>();

        private string name;

        internal string Name
        {
            get { return name; }
            set
            {
                name = value;
                // Index 1 is the title sprite, so this setter needs the background and title to
                // exist already; both constructors call AddBackground and AddText before assigning
                // Name.
                SpriteCollection[1].Text = value;
            }
        }

        internal MenuItem(string name, int level)
        {
            Level = level;
            AddBackground(colourRootInactive);
            AddText(name, new Vector2(-8, 8), 80);
            Name = name;
            BeatmapTreeManager.IncreaseDepth();
        }

        internal MenuItem(Beatmap b, int level, MenuItem parent)
        {
            Beatmap = b;
            Level = level;
            Parent = parent;
            AddBackground(crimson);
            AddText(b.DisplayTitle, new Vector2(-8, 16), 80);
            AddText(b.Creator, new Vector2(-13, -8), 30);
            Name = b.DisplayTitle;
            // The loop adds b.DifficultyStars stars, so a count of zero or less adds none.
            if (b.BeatmapPresent)
                for (int i = 0; i < b.DifficultyStars; i++)
                {
                    pSprite star = new pSprite(SkinManager.Load("star2"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, Vector2.Zero, BeatmapTreeManager.drawDepth + 0.000005f, true, Color.White);
                    // Each star sits 80 units further out than the one before: star 0 is at -860,
                    // star 1 at -940 and star 2 at -1020.
                    star.OriginPosition = new Vector2(-860 - i * 80, -40);
                    star.TagNumeric = -60;
                    SpriteCollection.Add(star);
                }
            BeatmapTreeManager.IncreaseDepth();
        }

        private void AddBackground(Color colour)
        {
            pSprite p = new pSprite(SkinManager.Load("menu-button-background"), FieldTypes.Window, OriginTypes.CentreLeft, ClockTypes.Game, Vector2.Zero, BeatmapTreeManager.drawDepth, true, colour);
            p.CurrentScale = 0.7f;
            SpriteCollection.Add(p);
        }

        private void AddText(string text, Vector2 origin, int tagNumeric)
        {
            // Text and stars use the background's depth plus a small step, which puts them on a
            // layer separate from the row's background.
            pSprite p = new pSprite(GameBase.NormalFont, text, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, BeatmapTreeManager.drawDepth + 0.000005f, true, Color.White);
            p.OriginPosition = origin;
            p.TagNumeric = tagNumeric;
            SpriteCollection.Add(p);
        }

        internal void Show()
        {
            Hidden = false;
            foreach (pSprite p in SpriteCollection)
                p.FadeIn(400);
        }

        internal void ShowChildren()
        {
            ChildrenHidden = false;
            foreach (MenuItem m in Children)
                m.Show();
        }

        /// <summary>
        /// Only direct children are hidden; grandchildren keep their flags and sprites. Hidden is
        /// set directly here, and Show clears it again.
        /// </summary>
        internal void HideChildren()
        {
            ChildrenHidden = true;
            foreach (MenuItem m in Children)
            {
                m.Hidden = true;
                foreach (pSprite p in m.SpriteCollection)
                    p.FadeOut(400);
            }
        }
    }
}
