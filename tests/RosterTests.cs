/*
 * Covers whom the host lets in and how the red and blue team panels follow: the team a newcomer
 * gets, its card's host star and avatar, refused connections, a client losing its host, team
 * switching, and when Start is enabled. Remote players arrive through LobbyTest.Connect, which
 * hands a payload to the NetworkManager's ConnectRemoteClient. That call gives null on acceptance
 * or the refusal reason, and server RPCs are called directly in a chosen client's name.
 */
using System;
using System.Linq;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RosterTests : LobbyTest
{
    [Fact]
    public void NewcomersJoinTheSmallerTeamAndGetCards()
    {
        if (RunFresh()) return;
        CreateLobby();

        // Ana's avatar is 2 by 1 pixels with 8 bytes of data, 4 per pixel. Ben has none, which
        // leaves his texture null and writes a log line.
        ulong ana = Connect("Ana", new Image { Width = 2, Height = 1, Data = new byte[8] });
        Connect("Ben");

        // The host starts on red, and Ana goes to blue as the smaller team. Ben, arriving at one
        // each, goes to red.
        Assert.Equal(new[] { "Player", "Ben" }, Texts("redTeamPanel"));
        Assert.Equal(new[] { "Ana" }, Texts("blueTeamPanel"));
        Assert.NotNull(game.Find("Player/hostStarIcon"));
        Assert.Null(game.Find("Ana/hostStarIcon"));
        Assert.Null(game.Find("Ben/hostStarIcon"));
        Assert.Equal(2, Get<RawImage>("Ana/avatarImage").texture.width);
        Assert.Null(Get<RawImage>("Ben/avatarImage").texture);
        Assert.Contains("Could not get avatar", Log);

        Net.DisconnectClient(ana);

        Assert.Empty(Texts("blueTeamPanel"));
    }

    [Fact]
    public void AConnectionWithoutAPayloadOrTheLobbysPasswordOrPastEightIsRefused()
    {
        if (RunFresh()) return;
        CreateLobby();

        // An empty payload and a wrong password each get a refusal reason.
        Assert.NotNull(Net.ConnectRemoteClient(Array.Empty<byte>()));
        Assert.NotNull(Net.ConnectRemoteClient(Payload(NewUser("Eve"), "4321")));
        // The host's friends come from the friends' lobby list or an invite, with no password.
        Assert.Null(Net.ConnectRemoteClient(Payload(NewUser("Ana", friend: true), "")));
        // The host, Ana and six more make eight. Zed sends only a SteamId and is refused as full
        // rather than for the short payload.
        for (int i = 0; i < 6; i++) Connect("P" + i);
        Assert.Equal("Lobby is full.", Net.ConnectRemoteClient(BitConverter.GetBytes(NewUser("Zed"))));
        Assert.Equal(8, LobbyManager.Instance.LobbyPlayers.Count);
    }

    [Fact]
    public void TheHostGoingAwayShutsAJoinedClient()
    {
        if (RunFresh()) return;
        Lobby lobby = OpenLobby(NewUser("Hana"));
        JoinByCode("qwerty", "1234");
        // A joined client is not shown the start button.
        Assert.Null(game.Find("startGameButton"));

        Net.LoseServer();

        Assert.NotNull(game.Find("findLobbyPanel"));
        Assert.False(Net.IsListening);
        Assert.Single(lobby.Members);
    }

    [Fact]
    public void SwitchingMovesThePlayerUnlessTheOtherTeamHasFour()
    {
        if (RunFresh()) return;
        CreateLobby();
        ulong ana = Connect("Ana");
        for (int i = 0; i < 5; i++) Connect("P" + i);

        // Placed by the smaller-team rule (ties to red), red holds the host, P0, P2 and P4 and
        // blue holds Ana, P1 and P3. Red has four, so Ana's switch is refused.
        NetworkManager.InvokeServerRpc(LobbyManager.Instance, "SwitchTeamServerRpc", ana);
        Assert.Contains("Ana", Texts("blueTeamPanel"));
        Assert.Contains("Cannot switch to team Red. Team is full.", Log);

        // The host moves from red to blue, which has three.
        game.Do("click switchTeamButton");
        Assert.Equal(new[] { "Ana", "P1", "P3", "Player" }, Texts("blueTeamPanel").OrderBy(n => n));
    }

    [Fact]
    public void StartIsForTheHostWithPlayersOnBothTeams()
    {
        if (RunFresh()) return;
        CreateLobby();
        Assert.False(Get<Button>("startGameButton").interactable);

        ulong ana = Connect("Ana");
        Assert.True(Get<Button>("startGameButton").interactable);

        // Moving Ana to red leaves blue empty.
        NetworkManager.InvokeServerRpc(LobbyManager.Instance, "SwitchTeamServerRpc", ana);
        Assert.False(Get<Button>("startGameButton").interactable);
    }
}
