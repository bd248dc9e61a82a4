// Stands in for the game's web server and chat server: both listen on 127.0.0.1 only.
using System;
using System.Net;
using System.Net.Sockets;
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
            Start(args.Length > 0 ? args[0] : "ServerData", 80, 6667);
            Console.WriteLine("listening");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 and serves each connection on a thread of its own until the listener is stopped.
        /// </summary>
        internal static TcpListener Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        new Thread(() => serve(c)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
