using System;
using System.Text;
using Unity.Netcode;

namespace BlockRacers
{
    /// <summary>The room protocol's helpers: writers, packed designs, the connect payload.</summary>
    public static class NetProtocol
    {
        /// <summary>
        /// A player name fit for the pipe-separated texts: no separators or control characters,
        /// trimmed, at most 16 characters, and "Player" when nothing is left.
        /// </summary>
        public static string Clean(string name)
        {
            var kept = new StringBuilder();
            foreach (char c in name ?? "")
                if (c != '|' && !char.IsControl(c)) kept.Append(c);
            string clean = kept.ToString().Trim();
            if (clean.Length > 16) clean = clean.Substring(0, 16).TrimEnd();
            return clean.Length > 0 ? clean : "Player";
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
