/*
 * Modes for sorting the beatmap list; -1 stands for no sorting.
 */
namespace osu.GameplayElements.Beatmaps
{
    internal enum TreeSortMode
    {
        None = -1,
        Artist,
        Title,
        Difficulty,
        Creator,
        All,
        /// <summary>
        /// Shares the value 4 with All, so the two compare equal and a cast from 4 cannot tell them
        /// apart.
        /// </summary>
        Search = 4,
        Date = 5,
        Unplayed,
        FavouritesA,
        FavouritesB,
        My_Maps
    }
}
