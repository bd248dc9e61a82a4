// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
namespace Microsoft.Xna.Framework.Graphics
{
    public struct VertexElement
    {
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
        {
        }
    }

    public class VertexDeclaration
    {
        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Keeps no data: vertex buffers are only drawn through effects, which this renderer does not run.
    /// </summary>
    public class VertexBuffer
    {
        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, ResourceUsage usage)
        {
        }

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
