/*
 * Numbers the kinds of beatmap events and the layers a storyboard draws on.
 */
using osu.GameplayElements.Beatmaps;
using osu.Graphics.Renderers;
using osu.Graphics.Sprites;
using osu.GameplayElements.Events.Video;
using osu.Helpers;
using osu.Audio;

namespace osu.GameplayElements.Events
{
    public enum EventTypes
    {
        Background = 0,
        Video = 1,
        Break = 2,
        Colour = 3,
        Sprite = 4,
        Sample = 5
    }

    /// <summary>
    /// Background through Foreground are numbered 0 to 3 in that order.
    /// </summary>
    internal enum StoryLayer
    {
        Background = 0,
        Failing = 1,
        Passing = 2,
        Foreground = 3,
    }
}
