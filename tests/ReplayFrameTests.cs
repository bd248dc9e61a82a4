/*
 * Checks that a ReplayFrame built from one button flag sets the matching left and right
 * ButtonStates, with Both pressing both.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using osu.GameplayElements.Scoring;
using Xunit;

namespace osu.Tests
{
    public class ReplayFrameTests
    {
        [Fact]
        public void ButtonFlagsDecodeToEachButton()
        {
            ReplayFrame right = new ReplayFrame(10, Vector2.Zero, pButtonState.Right);
            Assert.Equal(ButtonState.Released, right.left);
            Assert.Equal(ButtonState.Pressed, right.right);

            ReplayFrame both = new ReplayFrame(10, Vector2.Zero, pButtonState.Both);
            Assert.Equal(ButtonState.Pressed, both.left);
            Assert.Equal(ButtonState.Pressed, both.right);
        }
    }
}
