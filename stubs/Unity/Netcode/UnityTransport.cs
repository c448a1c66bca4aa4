// Stand-in for Unity.Netcode.Transports.UTP.UnityTransport: keeps its settings and carries the manager's packets over TCP sockets.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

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

        internal enum EventType
        {
            Connect,
            Data,
            Disconnect,
        }

        internal struct Event
        {
            public EventType Type;
            public ulong Id;
            public byte[] Data;
            public TcpPeer Peer;
        }

        // Filled by the socket threads, emptied on the main thread by Poll. Each start gets a new queue,
        // so nothing from an earlier session comes through.
        volatile ConcurrentQueue<Event> events = new ConcurrentQueue<Event>();
        readonly Dictionary<ulong, TcpPeer> peers = new Dictionary<ulong, TcpPeer>();
        TcpListener listener;
        Socket connecting;
        long lastId;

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

        /// <summary>Milliseconds for a ping to the peer and back: on a client the server (id 0), on the
        /// server that client. 0 before the first echo or for an unknown id.</summary>
        public ulong GetCurrentRtt(ulong clientId)
        {
            return peers.TryGetValue(clientId, out TcpPeer peer) ? peer.RttMs : 0;
        }

        /// <summary>Listens on ServerListenAddress (127.0.0.1 when empty) at Port; the peers it accepts get
        /// the ids 1, 2, 3 and on.</summary>
        internal bool StartServer()
        {
            Shutdown();
            string address = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? "127.0.0.1" : ConnectionData.ServerListenAddress;
            if (!IPAddress.TryParse(address, out IPAddress ip))
            {
                Debug.LogError("Invalid listen address " + address);
                return false;
            }
            try
            {
                listener = new TcpListener(ip, ConnectionData.Port);
                listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("Couldn't listen on " + address + ":" + ConnectionData.Port + ": " + e.Message);
                listener = null;
                return false;
            }
            TcpListener accepting = listener;
            ConcurrentQueue<Event> queue = events;
            new Thread(() => Accept(accepting, queue)) { IsBackground = true, Name = "Transport listener" }.Start();
            return true;
        }

        /// <summary>Connects to Address:Port on a thread of its own; the server becomes peer 0, or a Disconnect
        /// event tells that it couldn't be reached.</summary>
        internal void StartClient()
        {
            Shutdown();
            ConcurrentQueue<Event> queue = events;
            string host = ConnectionData.Address;
            int port = ConnectionData.Port;
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            connecting = socket;
            new Thread(() =>
            {
                try
                {
                    socket.Connect(host, port);
                }
                catch (Exception)
                {
                    socket.Dispose();
                    queue.Enqueue(new Event { Type = EventType.Disconnect, Id = 0 });
                    return;
                }
                Open(0, socket, queue);
            }) { IsBackground = true, Name = "Transport connect" }.Start();
        }

        /// <summary>The next event, on the main thread. Connects and disconnects keep the peer table.</summary>
        internal bool Poll(out Event e)
        {
            if (!events.TryDequeue(out e)) return false;
            if (e.Type == EventType.Connect) peers[e.Id] = e.Peer;
            else if (e.Type == EventType.Disconnect) peers.Remove(e.Id);
            return true;
        }

        /// <summary>Once a frame: pings, and a peer silent for DisconnectTimeoutMS is dropped.</summary>
        internal void Beat()
        {
            foreach (TcpPeer peer in new List<TcpPeer>(peers.Values))
            {
                if (peer.SilentMs > DisconnectTimeoutMS)
                {
                    peer.Close(false);
                    peers.Remove(peer.Id);
                    events.Enqueue(new Event { Type = EventType.Disconnect, Id = peer.Id });
                }
                else peer.Beat();
            }
        }

        internal void Send(ulong id, byte[] payload)
        {
            if (payload.Length > MaxPayloadSize)
            {
                Debug.LogError("A payload of " + payload.Length + " bytes is over the transport's MaxPayloadSize of " + MaxPayloadSize);
                return;
            }
            if (peers.TryGetValue(id, out TcpPeer peer)) peer.Send(payload);
        }

        /// <summary>Drops one peer without an event; what was sent to it still arrives.</summary>
        internal void Disconnect(ulong id)
        {
            if (!peers.TryGetValue(id, out TcpPeer peer)) return;
            peers.Remove(id);
            peer.Close(true);
        }

        internal void Shutdown()
        {
            // Closing a socket that is still connecting ends the attempt.
            connecting?.Dispose();
            connecting = null;
            events = new ConcurrentQueue<Event>();
            listener?.Stop();
            listener = null;
            foreach (TcpPeer peer in peers.Values) peer.Close(false);
            peers.Clear();
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        void Accept(TcpListener accepting, ConcurrentQueue<Event> queue)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = accepting.AcceptSocket();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                Open((ulong)Interlocked.Increment(ref lastId), socket, queue);
            }
        }

        // Reports the new peer and starts it reading, unless its session has ended meanwhile.
        void Open(ulong id, Socket socket, ConcurrentQueue<Event> queue)
        {
            var peer = new TcpPeer(id, socket, (p, data) => queue.Enqueue(new Event { Type = EventType.Data, Id = p.Id, Data = data }),
                p => queue.Enqueue(new Event { Type = EventType.Disconnect, Id = p.Id }));
            queue.Enqueue(new Event { Type = EventType.Connect, Id = id, Peer = peer });
            if (queue != events) peer.Close(false);
            else peer.Start();
        }
    }
}
