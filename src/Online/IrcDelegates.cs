/*
 * Callback signatures for IRC events, each passing the channel, users and text as plain strings.
 */
namespace osu.Online
{

    /// <summary>
    /// A chat message, passed as its channel, the sender's name and the text.
    /// </summary>
    public delegate void RecvMessage(string IrcChannel, string Username, string Message);
    public delegate void CommandReceived(string IrcCommand);

    public delegate void Kick(string IrcChannel, string UserKicker, string UserKicked, string KickMessage);
    public delegate void Mode(string IrcChannel, string IrcUser, string UserMode);
    public delegate void NamesList(string IrcChannel, string UserNames);
    public delegate void Part(string IrcChannel, string IrcUser);
    public delegate void TopicOwner(string IrcChannel, string IrcUser, string TopicDate);
    public delegate void TopicSet(string IrcChannel, string IrcTopic);
    public delegate void Join(string IrcChannel, string IrcUser);
    /// <summary>
    /// Nick changes and quits carry no channel, only user names and text.
    /// </summary>
    public delegate void NickChange(string UserOldNick, string UserNewNick);
    public delegate void Quit(string UserQuit, string QuitMessage);

    public delegate void ServerMessage(string ServerMessage);
}; //Namespace
