/*
 * Horizontal slider control. It draws a line of the given length from a position and a seek sprite
 * whose x offset is current mapped linearly from [min, max] onto that length. It listens to global
 * click and key-repeat events. Update recomputes hovering from the mouse against a window-scaled
 * hit strip, and once a click captures the control it drags current with the mouse until the left
 * button is released. Left and Right keys step the value by one while hovering. Dispose
 * unsubscribes the global handlers.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Graphics.Sprites;
using osu.GameplayElements;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;
using System;

namespace osu.Graphics.UserInterface
{
    internal class pSliderBar : DrawableGameComponent
    {
        private readonly double initial;
        private readonly Vector2 position;
        internal double amount;
        /// <summary>
        /// Set by a click while hovering, cleared in Update once the left button is up.
        /// </summary>
        private bool captured;
        
        /// <summary>
        /// The key and drag paths clamp this to [min, max]; SetValue stores its argument as passed.
        /// </summary>
        internal double current;
        internal bool hovering;
        private int length;
        internal Color lineColour;
        internal double max;
        internal double min;
        
        private pSprite seekbar1;

        public bool Visible = true;

        internal pSliderBar(SpriteManager spriteManager, double min, double max, double initial, Vector2 position, int length) :
            base(GameBase.Game)
        {
            this.min = min;
            this.max = max;
            this.initial = initial;
            current = initial;
            this.position = position;
            this.length = length;
            lineColour = Color.White;

            GameBase.OnClick += GameBase_OnClick;
            GameBase.OnKeyRepeat += GameBase_OnKeyRepeat;

            // Placed at seekPosition, so it starts at the initial value.
            seekbar1 = new pSprite(GameBase.content.Load<Texture2D>(@"seekbar-over"),FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, seekPosition, 1.0F, true, Color.White, null);
            
            spriteManager.Add(seekbar1);
        }

        private Rectangle activeRectangle
        {
            get
            {
                // Hit area in window pixels: logical position and length scaled by WindowRatio,
                // offset vertically by WindowVOffset, reaching 10 units above and below the line.
                return new Rectangle((int)(position.X * GameBase.WindowRatio),
                                     (int)((position.Y - 10) * GameBase.WindowRatio + GameBase.WindowVOffset),
                                     (int)(GameBase.WindowRatio * length), (int)(GameBase.WindowRatio * 20));
            }
        }

        private Vector2 seekPosition
        {
            get
            {
                // Example: min 0, max 10, current 5 and length 200 put the knob 100 units right of
                // position.
                return position + new Vector2(length, 0) * (float)((current - min) / (max - min));
            }
        }

        private void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            // hovering comes from the last Update, so keys only act while the mouse is over the
            // strip.
            if (!hovering) return;

            switch (k)
            {
                case Keys.Left:
                    // Steps by one and clamps to the range before going through SetValue.
                    SetValue(Math.Min(max, Math.Max(min, current - 1)));
                    break;
                case Keys.Right:
                    SetValue(Math.Min(max, Math.Max(min, current + 1)));
                    break;
            }
        }

        private void GameBase_OnClick(object sender, EventArgs e)
        {
            // A click only starts capture; release is detected in Update.
            if (hovering) captured = true;
        }

        protected override void Dispose(bool disposing)
        {
            GameBase.OnClick -= GameBase_OnClick;
            GameBase.OnKeyRepeat -= GameBase_OnKeyRepeat;

            base.Dispose(disposing);
        }

        public override void Draw(GameTime gameTime)
        {
            if (Visible)
            {
                GameBase.primitiveBatch.Begin(PrimitiveType.LineList);
                GameBase.primitiveBatch.AddVertex(GameBase.WindowRatioApply(position), lineColour);
                GameBase.primitiveBatch.AddVertex(GameBase.WindowRatioApply(position + new Vector2(length, 0)), lineColour);
                GameBase.primitiveBatch.End();
            }

            // Visibility changes are turned into 200 ms fades, checked on every draw.
            if (Visible && !seekbar1.IsVisible)
                seekbar1.FadeIn(200);
            else if (!Visible && seekbar1.IsVisible)
                seekbar1.FadeOut(200);
            base.Draw(gameTime);
        }

        public void SetValue(double value)
        {
            // An unchanged value returns early, so the move animation is not restarted.
            if (current == value)
                return;

            current = value;
            seekbar1.MoveTo(new Vector2((float)(position.X + ((current - min) / (max - min) * length)), position.Y), 50);
        }

        public override void Update(GameTime gameTime)
        {
            // Recomputed every frame and read by the click and key handlers.
            hovering = activeRectangle.Contains(GameBase.MousePoint);

            if (hovering)
                seekbar1.StartColour = Color.Crimson;
            else
                seekbar1.StartColour = Color.White;

            if (Visible && captured)
            {
                // Maps the mouse x across the hit rectangle onto [min, max] and clamps. With min 0
                // and max 100, a mouse a quarter of the way across gives 25, and past either edge
                // it gives min or max.
                current = Math.Min(max, Math.Max(min, min + (double)(GameBase.MousePoint.X - activeRectangle.Left) / activeRectangle.Width * (max - min)));
                seekbar1.MoveTo(new Vector2((float)(position.X + ((current - min) / (max - min) * length)), position.Y), 50);
            }

            base.Update(gameTime);

            // Checked after the drag, so the frame on which the button is released still moves the
            // knob.
            if (captured && GameBase.mouseLeft != ButtonState.Pressed)
                captured = false;
        }
    }
}
