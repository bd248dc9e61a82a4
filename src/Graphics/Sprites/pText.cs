/*
 * Renders a string into a texture on demand through TextRenderer and rebuilds it only after
 * textChanged is set. MeasureText and the Texture getter share lastMeasure, textChanged and
 * alreadyMeasured. Sizes are passed to the renderer scaled by GameBase.WindowRatio and returned
 * divided by it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Renderers;

namespace osu.Graphics.Sprites
{
    internal class pText : pSprite
    {
        internal float TextSize;
        internal Vector2 TextBounds;
        internal bool TextShadow;
        internal Alignment TextAlignment;
        internal Color TextColour;
        internal bool TextAa;

        public pText(string text, float textSize, Vector2 startPosition, Vector2 bounds, float drawDepth, bool alwaysDraw, Color colour, bool shadow)
            : base((Texture2D)null, FieldTypes.WindowNoneExact, OriginTypes.TopLeft, ClockTypes.Game, startPosition, drawDepth, alwaysDraw, Color.White)
        {
            Text = text;
            Disposable = true;
            TextColour = colour;
            TextShadow = shadow;
            TextSize = textSize;
            TextAlignment = Alignment.Left;
            // Bounds are kept in window pixels. For example, a ratio of 2 turns bounds (100, 0)
            // into (200, 0).
            TextBounds = bounds * GameBase.WindowRatio;
            TextAa = true;
            localTexture = null;
            textChanged = true;
            Type = SpriteTypes.NativeText;
        }

        bool alreadyMeasured;

        public override Vector2 MeasureText()
        {
            // Before the texture is rebuilt, only the first call measures; later calls reuse
            // lastMeasure.
            if (textChanged && !alreadyMeasured)
            {
                lastMeasure = TextRenderer.MeasureText(Text, TextSize, TextBounds, TextShadow, TextAlignment);
                alreadyMeasured = true;
            }                

            return lastMeasure / GameBase.WindowRatio;
        }

        internal override Texture2D Texture
        {
            get
            {
                if (localTexture != null && !localTexture.IsDisposed && !textChanged)
                    return localTexture;

                if (textChanged)
                {
                    if (localTexture != null && !localTexture.IsDisposed)
                        localTexture.Dispose();
                    textChanged = false;
                    alreadyMeasured = false;
                }

                // Also reached when the cached texture was disposed without a text change, so the
                // text is rendered and measured again.
                localTexture = TextRenderer.CreateText(Text, TextSize, TextBounds, TextColour, TextShadow, TextAlignment, TextAa);
                lastMeasure = TextRenderer.MeasureText(Text, TextSize, TextBounds, TextShadow, TextAlignment);

                return localTexture;
            }
            // Assignments are ignored, so the base class cannot replace the rendered texture.
            set { }
        }
    }
}
