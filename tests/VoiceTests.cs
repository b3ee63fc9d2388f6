/*
 * Covers voice. The host's mic is recorded through SteamUser each frame and relayed. Voice sent
 * through VoiceManager's server RPC plays on VoiceManager's AudioSource depending on the speaker's
 * team and push-to-talk. The tests also cover the mute buttons and the push-to-talk key, and read
 * played clips from the AudioSource's played list.
 */
using System.Linq;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class VoiceTests : LobbyTest
{
    private static readonly byte[] Voice = { 0x00, 0x40, 0x00, 0x80, 0x7F };

    private AudioSource Speaker => VoiceManager.Instance.GetComponent<AudioSource>();

    private static PlayerVoiceState VoiceState(ulong clientId) =>
        Net.ConnectedClients[clientId].PlayerObject.GetComponent<PlayerVoiceState>();

    private static void Speak(ulong clientId) =>
        NetworkManager.InvokeServerRpc(VoiceManager.Instance, "SendVoiceDataServerRpc", clientId, Voice);

    [Fact]
    public void TheMicIsRecordedAndSentEachFrame()
    {
        if (RunFresh()) return;
        Assert.True(SteamUser.VoiceRecord);
        CreateLobby();
        Connect("Ana");
        Connect("Ben");

        SteamUser.FeedMicrophone(Voice);
        Application.RunFrame();

        // Relayed to teammate Ben; an RPC is a plain call here, so the relay runs on this machine too.
        Assert.Single(Speaker.played);
    }

    [Fact]
    public void TeammatesAreHeardAndTheOtherTeamOnlyWithPushToTalk()
    {
        if (RunFresh()) return;
        CreateLobby();
        ulong ana = Connect("Ana");
        ulong ben = Connect("Ben");

        // Ben shares the host's red team and is heard. Ana, on blue, is heard only once her
        // push-to-talk is on, giving two clips in all.
        Speak(ben);
        Speak(ana);
        NetworkManager.InvokeServerRpc(VoiceState(ana), "SetPushToTalkServerRpc", ana, true);
        Speak(ana);

        Assert.Equal(2, Speaker.played.Count);
        AudioClip clip = Speaker.played[0];
        Assert.Equal((1, 22050), (clip.channels, clip.frequency));
        Assert.Equal(new[] { 0.5f, -1f }, clip.data);
        // A played clip is destroyed by the next frame.
        Application.RunFrame();
        Assert.True(clip.IsDestroyed);
    }

    [Fact]
    public void MuteButtonsSilenceAPlayerHereOrTheOwnMic()
    {
        if (RunFresh()) return;
        CreateLobby();
        Connect("Ana");
        ulong ben = Connect("Ben");

        game.Do("click Ben/muteButton");
        Speak(ben);
        Assert.Empty(Speaker.played);
        game.Do("click Ben/muteButton");
        Speak(ben);
        Assert.Single(Speaker.played);

        // The mute button on the host's own card turns Steam voice recording off and on instead.
        game.Do("click Player/muteButton");
        Assert.False(SteamUser.VoiceRecord);
        game.Do("click Player/muteButton");
        Assert.True(SteamUser.VoiceRecord);
    }

    [Fact]
    public void PushToTalkFollowsTheKeyButNotWhileChatting()
    {
        if (RunFresh()) return;
        CreateLobby();
        // Client 0 is the host's own player, and the variable is held so its value can be read
        // after each key event.
        NetworkVariable<bool> pressing = VoiceState(0).IsPressingPushToTalk;

        game.Do("press v");
        Assert.True(pressing.Value);
        game.Do("release v");
        Assert.False(pressing.Value);

        // After typing in the chat box, the key is ignored. Clicking the chat mode button below
        // makes it work again.
        game.Do("type chatInputField hi");
        game.Do("press v");
        Assert.False(pressing.Value);
        game.Do("release v");

        game.Do("click chatModeButton");
        game.Do("press v");
        Assert.True(pressing.Value);
        // Typing again drops a push-to-talk that is being held.
        game.Do("type chatInputField hi");
        Assert.False(pressing.Value);
    }
}
