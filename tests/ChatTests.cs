/*
 * Checks the chat flow on a host with one remote player, Ana. Messages are typed and sent through
 * the chat box and the All/Team mode button, and Ana's messages arrive through the server RPC
 * called in her name. The test then reads the chat panel's text children back in order, checking
 * their text and colour.
 */
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ChatTests : LobbyTest
{
    [Fact]
    public void MessagesReachTheirChannelWithTheSendersNameAndTeam()
    {
        if (RunFresh()) return;
        CreateLobby();
        ulong ana = Connect("Ana");
        Assert.False(Get<Button>("sendChatButton").interactable);
        Assert.Equal(("All", Color.white), (Text("chatModeText"), Get<TextMeshProUGUI>("chatModeText").color));

        game.Do("type chatInputField hello");
        game.Do("click sendChatButton");
        // A message of spaces posts nothing; the expected list below has no entry for it.
        game.Do("type chatInputField   ");
        game.Do("click sendChatButton");
        game.Do("click chatModeButton");
        Assert.Equal(("Team", Color.green), (Text("chatModeText"), Get<TextMeshProUGUI>("chatModeText").color));
        game.Do("type chatInputField gg");
        game.Do("click sendChatButton");
        // Ana, the first to connect, lands on blue (see RosterTests), so her team message is
        // absent from the host's panel below.
        NetworkManager.InvokeServerRpc(ChatManager.Instance, "SendMessageServerRpc", ana, "secret", ChatChannel.Team);
        NetworkManager.InvokeServerRpc(ChatManager.Instance, "SendMessageServerRpc", ana, "hi all", ChatChannel.Lobby);

        var messages = game.Find("chatContentPanel").transform.Cast<Transform>().Select(t => t.GetComponent<TextMeshProUGUI>());
        // The local player shows as Player, and the All mode posts on the Lobby channel.
        Assert.Equal(new[] { "[Lobby] Player: hello", "[Team] Player: gg", "[Lobby] Ana: hi all" }, messages.Select(m => m.text));
        Assert.Equal(new[] { Color.white, Color.red, Color.white }, messages.Select(m => m.color));
    }
}
