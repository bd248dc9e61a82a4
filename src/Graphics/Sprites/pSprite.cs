/*
 * Holds the state of one drawable image or text item and the timed Transformations that animate
 * it. The text constructors run the image constructor with no texture, then mark the sprite as
 * text. FadeIn, FadeOut, FadeColour and MoveTo read the time from the sprite's own Clock. Each
 * does nothing when its end value is already the single pending target or, with none pending, is
 * already shown; otherwise it goes through Replace, which drops earlier transformations sharing a
 * flag with the new one. Click instead adds a timed clone of ClickEffect beside the others and
 * raises OnClick.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace osu.Graphics.Sprites
{
    internal class pSprite : IDisposable
    {
        internal SpriteTypes Type;
        internal FieldTypes Field;
        internal OriginTypes OriginType;
        internal ClockTypes Clock;

        internal Vector2 StartPosition;
        internal Vector2 CurrentPosition;
        internal Vector2 CurrentPositionScaled;
        internal Vector2 OriginPosition;
        internal float CurrentScale = 1;
        internal float CurrentRotation;
        internal bool UseVectorScale;
        internal Vector2 VectorScale = Vector2.One;
        internal SpriteEffects SpriteEffect = SpriteEffects.None;
        internal bool ExactCoordinates;
        internal float Depth;
        internal bool AlwaysDraw;

        internal Color StartColour;
        internal Color CurrentColour;

        internal int DrawLeft;
        internal int DrawTop;
        /// <summary>
        /// Follow the texture's size whenever Texture is set, and are 0 with no texture.
        /// </summary>
        internal int DrawWidth;
        internal int DrawHeight;
        internal Rectangle Rectangle;

        internal SpriteFont Font;
        /// <summary>
        /// Last result of MeasureText; textChanged is true when Text has been set to a new value
        /// since then.
        /// </summary>
        internal Vector2 lastMeasure;
        internal bool textChanged;
        /// <summary>
        /// A texture this sprite owns, which Dispose frees; pVideo puts its frame texture here.
        /// </summary>
        internal Texture2D localTexture;

        internal bool IsVisible;
        internal bool Hovering;
        internal bool IsClickable;
        internal bool IsClickRepeatable;
        internal bool CatchUniversal;
        internal bool Circular;
        internal bool TrackRotation;
        internal bool Reverse;
        internal float Radius;
        internal Transformation HoverEffect;
        internal Transformation ClickEffect;
        internal string ToolTip;

        internal object Tag;
        internal int TagNumeric;

        internal List<Transformation> Transformations = new List<Transformation>();
        internal bool Disposable;

        internal event EventHandler OnClick;

        private Texture2D texture;
        private string text;

        internal pSprite(Texture2D texture, FieldTypes field, OriginTypes origin, ClockTypes clock, Vector2 startPosition)
            : this(texture, field, origin, clock, startPosition, 0, false, Color.White)
        {
        }

        internal pSprite(Texture2D texture, FieldTypes field, OriginTypes origin, ClockTypes clock, Vector2 startPosition, float depth, bool alwaysDraw, Color colour)
            : this(texture, field, origin, clock, startPosition, depth, alwaysDraw, colour, null)
        {
        }

        internal pSprite(Texture2D texture, FieldTypes field, OriginTypes origin, ClockTypes clock, Vector2 startPosition, float depth, bool alwaysDraw, Color colour, object tag)
        {
            Type = SpriteTypes.Image;
            Field = field;
            OriginType = origin;
            Clock = clock;
            StartPosition = startPosition;
            CurrentPosition = startPosition;
            Depth = depth;
            AlwaysDraw = alwaysDraw;
            StartColour = colour;
            CurrentColour = colour;
            Tag = tag;
            Texture = texture;

            if (texture != null)
            {
                // Only Centre and CentreLeft set an origin here; any other origin, and any sprite
                // built without a texture, keeps OriginPosition at (0,0). A 100x40 texture gives
                // (50,20) for Centre and (0,20) for CentreLeft.
                switch (origin)
                {
                    case OriginTypes.Centre:
                        OriginPosition = new Vector2(texture.Width / 2f, texture.Height / 2f);
                        break;
                    case OriginTypes.CentreLeft:
                        OriginPosition = new Vector2(0, texture.Height / 2f);
                        break;
                }
            }
        }

        internal pSprite(SpriteFont font, string text, FieldTypes field, OriginTypes origin, ClockTypes clock, Vector2 startPosition, float depth, bool alwaysDraw, Color colour)
            : this(font, text, field, origin, clock, startPosition, depth, alwaysDraw, colour, null)
        {
        }

        internal pSprite(SpriteFont font, string text, FieldTypes field, OriginTypes origin, ClockTypes clock, Vector2 startPosition, float depth, bool alwaysDraw, Color colour, object tag)
            : this((Texture2D)null, field, origin, clock, startPosition, depth, alwaysDraw, colour, tag)
        {
            // The texture was null, so DrawWidth, DrawHeight and OriginPosition are all zero
            // whatever the origin.
            Type = SpriteTypes.Text;
            Font = font;
            // Set through the property, which raises textChanged unless text is null, since null
            // equals the still unset field.
            Text = text;
        }

        internal virtual Texture2D Texture
        {
            get { return texture; }
            set
            {
                texture = value;
                DrawWidth = value != null ? value.Width : 0;
                DrawHeight = value != null ? value.Height : 0;
            }
        }

        internal string Text
        {
            get { return text; }
            set
            {
                if (value == text)
                    return;
                text = value;
                textChanged = true;
            }
        }

        internal int Width
        {
            get { return texture != null ? texture.Width : 0; }
        }

        /// <summary>
        /// Raw font pixels; also stored in lastMeasure.
        /// </summary>
        public virtual Vector2 MeasureText()
        {
            // A null font or empty text gives (0,0) without calling MeasureString; textChanged is
            // cleared either way.
            lastMeasure = Font == null || string.IsNullOrEmpty(Text) ? Vector2.Zero : Font.MeasureString(Text);
            textChanged = false;
            return lastMeasure;
        }

        internal void Click()
        {
            if (ClickEffect != null)
            {
                // The clone runs from now on the sprite's own clock for ClickEffect.Duration: at
                // time 5000 with a 100-long effect, from 5000 to 5100. It is added without
                // Replace, so it sits beside any other transformation of its kind.
                int now = GameBase.GetTime(Clock);
                Transformation t = ClickEffect.Clone();
                t.Time1 = now;
                t.Time2 = now + ClickEffect.Duration;
                Transformations.Add(t);
            }

            // Raised after the effect is queued, and whether or not there is a ClickEffect.
            if (OnClick != null)
                OnClick(this, EventArgs.Empty);
        }

        internal void FadeIn(int duration)
        {
            FadeTo(1, duration);
        }

        internal void FadeOut(int duration)
        {
            FadeTo(0, duration);
        }

        internal void FadeInFromZero(int duration)
        {
            // Unlike FadeIn, this always starts from alpha 0 and is never skipped, even on a
            // sprite that is already opaque.
            Replace(new Transformation(TransformationType.Fade, 0, 1, GameBase.GetTime(Clock), GameBase.GetTime(Clock) + duration));
        }

        internal void FadeOutFromOne(int duration)
        {
            Replace(new Transformation(TransformationType.Fade, 1, 0, GameBase.GetTime(Clock), GameBase.GetTime(Clock) + duration));
        }

        internal void FadeColour(Color colour, int duration)
        {
            Transformation last = Only(TransformationType.Colour);
            // Skipped when the only colour transformation already ends at colour, or when there is
            // none and StartColour is colour. With two or more, Only gives null while Has is true,
            // so the fade is queued.
            if (last != null ? last.EndColour == colour : (!Has(TransformationType.Colour) && StartColour == colour))
                return;
            Replace(new Transformation(StartColour, colour, GameBase.GetTime(Clock), GameBase.GetTime(Clock) + duration));
        }

        internal void MoveTo(Vector2 destination, int duration)
        {
            MoveTo(destination, duration, EasingTypes.None);
        }

        internal void MoveTo(Vector2 destination, int duration, EasingTypes easing)
        {
            Transformation last = Only(TransformationType.Movement);
            // Same skip rule as FadeColour, comparing with the pending end position or with
            // CurrentPosition.
            if (last != null ? last.EndPosition == destination : (!Has(TransformationType.Movement) && CurrentPosition == destination))
                return;
            Transformation t = new Transformation(CurrentPosition, destination, GameBase.GetTime(Clock), GameBase.GetTime(Clock) + duration);
            t.Easing = easing;
            Replace(t);
        }

        internal void MoveToRelative(Vector2 delta, int duration)
        {
            // The target comes from CurrentPosition at call time: at (100,50) with delta (10,0) it
            // is (110,50), even if a move to (300,50) is pending.
            MoveTo(CurrentPosition + delta, duration);
        }

        private void FadeTo(float alpha, int duration)
        {
            Transformation last = Only(TransformationType.Fade);
            // The byte check truncates alpha * 255: FadeTo(1) matches A = 255, and 0.5 would match
            // 127.
            if (last != null ? last.EndAlpha == alpha : (!Has(TransformationType.Fade) && CurrentColour.A == (byte)(alpha * 255)))
                return;
            // Starts from the current alpha scaled to 0..1, e.g. A = 51 gives 0.2.
            Replace(new Transformation(TransformationType.Fade, CurrentColour.A / 255f, alpha, GameBase.GetTime(Clock), GameBase.GetTime(Clock) + duration));
        }

        private bool Has(TransformationType type)
        {
            return Transformations.Exists(t => Transformation.testFlag(t.Type, type));
        }

        /// <summary>
        /// The one transformation of this kind, or null when there are none or several.
        /// </summary>
        private Transformation Only(TransformationType type)
        {
            List<Transformation> found = Transformations.FindAll(t => Transformation.testFlag(t.Type, type));
            return found.Count == 1 ? found[0] : null;
        }

        /// <summary>
        /// SpriteManager applies only the first active transformation of a kind, so a new one
        /// replaces the earlier ones of its kind.
        /// </summary>
        private void Replace(Transformation t)
        {
            // Removes each transformation sharing any flag bit with the new one's type, running or
            // pending, so a combined type clears each of its parts.
            Transformations.RemoveAll(x => (x.Type & t.Type) != 0);
            Transformations.Add(t);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Frees only what the sprite created itself; shared textures stay.
        /// </summary>
        internal void Dispose(bool disposing)
        {
            // The IsDisposed check lets Dispose run more than once without error.
            if (disposing && localTexture != null && !localTexture.IsDisposed)
                localTexture.Dispose();
        }
    }
}
