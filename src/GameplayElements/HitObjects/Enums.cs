/*
 * Numbers hit object sounds, hit object kinds and the sections of a beatmap file.
 */
namespace osu.GameplayElements.HitObjects
{
    /// <summary>
    /// Whistle and Finish are separate bits, so WhistleFinish is 2 | 4 = 6.
    /// </summary>
    internal enum HitObjectSoundType
    {
        Normal = 0,
        Whistle = 2,
        Finish = 4,
        WhistleFinish = Whistle | Finish
    }

    internal enum HitObjectType
    {
        Normal = 1,
        Slider = 2,
        /// <summary>
        /// NewCombo is a bit added to a kind: Normal gives 5 and Slider gives 6.
        /// </summary>
        NewCombo = 4,
        NormalNewCombo = 1 + 4,
        SliderNewCombo = 2 + 4,
        Spinner = 8
    }

    internal enum FileSection
    {
        /// <summary>
        /// Unknown is 0, the default before any section header has been read.
        /// </summary>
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
