/*
 * Gameplay modifiers, each a power of two so they combine as bits.
 */
namespace osu.GameplayElements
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
