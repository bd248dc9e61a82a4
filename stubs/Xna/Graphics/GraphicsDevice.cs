// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Draws with System.Drawing onto a back buffer bitmap that Present copies to the window.
    /// Vertex positions given to DrawUserPrimitives are window pixels.
    /// </summary>
    public class GraphicsDevice
    {
        /// <summary>
        /// A resize through Reset swaps in a new bitmap and Graphics, cleared to black.
        /// </summary>
        private readonly Control target;
        internal Bitmap backBuffer;
        internal System.Drawing.Graphics graphics;

        internal GraphicsDevice(Control target, int width, int height)
        {
            this.target = target;
            GraphicsDeviceCapabilities = new GraphicsDeviceCapabilities();
            Vertices = new[] { new VertexStream() };
            Reset(width, height);
        }

        public GraphicsDeviceCapabilities GraphicsDeviceCapabilities { get; private set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public VertexStream[] Vertices { get; private set; }

        public void Clear(Color color)
        {
            graphics.Clear(System.Drawing.Color.FromArgb(color.ToArgb()));
        }

        /// <summary>
        /// Vertex buffers are drawn through effects, which this renderer does not run: nothing is drawn.
        /// </summary>
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
        }

        /// <summary>
        /// XNA accepts any vertex type and blends the vertex colours. This takes only
        /// VertexPositionColor, ignores Z, and fills each line or triangle in its first vertex's
        /// colour.
        /// </summary>
        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct
        {
            VertexPositionColor[] v = (VertexPositionColor[])(object)vertexData;
            int perPrimitive = primitiveType == PrimitiveType.LineList ? 2 : 3;
            PointF[] points = new PointF[perPrimitive];
            for (int i = 0; i < primitiveCount; i++)
            {
                int first = vertexOffset + i * perPrimitive;
                for (int j = 0; j < perPrimitive; j++)
                    points[j] = new PointF(v[first + j].Position.X, v[first + j].Position.Y);
                System.Drawing.Color colour = System.Drawing.Color.FromArgb(v[first].Color.ToArgb());
                if (primitiveType == PrimitiveType.LineList)
                    using (Pen pen = new Pen(colour))
                        graphics.DrawLine(pen, points[0], points[1]);
                else
                    using (SolidBrush brush = new SolidBrush(colour))
                        graphics.FillPolygon(brush, points);
            }
        }

        internal void Reset(int width, int height)
        {
            if (backBuffer != null)
            {
                graphics.Dispose();
                backBuffer.Dispose();
            }
            backBuffer = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            graphics = System.Drawing.Graphics.FromImage(backBuffer);
            graphics.InterpolationMode = InterpolationMode.Bilinear;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            graphics.Clear(System.Drawing.Color.Black);
        }

        internal void Present()
        {
            using (System.Drawing.Graphics g = target.CreateGraphics())
                Present(g);
        }

        internal void Present(System.Drawing.Graphics g)
        {
            g.DrawImageUnscaled(backBuffer, 0, 0);
        }
    }

    public class GraphicsDeviceCapabilities
    {
        internal GraphicsDeviceCapabilities()
        {
            // Always reports pixel shader version 0.0, where XNA reports the hardware's version.
            PixelShaderVersion = new Version(0, 0);
        }

        public Version PixelShaderVersion { get; private set; }
    }

    public class VertexStream
    {
        internal VertexStream()
        {
        }

        public void SetSource(VertexBuffer vertexBuffer, int offsetInBytes, int vertexStride)
        {
        }
    }
}
