/*
 * Carries voice chat between players. Each client reads compressed Steam voice every frame and
 * sends it to the server. The server forwards each packet only to listeners allowed to hear it.
 * Each receiver checks its own mute list and the team rule again, then decompresses the packet and
 * plays it. Sender and listener lookups all go through LobbyManager.Instance.LobbyPlayers and the
 * PlayerVoiceState component on each player object, so both must be filled in for voice to pass.
 */
using UnityEngine;
using Unity.Netcode;
using Steamworks;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Awake fetches this AudioSource, and PlayVoiceData plays every clip through it.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class VoiceManager : NetworkBehaviour
{
    private AudioSource audioSource;

    /// <summary>
    /// One flag covers both sides: it turns Steam recording off and makes Update skip sending.
    /// </summary>
    private bool isSelfMuted = false;
    /// <summary>
    /// Keyed by Steam ID, not Netcode client ID. It is checked only when this machine receives
    /// voice, so muting never affects other players.
    /// </summary>
    private HashSet<ulong> locallyMutedPlayers = new HashSet<ulong>();
    
    /// <summary>
    /// Both streams are reused and emptied before each use rather than allocated per frame or per
    /// packet.
    /// </summary>
    private MemoryStream captureStream = new MemoryStream();
    
    private MemoryStream decompressedStream = new MemoryStream();

    public static VoiceManager Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // A duplicate destroys its whole GameObject, not just this component.
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
            audioSource = GetComponent<AudioSource>();
            // isSelfMuted starts false, so the microphone records from the start.
            SteamUser.VoiceRecord = !isSelfMuted;
        }
    }

    public void ToggleSelfMute()
    {
        isSelfMuted = !isSelfMuted;
        SteamUser.VoiceRecord = !isSelfMuted;
        Debug.Log($"Self Mute toggled. Mic is now {(isSelfMuted ? "OFF" : "ON")}");
    }

    /// <summary>
    /// Calling this twice with the same ID restores the original state.
    /// </summary>
    public void ToggleMutePlayer(ulong steamId)
    {
        if (locallyMutedPlayers.Contains(steamId))
        {
            locallyMutedPlayers.Remove(steamId);
            Debug.Log($"Unmuted player {steamId}");
        }
        else
        {
            locallyMutedPlayers.Add(steamId);
            Debug.Log($"Muted player {steamId}");
        }
    }

    private void Update()
    {
        // Only clients capture. Self-muted players skip the read, so nothing is sent.
        if (!IsClient || isSelfMuted) return;
        
        // Dọn dẹp stream trước khi đọc dữ liệu mới
        captureStream.Position = 0;
        captureStream.SetLength(0);
        
        // The return value is the number of compressed bytes written. Zero means no new voice this
        // frame, so no RPC goes out.
        int bytesRead = SteamUser.ReadVoiceData(captureStream);
        if (bytesRead > 0)
        {
            SendVoiceDataServerRpc(captureStream.ToArray());
        }
    }
    
    /// <summary>
    /// RequireOwnership is false so every client can send, even though none of them owns this
    /// object.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SendVoiceDataServerRpc(byte[] compressedData, ServerRpcParams rpcParams = default)
    {
        // The sender comes from the RPC metadata, not the payload, so listener selection uses the
        // real caller.
        ulong senderClientId = rpcParams.Receive.SenderClientId;

        // Chỉ chuyển tiếp cho những người được phép nghe: cùng team, hoặc tất cả nếu người nói đang bật nút
        var senderData = GetPlayerDataByClientId(senderClientId);
        // Packets from a client with no lobby entry or no PlayerVoiceState are dropped silently.
        if (senderData == null) return;
        PlayerVoiceState senderState = GetPlayerVoiceState(senderData.Value.SteamId);
        if (senderState == null) return;
        bool isPressingPushToTalk = senderState.IsPressingPushToTalk.Value;

        ulong[] listenerIds = GetListenerClientIds(senderClientId, senderData.Value.Team, isPressingPushToTalk);
        if (listenerIds.Length == 0) return;

        ClientRpcParams clientRpcParams = new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = listenerIds
            }
        };
        // Only the clients in listenerIds run the relay.
        RelayVoiceDataClientRpc(senderClientId, compressedData, clientRpcParams);
    }
    
    [ClientRpc]
    private void RelayVoiceDataClientRpc(ulong senderClientId, byte[] compressedData, ClientRpcParams rpcParams = default)
    {
        // Lấy Steam ID của người gửi từ Netcode Client ID
        var senderData = GetPlayerDataByClientId(senderClientId);
        if (senderData == null) return;

        ulong senderSteamId = senderData.Value.SteamId;

        if (locallyMutedPlayers.Contains(senderSteamId)) return;
        
        // Kiểm tra xem người nhận có phải là không-team và người gửi có đang bật nút không
        PlayerVoiceState senderState = GetPlayerVoiceState(senderSteamId); 
        LobbyPlayerData? localPlayerData = GetMyPlayerData();

        // Logic: Nghe được nếu là cùng team HOẶC người nói đang bật nút
        if (senderState == null || !localPlayerData.HasValue) return;
        bool isFriendlyTeam = (senderData.Value.Team == localPlayerData.Value.Team);
        bool isPressingPushToTalk = senderState.IsPressingPushToTalk.Value;
        
        // The receiver applies the team and push-to-talk rule again, using its own copy of the
        // lobby list and voice state.
        if (!isFriendlyTeam && !isPressingPushToTalk) return;

        // Dọn dẹp stream trước khi giải nén
        decompressedStream.Position = 0;
        decompressedStream.SetLength(0);

        // The decompressed output is 16-bit PCM, which PlayVoiceData turns into float samples.
        uint bytesWritten = (uint)SteamUser.DecompressVoice(compressedData, decompressedStream);
        if (bytesWritten > 0)
        {
            PlayVoiceData(decompressedStream.ToArray(), bytesWritten);
        }
    }
    
    private void PlayVoiceData(byte[] data, uint dataLength)
    {
        // Two bytes make one sample. For example, 4410 bytes give 2205 samples, which is about 0.1
        // s at the 22050 Hz mono rate used below. An odd trailing byte is ignored.
        float[] audioData = new float[dataLength / 2];
        
        for (int i = 0; i < audioData.Length; i++)
        {
            short sample = System.BitConverter.ToInt16(data, i * 2);
            // Dividing by 32768 maps the short range -32768..32767 onto -1.0 to just under 1.0.
            audioData[i] = sample / 32768.0f;
        }
        
        // A new mono clip is built for each packet and played as a one-shot, so packets can
        // overlap. Each clip is destroyed once it has played.
        AudioClip voiceClip = AudioClip.Create("Voice", audioData.Length, 1, 22050, false);
        voiceClip.SetData(audioData, 0);

        audioSource.PlayOneShot(voiceClip);
        Destroy(voiceClip, voiceClip.length);
    }
    
    private ulong[] GetClientIdsExcluding(ulong clientIdToExclude)
    {
        List<ulong> clientIds = new List<ulong>();
        // Without a NetworkManager this returns an empty array, so no listeners are chosen.
        if (NetworkManager.Singleton == null) return clientIds.ToArray();
        
        foreach (var client in NetworkManager.Singleton.ConnectedClients.Values)
        {
            if (client.ClientId != clientIdToExclude)
            {
                clientIds.Add(client.ClientId);
            }
        }
        return clientIds.ToArray();
    }

    /// <summary>
    /// With push-to-talk held, every other client that has lobby data hears the sender. Otherwise
    /// only teammates do. With players A(Red, sender), B(Red) and C(Blue), this gives [B], or [B,
    /// C] while push-to-talk is held.
    /// </summary>
    private ulong[] GetListenerClientIds(ulong senderClientId, Team senderTeam, bool isPressingPushToTalk)
    {
        List<ulong> clientIds = new List<ulong>();
        foreach (var clientId in GetClientIdsExcluding(senderClientId))
        {
            var listenerData = GetPlayerDataByClientId(clientId);
            if (!listenerData.HasValue) continue;
            if (isPressingPushToTalk || listenerData.Value.Team == senderTeam)
            {
                clientIds.Add(clientId);
            }
        }
        return clientIds.ToArray();
    }

    private LobbyPlayerData? GetMyPlayerData()
    {
        if (LobbyManager.Instance == null || NetworkManager.Singleton == null) return null;
        return GetPlayerDataByClientId(NetworkManager.Singleton.LocalClientId);
    }

    /// <summary>
    /// This is a linear scan that returns the first entry matching the client ID, or null if none
    /// matches.
    /// </summary>
    private LobbyPlayerData? GetPlayerDataByClientId(ulong clientId)
    {
        if (LobbyManager.Instance == null) return null;
        
        foreach (var data in LobbyManager.Instance.LobbyPlayers)
        {
            if (data.ClientId == clientId)
                return data;
        }
        return null;
    }
    
    private LobbyPlayerData? GetPlayerDataBySteamId(ulong steamId)
    {
        if (LobbyManager.Instance == null) return null;
        foreach (var data in LobbyManager.Instance.LobbyPlayers)
        {
            if (data.SteamId == steamId)
                return data;
        }
        return null;
    }
    
    /// <summary>
    /// Returns null if the Steam ID has no lobby entry, the player object is not spawned, or the
    /// object has no PlayerVoiceState.
    /// </summary>
    private PlayerVoiceState GetPlayerVoiceState(ulong steamId)
    {
        var playerData = GetPlayerDataBySteamId(steamId);
        if (playerData.HasValue && NetworkManager.Singleton != null)
        {
            // The connected-clients table is the server's alone; every machine's spawn manager knows the player objects
            NetworkObject playerObject = NetworkManager.Singleton.SpawnManager.GetPlayerNetworkObject(playerData.Value.ClientId);
            if (playerObject != null)
            {
                return playerObject.GetComponent<PlayerVoiceState>();
            }
        }
        return null;
    }
}
