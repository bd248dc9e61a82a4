// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public const float Pi = (float)System.Math.PI;

        public static float Clamp(float value, float min, float max)
        {
            return value > max ? max : (value < min ? min : value);
        }

        public static float Lerp(float value1, float value2, float amount)
        {
            return value1 + (value2 - value1) * amount;
        }
    }
}
