using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>The room protocol's helpers: writers, packed designs, the connect payload.</summary>
    public static class NetProtocol
    {
        /// <summary>The room protocol's version; client and server must agree on it.</summary>
        public const int Protocol = 12;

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

        /// <summary>
        /// A writer with room for capacity bytes that grows, if it must, up to the 128 KiB the
        /// transport carries in one message. The caller disposes it.
        /// </summary>
        public static FastBufferWriter Writer(int capacity)
        {
            return new FastBufferWriter(capacity, Allocator.Temp, 131072);
        }

        /// <summary>The design's JSON, compressed.</summary>
        public static byte[] Pack(VehicleDesign design)
        {
            var packed = new MemoryStream();
            using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal))
            {
                byte[] json = Encoding.UTF8.GetBytes(design.ToJson());
                deflate.Write(json, 0, json.Length);
            }
            return packed.ToArray();
        }

        /// <summary>Null when the bytes aren't a design.</summary>
        public static VehicleDesign Unpack(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                using var deflate = new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress);
                using var json = new StreamReader(deflate, Encoding.UTF8);
                return VehicleDesign.FromJson(json.ReadToEnd());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// What a client hands the server when it connects: the game's tag, the protocol, the
        /// player's name, the colour they'd like (-1 for none) and this device's id, for bans.
        /// </summary>
        public static byte[] ConnectPayload(string name, int preferredColor)
        {
            using var w = Writer(64);
            w.WriteValueSafe(MasterClient.Tag, true);
            w.WriteValueSafe(Protocol);
            w.WriteValueSafe(name ?? "");
            w.WriteValueSafe(preferredColor);
            w.WriteValueSafe(SystemInfo.deviceUniqueIdentifier, true);
            return w.ToArray();
        }

        /// <summary>False when the payload isn't one of ours.</summary>
        public static bool ReadPayload(byte[] payload, out int version, out string name, out int color, out string device)
        {
            version = 0; name = ""; color = -1; device = "";
            if (payload == null) return false;
            var r = new FastBufferReader(payload, Allocator.Temp);
            try
            {
                r.ReadValueSafe(out string tag, true);
                if (tag != MasterClient.Tag) return false;
                r.ReadValueSafe(out version);
                r.ReadValueSafe(out name);
                r.ReadValueSafe(out color);
                r.ReadValueSafe(out device, true);
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
            finally
            {
                r.Dispose();
            }
        }
    }
}
