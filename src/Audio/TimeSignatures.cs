/*
 * Beats per bar, stored as the enum's numeric value: 4 or 3.
 */
namespace osu.Audio
{
    internal enum TimeSignatures
    {
        SimpleQuadruple = 4,
        SimpleTriple = 3
    }
}
