using System.IO;
using System.IO.Compression;

namespace Telrarix.Laser.Titan.DataStream
{
    public class LogicCompressedString
    {
        private string m_string;

        public LogicCompressedString(string str)
        {
            m_string = str ?? string.Empty;
        }

        public string GetString()
        {
            return m_string;
        }

        /// <summary>
        /// Returns null for a missing or finished stream. A zero or negative length, including the
        /// -1 Encode writes, gives an empty string.
        /// </summary>
        public static LogicCompressedString? Decode(ByteStream? stream)
        {
            if (stream == null || stream.IsAtEnd())
            {
                return null;
            }

            int length = stream.ReadBytesLength();
            if (length <= 0)
            {
                return new LogicCompressedString(string.Empty);
            }

            // Over 900000 bytes, or more than remain, ReadBytes gives null without moving the
            // offset, and the result is an empty string.
            byte[]? bytes = stream.ReadBytes(length, 900000);
            if (bytes == null || bytes.Length == 0)
            {
                return new LogicCompressedString(string.Empty);
            }

            // The data is a 4-byte length prefix followed by the ZLIB stream.
            try
            {
                // The 4-byte prefix is skipped and never checked, because ZLIB marks its own end.
                // Without 0x78 or 0x58 at byte 4, the bytes are read as plain UTF-8, prefix
                // included.
                if (bytes.Length > 4 && (bytes[4] == 0x78 || bytes[4] == 0x58)) // ZLIB header byte
                {
                    using (var memoryStream = new MemoryStream(bytes, 4, bytes.Length - 4))
                    using (var zLibStream = new ZLibStream(memoryStream, CompressionMode.Decompress))
                    using (var resultStream = new MemoryStream())
                    {
                        // The string is held to the bound of the compressed bytes; a longer one fails as a bad stream.
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = zLibStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            resultStream.Write(buffer, 0, read);
                            // Checked after each chunk, so output stops about one chunk past
                            // 900000. The throw lands in the catch below, which returns the
                            // compressed bytes as raw text.
                            if (resultStream.Length > 900000) throw new InvalidDataException("Decompressed string is too long.");
                        }
                        return new LogicCompressedString(System.Text.Encoding.UTF8.GetString(resultStream.ToArray()));
                    }
                }

                // Not compressed, treat as raw string
                return new LogicCompressedString(System.Text.Encoding.UTF8.GetString(bytes));
            }
            catch
            {
                // If decompression fails, return the bytes as a raw string
                return new LogicCompressedString(System.Text.Encoding.UTF8.GetString(bytes));
            }
        }

        /// <summary>
        /// Null and empty both write -1, so both decode as "". A null stream writes nothing.
        /// </summary>
        public static void Encode(LogicCompressedString compStr, ByteStream stream)
        {
            if (stream == null) return;

            string? strValue = compStr?.GetString();
            if (string.IsNullOrEmpty(strValue))
            {
                stream.WriteInt(-1); // Indicates null or empty string
            }
            else
            {
                byte[] originalBytes = System.Text.Encoding.UTF8.GetBytes(strValue);
                try
                {
                    // For 300 bytes the prefix is 00 00 01 2C.
                    using (var compressedStream = new MemoryStream())
                    {
                        // Original length as a 4-byte big-endian prefix, followed by the ZLIB data.
                        compressedStream.WriteByte((byte)(originalBytes.Length >> 24));
                        compressedStream.WriteByte((byte)(originalBytes.Length >> 16));
                        compressedStream.WriteByte((byte)(originalBytes.Length >> 8));
                        compressedStream.WriteByte((byte)originalBytes.Length);

                        // Disposing flushes the last ZLIB block, so ToArray must come after this
                        // block; leaveOpen keeps the MemoryStream readable for it.
                        using (var zLibStream = new ZLibStream(compressedStream, CompressionLevel.Optimal, true)) // leaveOpen = true
                        {
                            zLibStream.Write(originalBytes, 0, originalBytes.Length);
                        }

                        byte[] finalCompressedBytes = compressedStream.ToArray();
                        stream.WriteBytes(finalCompressedBytes, finalCompressedBytes.Length);
                    }
                }
                catch
                {
                    // Fallback to uncompressed if ZLIB fails for some reason
                    stream.WriteString(strValue);
                }
            }
        }
    }
}
