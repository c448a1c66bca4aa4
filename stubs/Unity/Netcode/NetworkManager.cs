// Stand-in for Unity.Netcode.NetworkManager: a server or client over its UnityTransport, with connection approval,
// named messages and the server's clock; every callback and handler runs from Update, on the main thread.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // What the manager's packets carry, in their first byte.
        private const byte Request = 1, Approved = 2, Reason = 3, Named = 4, Clock = 5;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig;

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        internal readonly List<ulong> connectedClientsIds = new List<ulong>();

        public CustomMessagingManager CustomMessagingManager { get; }

        public bool IsListening { get; internal set; }
        public bool IsServer { get; internal set; }
        public bool IsClient { get; internal set; }
        /// <summary>
        /// Nothing in this stub sets IsServer and IsClient together, so IsHost stays false, unlike
        /// Unity, where StartHost runs a server that is also a client.
        /// </summary>
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; internal set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
        public string DisconnectReason { get; internal set; } = "";

        /// <summary>The server's clock: on the server the seconds since it started, on a client its estimate of
        /// that from the server's stamps and half the round trip.</summary>
        public NetworkTime ServerTime => new NetworkTime { Time = LocalTime + clockOffset };

        // Server: clients that connected but aren't approved yet, with when they came (real seconds).
        private readonly Dictionary<ulong, float> waiting = new Dictionary<ulong, float>();
        // Server: clients dropped with DisconnectClient, told on the next frame.
        private readonly List<ulong> dropped = new List<ulong>();
        private UnityTransport transport;
        private double clockOffset, nextClock;
        private bool clockKnown, approved;
        private float clientSince;

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        // Frame time, unscaled, so it runs on with the real clock.
        private static double LocalTime => Time.unscaled;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartServer()
        {
            if (IsListening || !Begin()) return false;
            if (!transport.StartServer()) return false;
            IsServer = true;
            IsListening = true;
            clockOffset = -LocalTime;
            nextClock = 0.0;
            return true;
        }

        public bool StartClient()
        {
            if (IsListening || !Begin()) return false;
            transport.StartClient();
            IsClient = true;
            IsListening = true;
            DisconnectReason = "";
            clockOffset = -LocalTime;
            clientSince = Time.realtimeSinceStartup;
            return true;
        }

        public void Shutdown()
        {
            if (transport) transport.Shutdown();
            IsListening = IsServer = IsClient = false;
            approved = clockKnown = false;
            LocalClientId = 0;
            connectedClientsIds.Clear();
            waiting.Clear();
            dropped.Clear();
        }

        /// <summary>Server: tells the client why, then drops it; OnClientDisconnectCallback follows on the next
        /// frame.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer || !connectedClientsIds.Remove(clientId)) return;
            Refuse(clientId, reason);
            dropped.Add(clientId);
        }

        private bool Begin()
        {
            transport = NetworkConfig?.NetworkTransport as UnityTransport;
            if (transport) return true;
            Debug.LogError("The NetworkManager needs a UnityTransport in its NetworkConfig");
            return false;
        }

        private void Update()
        {
            if (!IsListening) return;
            foreach (ulong id in dropped.ToArray())
            {
                dropped.Remove(id);
                OnClientDisconnectCallback?.Invoke(id);
                if (!IsListening) return;
            }
            while (IsListening && transport.Poll(out UnityTransport.Event e))
            {
                if (IsServer) ServerEvent(e);
                else ClientEvent(e);
            }
            if (!IsListening) return;
            transport.Beat();
            float now = Time.realtimeSinceStartup;
            float timeout = NetworkConfig.ClientConnectionBufferTimeout;
            if (IsServer)
            {
                // A connection that doesn't ask to join in time is closed; the clock goes out ten
                // times a second.
                foreach (var pair in new List<KeyValuePair<ulong, float>>(waiting))
                {
                    if (now - pair.Value <= timeout) continue;
                    waiting.Remove(pair.Key);
                    transport.Disconnect(pair.Key);
                }
                if (LocalTime >= nextClock)
                {
                    nextClock = LocalTime + 0.1;
                    foreach (ulong id in connectedClientsIds) transport.Send(id, Packet(Clock, w => w.WriteValueSafe(ServerTime.Time)));
                }
            }
            // A client that isn't approved in time gives up.
            else if (!approved && now - clientSince > timeout) ClientLost();
        }

        private void ServerEvent(UnityTransport.Event e)
        {
            if (e.Type == UnityTransport.EventType.Connect)
            {
                waiting[e.Id] = Time.realtimeSinceStartup;
                return;
            }
            if (e.Type == UnityTransport.EventType.Disconnect)
            {
                waiting.Remove(e.Id);
                if (connectedClientsIds.Remove(e.Id)) OnClientDisconnectCallback?.Invoke(e.Id);
                return;
            }
            var r = new FastBufferReader(e.Data, Allocator.Temp);
            try
            {
                r.ReadValueSafe(out byte kind);
                if (kind == Request && waiting.Remove(e.Id))
                {
                    r.ReadValueSafe(out byte[] payload);
                    Approve(e.Id, payload);
                }
                else if (kind == Named && connectedClientsIds.Contains(e.Id)) Deliver(e.Id, ref r);
            }
            catch (OverflowException)
            {
                Debug.LogWarning("A packet from client " + e.Id + " was cut short");
            }
        }

        private void Approve(ulong id, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                try
                {
                    ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = id }, response);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, this);
                    response.Approved = false;
                }
            }
            if (!response.Approved)
            {
                Refuse(id, response.Reason);
                return;
            }
            connectedClientsIds.Add(id);
            transport.Send(id, Packet(Approved, w =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(ServerTime.Time);
            }));
            OnClientConnectedCallback?.Invoke(id);
        }

        // The reason goes out, then the connection closes once it has arrived.
        private void Refuse(ulong id, string reason)
        {
            transport.Send(id, Packet(Reason, w => w.WriteValueSafe(reason ?? "")));
            transport.Disconnect(id);
        }

        private void ClientEvent(UnityTransport.Event e)
        {
            if (e.Type == UnityTransport.EventType.Connect)
            {
                byte[] data = NetworkConfig.ConnectionData ?? new byte[0];
                transport.Send(ServerClientId, Packet(Request, w => w.WriteValueSafe(data)));
                return;
            }
            if (e.Type == UnityTransport.EventType.Disconnect)
            {
                ClientLost();
                return;
            }
            var r = new FastBufferReader(e.Data, Allocator.Temp);
            try
            {
                r.ReadValueSafe(out byte kind);
                if (kind == Approved && !approved)
                {
                    r.ReadValueSafe(out ulong id);
                    r.ReadValueSafe(out double stamp);
                    approved = true;
                    LocalClientId = id;
                    TakeClock(stamp);
                    OnClientConnectedCallback?.Invoke(id);
                }
                else if (kind == Reason)
                {
                    r.ReadValueSafe(out string reason);
                    DisconnectReason = reason;
                }
                else if (kind == Clock)
                {
                    r.ReadValueSafe(out double stamp);
                    TakeClock(stamp);
                }
                else if (kind == Named && approved) Deliver(ServerClientId, ref r);
            }
            catch (OverflowException)
            {
                Debug.LogWarning("A packet from the server was cut short");
            }
        }

        private void TakeClock(double stamp)
        {
            double offset = stamp + transport.GetCurrentRtt(ServerClientId) / 2000.0 - LocalTime;
            clockOffset = clockKnown ? clockOffset + (offset - clockOffset) * 0.1 : offset;
            clockKnown = true;
        }

        // The connection ended or never came: the manager shuts down, keeping the reason, and says so.
        private void ClientLost()
        {
            ulong id = LocalClientId;
            Shutdown();
            OnClientDisconnectCallback?.Invoke(id);
        }

        private void Deliver(ulong sender, ref FastBufferReader r)
        {
            r.ReadValueSafe(out string name);
            r.ReadValueSafe(out byte[] payload);
            if (!CustomMessagingManager.namedHandlers.TryGetValue(name, out var handler)) return;
            try
            {
                handler(sender, new FastBufferReader(payload, Allocator.Temp));
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }

        /// <summary>The server sends to its approved clients, a client only to the server once approved.</summary>
        internal void SendNamed(string name, ulong to, byte[] payload)
        {
            bool open = IsServer ? connectedClientsIds.Contains(to) : approved && to == ServerClientId;
            if (!IsListening || !open) return;
            transport.Send(to, Packet(Named, w =>
            {
                w.WriteValueSafe(name);
                w.WriteValueSafe(payload);
            }));
        }

        private static byte[] Packet(byte kind, Action<FastBufferWriter> write)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            try
            {
                w.WriteValueSafe(kind);
                write(w);
                return w.ToArray();
            }
            finally
            {
                w.Dispose();
            }
        }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>
            /// CreatePlayerObject is read nowhere in this stub, unlike Unity, which spawns the
            /// player prefab for an approved client when it is set.
            /// </summary>
            public bool CreatePlayerObject;
            public string Reason;
        }
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        /// <summary>
        /// Read nowhere in this stub, unlike Unity, which uses it to turn on server-driven scene
        /// loading.
        /// </summary>
        public bool EnableSceneManagement = true;
        /// <summary>
        /// Read nowhere in this stub, unlike Unity, which runs its network tick at this rate; here
        /// the server's clock goes out ten times a second whatever it is.
        /// </summary>
        public uint TickRate = 50;
        public int ClientConnectionBufferTimeout = 10;
        public byte[] ConnectionData = new byte[0];
    }

    /// <summary>
    /// Holds only Time in this stub; Unity's NetworkTime also gives the tick and the fixed time.
    /// </summary>
    public struct NetworkTime
    {
        /// <summary>Seconds on this clock.</summary>
        public double Time { get; internal set; }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's NetworkTransport, whose abstract members every transport
    /// implements; here NetworkManager drives UnityTransport through its internal methods directly.
    /// </summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
    }

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }
}
