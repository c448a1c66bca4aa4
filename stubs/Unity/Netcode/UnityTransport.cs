// Stand-in for Unity.Netcode.Transports.UTP.UnityTransport: keeps its settings and address; sends nothing yet.
namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData
        {
            Address = "127.0.0.1",
            Port = 7777,
            ServerListenAddress = "",
        };

        public int MaxPayloadSize { get; set; } = 6144;
        public int MaxPacketQueueSize { get; set; } = 128;
        public int MaxSendQueueSize { get; set; }
        public int DisconnectTimeoutMS { get; set; } = 30000;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData
            {
                Address = ipv4Address,
                Port = port,
                ServerListenAddress = listenAddress ?? "",
            };
        }

        public void SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port,
            string listenAddress = null)
        {
            SetConnectionData(ipv4Address, port, listenAddress);
        }

        public ulong GetCurrentRtt(ulong clientId)
        {
            return 0;
        }
    }
}
