/*
 * Names three event kinds (Image, Video, Break), implicitly numbered 0, 1 and 2.
 */
namespace osu.Gameplay_Elements
{
    public enum EventTypes
    {
        Image,
        Video,
        Break
    }
}
