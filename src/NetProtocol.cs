using System;
using Unity.Netcode;

namespace BlockRacers
{
    /// <summary>The room protocol's helpers: writers, packed designs, the connect payload.</summary>
    public static class NetProtocol
    {
        public static string Clean(string name)
        {
            throw new NotImplementedException();
        }

        public static FastBufferWriter Writer(int capacity)
        {
            throw new NotImplementedException();
        }

        public static byte[] Pack(VehicleDesign design)
        {
            throw new NotImplementedException();
        }

        /// <summary>Null when the bytes aren't a design.</summary>
        public static VehicleDesign Unpack(byte[] bytes)
        {
            throw new NotImplementedException();
        }

        public static byte[] ConnectPayload(string name, int preferredColor)
        {
            throw new NotImplementedException();
        }

        public static bool ReadPayload(byte[] payload, out int version, out string name, out int color, out string device)
        {
            throw new NotImplementedException();
        }
    }
}
