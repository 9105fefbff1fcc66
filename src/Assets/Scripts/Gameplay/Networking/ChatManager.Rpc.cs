/*
 * Relays chat through the server. A client calls SendMessageServerRpc, which looks up the sender's
 * lobby entry, stamps the message with their Steam name and team, and sends it out with
 * ReceiveMessageClientRpc. Team messages are sent to that team's clients and checked again on
 * arrival before UIManager displays them.
 */
using System.Collections.Generic;
using Unity.Netcode;

public partial class ChatManager
{
    [ServerRpc(RequireOwnership = false)]
    private void SendMessageServerRpc(string message, ChatChannel channel, ServerRpcParams rpcParams = default)
    {
        LobbyPlayerData? sender = GetPlayerData(rpcParams.Receive.SenderClientId);
        // Messages from a client with no lobby entry are dropped.
        if (!sender.HasValue) return;

        // Team messages are sent only to the sender's team.
        var clientRpcParams = default(ClientRpcParams);
        if (channel == ChatChannel.Team)
        {
            var teamClientIds = new List<ulong>();
            foreach (var player in LobbyManager.Instance.LobbyPlayers)
            {
                if (player.Team == sender.Value.Team) teamClientIds.Add(player.ClientId);
            }
            // Lobby messages keep the default params, which send to every client.
            clientRpcParams.Send.TargetClientIds = teamClientIds;
        }

        ReceiveMessageClientRpc(new ChatMessageData
        {
            MessageContent = message,
            SenderName = sender.Value.SteamName,
            Channel = channel,
            SenderTeam = sender.Value.Team
        }, clientRpcParams);
    }

    [ClientRpc]
    private void ReceiveMessageClientRpc(ChatMessageData messageData, ClientRpcParams clientRpcParams = default)
    {
        // Team messages are shown only to the sender's team.
        if (messageData.Channel == ChatChannel.Team)
        {
            LobbyPlayerData? localPlayer = GetPlayerData(NetworkManager.LocalClientId);
            if (!localPlayer.HasValue || localPlayer.Value.Team != messageData.SenderTeam) return;
        }
        UIManager.Instance.DisplayChatMessage(messageData);
    }
}
