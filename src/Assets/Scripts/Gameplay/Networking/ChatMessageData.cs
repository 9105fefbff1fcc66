/*
 * Holds one chat message for network transfer, with fixed-size text fields, the channel and the
 * sender's team, written and read in field order.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public struct ChatMessageData : INetworkSerializable
{
    /// <summary>
    /// The fixed string type caps message storage at a set byte size.
    /// </summary>
    public FixedString128Bytes MessageContent;
    public FixedString64Bytes SenderName;
    public ChatChannel Channel;
    public Team SenderTeam;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref MessageContent);
        serializer.SerializeValue(ref SenderName);
        serializer.SerializeValue(ref Channel);
        serializer.SerializeValue(ref SenderTeam);
    }
}
