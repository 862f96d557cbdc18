/*
 * Reads big-endian integers, floats, byte blocks and strings from the window [offset,
 * offset+count) of a byte array, moving one cursor forward after each read. Every read first calls
 * Ensure, which throws VeltaNexException with ER_ILLEGAL_DATA_SIZE when the size is negative or
 * runs past the window end, so a failed read leaves the cursor where it was. The string reads
 * build on each other: ReadSizedString takes an int length prefix, and ReadRemainingString uses
 * whatever is left; both go through ReadNullTerminatedString.
 */
using System.Buffers.Binary;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    // Big-endian cursor over a body buffer, mirroring the reads done on a response packet.
    internal sealed class PacketReader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _position;

        /// <summary>
        /// A null array becomes an empty window of length zero.
        /// </summary>
        public PacketReader(byte[] data) : this(data, 0, data?.Length ?? 0) { }

        public PacketReader(byte[] data, int offset, int count)
        {
            _data = data ?? Array.Empty<byte>();
            _position = offset;
            _end = offset + count;
            // Example: a 10-byte array with offset 6 and count 5 gives an end of 11 and throws.
            if (_end > _data.Length) throw new ArgumentOutOfRangeException(nameof(count));
        }

        public int Position => _position;
        public int Remaining => _end - _position;

        private void Ensure(int size)
        {
            // The check is against _end, not the array length, so reads never spill into bytes
            // after the window.
            if (size < 0 || _position + size > _end)
                throw new VeltaNexException(VeltaNexErrorCode.ER_ILLEGAL_DATA_SIZE);
        }

        public byte ReadByte()
        {
            Ensure(1);
            return _data[_position++];
        }

        public sbyte ReadSByte()
        {
            // Reinterprets the bit pattern, so 0xFF becomes -1.
            return unchecked((sbyte)ReadByte());
        }

        public short ReadShort()
        {
            Ensure(2);
            short value = BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(_position, 2));
            _position += 2;
            return value;
        }

        public int ReadInt()
        {
            Ensure(4);
            int value = BinaryPrimitives.ReadInt32BigEndian(_data.AsSpan(_position, 4));
            _position += 4;
            return value;
        }

        public long ReadLong()
        {
            Ensure(8);
            long value = BinaryPrimitives.ReadInt64BigEndian(_data.AsSpan(_position, 8));
            _position += 8;
            return value;
        }

        /// <summary>
        /// Floats arrive as their IEEE bits in a big-endian int, so they use the same byte order as
        /// ReadInt.
        /// </summary>
        public float ReadFloat() => BitConverter.Int32BitsToSingle(ReadInt());
        public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadLong());

        public byte[] ReadBytes(int size)
        {
            Ensure(size);
            var result = new byte[size];
            Buffer.BlockCopy(_data, _position, result, 0, size);
            _position += size;
            return result;
        }

        public void ReadBytes(byte[] destination, int offset, int size)
        {
            Ensure(size);
            Buffer.BlockCopy(_data, _position, destination, offset, size);
            _position += size;
        }

        /// <summary>
        /// Checks bytes without moving the cursor; a size of 0 returns true.
        /// </summary>
        public bool IsZero(int size)
        {
            Ensure(size);
            for (int i = _position; i < _position + size; i++)
            {
                if (_data[i] != 0) return false;
            }
            return true;
        }

        public void Skip(int size)
        {
            Ensure(size);
            _position += size;
        }

        public string? ReadNullTerminatedString(int size, Encoding encoding)
        {
            // A zero or negative size returns null without a bounds check or any cursor move.
            if (size <= 0) return null;
            Ensure(size);
            int len = size;
            // Only one trailing NUL is dropped, but the cursor still moves by the full size; e.g.
            // bytes 61 62 00 give "ab" and move 3.
            if (_data[_position + len - 1] == 0) len--;
            // A null encoding falls back to UTF-8.
            string result = (encoding ?? Encoding.UTF8).GetString(_data, _position, len);
            _position += size;
            return result;
        }

        public string? ReadSizedString(Encoding encoding)
        {
            // The prefix counts the NUL; a prefix of 0 or less yields null after consuming only
            // the 4 prefix bytes.
            int size = ReadInt();
            return ReadNullTerminatedString(size, encoding);
        }

        public string? ReadRemainingString(Encoding encoding)
        {
            return ReadNullTerminatedString(Remaining, encoding);
        }
    }
}
