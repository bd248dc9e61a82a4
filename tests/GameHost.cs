/*
 * Resets the folder beside the game assembly to a fresh config, an empty Songs folder holding one
 * test map, and no replays or score database. It then starts the game on its own background STA
 * thread and blocks until the form exists and the menu is idle. Tests share this one game through
 * the xUnit collection fixture. Do marshals work onto the form's UI thread with Invoke, and
 * WaitFor polls from the test thread every 50 ms until its timeout.
 */
using System;
using System.IO;
using System.Threading;
using osu.Configuration;
using Xunit;

namespace osu.Tests
{
    /// <summary>
    /// Runs one game, as Main starts it, on its own UI thread in the test output folder; tests act on it through Do.
    /// </summary>
    public class GameHost : IDisposable
    {
        private readonly Thread thread;

        public GameHost()
        {
            // Relative paths below resolve against the assembly's folder, so the files deleted and
            // written sit beside the game.
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(GameBase).Assembly.Location);
            foreach (string folder in new[] { "Songs", "Replays" })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            foreach (string file in new[] { "osu!.cfg", "scores.db" })
                File.Delete(file);
            // AutoUpdate = 0 keeps startup from making its own update request; the update test
            // makes that request by hand.
            File.WriteAllText("osu!.cfg", "Username = tester\nPassword = secret\nAutoUpdate = 0\n");
            Directory.CreateDirectory("Songs");
            TestData.WriteMap("Test Song", "Normal", 12, TestData.MAP);

            thread = new Thread(() => new GameBase(false).Run());
            // The apartment state must be chosen before Start, and IsBackground lets the test
            // process end even if the game loop never returns.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            WaitFor(() => GameBase.Form != null && GameBase.Form.IsHandleCreated && GameBase.GameState == GameStates.Menu && GameBase.FadeState == GameBase.FadeStates.Idle);
        }

        internal T Do<T>(Func<T> action)
        {
            return (T)GameBase.Form.Invoke(action);
        }

        internal void Do(Action action)
        {
            GameBase.Form.Invoke(action);
        }

        internal static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("The game did not reach the awaited state.");
                Thread.Sleep(50);
            }
        }

        internal void ChangeModeAndWait(GameStates mode)
        {
            Do(() => GameBase.Instance.ChangeMode(mode, true));
            WaitFor(() => GameBase.GameState == mode && GameBase.FadeState == GameBase.FadeStates.Idle);
        }

        public void Dispose()
        {
            Do(() => GameBase.Instance.Exit());
            thread.Join(10000);
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameHost>
    {
    }
}
