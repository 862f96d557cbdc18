/*
 * Builds a request body in a MemoryStream that starts with the function-code byte and continues
 * with raw big-endian values or add-style parameters. Each add method writes a 4-byte big-endian
 * length and then the value, and returns how many bytes it appended. The private constructor makes
 * a writer with no function-code byte. AddCollection uses it to build a nested block whose size
 * has to be known before the block goes into the outer writer. ToMessage copies the finished body
 * into a frame with an 8-byte header, and ToPayload returns the body alone.
 */
using System.Buffers.Binary;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    // Builds a request body (function code followed by its add* parameters), byte-for-byte as
    // NET_BUF_ADD_* do. ToMessage prepends the 4-byte body length and the 4-byte CAS_INFO.
    internal sealed class PacketWriter
    {
        private readonly MemoryStream _buffer = new MemoryStream(256);
        /// <summary>
        /// Holds one number's big-endian bytes before they go to the stream; 8 bytes fits a long,
        /// the largest.
        /// </summary>
        private readonly byte[] _scratch = new byte[8];

        public PacketWriter(CasFunctionCode functionCode) : this((byte)functionCode) { }

        public PacketWriter(byte functionCode)
        {
            FunctionCode = functionCode;
            _buffer.WriteByte(functionCode);
        }

        private PacketWriter()
        {
            // Nothing is written here, so this writer's Length starts at 0.
            FunctionCode = 0;
        }

        public byte FunctionCode { get; }
        /// <summary>
        /// Includes the function-code byte, so a new public writer has Length 1.
        /// </summary>
        public int Length => (int)_buffer.Length;

        // Raw writes without length prefixes.
        public void WriteRawByte(byte value) => _buffer.WriteByte(value);

        public void WriteRawShort(short value)
        {
            BinaryPrimitives.WriteInt16BigEndian(_scratch, value);
            _buffer.Write(_scratch, 0, 2);
        }

        public void WriteRawInt(int value)
        {
            BinaryPrimitives.WriteInt32BigEndian(_scratch, value);
            _buffer.Write(_scratch, 0, 4);
        }

        public void WriteRawLong(long value)
        {
            BinaryPrimitives.WriteInt64BigEndian(_scratch, value);
            _buffer.Write(_scratch, 0, 8);
        }

        public void WriteRawBytes(byte[] value, int offset, int count) => _buffer.Write(value, offset, count);
        public void WriteRawBytes(byte[] value) => _buffer.Write(value, 0, value.Length);

        // add* — length-prefixed values used for bind parameters.
        public int AddByte(byte value) { WriteRawInt(1); WriteRawByte(value); return 1 + 4; }
        /// <summary>
        /// Each add returns the value size plus 4 for its prefix, e.g. AddShort returns 6.
        /// </summary>
        public int AddShort(short value) { WriteRawInt(2); WriteRawShort(value); return 2 + 4; }
        public int AddInt(int value) { WriteRawInt(4); WriteRawInt(value); return 4 + 4; }
        public int AddLong(long value) { WriteRawInt(8); WriteRawLong(value); return 8 + 4; }
        /// <summary>
        /// Float and double go out as their IEEE bit patterns through the integer writers, so they
        /// share the big-endian order.
        /// </summary>
        public int AddFloat(float value) { WriteRawInt(4); WriteRawInt(BitConverter.SingleToInt32Bits(value)); return 4 + 4; }
        public int AddDouble(double value) { WriteRawInt(8); WriteRawLong(BitConverter.DoubleToInt64Bits(value)); return 8 + 4; }

        public int AddBytes(byte[] value) => AddBytes(value, 0, value.Length);

        public int AddBytes(byte[] value, int offset, int count)
        {
            WriteRawInt(count);
            WriteRawBytes(value, offset, count);
            return count + 4;
        }

        public int AddNull()
        {
            // A zero length with no value bytes marks a null.
            WriteRawInt(0);
            return 4;
        }

        // A NUL-terminated string with a length that counts the NUL.
        public int AddStringWithNull(string value, Encoding encoding)
        {
            byte[] bytes = Charsets.Encode(value, encoding);
            return AddBytesWithNull(bytes);
        }

        // A NUL-terminated SQL text with a length that counts the NUL.
        public int AddSqlWithNull(string sql, Encoding encoding)
        {
            byte[] bytes = Charsets.EncodeSql(sql, encoding);
            return AddBytesWithNull(bytes);
        }

        public int AddBytesWithNull(byte[] bytes)
        {
            // Example: "ab" encodes to 2 bytes, so the prefix is 3 and the return is 7: four for
            // the length, two for the text, one for the NUL.
            WriteRawInt(bytes.Length + 1);
            WriteRawBytes(bytes);
            WriteRawByte(0);
            return bytes.Length + 5;
        }

        public int AddCacheTime()
        {
            // Always a length of 8 followed by two zero ints.
            WriteRawInt(8);
            WriteRawInt(0);
            WriteRawInt(0);
            return 12;
        }

        public int AddOid(VeltaNexOid? oid)
        {
            byte[] raw = oid?.Oid;
            // An absent OID, or one of the wrong length, is sent as OidSize zero bytes, so the
            // prefix is always OidSize.
            if (raw == null || raw.Length != CasProtocol.OidSize) raw = new byte[CasProtocol.OidSize];
            return AddBytes(raw);
        }

        public int AddDateTimeFields(int year, int month, int day, int hour, int minute, int second, int millisecond)
        {
            // Seven 2-byte fields make 14 value bytes; the returned 18 includes the prefix.
            WriteRawInt(14);
            WriteDateTimeFields(year, month, day, hour, minute, second, millisecond);
            return 18;
        }

        public int AddDateTimeTzFields(int year, int month, int day, int hour, int minute, int second, int millisecond, string timeZone)
        {
            // The zone is ASCII with no NUL, and its length is added to the 14 field bytes; e.g.
            // "UTC" gives a prefix of 17 and a return of 21, and a null zone sends only the
            // fields.
            byte[] tz = Encoding.ASCII.GetBytes(timeZone ?? string.Empty);
            WriteRawInt(14 + tz.Length);
            WriteDateTimeFields(year, month, day, hour, minute, second, millisecond);
            WriteRawBytes(tz);
            return 18 + tz.Length;
        }

        private void WriteDateTimeFields(int year, int month, int day, int hour, int minute, int second, int millisecond)
        {
            // Each field is cast to short, so a value outside -32768..32767 wraps instead of
            // throwing.
            WriteRawShort((short)year);
            WriteRawShort((short)month);
            WriteRawShort((short)day);
            WriteRawShort((short)hour);
            WriteRawShort((short)minute);
            WriteRawShort((short)second);
            WriteRawShort((short)millisecond);
        }

        // A nested collection's 4-byte length, then its element-type byte and elements written by
        // the delegate.
        public int AddCollection(byte elementType, System.Action<PacketWriter> writeElements)
        {
            // The inner writer has no function-code byte, so its buffer is just the type byte plus
            // the elements, and its size becomes the outer prefix; e.g. one AddInt element makes
            // 1+8 = 9 bytes and 13 appended.
            var inner = new PacketWriter();
            inner.WriteRawByte(elementType);
            // With a null delegate the block holds only the type byte.
            writeElements?.Invoke(inner);
            byte[] bytes = inner._buffer.ToArray();
            WriteRawInt(bytes.Length);
            WriteRawBytes(bytes);
            return bytes.Length + 4;
        }

        // Frames the completed message: 4-byte body length plus the four CAS_INFO bytes.
        public byte[] ToMessage(byte[] casInfo)
        {
            byte[] body = _buffer.ToArray();
            byte[] message = new byte[8 + body.Length];
            // The length covers the body only; a 20-byte body gives a 28-byte message that starts
            // with 20.
            BinaryPrimitives.WriteInt32BigEndian(message, body.Length);
            // At most four casInfo bytes are copied; a shorter or null casInfo leaves the rest of
            // those header bytes zero.
            if (casInfo != null) Buffer.BlockCopy(casInfo, 0, message, 4, Math.Min(4, casInfo.Length));
            Buffer.BlockCopy(body, 0, message, 8, body.Length);
            return message;
        }

        public byte[] ToPayload() => _buffer.ToArray();
    }
}
