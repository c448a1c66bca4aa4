// Stand-in for one Unity Transport connection: a TCP socket carrying length-prefixed packets, with pings for the round trip.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode.Transports.UTP
{
    internal sealed class TcpPeer
    {
        // Packet types: the manager's bytes, or the transport's own pings and their echoes.
        const byte Data = 0, Ping = 1, Pong = 2;

        static readonly Stopwatch clock = Stopwatch.StartNew();

        readonly Socket socket;
        readonly NetworkStream stream;
        readonly object sending = new object();
        readonly Action<TcpPeer, byte[]> received;
        readonly Action<TcpPeer> lost;
        long lastHeard, lastPing, rttMs;
        bool closed;

        public readonly ulong Id;

        public TcpPeer(ulong id, Socket socket, Action<TcpPeer, byte[]> received, Action<TcpPeer> lost)
        {
            Id = id;
            this.socket = socket;
            this.received = received;
            this.lost = lost;
            socket.NoDelay = true;
            stream = new NetworkStream(socket, false);
            lastHeard = clock.ElapsedMilliseconds;
        }

        /// <summary>The last measured round trip in milliseconds, 0 before the first echo.</summary>
        public ulong RttMs => (ulong)Interlocked.Read(ref rttMs);

        /// <summary>Milliseconds since anything arrived from the other end.</summary>
        public long SilentMs => clock.ElapsedMilliseconds - Interlocked.Read(ref lastHeard);

        /// <summary>Starts reading on a thread of its own.</summary>
        public void Start()
        {
            new Thread(Read) { IsBackground = true, Name = "Transport peer " + Id }.Start();
        }

        public bool Send(byte[] payload) => Write(Data, payload);

        /// <summary>A ping once a second, so the round trip is known and a quiet peer is still heard.</summary>
        public void Beat()
        {
            long now = clock.ElapsedMilliseconds;
            if (lastPing != 0 && now - lastPing < 1000) return;
            lastPing = now;
            Write(Ping, BitConverter.GetBytes(now));
        }

        /// <summary>Ends the connection from this side; nothing more is reported. With drain, what was sent
        /// still arrives: the sending half closes and the socket goes once the other end has closed too.</summary>
        public void Close(bool drain)
        {
            lock (sending)
            {
                if (closed) return;
                closed = true;
            }
            try
            {
                if (drain)
                {
                    socket.ReceiveTimeout = 5000;
                    socket.Shutdown(SocketShutdown.Send);
                    return;
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            socket.Close();
        }

        bool Write(byte type, byte[] payload)
        {
            var packet = new byte[5 + payload.Length];
            BitConverter.TryWriteBytes(packet.AsSpan(0, 4), payload.Length);
            packet[4] = type;
            payload.CopyTo(packet, 5);
            lock (sending)
            {
                if (closed) return false;
                try
                {
                    stream.Write(packet, 0, packet.Length);
                    return true;
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    // The reading thread sees the broken socket too and reports the loss.
                    return false;
                }
            }
        }

        void Read()
        {
            var header = new byte[5];
            try
            {
                while (Fill(header))
                {
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 0) break;
                    var payload = new byte[length];
                    if (!Fill(payload)) break;
                    Interlocked.Exchange(ref lastHeard, clock.ElapsedMilliseconds);
                    if (Volatile.Read(ref closed)) continue;
                    if (header[4] == Data) received(this, payload);
                    else if (header[4] == Ping) Write(Pong, payload);
                    else if (header[4] == Pong && length == 8)
                        Interlocked.Exchange(ref rttMs, Math.Max(0, clock.ElapsedMilliseconds - BitConverter.ToInt64(payload, 0)));
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            bool reported;
            lock (sending)
            {
                reported = closed;
                closed = true;
            }
            socket.Close();
            if (!reported) lost(this);
        }

        // Reads exactly buffer.Length bytes; false at the end of the stream.
        bool Fill(byte[] buffer)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                int n = stream.Read(buffer, got, buffer.Length - got);
                if (n == 0) return false;
                got += n;
            }
            return true;
        }
    }
}
