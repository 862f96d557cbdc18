// Stand-in for the VeltaNex broker, for tests and the example only: it is not the real broker.
// Converts values between the CAS wire forms the driver reads and writes and what SQLite stores.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VeltaNex.Data.VeltaNexClient;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNexBroker
{
    internal sealed class WireValues
    {
        private static readonly Regex dateTimeText = new Regex(
            @"^\s*(\d{4})-(\d{1,2})-(\d{1,2})(?:[ T](\d{1,2}):(\d{1,2})(?::(\d{1,2})(?:\.(\d{1,3})\d*)?)?)?\s*(.*)$");
        private static readonly Regex timeText = new Regex(@"^\s*(\d{1,2}):(\d{1,2})(?::(\d{1,2}))?");

        private readonly Encoding encoding;
        private readonly LobStore lobs;

        public WireValues(Encoding encoding, LobStore lobs)
        {
            this.encoding = encoding;
            this.lobs = lobs;
        }

        // ----- bind values (driver -> SQLite) -----

        /// <summary>Decodes one bind value of the given wire type into what SQLite stores.</summary>
        public object ReadBind(VeltaNexDataType type, byte[] data)
        {
            if (data == null || data.Length == 0 || type == VeltaNexDataType.CCI_U_TYPE_NULL)
            {
                return DBNull.Value;
            }
            var reader = new PacketReader(data);
            switch (type)
            {
                case VeltaNexDataType.CCI_U_TYPE_CHAR:
                case VeltaNexDataType.CCI_U_TYPE_STRING:
                case VeltaNexDataType.CCI_U_TYPE_NCHAR:
                case VeltaNexDataType.CCI_U_TYPE_VARNCHAR:
                case VeltaNexDataType.CCI_U_TYPE_ENUM:
                case VeltaNexDataType.CCI_U_TYPE_JSON:
                    return reader.ReadNullTerminatedString(data.Length, encoding);
                case VeltaNexDataType.CCI_U_TYPE_NUMERIC:
                    return reader.ReadNullTerminatedString(data.Length, Encoding.ASCII).Trim();
                case VeltaNexDataType.CCI_U_TYPE_SHORT: return (long)reader.ReadShort();
                case VeltaNexDataType.CCI_U_TYPE_USHORT: return (long)unchecked((ushort)reader.ReadShort());
                case VeltaNexDataType.CCI_U_TYPE_INT: return (long)reader.ReadInt();
                case VeltaNexDataType.CCI_U_TYPE_UINT: return (long)unchecked((uint)reader.ReadInt());
                case VeltaNexDataType.CCI_U_TYPE_BIGINT: return reader.ReadLong();
                case VeltaNexDataType.CCI_U_TYPE_UBIGINT:
                {
                    ulong value = unchecked((ulong)reader.ReadLong());
                    return value <= long.MaxValue ? (long)value : value.ToString(CultureInfo.InvariantCulture);
                }
                case VeltaNexDataType.CCI_U_TYPE_FLOAT: return (double)reader.ReadFloat();
                case VeltaNexDataType.CCI_U_TYPE_DOUBLE:
                case VeltaNexDataType.CCI_U_TYPE_MONETARY: return reader.ReadDouble();
                case VeltaNexDataType.CCI_U_TYPE_DATE:
                case VeltaNexDataType.CCI_U_TYPE_TIME:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMP:
                case VeltaNexDataType.CCI_U_TYPE_DATETIME:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMETZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ:
                    return ReadDateTimeBind(type, reader);
                case VeltaNexDataType.CCI_U_TYPE_BIT:
                case VeltaNexDataType.CCI_U_TYPE_VARBIT:
                    return data;
                case VeltaNexDataType.CCI_U_TYPE_SET:
                case VeltaNexDataType.CCI_U_TYPE_MULTISET:
                case VeltaNexDataType.CCI_U_TYPE_SEQUENCE:
                {
                    var elementType = (VeltaNexDataType)reader.ReadByte();
                    var elements = new List<object>();
                    while (reader.Remaining > 0)
                    {
                        int size = reader.ReadInt();
                        elements.Add(ReadBind(elementType, size > 0 ? reader.ReadBytes(size) : null));
                    }
                    return ToJson(elements);
                }
                case VeltaNexDataType.CCI_U_TYPE_OBJECT:
                    return new VeltaNexOid(data).GetOidString();
                case VeltaNexDataType.CCI_U_TYPE_BLOB:
                case VeltaNexDataType.CCI_U_TYPE_CLOB:
                    return LobStore.Locator(data);
                default:
                    return data;
            }
        }

        // The driver sends every date-time as seven shorts, the zoned ones followed by the zone.
        private static string ReadDateTimeBind(VeltaNexDataType type, PacketReader reader)
        {
            int[] f = new int[7];
            for (int i = 0; i < 7; i++)
            {
                f[i] = reader.ReadShort();
            }
            string zone = reader.Remaining > 0 ? Encoding.ASCII.GetString(reader.ReadBytes(reader.Remaining)).TrimEnd('\0') : string.Empty;
            string date = string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00}", f[0], f[1], f[2]);
            string time = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", f[3], f[4], f[5]);
            string millis = string.Format(CultureInfo.InvariantCulture, ".{0:000}", f[6]);
            switch (type)
            {
                case VeltaNexDataType.CCI_U_TYPE_DATE: return date;
                case VeltaNexDataType.CCI_U_TYPE_TIME: return time;
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMP: return date + " " + time;
                case VeltaNexDataType.CCI_U_TYPE_DATETIME: return date + " " + time + millis;
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ: return (date + " " + time + " " + zone).TrimEnd();
                default: return (date + " " + time + millis + " " + zone).TrimEnd();
            }
        }

        public static string ToJson(List<object> elements)
        {
            return JsonSerializer.Serialize(elements.Select(e => e is DBNull ? null : e is byte[] b ? Convert.ToHexString(b) : e));
        }

        public static List<object> FromJson(string text)
        {
            var elements = new List<object>();
            using (JsonDocument document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "[]" : text))
            {
                foreach (JsonElement e in document.RootElement.EnumerateArray())
                {
                    elements.Add(e.ValueKind switch
                    {
                        JsonValueKind.Number => e.TryGetInt64(out long l) ? (object)l : e.GetDouble(),
                        JsonValueKind.String => e.GetString(),
                        JsonValueKind.Null => null,
                        _ => e.GetRawText(),
                    });
                }
            }
            return elements;
        }

        // ----- result values (SQLite -> driver) -----

        /// <summary>
        /// Writes one column value: its size, then for a typed column its type byte(s), then the
        /// value in the form the driver's ValueCodec reads.
        /// </summary>
        public void WriteValue(PacketWriter writer, VeltaNexDataType columnType, object value, bool typed)
        {
            if (value == null || value is DBNull)
            {
                writer.WriteRawInt(-1);
                return;
            }
            VeltaNexDataType type = columnType == VeltaNexDataType.CCI_U_TYPE_NULL ? TypeOfValue(value) : columnType;
            byte[] body = Encode(type, value);
            byte[] header = typed ? TypeHeader(type, VeltaNexDataType.CCI_U_TYPE_STRING) : Array.Empty<byte>();
            writer.WriteRawInt(header.Length + body.Length);
            writer.WriteRawBytes(header);
            writer.WriteRawBytes(body);
        }

        public static VeltaNexDataType TypeOfValue(object value) => value switch
        {
            long or int or short => VeltaNexDataType.CCI_U_TYPE_BIGINT,
            double or float => VeltaNexDataType.CCI_U_TYPE_DOUBLE,
            byte[] => VeltaNexDataType.CCI_U_TYPE_VARBIT,
            _ => VeltaNexDataType.CCI_U_TYPE_STRING,
        };

        /// <summary>The type byte, or for a collection the flagged byte and the element type.</summary>
        public byte[] TypeHeader(VeltaNexDataType type, VeltaNexDataType elementType)
        {
            byte flag = type switch
            {
                VeltaNexDataType.CCI_U_TYPE_SET => CasProtocol.CollectionSet,
                VeltaNexDataType.CCI_U_TYPE_MULTISET => CasProtocol.CollectionMultiset,
                VeltaNexDataType.CCI_U_TYPE_SEQUENCE => CasProtocol.CollectionSequence,
                _ => 0,
            };
            return flag == 0 ? new[] { (byte)type } : new[] { (byte)(CasProtocol.MaskTypeHas2Bytes | flag), (byte)elementType };
        }

        public byte[] Encode(VeltaNexDataType type, object value)
        {
            var w = new PacketWriter((byte)0);
            switch (type)
            {
                case VeltaNexDataType.CCI_U_TYPE_NUMERIC:
                    w.WriteRawBytes(Encoding.ASCII.GetBytes(Text(value) + "\0"));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_SHORT:
                case VeltaNexDataType.CCI_U_TYPE_USHORT:
                    w.WriteRawShort(unchecked((short)Convert.ToInt64(value, CultureInfo.InvariantCulture)));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_INT:
                case VeltaNexDataType.CCI_U_TYPE_UINT:
                    w.WriteRawInt(unchecked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture)));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_BIGINT:
                case VeltaNexDataType.CCI_U_TYPE_UBIGINT:
                case VeltaNexDataType.CCI_U_TYPE_RESULTSET:
                    w.WriteRawLong(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_FLOAT:
                    w.WriteRawInt(BitConverter.SingleToInt32Bits(Convert.ToSingle(value, CultureInfo.InvariantCulture)));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_DOUBLE:
                case VeltaNexDataType.CCI_U_TYPE_MONETARY:
                    w.WriteRawLong(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_DATE:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMP:
                case VeltaNexDataType.CCI_U_TYPE_DATETIME:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMETZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ:
                    WriteDateTime(w, type, Text(value));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_TIME:
                {
                    // A date-time keeps only its time.
                    string text = Text(value);
                    int space = text.IndexOf(' ');
                    Match m = timeText.Match(text.Contains('-') && space > 0 ? text[(space + 1)..] : text);
                    w.WriteRawShort(Field(m, 1));
                    w.WriteRawShort(Field(m, 2));
                    w.WriteRawShort(Field(m, 3));
                    break;
                }
                case VeltaNexDataType.CCI_U_TYPE_BIT:
                case VeltaNexDataType.CCI_U_TYPE_VARBIT:
                    w.WriteRawBytes(value as byte[] ?? encoding.GetBytes(Text(value)));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_SET:
                case VeltaNexDataType.CCI_U_TYPE_MULTISET:
                case VeltaNexDataType.CCI_U_TYPE_SEQUENCE:
                    WriteCollection(w, FromJson(Text(value)));
                    break;
                case VeltaNexDataType.CCI_U_TYPE_OBJECT:
                    w.WriteRawBytes(new VeltaNexOid(Text(value)).Oid);
                    break;
                case VeltaNexDataType.CCI_U_TYPE_BLOB:
                case VeltaNexDataType.CCI_U_TYPE_CLOB:
                    w.WriteRawBytes(lobs.Pack(type, Text(value)));
                    break;
                default:
                    w.WriteRawBytes(encoding.GetBytes(Text(value) + "\0"));
                    break;
            }
            return w.ToPayload()[1..];
        }

        /// <summary>A collection: element type, count, then each element's size and value.</summary>
        public void WriteCollection(PacketWriter w, List<object> elements)
        {
            var present = elements.Where(e => e != null).ToList();
            VeltaNexDataType elementType = present.Count > 0 && present.All(e => e is long)
                ? VeltaNexDataType.CCI_U_TYPE_BIGINT
                : present.Count > 0 && present.All(e => e is long || e is double) ? VeltaNexDataType.CCI_U_TYPE_DOUBLE : VeltaNexDataType.CCI_U_TYPE_STRING;
            w.WriteRawByte((byte)elementType);
            w.WriteRawInt(elements.Count);
            foreach (object e in elements)
            {
                if (e == null)
                {
                    w.WriteRawInt(0);
                    continue;
                }
                byte[] body = Encode(elementType, e);
                w.WriteRawInt(body.Length);
                w.WriteRawBytes(body);
            }
        }

        // DATE 3 fields, TIMESTAMP 6, DATETIME 7; the zoned ones then their zone ending in NUL.
        private static void WriteDateTime(PacketWriter w, VeltaNexDataType type, string text)
        {
            Match m = dateTimeText.Match(text);
            int count = type switch
            {
                VeltaNexDataType.CCI_U_TYPE_DATE => 3,
                VeltaNexDataType.CCI_U_TYPE_TIMESTAMP or VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ or VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ => 6,
                _ => 7,
            };
            for (int i = 1; i <= count; i++)
            {
                short field = Field(m, i);
                // Milliseconds are written as given: ".5" is 500.
                if (i == 7 && m.Groups[7].Success)
                {
                    field = short.Parse(m.Groups[7].Value.PadRight(3, '0'), CultureInfo.InvariantCulture);
                }
                w.WriteRawShort(field);
            }
            if (count == 6 && type != VeltaNexDataType.CCI_U_TYPE_TIMESTAMP || count == 7 && type != VeltaNexDataType.CCI_U_TYPE_DATETIME)
            {
                w.WriteRawBytes(Encoding.ASCII.GetBytes(m.Groups[8].Value.Trim() + "\0"));
            }
        }

        private static short Field(Match m, int group) =>
            m.Success && m.Groups[group].Success ? short.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture) : (short)0;

        public static string Text(object value) => value switch
        {
            string s => s,
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            byte[] b => Encoding.UTF8.GetString(b),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static int ReadBigEndianInt(byte[] data, int offset) => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
    }

    /// <summary>The content of the LOBs the broker handed out, by locator.</summary>
    internal sealed class LobStore
    {
        private readonly Dictionary<string, MemoryStream> contents = new Dictionary<string, MemoryStream>();
        private int next;

        public byte[] Create(VeltaNexDataType type)
        {
            string locator;
            lock (contents)
            {
                locator = "lob:" + (++next).ToString(CultureInfo.InvariantCulture) + ":" + Guid.NewGuid().ToString("N");
                contents[locator] = new MemoryStream();
            }
            return Pack(type, locator);
        }

        /// <summary>The packed handle: LOB type, size, locator length, locator ending in NUL.</summary>
        public byte[] Pack(VeltaNexDataType type, string locator)
        {
            byte[] text = Encoding.ASCII.GetBytes(locator + "\0");
            var w = new PacketWriter((byte)0);
            w.WriteRawInt((int)type);
            w.WriteRawLong(Find(locator).Length);
            w.WriteRawInt(text.Length);
            w.WriteRawBytes(text);
            return w.ToPayload()[1..];
        }

        public static string Locator(byte[] packed)
        {
            int length = WireValues.ReadBigEndianInt(packed, 12);
            return Encoding.ASCII.GetString(packed, 16, length).TrimEnd('\0');
        }

        public int Write(byte[] packed, long offset, byte[] data)
        {
            MemoryStream content = Find(Locator(packed));
            lock (content)
            {
                content.Position = offset;
                content.Write(data, 0, data.Length);
            }
            return data.Length;
        }

        public byte[] Read(byte[] packed, long offset, int length)
        {
            MemoryStream content = Find(Locator(packed));
            lock (content)
            {
                long available = Math.Max(0, content.Length - offset);
                byte[] data = new byte[(int)Math.Min(length, available)];
                Array.Copy(content.GetBuffer(), offset, data, 0, data.Length);
                return data;
            }
        }

        private MemoryStream Find(string locator)
        {
            lock (contents)
            {
                if (!contents.TryGetValue(locator, out MemoryStream content))
                {
                    throw new BrokerException(-1, -10006, "Unknown LOB locator " + locator);
                }
                return content;
            }
        }
    }
}
