/*
 * Runs the lobby-scene UI. A find-lobby panel creates lobbies, joins one by code and password, or
 * lists friends' lobbies. An in-lobby panel shows player cards in team columns, the host's start
 * button and chat. Button handlers forward requests to the LobbyManager and ChatManager
 * singletons. Public methods such as ShowInLobbyPanel, RefreshPlayerCards, UpdateLobbyInfoText and
 * DisplayChatMessage let other objects push lobby state and messages into the UI. Escape toggles a
 * settings panel created in Start. Unlike the other singletons here, this one is not kept across
 * scene loads.
 */
using Steamworks;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Netcode;

public class UIManager : MonoBehaviour
{
    // --- SINGLETON ---
    public static UIManager Instance { get; private set; }

    [Header("PANELS")]
    [SerializeField] private GameObject findLobbyPanel;
    [SerializeField] private GameObject inLobbyPanel;

    [Header("FIND LOBBY ELEMENTS")]
    [SerializeField] private Button createLobbyButton;
    [SerializeField] private TextMeshProUGUI creatInputPlaceHolder;
    [SerializeField] private Button joinLobbyButton;
    [SerializeField] private TMP_InputField codeInputField;
    [SerializeField] private Button refreshButton;
    [SerializeField] private Transform friendsLobbyListContent;
    [SerializeField] private GameObject lobbyButtonPrefab;
    [SerializeField] private TMP_InputField passwordInputField_Create;
    [SerializeField] private TMP_InputField passwordInputField_Join;
    [SerializeField] private Button backToMenuButton;

    [Header("IN LOBBY ELEMENTS")]
    [SerializeField] private TextMeshProUGUI lobbyInfoText;
    [SerializeField] private Button switchTeamButton;
    [SerializeField] private Button startGameButton;
    [SerializeField] private Transform redTeamPanel;
    [SerializeField] private Transform blueTeamPanel;
    [SerializeField] private GameObject playerCardPrefab;
    [SerializeField] private Button leaveLobbyButton;

    [Header("CHAT ELEMENTS")]
    [SerializeField] private TMP_InputField chatInputField;
    [SerializeField] private Button sendChatButton;
    [SerializeField] private Button chatModeButton;
    [SerializeField] private TextMeshProUGUI chatModeText;
    [SerializeField] private Transform chatContentPanel;
    [SerializeField] private GameObject messagePrefab;

    [Header("PREFABS")]
    [SerializeField] private GameObject settingsPanelPrefab;

    // --- Private State Variables ---
    private List<GameObject> playerCardInstances = new List<GameObject>();
    private List<GameObject> lobbyButtonInstances = new List<GameObject>();
    private SettingsPanelController settingsPanelInstance;
    private ChatChannel currentChatChannel = ChatChannel.Lobby;
    /// <summary>
    /// ValidateJoinButton requires both of these exact lengths, and OnCreateLobbyClicked requires
    /// the password length.
    /// </summary>
    private const int LOBBY_CODE_LENGTH = 6;
    private const int LOBBY_PASS_LENGTH = 4;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void Start()
    {
        createLobbyButton.onClick.AddListener(OnCreateLobbyClicked);
        joinLobbyButton.onClick.AddListener(OnJoinLobbyClicked);
        switchTeamButton.onClick.AddListener(OnSwitchTeamClicked);
        refreshButton.onClick.AddListener(OnRefreshClicked);
        leaveLobbyButton.onClick.AddListener(OnLeaveLobbyClicked);
        backToMenuButton.onClick.AddListener(OnBackToMenuClicked);
        codeInputField.onValueChanged.AddListener(ValidateJoinButton);
        passwordInputField_Join.onValueChanged.AddListener(ValidateJoinButton);
        // The argument is ignored because the handler reads both fields directly, so passing null
        // just evaluates the button's initial state.
        ValidateJoinButton(null);

        sendChatButton.onClick.AddListener(OnSendChatClicked);
        chatModeButton.onClick.AddListener(OnChatModeSwitched);
        chatInputField.onValueChanged.AddListener(ValidateSendButton);
        chatInputField.onSubmit.AddListener(OnChatSubmit);
        // Same pattern, setting the send button's state before any typing.
        ValidateSendButton(null);
        UpdateChatModeUI();

        if (settingsPanelPrefab != null)
        {
            // The panel is parented to this object and closed at once, so it exists hidden until
            // Escape opens it.
            GameObject panelObj = Instantiate(settingsPanelPrefab, transform);
            settingsPanelInstance = panelObj.GetComponent<SettingsPanelController>();
            settingsPanelInstance.ClosePanel();
        }
    }

