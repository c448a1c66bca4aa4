using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BlockRacers
{
    /// <summary>Asks the master server for rooms.</summary>
    public static class MasterClient
    {
        /// <summary>The first field of every datagram between rooms and the master.</summary>
        public const string Tag = "BR1";

        /// <summary>The master's port when the address names none.</summary>
        const int DefaultPort = 7777;

        /// <summary>
        /// "host" or "host:port"; an IPv6 address takes its port after brackets, "[::1]:7700".
        /// A tail that isn't a port leaves the address whole on the default port.
        /// </summary>
        public static void Split(string address, out string host, out int port)
        {
            host = (address ?? "").Trim();
            port = DefaultPort;
            int colon = host.LastIndexOf(':');
            bool onePort = colon > 0 && (host.IndexOf(':') == colon || host[colon - 1] == ']');
            if (onePort && int.TryParse(host.Substring(colon + 1), out int parsed) && parsed > 0 && parsed <= IPEndPoint.MaxPort)
            {
                port = parsed;
                host = host.Substring(0, colon);
            }
            if (host.Length > 1 && host[0] == '[' && host[host.Length - 1] == ']') host = host.Substring(1, host.Length - 2);
        }

        /// <summary>
        /// Sends the request as one datagram and waits timeoutMs for the answer, sending it again
        /// up to attempts times in all. Fails with a message a player can read when nothing comes.
        /// </summary>
        public static Task<string> Ask(string host, int port, string request, int timeoutMs, int attempts)
        {
            // A thread of its own, so the wait never holds up the game or the thread pool.
            return Task.Factory.StartNew(() =>
            {
                byte[] data = Encoding.UTF8.GetBytes(Tag + "|" + request);
                using var udp = new UdpClient(host, port);
                udp.Client.ReceiveTimeout = timeoutMs;
                for (int i = 0; i < Math.Max(1, attempts); i++)
                {
                    udp.Send(data, data.Length);
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        return Encoding.UTF8.GetString(udp.Receive(ref from));
                    }
                    catch (SocketException)
                    {
                        // No answer in time, or nobody listens there: that attempt failed.
                    }
                }
                throw new TimeoutException("No answer from the server at " + host + ".");
            }, TaskCreationOptions.LongRunning);
        }
    }
}
