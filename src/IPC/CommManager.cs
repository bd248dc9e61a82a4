/*
 * Uses a static TCP listener as a signal: each incoming connection is closed at once, and on the
 * UI thread the song list is refreshed or play song select is opened.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using System.Net.Sockets;
using System.Windows.Forms;
using osu.GameModes;

namespace osu.IPC
{
    public class CommManager : MarshalByRefObject
    {
        public static TcpListener tcp;

        /// <summary>
        /// Accept callback that re-arms itself at the end, so tcp must already be listening with a
        /// first BeginAcceptSocket(ChangeMode, …) issued.
        /// </summary>
        public static void ChangeMode(IAsyncResult ar)
        {
            tcp.EndAcceptSocket(ar).Close();

            // BeginInvoke runs the mode change on the form's thread rather than on the thread
            // running the callback.
            if (GameBase.Form != null)
                GameBase.Form.BeginInvoke((MethodInvoker)delegate
                {
                    //refresh song select if it's open
                    if (GameBase.GameState == GameStates.SelectEdit || GameBase.GameState == GameStates.SelectPlay)
                        SongSelectionMenu.Refresh();
                    //otherwise change mode to song select
                    else if (GameBase.Instance != null)
                        GameBase.Instance.ChangeMode(GameStates.SelectPlay);
                });

            tcp.BeginAcceptSocket(ChangeMode, null);
        }


    }
}
