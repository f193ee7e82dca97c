using System;
using System.IO;

namespace DSPQualitySystem.Save
{
    /// <summary>
    /// The quality trailer after the game's save content: magic "QSYS", codec version,
    /// payload length, payload bytes, FNV-1a checksum of the payload (little-endian ints).
    /// </summary>
    public static class QualityBlobCodec
    {
        public const int Magic = 0x53595351; // "QSYS"
        public const int Version = 1;

        public static void Append(BinaryWriter writer, byte[] payload)
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(payload.Length);
            writer.Write(payload);
            writer.Write(Checksum(payload));
            writer.Flush();
        }

        /// <summary>
        /// Reads a trailer from the reader's position. Never throws: returns false with a short
        /// reason on end of stream, wrong magic or version, bad length or checksum mismatch.
        /// </summary>
        public static bool TryRead(BinaryReader reader, out byte[] payload, out string fail)
        {
            payload = null;
            fail = null;
            try
            {
                Stream s = reader.BaseStream;
                if (s.CanSeek && s.Length - s.Position < 12) { fail = "no trailer (end of stream)"; return false; }
                if (reader.ReadInt32() != Magic) { fail = "no trailer (wrong magic)"; return false; }
                int version = reader.ReadInt32();
                if (version != Version) { fail = "unsupported trailer version " + version; return false; }
                int length = reader.ReadInt32();
                if (length < 0 || (s.CanSeek && length > s.Length - s.Position - 4)) { fail = "bad trailer length " + length; return false; }
                byte[] data = reader.ReadBytes(length);
                if (data.Length != length) { fail = "bad trailer length " + length; return false; }
                if (reader.ReadInt32() != Checksum(data)) { fail = "trailer checksum mismatch"; return false; }
                payload = data;
                return true;
            }
            catch (EndOfStreamException) { fail = "no trailer (end of stream)"; return false; }
            catch (Exception e) { fail = "trailer unreadable (" + e.GetType().Name + ")"; return false; }
        }

        /// <summary>32-bit FNV-1a over the bytes.</summary>
        public static int Checksum(byte[] data)
        {
            uint h = 2166136261u;
            for (int i = 0; i < data.Length; i++) h = (h ^ data[i]) * 16777619u;
            return unchecked((int)h);
        }
    }
}
