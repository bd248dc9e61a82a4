/*
 * All shares value 4 with Search, so Date follows at 5 and My_Maps is 9.
 */
namespace Managers
{
	enum TreeSortMode
	{
		None = -1,
		Artist,
		Title,
		Difficulty,
		Creator,
		Search = 4,
		All = Search,
		Date,
		Unplayed,
		FavouritesA,
		FavouritesB,
		My_Maps
	}
}
