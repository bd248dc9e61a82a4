/*
 * The states the game switches between, from menus to play and quitting.
 */
namespace osu
{
    internal enum GameStates
    {
        Menu,
        Edit,
        Play,
        Quit,
        SelectEdit,
        SelectPlay,
        Options,
        Rank,
        Update,
        Busy
    }
}
