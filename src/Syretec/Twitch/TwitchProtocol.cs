/*
 * States of a Twitch account link; Disconnected is 0 and so the default.
 */
namespace Syretec.Twitch
{
    public enum TwitchLinkState
    {
        Disconnected,
        Starting,
        AwaitingUser,
        Linking,
        Connected,
        Disconnecting,
        ConnectFailed,
        CodeExpired,
        DisconnectFailed,
    }
}
