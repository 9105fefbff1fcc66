/// <summary>
/// Names two channels; Lobby is zero, so a default ChatChannel is Lobby.
/// </summary>
public enum ChatChannel
{
    Lobby,
    Team
}
