/*
 * Runs the Steam lobby and Netcode session as a persistent singleton, finding or spawning a
 * NetworkManager and hooking Steam and Netcode events whenever LobbyScene loads. Hosting creates a
 * Steam lobby, stores the host's Steam id, a random six-letter code and the password in lobby
 * data, then starts the host. Joining enters a Steam lobby, and OnLobbyEntered then starts a
 * client aimed at the host's Steam id, sending the client's Steam id plus an auth ticket as the
 * connection payload. On the server, ApprovalCheck verifies that payload and records a
 * client-to-Steam-id mapping, which AddPlayerToList needs before it adds a team-balanced entry to
 * the replicated LobbyPlayers list. Shutdown clears server state, leaves the Steam lobby, stops
 * networking and returns the UI to the find-lobby panel.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;
using Steamworks.Data;
using Netcode.Transports.Facepunch;
using Unity.Netcode;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;

public class LobbyManager : NetworkBehaviour
{
    public static LobbyManager Instance { get; private set; }
    public NetworkManager NetworkManager => networkManager;
    [SerializeField] private GameObject networkManagerPrefab;
    private NetworkManager networkManager;

    private const string HostAddressKey = "HostAddress";
    private const string LobbyCodeKey = "LobbyCode";
    private const string LobbyPasswordKey = "LobbyPassword";

    private const int MAX_PLAYERS_PER_TEAM = 4;
    private const int MAX_LOBBY_SIZE = 8;

    /// <summary>
    /// Replicated to every client; in this class it is changed only on server paths, and entries
    /// are looked up by ClientId.
    /// </summary>
    public NetworkList<LobbyPlayerData> LobbyPlayers = new NetworkList<LobbyPlayerData>();

    /// <summary>
    /// Server-side map from Netcode client id to the Steam id verified in ApprovalCheck; each
    /// entry's Steam auth session is ended on removal or shutdown.
    /// </summary>
    private Dictionary<ulong, ulong> clientIdToSteamId = new Dictionary<ulong, ulong>();

    public Lobby CurrentLobby { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // Survives scene loads so lobby state and event hooks persist; a duplicate from a reloaded
        // scene is destroyed above.
        DontDestroyOnLoad(gameObject);
    }

    private void OnEnable()
    {
        // InitializeNetworkManager is reached through sceneLoaded, so the NetworkManager is looked
        // up again each time LobbyScene loads.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (networkManager != null)
        {
            UnsubscribeFromEvents();
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "LobbyScene")
        {
            InitializeNetworkManager();
        }
    }

    private void InitializeNetworkManager()
    {
        // Reuses a NetworkManager already in the scene; otherwise the prefab is instantiated and
        // must carry a NetworkManager component.
        networkManager = FindFirstObjectByType<NetworkManager>();
        if (networkManager == null)
        {
            networkManager = Instantiate(networkManagerPrefab).GetComponent<NetworkManager>();
        }
        // Unsubscribing first keeps handlers from being attached twice when LobbyScene loads more
        // than once, since removing a delegate that is not attached does nothing.
        UnsubscribeFromEvents();
        SubscribeToEvents();
    }

    private void SubscribeToEvents()
    {
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;

        networkManager.ConnectionApprovalCallback += ApprovalCheck;
        networkManager.OnClientConnectedCallback += OnClientConnectedCallback;
        networkManager.OnClientDisconnectCallback += OnClientDisconnectCallback;
    }

    private void UnsubscribeFromEvents()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;

        if (networkManager != null)
        {
            networkManager.ConnectionApprovalCallback -= ApprovalCheck;
            networkManager.OnClientConnectedCallback -= OnClientConnectedCallback;
            networkManager.OnClientDisconnectCallback -= OnClientDisconnectCallback;
        }
    }

    private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // The host is checked here before it has an entry, so the count covers only players
        // already added.
        if (LobbyPlayers.Count >= MAX_LOBBY_SIZE)
        {
            response.Approved = false;
            response.Reason = "Lobby is full.";
            return;
        }

        ulong steamId;
        // The host's own connection carries no payload, so its Steam id comes from the local Steam
        // client.
        if (request.ClientNetworkId == networkManager.LocalClientId) // This is the Host
        {
            steamId = SteamClient.SteamId;
        }
        else // This is a Client
        {
            // Payload layout built in OnLobbyEntered: the first 8 bytes are the client's Steam id
            // in BitConverter byte order, followed by the auth ticket bytes.
            var data = request.Payload;
            if (data == null || data.Length < sizeof(ulong))
            {
                response.Approved = false;
                return;
            }
            steamId = System.BitConverter.ToUInt64(data, 0);
            // The rest of the payload is the client's Steam auth ticket, which proves that Steam id is theirs.
            if (SteamUser.BeginAuthSession(data.Skip(sizeof(ulong)).ToArray(), steamId) != BeginAuthResult.OK)
            {
                response.Approved = false;
                return;
            }
        }

        // Indexer assignment overwrites an earlier mapping for the same client id instead of
        // throwing.
        clientIdToSteamId[request.ClientNetworkId] = steamId;

        response.Approved = true;
        // Pending false completes approval within this callback rather than deferring it.
        response.CreatePlayerObject = true;
        response.Pending = false;
    }

    private void OnClientConnectedCallback(ulong clientId)
    {
        // Clients also receive this callback, but only the server edits LobbyPlayers.
        if (!IsServer) return;
        Debug.Log($"[Server] Client {clientId} connected, adding to list.");
        AddPlayerToList(clientId);
    }

    private void OnClientDisconnectCallback(ulong clientId)
    {
        if (IsServer)
        {
            // If the server sees the host's own client id disconnect, the whole session ends.
            if (clientId == NetworkManager.ServerClientId)
            {
                Debug.Log("[Server] Host disconnected. Shutting down lobby.");
                Shutdown();
            }
            else
            {
                Debug.Log($"[Server] Client {clientId} disconnected. Removing from list.");
                RemovePlayerFromList(clientId);
            }
        }
        else if (clientId == networkManager.LocalClientId)
        {
            Debug.Log("[Client] We have been disconnected from the server.");
            Shutdown();
        }
    }

    public void LeaveLobby()
    {
        Debug.Log("LeaveLobby button clicked.");
        Shutdown();
    }

    private void Shutdown()
    {
        Debug.Log("Shutdown() called.");

        // Server state is cleared before networkManager.Shutdown, while LobbyPlayers is still
        // writable, and each auth session begun in ApprovalCheck is ended.
        if (IsServer)
        {
            Debug.Log("[Server] Clearing server state before shutdown.");
            LobbyPlayers.Clear();
            foreach (var steamId in clientIdToSteamId.Values) SteamUser.EndAuthSession(steamId);
            clientIdToSteamId.Clear();
        }

        // Resetting the struct to default makes its Id invalid, so a repeated Shutdown skips
        // Leave.
        if (CurrentLobby.Id.IsValid)
        {
            CurrentLobby.Leave();
            CurrentLobby = default;
        }

        // IsListening skips shutting down a NetworkManager that was never started or has already
        // stopped.
        if (networkManager != null && networkManager.IsListening)
        {
            networkManager.Shutdown();
        }

        // Host loss, client disconnect and LeaveLobby all end here, returning to the find-lobby
        // panel with the player cards cleared.
        UIManager.Instance.ShowFindLobbyPanel();
        UIManager.Instance.ClearPlayerCards();
    }

    /// <summary>
    /// Runs on every client, the host included, so each one rebuilds its player cards after a list
    /// change.
    /// </summary>
    [ClientRpc]
    private void RefreshLobbyUIClientRpc()
    {
        UIManager.Instance.RefreshPlayerCards();
    }

    private void AddPlayerToList(ulong clientId)
    {
        // Only clients that passed ApprovalCheck have a mapped Steam id; any other client id is
        // skipped without adding an entry.
        if (clientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            foreach (var player in LobbyPlayers)
            {
                // A client already in the list returns early, so a repeated connect callback adds
                // no duplicate.
                if (player.ClientId == clientId) return;
            }

            int blueCount = 0;
            int redCount = 0;
            foreach (var player in LobbyPlayers)
            {
                // Every player not on Blue is counted as Red.
                if (player.Team == Team.Blue) blueCount++;
                else redCount++;
            }

            // Ties go to Blue: with 2 Blue and 2 Red the new player joins Blue, and with 2 Blue
            // and 1 Red they join Red.
            Team teamToAssign = (redCount < blueCount) ? Team.Red : Team.Blue;

            // SteamName is the Steam persona name for that id, stored in a 64-byte fixed string.
            LobbyPlayers.Add(new LobbyPlayerData
            {
                SteamId = steamId,
                ClientId = clientId,
                SteamName = new Friend(new SteamId { Value = steamId }).Name,
                Team = teamToAssign
            });

            RefreshLobbyUIClientRpc();
        }
    }

    private void RemovePlayerFromList(ulong clientId)
    {
        // Writing to LobbyPlayers needs a spawned object, so after despawn this returns before
        // ending any auth session.
        if (!IsSpawned) return;

        if (clientIdToSteamId.ContainsKey(clientId))
        {
            SteamUser.EndAuthSession(clientIdToSteamId[clientId]);
            clientIdToSteamId.Remove(clientId);
        }

        // Stops at the first match; AddPlayerToList never adds a second entry for the same client
        // id.
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == clientId)
            {
                LobbyPlayers.RemoveAt(i);
                RefreshLobbyUIClientRpc();
                break;
            }
        }
        UpdateLobbyUIClientRpc();
    }

    [ClientRpc]
    private void UpdateLobbyUIClientRpc()
    {
        UIManager.Instance.RefreshPlayerCards();
    }

    public void RequestTeamSwitch()
    {
        Debug.Log("[Client] Sending SwitchTeam RPC to the server.");
        SwitchTeamServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void SwitchTeamServerRpc(ServerRpcParams rpcParams = default)
    {
        var senderClientId = rpcParams.Receive.SenderClientId;
        Debug.Log($"[Server] Received SwitchTeam RPC from Client ID: {senderClientId}");

        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == senderClientId)
            {
                LobbyPlayerData playerData = LobbyPlayers[i];

                Team newTeam = (playerData.Team == Team.Blue) ? Team.Red : Team.Blue;

                int teamCount = 0;
                foreach (var p in LobbyPlayers)
                {
                    if (p.Team == newTeam) teamCount++;
                }

                // Example: with a cap of 4, a Blue player stays put when Red already has 4
                // players.
                if (teamCount >= MAX_PLAYERS_PER_TEAM)
                {
                    Debug.LogWarning($"[Server] Cannot switch. Team {newTeam} is full.");
                    return;
                }

                Debug.Log($"[Server] Applying team switch for {playerData.SteamName}. New team: {newTeam}. This should trigger sync.");

                playerData.Team = newTeam;

                // The edited value is a struct copy and must be written back; removing and
                // inserting at the same index keeps list order and replicates the change.
                LobbyPlayers.RemoveAt(i);
                LobbyPlayers.Insert(i, playerData);

                RefreshLobbyUIClientRpc();
                return;
            }
        }
        Debug.LogWarning($"[Server] Could not find player with Client ID {senderClientId} in the LobbyPlayers list.");
    }

    /// <summary>
    /// Being async void, callers cannot await it, so exceptions are caught and logged here; a null
    /// result from Steam ends without a message.
    /// </summary>
    public async void CreateLobby(string password)
    {
        try
        {
            var lobbyResult = await SteamMatchmaking.CreateLobbyAsync(MAX_LOBBY_SIZE);
            if (!lobbyResult.HasValue) return;

            HandleLobbyCreation(lobbyResult.Value, password);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error creating lobby: " + e.Message);
        }
    }

    private void HandleLobbyCreation(Lobby lobby, string password)
    {
        CurrentLobby = lobby;
        var code = GenerateLobbyCode();

        // Clients read HostAddress in OnLobbyEntered to aim the transport at this Steam id, and
        // JoinLobbyByCode searches on the code and compares the password.
        lobby.SetData(HostAddressKey, SteamClient.SteamId.ToString());
        lobby.SetData(LobbyCodeKey, code);
        lobby.SetData(LobbyPasswordKey, password);
        lobby.SetPublic();

        // Lobby data is set before StartHost; the host's own connection then passes through
        // ApprovalCheck using its local client id.
        networkManager.StartHost();

        UIManager.Instance.ShowInLobbyPanel();
        UIManager.Instance.UpdateLobbyInfoText(code, password);
    }

    private void OnLobbyEntered(Lobby lobby)
    {
        CurrentLobby = lobby;
        // When this instance is already running as host or client, starting a client is skipped
        // and only the UI is updated.
        if (!NetworkManager.IsHost && !NetworkManager.IsClient)
        {
            // Builds the payload ApprovalCheck expects: the 8-byte Steam id followed by a fresh
            // auth session ticket.
            networkManager.NetworkConfig.ConnectionData = System.BitConverter.GetBytes(SteamClient.SteamId).Concat(SteamUser.GetAuthSessionTicket().Data).ToArray();
            // ulong.Parse throws if HostAddress is missing or not a number.
            networkManager.GetComponent<FacepunchTransport>().targetSteamId = ulong.Parse(lobby.GetData(HostAddressKey));
            networkManager.StartClient();
        }
        UIManager.Instance.ShowInLobbyPanel();
        UIManager.Instance.UpdateLobbyInfoText(lobby.GetData(LobbyCodeKey), lobby.GetData(LobbyPasswordKey));
    }

    public async Task JoinLobby(Lobby lobby)
    {
        try
        {
            var joinResult = await lobby.Join();
            // Only failure is logged; on success the session continues through OnLobbyEntered.
            if (joinResult != RoomEnter.Success) Debug.LogError("Failed to join lobby.");
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error joining lobby: " + e.Message);
        }
    }
    public async void JoinLobbyByCode(string lobbyCode, string password)
    {
        try
        {
            // Finds lobbies whose code data equals the given code; only the first result is tried.
            var lobbies = await Steamworks.SteamMatchmaking.LobbyList
                                      .WithKeyValue(LobbyCodeKey, lobbyCode)
                                      .RequestAsync();

            if (lobbies != null && lobbies.Length > 0)
            {
                var lobby = lobbies[0];
                // A wrong password ends the method without joining and without a log entry.
                if (lobby.GetData(LobbyPasswordKey) == password)
                {
                    await JoinLobby(lobby);
                }
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"An exception occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs synchronously and wraps the list in a completed task; after an exception it returns
    /// whatever lobbies were gathered before it.
    /// </summary>
    public Task<List<Lobby>> GetFriendLobbies()
    {
        var lobbies = new List<Lobby>();
        try
        {
            foreach (var friend in SteamFriends.GetFriends())
            {
                // Keeps only friends playing this game who report a lobby.
                if (friend.IsPlayingThisGame && friend.GameInfo.HasValue && friend.GameInfo.Value.Lobby.HasValue)
                {
                    lobbies.Add(friend.GameInfo.Value.Lobby.Value);
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error getting friend lobbies: " + e.Message);
        }
        return Task.FromResult(lobbies);
    }

    /// <summary>
    /// Left empty; lobby setup runs from CreateLobby once CreateLobbyAsync returns.
    /// </summary>
    private void OnLobbyCreated(Result result, Lobby lobby) { }
    /// <summary>
    /// Accepting a friend's lobby invite in Steam joins that lobby through JoinLobby.
    /// </summary>
    private async void OnGameLobbyJoinRequested(Lobby lobby, SteamId friendSteamId) => await JoinLobby(lobby);

    private string GenerateLobbyCode()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        // Six letters from A to Z give 26^6 = 308,915,776 possible codes.
        var random = new System.Random();
        var result = new StringBuilder(6);
        for (int i = 0; i < 6; i++)
        {
            result.Append(chars[random.Next(chars.Length)]);
        }
        return result.ToString();
    }

    public override void OnNetworkSpawn()
    {
    }

    public override void OnNetworkDespawn()
    {
    }
}