    private void Update()
    {
        // Input System keyboard escape key handling
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            // Escape toggles the panel by its current active state. With no prefab assigned, the
            // key does nothing.
            if (settingsPanelInstance != null)
            {
                if (settingsPanelInstance.gameObject.activeSelf)
                {
                    settingsPanelInstance.ClosePanel();
                }
                else
                {
                    settingsPanelInstance.OpenPanel();
                }
            }
        }

    }

    //Chat Methods
    private void OnChatSubmit(string text)
    {
        // Sending is tied to an Enter press in this very frame plus non-blank text. Without a
        // keyboard, nothing is sent from here.
        if (Keyboard.current == null) return;

        if (Keyboard.current.enterKey.wasPressedThisFrame && !string.IsNullOrWhiteSpace(text))
        {
            OnSendChatClicked();
        }
    }

    public void DisplayChatMessage(ChatMessageData messageData)
    {
        GameObject messageEntryGO = Instantiate(messagePrefab, chatContentPanel);
        TextMeshProUGUI messageText = messageEntryGO.GetComponent<TextMeshProUGUI>();

        // Format the message based on the channel
        string prefix;
        if (messageData.Channel == ChatChannel.Lobby)
        {
            prefix = "[Lobby]";
            messageText.color = Color.white;
        }
        else // Team
        {
            prefix = "[Team]";
            // Team messages use the sender's team color: red for Red and cyan for any other team.
            // For example, a red sender's "go" shows as "[Team] Player1: go" in red. Lobby
            // messages are always white.
            messageText.color = (messageData.SenderTeam == Team.Red) ? Color.red : Color.cyan;
        }

        messageText.text = $"{prefix} {messageData.SenderName}: {messageData.MessageContent}";
    }

    private void ValidateSendButton(string text)
    {
        // Only empty text disables the button. Whitespace-only text enables it, but
        // OnSendChatClicked then ignores the send.
        sendChatButton.interactable = !string.IsNullOrEmpty(chatInputField.text);
    }

    private void OnChatModeSwitched()
    {
        // Flips between Lobby and Team, and the chosen channel is attached to every message sent
        // afterward.
        currentChatChannel = (currentChatChannel == ChatChannel.Lobby) ? ChatChannel.Team : ChatChannel.Lobby;
        UpdateChatModeUI();
    }

    private void UpdateChatModeUI()
    {
        if (currentChatChannel == ChatChannel.Lobby)
        {
            chatModeText.text = "All";
            chatModeText.color = Color.white;
        }
        else
        {
            chatModeText.text = "Team";
            chatModeText.color = Color.green;
        }
    }

    private void OnSendChatClicked()
    {
        string message = chatInputField.text;
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Send the message via the ChatManager singleton
        ChatManager.Instance.SendChatMessage(message, currentChatChannel);

        // Clear the input field
        chatInputField.text = "";

        // Refocuses the field after clearing so the player can type the next message without
        // clicking.
        chatInputField.ActivateInputField();
    }

    // --- UI Update Methods ---
    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    private async void OnRefreshClicked()
    {
        // Old buttons are destroyed before the await, so the list stays empty while the friend
        // lobbies load.
        foreach (var lobbyButton in lobbyButtonInstances)
        {
            Destroy(lobbyButton);
        }
        lobbyButtonInstances.Clear();

        foreach (var lobby in await LobbyManager.Instance.GetFriendLobbies())
        {
            GameObject buttonGO = Instantiate(lobbyButtonPrefab, friendsLobbyListContent);
            buttonGO.GetComponent<LobbyButton>().Initialize(lobby);
            // Each lambda captures that iteration's own lobby variable, so every button joins its
            // own lobby.
            buttonGO.GetComponent<Button>().onClick.AddListener(async () => await OnFriendLobbyButtonClicked(lobby));
            lobbyButtonInstances.Add(buttonGO);
        }
    }

    public void ClearPlayerCards()
    {
        foreach (var card in playerCardInstances)
        {
            Destroy(card);
        }
        playerCardInstances.Clear();
    }

    private void OnSwitchTeamClicked()
    {
        Debug.Log("[UI] Switch Team button clicked. Calling LobbyManager.RequestTeamSwitch().");
        LobbyManager.Instance.RequestTeamSwitch();
    }

    public void ShowFindLobbyPanel()
    {
        inLobbyPanel.SetActive(false);
        findLobbyPanel.SetActive(true);
        UpdateStartButtonState();
    }

    private void OnLobbyPlayersChanged(NetworkListEvent<LobbyPlayerData> changeEvent)
    {
        if (playerCardPrefab == null)
        {
            Debug.LogError("[UI ERROR] The PlayerCard Prefab is NOT assigned in the UIManager Inspector!");
            return;
        }

        Debug.Log($"[UI] OnLobbyPlayersChanged event fired. Rebuilding player cards. Player count: {LobbyManager.Instance.LobbyPlayers.Count}");
        // The event payload is ignored. Every change clears all cards and rebuilds them from the
        // full LobbyPlayers list, which is why RefreshPlayerCards can pass default.
        ClearPlayerCards();

        foreach (var playerData in LobbyManager.Instance.LobbyPlayers)
        {
            // Red players go to the red column and every other team goes to the blue column.
            Transform parent = (playerData.Team == Team.Red) ? redTeamPanel : blueTeamPanel;
            GameObject cardGO = Instantiate(playerCardPrefab, parent);

            // The host is the player whose Netcode client id equals NetworkManager.ServerClientId.
            bool isHost = playerData.ClientId == NetworkManager.ServerClientId;
            cardGO.GetComponent<PlayerCard>().UpdateDisplay(playerData, isHost);
            playerCardInstances.Add(cardGO);
        }

        UpdateStartButtonState();
    }

    public void RefreshPlayerCards()
    {
        // Simply call the existing method that rebuilds the UI from the current LobbyPlayers list
        OnLobbyPlayersChanged(default);
    }

    private void OnCreateLobbyClicked()
    {
        string typedPassword = passwordInputField_Create.text;

        // Only the length is checked. A password of exactly 4 characters passes, and anything else
        // clears the field and turns the placeholder into a red hint.
        if (typedPassword.Length != LOBBY_PASS_LENGTH)
        {
            passwordInputField_Create.text = "";
            creatInputPlaceHolder.text = $"Enter {LOBBY_PASS_LENGTH}-digit pass";
            creatInputPlaceHolder.color = Color.red;
            return;
        }

        LobbyManager.Instance.CreateLobby(typedPassword);
    }

    private void OnJoinLobbyClicked()
    {
        // The code is upper-cased, so "abc123" is sent as "ABC123", while the password is passed
        // exactly as typed.
        string typedCode = codeInputField.text.ToUpper();
        string typedPassword = passwordInputField_Join.text;

        LobbyManager.Instance.JoinLobbyByCode(typedCode, typedPassword);
    }

    private void OnLeaveLobbyClicked()
    {
        LobbyManager.Instance.LeaveLobby();
    }

    private void OnBackToMenuClicked()
    {
        // Leaves the lobby first only when Netcode is running as a client or host.
        if (LobbyManager.Instance.NetworkManager.IsClient || LobbyManager.Instance.NetworkManager.IsHost)
        {
            LobbyManager.Instance.LeaveLobby();
        }
        // We have to destroy the SettingsManager before returning to the main menu
        // To avoid Object duplication
        if (SettingsManager.Instance != null)
        {
            Destroy(SettingsManager.Instance.gameObject);
        }
        SceneManager.LoadScene("MainMenuScene");
    }

    private void ValidateJoinButton(string text)
    {
        // The button enables only when both fields have exact lengths. A 6-character code and a
        // 4-character password enable it, while a 5- or 7-character code keeps it disabled.
        bool codeIsComplete = codeInputField.text.Length == LOBBY_CODE_LENGTH;
        bool passwordIsComplete = passwordInputField_Join.text.Length == LOBBY_PASS_LENGTH;

        joinLobbyButton.interactable = codeIsComplete && passwordIsComplete;
    }

    private async Task OnFriendLobbyButtonClicked(Steamworks.Data.Lobby lobby)
    {
        // The name is used only for the log line, and the join follows it.
        string friendName = await GetFriendName(lobby.Owner.Id);
        Debug.Log($"Attempting to join {friendName}'s lobby ({lobby.Id})...");

        await LobbyManager.Instance.JoinLobby(lobby);
    }

    public void ShowInLobbyPanel()
    {
        findLobbyPanel.SetActive(false);
        inLobbyPanel.SetActive(true);
        UpdateStartButtonState();
    }
    public void UpdateLobbyInfoText(string code, string password)
    {
        lobbyInfoText.text = "CODE: " + code + " | PASS: " + password;
    }

    private async Task<string> GetFriendName(SteamId steamId)
    {
        Friend friend = new Friend(steamId);
        // A Friend built from an id may not have a name yet, so Steam is asked once. If there is
        // still no name, a fixed fallback string is returned.
        if (string.IsNullOrEmpty(friend.Name))
        {
            await friend.RequestInfoAsync();
        }
        return string.IsNullOrEmpty(friend.Name) ? "Friend's" : friend.Name;
    }

    private void UpdateStartButtonState()
    {
        bool isHost = LobbyManager.Instance.NetworkManager.IsHost;
        // Non-hosts never see the start button.
        startGameButton.gameObject.SetActive(isHost);

        if (!isHost) return;

        var players = LobbyManager.Instance.LobbyPlayers;

        // Starting needs at least two players and at least one on each team. For example, 2 red
        // and 1 blue enables the button, while 3 red and 0 blue does not.
        if (players.Count < 2)
        {
            startGameButton.interactable = false;
            return;
        }

        int redCount = 0;
        int blueCount = 0;

        foreach (var p in players)
        {
            // Any team other than Red counts as blue, matching how cards are placed in columns.
            if (p.Team == Team.Red) redCount++;
            else blueCount++;
        }

        if (redCount == 0 || blueCount == 0)
        {
            startGameButton.interactable = false;
            return;
        }

        startGameButton.interactable = true;
    }
}
