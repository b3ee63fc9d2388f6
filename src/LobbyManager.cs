/*
 * Runs a Steam lobby and the Netcode session on top of it. The host creates the lobby, publishes
 * its Steam ID and a six-letter code as lobby data, and starts hosting. Joiners find the lobby by
 * code, invite or friend list, then start a client aimed at the host's Steam ID. The host approves
 * each connection from a payload of Steam ID, auth ticket and password, and keeps the Steam ID by
 * client ID until the connect callback adds the player to the networked LobbyPlayers list. Team
 * switches and disconnects edit that list on the server, and Shutdown tears down auth sessions,
 * the Steam lobby and Netcode together.
 */
using System;
using Unity.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum Team
{
    Red,
    Green
}

/// <summary>
/// One lobby entry as replicated to clients; NetworkSerialize writes and reads the four fields in
/// the same order.
/// </summary>
public struct LobbyPlayerData : INetworkSerializable, System.IEquatable<LobbyPlayerData>
{
    public ulong SteamId;
    public ulong ClientId;
    public FixedString64Bytes SteamName;
    public Team Team;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref SteamId);
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref SteamName);
        serializer.SerializeValue(ref Team);
    }

    // This is needed for NetworkList to know when an item has changed
    public bool Equals(LobbyPlayerData other)
    {
        return SteamId == other.SteamId && ClientId == other.ClientId && SteamName.Equals(other.SteamName) && Team == other.Team;
    }
}

public class LobbyManager : NetworkBehaviour
{
    public static LobbyManager Instance { get; private set; }
    public Lobby CurrentLobby { get; private set; }
    
    [SerializeField] private GameObject networkManagerPrefab;
    private NetworkManager networkManager;
    
    /// <summary>
    /// Every edit in this class happens on the server, on connect, disconnect, team switch or
    /// shutdown; other classes, such as ChatManager, read it.
    /// </summary>
    public NetworkList<LobbyPlayerData> LobbyPlayers;

    private const string HostAddressKey = "HostAddress";
    private const string LobbyCodeKey = "LobbyCode";
    /// <summary>
    /// Only team switches check this cap; AddPlayerToList places newcomers on the smaller team
    /// instead.
    /// </summary>
    private const int MAX_PLAYERS_PER_TEAM = 4;
    private const int MAX_LOBBY_SIZE = 8;

    // Track Steam IDs associated with client IDs
    private Dictionary<ulong, ulong> clientIdToSteamId = new Dictionary<ulong, ulong>();

    // Kept off the public lobby data: the host checks it when a client connects, and a client sends the one typed to join
    private string lobbyPassword = "";
    /// <summary>
    /// Ticket this client sent to the host, kept so that Shutdown can cancel it.
    /// </summary>
    private AuthTicket authTicket;

