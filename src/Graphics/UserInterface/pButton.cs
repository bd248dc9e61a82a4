/*
 * Builds a button from two always-drawn sprites on the window field: a tinted white texture
 * stretched into a clickable box that raises onClick, and a text label on top of it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;

namespace osu.Graphics.UserInterface
{
    internal class pButton
    {
        internal List<pSprite> sprites = new List<pSprite>();

        /// <summary>
        /// A clickable coloured box with a centred label, both added to the manager.
        /// </summary>
        internal pButton(SpriteManager spriteManager, string text, Vector2 position, Vector2 size, float depth, Color colour, EventHandler onClick)
        {
            pSprite background = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, position, depth, true, colour);
            background.UseVectorScale = true;
            background.VectorScale = size * 1.6f;
            background.IsClickable = true;
            background.CatchUniversal = true;
            // On hover each channel moves halfway to white over 0 to 100, e.g. red 200 becomes
            // (200 + 255) / 2 = 227.
            background.HoverEffect = new Transformation(colour, new Color((byte)((colour.R + 255) / 2), (byte)((colour.G + 255) / 2), (byte)((colour.B + 255) / 2)), 0, 100);
            background.OnClick += onClick;

            // Centred on position + size / 2: a box at (10,10) of size (100,20) puts the label at
            // (60,20).
            pSprite label = new pSprite(GameBase.SmallFont, text, FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, position + size / 2, depth, true, Color.White);

            sprites.Add(background);
            sprites.Add(label);
            spriteManager.Add(background);
            spriteManager.Add(label);
        }
    }
}
