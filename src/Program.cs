/*
 * Lets only one instance run. The first binds a loopback TCP listener on a fixed port and waits
 * for connections from later starts; a later start finds the port taken, connects once and exits.
 * The game then runs in GameBase, and any exception it throws is shown in an ErrorDialog.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using osu.Game_Modes.Editor_Forms;
using osu.IPC;

namespace osu
{
    internal static class Program
    {
        private const int IPC_PORT = 13380;

        [STAThread]
        private static void Main(string[] args)
        {
            bool startupNewFiles = false;
            // Files are accepted before the directory change, so relative paths resolve from where
            // the game was launched.
            foreach (string file in args)
                startupNewFiles |= GameBase.AcceptNewFile(file);

            Environment.CurrentDirectory = Path.GetDirectoryName(Application.ExecutablePath);

            try
            {
                CommManager.tcp = new TcpListener(IPAddress.Loopback, IPC_PORT);
                CommManager.tcp.Start();
            }
            catch (SocketException)
            {
                using (TcpClient client = new TcpClient())
                    client.Connect(IPAddress.Loopback, IPC_PORT);
                return;
            }
            CommManager.tcp.BeginAcceptSocket(CommManager.ChangeMode, null);

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            try
            {
                new GameBase(startupNewFiles).Run();
            }
            catch (Exception e)
            {
                new ErrorDialog(e.ToString()).ShowDialog();
            }
        }
    }
}
