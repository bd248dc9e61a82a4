/*
 * Runs an in-game IRC chat overlay and a spectator replay stream over the same connection. The
 * constructor builds three sprite groups: tag "chatbottom" for the bottom console, tag "user" plus
 * TagNumeric 12 for the expanded user panel, and tag "ticker" for a one-line notice strip. It then
 * starts a connection on a BackgroundWorker. Most IRC events are marshalled to the UI thread with
 * Form.BeginInvoke, where handlers append to messageBuffer, maintain Names and ReplayNames, and
 * raise NamesUpdate. Update then redraws from that shared state each frame. Spectating means
 * joining a per-target channel and parsing the CHK/SKIP/END lines and replay data that the
 * streaming side's Send* methods emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Audio;
using osu.Graphics;
using osu.Online;
using osu.Gameplay_Elements;
using osu.Game_Modes;
using System.ComponentModel;
using Microsoft.Xna.Framework.Input;

namespace osu.Chat
{
    /// <summary>
    /// All chat state is static, so handlers, key hooks and Send* methods work without an instance.
    /// The instance only owns the message row sprites, the user list sprite, chatBg and the
    /// ForceHide flag.
    /// </summary>
    class ChatEngine : DrawableGameComponent
    {

        /// <summary>
        /// Created on the worker thread by ircThread_DoWork and replaced by a new object on every
        /// Connect.
        /// </summary>
        internal static IRC irc = null;  //disconnected by default.
        internal static string ChannelGlobal = "#global";
        /// <summary>
        /// Derived from the configured username with spaces turned into underscores, so each player
        /// has one channel. Viewers join it, IrcNamesList and IrcJoin fill ReplayNames from it, and
        /// the Send* spectate methods write to it.
        /// </summary>
        internal static string ChannelReplay
        {
            get { return '#' + ConfigManager.sUsername.Replace(' ', '_') + "-osu-r"; }
        }

        /// <summary>
        /// Follows watchTarget, so the channel name changes as soon as watchTarget does.
        /// SetWatchingRaw therefore parts the old channel before it assigns the new target.
        /// </summary>
        internal static string ChannelWatch
        {
            get { return '#' + watchTarget + "-r"; }
        }
        internal static string ChannelError = "#error";
        internal static string ChannelOsu = "#osu";

        /// <summary>
        /// How many messages the view is scrolled back from the newest one; 0 shows the latest
        /// lines. PageUp and PageDown move it, and Update uses it to pick which slice of
        /// messageBuffer to render.
        /// </summary>
        private static int displayWindow = 0;
        /// <summary>
        /// Set true by the worker just before irc.Connect runs. It is cleared by Disconnected or
        /// Disconnect, and every send path checks it.
        /// </summary>
        internal static bool IsConnected = false;
        /// <summary>
        /// Whether the bottom console is open; only Toggle flips it, and only as its last step.
        /// </summary>
        internal static bool IsVisible = false;
        
        /// <summary>
        /// Capped at 120 entries by Update, which drops the oldest. Continuation lines of a wrapped
        /// message are separate entries with a transparent colour.
        /// </summary>
        internal static List<Message> messageBuffer = new List<Message>();
        /// <summary>
        /// The newest entry that was last rendered. Update redraws the rows only when the newest
        /// reference differs, and PageUp/PageDown null it to force a redraw.
        /// </summary>
        private static Message lastMessage = null;

        /// <summary>
        /// Sent-line history with the newest entry at index 0; historyCurrent indexes into it.
        /// </summary>
        internal static List<string> sendBuffer = new List<string>();
        /// <summary>
        /// Users of ChannelOsu, re-sorted after adds and removes. Setting NamesUpdate makes the
        /// next Update rebuild the user list text and sprites from it.
        /// </summary>
        private static List<User> Names = new List<User>();
        /// <summary>
        /// Nicks currently watching this player's stream, excluding the player's own nick. A
        /// non-empty list is one condition of StreamMyReplay.
        /// </summary>
        internal static List<string> ReplayNames = new List<string>();
        private static bool NamesUpdate = false;

        private static string sendText = "";

        /// <summary>
        /// Eight message rows: messageSprites holds the name part, and messageSprites2 holds the
        /// content, shifted right by the measured name width in Update.
        /// </summary>
        private pSprite[] messageSprites;
        private pSprite[] messageSprites2;
        private pSprite users;
        internal static pSprite sendLine;
        /// <summary>
        /// State of the expanded user panel. ToggleFull flips it even while the console is hidden,
        /// and Toggle applies it to the TagNumeric 12 sprites when the console opens.
        /// </summary>
        internal static bool IsFullVisible;
        /// <summary>
        /// True once the console has been opened or auto-login is on. It gates the channel join in
        /// Toggle, the status messages and the ticker, and a "/quit" line resets it.
        /// </summary>
        internal static bool fullyDisplayed = false;
        private pSprite chatBg;
        /// <summary>
        /// Set when auto-hide closed the console at the start of play, so that Update reopens it
        /// only in that case once play stops.
        /// </summary>
        private bool ForceHide = false;

        /// <summary>
        /// Created once and reused; Connect returns early while a run is still busy.
        /// </summary>
        internal static BackgroundWorker ircThread;

        static string goodSpectateSyncString;

        internal static SpriteManager spriteManager = GameBase.spriteManagerOverlay;

        /// <summary>
        /// IRC nick of the spectated player, or "" when nobody is watched.
        /// </summary>
        internal static string watchTarget = "";
        internal static string IrcUsername
        {
            get
            {
                //Want to strip anything that's not in the acceptable nickname character string (http://devel.irc-net.org/irc2-14.html)
                //then convert spaces to underscores
                string s = ConfigManager.sUsername;
                // Example: username "1 Guy!" keeps "1 Guy" after filtering, gets "u1 Guy" because
                // it starts with a digit, and becomes "u1_Guy" plus the suffix.
                string output = "";
                const string acceptChars = " 1234567890-^_\\[]{}qwertyuiopasdfghjklzxcvbnmQWERTYUIOPASDFGHJKLZXCVBNM`";
                for (int i = 0; i < s.Length; i++)
                {
                    if (acceptChars.IndexOf(s[i]) >= 0)
                        output += s[i];
                }

                // IRC nicknames may not begin with a digit, and an empty nick is invalid, so both
                // cases get a leading 'u'.
                if (output.Length == 0 || Char.IsNumber(output[0])) output = 'u' + output;

                return output.Replace(" ", "_") + "-osu";
            }
        }

        public static bool StreamMyReplay
        {
            // All four conditions must hold; SendSpectateSkip, SendSpectateSync, SendSpectateEnd
            // and IrcJoin use this to decide whether the stream is sent.
            get {
                return IsConnected //should be connected
                    && !GameBase.ReplayMode //can't spectate a replay
                    && ReplayNames.Count > 0 //people should be watching my replay
                    && GameBase.GameState == GameStates.Play; //we should have a current game.
            }
        }

        /// <summary>
        /// Sprites of every user whose IsOsu is true, rebuilt on each NamesUpdate and faded by
        /// ToggleFull together with the "user" group.
        /// </summary>
        private static List<pSprite> UserSprites = new List<pSprite>();

        /// <summary>
        /// Ticker background shown while the console is closed; Update flashes it when a new
        /// message arrives.
        /// </summary>
        static pSprite tickerBg;
        static pSprite tickerText;

        public ChatEngine(Game game)
            : base(game)
        {
            GameBase.OnKeyRepeat += new GameBase.RepeatKeyEventHandler(GameBase_OnKeyRepeat);

            //Initialize TI box - hide it first for caching.
            ti = new TextInput();


            // Six blank entries, each with an empty name, content and white colour, fill the
            // oldest rows of the first rendered window.
            messageBuffer.Add(new Message("","",Color.White));
            messageBuffer.Add(new Message("","",Color.White));
            messageBuffer.Add(new Message("","",Color.White));
            messageBuffer.Add(new Message("","",Color.White));
            messageBuffer.Add(new Message("","",Color.White));
            messageBuffer.Add(new Message("","",Color.White));
            ti.Show();

            // Rows are 14 px apart from y=354, so the eighth row sits at y=452, just above
            // sendLine at y=465.
            messageSprites = new pSprite[8];
            messageSprites2 = new pSprite[8];
            for (int i = 0; i < messageSprites.Length; i++)
            {
                pSprite c = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(2f, 354f + i * 14), 0.97f, true, Color.White, "chatbottom");
                messageSprites[i] = c;
                c.CurrentColour = Color.TransparentWhite;
                spriteManager.Add(c);

                c = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                    new Vector2(2f, 354f + i * 14), 0.97f, true, Color.White, "chatbottom");
                messageSprites2[i] = c;
                c.CurrentColour = Color.TransparentWhite;
                spriteManager.Add(c);

            }

            sendLine = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3f, 465f), 0.97f, true, Color.White, "chatbottom");
            spriteManager.Add(sendLine);
            sendLine.CurrentColour = Color.TransparentWhite;

            users = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3f, 322f), 0.97f, true, Color.Goldenrod, "chatbottom");
            spriteManager.Add(users);
            users.CurrentColour = Color.TransparentWhite;

            
            // Console backdrop at y=320. While its Transformations list is non-empty (the slide
            // animation), Update skips row rendering and auto-hide.
            chatBg = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0f, 320f), 0.91f, true, new Microsoft.Xna.Framework.Graphics.Color((byte)0, (byte)0, (byte)0, (byte)210),"chatbottom");
            chatBg.CurrentColour = Color.TransparentWhite;
            chatBg.UseVectorScale = true;
            chatBg.VectorScale = new Vector2(640, 160)*1.6f;
            spriteManager.Add(chatBg);

            // TagNumeric 12 marks expanded-panel sprites for Toggle. These buttons also carry tag
            // "chatbottom", which Toggle checks first, so they move with the console instead.
            Transformation displayModeHover = new Transformation(Color.White,Color.Pink,0,100);
            pSprite mode;
            mode =new pSprite(GameBase.content.Load<Texture2D>("overlay-hide"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600,465), 0.98f, true, Color.White, "chatbottom");
                mode.CurrentColour = Color.TransparentWhite;
                mode.HoverEffect = displayModeHover;
                mode.TagNumeric = 12;
                mode.CatchUniversal = true;
                mode.IsClickable = true;
                mode.OnClick += new EventHandler(hideBottom_OnClick);
                spriteManager.Add(mode);

            // The sprite reflects the current setting: white with the "2" texture when enabled,
            // grey with a pink hover when disabled. loginMode_OnClick applies the same mapping
            // after flipping the setting.
            displayModeHover = new Transformation(ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, ConfigManager.sAutoChatLogin ? Color.White : Color.Pink,0,100);
                mode = new pSprite(GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatLogin ? "overlay-loginmode2" : "overlay-loginmode"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(540, 465), 0.98f, true, ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, "chatbottom");
                mode.CurrentColour = Color.TransparentWhite;
                mode.HoverEffect = displayModeHover;
                mode.TagNumeric = 12;
                mode.CatchUniversal = true;
                mode.IsClickable = true;
                mode.OnClick += new EventHandler(loginMode_OnClick);
                spriteManager.Add(mode);

            displayModeHover = new Transformation(ConfigManager.sAutoChatHide ?  Color.White : Color.Gray, ConfigManager.sAutoChatHide ? Color.White : Color.Pink,0,100);
                mode = new pSprite(GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatHide ? "overlay-hidemode2" : "overlay-hidemode"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, 465), 0.98f, true, ConfigManager.sAutoChatHide ? Color.White : Color.Gray, "chatbottom");
                mode.CurrentColour = Color.TransparentWhite;
                mode.HoverEffect = displayModeHover;
                mode.TagNumeric = 12;
                mode.CatchUniversal = true;
                mode.IsClickable = true;
                mode.OnClick += new EventHandler(hideMode_OnClick);
                spriteManager.Add(mode);

            displayModeHover = new Transformation(Color.White, Color.Pink,0,100);


            // Every console sprite starts 80 px below its StartPosition. Toggle slides them up to
            // StartPosition on open and back down by 80 on close.
            foreach (pSprite s in spriteManager.GetTagged("chatbottom"))
                s.CurrentPosition = s.StartPosition + new Vector2(0f, 80);

            // Backdrop for the expanded user panel at depth 0.6, under the console and row
            // sprites.
            pSprite bg = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0f, 0f), 0.6f, true, new Microsoft.Xna.Framework.Graphics.Color((byte)0, (byte)0, (byte)0, (byte)210), "user");
            bg.CurrentColour = Color.TransparentWhite;
            spriteManager.Add(bg);
            bg.UseVectorScale = true;
            bg.TagNumeric = 12;
            bg.VectorScale = new Vector2(640, 320) * 1.6f;

            tickerText = new pSprite(GameBase.SmallFont, "Click a player name to spectate:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3f, 30f), 0.98f, true, Color.White, "user");
            tickerText.CurrentColour = Color.TransparentWhite;
            tickerText.TagNumeric = 12;
            spriteManager.Add(tickerText);
            
            // Closes only the expanded panel through ToggleFull and leaves the console open.
            pSprite hide = new pSprite(GameBase.content.Load<Texture2D>("overlay-hide"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(40f, 15f), 0.94f, true, Color.White, "user");
            hide.CurrentColour = Color.TransparentWhite;
            hide.HoverEffect = displayModeHover;
            hide.TagNumeric = 12;
            hide.CatchUniversal = true;
            hide.IsClickable = true;
            hide.OnClick += new EventHandler(hidePanel_OnClick);
            spriteManager.Add(hide);
            
            hide = new pSprite(GameBase.content.Load<Texture2D>("overlay-refresh"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(100f, 15), 0.94f, true, Color.White, "user");
            hide.HoverEffect = displayModeHover;
            hide.CurrentColour = Color.TransparentWhite;
            hide.TagNumeric = 12;
            hide.IsClickable = true;
            hide.CatchUniversal = true;
            hide.OnClick += new EventHandler(refresh_OnClick);
            spriteManager.Add(hide);

            // Sits on the same y=464 row as sendLine, which is why Toggle fades it out when the
            // console opens.
            tickerBg = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0f,464f), 0.7f, true, new Microsoft.Xna.Framework.Graphics.Color((byte)10, (byte)10, (byte)10, (byte)180), "ticker");
            tickerBg.CurrentColour = Color.TransparentWhite;
            tickerBg.HoverEffect = new Transformation();
            tickerBg.UseVectorScale = true;
            tickerBg.VectorScale = new Vector2(1024f,26f);
            spriteManager.Add(tickerBg);

            // tickerText is reassigned here. The earlier label sprite stays reachable only through
            // spriteManager under tag "user", and from this point tickerText refers to the ticker
            // line.
            tickerText = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game,
                new Vector2(3f, 464f), 0.98f, true, Color.White, "ticker");
            tickerText.CurrentColour = Color.TransparentWhite;
            spriteManager.Add(tickerText);

            // With auto-login on, fullyDisplayed starts true. Status messages and the ticker then
            // appear before the console is opened, and Toggle's first-open branch is skipped.
            if (ConfigManager.sAutoChatLogin) fullyDisplayed = true;

            //Try final connection
            if (!IsConnected && ConfigManager.sUsername != "")
                Connect();
        }

        /// <summary>
        /// Flips auto-hide and restyles the clicked sprite with the same colour/texture mapping the
        /// constructor used; Update reads the setting during play.
        /// </summary>
        void hideMode_OnClick(object sender, EventArgs e)
        {
            ConfigManager.sAutoChatHide = !ConfigManager.sAutoChatHide;
            ((pSprite)sender).HoverEffect = new Transformation(ConfigManager.sAutoChatHide ? Color.White : Color.Gray, ConfigManager.sAutoChatHide ? Color.White : Color.Pink, 0, 100);
            ((pSprite)sender).FadeColour(ConfigManager.sAutoChatHide ? Color.White : Color.Gray, 100);
            ((pSprite)sender).Texture = GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatHide ? "overlay-hidemode2" : "overlay-hidemode");
        }

        void loginMode_OnClick(object sender, EventArgs e)
        {
            ConfigManager.sAutoChatLogin = !ConfigManager.sAutoChatLogin;
            ((pSprite)sender).HoverEffect = new Transformation(ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, ConfigManager.sAutoChatLogin ? Color.White : Color.Pink, 0, 100);
            ((pSprite)sender).FadeColour(ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, 100);
            ((pSprite)sender).Texture = GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatLogin ? "overlay-loginmode2" : "overlay-loginmode");
        }

        void hideBottom_OnClick (object sender, EventArgs e)
        {
            Toggle();
        }

        /// <summary>
        /// Forces a stats reload (argument true) for every user whose IsOsu is true.
        /// </summary>
        void refresh_OnClick(object sender, EventArgs e)
        {
            foreach (User u in Names)
                if (u.IsOsu)
                    u.PullStats(true);
        }

        void hidePanel_OnClick(object sender, EventArgs e)
        {
            ToggleFull();
        }

        /// <summary>
        /// Reacts only to the first press of a key, not to its repeats. F8 toggles the console and
        /// F9 the expanded panel; both first prompt for a login when no username is set.
        /// </summary>
        internal static void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            if (!first)
                return;

            if (k == Keys.F8)
            {
                if (ConfigManager.sUsername.Length == 0) GameBase.ShowLoginEntry();
                // Checked again because the prompt may leave the name empty; in that case nothing
                // is toggled.
                if (ConfigManager.sUsername.Length == 0) return;
                
                Toggle();
            }

            if (k == Keys.F9)
            {
                if (ConfigManager.sUsername.Length == 0) GameBase.ShowLoginEntry();
                if (ConfigManager.sUsername.Length == 0) return;
                
                // Visible console: F9 only flips the panel. Hidden console: the panel is forced to
                // expanded before opening, so F9 from a hidden state always shows the full view.
                if (IsVisible)
                    ToggleFull();
                else
                {
                    if (!IsFullVisible)
                        ToggleFull();
                    Toggle();
                }
            }
        }

        /// <summary>
        /// The flag always flips, but fades run only while the console is visible. Otherwise Toggle
        /// applies the new state the next time it opens.
        /// </summary>
        public static void ToggleFull()
        {
            IsFullVisible = !IsFullVisible;
            if (IsVisible)
            {
                foreach (pSprite pSprite in UserSprites)
                {
                    if (IsFullVisible)
                        pSprite.FadeIn(300);
                    else
                        pSprite.FadeOut(300);
                }
                foreach (pSprite pSprite in spriteManager.GetTagged("user"))
                {
                    if (IsFullVisible)
                        pSprite.FadeIn(300);
                    else
                        pSprite.FadeOut(300);
                }
            }
        }

        /// <summary>
        /// Opening for the first time marks chat as displayed and joins channels if already
        /// connected. Opening while disconnected also starts a new connection attempt.
        /// </summary>
        public static void Toggle()
        {
            if (!fullyDisplayed && !IsVisible)
            {
                fullyDisplayed = true;
                if (IsConnected)
                    irc.JoinChannels();
            }

            if (!IsConnected && !IsVisible)
                Connect();
            if (!IsVisible)
            {
                // Console sprites fade and slide up. Sprites with TagNumeric 12 (panel and user
                // sprites) fade in only when the panel is expanded.
                foreach (pSprite pSprite in spriteManager.spriteList)
                    if ((string)pSprite.Tag == "chatbottom")
                    {
                        pSprite.FadeIn(300);
                        pSprite.MoveTo(pSprite.StartPosition, 400, EasingTypes.In);
                    }
                    else if (IsFullVisible && pSprite.TagNumeric == 12)
                        pSprite.FadeIn(300);
                // The ticker sits under the console's input row, so it is hidden quickly while the
                // console is open.
                tickerBg.FadeOut(20);
                tickerText.FadeOut(20);
            }
            else
            {
                foreach (pSprite pSprite in spriteManager.spriteList)
                    if ((string)pSprite.Tag == "chatbottom")
                    {
                        pSprite.FadeOut(300);
                        pSprite.MoveTo(pSprite.StartPosition + new Vector2(0, 80), 400, EasingTypes.In);
                    }
                    else if (IsFullVisible && pSprite.TagNumeric == 12)
                        pSprite.FadeOut(300);

                // Moves keyboard focus back to the game form, away from the chat text box.
                GameBase.Form.Focus();
            }
            // Flipped last so that every branch above tests the state from before the toggle.
            IsVisible = !IsVisible;
        }

        internal static void Connect()
        {
            if (ircThread != null && ircThread.IsBusy) return;

            // The "Connecting..." line is shown only once chat has been displayed, matching the
            // gating of other status lines.
            if (fullyDisplayed) messageBuffer.Add(new Message("Connecting...", "", Color.LightBlue));
            if (ircThread == null)
            {
                ircThread = new System.ComponentModel.BackgroundWorker();
                ircThread.DoWork += new DoWorkEventHandler(ircThread_DoWork);
            }
            ircThread.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread for the whole life of a connection.
        /// </summary>
        private static void ircThread_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                //Create new IRC (disconnected).
                irc = new IRC(IrcUsername);

                //Subscribe to all IRC events.
                irc.eventReceiving += new CommandReceived(IrcCommandReceived);
                irc.eventTopicSet += new TopicSet(IrcTopicSet);
                irc.eventTopicOwner += new TopicOwner(IrcTopicOwner);
                // Handlers that change Names, ReplayNames or messageBuffer are posted to the UI
                // thread, where Update reads those lists. Topic, server and command handlers run
                // directly on this thread.
                irc.eventNamesList += delegate(string c, string n) { GameBase.Form.BeginInvoke(new NamesList(IrcNamesList), c, n); };
                irc.eventServerMessage += new ServerMessage(IrcServerMessage);
                irc.eventJoin += delegate(string c, string u) { GameBase.Form.BeginInvoke(new Join(IrcJoin), c, u); };
                irc.eventPart += delegate(string c, string u) { GameBase.Form.BeginInvoke(new Part(IrcPart), c, u); };
                irc.eventNickChange += delegate(string o, string n) { GameBase.Form.BeginInvoke(new NickChange(IrcNickChange), o, n); };
                irc.eventKick += delegate(string c, string k, string u, string m) { GameBase.Form.BeginInvoke(new Kick(IrcKick), c, k, u, m); };
                irc.eventQuit += delegate(string u, string m) { GameBase.Form.BeginInvoke(new Quit(IrcQuit), u, m); };
                irc.eventMessage += delegate(string c, string u, string m) { GameBase.Form.BeginInvoke(new osu.Online.Message(irc_eventMessage), c, u, m); };

                // Marked connected before the socket call, so sends attempted during connection
                // setup are not blocked by the flag.
                IsConnected = true;

                // Stays in this call while the connection lasts; the lines after it treat its
                // return as a lost connection.
                irc.Connect("irc.example", 6667); //use this to connect to server-side
                Console.WriteLine("Lost connection.. Close and re-open to reconnect.");
                // BeginInvoke needs a window handle, so Disconnected is posted only when the form
                // has one, for example not during shutdown.
                if (GameBase.Form.IsHandleCreated) GameBase.Form.BeginInvoke(new Action(Disconnected));
            }
            catch (Exception x)
            {
                Console.WriteLine("IRC Exception - " + (x == null ? null : x.ToString()));
                if (GameBase.Form.IsHandleCreated) GameBase.Form.BeginInvoke(new Action(Disconnected));
            }
        }

        /// <summary>
        /// Handles lines from the three known channels. SendMessage also calls it with the
        /// configured username to echo the player's own lines, and other channels are ignored.
        /// </summary>
        internal static void irc_eventMessage(string channel, string Username, string message)
        {
            if (channel == ChannelOsu)
            {
                // Senders whose nick contains the suffix get an orange first line; a self match
                // takes priority and gives white.
                bool OsuStaff = Username.Contains("-osu");
                // Compares against the plain configured username, which is what the local echo
                // from SendMessage passes.
                bool self = Username.Replace("-osu", "") == ConfigManager.sUsername;

                // Locally typed "/me" lines are turned into an action line. The whole text goes
                // into the name field, so the content is empty.
                if (message.StartsWith("/me "))
                {
                    Username = '*' + Username.Replace("-osu", "") + ' ' + message.Replace("/me ", "");
                    message = "";
                }
                else if (message.StartsWith("/quit"))
                {
                    fullyDisplayed = false;
                    if (IsVisible) Toggle();
                    Username = "Disconnected from server.";
                    message = "";
                }
                else if (message.Contains("\u0001ACTION "))
                {
                    Username = '*' + Username.Replace("-osu", "") + ' ' + message.Replace("\u0001ACTION ", "").Replace("\u0001", "");
                    message = "";
                }
                else if (message.Contains("\u0001") || message.StartsWith("/")) return;
                else
                    Username = '<' + Username.Replace("-osu", "") + '>';

                bool first = true;
                while (true)
                {
                    // Lines over 80 characters break at the last space in the first 70. If that
                    // break falls before 40, including -1 when there is no space, a hard
                    // 80-character cut is used. Example: with a space at 65 in a 100-character
                    // line, the first chunk has 65 characters and the rest is 35. A 120-character
                    // line without spaces splits into 80 and 40.
                    int length = message.Length > 80 ? message.Remove(70).LastIndexOf(' ') : message.Length;
                    if (length < 40)
                        length = 80;

                    // Only the first chunk gets a visible colour. Continuation chunks are
                    // TransparentWhite, and Update blanks their name so they show only content
                    // under the first line.
                    Color colour = first ?
                        (self ?
                            Color.White :
                            (OsuStaff ?
                                Color.Orange :
                                Color.LightGray)) :
                        Color.TransparentWhite;

                    if (message.Length > length)
                    {
                        messageBuffer.Add(new Message(Username, message.Remove(length), colour));
                        message = message.Remove(0, length);
                    }
                    else
                    {
                        messageBuffer.Add(new Message(Username, message, colour));
                        break;
                    }

                    first = false;
                }
            }
            else if (channel == ChannelWatch) //generic replay stream watching channel.
            {
                // Format is CHK+checksum+time+combo+scoreData, as built by SendSpectateSync; a
                // missing field or non-integer throws into the catch below.
                if (message.StartsWith("CHK")) //playback sync, verify that we are watching the right beatmap
                {
                    try
                    {
                        string[] split = message.Split('+');
                        Beatmap b = BeatmapManager.GetBeatmapByChecksum(split[1]);

                        int time = int.Parse(split[2]);
                        int combo = int.Parse(split[3]);
                        string scoreData = split[4];

                        // A periodic sync (time > 0) for the beatmap already streaming is ignored.
                        // Only a time-0 sync or a beatmap change (re)starts playback.
                        if (time > 0 && b == osu.Gameplay_Elements.BeatmapManager.Current && GameBase.ReplayStreaming)
                            return;

                        if (b != null)
                        {
                            messageBuffer.Add(new Message(string.Format("Tuning into {0} playing {1}", watchTarget, b.DisplayTitle), "", Color.Yellow));
                            // The "/me is watching" notice is sent only once per target, even if
                            // that target starts several songs.
                            if (watchTarget != lastWatchTarget)
                            {
                                SendMessage("/me is watching " + UserToActual(watchTarget), false);
                                lastWatchTarget = watchTarget;
                            }
                            watching = true;

                            //game type switching and setup
                            BeatmapManager.Current = b;
                            GameBase.ReplayMode = true;
                            GameBase.ReplayToEnd = false;
                            GameBase.ReplayStreaming = true;
                            GameBase.ReplayScore = new Score(scoreData);
                            GameBase.ReplayStreamingStart = time;
                            GameBase.ReplayCombo = combo;

                            //make sure we have a place to store our info
                            if (ScoreManager.scoreList == null)
                                ScoreManager.InitializeScoreManager();

                            // Switching to Play with the replay flags set above starts playback of
                            // the streamed score.
                            GameBase.Instance.ChangeMode(GameStates.Play, true);

                            //dummy frame to make things behave (fill in gap between first and sync frame
                            GameBase.ReplayScore.replay.Add(new ReplayFrame(
                                0, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));
                            GameBase.ReplayScore.replay.Add(new ReplayFrame(
                                GameBase.ReplayStreamingStart, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));

                            // Collapses the expanded panel so the replay is not covered.
                            if (IsFullVisible)
                                ToggleFull();
                        }
                        else
                        {
                            // Without the beatmap, a running stream is allowed to play to its end,
                            // and watching is cleared so later data lines are not applied.
                            if (GameBase.ReplayStreaming)
                            {
                                watching = false;
                                GameBase.ReplayToEnd = true;
                            }
                            messageBuffer.Add(new Message("Can't tune into current song - you don't have the beatmap!", "", Color.Red));
                        }
                    }
                    catch (Exception)
                    {
                        // Any parse or setup failure ends spectating through SetWatching(""),
                        // which shows its disabled notice and returns to the menu if streaming.
                        messageBuffer.Add(new Message("Watching this player failed - likely version mismatch.", "", Color.Red));
                        SetWatching("");
                    }
                }
                else if (message.StartsWith("SKIP") && GameBase.ReplayStreaming)
                {
                    osu.Game_Modes.Player.DoSkip();
                }
                else if (message.StartsWith("END") && GameBase.ReplayStreaming)
                {
                    GameBase.ReplayToEnd = true;
                }
                else if (watching) //uploading replay data
                {
                    GameBase.ReplayScore.ReadReplayData(message);
                }
                else if (!waiting && !message.StartsWith("NO"))
                {
                    waiting = true;
                    messageBuffer.Add(new Message("Please wait while your stream is synchronised...", "", Color.Orange));
                }
                else if (!watching && message.StartsWith("NO"))
                {
                    messageBuffer.Add(new Message("The target player is currently not playing.", "", Color.Orange));
                }
            }
            else if (channel == ChannelGlobal)
            {
                // Only nicks ending in "Announcer" can raise an announcement; literal "\n"
                // sequences in the text become real line breaks.
                if (message.StartsWith("ANNOUNCE") && Username.EndsWith("Announcer"))
                {
                    GameBase.ShowMessage(message.Replace("ANNOUNCE ", "").Replace("\\n", "\n"), Color.Goldenrod, 10000);
                }
                else if (message.StartsWith("CHK"))
                {
                    try
                    {
                        string[] split = message.Split('+');
                        Beatmap b = BeatmapManager.GetBeatmapByChecksum(split[1]);

                        User user = Names.Find(delegate(User u) { return u.Name == Username; });

                        if (user != null && user.Sprites.Count > 0)
                        {
                            if (b == null)
                            {
                                user.Sprites[0].StartColour = new Color((byte)30, (byte)30, (byte)30, (byte)255);
                                user.Sprites[0].HoverEffect = new Transformation(user.Sprites[0].StartColour, Color.Red, 0, 100);
                            }
                            else
                            {
                                user.Sprites[0].StartColour = Color.Black;
                                user.Sprites[0].HoverEffect = new Transformation(Color.Black, Color.LimeGreen, 0, 100);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        private static void IrcCommandReceived(string IrcCommand)
        {
        }

        private static void IrcTopicSet(string IrcChan, string IrcTopic)
        {
            Console.WriteLine(string.Format("Topic of {0} is: {1}", IrcChan, IrcTopic));
        }

        private static void IrcTopicOwner(string IrcChan, string IrcUser, string TopicDate)
        {
            Console.WriteLine(string.Format("Topic of {0} set by {1} on {2} (unixtime)", IrcChan, IrcUser, TopicDate));
        }

        /// <summary>
        /// ChannelOsu replies are merged into Names without adding names already present, so
        /// several reply batches accumulate. ChannelReplay replies rebuild ReplayNames from
        /// scratch.
        /// </summary>
        private static void IrcNamesList(string channel, string UserNames)
        {
            if (channel == ChannelOsu)
            {
                Console.WriteLine(string.Format("Names List: {0}", UserNames));

                foreach (string s in UserNames.Split(' '))
                {
                    User u = new User(s);
                    if (!Names.Contains(u))
                        Names.Add(u);
                }
                Names.Sort();
                NamesUpdate = true;
            }
            else if (channel == ChannelReplay)
            {
                ReplayNames.Clear();
                foreach (string s in UserNames.Split(' '))
                {
                    // The player's own nick is skipped so that ReplayNames counts only viewers.
                    if (UserToActual(s) == ConfigManager.sUsername)
                        continue;

                    ReplayNames.Add(s);
                }
            }
        }

        private static void IrcServerMessage(string ServerMessage)
        {
        }

        private static void IrcJoin(string IrcChan, string IrcUser)
        {
            if (IrcChan == ChannelOsu)
            {
                Names.Add(new User(IrcUser));
                Names.Sort();
                NamesUpdate = true;

                // The player's own join shows the welcome help, while other joins show a join
                // notice with the display name.
                if (IrcUser == irc.IrcNick)
                {
                    messageBuffer.Add(new Message("Welcome to osu in-game chat!", "", Color.LightBlue));
                    messageBuffer.Add(new Message("Use PgUp/PgDown to scroll. F8 to toggle chat, F9 to toggle expanded mode.", "", Color.LightBlue));
                }
                else
                {
                    messageBuffer.Add(new Message(string.Format("{0} has joined the chat.", UserToActual(IrcUser), IrcChan), "", Color.LimeGreen));
                }
            }
            else if (IrcChan == ChannelReplay)
            {
                // Each new viewer either triggers a sync on the next frame via Player.queueSync,
                // so they receive a CHK, or is told "NO" straight away.
                ReplayNames.Add(IrcUser);
                if (StreamMyReplay)
                    Player.queueSync = true; //player is playing or beginning to play
                else
                    SendMessageRaw(ChannelReplay, "NO"); //player is on menu or in edit mode!
            }
        }

        private static void IrcPart(string IrcChan, string IrcUser)
        {
            if (IrcChan == ChannelOsu)
            {
                Names.Remove(new User(IrcUser));
                Names.Sort();
                NamesUpdate = true;

                messageBuffer.Add(new Message(string.Format("{0} has left the chat.", UserToActual(IrcUser), IrcChan), "", Color.OrangeRed));
            }
            else if (IrcChan == ChannelReplay)
            {
                ReplayNames.Remove(IrcUser);
            }
        }

        internal static string UserToActual(string user)
        {
            return user.Replace("-osu", "").Replace('_', ' ').Trim(new char[] { '|', '@' });
        }

        /// <summary>
        /// Inverse of UserToActual for plain names: "Some Name" becomes "Some_Name" plus the
        /// suffix. Unlike IrcUsername, it does no character filtering.
        /// </summary>
        internal static string UserToIrc(string user)
        {
            return user.Replace(' ', '_') + "-osu";
        }

        /// <summary>
        /// Renames the matching Names entry in place; unknown nicks are ignored.
        /// </summary>
        private static void IrcNickChange(string UserOldNick, string UserNewNick)
        {
            User u = Names.Find(delegate(User t) { return t.Name == UserOldNick; });
            if (u == null) return;

            u.Name = UserNewNick;
            NamesUpdate = true;
            Console.WriteLine(string.Format("{0} changes nick to {1}", UserOldNick, UserNewNick));
        }

        private static void IrcKick(string IrcChannel, string UserKicker, string UserKicked, string KickMessage)
        {
            Console.WriteLine(string.Format("{0} kicks {1} out {2} ({3})", UserKicker, UserKicked, IrcChannel, KickMessage));
            Names.Remove(new User(UserKicked));
            Names.Sort();
            NamesUpdate = true;
        }

        /// <summary>
        /// QUIT carries no channel, so it is acted on only for nicks present in Names, and it also
        /// drops the nick from ReplayNames.
        /// </summary>
        private static void IrcQuit(string UserQuit, string QuitMessage)
        {
            if (Names.Contains(new User(UserQuit)))
            {
                Names.Remove(new User(UserQuit));
                if (ReplayNames.Contains(UserQuit)) ReplayNames.Remove(UserQuit);
                Names.Sort();
                NamesUpdate = true;
                Console.WriteLine(string.Format("{0} has quit IRC ({1})", UserQuit, QuitMessage));
                messageBuffer.Add(new Message(string.Format("{0} has left the chat.", UserQuit.Replace("-osu", "")), "", Color.OrangeRed));
            }
        }

        /// <summary>
        /// Moves six lines toward the newest, clamped between 0 and Count-7. Example: with 50
        /// messages at displayWindow 10, PageDown gives 4 and PageUp gives min(43, 16) = 16.
        /// </summary>
        internal static void PageDown()
        {
            lastMessage = null;
            displayWindow = Math.Min(messageBuffer.Count - 7, Math.Max(0, displayWindow - 6));
        }

        internal static void PageUp()
        {
            lastMessage = null;
            displayWindow = Math.Min(messageBuffer.Count - 7, Math.Max(0, displayWindow + 6));
        }

        internal static TextInput ti;

        public override void Update(GameTime gameTime)
        {
            // Keeps at most 120 messages by dropping the oldest first.
            while (messageBuffer.Count > 120)
                messageBuffer.RemoveAt(0);

            int len = messageBuffer.Count;

            // The system cursor is shown only while the expanded panel is open, and never in the
            // editor or during a replay.
            if (GameBase.GameState != GameStates.Edit && !GameBase.ReplayMode)
                GameBase.WindowsMouse(IsFullVisible && IsVisible);

            if (NamesUpdate)
            {
                users.Text = "Online Users: ";
                // A copy is iterated so that the rebuild works on a fixed snapshot of Names.
                User[] u = new User[Names.Count];
                Names.CopyTo(u);

                foreach (pSprite p in UserSprites)
                    spriteManager.spriteList.Remove(p);

                UserSprites.Clear();

                int j = 0;
                foreach (User n in u)
                {
                    if (n.IsOsu)
                    {
                        // j grows by 200 per shown user, giving three columns at x = 20, 220 and
                        // 420 with rows 52 px apart. Example: the fourth user has j = 600 and
                        // lands at (20, 112).
                        if (n.PopulateSprites(new Vector2(j % 600 + 20, j / 600 * 52 + 60), IsFullVisible && IsVisible))
                        {
                            // The first sprite becomes a spectate button; bg_OnClick reads the
                            // watch nick from its Tag.
                            n.Sprites[0].HoverEffect = new Transformation(Color.Black, Color.LimeGreen, 0, 100);
                            n.Sprites[0].IsClickable = true;
                            n.Sprites[0].CatchUniversal = true;
                            n.Sprites[0].OnClick += new EventHandler(bg_OnClick);
                        }

                        // TagNumeric 12 lets Toggle fade these sprites with the expanded panel.
                        foreach (pSprite p in n.Sprites)
                            p.TagNumeric = 12;

                        UserSprites.AddRange(n.Sprites);
                        j += 200;
                    }

                    string oldUsers = users.Text;
                    users.Text += n.Name.Replace("-osu", "") + ", ";
                    // When the measured width, scaled by 0.625 as for the message rows, passes
                    // 640, the name moves to a new line.
                    if (users.MeasureText().X * 0.625f > 640f)
                        users.Text = oldUsers + '\n' + n.Name.Replace("-osu", "") + ", ";
                }
                // Removes the trailing ", " left after the last name.
                users.Text = users.Text.Trim(new char[] { ' ' }).Trim(new char[] { ',' });

                NamesUpdate = false;
                spriteManager.Add(UserSprites.ToArray());
            }

            // Stats are pulled lazily, and only while the expanded panel is actually on screen.
            if (IsVisible && IsFullVisible)
            {
                for (int i = 0; i < Names.Count; i++)
                {
                    User u = Names[i];
                    if (u.IsOsu && !u.StatsLoaded)
                        u.PullStats(false);
                }
            }

            if (IsVisible && !ti.TextBox.Focused && GameBase.ActualIsActive)
                ti.Focus();

            string sendText = ti.TextBox.Text;

            // During play, trailing "zx", "zz", "xx", "xz" or double spaces are cut one character
            // at a time until none remain. Example: "hizzx" becomes "hizz", then "hiz", then
            // stops.
            if (sendText != "" && Player.Playing && IsVisible)
            {
                int prevLength;
                do
                {
                    prevLength = sendText.Length;
                    if (sendText.EndsWith("zx", StringComparison.InvariantCultureIgnoreCase) ||
                     sendText.EndsWith("zz", StringComparison.InvariantCultureIgnoreCase) ||
                     sendText.EndsWith("xx", StringComparison.InvariantCultureIgnoreCase) ||
                     sendText.EndsWith("xz", StringComparison.InvariantCultureIgnoreCase) ||
                     sendText.EndsWith("  ", StringComparison.InvariantCultureIgnoreCase))
                        sendText = sendText.Remove(sendText.Length - 1);
                }
                while (sendText.Length != prevLength);

                ti.TextBox.Text = sendText;
                ti.TextBox.SelectionStart = ti.TextBox.Text.Length;
            }

            // The caret is drawn as '|' at the selection start, and selected text is shown in
            // brackets.
            sendText = sendText.Insert(ti.TextBox.SelectionStart, "|");
            if (ti.TextBox.SelectedText != "")
                sendText = sendText.Replace(ti.TextBox.SelectedText, '[' + ti.TextBox.SelectedText + ']');

            // Only the last 80 characters fit on the input line.
            if (IsVisible)
                sendLine.Text = '>' + (sendText.Length > 80 ? sendText.Remove(0, sendText.Length - 80) : sendText);

            // While the console slide is still animating, message rendering, auto-hide and
            // base.Update wait for a later frame.
            if (chatBg.Transformations.Count > 0) return;

            if (len > 0 && lastMessage != messageBuffer[len - 1])
            {
                lastMessage = messageBuffer[len - 1];

                tickerText.Text = lastMessage.Name + ' ' + lastMessage.Content;
                // The ticker flashes only when the console is closed and chat is connected and
                // displayed. It fades in 200 in the editor and in 8000 elsewhere.
                if (!IsVisible && IsConnected && fullyDisplayed)
                {
                    tickerText.StartColour = lastMessage.Colour;
                    tickerBg.FadeOutFromOne(GameBase.GameState == GameStates.Edit ? 200 : 8000);
                    tickerText.FadeOutFromOne(GameBase.GameState == GameStates.Edit ? 200 : 8000);
                }

                // Rows show messages from len - 8 - displayWindow upward. Example: 50 messages at
                // displayWindow 0 show indices 42 to 49, and at 6 show 36 to 43. Rows outside the
                // buffer keep their old text.
                int i = len - messageSprites.Length - displayWindow;
                int j = 0;
                for (int k = i; k < i + messageSprites.Length; k++)
                {
                    if (k < 0 || k >= len)
                    {
                        j++;
                        continue;
                    }

                    messageSprites[j].Text = messageBuffer[k].Name;
                    messageSprites[j].StartColour = messageBuffer[k].Colour;
                    messageSprites2[j].Text = messageBuffer[k].Content;

                    // The content sprite starts 3 px after the scaled name width, at least 50 px
                    // from the name's position.
                    Vector2 actualPosition = new Vector2(Math.Max(50,messageSprites[j].MeasureText().X*0.625f + 3f), 0);
                    messageSprites2[j].CurrentPosition = messageSprites[j].CurrentPosition + actualPosition;
                    messageSprites2[j].StartPosition = messageSprites[j].StartPosition + actualPosition;

                    // An alpha of zero marks a wrapped continuation chunk, so its name is hidden.
                    if (messageBuffer[k].Colour.A == 0) messageSprites[j].Text = "";

                    j++;
                }                
            }

            // Auto-hide closes the console when play starts. It reopens the console after play
            // only if it was the one that closed it.
            if (GameBase.GameState == GameStates.Play && ConfigManager.sAutoChatHide && !GameBase.ReplayMode)
            {
                if (Player.Playing && IsVisible)
                {
                    ForceHide = true;
                    Toggle();
                }
                else if (!Player.Playing && !IsVisible && ForceHide)
                {
                    ForceHide = false;
                    Toggle();
                }
            }
            
            base.Update(gameTime);
        }

        void bg_OnClick(object sender, EventArgs e)
        {
            // The sprite Tag is passed as a raw IRC nick, so no UserToIrc conversion is applied.
            SetWatchingRaw((string)((pSprite)sender).Tag);
        }

        public static void SendMessageRaw(string chan, string msg)
        {
            // Lines are dropped silently while disconnected.
            if (IsConnected)
                irc.SendMessage(chan, msg);
        }
        
        static string lastWatchTarget;

        public static void SendMessage(string m, bool history)
        {
            if (history)
            {
                // Drops the history entries above historyCurrent, then puts the new line at index
                // 0 and resets browsing to the newest entry.
                if (sendBuffer.Count > 0)
                    sendBuffer.RemoveRange(0, historyCurrent);
                
                historyCurrent = 0;
                sendBuffer.Insert(historyCurrent, m);
            }

            if (!IsConnected)
            {
                messageBuffer.Add(new Message("You are not connected.", "", Color.Red));
                return;
            }
            // With no argument, "/watch" stops spectating; otherwise the rest of the line, with
            // spaces as underscores, becomes the target. The command is still sent to ChannelOsu
            // afterwards.
            if (m.StartsWith("/watch"))
            {
                try 
                {
                    if (m.IndexOf(' ') < 0)
                        SetWatching("");
                    else
                        SetWatching(m.Remove(0, m.IndexOf(' ') + 1).Replace(' ', '_'));

                }
                catch (Exception) { }
            }

            try
            {
                irc.SendMessage(ChannelOsu, m);
                // Any exception while sending or echoing is treated as a lost connection.
                irc_eventMessage(ChannelOsu, ConfigManager.sUsername, m); //fake a returning message to update chat (contains everything required).
            }
            catch (Exception) { Disconnected(); }
        }

        internal static void SetWatching(string s)
        {
            // "" and "none" pass through unchanged so that SetWatchingRaw can treat them as stop
            // requests; any other name is converted to an IRC nick.
            SetWatchingRaw(s == "" || s == "none" ? s : UserToIrc(s));
        }
        
        static bool watching = false;

        internal static void SetWatchingRaw(string target)
        {
            // Stopping when nothing is watched does nothing.
            if (watchTarget == "" && target == "")
                return;

            string watchTargetActual = target;

            if (watchTarget == watchTargetActual && GameBase.ReplayStreaming)
            {
                messageBuffer.Add(new Message("Already watching " + target + '!', "", Color.Red));
                return;
            }

            // The old watch channel is parted while watchTarget still holds the previous nick,
            // because ChannelWatch is derived from it.
            if (watchTarget != "")
                irc.Part(ChannelWatch);

            watching = false;
            waiting = false;

            // Stopping, "none" or targeting oneself disables spectating, and the game returns to
            // the menu if a stream was playing.
            if (target == "" || target == "none" || watchTargetActual == UserToIrc(ConfigManager.sUsername))
            {
                messageBuffer.Add(new Message("Spectator mode disabled", "", Color.Yellow));
                watchTarget = "";
                if (GameBase.ReplayStreaming)
                {
                    GameBase.Instance.ChangeMode(GameStates.Menu);
                    GameBase.ReplayMode = false;
                    GameBase.ReplayStreaming = false;
                }

                return;
            }

            // Only players currently in Names can be watched.
            if (!Names.Contains(new User(watchTargetActual)))
            {
                messageBuffer.Add(new Message("Player is not currently online!", "", Color.Red));
                return;
            }

            watchTarget = watchTargetActual;
            irc.Join(ChannelWatch);
            messageBuffer.Add(new Message("Now watching [" + UserToActual(target) + ']', "", Color.Yellow));

            // Leaves any current play so that the next CHK from the target can start the stream
            // cleanly.
            if (GameBase.GameState == GameStates.Play)
                GameBase.Instance.ChangeMode(GameStates.Menu);

            GameBase.ReplayMode = false;
            GameBase.ReplayStreaming = false;
        }

        /// <summary>
        /// The error notice appears at most once per connection, because IsConnected is cleared
        /// here. Clearing Names empties the user list on the next Update.
        /// </summary>
        private static void Disconnected()
        {
            if (IsConnected)
            {
                if (fullyDisplayed) messageBuffer.Add(new Message("A connection error occurred.  Close and open the chat console to reconnect.", "", Color.LimeGreen));
                IsConnected = false;
            }
            Names.Clear();
            NamesUpdate = true;
        }

        static string nowPlayingLast;
        /// <summary>
        /// Builds a title with mod tags, for example "Title +Hidden +HardRock". It sends "/me is
        /// playing ..." only when connected and when the text differs from the last one sent.
        /// </summary>
        public static void SendNowPlaying()
        {
            string s = BeatmapManager.Current.DisplayTitle;
            if (ModManager.ModEasyMode)
                s += " -Easy";
            if (ModManager.ModNoFail)
                s += " -NoFail";
            if (ModManager.ModHidden)
                s += " +Hidden";
            if (ModManager.ModSuddenDeath)
                s += " +SuddenDeath";
            if (ModManager.ModHardRock)
                s += " +HardRock";
            if (ModManager.ModDoubleTime)
                s += " +DoubleTime";

            if (!IsConnected || nowPlayingLast == s) return;

            nowPlayingLast = s;
            SendMessage("/me is playing " + nowPlayingLast, false);
        }

        static bool waiting = false;
        

        public static void SendSpectateSkip()
        {
            // The skip is forwarded only while this player's stream has viewers and a game is
            // running.
            if (!StreamMyReplay) return;
            SendMessageRaw(ChannelReplay, "SKIP");
        }

        public static void SendSpectateSync()
        {
            // Parsed by irc_eventMessage as CHK+checksum+time+combo+scoreData.
            string message = string.Format("CHK+{0}+{1}+{2}+{3}",
                BeatmapManager.Current.BeatmapChecksum,
                Player.StreamSyncPoint,
                Player.hitCombo,
                Player.currentScore.syncFormatted);

            // A sync at point 0, meaning the start of a song, also goes to ChannelGlobal so other
            // clients can colour this player by beatmap availability.
            if (Player.StreamSyncPoint == 0)
                SendMessageRaw(ChannelGlobal, message );

            if (!StreamMyReplay) return;
            SendMessageRaw(ChannelReplay, message );
        }

        public static void SendSpectateEnd(Player player)
        {
            if (!StreamMyReplay) return;
            // Pending replay data is purged before "END"; receivers check only the "END" prefix.
            player.PurgeReplayData();
            SendMessageRaw(ChannelReplay, "END " + BeatmapManager.Current.BeatmapChecksum + " 0"); //final time is not used.
        }

        /// <summary>
        /// Index of the history entry being browsed, where 0 is the newest.
        /// </summary>
        static int historyCurrent = 0;
        /// <summary>
        /// Steps one entry back in history and saves an edited current line in place first.
        /// Example: history [b, a] with empty text gives b on the first call and a on the second.
        /// </summary>
        public static void SendHistoryPrev()
        {
            if (sendBuffer.Count == 0) return;

            if (ti.TextBox.Text != "")
            {
                if (historyCurrent == 0 && ti.TextBox.Text != sendBuffer[historyCurrent])
                {
                    sendBuffer.Insert(historyCurrent, ti.TextBox.Text);
                    historyCurrent++;
                }
                else
                    sendBuffer[historyCurrent] = ti.TextBox.Text;
            }
            else
                historyCurrent = Math.Max(-1, historyCurrent - 1);

            // Clamped so that browsing stops at the oldest entry.
            historyCurrent = Math.Max(0, Math.Min(sendBuffer.Count - 1, historyCurrent + 1));

            if (historyCurrent >= sendBuffer.Count) return;
            if (sendBuffer[historyCurrent] != ti.TextBox.Text)
                ti.TextBox.Text = sendBuffer[historyCurrent];

            ti.TextBox.SelectionStart = ti.TextBox.Text.Length + 1;
            ti.TextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Steps toward the newest entry after saving any typed text. At index 0 it clears the box
        /// instead.
        /// </summary>
        public static void SendHistoryNext()
        {
            if (ti.TextBox.Text != "")
            {
                if (historyCurrent == 0 && (sendBuffer.Count == 0 || ti.TextBox.Text != sendBuffer[historyCurrent]))
                    sendBuffer.Insert(historyCurrent, ti.TextBox.Text);
                else
                    sendBuffer[historyCurrent] = ti.TextBox.Text;
            }

            if (historyCurrent == 0)
            {
                ti.TextBox.Text = "";
                return;
            }

            historyCurrent = Math.Max(0, historyCurrent - 1);

            if (historyCurrent >= sendBuffer.Count) return;

            if (sendBuffer[historyCurrent] != ti.TextBox.Text)
                ti.TextBox.Text = sendBuffer[historyCurrent];
            
            ti.TextBox.SelectionStart = ti.TextBox.Text.Length + 1;
            ti.TextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Only clears the flag, which makes SendMessageRaw drop lines and SendMessage report "not
        /// connected". The IRC object and worker are left as they are.
        /// </summary>
        public static void Disconnect()
        {
            IsConnected = false;
        }
    }
}
