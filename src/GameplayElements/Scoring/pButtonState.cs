namespace osu.GameplayElements.Scoring
{
    /// <summary>
    /// Holds if both (or one/none) mouse buttons are pressed
    /// </summary>
    internal enum pButtonState
    {
        None = 0,
        Left = 1,
        Right = 2,
        /// <summary>
        /// Both is Left | Right, so each button is a separate bit.
        /// </summary>
        Both = 3
    }
}
