/*
 * Powers of two, so mods combine bitwise: Hidden | HardRock is 24.
 */
namespace osu.Gameplay_Elements
{
    internal enum Mods
    {
        None = 0,
        NoFail = 1,
        EasyMode = 2,
        NoVideo = 4,
        Hidden = 8,
        HardRock = 16,
        SuddenDeath = 32,
        DoubleTime = 64
    }
}
