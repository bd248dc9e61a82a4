using System.Drawing;

namespace osu.Properties
{
    /// <summary>
    /// The crash window's art is not in the tree: a blank placeholder stands in for it.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap osucrash
        {
            get { return new Bitmap(229, 190); }
        }
    }
}
