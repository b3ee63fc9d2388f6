/*
 * Plays a client joining lobbies that another Steam user hosts: by code and password, from the
 * friends' lobby list, and by an accepted Steam invite, along with the joins that fail. Each test
 * adds the other users and their lobbies through LobbyTest's NewUser and OpenLobby. It drives the
 * UI by object name through game.Do, then checks the panel shown, the lobby joined and the
 * NetworkManager's state.
 */
using System;
using System.Linq;
using System.Text;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JoinTests : LobbyTest
{
    [Fact]
    public void JoiningByCodeEntersTheLobbyAndConnectsToItsHost()
    {
        if (RunFresh()) return;
        ulong host = NewUser("Hana");
        OpenLobby(host);
        // A five-letter code keeps Join disabled even with a four-digit password, and so does a
        // three-digit password with a six-letter code.
        game.Do("type codeInputField qwert");
        game.Do("type passwordInputField_Join 1234");
        Assert.False(Get<Button>("joinLobbyButton").interactable);
        game.Do("type codeInputField qwerty");
        game.Do("type passwordInputField_Join 123");
        Assert.False(Get<Button>("joinLobbyButton").interactable);
        game.Do("type passwordInputField_Join 1234");

        game.Do("click joinLobbyButton");

        // The code typed in lower case is shown in upper case.
        Assert.Equal("CODE: QWERTY | PASS: 1234", Text("lobbyInfoText"));
        Assert.True(Net.IsClient);
        Assert.False(Net.IsHost);
        // The payload is laid out as LobbyTest.Payload builds it: 8 bytes of SteamId, a 2-byte
        // ticket length, the ticket, then the password's UTF-8. With a four-byte password,
        // [10..^4] is therefore exactly the ticket.
        byte[] payload = Net.NetworkConfig.ConnectionData;
        Assert.Equal(BitConverter.GetBytes((ulong)SteamClient.SteamId), payload[..8]);
        Assert.Equal(BeginAuthResult.OK, SteamUser.BeginAuthSession(payload[10..^4], SteamClient.SteamId));
        Assert.EndsWith("1234", Encoding.UTF8.GetString(payload));
        Assert.Equal(host, Net.GetComponent<FacepunchTransport>().targetSteamId);
    }

    [Fact]
    public void AWrongPasswordOrAnUnknownCodeJoinsNothing()
    {
        if (RunFresh()) return;
        Lobby lobby = OpenLobby(NewUser("Hana"));

        // No lobby has this code, so nothing starts listening.
        JoinByCode("asdfgh", "1234");
        Assert.False(Net.IsListening);
        // A wrong password gets as far as the host, whose refusal ends the connection.
        JoinByCode("qwerty", "4321");
        Net.LoseServer();

        Assert.NotNull(game.Find("findLobbyPanel"));
        Assert.Single(lobby.Members);
        Assert.False(Net.IsListening);
    }

    [Fact]
    public void RefreshListsFriendsLobbiesAndAButtonJoinsOne()
    {
        if (RunFresh()) return;
        Lobby lobby = OpenLobby(NewUser("Ana", friend: true));
        NewUser("Ben", friend: true);
        OpenLobby(NewUser("Cid"));

        // Two refreshes still list Ana's lobby once. Ben, a friend with no lobby, and Cid, whose
        // lobby is not a friend's, are both left out.
        game.Do("click refreshButton");
        game.Do("click refreshButton");
        Assert.Equal(new[] { "Ana's Lobby" }, Texts("friendsLobbyListContent"));
        game.Do("click Ana's Lobby");

        Assert.NotNull(game.Find("inLobbyPanel"));
        Assert.Equal(lobby.Id.Value, LobbyManager.Instance.CurrentLobby.Id.Value);
    }

    [Fact]
    public void AnAcceptedInviteEntersThatLobby()
    {
        if (RunFresh()) return;
        ulong friend = NewUser("Ana", friend: true);
        Lobby lobby = OpenLobby(friend);

        SteamFriends.AcceptInvite(lobby, friend);
        // A frame is run so the invite's handling takes effect before the checks.
        Application.RunFrame();

        Assert.NotNull(game.Find("inLobbyPanel"));
        Assert.Contains(lobby.Members, m => m.Id.Value == SteamClient.SteamId.Value);
    }
}
