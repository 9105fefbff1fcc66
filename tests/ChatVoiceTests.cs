/*
 * Tests chat and voice in a lobby hosted by the signed-in player with two joiners. Chat lines are
 * checked for their prefix and colour by channel and by the sender's team. Outgoing voice is
 * checked for who receives it, with and without the v key and under self-mute. Incoming voice is
 * checked for its clip, mixer group and per-card mute. The constructor runs before each test, so
 * each test starts from the same three-player lobby.
 */
using System.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ChatVoiceTests : GameTest
{
    public ChatVoiceTests()
    {
        HostLobby();
        Do("join Bob", "join Carol"); // Host and Carol on Blue, Bob on Red
    }

    [Fact]
    public void ChatSendsToTheLobbyOrOnlyToTheSendersTeam()
    {
        Assert.False(Get<Button>("sendChatButton").interactable);
        Do("type chatInputField hello");
        Assert.True(Get<Button>("sendChatButton").interactable);

        Do("click sendChatButton", "click chatModeButton");
        Assert.Equal("", Get<TMP_InputField>("chatInputField").text);
        Assert.False(Get<Button>("sendChatButton").interactable);
        Assert.Equal("Team", Text("chatModeText"));
        Assert.Equal(Color.green, Get<TextMeshProUGUI>("chatModeText").color);

        // Bob's team line "secret" never reaches the panel because the host is on Blue and Bob is
        // on Red. Carol shares Blue, so "ok" shows. Once the host switches to Red, Bob's team line
        // "go" shows in red.
        Do("type chatInputField hi", "submit chatInputField", "say Bob team secret", "say Carol team ok", "say Bob all hey",
            "click switchTeamButton", "say Bob team go");
        Assert.Equal(new[] { "[Lobby] Host: hello", "[Team] Host: hi", "[Team] Carol: ok", "[Lobby] Bob: hey", "[Team] Bob: go" },
            Children("chatContentPanel"));
        var panel = Example.Find("chatContentPanel").transform;
        Assert.Equal(new[] { Color.white, Color.cyan, Color.cyan, Color.white, Color.red },
            Enumerable.Range(0, panel.childCount).Select(i => panel.GetChild(i).GetComponent<TextMeshProUGUI>().color));
    }

    [Fact]
    public void VoiceGoesToTeammatesOrWithTheLobbyKeyToEveryoneUnlessSelfMuted()
    {
        // With no key held, voice goes only to Carol, the host's one teammate on Blue.
        Do("mic");
        Assert.Equal(new[] { "Carol" }, SentTo());

        // Holding v sends to the whole lobby, which adds Bob from Red.
        Do("press v", "mic", "release v");
        Assert.Equal(new[] { "Bob", "Carol" }, SentTo());

        // Self-mute through the host's own card stops recording, so nothing is sent.
        Do($"click muteButton {CardOf("Host")}", "mic");
        Assert.False(SteamUser.VoiceRecord);
        Assert.Empty(SentTo());
        Assert.Equal(Color.red, Get<Image>("muteButton", CardOf("Host")).color);

        Do($"click muteButton {CardOf("Host")}", "mic");
        Assert.Equal(new[] { "Carol" }, SentTo());
        Assert.Equal(Color.white, Get<Image>("muteButton", CardOf("Host")).color);
    }

    [Fact]
    public void VoiceFromAPlayerPlaysThroughTheVoiceGroupUntilTheirCardMutesThem()
    {
        Do("talk Bob");
        var (clip, group, samples) = AudioSource.played.Single();
        Assert.Equal($"Voice_{SteamId("Bob")}", clip.name);
        Assert.Equal(480, samples);
        Assert.Same(SettingsManager.Instance.VoiceMixerGroup, group);

        // Two packets in one frame play one after the other.
        AudioSource.played.Clear();
        // Together the two packets give 960 samples over three frames, twice the 480 of the single
        // talk above. So the second packet is played after the first and not in its place.
        var pcm = Enumerable.Repeat((byte)1, 960).ToArray();
        SteamNetworking.Deliver(SteamId("Bob"), pcm);
        SteamNetworking.Deliver(SteamId("Bob"), pcm);
        Do("frame 3");
        Assert.Equal(960, AudioSource.played.Sum(p => p.samples));

        AudioSource.played.Clear();
        Do($"click muteButton {CardOf("Bob")}", "talk Bob", "talk Carol");
        Assert.Equal(Color.red, Get<Image>("muteButton", CardOf("Bob")).color);
        Assert.Equal(new[] { $"Voice_{SteamId("Carol")}" }, AudioSource.played.Select(p => p.clip.name));

        AudioSource.played.Clear();
        Do($"click muteButton {CardOf("Bob")}", "talk Bob");
        Assert.Equal(Color.white, Get<Image>("muteButton", CardOf("Bob")).color);
        // Unmuting plays through Bob's first clip again instead of a new one.
        Assert.Same(clip, AudioSource.played.Single().clip);
    }

    /// <summary>
    /// Finds a player by Steam name in the lobby list; First throws if no player has that name.
    /// </summary>
    private static ulong SteamId(string player) => LobbyManager.Instance.LobbyPlayers.First(p => p.SteamName.ToString() == player).SteamId;

    /// <summary>
    /// Returns the sorted names that voice was sent to since the last call, then clears the record
    /// so the next check sees only new sends.
    /// </summary>
    private static string[] SentTo()
    {
        var receivers = SteamNetworking.Sent.Select(p => new Friend(p.SteamId).Name).OrderBy(n => n).ToArray();
        SteamNetworking.Sent.Clear();
        return receivers;
    }
}
