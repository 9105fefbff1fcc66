/*
 * Describes one lobby player for replication in LobbyPlayers: Steam id, Netcode client id, display
 * name and team, serialized in field order.
 */
using Unity.Collections;
using Unity.Netcode;
using System;

public struct LobbyPlayerData : INetworkSerializable, IEquatable<LobbyPlayerData>
{
    public ulong SteamId;
    public ulong ClientId;
    public FixedString64Bytes SteamName;
    public Team Team;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref SteamId);
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref SteamName);
        serializer.SerializeValue(ref Team);
    }

    /// <summary>
    /// Two entries are equal when their Steam ids match, whatever their team, name or client id.
    /// </summary>
    public bool Equals(LobbyPlayerData other)
    {
        return SteamId == other.SteamId;
    }
}
