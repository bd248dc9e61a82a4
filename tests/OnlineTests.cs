/*
 * Online tests run a local game server from a temporary data folder holding the test map,
 * alongside the shared game. ServerFixture starts the server once for the class and stops it at
 * the end. Each test drives the game through GameHost.Do or uses separate chat clients, built on
 * the game's IRC class and run on background workers, that record every event as a text line.
 * Tests cover chat between clients, score submission with replays, the stats request and failing
 * requests, and the watch command. Others check that chat and inter-instance signals change game
 * state only between frames, the update check, and parsing of raw server lines fed from a local
 * listener.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using osu.Configuration;
using osu.GameModes;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Scoring;
using osu.Graphics.Sprites;
using osu.IPC;
using osu.Online;
using Server;
using Xunit;

namespace osu.Tests
{
    /// <summary>
    /// The stand-in server on the ports the code names (the hosts point at 127.0.0.1), with the test map ranked.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// A GUID gives each fixture its own folder, so runs share no map or release files; Dispose
        /// deletes it recursively.
        /// </summary>
        internal readonly string data = Path.Combine(Path.GetTempPath(), "online-tests-" + Guid.NewGuid().ToString("N"));
        private readonly GameServer server;

        public ServerFixture()
        {
            Directory.CreateDirectory(Path.Combine(data, "maps"));
            // The server's copy of the map holds the same text GameHost writes into Songs, so the
            // game and server see identical content.
            File.WriteAllText(Path.Combine(data, "maps/Test Artist - Test Song (tester) [Normal].osu"), TestData.MAP);
            server = GameServer.Start(data, 80, 6667);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(data, true);
        }
    }

    /// <summary>
    /// The chat client reads the game's config (its replay channel), so these run beside the game; the game's own
    /// chat ("tester-osu") may be in the same server and channels.
    /// </summary>
    [Collection("Game")]
    public class OnlineTests : IClassFixture<ServerFixture>
    {
        private readonly GameHost game;
        private readonly ServerFixture server;

        public OnlineTests(GameHost game, ServerFixture server)
        {
            this.game = game;
            this.server = server;
        }

        /// <summary>
        /// A chat client run as ChatEngine runs it: Connect on a background worker, each event noted as a line.
        /// </summary>
        private class ChatClient
        {
            internal readonly IRC Irc;
            /// <summary>
            /// Connect runs on the worker thread while tests read Seen from theirs, so every append
            /// and every snapshot takes this lock.
            /// </summary>
            private readonly List<string> seen = new List<string>();
            private readonly BackgroundWorker worker = new BackgroundWorker();

            internal ChatClient(string nick, int port)
            {
                Irc = new IRC(nick);
                Irc.eventServerMessage += m => Note("server " + m);
                Irc.eventNamesList += (c, n) => Note("names " + c + " " + n);
                Irc.eventJoin += (c, u) => Note("join " + c + " " + u);
                Irc.eventPart += (c, u) => Note("part " + c + " " + u);
                Irc.eventQuit += (u, m) => Note("quit " + u);
                Irc.eventMessage += (c, u, m) => Note("message " + c + " " + u + " " + m);
                // The worker completes when Connect returns, and its completion notes "closed", or
                // "error" with the exception; tests wait for that after /quit or after the
                // listener drops the connection.
                worker.DoWork += (s, e) => Irc.Connect("irc.chat.example", port);
                worker.RunWorkerCompleted += (s, e) => Note(e.Error == null ? "closed" : "error " + e.Error);
                worker.RunWorkerAsync();
            }

            private void Note(string line)
            {
                lock (seen)
                    seen.Add(line);
            }

            internal string[] Seen
            {
                // A copy is taken under the lock, so callers can enumerate it while new events
                // keep arriving.
                get { lock (seen) return seen.ToArray(); }
            }

            /// <summary>
            /// Polls every 20 ms for up to ten seconds until some line matches, then asserts that
            /// exactly one line matches. A duplicate event fails as well as a missing one, and the
            /// matching line is returned so a caller can read a names list.
            /// </summary>
            internal string Expect(Func<string, bool> match)
            {
                DateTime end = DateTime.Now.AddSeconds(10);
                while (!Seen.Any(match) && DateTime.Now < end)
                    Thread.Sleep(20);
                return Assert.Single(Seen, l => match(l));
            }

            internal void Expect(string line)
            {
                Expect(l => l == line);
            }
        }

        [Fact]
        public void ChatMessageReachesTheOtherClientOnlyAndActionsStayActions()
        {
            ChatClient a = new ChatClient("alice-osu", 6667);
            // Each client waits for the server's 001 reply before JoinChannels is called.
            a.Expect(l => l.StartsWith("server ") && l.Contains(" 001 "));
            a.Irc.JoinChannels();
            a.Expect(l => l.StartsWith("names #osu "));
            ChatClient b = new ChatClient("bob-osu", 6667);
            b.Expect(l => l.StartsWith("server ") && l.Contains(" 001 "));
            b.Irc.JoinChannels();
            a.Expect("join #osu bob-osu");
            // The first two words, "names" and the channel, are dropped. Both nicks must be in the
            // rest, which may also hold others such as the game's own chat.
            Assert.Subset(new HashSet<string>(b.Expect(l => l.StartsWith("names #osu ")).Split(' ').Skip(2)), new HashSet<string> { "alice-osu", "bob-osu" });

            // /watch is sent first; the exact list asserted below shows it produced no channel
            // message, while /me arrives wrapped as a CTCP ACTION.
            a.Irc.SendMessage("#osu", "/watch bob");
            a.Irc.SendMessage("#osu", "hello bob");
            a.Irc.SendMessage("#osu", "/me waves");
            b.Expect("message #osu alice-osu \u0001ACTION waves\u0001");
            b.Irc.SendMessage("#osu", "hi alice");
            a.Expect("message #osu bob-osu hi alice");
            Assert.Equal(new[] { "message #osu alice-osu hello bob", "message #osu alice-osu \u0001ACTION waves\u0001" },
                         b.Seen.Where(l => l.StartsWith("message #osu ")));
            // The sender never sees its own messages echoed back.
            Assert.DoesNotContain(a.Seen, l => l.StartsWith("message #osu alice-osu"));

            b.Irc.Part("#osu");
            a.Expect("part #osu bob-osu");
            // /quit ends a's connection, so its worker notes closed, and b, though it has parted
            // #osu, must still receive the quit.
            a.Irc.SendMessage("#osu", "/quit");
            a.Expect("closed");
            b.Expect("quit alice-osu");
            b.Irc.SendMessage("#osu", "/quit");
            b.Expect("closed");
        }

        private List<Score> FetchScores(Beatmap map)
        {
            bool done = false;
            // The handler is attached and the request sent on the UI thread. After the callback
            // the handler is detached there too, so later fetches no longer set this call's flag.
            GotOnlineScoresHandler h = s => done = true;
            game.Do(() =>
            {
                map.OnGotOnlineScores += h;
                map.GetOnlineScores();
            });
            GameHost.WaitFor(() => done, 10);
            game.Do(() => map.OnGotOnlineScores -= h);
            return map.OnlineScores;
        }

        private static void FetchReplay(Score score)
        {
            // Started from the test thread directly; the missing-score test waits on this flag
            // too, so the event must fire even when no replay exists.
            bool done = false;
            score.GotReplayData += s => done = true;
            score.GetReplayData();
            GameHost.WaitFor(() => done, 10);
        }

        [Fact]
        public void SubmittedScoreIsListedBackWithItsReplay()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            Beatmap map = game.Do(() => BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song"));
            // The server first holds no scores for the map, and the same map then reports ranked
            // status.
            Assert.Empty(FetchScores(map));
            Assert.Equal(SubmissionStatus.Ranked, map.submissionStatus);

            Score played = game.Do(() =>
            {
                BeatmapManager.Current = map;
                GameBase.ReplayMode = false;
                // The score is set up as if a play had just finished: current beatmap chosen,
                // replay mode off, and Player.currentScore assigned, since SubmitScore takes no
                // arguments and works from that static state.
                Score s = Player.currentScore = new Score(map.BeatmapChecksum, ConfigManager.sUsername, 0, 0);
                s.totalScore = 1234;
                s.maxCombo = 2;
                s.count300 = 2;
                s.count100 = 1;
                s.countMiss = 1;
                s.countGeki = 1;
                s.enabledMods = Mods.Hidden;
                s.pass = true;
                // The frames cover an off-screen cursor, a fractional X, and each button pressed,
                // so the round trip checks times, positions and both button states.
                s.replay.Add(new ReplayFrame(0, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));
                s.replay.Add(new ReplayFrame(1000, new Vector2(256.5f, 192), ButtonState.Pressed, ButtonState.Released));
                s.replay.Add(new ReplayFrame(1040, new Vector2(100, 100), ButtonState.Released, ButtonState.Pressed));
                Player.SubmitScore();
                return s;
            });

            List<Score> listed = null;
            // Submission completes in the background, so fetching repeats until the list is
            // non-empty; each FetchScores call itself waits up to ten seconds.
            GameHost.WaitFor(() => (listed = FetchScores(map)).Count > 0, 10);
            Score online = Assert.Single(listed);
            Assert.True(online.isOnline);
            // Values are compared as one array so a mismatch shows them all. count50 and countKatu
            // were never set and must come back 0, perfect false, and the date must match to the
            // second.
            Assert.Equal(new object[] { "tester", 1234, 2, 2, 1, 0, 1, 0, 1, false, Mods.Hidden, played.date.ToString("yyyyMMddHHmmss") },
                         new object[] { online.playerName, online.totalScore, online.maxCombo, online.count300, online.count100, online.count50,
                                        online.countMiss, online.countKatu, online.countGeki, online.perfect, online.enabledMods, online.date.ToString("yyyyMMddHHmmss") });

            FetchReplay(online);
            // The replay frames must come back from the upload and download unchanged.
            Assert.Equal(played.replay, online.replay);
        }

        [Fact]
        public void StatsRequestChecksTheLoginAndFailedRequestsReachTheirHandlers()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // A fresh text sprite receives the stats text; the test thread watches its Text change
            // from "Loading stats...".
            pSprite text = game.Do(() => new pSprite(GameBase.SmallFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, Vector2.Zero, 0.94f, true, Color.White));
            game.Do(() => ScoreManager.ShowStats(text, false));
            GameHost.WaitFor(() => text.Text != "Loading stats...", 10);
            Assert.StartsWith("tester (#", text.Text);

            // The configured password is saved and restored in finally, so a failed assertion
            // cannot leave later tests with the wrong login.
            string password = game.Do(() => ConfigManager.sPassword);
            try
            {
                game.Do(() =>
                {
                    ConfigManager.sPassword = "wrong";
                    ScoreManager.ShowStats(text, false);
                });
                GameHost.WaitFor(() => text.Text != "Loading stats...", 10);
                Assert.Equal("Login failed! Click here to try again.", text.Text);
            }
            finally
            {
                game.Do(() => ConfigManager.sPassword = password);
            }

            // The score's player has nothing uploaded; the replay request must still complete,
            // leaving replay null.
            Score missing = new Score(game.Do(() => BeatmapManager.BeatmapAvailable.Find(b => b.Title == "Test Song").BeatmapChecksum), "nobody", 0, 0);
            FetchReplay(missing);
            Assert.Null(missing.replay);

            Exception uploadError = null;
            bool uploaded = false;
            // The upload targets a page the server does not have, and the WebException must arrive
            // in onFinish.
            FileUploadNetRequest upload = new FileUploadNetRequest(new byte[] { 1 }, "http://game.example/web/osu-missing.php", b => "--" + b + "\r\n");
            upload.onFinish += (r, e) =>
            {
                uploadError = e;
                uploaded = true;
            };
            NetManager.AddRequest(upload);
            GameHost.WaitFor(() => uploaded, 10);
            Assert.IsType<WebException>(uploadError);

            User user = new User("tester-osu");
            // StatsLoading is forced on and the received handler called with an error, as a failed
            // stats download would; PullStats(true) must then return true.
            typeof(User).GetField("StatsLoading", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(user, true);
            typeof(User).GetMethod("wc_StatsReceived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(user, new object[] { null, new WebException("refused") });
            Assert.True(user.PullStats(true));
        }

        private static List<User> ChatNames()
        {
            // Contains is called on this list with new User objects, so these checks rely on
            // User's equality rather than on reference identity.
            return (List<User>)typeof(ChatEngine).GetField("Names", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Connects the game's chat if it is not, and waits until it lists itself in #osu.
        /// </summary>
        private void JoinGameChat()
        {
            game.Do(() => ChatEngine.fullyDisplayed = true);
            // Connecting or rejoining is retried on each poll inside the UI thread until the
            // game's own nick appears in the list.
            GameHost.WaitFor(() => game.Do(() =>
            {
                if (!ChatEngine.IsConnected)
                    ChatEngine.Connect();
                else if (!ChatNames().Contains(new User("tester-osu")))
                    ChatEngine.irc.JoinChannels();
                return ChatNames().Contains(new User("tester-osu"));
            }), 10);
        }

        private static ChatClient JoinAs(string nick)
        {
            ChatClient c = new ChatClient(nick, 6667);
            c.Expect(l => l.StartsWith("server ") && l.Contains(" 001 "));
            c.Irc.JoinChannels();
            c.Expect(l => l.StartsWith("names #osu "));
            return c;
        }

        [Fact]
        public void ChatEventsChangeTheGamesUserListOnlyBetweenItsFrames()
        {
            JoinGameChat();
            ChatClient zed = null;
            bool listedDuringFrame = game.Do(() =>
            {
                // The client joins and the thread sleeps inside one UI-thread call, so no game
                // frame runs while the server announces zed; the list must stay unchanged until
                // frames resume.
                zed = JoinAs("zed-osu");
                Thread.Sleep(500);
                return ChatNames().Contains(new User("zed-osu"));
            });
            Assert.False(listedDuringFrame);
            GameHost.WaitFor(() => game.Do(() => ChatNames().Contains(new User("zed-osu"))), 10);
            zed.Irc.SendMessage("#osu", "/quit");
            zed.Expect("closed");
        }

        [Fact]
        public void WatchCommandWithAPlayersNameJoinsTheirReplayChannel()
        {
            JoinGameChat();
            // The nick holds an underscore while /watch is given a space; the join must still
            // reach the channel #Some_Player-osu-r.
            ChatClient player = JoinAs("Some_Player-osu");
            player.Irc.Join("#Some_Player-osu-r");
            player.Expect(l => l.StartsWith("names #Some_Player-osu-r "));
            // The game must list the player before /watch is sent.
            GameHost.WaitFor(() => game.Do(() => ChatNames().Contains(new User("Some_Player-osu"))), 10);
            try
            {
                game.Do(() => ChatEngine.SendMessage("/watch Some Player", false));
                player.Expect("join #Some_Player-osu-r tester-osu");
            }
            finally
            {
                // Watching is cleared and the player quits even if the join never arrived.
                game.Do(() => ChatEngine.SetWatching(""));
                player.Irc.SendMessage("#osu", "/quit");
                player.Expect("closed");
            }
        }

        [Fact]
        public void SignalFromAnotherInstanceChangesModeBetweenGameFrames()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            // If the game has no inter-instance listener, one is opened on a free loopback port
            // with ChangeMode as its accept callback.
            if (CommManager.tcp == null)
            {
                CommManager.tcp = new TcpListener(IPAddress.Loopback, 0);
                CommManager.tcp.Start();
                CommManager.tcp.BeginAcceptSocket(CommManager.ChangeMode, null);
            }
            bool changedDuringFrame = game.Do(() =>
            {
                // Connecting and sleeping inside a UI call checks that the accept callback does
                // not start a fade while the game's thread is busy; the change to song selection
                // must follow once frames run.
                using (TcpClient client = new TcpClient())
                    client.Connect((IPEndPoint)CommManager.tcp.LocalEndpoint);
                Thread.Sleep(500);
                return GameBase.FadeState != GameBase.FadeStates.Idle;
            });
            Assert.False(changedDuringFrame);
            GameHost.WaitFor(() => GameBase.GameState == GameStates.SelectPlay && GameBase.FadeState == GameBase.FadeStates.Idle);
            game.ChangeModeAndWait(GameStates.Menu);
        }

        /// <summary>
        /// Asks for the update list as Initialize does when AutoUpdate is on, into the game's own handler.
        /// </summary>
        private void CheckForUpdate()
        {
            bool done = false;
            game.Do(() =>
            {
                // The game's private updateCheckFinished is bound by name and added first, so
                // delegates run in order and done is set only after the game has handled the
                // answer.
                StringNetRequest request = new StringNetRequest("http://updates.example/release/update2.php");
                request.onFinish += (StringNetRequest.RequestCompleteHandler)Delegate.CreateDelegate(typeof(StringNetRequest.RequestCompleteHandler), GameBase.Instance, "updateCheckFinished");
                request.onFinish += (r, e) => done = true;
                NetManager.AddRequest(request);
            });
            GameHost.WaitFor(() => done, 10);
        }

        [Fact]
        public void UpdateBannerShowsOnlyWhenTheListedGameDiffersFromThisOne()
        {
            game.ChangeModeAndWait(GameStates.Menu);
            string release = Path.Combine(server.data, "release");
            Directory.CreateDirectory(release);
            try
            {
                // A copy of the running executable first makes the listed game match, so no banner
                // may appear; appended text then changes its contents, and the banner must show.
                File.Copy("osu!.exe", Path.Combine(release, "osu!.exe"));
                CheckForUpdate();
                Assert.False(GameBase.UpdateAvailable);
                Assert.Empty(game.Do(() => GameBase.spriteManagerOverlay.GetTagged("update")));

                File.AppendAllText(Path.Combine(release, "osu!.exe"), "changed");
                CheckForUpdate();
                Assert.True(GameBase.UpdateAvailable);
                Assert.NotEmpty(game.Do(() => GameBase.spriteManagerOverlay.GetTagged("update")));
            }
            finally
            {
                // Removing the banner and flag lets later tests start without them.
                Directory.Delete(release, true);
                game.Do(() =>
                {
                    GameBase.spriteManagerOverlay.RemoveTagged("update");
                    GameBase.UpdateAvailable = false;
                });
            }
        }

        /// <summary>
        /// Server lines the stand-in never sends: a taken nick, a names list over several lines with mode prefixes,
        /// a trailing parameter holding " :".
        /// </summary>
        [Fact]
        public void ChatClientParsesTheServerLinesTheChatRestsOn()
        {
            // The client joins this channel from the game's config on registration, asserted
            // below.
            string replayChannel = game.Do(() => ChatEngine.ChannelReplay);
            // A local listener on a free port plays the server side line by line, so the test sets
            // the exact wording the client parses.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                ChatClient c = new ChatClient("carol-osu", ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient t = listener.AcceptTcpClient())
                {
                    // Reads time out after ten seconds, so a client that stops sending fails the
                    // test instead of hanging.
                    t.ReceiveTimeout = 10000;
                    StreamReader r = new StreamReader(t.GetStream());
                    StreamWriter w = new StreamWriter(t.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                    Assert.Equal("NICK carol-osu", r.ReadLine());
                    Assert.StartsWith("USER carol-osu ", r.ReadLine());
                    // The 433 reply rejects the nick; the client must retry with an underscore
                    // appended and keep that nick, checked through IrcNick at the end.
                    w.WriteLine(":srv 433 * carol-osu :Nickname is already in use");
                    Assert.Equal("NICK carol-osu_", r.ReadLine());
                    w.WriteLine(":srv 001 carol-osu_ :Welcome");
                    // Everything the client sends before answering the PING is collected; the
                    // replay channel and #global joins must be among it.
                    w.WriteLine("PING :k42");
                    List<string> sent = new List<string>();
                    string l;
                    while ((l = r.ReadLine()) != null && l != "PONG :k42")
                        sent.Add(l);
                    Assert.Equal("PONG :k42", l);
                    Assert.Contains("JOIN " + replayChannel, sent);
                    Assert.Contains("JOIN #global", sent);

                    // Names for two channels interleave. Each 366 must emit only its own channel's
                    // names, with @ and + stripped, and an end for #empty emits nothing. A later
                    // #osu list starts afresh.
                    w.WriteLine(":srv 353 carol-osu_ = #osu :@op +voiced carol-osu_");
                    w.WriteLine(":srv 353 carol-osu_ = #global :dave-osu");
                    w.WriteLine(":srv 353 carol-osu_ = #osu :erin-osu");
                    w.WriteLine(":srv 366 carol-osu_ #global :End of /NAMES list.");
                    w.WriteLine(":srv 366 carol-osu_ #osu :End of /NAMES list.");
                    w.WriteLine(":srv 366 carol-osu_ #empty :End of /NAMES list.");
                    w.WriteLine(":srv 353 carol-osu_ = #osu :carol-osu_");
                    w.WriteLine(":srv 366 carol-osu_ #osu :End of /NAMES list.");
                    w.WriteLine(":frank-osu!frank@host JOIN :#osu");
                    // The text holds " :)", so only the first " :" may start the trailing
                    // parameter.
                    w.WriteLine(":frank-osu!frank@host PRIVMSG #osu :smile :) now");
                    w.WriteLine(":frank-osu!frank@host PART #osu :bye");
                }
                c.Expect("closed");
                Assert.Equal("carol-osu_", c.Irc.IrcNick);
                // Lines starting with "server " are filtered out, and the rest must appear in
                // exactly this order.
                Assert.Equal(new[] { "names #global dave-osu", "names #osu op voiced carol-osu_ erin-osu", "names #osu carol-osu_",
                                     "join #osu frank-osu", "message #osu frank-osu smile :) now", "part #osu frank-osu", "closed" },
                             c.Seen.Where(l => !l.StartsWith("server ")));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
