/*
 * Drives the main menu through scripted commands and checks what each button or key leaves behind:
 * the active scene, which panels exist, the lobby's network hookup, quitting with Steam, and audio
 * settings. Each test sends commands through Do, then asserts on objects looked up by name. The
 * audio test also restarts with the same prefsPath to check that saved volumes persist.
 */
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class MenuTests : GameTest
{
    [Fact]
    public void PlayLoadsTheLobbyWhoseManagerFindsItsNetworkManagerAndSubscribes()
    {
        Do("click playButton");

        Assert.Equal("LobbyScene", SceneManager.GetActiveScene().name);
        Assert.NotNull(Example.Find("findLobbyPanel"));
        // Both sides are checked for null as well, since two null references would also compare
        // equal.
        Assert.True(LobbyManager.Instance.NetworkManager == NetworkManager.Singleton && NetworkManager.Singleton != null);
        Assert.NotNull(NetworkManager.Singleton.ConnectionApprovalCallback);
    }

    [Fact]
    public void SettingsOpensAndItsBackButtonClosesIt()
    {
        Do("click settingsButton");
        Assert.NotNull(Example.Find("settingsPanel"));

        Do("click backButton");
        Assert.Null(Example.Find("settingsPanel"));
    }

    [Fact]
    public void CreditsOpenAtTheTopAfterBeingScrolledAndBackClosesThem()
    {
        // The panel is scrolled away from the top and closed before reopening, so the later check
        // shows that opening resets the position.
        Do("click creditsButton", "set creditsScrollRect 0.2", "click creditsBackButton");
        Assert.Null(Example.Find("creditsPanel"));

        Do("click creditsButton");
        // A verticalNormalizedPosition of 1 is the top of a ScrollRect.
        Assert.Equal(1f, Get<ScrollRect>("creditsScrollRect").verticalNormalizedPosition);
    }

    [Fact]
    public void QuitStopsTheGameAndShutsSteamDown()
    {
        Do("click quitButton");

        Assert.False(Application.isPlaying);
        Assert.False(SteamClient.IsValid);
    }

    [Fact]
    public void AudioSlidersSetSaveAndApplyVolumesThatComeBackOnReopeningAndOnTheNextStart()
    {
        Do("click settingsButton");
        Assert.Equal("100%", Text("musicValueText"));

        Do("set masterSlider 0.5", "set musicSlider 0", "set sfxSlider 0.25", "set voiceSlider 0.75");
        Assert.Equal(new[] { "50%", "0%", "25%", "75%" }, new[] { Text("masterValueText"), Text("musicValueText"), Text("sfxValueText"), Text("voiceValueText") });
        // Expected decibels are 20·log10 of each slider value, e.g. 0.5 gives -6.02 and 0.25 gives
        // -12.04; 0 is expected at -80 rather than negative infinity.
        AssertMixer(-6.02f, -80f, -12.04f, -2.50f);

        Do("click backButton", "click settingsButton");
        Assert.Equal(0.5f, Get<Slider>("masterSlider").value);

        Example.Start("Host", prefsPath);
        AssertMixer(-6.02f, -80f, -12.04f, -2.50f);
        Do("click settingsButton");
        Assert.Equal(0.25f, Get<Slider>("sfxSlider").value);
        Assert.Equal("75%", Text("voiceValueText"));
        Assert.Equal(new[] { "Music", "SFX", "Voice" },
            new[] { SettingsManager.Instance.MusicMixerGroup.name, SettingsManager.Instance.SfxMixerGroup.name, SettingsManager.Instance.VoiceMixerGroup.name });
    }

    [Fact]
    public void EscapeOpensAndClosesTheSettingsPanelInTheLobby()
    {
        // Escape is released before it is pressed again below, where that second press is expected
        // to close the panel.
        Do("click playButton", "press escape", "release escape");
        Assert.NotNull(Example.Find("settingsPanel"));

        Do("press escape");
        Assert.Null(Example.Find("settingsPanel"));
    }

    private static void AssertMixer(params float[] decibels)
    {
        var audio = Example.Audio;
        string[] parameters = { audio.masterVolumeParam, audio.musicVolumeParam, audio.sfxVolumeParam, audio.voiceVolumeParam };
        for (int i = 0; i < parameters.Length; i++)
        {
            // GetFloat returns false when the mixer exposes no parameter by that name.
            Assert.True(audio.mainMixer.GetFloat(parameters[i], out float value));
            // The decibels arrive in master, music, sfx, voice order and are compared to two
            // decimal places.
            Assert.Equal(decibels[i], value, 2);
        }
    }
}
