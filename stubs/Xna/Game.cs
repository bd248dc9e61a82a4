// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Owns the game's WinForms window and runs a fixed-step loop on its UI thread.
    /// </summary>
    public class Game
    {
        private static readonly TimeSpan TargetElapsedTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);

        internal readonly GameForm form;
        internal GraphicsDeviceManager graphicsManager;
        private readonly List<IGameComponent> notInitialized = new List<IGameComponent>();
        private readonly Stopwatch clock = new Stopwatch();
        private bool initialized;
        private bool exitRequested;
        private bool mouseVisible;
        private TimeSpan lastTick;
        private TimeSpan accumulated;
        private TimeSpan totalGameTime;

        public Game()
        {
            form = new GameForm(this);
            Window = new GameWindow(form);
            Services = new GameServiceContainer();
            Components = new GameComponentCollection(this);
            Mouse.window = form;
            Keyboard.Attach(form);
            Cursor.Hide();
        }

        public GameWindow Window { get; private set; }
        public GameServiceContainer Services { get; private set; }
        public GameComponentCollection Components { get; private set; }
        /// <summary>
        /// In this stub IsFixedTimeStep and InactiveSleepTime are only stored: the loop always runs
        /// fixed 1/60 s steps. XNA instead runs one variable-length step per frame when
        /// IsFixedTimeStep is false.
        /// </summary>
        public bool IsFixedTimeStep { get; set; }
        public TimeSpan InactiveSleepTime { get; set; }

        public bool IsMouseVisible
        {
            get { return mouseVisible; }
            set
            {
                if (value == mouseVisible)
                    return;
                mouseVisible = value;
                if (value)
                    Cursor.Show();
                else
                    Cursor.Hide();
            }
        }

        public void Run()
        {
            graphicsManager.ApplyChanges();
            Initialize();
            clock.Start();
            Application.Idle += Idle;
            Application.Run(form);
            Application.Idle -= Idle;
            OnExiting(this, EventArgs.Empty);
            UnloadGraphicsContent(true);
        }

        public void Exit()
        {
            exitRequested = true;
        }

        protected virtual void Initialize()
        {
            while (notInitialized.Count > 0)
            {
                IGameComponent component = notInitialized[0];
                notInitialized.RemoveAt(0);
                component.Initialize();
            }
            initialized = true;
        }

        protected virtual void Update(GameTime gameTime)
        {
            // Components are updated in collection order here, unlike XNA, which orders them by
            // UpdateOrder.
            foreach (IGameComponent component in new List<IGameComponent>(Components))
            {
                GameComponent c = component as GameComponent;
                if (c != null)
                    c.Update(gameTime);
            }
        }

        protected virtual void Draw(GameTime gameTime)
        {
            // Components are drawn in collection order here, unlike XNA, which orders them by
            // DrawOrder.
            foreach (IGameComponent component in new List<IGameComponent>(Components))
            {
                DrawableGameComponent c = component as DrawableGameComponent;
                if (c != null)
                    c.Draw(gameTime);
            }
        }

        protected virtual void OnExiting(object sender, EventArgs args)
        {
        }

        protected virtual void UnloadGraphicsContent(bool unloadAllContent)
        {
        }

        internal void ComponentAdded(IGameComponent component)
        {
            if (initialized)
                component.Initialize();
            else
                notInitialized.Add(component);
        }

        internal void ComponentRemoved(IGameComponent component)
        {
            notInitialized.Remove(component);
        }

        /// <summary>
        /// Runs while the message queue is empty: waits for the next step, runs the due updates and one draw,
        /// paints the child controls and their open drop-downs, then posts an empty message so that Idle comes again.
        /// </summary>
        private void Idle(object sender, EventArgs e)
        {
            if (exitRequested)
            {
                form.Close();
                return;
            }

            TimeSpan now = clock.Elapsed;
            accumulated += now - lastTick;
            lastTick = now;
            if (accumulated < TargetElapsedTime)
                Thread.Sleep(1);
            else
                Step(now);
            foreach (Control control in form.Controls)
            {
                control.Update();
                ToolStrip strip = control as ToolStrip;
                if (strip != null)
                    UpdateDropDowns(strip.Items);
            }
            if (form.Enabled)
                form.BeginInvoke(new MethodInvoker(delegate { }));
        }

        private static void UpdateDropDowns(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                ToolStripDropDownItem menu = item as ToolStripDropDownItem;
                if (menu != null && menu.HasDropDownItems && menu.DropDown.Visible)
                {
                    menu.DropDown.Update();
                    UpdateDropDowns(menu.DropDownItems);
                }
            }
        }

        private void Step(TimeSpan now)
        {
            if (accumulated.Ticks > TargetElapsedTime.Ticks * 5)
                accumulated = TimeSpan.FromTicks(TargetElapsedTime.Ticks * 5);

            GameTime gameTime = null;
            while (accumulated >= TargetElapsedTime && !exitRequested)
            {
                accumulated -= TargetElapsedTime;
                totalGameTime += TargetElapsedTime;
                // The elapsed real time is always zero in this stub, unlike XNA, which reports the
                // real time since the last update.
                gameTime = new GameTime(now, TimeSpan.Zero, totalGameTime, TargetElapsedTime);
                Update(gameTime);
            }

            if (exitRequested)
                return;

            Draw(gameTime);
            graphicsManager.GraphicsDevice.Present();
        }
    }

    internal class GameForm : Form
    {
        private readonly Game game;

        internal GameForm(Game game)
        {
            this.game = game;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.Black;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            game.graphicsManager.GraphicsDevice.Present(e.Graphics);
        }
    }
}
