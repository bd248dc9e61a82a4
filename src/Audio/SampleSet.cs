/*
 * Selects which sample set a beatmap plays by default, or none.
 */
namespace osu.Audio
{
    internal enum SampleSet
    {
        None,
        Normal,
        Soft
    }
}
