namespace osu.GameplayElements.HitObjects
{
    /// <summary>
    /// Values at or below 0 break the combo. A value divided by 25 is the combo bonus factor, and
    /// each hit family runs plain, m, k, g.
    /// </summary>
    internal enum IncreaseScoreType
    {
        MissHpOnlyNoCombo = -3,
        MissHpOnly = -2,
        Miss = -1,
        Ignore = 0,
        SpinnerSpin = 1,
        SpinnerSpinPoints = 2,
        SpinnerBonus = 3,
        SliderTick = 10,
        SliderRepeat = 30,
        Hit50 = 50,
        Hit50m = 51,
        Hit50k = 52,
        Hit50g = 53,
        Hit100 = 100,
        Hit100m = 101,
        Hit100k = 102,
        Hit100g = 103,
        Hit300 = 300,
        Hit300m = 301,
        Hit300k = 302,
        Hit300g = 303
    }
}
