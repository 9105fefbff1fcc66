// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections) and its Facepunch transport: this process is the host or a client.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// A string of any length is kept whole in this stub, while Unity's FixedString64Bytes holds at
    /// most 61 bytes of UTF-8 text.
    /// </summary>
    public struct FixedString64Bytes
    {
        private readonly string value;
        public FixedString64Bytes(string value) { this.value = value; }
        public static implicit operator FixedString64Bytes(string value) => new FixedString64Bytes(value);
        public override string ToString() => value ?? "";
    }

    public struct FixedString128Bytes
    {
        private readonly string value;
        public FixedString128Bytes(string value) { this.value = value; }
        public static implicit operator FixedString128Bytes(string value) => new FixedString128Bytes(value);
        public override string ToString() => value ?? "";
    }
}

namespace Unity.Netcode
{
    public interface IReaderWriter { }

    // Nothing goes on a wire here, so nothing is serialized.
    public struct BufferSerializer<T> where T : IReaderWriter
    {
        public void SerializeValue<TValue>(ref TValue value) { }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public class ServerRpcAttribute : Attribute { public bool RequireOwnership { get; set; } = true; }
    public class ClientRpcAttribute : Attribute { }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }
    public struct NetworkListEvent<T> { }

    public class NetworkList<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public int Count => items.Count;
        public T this[int index] => items[index];
        public void Add(T item) => items.Add(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Clear() => items.Clear();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsSpawned { get; internal set; }
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public class NetworkConfig { public byte[] ConnectionData = new byte[0]; }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening => IsServer || IsClient;
        private ulong nextClientId = ServerClientId + 1;

        public class ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        private void Awake()
        {
            Singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        public bool StartHost()
        {
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            Spawn(true);
            Connect(ServerClientId, NetworkConfig.ConnectionData);
            return true;
        }

        // No host runs in this process: a client stays connecting.
        public bool StartClient()
        {
            IsClient = true;
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsClient = false;
            ConnectedClientsIds.Clear();
            Spawn(false);
        }

        // Outside world: a remote client asks to connect with its payload.
        public ConnectionApprovalResponse ConnectClient(byte[] payload) => Connect(nextClientId++, payload);

        // Outside world: a client's connection ends (the local one's: the host went away).
        public void DisconnectClient(ulong clientId)
        {
            ConnectedClientsIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        // Outside world: a client calls a behaviour's ServerRpc, which then runs here with that sender.
        public void InvokeServerRpc(NetworkBehaviour behaviour, string rpcName, ulong senderClientId, params object[] args)
        {
            // RequireOwnership is not checked in this stub, so any sender's ServerRpc runs; Unity
            // Netcode refuses a RequireOwnership call from a client that does not own the object.
            var rpcParams = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = senderClientId } };
            behaviour.GetType().GetMethod(rpcName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(behaviour, args.Append(rpcParams).ToArray());
        }

        private ConnectionApprovalResponse Connect(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse();
            // The callback runs whenever it is set in this stub, where Unity Netcode calls it only
            // when NetworkConfig.ConnectionApproval is on.
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            // Pending is ignored in this stub and the answer counts as soon as the callback
            // returns, where Unity Netcode waits until Pending is false.
            if (response.Approved)
            {
                ConnectedClientsIds.Add(clientId);
                OnClientConnectedCallback?.Invoke(clientId);
            }
            return response;
        }

        private void Spawn(bool spawned)
        {
            // Every active NetworkBehaviour spawns with the host in this stub, where Unity Netcode
            // spawns only those on a spawned NetworkObject.
            foreach (var behaviour in Engine.Behaviours().OfType<NetworkBehaviour>().Where(b => b.IsSpawned != spawned))
            {
                behaviour.IsSpawned = spawned;
                if (spawned) behaviour.OnNetworkSpawn(); else behaviour.OnNetworkDespawn();
            }
        }
    }
}

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : MonoBehaviour { public ulong targetSteamId; }
}
