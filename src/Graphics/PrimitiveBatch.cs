/*
 * Gathers vertices between Begin and End and sends them to the device in a single
 * DrawUserPrimitives call. Begin sets the primitive type and drops any vertices left over from
 * before.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace osu.Graphics
{
    /// <summary>
    /// Collects coloured vertices in window pixels and draws them at End.
    /// </summary>
    internal class PrimitiveBatch
    {
        private readonly GraphicsDevice device;
        private readonly List<VertexPositionColor> vertices = new List<VertexPositionColor>();
        private PrimitiveType primitiveType;

        internal PrimitiveBatch(GraphicsDevice device)
        {
            this.device = device;
        }

        internal void Begin(PrimitiveType primitiveType)
        {
            this.primitiveType = primitiveType;
            vertices.Clear();
        }

        internal void AddVertex(Vector2 position, Color colour)
        {
            vertices.Add(new VertexPositionColor(new Vector3(position.X, position.Y, 0), colour));
        }

        internal void End()
        {
            // LineList counts pairs and every other type counts triples. For example, 7 vertices
            // as a triangle list give 2 primitives, and the last vertex is left out. Less than one
            // whole primitive draws nothing, and the list is still cleared.
            int count = vertices.Count / (primitiveType == PrimitiveType.LineList ? 2 : 3);
            if (count > 0)
                device.DrawUserPrimitives(primitiveType, vertices.ToArray(), 0, count);
            vertices.Clear();
        }
    }
}
