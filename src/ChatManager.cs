using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public enum ChatChannel
{
    Team,
    Global
}

public struct ChatMessageData : INetworkSerializable
{
    public FixedString128Bytes MessageContent;
    public FixedString64Bytes SenderName;
    public ChatChannel Channel;
    public Team SenderTeam;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref MessageContent);
        serializer.SerializeValue(ref SenderName);
        serializer.SerializeValue(ref Channel);
        serializer.SerializeValue(ref SenderTeam);
    }
}

public partial class ChatManager : NetworkBehaviour
{
    public static ChatManager Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
        }
    }

    public void SendChatMessage(string message, ChatChannel channel)
    {
        SendMessageServerRpc(message, channel);
    }

    private LobbyPlayerData? GetPlayerData(ulong clientId)
    {
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            if (player.ClientId == clientId)
                return player;
        }
        return null;
    }
}
