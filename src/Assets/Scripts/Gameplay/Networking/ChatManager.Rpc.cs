using Unity.Netcode;

public partial class ChatManager
{
    [ServerRpc(RequireOwnership = false)]
    private void SendMessageServerRpc(string message, ChatChannel channel, ServerRpcParams rpcParams = default)
    {
        LobbyPlayerData? sender = GetPlayerData(rpcParams.Receive.SenderClientId);
        if (!sender.HasValue) return;

        ReceiveMessageClientRpc(new ChatMessageData
        {
            MessageContent = message,
            SenderName = sender.Value.SteamName,
            Channel = channel,
            SenderTeam = sender.Value.Team
        });
    }

    [ClientRpc]
    private void ReceiveMessageClientRpc(ChatMessageData messageData)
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
