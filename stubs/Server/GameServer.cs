// Stands in for the game's web server and chat server: both listen on 127.0.0.1 only.
using System;
using System.Threading;

namespace Server
{
    /// <summary>
    /// Starts the web server (HTTP) and the chat server (IRC). The data folder holds release/
    /// (files listed by the update check), maps/ (.osu files taken as ranked) and avatars/
    /// (named after the account); everything else lives in memory.
    /// </summary>
    public class GameServer
    {
        public WebServer Web;
        public IrcServer Irc;

        public static GameServer Start(string dataFolder, int httpPort, int ircPort)
        {
            GameServer s = new GameServer();
            s.Web = new WebServer(dataFolder, httpPort);
            s.Irc = new IrcServer(ircPort);
            return s;
        }

        public void Stop()
        {
            Web.Stop();
            Irc.Stop();
        }

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "ServerData",
                  args.Length > 1 ? int.Parse(args[1]) : 80,
                  args.Length > 2 ? int.Parse(args[2]) : 6667);
            Console.WriteLine("listening");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// The nick a name gets in the chat, without "-osu": other players' stats are asked for by
        /// the name read back from the nick, so accounts are matched on this form.
        /// </summary>
        internal static string NameKey(string name)
        {
            string h = "";
            foreach (char c in name)
                if (c == ' ' || c < 128 && (char.IsLetterOrDigit(c) || "-^_\\[]{}`".IndexOf(c) >= 0))
                    h += c;
            if (h.Length > 0 && char.IsDigit(h[0]))
                h = "u" + h;
            return h.Replace(' ', '_').ToLowerInvariant();
        }
    }
}
