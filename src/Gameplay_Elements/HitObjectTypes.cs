namespace osu.Gameplay_Elements
{
    /// <summary>
    /// Different types of hit objects
    /// </summary>
    internal enum HitObjectType
    {
        Normal = 1,
        Slider = 2,
        NewCombo = 4,
        /// <summary>
        /// The combined values are bit unions: NormalNewCombo = Normal | NewCombo (1 + 4),
        /// SliderNewCombo = 2 + 4.
        /// </summary>
        NormalNewCombo = 5,
        SliderNewCombo = 6,
        Spinner = 8
    }

    /// <summary>
    /// Different types of HitObject sounds
    /// </summary>
    internal enum HitObjectSoundType
    {
        Normal = 0,
        Whistle = 2,
        Finish = 4,
        /// <summary>
        /// Whistle | Finish (2 + 4).
        /// </summary>
        WhistleFinish = 6
    }
}
