// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public struct VertexElement
    {
        public short Stream;
        public short Offset;
        public VertexElementFormat VertexElementFormat;
        public VertexElementMethod VertexElementMethod;
        public VertexElementUsage VertexElementUsage;
        public byte UsageIndex;

        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            VertexElementFormat = elementFormat;
            VertexElementMethod = elementMethod;
            VertexElementUsage = elementUsage;
            UsageIndex = usageIndex;
        }
    }

    public class VertexDeclaration
    {
        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements)
        {
            Elements = elements;
        }

        public VertexElement[] Elements { get; private set; }
    }

    /// <summary>
    /// Keeps no data: vertex buffers are only drawn through effects, which this renderer does not run.
    /// </summary>
    public class VertexBuffer : IDisposable
    {
        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, ResourceUsage usage)
        {
            SizeInBytes = sizeInBytes;
        }

        public int SizeInBytes { get; private set; }

        public void SetData<T>(T[] data) where T : struct
        {
        }

        public void Dispose()
        {
        }
    }

    public struct VertexPositionColor
    {
        public Vector3 Position;
        public Color Color;

        public VertexPositionColor(Vector3 position, Color color)
        {
            Position = position;
            Color = color;
        }
    }
}
