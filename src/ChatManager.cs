/*
 * Sends text chat through the server. A client's SendChatMessage becomes a server RPC. The server
 * looks up the sender in LobbyManager's networked player list, stamps the message with that
 * player's name and team, and sends a client RPC only to the chosen recipients. Each recipient
 * checks team messages again before handing them to UIManager for display. Both sides read the
 * shared LobbyPlayers list through GetPlayerData, so a sender must already be listed for a message
 * to go anywhere.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public enum ChatChannel
{
    Team,
    Lobby
}

/// <summary>
/// Wire form of one chat message; NetworkSerialize is used for both writing and reading, so the
/// fields travel in this order on both ends.
/// </summary>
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

    /// <summary>
    /// RequireOwnership is off, so any connected client may call this, not only the object's owner;
    /// the sender ID comes from the RPC params that Netcode fills in, not from the caller.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SendMessageServerRpc(string message, ChatChannel channel, ServerRpcParams rpcParams = default)
    {
        ulong senderClientId = rpcParams.Receive.SenderClientId;

        // Senders not yet in the lobby list are dropped.
        var senderData = GetPlayerData(senderClientId);
        if (senderData == null) return;

        ChatMessageData messageData = new ChatMessageData
        {
            MessageContent = message,
            SenderName = senderData.Value.SteamName,
            Channel = channel,
            SenderTeam = senderData.Value.Team
        };

        // Lobby messages go to everyone, Team messages only to the sender's team.
        List<ulong> targetIds = new List<ulong>();
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            // Example: a Red sender on Team reaches only the Red players, including the sender,
            // while on Lobby every listed player is targeted.
            if (channel == ChatChannel.Lobby || player.Team == senderData.Value.Team)
            {
                targetIds.Add(player.ClientId);
            }
        }

        ClientRpcParams clientRpcParams = new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = targetIds.ToArray()
            }
        };
        ReceiveMessageClientRpc(messageData, clientRpcParams);
    }

    [ClientRpc]
    private void ReceiveMessageClientRpc(ChatMessageData messageData, ClientRpcParams rpcParams = default)
    {
        // The team test is repeated against this client's own copy of the lobby list.
        if (messageData.Channel == ChatChannel.Team)
        {
            var localPlayerData = GetPlayerData(NetworkManager.Singleton.LocalClientId);
            if (!localPlayerData.HasValue || localPlayerData.Value.Team != messageData.SenderTeam) return;
        }

        UIManager.Instance.DisplayChatMessage(messageData);
    }

    /// <summary>
    /// Linear search by Netcode client ID; it returns null when the ID is absent, and both RPCs
    /// then do nothing.
    /// </summary>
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
