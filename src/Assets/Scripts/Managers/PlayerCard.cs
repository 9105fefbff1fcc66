/*
 * Shows one lobby player as a card with name, Steam avatar, host star and a mute button.
 * UpdateDisplay fills the card. On the local player's card, the button toggles self-mute through
 * VoiceController, and the card recolors through that class's static event. On anyone else's card,
 * the button toggles a per-card mute that is passed to VoiceManager. Red means muted and white
 * means not muted.
 */
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PlayerCard : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private RawImage avatarImage;
    [SerializeField] private GameObject hostStarIcon;
    [SerializeField] private Button muteButton;

    private LobbyPlayerData currentPlayerData;
    /// <summary>
    /// This flag lives only on this card instance. UIManager destroys and recreates every card
    /// whenever the player list changes, so a fresh card starts at false.
    /// </summary>
    private bool isLocallyMuted = false;

    private void OnDisable()
    {
        // Mirrors the subscription in UpdateDisplay, which is made only for the local player's
        // card.
        if (currentPlayerData.ClientId == LobbyManager.Instance.NetworkManager.LocalClientId)
        {
            VoiceController.OnSelfMuteToggled -= OnSelfMuteStatusChanged;
        }
    }

    public void UpdateDisplay(LobbyPlayerData data, bool isHost)
    {
        currentPlayerData = data;
        nameText.text = data.SteamName.ToString();
        GetSteamAvatar(data.SteamId);
        hostStarIcon.SetActive(isHost);

        // Clearing first keeps repeated UpdateDisplay calls from stacking click handlers.
        muteButton.onClick.RemoveAllListeners();
        muteButton.onClick.AddListener(OnMuteClicked);

        if (data.ClientId == LobbyManager.Instance.NetworkManager.LocalClientId)
        {
            VoiceController.OnSelfMuteToggled += OnSelfMuteStatusChanged;
            // Syncs the button color with the current mute state at once instead of waiting for
            // the next toggle.
            OnSelfMuteStatusChanged(VoiceController.Instance.IsSelfMuted);
        }
    }

    private void OnMuteClicked()
    {
        if (currentPlayerData.ClientId == LobbyManager.Instance.NetworkManager.LocalClientId)
        {
            VoiceController.Instance.ToggleSelfMute();
        }
        else
        {
            isLocallyMuted = !isLocallyMuted;
            VoiceManager.Instance.SetPlayerMuted(currentPlayerData.SteamId, isLocallyMuted);
            muteButton.GetComponent<Image>().color = isLocallyMuted ? Color.red : Color.white;
        }
    }

    private void OnSelfMuteStatusChanged(bool isMuted)
    {
        muteButton.GetComponent<Image>().color = isMuted ? Color.red : Color.white;
    }
    /// <summary>
    /// Declared async void so UpdateDisplay does not wait for it. The texture is assigned whenever
    /// the Steam request completes, and any exception is logged rather than rethrown.
    /// </summary>
    private async void GetSteamAvatar(ulong steamId)
    {
        try
        {
            Steamworks.Data.Image? avatar = await SteamFriends.GetLargeAvatarAsync(steamId);
            if (avatar != null)
            {
                // The buffer holds Width×Height RGBA pixels, so the texture must be RGBA32 with no
                // mipmaps for LoadRawTextureData to match its size.
                Texture2D tex = new Texture2D((int)avatar.Value.Width, (int)avatar.Value.Height, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(avatar.Value.Data);
                tex.Apply();
                avatarImage.texture = tex;
                avatarImage.uvRect = new Rect(0, 1, 1, -1); // Flip the texture vertically
            }
            else
            {
                Debug.LogWarning($"Could not get avatar for SteamID: {steamId}");
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error getting Steam avatar: " + e.Message);
        }
    }
}