    /// <summary>
    /// The surviving instance persists across scenes and creates LobbyPlayers here, before any
    /// network spawn.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            LobbyPlayers = new NetworkList<LobbyPlayerData>();
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (networkManager != null)
        {
            UnsubscribeFromEvents();
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "LobbyScene")
        {
            InitializeNetworkManager();
        }
    }

    private void InitializeNetworkManager()
    {
        networkManager = FindFirstObjectByType<NetworkManager>();
        if (networkManager == null)
        {
            networkManager = Instantiate(networkManagerPrefab).GetComponent<NetworkManager>();
        }

        // Unsubscribing first stops handlers from being attached twice when LobbyScene loads
        // again; removing a handler that was never added does nothing.
        UnsubscribeFromEvents();
        SubscribeToEvents();
    }

    private void SubscribeToEvents()
    {
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        networkManager.ConnectionApprovalCallback += ApprovalCheck;
        networkManager.OnClientConnectedCallback += OnClientConnectedCallback;
        networkManager.OnClientDisconnectCallback += OnClientDisconnectCallback;
    }

    private void UnsubscribeFromEvents()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        if (networkManager != null)
        {
            networkManager.ConnectionApprovalCallback -= ApprovalCheck;
            networkManager.OnClientConnectedCallback -= OnClientConnectedCallback;
            networkManager.OnClientDisconnectCallback -= OnClientDisconnectCallback;
        }
    }
    
    private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        if (LobbyPlayers.Count >= MAX_LOBBY_SIZE)
        {
            response.Approved = false;
            response.Reason = "Lobby is full.";
            return;
        }

        // Get the Steam ID from the connection request.
        // For the host, the payload is empty, so we use the local SteamId.
        // For clients, we read the Steam ID, the length of a Steam auth ticket that proves it, the ticket
        // and the password typed to join from the payload we sent in OnLobbyEntered.
        ulong steamId;
        if (request.ClientNetworkId == networkManager.LocalClientId) // This is the host
        {
            steamId = SteamClient.SteamId;
        }
        else // This is a client
        {
            byte[] payload = request.Payload;
            // At least 10 bytes are needed: 8 for the Steam ID and 2 for the ticket length. A
            // missing or shorter payload is refused.
            if (payload == null || payload.Length < sizeof(ulong) + sizeof(ushort))
            {
                response.Approved = false;
                return;
            }
            steamId = System.BitConverter.ToUInt64(payload, 0);
            int ticketStart = sizeof(ulong) + sizeof(ushort);
            // The payload layout matches OnLobbyEntered: Steam ID at 0, ticket length at 8, ticket
            // from 10, and the password to the end. Example: a 234-byte ticket gives passwordStart
            // 244, so a 250-byte payload carries a 6-byte password.
            int passwordStart = ticketStart + System.BitConverter.ToUInt16(payload, sizeof(ulong));
            // The host's friends, who come from the friends' lobby list or an invite, need no password
            if (payload.Length < passwordStart
                || (Encoding.UTF8.GetString(payload, passwordStart, payload.Length - passwordStart) != lobbyPassword && !new Friend(steamId).IsFriend)
                || SteamUser.BeginAuthSession(payload[ticketStart..passwordStart], steamId) != BeginAuthResult.OK)
            {
                // The request is refused if the ticket length runs past the payload, if the
                // password differs and the sender is not a Steam friend, or if Steam rejects the
                // ticket. Because || stops at the first true test, an auth session is begun only
                // for senders who passed the first two.
                response.Approved = false;
                return;
            }
        }
            
        // Associate the client ID with the Steam ID
        clientIdToSteamId[request.ClientNetworkId] = steamId;

        // Approve the connection
        response.Approved = true;
        // With Pending false, the decision is final when this method returns.
        response.CreatePlayerObject = true;
        response.Pending = false;
    }

    private void OnClientConnectedCallback(ulong clientId)
    {
        if (!IsServer) return;

        Debug.Log($"[Server] Client {clientId} connected, adding to list.");
        AddPlayerToList(clientId);
    }

    /// <summary>
    /// On the server, client ID 0 is the host itself, so its disconnect ends the whole lobby. On a
    /// client, this callback means the link to the server is lost.
    /// </summary>
    private void OnClientDisconnectCallback(ulong clientId)
    {
        if (IsServer)
        {
            // Check if the host is disconnecting
            if (clientId == 0)
            {
                Debug.Log("[Server] Host disconnected. Shutting down lobby.");
                Shutdown();
            }
            else
            {
                Debug.Log($"[Server] Client {clientId} disconnected. Removing from list.");
                RemovePlayerFromList(clientId);
            }
        }
        else
        {
            Debug.Log("[Client] Disconnected from server.");
            Shutdown();
        }
    }
    
    /// <summary>
    /// The server moves the caller to the other team unless that team already holds
    /// MAX_PLAYERS_PER_TEAM. Example: a Red player is refused while Green has 4, but becomes Green
    /// when Green has 3. A caller who is not listed changes nothing.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SwitchTeamServerRpc(ServerRpcParams rpcParams = default)
    {
        ulong clientId = rpcParams.Receive.SenderClientId;
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == clientId)
            {
                var data = LobbyPlayers[i];
                Team newTeam = data.Team == Team.Red ? Team.Green : Team.Red;
                int teamCount = 0;
                foreach (var p in LobbyPlayers)
                {
                    if (p.Team == newTeam) teamCount++;
                }
                if (teamCount >= MAX_PLAYERS_PER_TEAM)
                {
                    Debug.Log($"Cannot switch to team {newTeam}. Team is full.");
                    return;
                }
                data.Team = newTeam;
                // The struct copy must be written back by index for NetworkList to see and
                // replicate the change.
                LobbyPlayers[i] = data;
                return;
            }
        }
    }

    /// <summary>
    /// This is async void, so errors are caught and logged here; if Steam returns no lobby, nothing
    /// happens.
    /// </summary>
    public async void CreateLobby(string password)
    {
        try
        {
            var lobbyResult = await SteamMatchmaking.CreateLobbyAsync(MAX_LOBBY_SIZE);
            if (lobbyResult is {} lobby)
            {
                HandleLobbyCreation(lobby, password);
            }    
        }
        catch (Exception e)
        {
            Debug.LogError("Error creating lobby: " + e.Message);
        }
    }

    /// <summary>
    /// The password is kept only in memory, never in lobby data, while the host's Steam ID and the
    /// code are published for joiners.
    /// </summary>
    private void HandleLobbyCreation(Lobby lobby, string password)
    {
        CurrentLobby = lobby;
        string lobbyCode = GenerateLobbyCode();
        lobby.SetData(HostAddressKey, SteamClient.SteamId.ToString());
        lobby.SetData(LobbyCodeKey, lobbyCode);
        lobbyPassword = password;
        lobby.SetPublic();

        networkManager.StartHost();

        UIManager.Instance.ShowInLobbyPanel();
        UIManager.Instance.UpdateLobbyInfoText(lobbyCode, password);
    }
    
    /// <summary>
    /// A peer already hosting or connected skips the connect step and only refreshes the lobby
    /// panel.
    /// </summary>
    private void OnLobbyEntered(Lobby lobby)
    {
        CurrentLobby = lobby;
        if (!networkManager.IsHost && !networkManager.IsClient)
        {
            // We need to pass the Steam ID in the connection payload, with a Steam auth ticket that proves it and the password
            authTicket = SteamUser.GetAuthSessionTicket();
            // The password is appended without a length, so ApprovalCheck reads it to the end of
            // the payload; BitConverter uses the machine's byte order on both ends.
            networkManager.NetworkConfig.ConnectionData = System.BitConverter.GetBytes(SteamClient.SteamId)
                .Concat(System.BitConverter.GetBytes((ushort)authTicket.Data.Length)).Concat(authTicket.Data)
                .Concat(Encoding.UTF8.GetBytes(lobbyPassword)).ToArray();
            
            var transport = networkManager.GetComponent<FacepunchTransport>();
            // ulong.Parse throws if the host-address data is missing or not a number.
            transport.targetSteamId = ulong.Parse(lobby.GetData(HostAddressKey));

            networkManager.StartClient();
        }
        UIManager.Instance.ShowInLobbyPanel();
        UIManager.Instance.UpdateLobbyInfoText(lobby.GetData(LobbyCodeKey), lobbyPassword);
    }

    public void LeaveLobby()
    {
        Debug.Log("LeaveLobby button clicked.");
        Shutdown();
    }

    /// <summary>
    /// Leaving, host loss and client disconnect all end here. The server clears the list and ends
    /// every auth session before Netcode stops, and every peer then cancels its ticket, forgets the
    /// password, leaves the Steam lobby and resets the UI.
    /// </summary>
    private void Shutdown()
    {
        Debug.Log("Shutdown() called.");
        if (IsServer)
        {
            Debug.Log("[Server] Clearing server state before shutdown.");
            LobbyPlayers.Clear();
            foreach (ulong steamId in clientIdToSteamId.Values) SteamUser.EndAuthSession(steamId);
            clientIdToSteamId.Clear();
        }
        authTicket?.Cancel();
        lobbyPassword = "";

        if (CurrentLobby.Id.IsValid)
        {
            CurrentLobby.Leave();
            CurrentLobby = default;
        }

        if (networkManager != null && networkManager.IsListening)
        {
            networkManager.Shutdown();
        }

        UIManager.Instance.ShowFindLobbyPanel();
        UIManager.Instance.ClearPlayerCards();
    }
    
    /// <summary>
    /// Only clients that passed ApprovalCheck have a Steam ID to look up; an unknown or already
    /// listed client ID changes nothing.
    /// </summary>
    private void AddPlayerToList(ulong clientId)
    {
        // Retrieve the Steam ID from our dictionary
        if (clientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            // Check if the player is already in the list to prevent duplicates
            foreach (var p in LobbyPlayers)
            {
                if (p.ClientId == clientId) return;
            }

            // A name too long for the fixed string is cut to fit
            var steamName = new FixedString64Bytes();
            steamName.CopyFromTruncated(new Friend(steamId).Name);

            // Join the smaller team
            int redCount = 0, greenCount = 0;
            foreach (var p in LobbyPlayers)
            {
                if (p.Team == Team.Red) redCount++;
                else greenCount++;
            }

            // Ties go to Red: 0 and 0 gives Red, 1 Red and 0 Green gives Green, 2 and 2 gives Red;
            // any non-Red entry counts as Green.
            Team assignedTeam = (greenCount < redCount) ? Team.Green : Team.Red;

            LobbyPlayers.Add(new LobbyPlayerData
            {
                SteamId = steamId,
                ClientId = clientId,
                SteamName = steamName,
                Team = assignedTeam
            });
        }
    }
    
    /// <summary>
    /// Ends the auth session begun in ApprovalCheck, then removes the first entry with this client
    /// ID.
    /// </summary>
    private void RemovePlayerFromList(ulong clientId)
    {
        if (clientIdToSteamId.ContainsKey(clientId))
        {
            SteamUser.EndAuthSession(clientIdToSteamId[clientId]);
            clientIdToSteamId.Remove(clientId);
        }

        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == clientId)
            {
                LobbyPlayers.RemoveAt(i);
                return; // Exit after finding and removing the player
            }
        }
    }

    public void RequestTeamSwitch()
    {
        SwitchTeamServerRpc();
    }
    
    public async Task JoinLobby(Lobby lobby)
    {
        try
        {
            var result = await lobby.Join();
            if (result != RoomEnter.Success)
            {
                Debug.LogError("Failed to join lobby.");
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error joining lobby: " + e.Message);
        }
    }
    
    /// <summary>
    /// Joins the first lobby whose code matches; no match returns silently. The password is stored
    /// first because OnLobbyEntered packs it into the connection payload.
    /// </summary>
    public async void JoinLobbyByCode(string lobbyCode, string password)
    {
        try
        {
            var lobbies = await SteamMatchmaking.LobbyList.WithKeyValue(LobbyCodeKey, lobbyCode).RequestAsync();
        
            if (lobbies == null || lobbies.Length == 0) return;
        
            var lobbyToJoin = lobbies[0];
            // The host checks the password when this client connects
            lobbyPassword = password;
            await JoinLobby(lobbyToJoin);
        }
        catch (Exception e)
        {
            Debug.LogError($"An exception occurred: {e.Message}");
        }
    }
    
    /// <summary>
    /// The work is synchronous and the result is wrapped in a finished Task; on an exception, the
    /// lobbies found so far are returned.
    /// </summary>
    public Task<List<Lobby>> GetFriendLobbies()
    {
        List<Lobby> friendLobbies = new List<Lobby>();
        try
        {
            var friends = SteamFriends.GetFriends();
            foreach (var friend in friends)
            {
                if (friend.IsPlayingThisGame && friend.GameInfo.HasValue && friend.GameInfo.Value.Lobby.HasValue)
                {
                    friendLobbies.Add(friend.GameInfo.Value.Lobby.Value);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error getting friend lobbies: " + e.Message);
        }
        return Task.FromResult(friendLobbies);
    }

    private void OnLobbyCreated(Result result, Lobby lobby)
    {
    }

    private async void OnGameLobbyJoinRequested(Lobby lobby, SteamId friendSteamId)
    {
        await JoinLobby(lobby);
    }

    /// <summary>
    /// Six letters drawn from A to Z give 26^6, or 308,915,776, possible codes.
    /// </summary>
    private string GenerateLobbyCode()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var random = new System.Random();
        var sb = new StringBuilder();
        for (int i = 0; i < 6; i++)
        {
            sb.Append(chars[random.Next(chars.Length)]);
        }
        return sb.ToString();
    }

    public override void OnNetworkSpawn()
    {

    }

    public override void OnNetworkDespawn()
    {
    }
}
