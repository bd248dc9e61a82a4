using System.Collections.Generic;

namespace osu.Gameplay_Elements
{
    class TreeLevel
    {
        internal List<TreeLevel> Children;
        internal List<Beatmap> Beatmaps;
        internal TreeLevel Parent;
        internal string Name;

        /// <summary>
        /// Starts the level with its own empty chart list.
        /// </summary>
        internal TreeLevel(string name, TreeLevel parent)
            : this(name, parent, new List<Beatmap>())
        {
        }

        internal TreeLevel(string name, TreeLevel parent, List<Beatmap> beatmaps)
        {
            Name = name;
            Children = new List<TreeLevel>();
            // Keeps the caller's list itself, so later changes to it show in this level.
            Beatmaps = beatmaps;
            Parent = parent;
        }

        /// <summary>
        /// Subgroups come before charts. A level with neither gives an empty list, and every call
        /// creates new entries.
        /// </summary>
        internal List<MenuItem> MakeMenuItems()
        {
            List<MenuItem> m = new List<MenuItem>();
            foreach (TreeLevel l in Children)
            {
                m.Add(new MenuItem(l));
            }
            foreach (Beatmap b in Beatmaps)
            {
                m.Add(new MenuItem(b));
            }
            return m;
        }
    }
}
