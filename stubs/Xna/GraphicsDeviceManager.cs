// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public class GraphicsDeviceManager
    {
        private readonly Game game;

        public GraphicsDeviceManager(Game game)
        {
            this.game = game;
            game.graphicsManager = this;
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 600;
            GraphicsDevice = new GraphicsDevice(game.form, PreferredBackBufferWidth, PreferredBackBufferHeight);
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public SurfaceFormat PreferredBackBufferFormat { get; set; }
        public DepthFormat PreferredDepthStencilFormat { get; set; }
        public bool IsFullScreen { get; set; }

        /// <summary>
        /// Sizes the window's client area and the back buffer to the preferred size. Full screen is only recorded.
        /// </summary>
        public void ApplyChanges()
        {
            game.form.ClientSize = new System.Drawing.Size(PreferredBackBufferWidth, PreferredBackBufferHeight);
            GraphicsDevice.Reset(PreferredBackBufferWidth, PreferredBackBufferHeight);
        }
    }
}
