/*
 * Tests of pSprite transformations and of SpriteManager drawing and skin loading. Sprite helpers
 * such as FadeIn, MoveTo and FadeColour keep at most one transformation of their own kind, and a
 * click adds a timed copy of the click effect. Drawing applies the first active transformation of
 * each kind, holds values before a start and after an end, and drops finished disposable sprites.
 * The SpriteManager and skin tests run in the "Game" collection on the game thread and dispose the
 * manager or restore the Default skin afterwards.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Configuration;
using osu.Graphics.Sprites;
using osu.Managers;
using Xunit;

namespace osu.Tests
{
    public class SpriteTests
    {
        private static pSprite NewSprite()
        {
            // A textureless sprite on the game clock, enough for transformation bookkeeping
            // without drawing.
            return new pSprite((Texture2D)null, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero);
        }

        [Fact]
        public void FadesCalledEveryFrameDoNothingWhenAtOrFadingTowardTheTarget()
        {
            pSprite p = NewSprite();

            // A fresh sprite is fully shown, so fading in adds nothing. The fade out that follows
            // goes from 1 to 0.
            p.FadeIn(200);
            Assert.Empty(p.Transformations);

            p.FadeOut(200);
            Transformation fading = Assert.Single(p.Transformations);
            Assert.Equal(1, fading.StartAlpha);
            Assert.Equal(0, fading.EndAlpha);
            // Repeating the same fade while one toward that target exists keeps the first
            // transformation, so a per-frame call does not restart it.
            p.FadeOut(200);
            Assert.Same(fading, Assert.Single(p.Transformations));

            // Fading back in replaces the fade out with a single fade toward 1.
            p.FadeIn(200);
            Transformation back = Assert.Single(p.Transformations);
            Assert.Equal(1, back.EndAlpha);
            p.FadeIn(200);
            Assert.Same(back, Assert.Single(p.Transformations));
        }

        [Fact]
        public void EachHelperReplacesAnEarlierTransformationOfItsOwnKindOnly()
        {
            pSprite p = NewSprite();
            p.FadeOut(100);
            p.MoveTo(new Vector2(10, 0), 100);
            // The second MoveTo replaces the first, ending at (20, 0), but leaves the earlier fade
            // alone.
            p.MoveTo(new Vector2(20, 0), 100);

            Transformation move = Assert.Single(p.Transformations, t => t.Type == TransformationType.Movement);
            Assert.Equal(new Vector2(20, 0), move.EndPosition);
            Assert.Single(p.Transformations, t => t.Type == TransformationType.Fade);

            // FadeInFromZero replaces the fade out with a fade from 0 to 1.
            p.FadeInFromZero(100);
            Transformation fade = Assert.Single(p.Transformations, t => t.Type == TransformationType.Fade);
            Assert.Equal(0, fade.StartAlpha);
            Assert.Equal(1, fade.EndAlpha);

            p.FadeColour(Color.Red, 100);
            p.FadeColour(Color.Blue, 100);
            Assert.Equal(Color.Blue, Assert.Single(p.Transformations, t => t.Type == TransformationType.Colour).EndColour);
            // One movement, one fade and one colour change remain, one of each kind.
            Assert.Equal(3, p.Transformations.Count);
        }

        [Fact]
        public void ClickAddsACopyOfTheClickEffectTimedFromNowAndRaisesOnClick()
        {
            pSprite p = NewSprite();
            object clicked = null;
            p.OnClick += (s, e) => clicked = s;

            // With no ClickEffect set, a click only raises OnClick with the sprite as sender.
            p.Click();
            Assert.Same(p, clicked);
            Assert.Empty(p.Transformations);

            // The effect's times are far from now. The click must copy it and shift the copy to
            // start between the clock readings before and after, keeping its 100 length.
            p.ClickEffect = new Transformation(TransformationType.Scale, 1, 1.2f, 10000000, 10000100);
            int before = GameBase.GetTime(ClockTypes.Game);
            p.Click();
            int after = GameBase.GetTime(ClockTypes.Game);

            Transformation t = Assert.Single(p.Transformations);
            Assert.NotSame(p.ClickEffect, t);
            Assert.InRange(t.Time1, before, after);
            Assert.Equal(t.Time1 + 100, t.Time2);
            Assert.Equal(1.2f, t.EndScale);
            // The stored effect itself keeps its original start time.
            Assert.Equal(10000000, p.ClickEffect.Time1);
        }

        [Fact]
        public void CloneReverseSwapsStartAndEndAndKeepsTheOriginal()
        {
            Transformation t = new Transformation(new Vector2(1, 2), new Vector2(3, 4), 10, 20);
            // All three kinds are combined on one transformation, so each start and end pair must
            // be swapped.
            t.Type = TransformationType.Movement | TransformationType.Fade | TransformationType.Colour;
            t.StartAlpha = 0.6f;
            t.EndAlpha = 1;
            t.StartColour = Color.White;
            t.EndColour = Color.Black;
            t.Easing = EasingTypes.Out;

            Transformation r = t.CloneReverse();

            Assert.Equal(new Vector2(3, 4), r.StartPosition);
            Assert.Equal(new Vector2(1, 2), r.EndPosition);
            Assert.Equal(1, r.StartAlpha);
            Assert.Equal(0.6f, r.EndAlpha);
            Assert.Equal(Color.Black, r.StartColour);
            Assert.Equal(Color.White, r.EndColour);
            Assert.Equal(t.Type, r.Type);
            Assert.Equal(EasingTypes.Out, r.Easing);
            // Times and easing carry over unchanged, and the source transformation is not
            // modified.
            Assert.Equal(10, r.Time1);
            Assert.Equal(20, r.Time2);
            Assert.Equal(0.6f, t.StartAlpha);
        }
    }

    [Collection("Game")]
    public class SpriteManagerTests
    {
        private readonly GameHost game;

        public SpriteManagerTests(GameHost game)
        {
            this.game = game;
        }

        [Fact]
        public void DrawAppliesTheFirstActiveTransformationOfAKindAndHoldsEndAndStartValues()
        {
            game.Do(() =>
            {
                SpriteManager manager = new SpriteManager();
                try
                {
                    // All times are offsets from one reading of the game clock, so the expected
                    // values below are computed from it.
                    int now = GameBase.Time;
                    pSprite p = new pSprite((Texture2D)null, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0, true, Color.White);
                    // Two movements overlap at the same times. Only the first counts, giving (50,
                    // 0) halfway to (100, 0).
                    p.Transformations.Add(new Transformation(Vector2.Zero, new Vector2(100, 0), now - 50, now + 50));
                    p.Transformations.Add(new Transformation(Vector2.Zero, new Vector2(0, 100), now - 50, now + 50));
                    // A fade that ended at now - 10 holds its end alpha 0.5, which gives colour
                    // alpha 127, and is then removed from the list.
                    p.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0.5f, now - 100, now - 10));
                    // A scale starting at now + 100 holds its start value 2 before it begins.
                    p.Transformations.Add(new Transformation(TransformationType.Scale, 2, 3, now + 100, now + 200));
                    pSprite burst = new pSprite((Texture2D)null, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero);
                    burst.Disposable = true;
                    // A disposable sprite whose only transformation has ended must be dropped from
                    // the sprite list by the draw.
                    burst.Transformations.Add(new Transformation(TransformationType.Fade, 1, 0, now - 300, now - 200));
                    manager.Add(p);
                    manager.Add(burst);

                    manager.Draw();

                    Assert.Equal(new Vector2(50, 0), p.CurrentPosition);
                    Assert.Equal(127, p.CurrentColour.A);
                    Assert.Equal(2, p.CurrentScale);
                    Assert.DoesNotContain(p.Transformations, t => t.Type == TransformationType.Fade);
                    Assert.Equal(new[] { p }, manager.spriteList);
                }
                finally
                {
                    manager.Dispose();
                }
            });
        }

        [Fact]
        public void ManagerAlphaBelowOneKeepsASpriteWithoutFadeShownFrameAfterFrame()
        {
            game.Do(() =>
            {
                SpriteManager manager = new SpriteManager();
                try
                {
                    // Manager alpha of 0.5 with a sprite that has no fade; after ten draws the
                    // sprite must still be visible.
                    manager.Alpha = 0.5f;
                    pSprite p = new pSprite((Texture2D)null, FieldTypes.WindowNone, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0, true, Color.White);
                    manager.Add(p);

                    for (int i = 0; i < 10; i++)
                        manager.Draw();

                    Assert.True(p.IsVisible);
                }
                finally
                {
                    manager.Dispose();
                }
            });
        }

        [Fact]
        public void SkinIniColourLineWithTooFewPartsIsSkippedAndTheRestLoads()
        {
            Directory.CreateDirectory(Path.Combine("Skins", "Short"));
            // Combo1 has two parts and must be skipped, while Combo2 and the General name still
            // load.
            File.WriteAllText(Path.Combine("Skins", "Short", "skin.ini"),
                              "[Colours]\nCombo1: 255,128\nCombo2: 10,20,30\n[General]\nName: Short\n");
            try
            {
                game.Do(() =>
                {
                    ConfigManager.sSkin = "Short";
                    SkinManager.LoadSkin();
                    Assert.Equal("Short", SkinManager.SkinName);
                    Assert.Equal(new Color(10, 20, 30), SkinManager.Colours["Combo2"]);
                });
            }
            finally
            {
                // Restores the Default skin before deleting the folder so the loaded skin no
                // longer uses it.
                game.Do(() =>
                {
                    ConfigManager.sSkin = "Default";
                    SkinManager.LoadSkin();
                });
                Directory.Delete(Path.Combine("Skins", "Short"), true);
            }
        }
    }
}
