// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Each enum declares only a few of the members that XNA's enum of the same name has.
    /// </summary>
    public enum SpriteBlendMode
    {
        AlphaBlend,
        Additive
    }

    public enum SpriteSortMode
    {
        Immediate
    }

    public enum SaveStateMode
    {
        None
    }

    [Flags]
    public enum SpriteEffects
    {
        None = 0,
        FlipHorizontally = 1,
        FlipVertically = 256
    }

    public enum PrimitiveType
    {
        LineList = 2,
        TriangleList = 4
    }

    [Flags]
    public enum ResourceUsage
    {
        None = 0,
        WriteOnly = 8
    }

    public enum ResourceManagementMode
    {
        Automatic
    }

    public enum SurfaceFormat
    {
        Color = 1,
        Bgr565 = 4
    }

    public enum DepthFormat
    {
        Depth16 = 54
    }

    public enum VertexElementFormat
    {
        Vector3 = 2,
        Vector4 = 3
    }

    public enum VertexElementMethod
    {
        Default
    }

    public enum VertexElementUsage
    {
        Position = 0,
        TextureCoordinate = 5
    }
}
