/*
 * Kinds of file section; Unknown is 0 and so is the default of an unset value.
 */
namespace osu.Gameplay_Elements
{
    internal enum FileSection
    {
        Unknown,
        General,
        Colours,
        Metadata,
        TimingPoints,
        Events,
        HitObjects,
        Difficulty
    }
}
