/*
 * Drives the lobby flow from the main menu through the example's commands. It covers creating a
 * lobby with a code and password, joining by code, by friend list or by invite, and host-side
 * approval with team balancing up to eight players. It also covers team switches, leaving, losing
 * the host and going back to the menu. Each test builds its lobby from scratch, either with
 * HostLobby or with its own command sequence.
 */
using System;
using System.Linq;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class LobbyTests : GameTest
{
    [Fact]
    public void CreateLobbyRefusesAWrongLengthPasswordThenHostsAPublicLobbyWithCodeAndPassword()
    {
        // A three-digit password is refused. The field empties, the placeholder asks for four
        // digits in red, and no network starts.
        Do("click playButton", "type passwordInputField_Create 123", "click createLobbyButton");
        Assert.Equal("", Get<TMP_InputField>("passwordInputField_Create").text);
        Assert.Equal("Enter 4-digit pass", Text("creatInputPlaceHolder"));
        Assert.Equal(Color.red, Get<TextMeshProUGUI>("creatInputPlaceHolder").color);
        Assert.False(NetworkManager.Singleton.IsListening);

        Do("type passwordInputField_Create 1234", "click createLobbyButton");
        var lobby = LobbyManager.Instance.CurrentLobby;
        string code = lobby.GetData("LobbyCode");
        Assert.Matches("^[A-Z]{6}$", code);
        Assert.Equal("1234", lobby.GetData("LobbyPassword"));
        Assert.Equal(SteamClient.SteamId.ToString(), lobby.GetData("HostAddress"));
        // Searching the lobby list by the LobbyCode key finds exactly this lobby.
        Assert.Equal(lobby.Id, SteamMatchmaking.LobbyList.WithKeyValue("LobbyCode", code).RequestAsync().Result.Single().Id);
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Equal($"CODE: {code} | PASS: 1234", Text("lobbyInfoText"));
        Assert.Equal(new[] { "Host" }, Children("blueTeamPanel"));
        Assert.NotNull(Example.Find("hostStarIcon"));
    }

    [Fact]
    public void JoinByCodeNeedsSixAndFourCharactersAndTheRightPasswordThenStartsTheClientTowardTheHost()
    {
        // "lobby Ann ABCDEF 4321" sets up a lobby owned by the friend Ann. A five-character code
        // keeps Join disabled even with a four-digit password.
        Do("click playButton", "lobby Ann ABCDEF 4321", "type codeInputField abcde", "type passwordInputField_Join 4321");
        Assert.False(Get<Button>("joinLobbyButton").interactable);

        // A wrong password leaves the player on the find panel with no client started. The
        // lowercase "abcdef" stays in the field, and the later join still reaches ABCDEF.
        Do("type codeInputField abcdef", "type passwordInputField_Join 9999", "click joinLobbyButton");
        Assert.False(NetworkManager.Singleton.IsClient);
        Assert.NotNull(Example.Find("findLobbyPanel"));

        Do("type passwordInputField_Join 4321", "click joinLobbyButton");
        var network = NetworkManager.Singleton;
        Assert.True(network.IsClient && !network.IsHost);
        // The connection payload is this player's own Steam id as 8 bytes, and the transport
        // targets the lobby owner's Steam id.
        Assert.Equal(SteamClient.SteamId.Value, BitConverter.ToUInt64(network.NetworkConfig.ConnectionData, 0));
        Assert.Equal("Ann", LobbyManager.Instance.CurrentLobby.Owner.Name);
        Assert.Equal(LobbyManager.Instance.CurrentLobby.Owner.Id.Value, network.GetComponent<FacepunchTransport>().targetSteamId);
        Assert.Equal("CODE: ABCDEF | PASS: 4321", Text("lobbyInfoText"));
        Assert.Null(Example.Find("startGameButton"));
    }

    [Fact]
    public void RefreshListsOneButtonPerFriendsLobbyThatJoinsItAndAnInviteJoinsToo()
    {
        // Two refreshes still give exactly two buttons, one per friend lobby, so the list is
        // rebuilt on each refresh and not appended to.
        Do("click playButton", "lobby Ann AAAAAA 1111", "lobby Dan DDDDDD 2222", "click refreshButton", "click refreshButton");
        Assert.NotNull(Example.Find("lobbyButton", 2));
        Assert.Null(Example.Find("lobbyButton", 3));

        Do("click lobbyButton 2");
        Assert.Equal("DDDDDD", LobbyManager.Instance.CurrentLobby.GetData("LobbyCode"));
        Assert.True(NetworkManager.Singleton.IsClient);

        Do("click leaveLobbyButton", "invite Ann");
        Assert.Equal("AAAAAA", LobbyManager.Instance.CurrentLobby.GetData("LobbyCode"));
        Assert.True(NetworkManager.Singleton.IsClient);
    }

    [Fact]
    public void HostApprovesPlayersWithASteamIdUpToEightBalancesTeamsAndEnablesStartWithBothTeams()
    {
        HostLobby();
        Assert.False(Get<Button>("startGameButton").interactable);
        // A join without a name is refused. So is a direct ConnectClient whose payload is the id
        // that AddUser returns for Eve with false.
        Assert.Contains("Connection refused.", Do("join"));
        Assert.False(NetworkManager.Singleton.ConnectClient(BitConverter.GetBytes(SteamFriends.AddUser("Eve", false).Value)).Approved);

        Do("join Bob", "join Carol", "join Dan");
        // Worked trace with the host on Blue: Bob goes to Red, Carol to Blue and Dan to Red,
        // giving two on each team. Only the host's card has a star.
        Assert.Equal(new[] { "Bob", "Dan" }, Children("redTeamPanel"));
        Assert.Equal(new[] { "Host", "Carol" }, Children("blueTeamPanel"));
        Assert.Null(Example.Find("hostStarIcon", 2));
        Assert.True(Get<Button>("startGameButton").interactable);

        Do("join Eve", "join Fay", "join Gus", "join Hal");
        // Eve, Fay, Gus and Hal bring the lobby to eight, so a ninth join is refused as full.
        Assert.Contains("Connection refused. Lobby is full.", Do("join Ivy"));
        Assert.Equal(8, LobbyManager.Instance.LobbyPlayers.Count);
    }

    [Fact]
    public void SwitchTeamMovesThePlayerUnlessTheOtherTeamHasFour()
    {
        HostLobby();
        // The host switches to Red beside Bob, which leaves Blue empty, so Start turns off.
        Do("join Bob", "click switchTeamButton");
        Assert.Equal(new[] { "Host", "Bob" }, Children("redTeamPanel"));
        Assert.False(Get<Button>("startGameButton").interactable);

        // Carol, Dan and Eve land on Blue, and Bob's switch fills Blue to four. That leaves the
        // host alone on Red, so the host's own switch is refused.
        Do("join Carol", "join Dan", "join Eve", "switch Bob");
        Assert.Equal(new[] { "Host" }, Children("redTeamPanel"));
        Assert.Equal(new[] { "Bob", "Carol", "Dan", "Eve" }, Children("blueTeamPanel"));

        Assert.Contains("Team Blue is full.", Do("click switchTeamButton"));
        Assert.Equal(new[] { "Host" }, Children("redTeamPanel"));
    }

    [Fact]
    public void LeavingRemovesADisconnectedPlayerAndLeaveClearsTheLobby()
    {
        HostLobby();
        string code = LobbyManager.Instance.CurrentLobby.GetData("LobbyCode");
        Do("join Bob", "join Carol", "leave Bob");
        Assert.Equal(new[] { "Host", "Carol" }, Children("blueTeamPanel").Concat(Children("redTeamPanel")));
        // Bob can join again after leaving.
        Assert.DoesNotContain("refused", Do("join Bob"));

        Do("click leaveLobbyButton");
        Assert.NotNull(Example.Find("findLobbyPanel"));
        Assert.Equal(0, LobbyManager.Instance.LobbyPlayers.Count);
        Assert.False(NetworkManager.Singleton.IsListening);
        Assert.Empty(SteamMatchmaking.LobbyList.WithKeyValue("LobbyCode", code).RequestAsync().Result);
        // The card holders under the in-lobby panel, reached by position under Canvas, are empty
        // after leaving.
        var inLobbyPanel = Example.Find("Canvas").transform.GetChild(1);
        Assert.Equal(0, inLobbyPanel.GetChild(1).childCount + inLobbyPanel.GetChild(2).childCount);
    }

    [Fact]
    public void LosingTheHostLeavesTheLobby()
    {
        // "drop" ends the host's side of the connection, so this client returns to the find panel
        // with no network and no lobby.
        Do("click playButton", "lobby Ann ABCDEF 4321", "invite Ann", "drop");

        Assert.NotNull(Example.Find("findLobbyPanel"));
        Assert.False(NetworkManager.Singleton.IsListening);
        Assert.False(LobbyManager.Instance.CurrentLobby.Id.IsValid);
    }

    [Fact]
    public void BackToMenuLeavesAndReturningKeepsOneOfEachSingleton()
    {
        HostLobby();
        var settings = SettingsManager.Instance;
        Do("click backToMenuButton");
        Assert.Equal("MainMenuScene", SceneManager.GetActiveScene().name);
        Assert.False(NetworkManager.Singleton.IsListening);
        // settings == null holds because the old SettingsManager was destroyed, which uses Unity's
        // equality for destroyed objects; a new instance has taken its place.
        Assert.True(settings == null && SettingsManager.Instance != null);

        Do("click playButton");
        var roots = SceneManager.GetActiveScene().GetRootGameObjects();
        // Loading the lobby again must leave exactly one root object for each manager, with no
        // kept singleton duplicated.
        foreach (var type in new[] { typeof(SteamManager), typeof(SettingsManager), typeof(LobbyManager), typeof(ChatManager),
                     typeof(VoiceController), typeof(VoiceManager), typeof(UIManager), typeof(NetworkManager) })
        {
            Assert.Single(roots, go => go.GetComponent(type) != null);
        }
    }
}
