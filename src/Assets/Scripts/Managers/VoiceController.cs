/*
 * Captures the local microphone through Steam voice and sends each frame's data over Steam P2P to
 * other lobby players. Recording follows only the self-mute flag. While the LobbyVoice input
 * action is held, packets go to every other lobby player, and otherwise they go only to teammates.
 * ToggleSelfMute raises a static event that player cards use to recolor their mute button. The
 * object is a persistent singleton.
 */
using System;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class VoiceController : MonoBehaviour
{
    // --- SINGLETON ---
    public static VoiceController Instance { get; private set; }

    // --- STATE ---
    private PlayerControls playerControls;
    /// <summary>
    /// Set when the LobbyVoice action is performed and cleared when it is canceled, so it is true
    /// only while the action is held.
    /// </summary>
    private bool wantsToTalkInLobby = false;
    private bool isRecording = false;
    private bool isSelfMuted = false;

    public static event Action<bool> OnSelfMuteToggled;
    public bool IsSelfMuted => isSelfMuted;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }
    private void OnEnable()
    {
        // The controls are created and subscribed only once, so re-enabling the component adds no
        // duplicate handlers.
        if (playerControls == null)
        {
            playerControls = new PlayerControls();
            playerControls.InLobby.LobbyVoice.performed += OnLobbyVoicePerformed;
            playerControls.InLobby.LobbyVoice.canceled += OnLobbyVoiceCanceled;
        }
        playerControls.Enable();
    }

    private void OnDisable()
    {
        if (playerControls != null)
        {
            playerControls.Disable();
        }
    }

    private void Update()
    {
        // In-Lobby, this sends voice data either to everyone or to the team.
        UpdateMicrophoneState();
        // Voice is read only while recording, when Steam has buffered data and a LobbyManager
        // exists to supply recipients.
        if (isRecording && SteamUser.HasVoiceData && LobbyManager.Instance != null)
        {
            SendVoiceData();
        }
    }

    private void SendVoiceData()
    {
        byte[] voiceData = SteamUser.ReadVoiceDataBytes();
        // Reading drains Steam's buffered voice, and an empty read sends nothing.
        if (voiceData == null || voiceData.Length == 0) return;

        // Logic for LOBBY
        if (wantsToTalkInLobby)
        {
            foreach (var player in LobbyManager.Instance.LobbyPlayers)
            {
                if (player.SteamId != SteamClient.SteamId)
                {
                    // The same buffer is sent reliably to each recipient, where -1 means the whole
                    // array and 0 is the channel. The local player is skipped by Steam id.
                    SteamNetworking.SendP2PPacket(
                        player.SteamId,
                        voiceData,
                        -1,
                        0,
                        P2PSend.Reliable
                    );
                }
            }
        }
        // Logic for TEAM
        else
        {
            LobbyPlayerData? myData = GetMyPlayerData();
            // If the local player is not yet in LobbyPlayers, its team is unknown and this frame's
            // voice is dropped.
            if (!myData.HasValue) return;

            Team myTeam = myData.Value.Team;
            foreach (var player in LobbyManager.Instance.LobbyPlayers)
            {
                if (player.Team == myTeam && player.SteamId != SteamClient.SteamId)
                {
                    SteamNetworking.SendP2PPacket(
                        player.SteamId,
                        voiceData,
                        -1,
                        0,
                        P2PSend.Reliable
                    );
                }
            }
        }
    }

    private void OnLobbyVoicePerformed(InputAction.CallbackContext context) { wantsToTalkInLobby = true; }
    private void OnLobbyVoiceCanceled(InputAction.CallbackContext context) { wantsToTalkInLobby = false; }

    public void ToggleSelfMute()
    {
        // Only the flag flips here, and the microphone itself switches on the next Update through
        // UpdateMicrophoneState.
        isSelfMuted = !isSelfMuted;
        Debug.Log($"Self Mute toggled to {isSelfMuted}");
        OnSelfMuteToggled?.Invoke(isSelfMuted);
    }

    // --- Private Helper Methods ---

    private void UpdateMicrophoneState()
    {
        bool shouldBeRecording = !isSelfMuted;

        // SteamUser.VoiceRecord is written only on a change. Both flags start false, so the first
        // Update turns recording on, and muting later turns it off once.
        if (shouldBeRecording != isRecording)
        {
            isRecording = shouldBeRecording;
            SteamUser.VoiceRecord = isRecording;
            Debug.Log($"[MIC] Microphone recording set to: {isRecording}");
        }
    }

    private LobbyPlayerData? GetMyPlayerData()
    {
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            // Use the reliable NetworkManager flag to find our data entry
            if (player.ClientId == NetworkManager.Singleton.LocalClientId)
            {
                return player;
            }
        }
        return null;
    }
}
