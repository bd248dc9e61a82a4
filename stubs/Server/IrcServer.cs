// Stands in for the game's chat server: registration, channels, relaying between connected clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Server
{
    public class IrcServer
    {
        class Client
        {
            internal string Nick;
            internal string User;
            internal bool Registered;
            internal StreamWriter Writer;
            internal string Mask { get { return Nick + "!" + (User ?? Nick) + "@127.0.0.1"; } }
        }

        class Channel
        {
            internal string Name;
            internal string Topic;
            internal string TopicBy;
            internal long TopicAt;
            internal List<Client> Members = new List<Client>();
        }

        const string Host = "chat.server";

        readonly TcpListener listener;
        readonly object sync = new object();
        readonly List<Client> clients = new List<Client>();
        readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>(StringComparer.OrdinalIgnoreCase);

        public IrcServer(int port)
        {
            listener = GameServer.Listen(port, Serve);
        }

        public void Stop()
        {
            listener.Stop();
            lock (sync)
                foreach (Client c in clients.ToList())
                    c.Writer.BaseStream.Close();
        }

        void Serve(TcpClient t)
        {
            Client c = new Client();
            try
            {
                using (t)
                {
                    NetworkStream s = t.GetStream();
                    c.Writer = new StreamWriter(s, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                    lock (sync)
                        clients.Add(c);
                    StreamReader reader = new StreamReader(s, new UTF8Encoding(false));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        lock (sync)
                            if (!Handle(c, line))
                                break;
                }
            }
            catch (Exception)
            {
            }
            lock (sync)
                if (clients.Contains(c))
                    Quit(c, "Connection closed");
        }

        void Send(Client c, string line)
        {
            try
            {
                c.Writer.WriteLine(line);
            }
            catch (Exception)
            {
            }
        }

        void Reply(Client c, string numeric, string text)
        {
            Send(c, ":" + Host + " " + numeric + " " + (c.Nick ?? "*") + " " + text);
        }

        Client FindNick(string nick)
        {
            return clients.FirstOrDefault(x => x.Nick != null && string.Equals(x.Nick, nick, StringComparison.OrdinalIgnoreCase));
        }

        IEnumerable<Client> Neighbours(Client c)
        {
            return channels.Values.Where(ch => ch.Members.Contains(c)).SelectMany(ch => ch.Members).Where(x => x != c).Distinct();
        }

        void Quit(Client c, string message)
        {
            if (c.Registered)
                foreach (Client x in Neighbours(c).ToList())
                    Send(x, ":" + c.Mask + " QUIT :" + message);
            foreach (Channel ch in channels.Values.ToList())
                Leave(ch, c);
            clients.Remove(c);
        }

        void Leave(Channel ch, Client c)
        {
            ch.Members.Remove(c);
            if (ch.Members.Count == 0)
                channels.Remove(ch.Name);
        }

        void Names(Client c, Channel ch)
        {
            Reply(c, "353", "= " + ch.Name + " :" + string.Join(" ", ch.Members.Select(x => x.Nick)));
            Reply(c, "366", ch.Name + " :End of /NAMES list.");
        }

        static bool ValidNick(string nick)
        {
            return nick.Length > 0 && !char.IsDigit(nick[0]) && nick[0] != '-' &&
                nick.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || "-^_\\[]{}`|".IndexOf(ch) >= 0));
        }

        /// <summary>
        /// Returns false when the client quits.
        /// </summary>
        bool Handle(Client c, string line)
        {
            string trailing = null;
            if (line.StartsWith(":"))
                line = line.IndexOf(' ') < 0 ? "" : line.Substring(line.IndexOf(' ') + 1);
            int colon = line.IndexOf(" :");
            if (colon >= 0)
            {
                trailing = line.Substring(colon + 2);
                line = line.Remove(colon);
            }
            List<string> p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (trailing != null)
                p.Add(trailing);
            if (p.Count == 0)
                return true;
            string command = p[0].ToUpperInvariant();
            p.RemoveAt(0);

            if (command == "QUIT")
            {
                Quit(c, p.Count > 0 ? p[0] : "");
                return false;
            }
            if (command == "PING")
            {
                Send(c, ":" + Host + " PONG " + Host + " :" + (p.Count > 0 ? p[0] : ""));
                return true;
            }
            if (command == "PONG")
                return true;
            if (command == "NICK")
            {
                if (p.Count == 0)
                    Reply(c, "431", ":No nickname given");
                else if (!ValidNick(p[0]))
                    Reply(c, "432", p[0] + " :Erroneous nickname");
                else if (FindNick(p[0]) != null && FindNick(p[0]) != c)
                    Reply(c, "433", p[0] + " :Nickname is already in use");
                else if (!c.Registered)
                {
                    c.Nick = p[0];
                    Register(c);
                }
                else
                {
                    string mask = c.Mask;
                    foreach (Client x in Neighbours(c).ToList())
                        Send(x, ":" + mask + " NICK :" + p[0]);
                    Send(c, ":" + mask + " NICK :" + p[0]);
                    c.Nick = p[0];
                }
                return true;
            }
            if (command == "USER")
            {
                if (c.Registered)
                    Reply(c, "462", ":You may not reregister");
                else if (p.Count < 4)
                    Reply(c, "461", "USER :Not enough parameters");
                else
                {
                    c.User = p[0];
                    Register(c);
                }
                return true;
            }
            if (!c.Registered)
            {
                Reply(c, "451", ":You have not registered");
                return true;
            }

            Channel chan = null;
            if (p.Count > 0)
                channels.TryGetValue(p[0], out chan);

            switch (command)
            {
                case "JOIN":
                    if (p.Count == 0)
                    {
                        Reply(c, "461", "JOIN :Not enough parameters");
                        break;
                    }
                    foreach (string name in p[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!name.StartsWith("#") || name.Length < 2)
                        {
                            Reply(c, "403", name + " :No such channel");
                            continue;
                        }
                        Channel ch;
                        if (!channels.TryGetValue(name, out ch))
                            channels[name] = ch = new Channel { Name = name };
                        if (ch.Members.Contains(c))
                            continue;
                        ch.Members.Add(c);
                        foreach (Client x in ch.Members)
                            Send(x, ":" + c.Mask + " JOIN :" + ch.Name);
                        if (ch.Topic != null)
                        {
                            Reply(c, "332", ch.Name + " :" + ch.Topic);
                            Reply(c, "333", ch.Name + " " + ch.TopicBy + " " + ch.TopicAt);
                        }
                        Names(c, ch);
                    }
                    break;
                case "PART":
                    if (p.Count == 0)
                    {
                        Reply(c, "461", "PART :Not enough parameters");
                        break;
                    }
                    foreach (string name in p[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Channel ch;
                        if (!channels.TryGetValue(name, out ch) || !ch.Members.Contains(c))
                        {
                            Reply(c, "442", name + " :You're not on that channel");
                            continue;
                        }
                        foreach (Client x in ch.Members)
                            Send(x, ":" + c.Mask + " PART " + ch.Name + (p.Count > 1 ? " :" + p[1] : ""));
                        Leave(ch, c);
                    }
                    break;
                case "PRIVMSG":
                case "NOTICE":
                    if (p.Count < 2)
                    {
                        Reply(c, "412", ":No text to send");
                        break;
                    }
                    if (p[0].StartsWith("#"))
                    {
                        if (chan != null)
                            foreach (Client x in chan.Members)
                                if (x != c)
                                    Send(x, ":" + c.Mask + " " + command + " " + chan.Name + " :" + p[1]);
                    }
                    else
                    {
                        Client target = FindNick(p[0]);
                        if (target == null)
                            Reply(c, "401", p[0] + " :No such nick/channel");
                        else
                            Send(target, ":" + c.Mask + " " + command + " " + target.Nick + " :" + p[1]);
                    }
                    break;
                case "NAMES":
                    if (chan != null)
                        Names(c, chan);
                    else
                        Reply(c, "366", (p.Count > 0 ? p[0] : "*") + " :End of /NAMES list.");
                    break;
                case "TOPIC":
                    if (chan == null || !chan.Members.Contains(c))
                        Reply(c, "442", (p.Count > 0 ? p[0] : "*") + " :You're not on that channel");
                    else if (p.Count < 2)
                    {
                        if (chan.Topic == null)
                            Reply(c, "331", chan.Name + " :No topic is set");
                        else
                            Reply(c, "332", chan.Name + " :" + chan.Topic);
                    }
                    else
                    {
                        chan.Topic = p[1];
                        chan.TopicBy = c.Nick;
                        chan.TopicAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                        foreach (Client x in chan.Members)
                            Send(x, ":" + c.Mask + " TOPIC " + chan.Name + " :" + chan.Topic);
                    }
                    break;
                case "KICK":
                    {
                        Client target = p.Count > 1 ? FindNick(p[1]) : null;
                        if (chan == null || target == null || !chan.Members.Contains(target))
                            Reply(c, "441", (p.Count > 1 ? p[1] : "*") + " :They aren't on that channel");
                        else if (!c.Nick.EndsWith("chatadmin", StringComparison.OrdinalIgnoreCase))
                            Reply(c, "482", chan.Name + " :You're not channel operator");
                        else
                        {
                            foreach (Client x in chan.Members)
                                Send(x, ":" + c.Mask + " KICK " + chan.Name + " " + target.Nick + " :" + (p.Count > 2 ? p[2] : c.Nick));
                            Leave(chan, target);
                        }
                    }
                    break;
                // Any command not handled above, such as MODE, WHO, LIST or USERHOST, gets 421
                // here, where a standard IRC server answers them.
                default:
                    Reply(c, "421", command + " :Unknown command");
                    break;
            }
            return true;
        }

        /// <summary>
        /// Registration completes on whichever of NICK or USER arrives second, and only 001 and 422
        /// are sent. A standard IRC server sends 001 to 004 at this point, and usually 005 as well.
        /// </summary>
        void Register(Client c)
        {
            if (c.Registered || c.Nick == null || c.User == null)
                return;
            c.Registered = true;
            Reply(c, "001", ":Welcome to the chat, " + c.Nick);
            Reply(c, "422", ":MOTD File is missing");
        }
    }
}
