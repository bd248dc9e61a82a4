/*
 * Draws a horizontal value slider: a line with a draggable knob sprite that maps a double between
 * min and max onto length pixels. The constructor subscribes to global click and key-repeat events
 * and adds the knob to the given SpriteManager; Dispose unsubscribes them. Each Update recomputes
 * hovering. A click while hovering captures the knob, and while it is captured the value follows
 * the mouse until the left button is released. The Left and Right arrow keys step the value by 1
 * while hovering.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using osu.Graphics;
using osu.Graphics.Sprites;
using osu;

namespace osu.Graphics.UI_Elements
{
    class SliderBar : DrawableGameComponent
    {
        internal double amount;
        SpriteManager spriteManager;
        internal double min;
        internal double max;
        readonly double initial;
        internal double current;
        readonly Vector2 position;
        internal Color lineColour;
        int length;
        pSprite seekbar1;
        private bool captured;
        internal bool hovering;

        /// <summary>
        /// Hit area in window pixels, 20 high and centred on the line. For example, position
        /// (100,200), length 300, ratio 2 and no offset give x 200, y 380, width 600 and height 40.
        /// </summary>
        private Rectangle activeRectangle
        {
            get 
            {
                return new Rectangle((int)(position.X * GameBase.WindowRatio), (int)((position.Y - 10) * GameBase.WindowRatio + GameBase.WindowVOffset), (int)(GameBase.WindowRatio * length), (int)(GameBase.WindowRatio * 20)); 
            }
        }

        /// <summary>
        /// Knob centre for the current value: min 0, max 100, current 25 and length 200 put it 50
        /// to the right of position.
        /// </summary>
        private Vector2 seekPosition
        {
            get
            {
                return position + new Vector2(length, 0) * (float)((current - min) / (max - min));
            }
        }

        public bool Visible = true;

        internal SliderBar(SpriteManager spriteManager, double min, double max, double initial, Vector2 position, int length)
            : base(GameBase.Game)
        {
            this.spriteManager = spriteManager;
            this.min = min;
            this.max = max;
            this.initial = initial;
            this.current = initial;
            this.position = position;
            this.length = length;

            lineColour = Color.White;

            GameBase.OnClick += new EventHandler(GameBase_OnClick);
            GameBase.OnKeyRepeat += new GameBase.RepeatKeyEventHandler(GameBase_OnKeyRepeat);

            seekbar1 = new pSprite(GameBase.content.Load<Texture2D>(@"seekbar-over"),
                FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game,
                seekPosition, 1, true, Color.White, null);

            spriteManager.Add(seekbar1);
        }

        void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            if (hovering)
            {
                // Clamped to the range, so at a bound the value is unchanged and SetValue does
                // nothing.
                if (k == Keys.Left)
                    SetValue(Math.Min(max, Math.Max(min, current - 1)));

                if (k == Keys.Right)
                    SetValue(Math.Min(max, Math.Max(min, current + 1)));
            }
        }

        private void GameBase_OnClick(object sender, EventArgs e)
        {
            if (hovering)
                captured = true;
        }

        protected override void Dispose(bool disposing)
        {
            // A new delegate to the same method on the same instance compares equal, so this
            // removes the handlers added in the constructor.
            GameBase.OnClick -= new EventHandler(GameBase_OnClick);
            GameBase.OnKeyRepeat -= new GameBase.RepeatKeyEventHandler(GameBase_OnKeyRepeat);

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

            // Checking IsVisible means each 200 fade starts once when Visible changes, rather than
            // every frame.
            if (Visible && !seekbar1.IsVisible)
            {
                seekbar1.FadeIn(200);
            }
            else if (!Visible && seekbar1.IsVisible)
            {
                seekbar1.FadeOut(200);
            }
            
            base.Draw(gameTime);
        }

        /// <summary>
        /// Does no clamping; the key handler clamps before calling. The knob glides to its new spot
        /// over 50.
        /// </summary>
        public void SetValue(double value)
        {
            if (current != value)
            {
                current = value;
                seekbar1.MoveTo(new Vector2((float)(position.X + (current - min) / (max - min) * length), position.Y), 50);
            }
        }

        public override void Update(GameTime gameTime)
        {
            hovering = activeRectangle.Contains(GameBase.MousePoint);

            if (hovering)
            {
                // Reassigned every frame, so the knob turns crimson only while the mouse is inside
                // the hit area.
                seekbar1.StartColour = Color.Crimson;
            }
            else
                seekbar1.StartColour = Color.White;

            if (Visible && captured)
            {
                // Maps mouse X across the hit area onto the range and clamps the result: left 200,
                // width 600 and mouse 350 give 0.25, which is 25 for a range of 0 to 100.
                current = Math.Min(max, Math.Max(min, min + (GameBase.MousePoint.X - activeRectangle.Left) / (double)activeRectangle.Width * (max - min)));
                seekbar1.MoveTo(new Vector2((float)(position.X + (current - min) / (max - min) * length), position.Y), 50);
            }

            base.Update(gameTime);

            // Runs after the drag step, so the frame that sees the button released still moves the
            // knob to the mouse once.
            if (captured && GameBase.mouseLeft != ButtonState.Pressed)
                captured = false;
        }
    }
}
