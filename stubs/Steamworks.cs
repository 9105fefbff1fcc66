// Stand-in for Steam (Facepunch.Steamworks: Steamworks, Steamworks.Data): one in-process backend with users, friends, lobbies, voice and P2P packets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public override string ToString() => Value.ToString();
    }

    public enum Result { OK = 1 }
    public enum RoomEnter { Success = 1, DoesntExist = 2, Full = 4 }
    public enum P2PSend { Unreliable = 0, Reliable = 2 }
    public enum BeginAuthResult { OK = 0, InvalidTicket = 1, DuplicateRequest = 2 }

    public class AuthTicket { public byte[] Data; }

    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }

    public static class SteamClient
    {
        private static readonly Queue<Action> callbacks = new Queue<Action>();
        public static SteamId SteamId { get; private set; }
        public static bool IsValid { get; private set; }

        // Outside world: the local user signs in to a fresh backend.
        public static void SignIn(string name)
        {
            callbacks.Clear();
            SteamFriends.names.Clear();
            SteamFriends.friends.Clear();
            SteamMatchmaking.lobbies.Clear();
            SteamNetworking.incoming.Clear();
            SteamNetworking.Sent.Clear();
            SteamUser.VoiceRecord = false;
            SteamUser.tickets.Clear();
            SteamUser.sessions.Clear();
            SteamId = SteamFriends.AddUser(name, false);
            IsValid = true;
        }

        public static void RunCallbacks()
        {
            while (callbacks.Count > 0) callbacks.Dequeue()();
        }

        /// <summary>
        /// Only clears IsValid, unlike the library, which shuts down the Steam API.
        /// </summary>
        public static void Shutdown() => IsValid = false;

        internal static void Queue(Action callback) => callbacks.Enqueue(callback);
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }

        public string Name => SteamFriends.names.TryGetValue(Id, out var name) ? name : null;
        public bool IsPlayingThisGame => GameInfo.HasValue;

        public FriendGameInfo? GameInfo
        {
            get
            {
                ulong id = Id;
                var lobby = SteamMatchmaking.lobbies.Values.FirstOrDefault(l => l.members.Contains(id));
                return lobby == null ? null : new FriendGameInfo { Lobby = new Lobby(lobby.id) };
            }
        }

        /// <summary>
        /// Completes at once without fetching anything, whereas the library asks Steam for the
        /// user's info.
        /// </summary>
        public Task RequestInfoAsync() => Task.CompletedTask;

        public struct FriendGameInfo { public Lobby? Lobby; }
    }

    public static class SteamFriends
    {
        internal static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
        internal static readonly List<ulong> friends = new List<ulong>();
        private static ulong lastId = 76561197960265728;
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        public static IEnumerable<Friend> GetFriends() => friends.Select(id => new Friend(id)).ToList();

        // A plain square in a colour of the user's own.
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId)
        {
            if (!names.ContainsKey(steamId)) return Task.FromResult<Image?>(null);
            byte[] rgba = BitConverter.GetBytes((uint)(steamId.Value * 2654435761) | 0xFF000000);
            var data = new byte[64 * 64 * 4];
            for (int i = 0; i < data.Length; i++) data[i] = rgba[i % 4];
            return Task.FromResult<Image?>(new Image { Width = 64, Height = 64, Data = data });
        }

        // Outside world: a user of Steam, a friend of the local user or not.
        public static SteamId AddUser(string name, bool friend)
        {
            ulong id = ++lastId;
            names[id] = name;
            if (friend) friends.Add(id);
            return id;
        }

        // Outside world: a friend invites the local user to the lobby they are in; false when they are in none.
        public static bool Invite(SteamId friend)
        {
            var lobby = new Friend(friend).GameInfo?.Lobby;
            if (lobby.HasValue) SteamClient.Queue(() => OnGameLobbyJoinRequested?.Invoke(lobby.Value, friend));
            return lobby.HasValue;
        }
    }

    public static class SteamMatchmaking
    {
        internal class LobbyState
        {
            public ulong id;
            public ulong owner;
            public int maxMembers;
            public bool isPublic;
            public readonly Dictionary<string, string> data = new Dictionary<string, string>();
            public readonly List<ulong> members = new List<ulong>();
        }

        internal static readonly Dictionary<ulong, LobbyState> lobbies = new Dictionary<ulong, LobbyState>();
        private static ulong lastLobbyId = 109775240000000000;
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;

        public static LobbyQuery LobbyList => new LobbyQuery();

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            var lobby = CreateLobbyFor(SteamClient.SteamId, maxMembers);
            SteamClient.Queue(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
            Entered(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        // Outside world: another user creates a lobby on their own machine.
        public static Lobby CreateLobbyFor(SteamId owner, int maxMembers)
        {
            var state = new LobbyState { id = ++lastLobbyId, owner = owner, maxMembers = maxMembers };
            state.members.Add(owner);
            lobbies[state.id] = state;
            return new Lobby(state.id);
        }

        internal static void Entered(Lobby lobby) => SteamClient.Queue(() => OnLobbyEntered?.Invoke(lobby));
    }

    public static class SteamUser
    {
        private static readonly List<byte> captured = new List<byte>();
        private static bool recording;
        internal static readonly List<(byte[] data, ulong owner)> tickets = new List<(byte[], ulong)>();
        internal static readonly HashSet<ulong> sessions = new HashSet<ulong>();

        public static AuthTicket GetAuthSessionTicket() => TicketFor(SteamClient.SteamId);

        // Outside world: Steam issues a user a ticket that proves who they are.
        public static AuthTicket TicketFor(SteamId user)
        {
            var data = Guid.NewGuid().ToByteArray();
            tickets.Add((data, user));
            return new AuthTicket { Data = data };
        }

        /// <summary>
        /// Checks the ticket against the issued list and answers at once. The library only starts
        /// validation here and reports the outcome later by callback.
        /// </summary>
        public static BeginAuthResult BeginAuthSession(byte[] ticketData, SteamId steamid)
        {
            if (!tickets.Any(t => t.owner == steamid && t.data.SequenceEqual(ticketData))) return BeginAuthResult.InvalidTicket;
            return sessions.Add(steamid) ? BeginAuthResult.OK : BeginAuthResult.DuplicateRequest;
        }

        public static void EndAuthSession(SteamId steamid) => sessions.Remove(steamid);

        public static bool VoiceRecord
        {
            get => recording;
            set
            {
                recording = value;
                if (!value) captured.Clear();
            }
        }

        public static bool HasVoiceData => captured.Count > 0;

        public static byte[] ReadVoiceDataBytes()
        {
            byte[] data = captured.ToArray();
            captured.Clear();
            return data;
        }

        // The "codec" passes 16-bit mono PCM through.
        public static int DecompressVoice(Stream input, int length, Stream output)
        {
            var buffer = new byte[length];
            int read = input.Read(buffer, 0, length);
            output.Write(buffer, 0, read);
            return read;
        }

        // Outside world: the microphone hears 16-bit mono PCM, kept only while recording.
        public static void Hear(byte[] pcm)
        {
            if (recording) captured.AddRange(pcm);
        }
    }

    public static class SteamNetworking
    {
        internal static readonly Queue<P2Packet> incoming = new Queue<P2Packet>();
        // Outside world: the packets sent, each with its receiver's id.
        public static readonly List<P2Packet> Sent = new List<P2Packet>();

        /// <summary>
        /// Sends nothing and always reports success: the packet is only recorded in Sent, whereas
        /// Facepunch.Steamworks hands it to Steam.
        /// </summary>
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            Sent.Add(new P2Packet { SteamId = steamid, Data = length < 0 ? data : data.Take(length).ToArray() });
            return true;
        }

        /// <summary>
        /// The channel argument is ignored, so every channel sees every queued packet, unlike
        /// Steam, which keeps packets per channel.
        /// </summary>
        public static bool IsP2PPacketAvailable(int channel = 0) => incoming.Count > 0;
        public static P2Packet? ReadP2PPacket(int channel = 0) => incoming.Count > 0 ? incoming.Dequeue() : null;

        // Outside world: a packet that another user sent here arrives.
        public static void Deliver(SteamId from, byte[] data) => incoming.Enqueue(new P2Packet { SteamId = from, Data = data });
    }
}

namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }

    public struct Lobby
    {
        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }

        private SteamMatchmaking.LobbyState State => SteamMatchmaking.lobbies.TryGetValue(Id, out var state) ? state : null;
        public Friend Owner => new Friend(State.owner);
        public IEnumerable<Friend> Members => State.members.Select(id => new Friend(id));
        public IEnumerable<KeyValuePair<string, string>> Data => State.data;

        public bool SetData(string key, string value)
        {
            State.data[key] = value;
            return true;
        }

        public string GetData(string key) => State != null && State.data.TryGetValue(key, out var value) ? value : "";

        public bool SetPublic()
        {
            State.isPublic = true;
            return true;
        }

        public Task<RoomEnter> Join()
        {
            var state = State;
            if (state == null) return Task.FromResult(RoomEnter.DoesntExist);
            if (state.members.Count >= state.maxMembers) return Task.FromResult(RoomEnter.Full);
            if (!state.members.Contains(SteamClient.SteamId)) state.members.Add(SteamClient.SteamId);
            SteamMatchmaking.Entered(this);
            return Task.FromResult(RoomEnter.Success);
        }

        public void Leave()
        {
            var state = State;
            if (state == null) return;
            state.members.Remove(SteamClient.SteamId);
            if (state.members.Count == 0) SteamMatchmaking.lobbies.Remove(Id);
        }
    }

    public struct LobbyQuery
    {
        private List<KeyValuePair<string, string>> filters;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            var query = this;
            query.filters = (filters ?? new List<KeyValuePair<string, string>>()).Append(new KeyValuePair<string, string>(key, value)).ToList();
            return query;
        }

        /// <summary>
        /// When nothing matches, this gives an empty array, whereas Facepunch.Steamworks returns
        /// null.
        /// </summary>
        public Task<Lobby[]> RequestAsync()
        {
            var wanted = filters ?? new List<KeyValuePair<string, string>>();
            return Task.FromResult(SteamMatchmaking.lobbies.Values
                .Where(l => l.isPublic && wanted.All(f => l.data.TryGetValue(f.Key, out var v) && v == f.Value))
                .Select(l => new Lobby(l.id)).ToArray());
        }
    }
}
