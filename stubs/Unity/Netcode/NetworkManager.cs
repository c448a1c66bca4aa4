// Stand-in for Unity.Netcode.NetworkManager: keeps its settings and callbacks; never connects yet (Start* return false).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig;

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        internal readonly List<ulong> connectedClientsIds = new List<ulong>();

        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();

        public bool IsListening { get; internal set; }
        public bool IsServer { get; internal set; }
        public bool IsClient { get; internal set; }
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; internal set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
        public NetworkTime ServerTime { get; internal set; }
        public string DisconnectReason { get; internal set; } = "";

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        public bool StartServer()
        {
            return false;
        }

        public bool StartClient()
        {
            return false;
        }

        public void Shutdown()
        {
        }

        public void DisconnectClient(ulong clientId, string reason)
        {
        }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
        }
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public bool EnableSceneManagement = true;
        public uint TickRate = 50;
        public int ClientConnectionBufferTimeout = 10;
        public byte[] ConnectionData = new byte[0];
    }

    public struct NetworkTime
    {
        /// <summary>Seconds on this clock.</summary>
        public double Time { get; internal set; }
    }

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
