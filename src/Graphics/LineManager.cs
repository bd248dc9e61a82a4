/*
 * Builds two half-disc textures in Init, one with a soft edge and one hard, and reuses them in
 * Draw to put round caps on both ends of every line; the body of each line is GameBase.White
 * stretched along the segment. Draw and DrawQuad each open and close their own SpriteBatch in
 * immediate mode with alpha blending, so Init must run before either of them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace osu.Graphics
{
    /// <summary>
    /// Draws lines as capsules of a radius in window pixels, and filled quads.
    /// </summary>
    internal class LineManager
    {
        /// <summary>
        /// Diameter of the full disc. The texture keeps only its left half, so it is 32 texels wide
        /// and 64 tall.
        /// </summary>
        private const int DiscSize = 64;

        private SpriteBatch spriteBatch;
        private Texture2D disc;
        private Texture2D discHard;

        internal void Init(GraphicsDevice device, ContentManager content)
        {
            spriteBatch = new SpriteBatch(device);
            disc = CreateDisc(device, true);
            discHard = CreateDisc(device, false);
        }

        /// <summary>
        /// The left half of a disc, its centre on the middle of the right edge: a line's round end.
        /// </summary>
        private static Texture2D CreateDisc(GraphicsDevice device, bool smooth)
        {
            float r = DiscSize / 2f;
            Vector2 centre = new Vector2(r, r);
            // Row-major storage, 32 texels per row across 64 rows, matching the index y * 32 + x
            // used below.
            Color[] data = new Color[DiscSize / 2 * DiscSize];
            for (int y = 0; y < DiscSize; y++)
                for (int x = 0; x < DiscSize / 2; x++)
                {
                    // Distance is measured from each texel's centre. With r = 32, a texel at d =
                    // 31 gets alpha (32 - 31) / 1.5 = 0.67 when smooth and 1 when hard; a texel at
                    // d = 33 gets 0 in both.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre);
                    float a = smooth ? MathHelper.Clamp((r - d) / 1.5f, 0, 1) : (d <= r ? 1 : 0);
                    data[y * (DiscSize / 2) + x] = new Color(255, 255, 255, (byte)(a * 255));
                }

            Texture2D t = new Texture2D(device, DiscSize / 2, DiscSize, 1, ResourceUsage.None, SurfaceFormat.Color);
            t.SetData<Color>(data);
            return t;
        }

        /// <summary>
        /// "NoBlur" gives hard edges. A line's own colour, where set, wins over colour. time and
        /// the last flag are accepted and not used.
        /// </summary>
        internal void Draw(List<Line> lines, float radius, Color colour, float time, string technique, bool flag)
        {
            // Any technique other than "NoBlur", null included, takes the soft disc.
            Texture2D end = technique == "NoBlur" ? discHard : disc;
            // The origin (32, 32) is the middle of the right edge, which is the disc's centre, so
            // each cap centres on its endpoint. For radius 10 the scale is 20 / 64 = 0.3125, which
            // turns the 64-texel diameter into 20 pixels.
            Vector2 endOrigin = new Vector2(DiscSize / 2f, DiscSize / 2f);
            Vector2 endScale = Vector2.One * (radius * 2 / DiscSize);

            spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.None);
            foreach (Line l in lines)
            {
                // A line built with the two-point constructor keeps the default Color, whose alpha
                // is 0, so it falls back to colour.
                Color c = l.color.A > 0 ? l.color : colour;
                float angle = (float)Math.Atan2(l.p2.Y - l.p1.Y, l.p2.X - l.p1.X);
                // A zero-length line skips the body, and its two caps overlap into a dot.
                if (l.rho > 0)
                    spriteBatch.Draw(GameBase.White, l.p1, null, c, angle, new Vector2(0, 0.5f), new Vector2(l.rho, radius * 2), SpriteEffects.None, 0);
                spriteBatch.Draw(end, l.p1, null, c, angle, endOrigin, endScale, SpriteEffects.None, 0);
                // The second cap is turned by pi so its curved side faces outward past p2. The
                // first cap already faces back past p1.
                spriteBatch.Draw(end, l.p2, null, c, angle + MathHelper.Pi, endOrigin, endScale, SpriteEffects.None, 0);
            }
            spriteBatch.End();
        }

        internal void DrawQuad(Vector2 corner1, Vector2 corner2, Color colour, float time, string technique)
        {
            spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.None);
            // The corners may come in any order. For example, (10, 40) and (30, 20) give a
            // top-left of (10, 20) and a size of (20, 20). time and technique are not used.
            Vector2 topLeft = new Vector2(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y));
            Vector2 size = new Vector2(Math.Abs(corner2.X - corner1.X), Math.Abs(corner2.Y - corner1.Y));
            spriteBatch.Draw(GameBase.White, topLeft, null, colour, 0, Vector2.Zero, size, SpriteEffects.None, 0);
            spriteBatch.End();
        }
    }
}
