// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and the Facepunch transport
// (Netcode.Transports.Facepunch) in one process: this machine's game. The host runs the server here;
// the other machines are played through the host's-side members of NetworkManager. Nothing crosses a
// wire, and an RPC is a plain call that runs on this machine, as a host's own RPCs do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

        private readonly Dictionary<ulong, NetworkClient> connectedClients = new Dictionary<ulong, NetworkClient>();
        private readonly List<NetworkBehaviour> spawned = new List<NetworkBehaviour>();
        private ulong nextClientId = 1;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => connectedClients;
        public NetworkSpawnManager SpawnManager => new NetworkSpawnManager { Manager = this };

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            // Spawns every live NetworkBehaviour in the scene, even one with no NetworkObject on
            // it, whereas Netcode spawns only behaviours whose object has a NetworkObject.
            Spawn(Live<NetworkBehaviour>());
            Connect(ServerClientId, Array.Empty<byte>());
            return true;
        }

        public bool StartClient()
        {
            IsClient = IsListening = true;
            // StartClient only sets the flags and logs the host id: nothing connects and no
            // connected callback follows, whereas Netcode starts the transport and connects to the
            // server.
            ulong host = GetComponent<global::Netcode.Transports.Facepunch.FacepunchTransport>().targetSteamId;
            Debug.Log($"[Netcode] Connecting to host {host}");
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsHost = IsClient = IsListening = false;
            foreach (NetworkBehaviour b in spawned.ToList()) b.OnNetworkDespawn();
            spawned.Clear();
            foreach (NetworkClient client in connectedClients.Values.Where(c => c.PlayerObject != null)) Destroy(client.PlayerObject.gameObject);
            connectedClients.Clear();
        }

        private string Connect(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null, CreatePlayerObject = true };
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            // Pending is never read: the response is used as soon as the callback returns, whereas
            // Netcode holds a pending connection until it is resolved.
            if (!response.Approved) return response.Reason ?? "";

            NetworkObject player = null;
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                player = Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>();
                player.OwnerClientId = clientId;
            }
            connectedClients[clientId] = new NetworkClient { ClientId = clientId, PlayerObject = player };
            if (player != null) Spawn(player.gameObject.Components.OfType<NetworkBehaviour>());
            OnClientConnectedCallback?.Invoke(clientId);
            return null;
        }

        private void Spawn(IEnumerable<NetworkBehaviour> behaviours)
        {
            foreach (NetworkBehaviour b in behaviours)
            {
                spawned.Add(b);
                b.OnNetworkSpawn();
            }
        }

        /// <summary>Host's side: another machine connects with this payload; null when approved, else the refusal's reason.</summary>
        public string ConnectRemoteClient(byte[] payload) => Connect(nextClientId++, payload);

        /// <summary>Host's side: a remote client goes; its player object is despawned.</summary>
        public void DisconnectClient(ulong clientId)
        {
            if (!connectedClients.Remove(clientId, out NetworkClient client)) return;
            if (client.PlayerObject != null)
            {
                foreach (NetworkBehaviour b in client.PlayerObject.gameObject.Components.OfType<NetworkBehaviour>())
                {
                    spawned.Remove(b);
                    b.OnNetworkDespawn();
                }
                Destroy(client.PlayerObject.gameObject);
            }
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>Host's side, on a client: the host goes away and the connection ends.</summary>
        public void LoseServer() => OnClientDisconnectCallback?.Invoke(LocalClientId);

        /// <summary>Host's side: a remote client's ServerRpc runs on the server's object, with that client as the sender.</summary>
        public static void InvokeServerRpc(NetworkBehaviour target, string rpc, ulong senderClientId, params object[] args)
        {
            MethodInfo method = target.GetType().GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object[] values = method.GetParameters()
                .Select((p, i) => p.ParameterType == typeof(ServerRpcParams) ? new ServerRpcParams { Receive = { SenderClientId = senderClientId } } : args[i])
                .ToArray();
            method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, values, null);
        }

        public class ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved, CreatePlayerObject, Pending;
            public string Reason;
        }
    }

    [Serializable]
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public class NetworkSpawnManager
    {
        internal NetworkManager Manager;
        public NetworkObject GetPlayerNetworkObject(ulong clientId) => Manager.ConnectedClients.GetValueOrDefault(clientId)?.PlayerObject;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; internal set; }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton?.IsServer == true;
        public bool IsClient => NetworkManager.Singleton?.IsClient == true;
        public bool IsHost => NetworkManager.Singleton?.IsHost == true;

        // Scene objects have no NetworkObject here, and belong to the server.
        public bool IsOwner => (GetComponent<NetworkObject>()?.OwnerClientId ?? NetworkManager.ServerClientId) == NetworkManager.Singleton?.LocalClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public class NetworkVariable<T>
    {
        public T Value;
        /// <summary>
        /// A plain holder here: writing Value raises no OnValueChanged and reaches no other
        /// machine, unlike Netcode's NetworkVariable.
        /// </summary>
        public NetworkVariable(T value = default) => Value = value;
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType { Add, RemoveAt, Value, Clear }

        public EventType Type;
        public T Value;
        public int Index;
    }

    public class NetworkList<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public event Action<NetworkListEvent<T>> OnListChanged;

        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set
            {
                // An item equal to the one it replaces is no change, and nothing is sent.
                if (EqualityComparer<T>.Default.Equals(items[index], value)) return;
                items[index] = value;
                Changed(NetworkListEvent<T>.EventType.Value, value, index);
            }
        }

        public void Add(T item)
        {
            items.Add(item);
            Changed(NetworkListEvent<T>.EventType.Add, item, items.Count - 1);
        }

        public void RemoveAt(int index)
        {
            T item = items[index];
            items.RemoveAt(index);
            Changed(NetworkListEvent<T>.EventType.RemoveAt, item, index);
        }

        public void Clear()
        {
            items.Clear();
            Changed(NetworkListEvent<T>.EventType.Clear, default, 0);
        }

        private void Changed(NetworkListEvent<T>.EventType type, T value, int index) =>
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, Index = index });

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter { }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        /// <summary>
        /// Empty in this stub: the value is neither written nor read, unlike Netcode, where the
        /// serializer moves it to or from the buffer.
        /// </summary>
        public void SerializeValue<T>(ref T value) { }
    }
}

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : MonoBehaviour
    {
        public ulong targetSteamId;
    }
}
