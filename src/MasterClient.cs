using System;
using System.Threading.Tasks;

namespace BlockRacers
{
    /// <summary>Asks the master server for rooms.</summary>
    public static class MasterClient
    {
        /// <summary>The first field of every datagram between rooms and the master.</summary>
        public const string Tag = "BR1";

        public static void Split(string address, out string host, out int port)
        {
            throw new NotImplementedException();
        }

        public static Task<string> Ask(string host, int port, string request, int timeoutMs, int attempts)
        {
            throw new NotImplementedException();
        }
    }
}
