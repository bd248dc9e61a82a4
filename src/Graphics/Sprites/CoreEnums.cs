/*
 * Sprite kinds, origin points, clock sources, field scaling modes, transformation kinds and easing
 * directions. TransformationType values are powers of two, so several kinds and flip parameters
 * combine in one value.
 */
namespace osu.Graphics.Sprites
{
    internal enum SpriteTypes
    {
        Image = 0,
        Video = 1,
        NativeText = 2,
        Text = 3
    }

    internal enum OriginTypes
    {
        TopLeft = 0,
        Centre = 1,
        CentreLeft = 2
    }

    internal enum ClockTypes
    {
        Game,
        Audio
    }

    internal enum FieldTypes
    {
        Window,
        WindowScaleOnly,
        WindowNone,
        Gamefield,
        GamefieldRatio,
        WindowGamefieldRatio,
        WindowNoneNone,
        WindowNoneExact
    }

    internal enum TransformationType
    {
        None = 0,
        Movement = 1,
        Fade = 2,
        Scale = 4,
        Rotation = 8,
        Colour = 16,

        /// <summary>
        /// The flip flags share the TransformationType bit space with the transformation kinds,
        /// using 32 and 64.
        /// </summary>
        ParameterFlipHorizonal = 32,
        ParameterFlipVertical = 64,

        /// <summary>
        /// A marker SpriteManager does not act on: a zero-length Hide only ends the sprite's life.
        /// </summary>
        Hide = 128
    }

    internal enum EasingTypes
    {
        None,
        In,
        Out
    }
}
