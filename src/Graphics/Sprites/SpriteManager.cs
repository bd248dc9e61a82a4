/*
 * Keeps an ordered list of sprites and draws them once per frame in one SpriteBatch pass, in list
 * order. For each sprite, Draw works out its fade, position, scale, rotation and colour from
 * time-based transformations, read against either the game clock or the audio clock. It then maps
 * the result to the screen according to the sprite's field type. During the same pass it finds the
 * one sprite under the mouse, and the click handlers hooked up in the constructor act on that
 * sprite later. Sprites whose transformations are all over are removed once the batch ends. The
 * static flags ClickHandled and UniversalFocusCaught are shared by every manager.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Audio;
using osu.GameplayElements.HitObjects;

#endregion

namespace osu.Graphics.Sprites
{
    /// <summary>
    /// Each instance subscribes to the global click events in its constructor and stays subscribed
    /// until Dispose. An instance that is dropped without Dispose is still referenced by those
    /// events and keeps receiving clicks.
    /// </summary>
    class SpriteManager
    {
        /// <summary>
        /// List order is draw order: later sprites are drawn over earlier ones. Hover detection
        /// also takes the first matching sprite in this order.
        /// </summary>
        internal List<pSprite> spriteList;
        /// <summary>
        /// Multiplies each sprite's alpha at draw time only. A sprite with A=200 and Alpha 0.5 is
        /// drawn at 100.
        /// </summary>
        internal float Alpha = 1;
        /// <summary>
        /// Selects additive or alpha blending for the whole batch, so it cannot vary per sprite.
        /// </summary>
        internal bool Additive;
        /// <summary>
        /// Clamped to 0..1 and subtracted from every RGB channel. For example, 0.5 gives 127, so a
        /// red channel of 200 is drawn as 73.
        /// </summary>
        internal float Blackness;
        /// <summary>
        /// Static, so it is shared by all managers. Once set, only CatchUniversal sprites get hover
        /// handling. Nothing in this class clears it.
        /// </summary>
        internal static bool UniversalFocusCaught;
        /// <summary>
        /// Static. After one manager consumes a click, OnClick in every other manager ignores that
        /// click. Nothing in this class clears it.
        /// </summary>
        internal static bool ClickHandled;
        /// <summary>
        /// Snapshots of both clocks taken at the start of Draw, so every sprite in one frame is
        /// evaluated at the same time.
        /// </summary>
        int GameTime;
        int AudioTime;
        /// <summary>
        /// Cleared and re-chosen on every Draw; OnClick acts on whatever the last Draw left here.
        /// It is null until the first Draw.
        /// </summary>
        pSprite hoverSprite;
        /// <summary>
        /// Reused across frames. Expired sprites are gathered here because removing them from
        /// spriteList inside the foreach would invalidate the enumerator.
        /// </summary>
        readonly List<pSprite> Disposable = new List<pSprite>();
        /// <summary>
        /// When true, hover is skipped for every sprite that does not have CatchUniversal.
        /// </summary>
        public bool IgnoreHover;

        internal SpriteManager()
        {
            spriteList = new List<pSprite>();

            GameBase.OnClick += new EventHandler(GameBase_OnClick);
            GameBase.OnClickRepeat += new EventHandler(GameBase_OnClickRepeat);
        }

        /// <summary>
        /// Finds the first visible, click-repeatable sprite under the mouse and clicks it. It uses
        /// the IsVisible and Rectangle values from the last Draw, and does not look at ClickHandled
        /// or UniversalFocusCaught.
        /// </summary>
        void GameBase_OnClickRepeat(object sender, EventArgs e)
        {
            if (GameBase.mouseLeftActual != ButtonState.Pressed)
                return;

            pSprite localHoverSprite = spriteList.Find(p => (p.IsClickRepeatable && p.IsVisible && p.Rectangle.Contains(GameBase.MousePointActual)));
            
            if (localHoverSprite != null) localHoverSprite.Click();
        }

        /// <summary>
        /// Clicks the sprite that the last Draw found under the mouse, and marks the click as
        /// consumed for every manager.
        /// </summary>
        void GameBase_OnClick(object sender, EventArgs e)
        {
            if (!GameBase.actualClickRegistered || ClickHandled) return;

            if (hoverSprite != null && hoverSprite.IsClickable)
            {
                hoverSprite.Click();
                ClickHandled = true;
                // A clicked CatchUniversal sprite also takes hover focus away from
                // non-CatchUniversal sprites in every manager.
                if (hoverSprite.CatchUniversal)
                    UniversalFocusCaught = true;
            }
        }

        internal void Add(pSprite p)
        {
            spriteList.Add(p);
        }

        /// <summary>
        /// Stamps every added sprite with the tag so GetTagged and RemoveTagged can find them as a
        /// group.
        /// </summary>
        internal void Add(pSprite[] sprites, object tag)
        {
            foreach (pSprite p in sprites)
            {
                spriteList.Add(p);
                p.Tag = tag;
            }
        }

        internal void Add(pSprite[] sprites)
        {
            foreach (pSprite p in sprites)
                spriteList.Add(p);
        }

        /// <summary>
        /// Only sprites flagged Disposable are disposed, but every sprite leaves the list.
        /// Unsubscribing with a new delegate works because delegates for the same method and target
        /// compare equal.
        /// </summary>
        internal void Dispose()
        {
            foreach (pSprite s in spriteList)
            {
                if (s.Disposable)
                    s.Dispose();
            }
            spriteList.Clear();

            GameBase.OnClick -= new EventHandler(GameBase_OnClick);
            GameBase.OnClickRepeat -= new EventHandler(GameBase_OnClickRepeat);
        }

        /// <summary>
        /// Unlike Dispose, this disposes nothing and stays subscribed to click events. The sprites
        /// keep their IsVisible values.
        /// </summary>
        internal void Clear()
        {
            spriteList.Clear();
        }

        /// <summary>
        /// Compares with Equals, so two distinct tag objects that compare equal both match. Null
        /// entries are skipped.
        /// </summary>
        internal List<pSprite> GetTagged(object tag)
        {
            return spriteList.FindAll(delegate(pSprite p)
            {
                return p != null && p.Tag != null && p.Tag.Equals(tag);
            });
        }

        /// <summary>
        /// Unlike Remove, this leaves IsVisible as it was on the removed sprites.
        /// </summary>
        internal void RemoveTagged(object tag)
        {
            spriteList.RemoveAll(delegate(pSprite p)
            {
                return (p.Tag != null && p.Tag.Equals(tag));
            });
        }

        /// <summary>
        /// Also clears IsVisible, so code holding the sprite sees it as hidden.
        /// </summary>
        internal void Remove(pSprite p)
        {
            if (p != null)
            {
                spriteList.Remove(p);
                p.IsVisible = false;
            }
        }

        /// <summary>
        /// For each sprite, four passes fill in its current state: active transformations, then end
        /// values of finished ones, then start values of upcoming ones, then screen mapping. After
        /// that it does hover handling and draws the sprite. Expired sprites are removed only after
        /// the batch ends.
        /// </summary>
        internal void Draw()
        {
            GameTime = GameBase.Time;
            AudioTime = AudioEngine.Time;

            // In Immediate mode each call is drawn as it is made, so stacking follows list order.
            GameBase.spriteBatch.Begin(Additive ? SpriteBlendMode.Additive : SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.None);

            Disposable.Clear();

            bool hover = false;
            // Only one sprite per frame can become hoverSprite. The hover flag blocks the rest.
            hoverSprite = null;

            foreach (pSprite p in spriteList)
            {
                // Each sprite picks its own clock, so audio-timed and game-timed sprites can share
                // a manager.
                int time = p.Clock == ClockTypes.Audio ? AudioTime : GameTime;
                // AlwaysDraw sprites count as drawable even when no transformation is active.
                bool usable = p.AlwaysDraw;
                bool pPast = false, pFuture = false;

                // Each property is written by the first transformation that supplies it; any later
                // one for the same property is skipped.
                bool useFade, useMove, useScale, useRotation, useColour, useHFlip, useVFlip;
                useFade = useMove = useScale = useRotation = useColour = useHFlip = useVFlip = false;

                //fetch
                for (int j = 0; j < p.Transformations.Count; j++)
                {
                    // Transformations are read in list order, so when two active ones cover the
                    // same property, the earlier-listed one wins.
                    Transformation t = p.Transformations[j];

                    if (t.Time1 >= time)
                        pFuture = true;

                    if (t.Time2 <= time)
                        pPast = true;

                    // Both ends are inclusive, so at its exact start or end a transformation is
                    // active and also counts as future or past.
                    if (t.Time1 <= time && t.Time2 >= time)
                    {
                        usable = true;

                        if (!useFade && Transformation.testFlag(t.Type, TransformationType.Fade))
                        {
                            double val = tweenValues(t.StartAlpha, t.EndAlpha, time, t.Time1, t.Time2, t.Easing);
                            // Keeps RGB and replaces only alpha. For example, a linear fade from 0
                            // to 1 over 0..1000, sampled at 250, gives 0.25, which is stored as
                            // 63.
                            p.CurrentColour = new Color(p.CurrentColour.R, p.CurrentColour.G, p.CurrentColour.B, (byte)(val * 255));
                            useFade = true;
                        }

                        if (!useMove && Transformation.testFlag(t.Type, TransformationType.Movement))
                        {
                            p.CurrentPosition = tweenValues(t.StartPosition, t.EndPosition, time, t.Time1, t.Time2, t.Easing); //keep in vector2

                            // Rotation follows the direction of the whole move, not the current
                            // tangent: moving from (0,0) to (0,10) gives Atan2(10,0) = π/2.
                            // Because useRotation is not set here, an active Rotation
                            // transformation read later overwrites this value.
                            if (p.TrackRotation)
                            {
                                Vector2 dist = (t.EndPosition - t.StartPosition);
                                p.CurrentRotation = (float)Math.Atan2(dist.Y, dist.X);
                                if (p.Reverse) p.CurrentRotation -= (float)Math.PI;
                            }

                            useMove = true;
                        }

                        if (!useScale && Transformation.testFlag(t.Type, TransformationType.Scale))
                        {
                            p.CurrentScale = tweenValues(t.StartScale, t.EndScale, time, t.Time1, t.Time2, t.Easing);
                            useScale = true;
                        }

                        if (!useRotation && Transformation.testFlag(t.Type, TransformationType.Rotation))
                        {
                            p.CurrentRotation = tweenValues(t.StartRotation, t.EndRotation, time, t.Time1, t.Time2, t.Easing);
                            useRotation = true;
                        }

                        if (!useColour && Transformation.testFlag(t.Type, TransformationType.Colour))
                        {
                            // The colour tween writes StartColour. Its RGB reaches CurrentColour
                            // only after the Blackness step further down.
                            p.StartColour = tweenValues(t.StartColour, t.EndColour, time, t.Time1, t.Time2, t.Easing);
                            useColour = true;
                        }

                        // Flips apply only while their transformation is active. The fallback
                        // passes below never set them.
                        if (!useHFlip && Transformation.testFlag(t.Type, TransformationType.ParameterFlipHorizonal))
                        {
                            useHFlip = true;
                        }
                        if (!useVFlip && Transformation.testFlag(t.Type, TransformationType.ParameterFlipVertical))
                        {
                            useVFlip = true;
                        }
                    }
                }

                // The sprite is processed when it sits in a gap between a finished and an upcoming
                // transformation, when one is active, or when it is AlwaysDraw. A sprite with only
                // upcoming transformations is skipped until the first one starts.
                if ((pPast && pFuture) || usable)
                {
                    // Each finished transformation gives its end value to any property still
                    // unset. Walking backwards lets the latest-listed finished one win, and any
                    // finished one makes the sprite drawable.
                    for (int j = p.Transformations.Count - 1; j >= 0; j--) //loop backwards for interdependent transforms
                    {
                        if (p.Transformations[j].Time2 <= time)
                        {
                            Transformation t = p.Transformations[j];
                            usable = true;

                            //Deal with not having run one of the transforms
                            //By using the alternative from this one
                            if (!useFade && Transformation.testFlag(t.Type, TransformationType.Fade))
                            {
                                double val = t.EndAlpha;
                                p.CurrentColour = new Color(p.CurrentColour.R, p.CurrentColour.G, p.CurrentColour.B, (byte)(val * 255));
                                useFade = true;

                            }
                            if (!useMove && Transformation.testFlag(t.Type, TransformationType.Movement))
                            {
                                p.CurrentPosition = t.EndPosition;

                                useMove = true;

                            }
                            if (!useScale && Transformation.testFlag(t.Type, TransformationType.Scale))
                            {
                                p.CurrentScale = t.EndScale;
                                useScale = true;

                            }
                            if (!useRotation && Transformation.testFlag(t.Type, TransformationType.Rotation))
                            {
                                p.CurrentRotation = t.EndRotation;
                                useRotation = true;

                            }
                            if (!useColour && Transformation.testFlag(t.Type, TransformationType.Colour))
                            {
                                p.StartColour = t.EndColour;
                                useColour = true;

                            }
                        }
                    }

                    // Properties still unset after that take the start value of the first upcoming
                    // transformation. A property covered by both a finished and an upcoming
                    // transformation keeps the finished one's end value.
                    for (int j = 0; j < p.Transformations.Count; j++)
                    {
                        if (p.Transformations[j].Time1 >= time)
                        {
                            Transformation t = p.Transformations[j];
                            //Deal with not having run one of the transforms
                            //By using the alternative from this one
                            if (!useFade && Transformation.testFlag(t.Type, TransformationType.Fade))
                            {
                                double val = t.StartAlpha;
                                p.CurrentColour = new Color(p.CurrentColour.R, p.CurrentColour.G, p.CurrentColour.B, (byte)(val * 255));
                                useFade = true;

                            }
                            if (!useMove && Transformation.testFlag(t.Type, TransformationType.Movement))
                            {
                                p.CurrentPosition = t.StartPosition;
                                useMove = true;

                            }
                            if (!useScale && Transformation.testFlag(t.Type, TransformationType.Scale))
                            {
                                p.CurrentScale = t.StartScale;
                                useScale = true;

                            }
                            if (!useRotation && Transformation.testFlag(t.Type, TransformationType.Rotation))
                            {
                                p.CurrentRotation = t.StartRotation;
                                useRotation = true;

                            }
                            if (!useColour && Transformation.testFlag(t.Type, TransformationType.Colour))
                            {
                                p.StartColour = t.StartColour;
                                useColour = true;

                            }
                        }
                    }
                    Byte blackness = (byte)(MathHelper.Clamp(Blackness,0,1) * 255);
                    // Manager Alpha multiplies the sprite's own alpha when drawn; the sprite keeps
                    // its own. A=200 with Alpha 0.5 draws at 100.
                    Byte alpha = (byte)(p.CurrentColour.A * Alpha);
                    // RGB is taken from StartColour minus blackness and floored at 0, while the
                    // tweened alpha is kept.
                    p.CurrentColour = new Color((byte)Math.Max(0, p.StartColour.R - blackness),
                                                (byte)Math.Max(0, p.StartColour.G - blackness),
                                                (byte)Math.Max(0, p.StartColour.B - blackness),
                                                p.CurrentColour.A);

                    // Only AlwaysDraw sprites prune and advance their transformations here; other
                    // sprites keep theirs until they expire.
                    if (p.AlwaysDraw)
                    {
                        if (pPast)
                        {
                            // Non-looping transformations that ended before this frame are
                            // dropped; the pass above has given the sprite their end values.
                            p.Transformations.RemoveAll(t => t.Time2 < time && !t.Loop);

                            // A finished looping transformation is moved forward by its own
                            // length: 0..500 sampled at 600 becomes 500..1000. It moves one period
                            // per frame, so a large jump in time catches up over several frames.
                            List<Transformation> loops = p.Transformations.FindAll(t => t.Time2 <= time && t.Loop);

                            foreach (Transformation t in loops)
                            {
                                int incr = t.Time2 - t.Time1;
                                t.Time1 = t.Time2;
                                t.Time2 += incr;
                            }
                        }
                    }

                    if (p.Type == SpriteTypes.Text || p.Type == SpriteTypes.NativeText)
                    {
                        if (p.textChanged)
                        {
                            p.MeasureText();
                        }
                    }

                    float scale = p.CurrentScale;
                    Vector2 position = p.CurrentPosition;
                    Vector2 origin = p.OriginPosition;

                    // Text origins come from the measured size: Centre uses half of lastMeasure,
                    // and CentreLeft keeps the X origin and uses half the height. NativeText keeps
                    // OriginPosition.
                    if (p.Type == SpriteTypes.Text && p.OriginType == OriginTypes.Centre)
                        origin = p.lastMeasure * 0.5f;
                    else if (p.Type == SpriteTypes.Text && p.OriginType == OriginTypes.CentreLeft)
                        origin = new Vector2(p.OriginPosition.X, p.lastMeasure.Y * 0.5f);

                    // CurrentPosition is stored in field coordinates; each case turns it into
                    // screen position and scale. Field types not listed draw at the raw position
                    // and scale.
                    switch (p.Field)
                    {
                        case FieldTypes.WindowScaleOnly:
                            scale *= GameBase.WindowSpriteRatio;
                            break;
                        case FieldTypes.Window:
                            scale *= GameBase.WindowSpriteRatio;
                            position = p.CurrentPosition * GameBase.WindowRatio;
                            position.Y += GameBase.WindowVOffset;
                            break;
                        case FieldTypes.WindowNone:
                            position = p.CurrentPosition * GameBase.WindowRatio;
                            position.Y += GameBase.WindowVOffset;
                            break;
                        case FieldTypes.WindowNoneExact:
                            position = p.CurrentPosition * GameBase.WindowRatio;
                            position.Y += GameBase.WindowVOffset;
                            break;
                        case FieldTypes.WindowGamefieldRatio:
                            scale *= GameBase.WindowRatio * GameBase.GamefieldRatioWindowIndependent;
                            position = GameBase.WindowRatio * position;
                            break;
                        case FieldTypes.Gamefield:
                            scale *= HitObjectManager.SpriteRatio;
                            position = GameBase.GamefieldToDisplay(p.CurrentPosition);
                            break;
                        case FieldTypes.GamefieldRatio:
                            {
                                // The offset is a quarter of the height left over once the
                                // gamefield ratio is applied. For example, with a height of 480
                                // and a ratio of 0.8: (480 − 384) / 8 × 2 = 24.
                                int yOffset = (int)((GameBase.WindowDefaultHeight - (GameBase.WindowDefaultHeight * GameBase.GamefieldRatioWindowIndependent)) / 8 * 2);

                                position = (position + new Vector2(0, yOffset)) * GameBase.WindowRatio;
                                position.Y += GameBase.WindowVOffset;


                                scale *= GameBase.GamefieldRatio;
                            }
                            break;
                    }

                    // The cast truncates toward zero, so 10.7 becomes 10 and -0.5 becomes 0.
                    if (p.ExactCoordinates)
                    {
                        position.X = (int)position.X;
                        position.Y = (int)position.Y;

                    }
                    // A sprite with zero alpha after the manager Alpha is applied is hidden and
                    // can't be hovered.
                    if (usable && alpha > 0)
                    {
                        p.IsVisible = true;
                        // While another sprite holds universal focus, or IgnoreHover is set, only
                        // CatchUniversal sprites take part in hover.
                        if ((!UniversalFocusCaught && !IgnoreHover) || p.CatchUniversal)
                        {
                            if ((p.IsClickable || p.IsClickRepeatable))
                            {
                                

                                // These tests use Rectangle and CurrentPositionScaled from the
                                // previous frame, because both are recomputed only further down.
                                // For the circular test, a Radius of 64 at WindowRatio 1 means
                                // within 32 pixels.
                                if (!hover && ((!p.Circular && p.Rectangle.Contains(GameBase.MousePointActual))
                                              || (p.Circular && Vector2.Distance(GameBase.MousePositionActual, p.CurrentPositionScaled) < (p.Radius * GameBase.WindowRatio) / 2)))
                                {
                                    hover = true;
                                    hoverSprite = p;

                                    if (p.ToolTip != null)
                                    {
                                        GameBase.toolTipping = true;
                                        GameBase.toolTip.Text = p.ToolTip;
                                    }

                                    // Setting the flag mid-loop keeps every later sprite in this
                                    // frame, and every other manager, from taking hover.
                                    if (p.CatchUniversal)
                                        UniversalFocusCaught = true;

                                    // On entering hover, the effect starts from the sprite's
                                    // current values, so it animates smoothly from wherever it is.
                                    // Tag 1 marks it so the next enter or exit replaces it rather
                                    // than stacking. Since earlier-listed active transformations
                                    // win, an earlier one on the same property overrides the
                                    // effect.
                                    if (!p.Hovering)
                                    {
                                        if (p.HoverEffect != null)
                                        {
                                            p.Transformations.RemoveAll(tr => tr.NumericalTag == 1);

                                            Transformation t = p.HoverEffect.Clone();
                                            t.StartPosition = p.CurrentPosition;
                                            t.StartAlpha = (float)p.CurrentColour.A / 255;
                                            t.StartScale = p.CurrentScale;
                                            t.StartColour = p.StartColour;
                                            t.StartRotation = p.CurrentRotation;

                                            int duration = p.HoverEffect.Duration;
                                            t.Time1 = time;
                                            t.Time2 = time + duration;
                                            t.NumericalTag = 1;

                                            p.Transformations.Add(t);
                                        }
                                        p.Hovering = true;
                                    }

                                }

                                else if (p.Hovering)
                                {
                                    // Also reached when an earlier sprite already took hover this
                                    // frame, so a hovering sprite underneath plays its reverse
                                    // effect. It starts from current values, so leaving mid-effect
                                    // animates back from the point reached.
                                    if (p.HoverEffect != null)
                                    {
                                        p.Transformations.RemoveAll(tr => tr.NumericalTag == 1);

                                        Transformation t = p.HoverEffect.CloneReverse();
                                        t.StartPosition = p.CurrentPosition;
                                        t.StartAlpha = (float)p.CurrentColour.A / 255;
                                        t.StartScale = p.CurrentScale;
                                        t.StartColour = p.StartColour;
                                        t.StartRotation = p.CurrentRotation;

                                        int duration = p.HoverEffect.Duration;
                                        t.Time1 = time;
                                        t.Time2 = time + duration;
                                        t.NumericalTag = 1;

                                        p.Transformations.Add(t);
                                    }
                                    p.Hovering = false;
                                }

                            }
                        }


                        if (p.Type == SpriteTypes.Text || p.Type == SpriteTypes.NativeText) //must be after sprite text calc
                        {
                            p.DrawWidth = (int)p.lastMeasure.X;
                            p.DrawHeight = (int)p.lastMeasure.Y;
                        }

                        // Stored for the circular hover test on the next frame.
                        p.CurrentPositionScaled = position;

                        Vector2 scaleVect = p.UseVectorScale ? p.VectorScale * scale : new Vector2(scale, scale);

                        // The top-left corner uses the uniform scale for the origin, while the
                        // size uses scaleVect and rotation is ignored. For example, position
                        // (100,100), origin (32,32), scale 2 and a 64×64 source give
                        // (36,36,128,128).
                        p.Rectangle = new Rectangle((int)(position.X - (origin.X * scale)),
                                                    (int)(position.Y - (origin.Y * scale)),
                                                    (int)Math.Round(p.DrawWidth * scaleVect.X), (int)Math.Round(p.DrawHeight * scaleVect.Y));


                        // Culling applies only to the Window field. The continue also skips the
                        // expiry check below for this sprite in this frame.
                        if (p.Field == FieldTypes.Window && !p.Rectangle.Intersects(GameBase.WindowRectangle))
                        {
                            p.IsVisible = false;
                            continue;
                        }
                        p.IsVisible = true;
                        // Text sprites and sprites without a live texture fall through to
                        // DrawString. NativeText sprites with a texture are drawn as textures.
                        if (p.Type != SpriteTypes.Text && p.Texture != null && !p.Texture.IsDisposed)
                        {
                            GameBase.spriteBatch.Draw(p.Texture,
                                            position,
                                            new Rectangle(p.DrawLeft, p.DrawTop, p.DrawWidth, p.DrawHeight),
                                            new Color(p.CurrentColour.R, p.CurrentColour.G, p.CurrentColour.B, alpha),
                                            p.CurrentRotation,
                                            origin,
                                            scaleVect,
                                            p.SpriteEffect | (useHFlip ? SpriteEffects.FlipHorizontally : 0) | (useVFlip ? SpriteEffects.FlipVertically : 0),
                                            p.Depth
                                            );
                        }
                        else if (p.Text != "" && p.Text != null)
                        {
                            // Text is drawn with the uniform scale and no flips; VectorScale and
                            // flip transformations are ignored.
                            GameBase.spriteBatch.DrawString(p.Font,
                                            p.Text,
                                            position,
                                            new Color(p.CurrentColour.R, p.CurrentColour.G, p.CurrentColour.B, alpha),
                                            p.CurrentRotation,
                                            origin,
                                            scale,
                                            SpriteEffects.None,
                                            p.Depth
                                            );
                        }
                    }
                    else
                        p.IsVisible = false;
                }
                else
                    p.IsVisible = false;

                // A sprite with nothing upcoming and nothing active is queued for removal only if
                // it runs on the audio clock or is flagged Disposable. Other expired sprites stay
                // in the list, hidden.
                if (!pFuture && !usable)
                    if (p.Clock == ClockTypes.Audio || p.Disposable)
                        Disposable.Add(p);

            }
            GameBase.spriteBatch.End();

            // Expired sprites are removed after End, once the enumeration is over. Each one is
            // passed its own Disposable flag.
            for (int i = 0; i < Disposable.Count; i++)
            {
                pSprite p = Disposable[i];
                spriteList.Remove(p);
                p.Dispose(p.Disposable);
            }
        }

        /// <summary>
        /// Maps any number into a 0..1 depth band by taking the remainder modulo 1,000,000:
        /// 1,250,000 gives 0.25.
        /// </summary>
        internal static float drawOrderFwd(float number)
        {
            return (number % 1000000) / 1000000.0f;
        }

        /// <summary>
        /// Lands in the 0.8..1.0 band: 500,000 gives 0.9.
        /// </summary>
        internal static float drawOrderFwdPrio(float number)
        {
            return 0.8f + (number % 1000000) / 5000000.0f;
        }

        /// <summary>
        /// Larger numbers give lower values, running down from 0.8 toward 0: 200,000 gives 0.6.
        /// </summary>
        internal static float drawOrderBwd(float number)
        {
            return 0.8f - (number % 800000) / 1000000.0f;
        }

        /// <summary>
        /// Computes end − (end − start)·(1 − t)², which moves fast at first and slows near the end.
        /// From 0 to 100 at t = 0.5 this gives 75.
        /// </summary>
        public static float easeInVal(float currTime, float start, float end, float duration)
        {
            if (duration == 0) return start;
            return MathHelper.Lerp(end, start, (float)Math.Pow(1 - (currTime / duration), 2));
        }

        /// <summary>
        /// Computes start + (end − start)·t², which moves slowly at first. From 0 to 100 at t = 0.5
        /// this gives 25.
        /// </summary>
        public static float easeOutVal(int currTime, float start, float end, int duration)
        {
            if (duration == 0) return start;
            return MathHelper.Lerp(start, end, (float)Math.Pow((float)currTime / duration, 2));
        }

        public static float easeNoneVal(int currTime, float start, float end, int duration)
        {
            if (duration == 0) return start;
            return MathHelper.Lerp(start, end, (float)currTime / duration);
        }

        /// <summary>
        /// Float division, so b = 0 gives infinity or NaN. The tween methods here check the
        /// duration before calling it.
        /// </summary>
        public float fraction(int a, int b)
        {
            return ((float)a / b);
        }

        /// <summary>
        /// The fraction of the interval that has passed, not clamped. Halfway from 1000 to 2000, at
        /// 1500, gives 0.5.
        /// </summary>
        public float timeFraction(int runningTime, int startTime, int endTime)
        {
            return fraction((runningTime - startTime), (endTime - startTime));
        }

        /// <summary>
        /// Interpolates each channel separately and truncates to a byte, so a linear step from 0 to
        /// 255 at one-third gives 85.
        /// </summary>
        static Color tweenValues(Color startColour, Color endColour, int runningTime, int startTime, int endTime, EasingTypes easing)
        {
            if (startColour == endColour)
                return startColour;

            int d = runningTime - startTime;
            int duration = endTime - startTime;

            // Also handles reversed or zero intervals before any division.
            if (duration == 0 || d == 0)
                return startColour;

            switch (easing)
            {
                case EasingTypes.In:
                    return new Color(
                        (Byte)easeInVal(d, startColour.R, endColour.R, duration),
                        (Byte)easeInVal(d, startColour.G, endColour.G, duration),
                        (Byte)easeInVal(d, startColour.B, endColour.B, duration), 
                        (Byte)easeInVal(d, startColour.A, endColour.A, duration));
                case EasingTypes.Out:
                    return new Color(
                        (Byte)easeOutVal(d, startColour.R, endColour.R, duration),
                        (Byte)easeOutVal(d, startColour.G, endColour.G, duration),
                        (Byte)easeOutVal(d, startColour.B, endColour.B, duration),
                        (Byte)easeOutVal(d, startColour.A, endColour.A, duration));
                default:
                    return new Color(
                        (Byte)easeNoneVal(runningTime - startTime, startColour.R, endColour.R, endTime - startTime),
                        (Byte)easeNoneVal(runningTime - startTime, startColour.G, endColour.G, endTime - startTime),
                        (Byte)easeNoneVal(runningTime - startTime, startColour.B, endColour.B, endTime - startTime),
                        (Byte)easeNoneVal(runningTime - startTime, startColour.A, endColour.A, endTime - startTime)
                        );

            }
        }

        public float tweenValues(float start, float end, int runningTime, int startTime, int endTime, EasingTypes easing)
        {
            // Equal endpoints, zero elapsed time or zero duration all return start without
            // division.
            if (start == end)
                return start;

            int d = runningTime - startTime;
            int duration = endTime - startTime;

            if (duration == 0 || d == 0)
                return start;

            switch (easing)
            {
                case EasingTypes.In:
                    return easeInVal(d, start, end, duration);
                case EasingTypes.Out:
                    return easeOutVal(d, start, end, duration);
                default:
                    return MathHelper.Lerp(start, end, timeFraction(runningTime, startTime, endTime));
            }
        }

        /// <summary>
        /// Interpolates X and Y separately with the same easing. The default case is linear and
        /// matches the float overload.
        /// </summary>
        public Vector2 tweenValues(Vector2 start, Vector2 end, int runningTime, int startTime, int endTime, EasingTypes easing)
        {
            if (start.Equals(end))
                return start;

            int d = runningTime - startTime;
            int duration = endTime - startTime;

            if (duration == 0 || d == 0)
                return start;

            switch (easing)
            {
                case EasingTypes.In:
                    return new Vector2(easeInVal(d, start.X, end.X, duration), easeInVal(d, start.Y, end.Y, duration));
                case EasingTypes.Out:
                    return new Vector2(easeOutVal(d, start.X, end.X, duration), easeOutVal(d, start.Y, end.Y, duration));
                default:
                    return Vector2.Lerp(start, end, timeFraction(runningTime, startTime, endTime));
            }
        }
    }
}
