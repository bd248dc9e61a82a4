/*
 * Runs an IRC session over one TCP connection: Connect sends NICK and USER, then passes each
 * received line to Parse on its own thread until the server closes the stream. Parse splits off
 * the prefix nick and trailing text, answers PING, and turns replies into events, gathering 353
 * names per channel until 366. Send writes under a lock so other threads can send while Connect
 * reads; outside a connection it does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using osu.Constants;

namespace osu.Online
{
    /// <summary>
    /// Chat client. Connect blocks, reading until the connection ends; the events are raised on
    /// that thread. Once registered it joins the replay and global channels, and #osu when the
    /// chat has been opened.
    /// </summary>
    internal class IRC
    {
        internal event CommandReceived eventReceiving;
        internal event TopicSet eventTopicSet;
        internal event TopicOwner eventTopicOwner;
        internal event NamesList eventNamesList;
        internal event ServerMessage eventServerMessage;
        internal event Join eventJoin;
        internal event Part eventPart;
        internal event NickChange eventNickChange;
        internal event Kick eventKick;
        internal event Quit eventQuit;
        internal event RecvMessage eventMessage;

        internal string IrcNick;
        internal StreamWriter IrcWriter;

        /// <summary>
        /// Set by the 001 welcome; before it, JoinChannels does nothing and 433 retries the nick.
        /// </summary>
        private bool registered;
        private readonly object writeLock = new object();
        /// <summary>
        /// Space-separated names per channel, gathered from 353 replies until 366 delivers and
        /// removes them.
        /// </summary>
        private readonly Dictionary<string, string> namesPending = new Dictionary<string, string>();

        internal IRC(string nick)
        {
            IrcNick = nick;
        }

        internal void Connect(string host, int port)
        {
            using (TcpClient client = new TcpClient(host, port))
            {
                NetworkStream stream = client.GetStream();
                // UTF-8 without a byte order mark both ways, so no BOM is written before the first
                // command.
                StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));

                lock (writeLock)
                {
                    IrcWriter = new StreamWriter(stream, new UTF8Encoding(false));
                    IrcWriter.NewLine = "\r\n";
                }

                Send("NICK " + IrcNick);
                Send("USER " + IrcNick + " 0 * :" + IrcNick);

                string line;
                while ((line = reader.ReadLine()) != null)
                    Parse(line);

                lock (writeLock)
                    IrcWriter = null;
            }
        }

        internal void JoinChannels()
        {
            // Before registration this does nothing; the 001 handling then joins IRC_CHANNEL_OSU
            // itself if the chat is fully displayed.
            if (registered)
                Join(General.IRC_CHANNEL_OSU);
        }

        internal void Join(string chan)
        {
            Send("JOIN " + chan);
        }

        internal void Part(string chan)
        {
            Send("PART " + chan);
        }

        internal void SendMessage(string chan, string text)
        {
            if (text.StartsWith("/me "))
                Send("PRIVMSG " + chan + " :\u0001ACTION " + text.Substring(4) + "\u0001");
            else if (text.StartsWith("/quit"))
                Send("QUIT :");
            else if (!text.StartsWith("/"))
                Send("PRIVMSG " + chan + " :" + text);
        }

        private void Send(string line)
        {
            lock (writeLock)
            {
                if (IrcWriter == null)
                    return;
                // Write errors are swallowed, so the line is lost without the caller being told.
                try
                {
                    IrcWriter.WriteLine(line);
                    IrcWriter.Flush();
                }
                catch (Exception)
                {
                }
            }
        }

        private void Parse(string line)
        {
            // Raised for every raw line, before any parsing or early return.
            if (eventReceiving != null)
                eventReceiving(line);

            string nick = "";
            string rest = line;
            // ":alice!a@h PRIVMSG #c :hi" gives nick alice; a prefix with no following space drops
            // the line.
            if (rest.StartsWith(":"))
            {
                int space = rest.IndexOf(' ');
                if (space < 0)
                    return;
                nick = rest.Substring(1, space - 1).Split('!')[0];
                rest = rest.Substring(space + 1);
            }

            string trailing = null;
            // The first " :" starts the trailing parameter, which keeps its spaces and is added
            // after the split ones: "PRIVMSG #c :hello there" gives PRIVMSG, #c and "hello there".
            int colon = rest.IndexOf(" :");
            if (colon >= 0)
            {
                trailing = rest.Substring(colon + 2);
                rest = rest.Remove(colon);
            }

            List<string> p = new List<string>(rest.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (trailing != null)
                p.Add(trailing);
            if (p.Count == 0)
                return;

            string command = p[0].ToUpperInvariant();
            p.RemoveAt(0);

            switch (command)
            {
                case "PING":
                    Send("PONG :" + (p.Count > 0 ? p[0] : ""));
                    break;
                // 433 means the nick is taken; before registration each one adds "_", e.g. nick,
                // nick_, nick__; afterwards it is ignored.
                case "433":
                    if (!registered)
                    {
                        IrcNick += "_";
                        Send("NICK " + IrcNick);
                    }
                    break;
                case "001":
                    // The first 001 parameter is the nick as registered, after any 433 retries.
                    IrcNick = p[0];
                    registered = true;
                    Join(ChatEngine.ChannelReplay);
                    Join(General.IRC_CHANNEL_GLOBAL);
                    if (ChatEngine.fullyDisplayed)
                        Join(General.IRC_CHANNEL_OSU);
                    if (eventServerMessage != null)
                        eventServerMessage(line);
                    break;
                case "PRIVMSG":
                    if (eventMessage != null)
                        eventMessage(p[0], nick, p[1]);
                    break;
                case "JOIN":
                    if (eventJoin != null)
                        eventJoin(p[0], nick);
                    break;
                case "PART":
                    if (eventPart != null)
                        eventPart(p[0], nick);
                    break;
                case "QUIT":
                    if (eventQuit != null)
                        eventQuit(nick, p.Count > 0 ? p[0] : "");
                    break;
                case "NICK":
                    if (nick == IrcNick)
                        IrcNick = p[0];
                    if (eventNickChange != null)
                        eventNickChange(nick, p[0]);
                    break;
                case "KICK":
                    if (eventKick != null)
                        eventKick(p[0], nick, p[1], p.Count > 2 ? p[2] : "");
                    break;
                case "TOPIC":
                    if (eventTopicSet != null)
                        eventTopicSet(p[0], p[1]);
                    break;
                case "332":
                    // 332 puts our nick first, so channel and topic are p[1] and p[2], where TOPIC
                    // has them at p[0] and p[1].
                    if (eventTopicSet != null)
                        eventTopicSet(p[1], p[2]);
                    break;
                case "333":
                    if (eventTopicOwner != null)
                        eventTopicOwner(p[1], p[2], p[3]);
                    break;
                case "353":
                    {
                        // 353 is "<nick> <type> <channel> :names"; @ and + are stripped and the
                        // names appended to any gathered earlier, so pending "a" plus "@op +v"
                        // becomes "a op v".
                        string chan = p[2];
                        string names;
                        namesPending.TryGetValue(chan, out names);
                        foreach (string n in p[3].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            names = (names == null ? "" : names + " ") + n.TrimStart('@', '+');
                        namesPending[chan] = names;
                    }
                    break;
                case "366":
                    {
                        string names;
                        // 366 is "<nick> <channel> :..."; it raises the gathered list once and
                        // forgets it, and with no earlier 353 it raises nothing.
                        if (namesPending.TryGetValue(p[1], out names))
                        {
                            namesPending.Remove(p[1]);
                            if (eventNamesList != null && names != null)
                                eventNamesList(p[1], names);
                        }
                    }
                    break;
                default:
                    // Other commands and numerics, such as the message of the day, reach
                    // eventServerMessage as raw lines.
                    if (eventServerMessage != null)
                        eventServerMessage(line);
                    break;
            }
        }
    }
}
