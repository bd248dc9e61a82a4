/*
 * Rankings take declaration order from X = 0 to SH = 8, so F is 5 and comes before D at 6; Status
 * values are explicit.
 */
namespace osu.Gameplay_Elements
{
    internal enum Rankings
    {
        X,
        S,
        A,
        B,
        C,
        F,
        D,
        XH,
        SH
    }

    internal enum Status
    {
        Unknown = 0,
        NotSubmitted = 1,
        Pending = 2,
        UpdateAvailable = 3,
        Ranked = 4
    }
}
