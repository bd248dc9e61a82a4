/*
 * Runs an in-game chat overlay on an IRC connection and reuses that connection to stream and watch
 * live gameplay replays. A BackgroundWorker opens the IRC session and forwards most events through
 * GameBase.Form.BeginInvoke, so list and sprite changes happen on the UI thread. irc_eventMessage
 * then either formats chat lines into messageBuffer or, on a spectated player's channel, drives
 * replay playback from CHK, SKIP, END and raw frame messages. Each frame, Update trims the buffer,
 * rebuilds the user panel when NamesUpdate is set, and copies the newest lines into two fixed
 * columns of row sprites. The shared state is static while the sprite arrays belong to the
 * instance, so the constructor must run before Toggle, ToggleFull or Update touch those sprites.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using osu.Configuration;
using osu.Graphics.Sprites;
using osu.Input;
using osu.GameplayElements;
using osu.GameplayElements.Beatmaps;
using osu.GameplayElements.Scoring;
using osu.GameModes;
using System.ComponentModel;
using Microsoft.Xna.Framework.Input;


namespace osu.Online
{
    /// <summary>
    /// Game component whose static members are called from key handlers, the player and the sync
    /// senders, while its instance Update renders the chat every frame.
    /// </summary>
    class ChatEngine : DrawableGameComponent
    {

        /// <summary>
        /// Set when chat is first opened or auto login is on; it gates status messages, the first
        /// channel join in Toggle, the ticker flash and now-playing announcements. A /quit line
        /// clears it.
        /// </summary>
        internal static bool fullyDisplayed = false;
        pSprite chatBg;
        /// <summary>
        /// Replaced with a new IRC object each time the worker runs.
        /// </summary>
        internal static IRC irc;
        /// <summary>
        /// Created once by Connect and reused for every later connection attempt.
        /// </summary>
        internal static BackgroundWorker ircThread;
        /// <summary>
        /// Set true on the worker thread before irc.Connect is called, and set false by
        /// Disconnected or Disconnect; every send checks it first.
        /// </summary>
        internal static bool IsConnected = false;
        /// <summary>
        /// IsFullVisible is the expanded user panel and IsVisible is the bottom chat strip; panel
        /// sprites are faded in only while both are true.
        /// </summary>
        internal static bool IsFullVisible = false;
        internal static bool IsVisible = false;
        /// <summary>
        /// Newest buffer entry that Update last drew. Rows are redrawn only when this differs from
        /// the newest entry, so PageUp and PageDown null it to force a redraw.
        /// </summary>
        private static Message lastMessage = null;
        /// <summary>
        /// Target last announced with a "/me is watching" line, so a later resync to the same
        /// player does not announce again.
        /// </summary>
        private static string lastWatchTarget;
        /// <summary>
        /// Chat lines, oldest first, trimmed to 120 entries by Update. Entries with a fully
        /// transparent colour are wrapped continuation lines whose name column is blanked.
        /// </summary>
        internal static List<Message> messageBuffer = new List<Message>();
        /// <summary>
        /// Users in the main channel, kept sorted. Contains and Remove are called with a fresh User
        /// built from a nick, so they rely on User's equality rather than on reference identity.
        /// </summary>
        private static List<User> Names = new List<User>();
        /// <summary>
        /// Nicks currently in this client's own replay channel, excluding this client; a non-empty
        /// list is one of the StreamMyReplay conditions.
        /// </summary>
        internal static List<String> ReplayNames = new List<string>();
        /// <summary>
        /// Sent-message history with the newest entry at index 0; historyCurrent indexes into it
        /// while browsing.
        /// </summary>
        internal static List<string> sendBuffer = new List<string>();
        /// <summary>
        /// Used as a scratch variable while the constructor builds the message rows; after that it
        /// holds the input line sprite.
        /// </summary>
        internal static pSprite sendLine;
        internal static SpriteManager spriteManager = GameBase.spriteManagerOverlay;
        internal static TextInput ti;
        static pSprite tickerBg;
        static pSprite tickerText;
        /// <summary>
        /// waiting makes the "please wait" notice appear once per watch; watching means incoming
        /// lines on the watch channel are replay frames.
        /// </summary>
        static bool waiting = false;
        private static bool watching = false;
        /// <summary>
        /// IRC nick of the player being spectated, or "" when not spectating.
        /// </summary>
        internal static string watchTarget = "";

        /// <summary>
        /// Name column (messageSprites) and content column (messageSprites2) of the eight visible
        /// chat rows.
        /// </summary>
        pSprite[] messageSprites;
        pSprite[] messageSprites2;

        pSprite users;

        /// <summary>
        /// Set by every names-list change and consumed by Update, which rebuilds the user panel and
        /// the users text.
        /// </summary>
        static bool NamesUpdate;

        /// <summary>
        /// Own replay channel: "#", the username with spaces turned to underscores, then a fixed
        /// suffix. For "A B" it starts "#A_B".
        /// </summary>
        internal static string ChannelReplay { get { return "#" + ConfigManager.sUsername.Replace(' ', '_') + "-osu-r"; } }
        /// <summary>
        /// Channel of the spectated player. watchTarget is already a nick, so only "#" and "-r" are
        /// added; it equals that player's ChannelReplay only when IrcUsername kept their username
        /// intact apart from spaces.
        /// </summary>
        internal static string ChannelWatch { get { return "#" + watchTarget + "-r"; } }
        /// <summary>
        /// Builds the nick by keeping only the characters listed in ids, prefixing "u" when the
        /// result is empty or starts with a digit, turning spaces into underscores and appending a
        /// suffix. "John Doe!" gives "John_Doe" plus suffix; "123" gives "u123" plus suffix; an
        /// empty name gives "u" plus suffix.
        /// </summary>
        internal static string IrcUsername
        {
            get
            {
                string s = ConfigManager.sUsername;
                string h = "";
                char[] ids = " 1234567890-^_\\[]{}qwertyuiopasdfghjklzxcvbnmQWERTYUIOPASDFGHJKLZXCVBNM`".ToCharArray();

                for (int i = 0; i < s.Length; i++)
                    if (Array.IndexOf(ids, s[i]) >= 0)
                        h += s[i];

                if (h.Length == 0 || Char.IsNumber(h[0])) h = "u" + h;
                return h.Replace(" ", "_") + "-osu";
            }
        }

        /// <summary>
        /// Click handler for a user card. The sprite's Tag is cast to string and passed straight to
        /// SetWatchingRaw as a nick, skipping the UserToIrc conversion that SetWatching applies.
        /// </summary>
        private void bg_OnClick(object sender, EventArgs e)
        {
            SetWatchingRaw((string)((pSprite)sender).Tag);
        }

        /// <summary>
        /// True only while connected, not watching a replay, with at least one viewer in the replay
        /// channel and in Play state; every spectate sender except the global sync returns early
        /// when it is false.
        /// </summary>
        public static bool StreamMyReplay
        {
            get
            {
                return (IsConnected &&
                    !GameBase.ReplayMode &&
                    ReplayNames.Count > 0 &&
                    GameBase.GameState == GameStates.Play);
            }
        }

        /// <summary>
        /// Builds every overlay sprite hidden (TransparentWhite), registers the F8/F9 handler and
        /// connects at once when a username is set.
        /// </summary>
        public ChatEngine(Game game)
            : base(game)
        {
            GameBase.OnKeyRepeat += new GameBase.RepeatKeyEventHandler(GameBase_OnKeyRepeat);

            ti = new TextInput();
            // Six blank lines are seeded so the buffer is never empty, which keeps the row drawing
            // and PageUp bounds working before real chat arrives.
            messageBuffer.Add(new Message("", "", Color.White));
            messageBuffer.Add(new Message("", "", Color.White));
            messageBuffer.Add(new Message("", "", Color.White));
            messageBuffer.Add(new Message("", "", Color.White));
            messageBuffer.Add(new Message("", "", Color.White));
            messageBuffer.Add(new Message("", "", Color.White));
            ti.Show();

            messageSprites = new pSprite[8];
            messageSprites2 = new pSprite[8];

            for (int i = 0; i < messageSprites.Length; i++)
            {
                // Row i sits at y = 354 + 14i, so the eight rows span y 354 to 452. Both column
                // sprites start at the same spot; Update later shifts the content sprite right by
                // the width of the name text.
                sendLine = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(2, 354 + i * 14), 0.97f, true, Color.White, "chatbottom");
                messageSprites[i] = sendLine;
                sendLine.CurrentColour = Color.TransparentWhite;
                spriteManager.Add(sendLine);

                sendLine = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(2, 354 + i * 14), 0.97f, true, Color.White, "chatbottom");
                messageSprites2[i] = sendLine;
                sendLine.CurrentColour = Color.TransparentWhite;
                spriteManager.Add(sendLine);
            }

            sendLine = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3, 465), 0.97f, true, Color.White, "chatbottom");
            spriteManager.Add(sendLine);
            sendLine.CurrentColour = Color.TransparentWhite;

            users = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3, 322), 0.97f, true, Color.Goldenrod, "chatbottom");
            spriteManager.Add(users);
            users.CurrentColour = Color.TransparentWhite;

            // Backdrop for the chat strip, scaled 640x160 times 1.6, which is 1024x256.
            chatBg = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 320), 0.91f, true, new Color(0, 0, 0, 210), "chatbottom");
            chatBg.CurrentColour = Color.TransparentWhite;
            chatBg.UseVectorScale = true;
            chatBg.VectorScale = new Vector2(640f, 160f) * 1.6f;
            // Inserted into the sprite list just before the first message sprite instead of being
            // appended, so it sits ahead of the rows in list order.
            spriteManager.spriteList.Insert(spriteManager.spriteList.IndexOf(messageSprites[0]), chatBg);

            Transformation trans = new Transformation(Color.White, Color.Pink, 0, 100);

            pSprite ps = new pSprite(GameBase.content.Load<Texture2D>(@"overlay-hide"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(600, 465), 0.98f, true, Color.White, "chatbottom");
            ps.CurrentColour = Color.TransparentWhite;
            ps.HoverEffect = trans;
            // TagNumeric 12 marks sprites that Toggle fades together with the user panel. For
            // sprites tagged "chatbottom", Toggle's chatbottom branch is checked first and handles
            // them instead.
            ps.TagNumeric = 12;
            ps.CatchUniversal = true;
            ps.IsClickable = true;
            ps.OnClick += new EventHandler(hideBottom_OnClick);
            spriteManager.Add(ps);

            // The login-mode button's colours and texture reflect the current sAutoChatLogin
            // setting; loginMode_OnClick flips the setting and restyles the button the same way.
            trans = new Transformation(ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, ConfigManager.sAutoChatLogin ? Color.White : Color.Pink, 0, 100);

            ps = new pSprite(GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatLogin ? @"overlay-loginmode2" : @"overlay-loginmode"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(540, 465), 0.98f, true, ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, "chatbottom");
            ps.CurrentColour = Color.TransparentWhite;
            ps.HoverEffect = trans;
            ps.TagNumeric = 12;
            ps.CatchUniversal = true;
            ps.IsClickable = true;
            ps.OnClick += new EventHandler(loginMode_OnClick);
            spriteManager.Add(ps);

            trans = new Transformation(ConfigManager.sAutoChatHide ? Color.White : Color.Gray, ConfigManager.sAutoChatHide ? Color.White : Color.Pink, 0, 100);

            ps = new pSprite(GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatHide ? @"overlay-hidemode2" : @"overlay-hidemode"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(480, 465), 0.98f, true, ConfigManager.sAutoChatHide ? Color.White : Color.Gray, "chatbottom");
            ps.CurrentColour = Color.TransparentWhite;
            ps.HoverEffect = trans;
            ps.TagNumeric = 12;
            ps.CatchUniversal = true;
            ps.IsClickable = true;
            ps.OnClick += new EventHandler(hideMode_OnClick);
            spriteManager.Add(ps);

            trans = new Transformation(Color.White, Color.Pink, 0, 100);

            // Every "chatbottom" sprite starts 80 pixels below its StartPosition. Toggle slides
            // them to StartPosition when shown and back down when hidden.
            foreach (pSprite p in spriteManager.GetTagged("chatbottom"))
                p.CurrentPosition = p.StartPosition + new Vector2(0, 80);

            // Backdrop for the user panel, scaled 640x320 times 1.6, which is 1024x512.
            ps = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 0), 0.6f, true, new Color(0, 0, 0, 210), "user");
            ps.CurrentColour = Color.TransparentWhite;
            spriteManager.Add(ps);
            ps.UseVectorScale = true;
            ps.TagNumeric = 12;
            ps.VectorScale = new Vector2(640f, 320f) * 1.6f;

            // tickerText holds the panel caption only briefly; it is reassigned to the ticker text
            // below, while this caption sprite stays in the sprite manager under the "user" tag.
            tickerText = new pSprite(GameBase.SmallFont, "Click a player name to spectate:", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3, 30), 0.98f, true, Color.White, "user");
            tickerText.CurrentColour = Color.TransparentWhite;
            tickerText.TagNumeric = 12;
            spriteManager.Add(tickerText);

            ps = new pSprite(GameBase.content.Load<Texture2D>(@"overlay-hide"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(40, 15), 0.94f, true, Color.White, "user");
            ps.CurrentColour = Color.TransparentWhite;
            ps.HoverEffect = trans;
            ps.TagNumeric = 12;
            ps.CatchUniversal = true;
            ps.IsClickable = true;
            ps.OnClick += new EventHandler(hidePanel_OnClick);
            spriteManager.Add(ps);

            ps = new pSprite(GameBase.content.Load<Texture2D>(@"overlay-refresh"), FieldTypes.Window, OriginTypes.Centre, ClockTypes.Game, new Vector2(100, 15), 0.94f, true, Color.White, "user");
            ps.HoverEffect = trans;
            ps.CurrentColour = Color.TransparentWhite;
            ps.TagNumeric = 12;
            ps.IsClickable = true;
            ps.CatchUniversal = true;
            ps.OnClick += new EventHandler(refresh_OnClick);
            spriteManager.Add(ps);

            // Ticker strip, 1024x26 at y = 464, which briefly shows the newest message while the
            // chat strip is hidden.
            tickerBg = new pSprite(GameBase.White, FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(0, 464), 0.7f, true, new Color(10, 10, 10, 180), "ticker");
            tickerBg.CurrentColour = Color.TransparentWhite;
            tickerBg.HoverEffect = new Transformation();
            tickerBg.UseVectorScale = true;
            tickerBg.VectorScale = new Vector2(1024f, 26f);
            spriteManager.Add(tickerBg);

            tickerText = new pSprite(GameBase.FixedFont, "", FieldTypes.Window, OriginTypes.TopLeft, ClockTypes.Game, new Vector2(3, 464), 0.98f, true, Color.White, "ticker");
            tickerText.CurrentColour = Color.TransparentWhite;
            spriteManager.Add(tickerText);

            // With auto login, chat counts as already displayed, so the connection joins channels
            // and status lines are shown without opening the chat first.
            if (ConfigManager.sAutoChatLogin)
                fullyDisplayed = true;

            if (!IsConnected && ConfigManager.sUsername != "")
                Connect();
        }

        /// <summary>
        /// Flips the auto-hide setting and restyles the clicked button: white when on, gray with a
        /// pink hover when off.
        /// </summary>
        private void hideMode_OnClick(object sender, EventArgs e)
        {
            ConfigManager.sAutoChatHide = !ConfigManager.sAutoChatHide;
            ((pSprite)sender).HoverEffect = new Transformation(ConfigManager.sAutoChatHide ? Color.White : Color.Gray, ConfigManager.sAutoChatHide ? Color.White : Color.Pink, 0, 100);
            ((pSprite)sender).FadeColour(ConfigManager.sAutoChatHide ? Color.White : Color.Gray, 100);
            ((pSprite)sender).Texture = GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatHide ? @"overlay-hidemode2" : @"overlay-hidemode");
        }

        private void loginMode_OnClick(object sender, EventArgs e)
        {
            ConfigManager.sAutoChatLogin = !ConfigManager.sAutoChatLogin;
            ((pSprite)sender).HoverEffect = new Transformation(ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, ConfigManager.sAutoChatLogin ? Color.White : Color.Pink, 0, 100);
            ((pSprite)sender).FadeColour(ConfigManager.sAutoChatLogin ? Color.White : Color.Gray, 100);
            ((pSprite)sender).Texture = GameBase.content.Load<Texture2D>(ConfigManager.sAutoChatLogin ? @"overlay-loginmode2" : @"overlay-loginmode");
        }

        private void hideBottom_OnClick(object sender, EventArgs e)
        {
            Toggle();
        }

        /// <summary>
        /// Forces a stats reload for every listed user whose IsOsu is set, unlike the unforced pull
        /// that Update issues for users without loaded stats.
        /// </summary>
        private void refresh_OnClick(object sender, EventArgs e)
        {
            foreach (User u in Names)
                if (u.IsOsu)
                    u.PullStats(true);
        }

        private void hidePanel_OnClick(object sender, EventArgs e)
        {
            ToggleFull();
        }

        /// <summary>
        /// Reacts only to the first press of a key, not to repeats. When no username is set it
        /// opens the login prompt and checks again, returning if the prompt still left the name
        /// empty.
        /// </summary>
        internal static void GameBase_OnKeyRepeat(object sender, Keys k, bool first)
        {
            if (first)
            {
                if (k == Keys.F8)
                {
                    if (ConfigManager.sUsername.Length == 0)
                        GameBase.ShowLoginEntry();
                    if (ConfigManager.sUsername.Length == 0) return;
                    Toggle();
                }
                if (k == Keys.F9)
                {
                    if (ConfigManager.sUsername.Length == 0)
                        GameBase.ShowLoginEntry();
                    if (ConfigManager.sUsername.Length == 0) return;

                    // F9 toggles only the panel when chat is already visible; otherwise it makes
                    // sure the panel flag is on and then shows the chat, so F9 always ends with
                    // the panel open when the chat was closed.
                    if (IsVisible)
                        ToggleFull();
                    else
                    {
                        if (!IsFullVisible) ToggleFull();
                        Toggle();
                    }
                }
            }
        }

        /// <summary>
        /// Flips the panel flag. While the chat strip is hidden only the flag changes, and Toggle
        /// applies it later, because the user card sprites also carry TagNumeric 12.
        /// </summary>
        public static void ToggleFull()
        {
            IsFullVisible = !IsFullVisible;

            if (IsVisible)
            {
                foreach (pSprite ps in UserSprites)
                    if (IsFullVisible)
                        ps.FadeIn(300);
                    else
                        ps.FadeOut(300);

                foreach (pSprite ps in spriteManager.GetTagged("user"))
                    if (IsFullVisible)
                        ps.FadeIn(300);
                    else
                        ps.FadeOut(300);
            }
        }

        /// <summary>
        /// Shows or hides the chat strip. The branches read the old IsVisible, which is flipped
        /// only at the end.
        /// </summary>
        public static void Toggle()
        {
            // The first opening marks chat as displayed and joins channels if already connected;
            // when auto login was off, the connection may have started without joining.
            if (!fullyDisplayed && !IsVisible)
            {
                fullyDisplayed = true;
                if (IsConnected)
                    irc.JoinChannels();
            }

            // Opening the chat while disconnected starts a new connection attempt, which is how
            // the "close and open to reconnect" advice works.
            if (!IsConnected && !IsVisible)
                Connect();

            if (!IsVisible)
            {
                foreach (pSprite ps in spriteManager.spriteList)
                    if ((string)ps.Tag == "chatbottom")
                    {
                        ps.FadeIn(300);
                        ps.MoveTo(ps.StartPosition, 400, EasingTypes.In);
                    }
                    else if (IsFullVisible && ps.TagNumeric == 12)
                        ps.FadeIn(300);

                // The ticker is faded out quickly so it does not overlap the input line, which
                // sits at almost the same height.
                tickerBg.FadeOut(20);
                tickerText.FadeOut(20);
            }
            else
            {
                foreach (pSprite ps in spriteManager.spriteList)
                    if ((string)ps.Tag == "chatbottom")
                    {
                        ps.FadeOut(300);
                        ps.MoveTo(ps.StartPosition + new Vector2(0, 80), 400, EasingTypes.In);
                    }
                    else if (IsFullVisible && ps.TagNumeric == 12)
                        ps.FadeOut(300);

                // Returns focus to the game form so keys stop going to the chat text box.
                GameBase.Form.Focus();
            }

            IsVisible = !IsVisible;
        }

        /// <summary>
        /// Starts the IRC worker; the connection then runs on the worker thread.
        /// </summary>
        internal static void Connect()
        {
            // Returns while a worker is still running, so repeated opens or F8 presses never start
            // a second connection.
            if (ircThread != null && ircThread.IsBusy)
                return;

            if (fullyDisplayed)
                messageBuffer.Add(new Message("Connecting...", "", Color.LightBlue));

            if (ircThread == null)
            {
                ircThread = new BackgroundWorker();
                ircThread.DoWork += new DoWorkEventHandler(ircThread_DoWork);
            }

            ircThread.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. Handlers that change lists or sprites are wrapped in
        /// BeginInvoke so they run on the UI thread; the three registered directly here have empty
        /// bodies.
        /// </summary>
        private static void ircThread_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                irc = new IRC(IrcUsername);
                irc.eventReceiving += new CommandReceived(IrcCommandReceived);
                irc.eventTopicSet += new TopicSet(IrcTopicSet);
                irc.eventTopicOwner += new TopicOwner(IrcTopicOwner);
                irc.eventNamesList += (c, n) => GameBase.Form.BeginInvoke(new NamesList(IrcNamesList), c, n);
                irc.eventServerMessage += new ServerMessage(IrcServerMessage);
                irc.eventJoin += (c, u) => GameBase.Form.BeginInvoke(new Join(IrcJoin), c, u);
                irc.eventPart += (c, u) => GameBase.Form.BeginInvoke(new Part(IrcPart), c, u);
                irc.eventNickChange += (o, n) => GameBase.Form.BeginInvoke(new NickChange(IrcNickChange), o, n);
                irc.eventKick += (c, k, u, m) => GameBase.Form.BeginInvoke(new Kick(IrcKick), c, k, u, m);
                irc.eventQuit += (u, m) => GameBase.Form.BeginInvoke(new Quit(IrcQuit), u, m);
                irc.eventMessage += (c, u, m) => GameBase.Form.BeginInvoke(new RecvMessage(irc_eventMessage), c, u, m);
                // IsConnected is set before irc.Connect, so it is already true while the
                // connection runs.
                IsConnected = true;
                irc.Connect("irc.chat.example", 6667);
                // After irc.Connect returns, Disconnected is queued on the UI thread. BeginInvoke
                // needs a window handle, hence the IsHandleCreated check, which skips it while the
                // form has none.
                if (GameBase.Form.IsHandleCreated) GameBase.Form.BeginInvoke(new Action(Disconnected));
            }
            catch (Exception ex)
            {
                // Any failure is only logged to the console and then follows the same disconnect
                // path.
                Console.WriteLine("IRC Exception - " + ex.ToString());
                if (GameBase.Form.IsHandleCreated) GameBase.Form.BeginInvoke(new Action(Disconnected));
            }
        }

        /// <summary>
        /// Handles a line from one of three channels: main chat, the spectated player's channel, or
        /// the global channel. SendMessage also calls it to echo the user's own lines locally.
        /// </summary>
        internal static void irc_eventMessage(string channel, string Username, string message)
        {
            if (channel == "#osu")
            {
                // isBotPrefix is true when the sender's nick contains the suffix IrcUsername
                // appends; such lines are drawn orange. isSelf compares the sender with the
                // configured username after the suffix is removed.
                bool isBotPrefix = Username.Contains("-osu");
                bool isSelf = Username.Replace("-osu", "") == ConfigManager.sUsername;

                if (message.StartsWith("/me "))
                {
                    // An action line puts the whole text into the name column and leaves the
                    // content empty.
                    Username = "*" + Username.Replace("-osu", "") + " " + message.Replace("/me ", "");
                    message = "";
                }
                else if (message.StartsWith("/quit"))
                {
                    // A /quit line from any sender clears fullyDisplayed and hides the chat if
                    // open, then shows a disconnect notice.
                    fullyDisplayed = false;
                    if (IsVisible)
                        Toggle();
                    Username = "Disconnected from server.";
                    message = "";
                }
                else if (message.Contains("\u0001ACTION "))
                {
                    Username = "*" + Username.Replace("-osu", "") + " " + message.Replace("\u0001ACTION ", "").Replace("\u0001", "");
                    message = "";
                }
                else if (!message.Contains("\u0001") && !message.StartsWith("/"))
                    Username = "<" + Username.Replace("-osu", "") + ">";
                else
                    return;

                bool cont = true;
                int pos;
                Color col;

                // Wraps long text into buffer entries. A 100-character line cuts at the last space
                // before index 70, say 65, storing 65 characters and then the remaining 35. If
                // that space is before index 40 or missing, the cut is at 80. A 30-character line
                // gives pos 80 and is stored whole.
                while (true)
                {
                    pos = message.Length > 80 ? message.Remove(70).LastIndexOf(' ') : message.Length;
                    if (pos < 40) pos = 80;
                    // Only the first piece gets a visible colour; continuation pieces are
                    // transparent, so Update blanks their repeated name.
                    if (!cont)
                        col = Color.TransparentWhite;
                    else if (isSelf)
                        col = Color.White;
                    else if (isBotPrefix)
                        col = Color.Orange;
                    else
                        col = Color.LightGray;

                    if (message.Length > pos)
                    {
                        messageBuffer.Add(new Message(Username, message.Remove(pos), col));
                        message = message.Remove(0, pos);
                    }
                    else
                    {
                        messageBuffer.Add(new Message(Username, message, col));
                        break;
                    }

                    cont = false;
                }
            }
            else if (channel == ChannelWatch)
            {
                // Sync message: CHK+checksum+sync point+combo+score data, the format
                // SendSpectateSync produces.
                if (message.StartsWith("CHK"))
                {
                    try
                    {
                        string[] chunks = message.Split('+');

                        Beatmap b = BeatmapManager.GetBeatmapByChecksum(chunks[1]);
                        int syncpoint = int.Parse(chunks[2]);
                        int streamCombo = int.Parse(chunks[3]);
                        string spread = chunks[4];

                        // A resync with a non-zero sync point for the beatmap already streaming is
                        // ignored, so playback is not restarted mid-song.
                        if (syncpoint > 0 && b == BeatmapManager.Current && GameBase.ReplayStreaming)
                            return;

                        // Starts playback: selects the beatmap, switches to streaming replay mode
                        // with the sent score, sync point and combo, then enters Play.
                        if (b != null)
                        {
                            messageBuffer.Add(new Message(String.Format("Tuning into {0} playing {1}", watchTarget, b.DisplayTitle), "", Color.Yellow));

                            if (watchTarget != lastWatchTarget)
                            {
                                SendMessage("/me is watching " + UserToActual(watchTarget), false);
                                lastWatchTarget = watchTarget;
                            }
                            watching = true;
                            BeatmapManager.Current = b;
                            GameBase.ReplayMode = true;
                            GameBase.ReplayToEnd = false;
                            GameBase.ReplayStreaming = true;
                            GameBase.ReplayScore = new Score(spread);
                            GameBase.ReplayStreamingStart = syncpoint;
                            GameBase.ReplayCombo = streamCombo;

                            // The score manager is created lazily in case nothing has used it yet
                            // before the first stream.
                            if (ScoreManager.scoreList == null)
                                ScoreManager.InitializeScoreManager();

                            GameBase.Instance.ChangeMode(GameStates.Play, true);
                            // Two placeholder frames, at time 0 and at the sync point, with the
                            // cursor off-screen at (-500, -500) and buttons released, come before
                            // the real frames read from later messages.
                            GameBase.ReplayScore.replay.Add(new ReplayFrame(0, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));
                            GameBase.ReplayScore.replay.Add(new ReplayFrame(GameBase.ReplayStreamingStart, new Vector2(-500, -500), ButtonState.Released, ButtonState.Released));

                            if (IsFullVisible)
                                ToggleFull();
                        }
                        else
                        {
                            // The beatmap is not available locally: any running stream is told to
                            // finish, and the target's card is marked unwatchable.
                            if (GameBase.ReplayStreaming)
                            {
                                watching = false;
                                GameBase.ReplayToEnd = true;
                            }
                            messageBuffer.Add(new Message("Can't tune into current song - you don't have the beatmap!", "", Color.Red));

                            User user = Names.Find(u => u.Name == watchTarget);
                            if (user != null)
                                user.SetWatchable(false);
                        }
                    }
                    catch (Exception)
                    {
                        // Parse failures, such as too few '+' fields or non-numeric values, end
                        // spectating through SetWatching("").
                        messageBuffer.Add(new Message("Watching this player failed - likely version mismatch.", "", Color.Red));
                        SetWatching("");
                    }
                    return;
                }
                else if (message.StartsWith("SKIP") && GameBase.ReplayStreaming)
                {
                    Player.DoSkip();
                    return;
                }
                else if (message.StartsWith("END") && GameBase.ReplayStreaming)
                {
                    GameBase.ReplayToEnd = true;
                    return;
                }
                else if (watching)
                {
                    GameBase.ReplayScore.ReadReplayData(message);
                    return;
                }
                else if (!waiting && !message.StartsWith("NO"))
                {
                    waiting = true;
                    messageBuffer.Add(new Message("Please wait while your stream is synchronised...", "", Color.Orange));
                    return;
                }
                else if (!watching && message.StartsWith("NO"))
                {
                    messageBuffer.Add(new Message("The target player is currently not playing.", "", Color.Orange));
                    return;
                }
            }
            else if (channel == "#global")
            {
                // An announcement from a sender whose nick ends with the given suffix. Escaped
                // "\n" pairs become line breaks; the popup stays 10000 ms per line and each line
                // is also added to chat in red.
                if (message.StartsWith("ANNOUNCE") && Username.EndsWith("chatadmin"))
                {
                    string[] lines = message.Replace("ANNOUNCE ", "").Replace("TESTERS", "").Replace("\\n", "\n").Split('\n');
                    GameBase.ShowMessage(message.Replace("ANNOUNCE ", "").Replace("TESTERS", "").Replace("\\n", "\n"), Color.Black, 10000 * lines.Length);
                    foreach (string s in lines)
                        messageBuffer.Add(new Message(s, "", Color.Red));
                    return;
                }

                else if (message.StartsWith("CHK"))
                {
                    // A global CHK comes from SendSpectateSync when the sync point is 0. It marks
                    // the sender's card watchable only when this client has the beatmap; parse
                    // errors are ignored.
                    try
                    {
                        string[] chunks = message.Split('+');

                        Beatmap b = BeatmapManager.GetBeatmapByChecksum(chunks[1]);

                        User user = Names.Find(u => u.Name == Username);
                        if (user != null)
                            user.SetWatchable(b != null);
                    }
                    catch (Exception) { }
                    return;
                }
            }
        }

        private static void IrcCommandReceived(string IrcCommand) { }
        private static void IrcTopicSet(string IrcChan, string IrcTopic) { }
        private static void IrcTopicOwner(string IrcChan, string IrcUser, string TopicDate) { }

        /// <summary>
        /// For the main channel, NAMES entries are merged into Names, with Contains skipping nicks
        /// already present, then sorted. For this client's replay channel the viewer list is
        /// rebuilt without this client.
        /// </summary>
        private static void IrcNamesList(string channel, string UserNames)
        {
            if (channel == "#osu")
            {
                foreach (string s in UserNames.Split(' '))
                {
                    User u = new User(s);
                    if (!(Names.Contains(u)))
                        Names.Add(u);
                }

                Names.Sort();
                NamesUpdate = true;
            }
            else if (channel == ChannelReplay)
            {
                ReplayNames.Clear();
                foreach (string s in UserNames.Split(' '))
                    if (UserToActual(s) != ConfigManager.sUsername)
                        ReplayNames.Add(s);
            }
        }
        private static void IrcServerMessage(string ServerMessage) { }
        /// <summary>
        /// A join to the main channel adds a user and greets this client when the joining nick is
        /// its own; otherwise it announces the arrival.
        /// </summary>
        private static void IrcJoin(string IrcChan, string IrcUser)
        {
            if (IrcChan == "#osu")
            {
                Names.Add(new User(IrcUser));
                Names.Sort();
                NamesUpdate = true;

                if (IrcUser == irc.IrcNick)
                {
                    messageBuffer.Add(new Message("Welcome to osu in-game chat!", "", Color.LightBlue));
                    messageBuffer.Add(new Message("Use PgUp/PgDown to scroll. F8 to toggle chat, F9 to toggle expanded mode.", "", Color.LightBlue));
                }
                else
                    messageBuffer.Add(new Message(String.Format("{0} has joined the chat.", UserToActual(IrcUser)), "", Color.LimeGreen));
            }
            else if (IrcChan == ChannelReplay)
            {
                // A viewer joined this client's replay channel. When streaming is possible a sync
                // is queued for the player; otherwise the viewer is told "NO", which shows the
                // not-playing notice on their side.
                ReplayNames.Add(IrcUser);

                if (StreamMyReplay)
                    Player.queueSync = true;
                else
                    SendMessageRaw(ChannelReplay, "NO");
            }
        }
        /// <summary>
        /// Leaving the main channel removes the user and announces it; leaving the replay channel
        /// drops the viewer.
        /// </summary>
        private static void IrcPart(string IrcChan, string IrcUser)
        {
            if (IrcChan == "#osu")
            {
                Names.Remove(new User(IrcUser));
                Names.Sort();
                NamesUpdate = true;
                messageBuffer.Add(new Message(String.Format("{0} has left the chat.", UserToActual(IrcUser)), "", Color.OrangeRed));
            }
            else if (IrcChan == ChannelReplay)
                ReplayNames.Remove(IrcUser);
        }

        internal static string UserToActual(string user)
        {
            return user.Replace("-osu", "").Replace('_', ' ').Trim('|', '@');
        }

        /// <summary>
        /// Turns a display name into a nick; it does not apply IrcUsername's character filter or
        /// "u" prefix.
        /// </summary>
        internal static string UserToIrc(string user)
        {
            return user.Replace(' ', '_') + "-osu";
        }

        /// <summary>
        /// Renames the matching user in place without resorting; unknown nicks are ignored.
        /// </summary>
        private static void IrcNickChange(string UserOldNick, string UserNewNick)
        {
            User user = Names.Find(u => u.Name == UserOldNick);
            if (user == null) return;
            user.Name = UserNewNick;
            NamesUpdate = true;
        }
        /// <summary>
        /// Removes the kicked user whatever the channel was.
        /// </summary>
        private static void IrcKick(string IrcChannel, string UserKicker, string UserKicked, string KickMessage)
        {
            Names.Remove(new User(UserKicked));
            Names.Sort();
            NamesUpdate = true;
        }
        /// <summary>
        /// A quit removes the user from Names and from ReplayNames, but only when the user was in
        /// Names.
        /// </summary>
        private static void IrcQuit(string UserQuit, string QuitMessage)
        {
            if (Names.Contains(new User(UserQuit)))
            {
                Names.Remove(new User(UserQuit));
                if (ReplayNames.Contains(UserQuit))
                    ReplayNames.Remove(UserQuit);
                Names.Sort();
                NamesUpdate = true;
            }
        }

        /// <summary>
        /// How many lines back from the newest the visible rows are scrolled; 0 shows the latest.
        /// </summary>
        static int displayWindow = 0;
        private static List<pSprite> UserSprites = new List<pSprite>();

        /// <summary>
        /// Scrolls six lines toward the newest, never below 0 and never above Count - 7. With 20
        /// entries and displayWindow 13, PageDown gives 7 and PageUp gives min(13, 19), which is
        /// 13.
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

        /// <summary>
        /// Per-frame work: buffer trimming, the user panel, input handling, row drawing and
        /// auto-hide, in that order.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            while (messageBuffer.Count > 120)
                messageBuffer.RemoveAt(0);

            // Taken after trimming, so it is at most 120.
            int lastVisibleIndex = messageBuffer.Count;

            if (GameBase.GameState != GameStates.Edit && !GameBase.ReplayMode)
                GameBase.WindowsMouse(IsFullVisible && IsVisible);

            // Rebuilds the panel: removes the old card sprites, creates new ones and rebuilds the
            // users text line.
            if (NamesUpdate)
            {
                users.Text = "Online Users: ";

                // The loop works on a copy of Names.
                User[] uArray = new User[Names.Count];
                Names.CopyTo(uArray);

                foreach (pSprite p in UserSprites)
                    spriteManager.spriteList.Remove(p);
                UserSprites.Clear();

                {
                    int x = 0;
                    foreach (User n in uArray)
                    {
                        if (n.IsOsu)
                        {
                            // Cards advance x by 200, so three fit in each 600-wide row: x = 0,
                            // 200 and 400 give columns 20, 220 and 420 at y 60, and x = 600 wraps
                            // to column 20 at y 112. When PopulateSprites returns true, the first
                            // sprite becomes a click target for spectating.
                            if (n.PopulateSprites(new Vector2(x % 600 + 20, x / 600 * 52 + 60), IsFullVisible && IsVisible))
                            {
                                n.Sprites[0].HoverEffect = new Transformation(Color.Black, Color.LimeGreen, 0, 100);
                                n.Sprites[0].IsClickable = true;
                                n.Sprites[0].CatchUniversal = true;
                                n.Sprites[0].OnClick += new EventHandler(bg_OnClick);
                            }

                            foreach (pSprite ps in n.Sprites)
                                ps.TagNumeric = 12;

                            UserSprites.AddRange(n.Sprites);

                            x += 200;
                        }

                        string t = users.Text;
                        users.Text += n.Name.Replace("-osu", "") + ", ";
                        // Breaks the names line when its scaled width (measured width times 0.625)
                        // would exceed 640, moving the name that overflowed onto a new line.
                        if (users.MeasureText().X * 0.625f > 640f)
                            users.Text = t + "\n" + n.Name.Replace("-osu", "") + ", ";
                    }

                    // Removes the trailing ", ".
                    users.Text = users.Text.Trim(' ').Trim(',');
                    NamesUpdate = false;

                    spriteManager.Add(UserSprites.ToArray());
                }
            }

            // While the panel is open, stats are requested for users whose IsOsu is set and whose
            // stats are not loaded yet.
            if (IsVisible && IsFullVisible)
            {
                User u;
                for (int i = 0; i < Names.Count; i++)
                {
                    u = Names[i];
                    if (u.IsOsu && !u.StatsLoaded)
                        u.PullStats(false);
                }
            }

            if (IsVisible && !ti.TextBox.Focused && GameBase.ActualIsActive)
                ti.Focus();

            string s = ti.TextBox.Text;
            // While playing with chat open, repeated trailing z/x pairs or double spaces are cut
            // one character at a time. "hizxzx" becomes "hizxz", then "hizx", then "hiz", which no
            // pattern matches.
            if (s != "" && Player.Playing && IsVisible)
            {
                int sLength;

                do
                {
                    sLength = s.Length;
                    if (s.EndsWith("zx", StringComparison.InvariantCultureIgnoreCase) ||
                        s.EndsWith("zz", StringComparison.InvariantCultureIgnoreCase) ||
                        s.EndsWith("xx", StringComparison.InvariantCultureIgnoreCase) ||
                        s.EndsWith("xz", StringComparison.InvariantCultureIgnoreCase) ||
                        s.EndsWith("  ", StringComparison.InvariantCultureIgnoreCase))
                        s = s.Remove(s.Length - 1);
                } while (s.Length != sLength);

                ti.TextBox.Text = s;
                ti.TextBox.SelectionStart = ti.TextBox.Text.Length;
            }

            // The input line shows "|" at the caret and brackets the selected text; only the last
            // 80 characters are drawn.
            s = s.Insert(ti.TextBox.SelectionStart, "|");
            if (ti.TextBox.SelectedText != "")
                s = s.Replace(ti.TextBox.SelectedText, "[" + ti.TextBox.SelectedText + "]");
            if (IsVisible)
                sendLine.Text = ">" + (s.Length > 80 ? s.Remove(0, s.Length - 80) : s);

            // While the chat backdrop is still animating, the rest of the update is skipped,
            // including row drawing, auto-hide and base.Update.
            if (chatBg.Transformations.Count > 0)
                return;

            if (lastVisibleIndex > 0 && lastMessage != messageBuffer[lastVisibleIndex - 1])
            {
                lastMessage = messageBuffer[lastVisibleIndex - 1];
                tickerText.Text = lastMessage.Name + " " + lastMessage.Content;

                // A new line flashes the ticker only while chat is hidden, connected and
                // displayed; the fade lasts 200 ms in the editor and 8000 ms elsewhere.
                if (!IsVisible && IsConnected && fullyDisplayed)
                {
                    tickerText.StartColour = lastMessage.Colour;
                    tickerBg.FadeOutFromOne(GameBase.GameState == GameStates.Edit ? 200 : 8000);
                    tickerText.FadeOutFromOne(GameBase.GameState == GameStates.Edit ? 200 : 8000);
                }

                // Maps buffer entries to rows. With 20 entries and displayWindow 0, entries 12 to
                // 19 fill rows 0 to 7. With 5 entries, curPos is -3, so rows 0 to 2 are skipped
                // and keep their old text, and entries 0 to 4 fill rows 3 to 7.
                int curPos = lastVisibleIndex - messageSprites.Length - displayWindow;
                int outPos = 0;

                for (int i = curPos; i < curPos + messageSprites.Length; i++)
                    if (i < 0 || i >= lastVisibleIndex)
                        outPos++;
                    else
                    {
                        messageSprites[outPos].Text = messageBuffer[i].Name;
                        messageSprites[outPos].StartColour = messageBuffer[i].Colour;
                        messageSprites2[outPos].Text = messageBuffer[i].Content;
                        // The content sprite starts 3 pixels after the scaled name width, and at
                        // least 50 pixels from the row start.
                        Vector2 move = new Vector2(Math.Max(50f, messageSprites[outPos].MeasureText().X * 0.625f + 3), 0);
                        messageSprites2[outPos].CurrentPosition = messageSprites[outPos].CurrentPosition + move;
                        messageSprites2[outPos].StartPosition = messageSprites[outPos].StartPosition + move;

                        // Continuation lines, whose colour alpha is 0, keep their content but
                        // blank the name.
                        if (messageBuffer[i].Colour.A == 0)
                            messageSprites[outPos].Text = "";
                        outPos++;
                    }
            }

            if (GameBase.GameState == GameStates.Play)
            {
                // With auto-hide on, the chat hides once play starts and forceHide records that
                // this code did it. It reopens after play stops only if forceHide is still set, so
                // a chat the user closed stays closed.
                if (ConfigManager.sAutoChatHide && !GameBase.ReplayMode && Player.Playing && IsVisible)
                {
                    forceHide = true;
                    Toggle();
                }
                else if (ConfigManager.sAutoChatHide && !GameBase.ReplayMode && !Player.Playing && !IsVisible && forceHide)
                {
                    forceHide = false;
                    Toggle();
                }
            }

            base.Update(gameTime);
        }

        bool forceHide = false;

        /// <summary>
        /// Sends without echoing locally or keeping history; it does nothing when disconnected.
        /// </summary>
        public static void SendMessageRaw(string chan, string msg)
        {
            if (IsConnected)
                irc.SendMessage(chan, msg);
        }

        static int historyCurrent = 0;

        /// <summary>
        /// Sends a line to the main channel. When history is kept, the entries in front of the
        /// browsed position are dropped and the new line becomes index 0. With history false, as in
        /// automatic announcements, the history is left alone.
        /// </summary>
        public static void SendMessage(string m, bool history)
        {
            if (history)
            {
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

            // A "/watch" line changes the spectate target (no argument stops watching) and is then
            // still sent and echoed like any other line.
            if (m.StartsWith("/watch"))
                try
                {
                    if (m.IndexOf(' ') < 0)
                        SetWatching("");
                    else
                    {
                        string user = m.Remove(0, m.IndexOf(' ') + 1).Replace(' ', '_');
                        SetWatching(user);
                    }
                }
                catch (Exception) { }

            try
            {
                irc.SendMessage("#osu", m);
                // The echo goes through irc_eventMessage, so the user's own line is formatted and
                // wrapped like incoming chat. A send failure runs Disconnected.
                irc_eventMessage("#osu", ConfigManager.sUsername, m);
            }
            catch (Exception)
            {
                Disconnected();
            }
        }

        /// <summary>
        /// Converts a display name to a nick; "" and "none" pass through unchanged so
        /// SetWatchingRaw treats them as stop.
        /// </summary>
        internal static void SetWatching(string s)
        {
            SetWatchingRaw(s == "" || s == "none" ? s : UserToIrc(s));
        }

        /// <summary>
        /// Switches the spectate target: leaves the old watch channel, resets the sync flags, then
        /// either stops spectating or joins the new player's channel and waits for a CHK.
        /// </summary>
        internal static void SetWatchingRaw(string target)
        {
            // Stopping while nothing is watched does nothing and adds no message.
            if (watchTarget == "" && target == "")
                return;

            string ircTarget = target;
            bool wasWatching = watchTarget == ircTarget;

            // Picking the current target again is refused only while its stream is running;
            // otherwise the channel is left and rejoined, which asks for a fresh sync.
            if (wasWatching)
                if (GameBase.ReplayStreaming)
                {
                    messageBuffer.Add(new Message("Already watching " + target + "!", "", Color.Red));
                    return;
                }

            if (watchTarget != "")
                irc.Part(ChannelWatch);

            watching = false;
            waiting = false;

            // "", "none" or this client's own nick all end spectating; a running stream is left by
            // going back to the menu.
            if (target == "" || target == "none" || ircTarget == UserToIrc(ConfigManager.sUsername))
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

            // The target must be in Names; for that check it relies on User equality with a User
            // built from the nick.
            if (!Names.Contains(new User(ircTarget)))
            {
                messageBuffer.Add(new Message("Player is not currently online!", "", Color.Red));
                return;
            }

            watchTarget = ircTarget;
            irc.Join(ChannelWatch);
            messageBuffer.Add(new Message("Now watching [" + UserToActual(target) + "]", "", Color.Yellow));

            // Leaving Play and clearing the replay flags means the next CHK starts playback from a
            // clean state.
            if (GameBase.GameState == GameStates.Play)
                GameBase.Instance.ChangeMode(GameStates.Menu);

            GameBase.ReplayMode = false;
            GameBase.ReplayStreaming = false;
        }

        /// <summary>
        /// Runs on the UI thread. It reports the error once, only if the client was still marked
        /// connected, and always clears the user list so the panel empties on the next Update.
        /// </summary>
        private static void Disconnected()
        {
            if (IsConnected)
            {
                if (fullyDisplayed)
                    messageBuffer.Add(new Message("A connection error occurred.  Close and open the chat console to reconnect.", "", Color.LimeGreen));
                IsConnected = false;
            }

            Names.Clear();
            NamesUpdate = true;
        }

        static string nowPlayingLast;
        public static void SendNowPlaying()
        {
            // Announces the beatmap title with mod markers; an identical text to the last one is
            // not sent again, so repeated plays of the same map and mods stay quiet.
            if (!fullyDisplayed) return;
            string nowPlaying = BeatmapManager.Current.DisplayTitle;

            if (ModManager.ModEasyMode)
                nowPlaying += " -Easy";
            if (ModManager.ModNoFail) 
                nowPlaying += " -NoFail";
            if (ModManager.ModHidden) 
                nowPlaying += " +Hidden";
            if (ModManager.ModSuddenDeath) 
                nowPlaying += " +SuddenDeath";
            if (ModManager.ModHardRock) 
                nowPlaying += " +HardRock";
            if (ModManager.ModDoubleTime)   
                nowPlaying += " +DoubleTime";

            if (nowPlayingLast == nowPlaying)
                return;

            nowPlayingLast = nowPlaying;

            SendMessage("/me is playing " + nowPlayingLast, false);
        }

        public static void SendSpectateSkip()
        {
            // Tells viewers to skip ahead.
            if (!StreamMyReplay) return;
            SendMessageRaw(ChannelReplay, "SKIP");
        }

        public static void SendSpectateSync()
        {
            // Builds the CHK sync line. At sync point 0 it also goes to the global channel so
            // other clients can mark this player watchable, even with no viewers.
            string message = string.Format("CHK+{0}+{1}+{2}+{3}", BeatmapManager.Current.BeatmapChecksum, Player.StreamSyncPoint, Player.hitCombo, Player.currentScore.syncFormatted);
            if (Player.StreamSyncPoint == 0)
                SendMessageRaw("#global", message);
            if (!StreamMyReplay) return;
            SendMessageRaw(ChannelReplay, message);
        }

        public static void SendSpectateEnd(Player player)
        {
            // Purges pending replay data before telling viewers the play ended.
            if (!StreamMyReplay) return;
            player.PurgeReplayData();
            SendMessageRaw(ChannelReplay, "END " + BeatmapManager.Current.BeatmapChecksum + " 0");
        }

        /// <summary>
        /// Steps back in history. With ["b", "a"], index 0 and an empty box, the index goes to -1
        /// and is then clamped to 0, showing "b". Pressing again with "b" in the box stores it at 0
        /// and moves to 1, showing "a".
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

            // The index is clamped to the range 0 to Count - 1, so it stays within the list.
            historyCurrent = Math.Max(0, Math.Min(sendBuffer.Count - 1, historyCurrent + 1));

            if (historyCurrent >= sendBuffer.Count) return;

            if (sendBuffer[historyCurrent] != ti.TextBox.Text)
                ti.TextBox.Text = sendBuffer[historyCurrent];
            ti.TextBox.SelectionStart = ti.TextBox.Text.Length;
            ti.TextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Steps forward in history, first saving the box text into the current slot; at index 0 it
        /// clears the box instead of moving.
        /// </summary>
        public static void SendHistoryNext()
        {
            if (ti.TextBox.Text != "")
            {
                if (historyCurrent == 0)
                {
                    if (sendBuffer.Count == 0 || ti.TextBox.Text != sendBuffer[historyCurrent])
                    {
                        sendBuffer.Insert(historyCurrent, ti.TextBox.Text);
                    }
                    else
                        sendBuffer[historyCurrent] = ti.TextBox.Text;
                }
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
            ti.TextBox.SelectionStart = ti.TextBox.Text.Length;
            ti.TextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Only clears the connected flag, which makes sends do nothing; the irc object and the
        /// worker are left as they are.
        /// </summary>
        public static void Disconnect()
        {
            IsConnected = false;
        }
    }
}
