// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Components keep their Game and have empty Initialize, Update, Draw and Dispose. The
    /// collection tells the Game directly of each added or removed component, where XNA raises
    /// events.
    /// </summary>
    public interface IGameComponent
    {
        void Initialize();
    }

    public class GameComponent : IGameComponent, IDisposable
    {
        public GameComponent(Game game)
        {
            Game = game;
        }

        public Game Game { get; private set; }

        public virtual void Initialize()
        {
        }

        public virtual void Update(GameTime gameTime)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class DrawableGameComponent : GameComponent
    {
        public DrawableGameComponent(Game game)
            : base(game)
        {
        }

        public GraphicsDevice GraphicsDevice
        {
            get { return Game.graphicsManager.GraphicsDevice; }
        }

        public virtual void Draw(GameTime gameTime)
        {
        }
    }

    public sealed class GameComponentCollection : Collection<IGameComponent>
    {
        private readonly Game game;

        internal GameComponentCollection(Game game)
        {
            this.game = game;
        }

        protected override void InsertItem(int index, IGameComponent item)
        {
            game.ComponentAdded(item);
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            IGameComponent item = this[index];
            base.RemoveItem(index);
            game.ComponentRemoved(item);
        }
    }
}
