/*
 * Holds one menu entry made from a name, beatmap or tree level; each constructor stores just that
 * source, leaving the other two null, then calls PopulateSprites.
 */
using System.Collections.Generic;
using System.Linq;
using osu.Graphics;

namespace osu.Gameplay_Elements
{
    class MenuItem
    {
        internal string Name;
        internal bool Hidden = false;
        internal Beatmap Beatmap;
        internal TreeLevel TreeLevel;
        internal List<pSprite> SpriteCollection;
        /// <summary>
        /// Each read copies SpriteCollection into a new array, so editing the result leaves the
        /// list unchanged.
        /// </summary>
        internal pSprite[] Sprites
        {
            get
            {
                return SpriteCollection.ToArray();
            }
        }

        internal MenuItem(string name)
        {
            Name = name;
            PopulateSprites();
        }

        internal MenuItem(Beatmap beatmap)
        {
            Beatmap = beatmap;
            PopulateSprites();
        }

        internal MenuItem(TreeLevel treelevel)
        {
            TreeLevel = treelevel;
            PopulateSprites();
        }

        void PopulateSprites()
        {
        }
    }
}
