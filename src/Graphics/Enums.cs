/*
 * Enumerations describing how sprites are placed, which clock times them, easing, origin point,
 * sprite kind and transformation kinds.
 */
using System;

namespace osu.Graphics
{
    internal enum FieldTypes
    {
        Window,
        WindowScaleOnly,
        WindowNone,
        Gamefield,
        GamefieldRatio,
        WindowGamefieldRatio,
        WindowNoneNone
    }

    internal enum ClockTypes
    {
        Game,
        Audio
    }

    internal enum EasingTypes
    {
        None,
        In,
        Out
    }

    internal enum OriginTypes
    {
        TopLeft,
        Centre,
        CentreLeft
    }

    internal enum SpriteTypes
    {
        Image,
        Video,
        Text
    }
    
    /// <summary>
    /// Powers of two, so kinds combine bitwise: Movement | Fade is 3.
    /// </summary>
    [Flags]
    internal enum TransformationType
    {
        None = 0,
        Movement = 1,
        Fade = 2,
        Scale = 4,
        Rotation = 8,
        Colour = 16,
    }
}
