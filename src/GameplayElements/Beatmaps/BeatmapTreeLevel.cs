/*
 * A named tree node grouping beatmaps, with child nodes and a link back to its parent.
 */
using System.Collections.Generic;

namespace osu.GameplayElements.Beatmaps
{
    class BeatmapTreeLevel
    {
        internal List<BeatmapTreeLevel> Children;
        internal List<Beatmap> Beatmaps;
        internal BeatmapTreeLevel Parent;
        internal string Name;

        internal BeatmapTreeLevel(string name, BeatmapTreeLevel parent)
            : this(name, parent, new List<Beatmap>())
        {
        }

        internal BeatmapTreeLevel(string name, BeatmapTreeLevel parent, List<Beatmap> beatmaps)
        {
            Name = name;
            // This constructor does not add the node to the parent's Children, so callers must
            // link it.
            Children = new List<BeatmapTreeLevel>();
            // Stored by reference, not copied.
            Beatmaps = beatmaps;
            Parent = parent;
        }
    }
}
