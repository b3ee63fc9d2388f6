// Stand-in for Facepunch.Steamworks (Steamworks, Steamworks.Data) and the Steam client with its
// servers, kept in memory: the local user, other users and friends, lobbies and their data,
// callbacks that wait for RunCallbacks, auth tickets, and the voice API (its codec is the identity,
// 16-bit PCM both ways). Host's-side members play the other Steam users, their tickets and invites,
// and the microphone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public enum Result { OK = 1 }

    public enum RoomEnter { Success = 1, Full = 4 }

    public enum BeginAuthResult { OK = 0, InvalidTicket = 1, DuplicateRequest = 2 }

    public static class SteamClient
    {
        internal class User
        {
            public string Name;
            public Image? Avatar;
            public bool Friend, PlayingThisGame;
            public ulong Lobby;
        }

        internal class LobbyState
        {
            public ulong Owner;
            public int MaxMembers;
            public bool Public;
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly List<ulong> Members = new List<ulong>();
        }

        internal static readonly Dictionary<ulong, User> Users = new Dictionary<ulong, User>
        {
            [76561198000000001] = new User { Name = "Player", PlayingThisGame = true }
        };
        internal static readonly Dictionary<ulong, LobbyState> Lobbies = new Dictionary<ulong, LobbyState>();
        private static readonly Queue<Action> callbacks = new Queue<Action>();
        private static ulong lastLobbyId = 109775240000000000;

        /// <summary>The local user; the host's side may set another.</summary>
        public static SteamId SteamId { get; set; } = 76561198000000001;
        public static bool IsValid { get; private set; } = true;

        public static void RunCallbacks()
        {
            while (callbacks.Count > 0) callbacks.Dequeue()();
        }

        public static void Shutdown() => IsValid = false;

        internal static void Queue(Action callback) => callbacks.Enqueue(callback);

        internal static Lobby Open(ulong owner, int maxMembers, bool isPublic)
        {
            var state = new LobbyState { Owner = owner, MaxMembers = maxMembers, Public = isPublic };
            Lobbies[++lastLobbyId] = state;
            state.Members.Add(owner);
            Users[owner].Lobby = lastLobbyId;
            return new Lobby(lastLobbyId);
        }

        /// <summary>Host's side: a Steam user with a name, and an avatar when it has one.</summary>
        public static void AddUser(SteamId id, string name, bool friend = false, bool playingThisGame = false, Image? avatar = null) =>
            Users[id] = new User { Name = name, Friend = friend, PlayingThisGame = playingThisGame, Avatar = avatar };

        /// <summary>Host's side: that user opens a public lobby with this data.</summary>
        public static Lobby OpenLobby(SteamId owner, params (string Key, string Value)[] data)
        {
            Lobby lobby = Open(owner, 8, true);
            foreach (var (key, value) in data) lobby.SetData(key, value);
            return lobby;
        }
    }

    public static class SteamMatchmaking
    {
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;

        public static LobbyQuery LobbyList => new LobbyQuery();

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            Lobby lobby = SteamClient.Open(SteamClient.SteamId, maxMembers, false);
            SteamClient.Queue(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
            Entered(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        internal static void Entered(Lobby lobby) => SteamClient.Queue(() => OnLobbyEntered?.Invoke(lobby));
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        public static IEnumerable<Friend> GetFriends() =>
            SteamClient.Users.Where(u => u.Value.Friend).Select(u => new Friend(u.Key)).ToList();

        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId) =>
            Task.FromResult(SteamClient.Users.GetValueOrDefault(steamId)?.Avatar);

        /// <summary>Host's side: the local user accepts a friend's invite to a lobby.</summary>
        public static void AcceptInvite(Lobby lobby, SteamId friend) =>
            SteamClient.Queue(() => OnGameLobbyJoinRequested?.Invoke(lobby, friend));
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamId) => Id = steamId;

        private SteamClient.User User => SteamClient.Users.GetValueOrDefault(Id);
        public string Name => User?.Name;
        public bool IsPlayingThisGame => User?.PlayingThisGame == true;
        public bool IsFriend => User?.Friend == true;

        public FriendGameInfo? GameInfo => IsPlayingThisGame
            ? new FriendGameInfo { Lobby = User.Lobby != 0 ? new Lobby(User.Lobby) : null }
            : null;

        public Task<bool> RequestInfoAsync() => Task.FromResult(User != null);

        public struct FriendGameInfo
        {
            public Lobby? Lobby;
        }
    }

    public static class SteamUser
    {
        private static readonly List<byte> microphone = new List<byte>();
        // Steam's servers: each live ticket with the user it was given to; the auth sessions begun here.
        internal static readonly Dictionary<string, ulong> Tickets = new Dictionary<string, ulong>();
        private static readonly HashSet<ulong> sessions = new HashSet<ulong>();

        public static bool VoiceRecord { get; set; }

        /// <summary>Writes what reached the microphone since the last read.</summary>
        public static int ReadVoiceData(Stream stream)
        {
            if (!VoiceRecord) return 0;
            int count = microphone.Count;
            stream.Write(microphone.ToArray());
            microphone.Clear();
            return count;
        }

        public static int DecompressVoice(byte[] from, Stream output)
        {
            output.Write(from);
            return from.Length;
        }

        public static AuthTicket GetAuthSessionTicket() => TicketFor(SteamClient.SteamId);

        /// <summary>Host's side: the ticket another user's Steam gives that user.</summary>
        public static AuthTicket TicketFor(SteamId user)
        {
            var ticket = new AuthTicket { Data = Guid.NewGuid().ToByteArray() };
            Tickets[Convert.ToBase64String(ticket.Data)] = user;
            return ticket;
        }

        /// <summary>OK when the ticket is live and was given to that user, and no session with it is open.</summary>
        public static BeginAuthResult BeginAuthSession(byte[] ticketData, SteamId steamId)
        {
            if (Tickets.GetValueOrDefault(Convert.ToBase64String(ticketData)) != steamId) return BeginAuthResult.InvalidTicket;
            return sessions.Add(steamId) ? BeginAuthResult.OK : BeginAuthResult.DuplicateRequest;
        }

        public static void EndAuthSession(SteamId steamId) => sessions.Remove(steamId);

        /// <summary>Host's side: sound reaches the microphone; only what comes while recording is kept.</summary>
        public static void FeedMicrophone(byte[] pcm)
        {
            if (VoiceRecord) microphone.AddRange(pcm);
        }
    }

    public class AuthTicket
    {
        public byte[] Data;
        public void Cancel() => SteamUser.Tickets.Remove(Convert.ToBase64String(Data));
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; }

        internal Lobby(SteamId id) => Id = id;

        private SteamClient.LobbyState State => SteamClient.Lobbies[Id];
        public Friend Owner => new Friend(State.Owner);

        public bool SetData(string key, string value)
        {
            State.Data[key] = value;
            return true;
        }

        public string GetData(string key) => State.Data.GetValueOrDefault(key, "");

        public bool SetPublic() => State.Public = true;

        public Task<RoomEnter> Join()
        {
            if (State.Members.Count >= State.MaxMembers) return Task.FromResult(RoomEnter.Full);
            State.Members.Add(SteamClient.SteamId);
            SteamClient.Users[SteamClient.SteamId].Lobby = Id;
            SteamMatchmaking.Entered(this);
            return Task.FromResult(RoomEnter.Success);
        }

        public void Leave()
        {
            State.Members.Remove(SteamClient.SteamId);
            SteamClient.Users[SteamClient.SteamId].Lobby = 0;
        }

        /// <summary>Host's side: whether it is public, and who is in it.</summary>
        public bool IsPublic => State.Public;
        public IEnumerable<Friend> Members => State.Members.Select(m => new Friend(m));
    }

    public class LobbyQuery
    {
        private readonly List<(string Key, string Value)> filters = new List<(string, string)>();

        public LobbyQuery WithKeyValue(string key, string value)
        {
            filters.Add((key, value));
            return this;
        }

        /// <summary>The public lobbies whose data matches, or null when none does.</summary>
        public Task<Lobby[]> RequestAsync()
        {
            Lobby[] found = SteamClient.Lobbies
                .Where(l => l.Value.Public && filters.All(f => l.Value.Data.GetValueOrDefault(f.Key) == f.Value))
                .Select(l => new Lobby(l.Key)).ToArray();
            return Task.FromResult(found.Length == 0 ? null : found);
        }
    }

    public struct Image
    {
        public uint Width, Height;
        public byte[] Data;
    }
}
