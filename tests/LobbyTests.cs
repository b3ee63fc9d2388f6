/*
 * Checks the host's side of the lobby screens: the state at start, creating a lobby, refusing a
 * password of the wrong length, leaving, and quitting. After creation, the test compares the code
 * shown in lobbyInfoText with the lobby's LobbyCode data and checks the NetworkManager's flags.
 */
using System.Linq;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LobbyTests : LobbyTest
{
    [Fact]
    public void StartShowsTheFindPanelWithJoinDisabled()
    {
        if (RunFresh()) return;
        Assert.NotNull(game.Find("findLobbyPanel"));
        Assert.Null(game.Find("inLobbyPanel"));
        Assert.False(Get<Button>("joinLobbyButton").interactable);
        // Unity names an instantiated object after its prefab with (Clone) appended.
        Assert.Equal("NetworkManager(Clone)", Net.gameObject.name);
    }

    [Fact]
    public void CreatingALobbyHostsItWithTheHostOnRed()
    {
        if (RunFresh()) return;
        CreateLobby();

        Assert.Null(game.Find("findLobbyPanel"));
        Assert.Matches("^CODE: [A-Z]{6} \\| PASS: 1234$", Text("lobbyInfoText"));
        Lobby lobby = LobbyManager.Instance.CurrentLobby;
        Assert.True(lobby.IsPublic);
        Assert.Equal(SteamClient.SteamId.ToString(), lobby.GetData("HostAddress"));
        // In a text such as "CODE: ABCDEF | PASS: 1234", the code starts at index 6 and is six
        // letters long.
        Assert.Equal(Text("lobbyInfoText").Substring(6, 6), lobby.GetData("LobbyCode"));
        // The lobby data carries no password.
        Assert.Equal("", lobby.GetData("LobbyPassword"));
        Assert.True(Net.IsHost);
        Assert.Equal(new[] { "Player" }, Texts("redTeamPanel"));
        Assert.NotNull(game.Find("Player/hostStarIcon"));
    }

    [Fact]
    public void APasswordOfAnotherLengthCreatesNothing()
    {
        if (RunFresh()) return;
        CreateLobby("123");

        Assert.Contains("Password must be 4 digits long!", Log);
        Assert.NotNull(game.Find("findLobbyPanel"));
        // No lobby was created, so CurrentLobby's id is not valid.
        Assert.False(LobbyManager.Instance.CurrentLobby.Id.IsValid);
        Assert.False(Net.IsListening);
    }

    [Fact]
    public void LeavingGoesBackToTheFindPanelWithNoCards()
    {
        if (RunFresh()) return;
        CreateLobby();
        Lobby lobby = LobbyManager.Instance.CurrentLobby;
        Transform redTeamPanel = game.Find("redTeamPanel").transform;

        game.Do("click leaveLobbyButton");

        Assert.NotNull(game.Find("findLobbyPanel"));
        Assert.Null(game.Find("inLobbyPanel"));
        // The panel is captured before leaving, so this checks the same object after the in-lobby
        // panel is gone.
        Assert.Empty(redTeamPanel.Cast<Transform>());
        Assert.Empty(lobby.Members);
        Assert.False(Net.IsListening);
    }

    [Fact]
    public void QuitShutsSteamDown()
    {
        if (RunFresh()) return;
        game.Do("click quitGameButton");

        Assert.True(Application.HasQuit);
        Assert.False(SteamClient.IsValid);
    }
}
