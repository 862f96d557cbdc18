using System.Globalization;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    // Reads values from a response column buffer and writes bind parameters.
    internal sealed class ValueCodec
    {
        private static readonly Encoding latin1;
        private static readonly Encoding? eucKr;
        public const int MaxDecimalPrecision = 28;     // decimals longer than this are returned as strings

        static ValueCodec()
        {
            // The provider has to be registered before GetEncoding("euc-kr") can find that code
            // page. If it still can't be found, eucKr stays null and charset 4 falls back to the
            // codec's Encoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            latin1 = Encoding.Latin1;
            try { eucKr = Encoding.GetEncoding("euc-kr"); } catch (ArgumentException) { eucKr = null; }
        }

        /// <summary>
        /// With no connection, text uses UTF-8 without a byte-order mark.
        /// </summary>
        public ValueCodec(CasConnection connection)
            : this(connection?.Encoding ?? new UTF8Encoding(false))
        {
            Connection = connection;
        }

        public ValueCodec(Encoding encoding)
        {
            Encoding = encoding ?? new UTF8Encoding(false);
        }

        public CasConnection Connection { get; }

        // The connection handed to LOB values read by this codec.
        public VeltaNexConnection? Owner { get; set; }
        public Encoding Encoding { get; }
        public ZeroDateTimeBehavior ZeroDateTimeBehavior { get; set; }

        // Set and multiset travel as sequence on the wire.
        public static VeltaNexDataType WireType(VeltaNexDataType type)
        {
            return (type == VeltaNexDataType.CCI_U_TYPE_SET || type == VeltaNexDataType.CCI_U_TYPE_MULTISET)
                ? VeltaNexDataType.CCI_U_TYPE_SEQUENCE
                : type;
        }

        // CAS_CHARSET_* ids.
        public Encoding EncodingForCharset(int charsetId)
        {
            switch (charsetId)
            {
                case 0: return Encoding.UTF8;                       // CAS_CHARSET_UTF8
                case 2:                                             // CAS_CHARSET_ISO8859_1
                // Latin-1 maps each byte to exactly one char, so binary-charset bytes come through
                // one for one. Ids not listed here use the codec's Encoding.
                case 3: return latin1;                              // CAS_CHARSET_BINARY
                case 4: return eucKr ?? Encoding;                   // CAS_CHARSET_KR_EUCKR
                case 5: return Encoding.UTF8;                       // CAS_CHARSET_KR_UTF8
                default: return Encoding;
            }
        }

        // ----- reading -----

        // Reads a value preceded by a column-type byte: either a bare type byte or a byte with
        // the high bit set followed by the real type, the low bits holding a charset id.
        // `size` is the length of this value, type byte included.
        public object ReadTypedValue(PacketReader reader, int size)
        {
            byte first = reader.ReadByte();
            VeltaNexDataType type;
            Encoding enc = Encoding;

            // This check has to come before the bare-type branch. Type codes are 0 to 35, so any
            // bare byte above 35, such as '{' (123), is treated as text.
            if (IsUnprefixedJson(first))
            {
                // The byte is the start of the JSON text itself, with no charset/type block.
                return ReadUnprefixedJson(first, reader, size - 1);
            }
            if ((first & 0x80) != 0)
            {
                // The low 3 bits are the charset and bits 0x60 are the collection flag; bits 0x18
                // are not read. For example, 0xA1 means charset 1 and flag 0x20, which gives SET
                // whatever the second byte is. Both header bytes come off the size.
                int charsetId = first & 0x07;
                int collectionFlag = first & 0x60;
                type = ConfirmType(reader.ReadByte(), collectionFlag);
                enc = EncodingForCharset(charsetId);
                size -= 2;
            }
            else
            {
                type = (VeltaNexDataType)first;
                size -= 1;
            }
            return ReadValue(reader, type, size, enc);
        }

        // A bare (no high bit) leading byte above 35 starts a JSON text.
        internal static bool IsUnprefixedJson(byte first) => (first & 0x80) == 0 && first > 35;

        /// <summary>
        /// A remaining count of zero or less reads nothing. The text is decoded with the codec's
        /// Encoding, not a per-value charset.
        /// </summary>
        internal string ReadUnprefixedJson(byte first, PacketReader reader, int remaining)
        {
            // First byte of the text already consumed; read the rest, dropping a trailing NUL.
            byte[] rest = reader.ReadBytes(Math.Max(0, remaining));
            int restLen = rest.Length;
            if (restLen > 0 && rest[restLen - 1] == 0) restLen--;
            var all = new byte[restLen + 1];
            all[0] = first;
            Buffer.BlockCopy(rest, 0, all, 1, restLen);
            return Encoding.GetString(all);
        }

        // net_read_data_header: the collection flags, folded into the column type.
        public static VeltaNexDataType ConfirmType(int baseType, int collectionFlag)
        {
            // When either flag bit is set, baseType is ignored. The collection's own element-type
            // byte is read later, by ReadCollection.
            switch (collectionFlag)
            {
                case CasProtocol.CollectionSet: return VeltaNexDataType.CCI_U_TYPE_SET;
                case CasProtocol.CollectionMultiset: return VeltaNexDataType.CCI_U_TYPE_MULTISET;
                case CasProtocol.CollectionSequence: return VeltaNexDataType.CCI_U_TYPE_SEQUENCE;
                default: return (VeltaNexDataType)baseType;
            }
        }

        // net_read_value: decodes one value of `type` from `size` payload bytes.
        public object ReadValue(PacketReader reader, VeltaNexDataType type, int size, Encoding encoding)
        {
            return ReadValue(reader, type, size, encoding, 0);
        }

        public object ReadValue(PacketReader reader, VeltaNexDataType type, int size, Encoding encoding, int precision)
        {
            Encoding enc = encoding ?? Encoding;
            switch (type)
            {
                case VeltaNexDataType.CCI_U_TYPE_CHAR:
                case VeltaNexDataType.CCI_U_TYPE_STRING:
                case VeltaNexDataType.CCI_U_TYPE_NCHAR:
                case VeltaNexDataType.CCI_U_TYPE_VARNCHAR:
                case VeltaNexDataType.CCI_U_TYPE_ENUM:
                case VeltaNexDataType.CCI_U_TYPE_JSON:
                    // A size of zero or less gives an empty string, not null.
                    return reader.ReadNullTerminatedString(size, enc) ?? string.Empty;

                case VeltaNexDataType.CCI_U_TYPE_NUMERIC:
                {
                    // When the precision exceeds 28, the trimmed text is returned even if it would
                    // fit in a decimal. The default precision of 0 always goes through
                    // ParseNumeric.
                    string? raw = reader.ReadNullTerminatedString(size, Encoding.ASCII);
                    // A precision beyond what a decimal holds is returned as the trimmed text.
                    if (precision > MaxDecimalPrecision)
                        return raw is null ? DBNull.Value : raw.Trim();
                    return ParseNumeric(raw);
                }

                case VeltaNexDataType.CCI_U_TYPE_BIGINT: return reader.ReadLong();
                // The unsigned types reinterpret the same bits. A wire value of -1 reads as
                // 18446744073709551615 for UBIGINT and 65535 for USHORT.
                case VeltaNexDataType.CCI_U_TYPE_UBIGINT: return unchecked((ulong)reader.ReadLong());
                case VeltaNexDataType.CCI_U_TYPE_INT: return reader.ReadInt();
                case VeltaNexDataType.CCI_U_TYPE_UINT: return unchecked((uint)reader.ReadInt());
                case VeltaNexDataType.CCI_U_TYPE_SHORT: return reader.ReadShort();
                case VeltaNexDataType.CCI_U_TYPE_USHORT: return unchecked((ushort)reader.ReadShort());
                case VeltaNexDataType.CCI_U_TYPE_FLOAT: return reader.ReadFloat();
                case VeltaNexDataType.CCI_U_TYPE_MONETARY:
                case VeltaNexDataType.CCI_U_TYPE_DOUBLE: return reader.ReadDouble();

                // The date and time types read a fixed number of bytes (DATE 6, TIME 6, TIMESTAMP
                // 12, DATETIME 14) and ignore size.
                case VeltaNexDataType.CCI_U_TYPE_DATE:
                {
                    int year = reader.ReadShort();
                    int month = reader.ReadShort();
                    int day = reader.ReadShort();
                    return MakeDateTime(year, month, day, 0, 0, 0, 0);
                }
                case VeltaNexDataType.CCI_U_TYPE_TIME:
                {
                    short hour = reader.ReadShort();
                    int minute = reader.ReadShort();
                    int second = reader.ReadShort();
                    return new TimeSpan(hour, minute, second);
                }
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMP:
                {
                    int year = reader.ReadShort();
                    int month = reader.ReadShort();
                    int day = reader.ReadShort();
                    int hour = reader.ReadShort();
                    int minute = reader.ReadShort();
                    int second = reader.ReadShort();
                    return MakeDateTime(year, month, day, hour, minute, second, 0);
                }
                case VeltaNexDataType.CCI_U_TYPE_DATETIME:
                {
                    int year = reader.ReadShort();
                    int month = reader.ReadShort();
                    int day = reader.ReadShort();
                    int hour = reader.ReadShort();
                    int minute = reader.ReadShort();
                    int second = reader.ReadShort();
                    int millisecond = reader.ReadShort();
                    return MakeDateTime(year, month, day, hour, minute, second, millisecond);
                }
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ:
                    return ReadDateTimeTz(reader, size, withMillis: false);
                case VeltaNexDataType.CCI_U_TYPE_DATETIMETZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ:
                    return ReadDateTimeTz(reader, size, withMillis: true);

                case VeltaNexDataType.CCI_U_TYPE_OBJECT:
                {
                    // An OBJECT always consumes 8 bytes, whatever the size. A null result from
                    // FromBytesOrNull becomes DBNull.
                    byte[] raw = reader.ReadBytes(CasProtocol.OidSize);
                    return VeltaNexOid.FromBytesOrNull(raw) is VeltaNexOid oid ? oid : DBNull.Value;
                }
                case VeltaNexDataType.CCI_U_TYPE_BIT:
                case VeltaNexDataType.CCI_U_TYPE_VARBIT:
                    return reader.ReadBytes(size);
                case VeltaNexDataType.CCI_U_TYPE_SET:
                case VeltaNexDataType.CCI_U_TYPE_MULTISET:
                case VeltaNexDataType.CCI_U_TYPE_SEQUENCE:
                    return ReadCollection(reader, enc);

                case VeltaNexDataType.CCI_U_TYPE_BLOB:
                    return new VeltaNexBlob(Owner, reader.ReadBytes(size));
                case VeltaNexDataType.CCI_U_TYPE_CLOB:
                    return new VeltaNexClob(Owner, reader.ReadBytes(size));
                case VeltaNexDataType.CCI_U_TYPE_RESULTSET:
                    // A size of 8 or more is read as one 8-byte long; anything less is read as a
                    // 4-byte int.
                    return size >= 8 ? reader.ReadLong() : reader.ReadInt();
                case VeltaNexDataType.CCI_U_TYPE_GRAPH_OBJECT:
                {
                    byte[] graph = reader.ReadBytes(size);
                    // An 8-byte graph_object payload is the same OID bytes a CCI_U_TYPE_OBJECT
                    // column carries, so decode it into an OID like that column does. Anything
                    // else stays raw bytes.
                    return graph.Length == CasProtocol.OidSize
                        ? (VeltaNexOid.FromBytesOrNull(graph) is VeltaNexOid goid ? goid : DBNull.Value)
                        : graph;
                }
                case VeltaNexDataType.CCI_U_TYPE_FIRST:
                    // The payload of a null marker is still skipped, so the cursor stays aligned
                    // for the next value.
                    if (size > 0) reader.Skip(size);
                    return DBNull.Value;

                default:
                    // Unknown types come back as raw bytes. A size of zero or less gives an empty
                    // array without reading.
                    return size > 0 ? reader.ReadBytes(size) : Array.Empty<byte>();
            }
        }

        // net_read_set: element type byte, element count int, then elements.
        private object ReadCollection(PacketReader reader, Encoding enc)
        {
            var elementType = (VeltaNexDataType)reader.ReadByte();
            int elementCount = reader.ReadInt();
            // A negative count is read as an empty collection.
            if (elementCount < 0) elementCount = 0;
            var elements = new object[elementCount];
            for (int i = 0; i < elementCount; i++)
            {
                int elementSize = reader.ReadInt();
                // An element of size zero or less is null. The exception is BIT or VARBIT with
                // size 0, which reads as an empty byte array.
                bool bitIsNull = elementSize == 0 && (elementType == VeltaNexDataType.CCI_U_TYPE_BIT || elementType == VeltaNexDataType.CCI_U_TYPE_VARBIT);
                elements[i] = (elementSize <= 0 && !bitIsNull) ? null! : ReadValue(reader, elementType, elementSize, enc);
                // DBNull results, such as null OIDs or zero dates under the default behaviour, are
                // stored as null so that every null element looks the same.
                if (elements[i] is DBNull) elements[i] = null!;
            }
            return elements;
        }

        private object ReadDateTimeTz(PacketReader reader, int size, bool withMillis)
        {
            // The date-time fields (no millisecond field for the timestamp variants), then a
            // NUL-terminated timezone string. `size` is the wire byte count of the whole value,
            // so the tz text length falls out of subtraction.
            int start = reader.Position;
            int year = reader.ReadShort();
            int month = reader.ReadShort();
            int day = reader.ReadShort();
            int hour = reader.ReadShort();
            int minute = reader.ReadShort();
            int second = reader.ReadShort();
            int millisecond = withMillis ? reader.ReadShort() : 0;
            int consumed = reader.Position - start;
            // For example, DATETIMETZ with size 18 and "UTC\0" consumes 14 bytes for the fields,
            // leaving 4 for "UTC". If nothing is left, the zone is empty.
            string timeZone = reader.ReadNullTerminatedString(size - consumed, Encoding.ASCII) ?? string.Empty;
            object parsed = MakeDateTime(year, month, day, hour, minute, second, millisecond);
            // Zero dates round-trip as the same sentinels the plain types use.
            if (parsed is DBNull || parsed is ZeroDateValue) return parsed;
            return new VeltaNexDateTimeTz((DateTime)parsed, timeZone);
        }

        // Zero dates are replaced according to ZeroDateTimeBehavior. The kind is Unspecified:
        // the value arrives without an offset.
        public object MakeDateTime(int year, int month, int day, int hour, int minute, int second, int millisecond)
        {
            // Only year, month and day decide whether a date is zero, and the time fields are
            // kept. Round gives 0001-01-01 with the time still attached. Exception does not throw
            // here; it returns the ZeroDateValue sentinel. Any other setting gives DBNull.
            if (year == 0 && month == 0 && day == 0)
            {
                switch (ZeroDateTimeBehavior)
                {
                    case ZeroDateTimeBehavior.Round:
                        return new DateTime(1, 1, 1, hour, minute, second, millisecond);
                    case ZeroDateTimeBehavior.Exception:
                        return ZeroDateValue.Instance;
                    default:
                        return DBNull.Value;
                }
            }
            try
            {
                return new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Unspecified);
            }
            catch (ArgumentOutOfRangeException)
            {
                // A value .NET can't represent surfaces as an error naming the offending fields.
                throw new VeltaNexException((int)VeltaNexErrorCode.ER_TYPE_CONVERSION,
                    string.Format(CultureInfo.InvariantCulture,
                        "Invalid date/time value {0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}.{6:000}",
                        year, month, day, hour, minute, second, millisecond));
            }
        }

        // A numeric/decimal value that fits in 28 significant digits becomes a .NET decimal. Ones
        // that need more precision are returned as the exact value strings.
        public static object ParseNumeric(string? s)
        {
            // A null input gives DBNull. Text that can't be parsed comes back trimmed but
            // otherwise unchanged. The invariant culture means '.' is the decimal point and ','
            // groups thousands.
            if (s == null) return DBNull.Value;
            string trimmed = s.Trim();
            if (decimal.TryParse(trimmed, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal value)
                && SignificantDigits(trimmed) <= MaxDecimalPrecision)
            {
                return value;
            }
            return trimmed;
        }

        // DECIMAL keeps 96 bits of precision (Decimal keeps ~28-29 significant decimal digits).
        // Leading zeros aren't significant.
        private static int SignificantDigits(string s)
        {
            // Zeros before the first nonzero digit are not counted, even after the point, and
            // neither are trailing fractional zeros. Signs are skipped. "1.500" counts 2, "0.0012"
            // counts 2, "1000" counts 4 and "0" counts 0.
            int digits = 0;
            bool leading = true;
            int trailingZeros = 0;
            bool fractional = false;
            foreach (char c in s)
            {
                if (c == 'e' || c == 'E') break;        // exponent digits are scale, not precision
                if (c == '.') { fractional = true; continue; }
                if (c < '0' || c > '9') continue;
                if (leading && c == '0') continue;      // leading zeros aren't significant
                leading = false;
                digits++;
                trailingZeros = (c == '0' && fractional) ? trailingZeros + 1 : 0;
            }
            return digits - trailingZeros;
        }

        // ----- writing -----

        // A bind value: the wire type byte, then the value.
        public void WriteBindValue(PacketWriter writer, VeltaNexDataType type, object? value)
        {
            if (value == null || value is DBNull)
            {
                // A null is sent as type FIRST with a zero-length value, whatever type was
                // declared.
                writer.AddByte((byte)VeltaNexDataType.CCI_U_TYPE_FIRST);
                writer.AddNull();
                return;
            }
            writer.AddByte((byte)type);
            // Passing FIRST as the element type makes a collection infer its element type.
            WriteValue(writer, type, value, VeltaNexDataType.CCI_U_TYPE_FIRST);
        }

        // Writes the value body for `type`.
        public int WriteValue(PacketWriter writer, VeltaNexDataType type, object? value, VeltaNexDataType elementType)
        {
            if (value == null || value is DBNull)
                return writer.AddNull();

            switch (type)
            {
                case VeltaNexDataType.CCI_U_TYPE_FIRST:
                    // An empty collection element: written as a plain null length marker.
                    return writer.AddNull();

                case VeltaNexDataType.CCI_U_TYPE_CHAR:
                case VeltaNexDataType.CCI_U_TYPE_STRING:
                case VeltaNexDataType.CCI_U_TYPE_NCHAR:
                case VeltaNexDataType.CCI_U_TYPE_VARNCHAR:
                case VeltaNexDataType.CCI_U_TYPE_ENUM:
                case VeltaNexDataType.CCI_U_TYPE_JSON:
                    // Strings are converted with the invariant culture, encoded with the
                    // connection's Encoding and NUL-terminated.
                    return writer.AddStringWithNull(ValueConverter.ToInvariantString(value), Encoding);
                case VeltaNexDataType.CCI_U_TYPE_TIMETZ:
                case VeltaNexDataType.CCI_U_TYPE_GRAPH_OBJECT:
                    throw new VeltaNexException((int)VeltaNexErrorCode.ER_TYPE_CONVERSION, type + " values can't be sent as parameters; use a literal or another type.");
                case VeltaNexDataType.CCI_U_TYPE_NUMERIC:
                    return writer.AddStringWithNull(ValueConverter.ToNumericString(value), Encoding.ASCII);
                case VeltaNexDataType.CCI_U_TYPE_BIT:
                case VeltaNexDataType.CCI_U_TYPE_VARBIT:
                {
                    byte[] bytes = ValueConverter.ToBytes(value);
                    return writer.AddBytes(bytes);
                }
                case VeltaNexDataType.CCI_U_TYPE_MONETARY:
                case VeltaNexDataType.CCI_U_TYPE_DOUBLE:
                    return writer.AddDouble(ValueConverter.ToDouble(value));
                case VeltaNexDataType.CCI_U_TYPE_FLOAT:
                    return writer.AddFloat(ValueConverter.ToSingle(value));
                case VeltaNexDataType.CCI_U_TYPE_SHORT:
                    return writer.AddShort(ValueConverter.ToInt16(value));
                case VeltaNexDataType.CCI_U_TYPE_USHORT:
                {
                    // Convert.ToUInt16 throws OverflowException for values that are negative or
                    // too large. The result is then reinterpreted as signed, so 65535 goes out as
                    // -1, which the reader turns back into 65535.
                    return writer.AddShort(unchecked((short)Convert.ToUInt16(value is bool b ? (b ? 1 : 0) : value, CultureInfo.InvariantCulture)));
                }
                case VeltaNexDataType.CCI_U_TYPE_INT:
                    return writer.AddInt(ValueConverter.ToInt32(value));
                case VeltaNexDataType.CCI_U_TYPE_UINT:
                {
                    return writer.AddInt(unchecked((int)Convert.ToUInt32(value is bool b ? (b ? 1 : 0) : value, CultureInfo.InvariantCulture)));
                }
                case VeltaNexDataType.CCI_U_TYPE_BIGINT:
                    return writer.AddLong(ValueConverter.ToInt64(value));
                case VeltaNexDataType.CCI_U_TYPE_UBIGINT:
                {
                    return writer.AddLong(unchecked((long)Convert.ToUInt64(value is bool b ? (b ? 1 : 0) : value, CultureInfo.InvariantCulture)));
                }
                case VeltaNexDataType.CCI_U_TYPE_DATE:
                {
                    DateTime d = ValueConverter.ToDateTime(value);
                    // DATE sends zero time fields. TIME sends zero date fields and drops
                    // fractional seconds: 10:20:30.750 is sent as 10:20:30.
                    return writer.AddDateTimeFields(d.Year, d.Month, d.Day, 0, 0, 0, 0);
                }
                case VeltaNexDataType.CCI_U_TYPE_TIME:
                {
                    // A TIME holds less than a day; a longer span is rejected rather than
                    // silently truncated.
                    TimeSpan t = ValueConverter.ToTimeOfDay(value);
                    if (t < TimeSpan.Zero || t >= TimeSpan.FromDays(1))
                        throw new ArgumentOutOfRangeException(nameof(value), t, "A TIME value must be between 00:00:00 and 23:59:59.");
                    return writer.AddDateTimeFields(0, 0, 0, t.Hours, t.Minutes, t.Seconds, 0);
                }
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMP:
                {
                    DateTime d = ValueConverter.ToDateTime(value);
                    // TIMESTAMP sends a millisecond field of 0.
                    return writer.AddDateTimeFields(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, 0);
                }
                case VeltaNexDataType.CCI_U_TYPE_DATETIME:
                {
                    DateTime d = ValueConverter.ToDateTime(value);
                    return writer.AddDateTimeFields(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond);
                }
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMETZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ:
                {
                    // The zoned variants carry the zone after the date-time fields; only the
                    // datetime variants carry milliseconds.
                    VeltaNexDateTimeTz tz = ValueConverter.ToDateTimeTz(value);
                    DateTime d = tz.DateTime;
                    bool withMillis = type == VeltaNexDataType.CCI_U_TYPE_DATETIMETZ || type == VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ;
                    return writer.AddDateTimeTzFields(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, withMillis ? d.Millisecond : 0, tz.TimeZone);
                }
                case VeltaNexDataType.CCI_U_TYPE_SET:
                case VeltaNexDataType.CCI_U_TYPE_MULTISET:
                case VeltaNexDataType.CCI_U_TYPE_SEQUENCE:
                    return WriteCollection(writer, value, elementType);
                case VeltaNexDataType.CCI_U_TYPE_OBJECT:
                {
                    // A bare OID string still binds, for callers that already have one.
                    VeltaNexOid oid = value as VeltaNexOid
                        ?? (value is string text ? new VeltaNexOid(text) : throw new VeltaNexException(VeltaNexErrorCode.ER_TYPE_CONVERSION));
                    return writer.AddOid(oid);
                }
                case VeltaNexDataType.CCI_U_TYPE_BLOB:
                case VeltaNexDataType.CCI_U_TYPE_CLOB:
                    // Both bind as the same packed lob_handle bytes.
                    if (value is VeltaNexLob lob)
                        return writer.AddBytes(lob.LobHandle.PackedLobHandleNoCopy);
                    if (value is VeltaNexLobHandle handle)
                        return writer.AddBytes(handle.PackedLobHandleNoCopy);
                    throw new VeltaNexException(VeltaNexErrorCode.ER_TYPE_CONVERSION);
                case VeltaNexDataType.CCI_U_TYPE_RESULTSET:
                    // The value slot is empty.
                    return writer.AddNull();
                default:
                    throw new VeltaNexException((int)VeltaNexErrorCode.ER_TYPE_CONVERSION, Messages.Get(MsgId.DontKnowHowToWriteParameter) + ": " + type);
            }
        }

        // One element-type byte then, per element, its value (a zero length for a null
        // element) — all behind the block byte length.
        private int WriteCollection(PacketWriter writer, object value, VeltaNexDataType elementType)
        {
            var elements = new List<object?>();
            // Strings and byte arrays are enumerable but rejected, so they are never split into
            // chars or bytes as elements.
            if (value is not System.Collections.IEnumerable raw || value is string || value is byte[])
                throw new VeltaNexException((int)VeltaNexErrorCode.ER_TYPE_CONVERSION, "A collection parameter value must be an array or an IEnumerable.");
            foreach (object? e in raw)
                elements.Add(e is DBNull ? null : e);
            // When inference also gives FIRST (an empty or all-null list), the block holds only
            // the type byte and the null lengths.
            VeltaNexDataType et = (elementType == VeltaNexDataType.CCI_U_TYPE_FIRST) ? InferElementType(value, elements) : elementType;
            return writer.AddCollection((byte)et, inner =>
            {
                foreach (object? element in elements)
                {
                    // A null element is sent as a zero length. ReadCollection reads any length of
                    // zero or less back as null.
                    if (element == null) inner.AddNull();
                    else WriteValue(inner, et, element, VeltaNexDataType.CCI_U_TYPE_FIRST);
                }
            });
        }

        // The declared .NET element type when an array says one, else the first non-null
        // element's type (string when that type isn't known); CCI_U_TYPE_FIRST for a list with
        // no non-null element.
        public static VeltaNexDataType InferElementType(object? collection, IList<object?> elements)
        {
            // Only arrays supply a declared element type. A List<T> or an object[] falls through
            // to the element scan, and every element is then written as the first non-null
            // element's type.
            Type? declared = collection?.GetType().IsArray == true ? collection.GetType().GetElementType() : null;
            if (declared != null && declared != typeof(object))
            {
                // ValueConverter's own type inference, so a declared element type is accepted
                // exactly as the scalar bind path accepts one.
                VeltaNexDataType declaredType = ValueConverter.InferDataType(declared);
                if (declaredType != VeltaNexDataType.CCI_U_TYPE_FIRST) return declaredType;
            }
            foreach (object? e in elements)
            {
                if (e != null)
                {
                    VeltaNexDataType inferred = ValueConverter.InferDataType(e.GetType());
                    return inferred == VeltaNexDataType.CCI_U_TYPE_FIRST ? VeltaNexDataType.CCI_U_TYPE_STRING : inferred;
                }
            }
            return VeltaNexDataType.CCI_U_TYPE_FIRST;
        }
    }

    internal sealed class ZeroDateValue
    {
        /// <summary>
        /// This single instance is returned for zero dates under ZeroDateTimeBehavior.Exception.
        /// </summary>
        public static readonly ZeroDateValue Instance = new ZeroDateValue();
        private ZeroDateValue() { }
        public override string ToString() => "0000-00-00";
    }
}
