/*
 * Keeps a single chat component as a static singleton and forwards outgoing chat text, with its
 * channel, to a server RPC; GetPlayerData finds a lobby player's entry by Netcode client id.
 */
using Unity.Netcode;
using UnityEngine;

public partial class ChatManager : NetworkBehaviour
{
    public static ChatManager Instance { get; private set; }

    private void Awake()
    {
        // A second instance destroys its own GameObject and returns early, so Instance keeps
        // pointing at the first one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    public void SendChatMessage(string message, ChatChannel channel)
    {
        SendMessageServerRpc(message, channel);
    }

    /// <summary>
    /// Linear scan of LobbyManager's replicated list; returns null when no entry has that client
    /// id.
    /// </summary>
    private LobbyPlayerData? GetPlayerData(ulong clientId)
    {
        // The LobbyManager holds the list of all lobby players.
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            if (player.ClientId == clientId)
            {
                return player;
            }
        }
        return null;
    }
}
