/*
 * One growable buffer serves both directions: writes append at m_length and reads advance m_offset
 * from the start, so a stream built from received bytes is read, and one built with a capacity is
 * written and then taken with GetByteArray. Every write ends in WriteByte or BlockCopy behind
 * EnsureCapacity; every read but ReadBytes goes through ReadByte, which throws at the end.
 */
using System.Text;

namespace Telrarix.Laser.Titan.DataStream
{
    /// <summary>
    /// The game protocol's byte stream: big-endian ints, the protocol's VInt, and strings and byte arrays
    /// written as an int length followed by the bytes (-1 for null).
    /// </summary>
    public class ByteStream
    {
        private byte[] m_buffer;
        private int m_length;
        private int m_offset;

        public ByteStream(int capacity)
        {
            // Any capacity below 16, zero or negative included, still gives 16 bytes.
            m_buffer = new byte[Math.Max(capacity, 16)];
        }

        public ByteStream(byte[] data)
        {
            // The caller's array is used without copying; null gives an empty stream that is
            // already at its end.
            m_buffer = data ?? Array.Empty<byte>();
            m_length = m_buffer.Length;
        }

        public int GetLength()
        {
            return m_length;
        }

        public byte[] GetByteArray()
        {
            return m_buffer.AsSpan(0, m_length).ToArray();
        }

        public bool IsAtEnd()
        {
            return m_offset >= m_length;
        }

        public bool ReadBoolean()
        {
            return ReadByte() != 0;
        }

        public int ReadInt()
        {
            // C# evaluates operands left to right, so the first byte is the highest: 00 00 01 2C
            // reads 300, and FF FF FF FF reads -1.
            return (ReadByte() << 24) | (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
        }

        public int ReadBytesLength()
        {
            return ReadInt();
        }

        public byte[] ReadBytes(int length, int max)
        {
            // Rejects the -1 null marker, lengths above max and lengths past the data by returning
            // null without moving the cursor.
            if (length < 0 || length > max || m_offset + length > m_length)
            {
                return null;
            }

            byte[] bytes = m_buffer.AsSpan(m_offset, length).ToArray();
            m_offset += length;
            return bytes;
        }

        public int ReadVInt()
        {
            int b = ReadByte();
            bool negative = (b & 0x40) != 0;
            int value = b & 0x3F;
            int shift = 6;

            // Reads at most four more bytes. Example: A4 01 gives 0x24 | 1 << 6 = 100; a lone 44
            // has bit 6 set, so 4 becomes ~4 = -5.
            while ((b & 0x80) != 0 && shift < 32)
            {
                b = ReadByte();
                value |= (b & 0x7F) << shift;
                shift += 7;
            }

            return negative ? ~value : value;
        }

        public void WriteBoolean(bool value)
        {
            WriteByte(value ? 1 : 0);
        }

        public void WriteInt(int value)
        {
            WriteByte(value >> 24);
            WriteByte(value >> 16);
            WriteByte(value >> 8);
            WriteByte(value);
        }

        public void WriteLong(long value)
        {
            WriteInt((int)(value >> 32));
            WriteInt((int)value);
        }

        public void WriteVInt(int value)
        {
            // The sign goes into bit 6 of the first byte, the rest as 6 then 7 bits a byte.
            int magnitude = value < 0 ? ~value : value;
            int first = (magnitude & 0x3F) | (value < 0 ? 0x40 : 0);
            magnitude = (int)((uint)magnitude >> 6);

            // 0x80 marks that another byte follows; 100 leaves 1 after its low six bits, so it is
            // written as A4 01.
            WriteByte(first | (magnitude != 0 ? 0x80 : 0));
            while (magnitude != 0)
            {
                int next = magnitude & 0x7F;
                magnitude >>= 7;
                WriteByte(next | (magnitude != 0 ? 0x80 : 0));
            }
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteInt(-1);
                return;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // The prefix is the UTF-8 byte count, so a string with non-ASCII characters gets a
            // prefix larger than its Length.
            WriteBytes(bytes, bytes.Length);
        }

        public void WriteBytes(byte[] data, int length)
        {
            if (data == null)
            {
                WriteInt(-1);
                return;
            }

            WriteInt(length);
            // Reserved only after WriteInt, which has already moved m_length past the four prefix
            // bytes.
            EnsureCapacity(length);
            Buffer.BlockCopy(data, 0, m_buffer, m_length, length);
            m_length += length;
        }

        private int ReadByte()
        {
            if (m_offset >= m_length)
            {
                throw new EndOfStreamException("ByteStream is at its end.");
            }

            return m_buffer[m_offset++];
        }

        private void WriteByte(int value)
        {
            EnsureCapacity(1);
            // The cast keeps the low eight bits, which is why WriteInt can pass shifted values
            // unmasked.
            m_buffer[m_length++] = (byte)value;
        }

        private void EnsureCapacity(int count)
        {
            if (m_length + count > m_buffer.Length)
            {
                // Grows to double or to exactly what is needed, whichever is larger: 16 bytes
                // holding 16 and needing 100 more grows to 116.
                Array.Resize(ref m_buffer, Math.Max(m_buffer.Length * 2, m_length + count));
            }
        }
    }
}
