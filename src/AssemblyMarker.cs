/*
 * Declares an empty internal class in the osu namespace, with no members.
 */
namespace osu
{
    internal class AssemblyMarker
    {
    }
}
