/*
 * Builds and reads the CAS wire packets for one server statement: Prepare, PrepareAndExecute and
 * SchemaInfo create a CasStatement, and Execute, ExecuteArray, Fetch, NextResult and
 * GetGeneratedKeys send a request through the connection and decode the reply with PacketReader
 * and the ValueCodec. Every request names the statement's server handle. The connection records
 * which statement owns each handle, and the statement records the connection generation it was
 * made under. Before each request, EnsureUsable checks both, and Close releases the handle.
 * Replies must be read field by field in wire order, so even ignored fields are consumed to keep
 * the reader aligned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using VeltaNex.Data.VeltaNexClient;

namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    /// <summary>CAS wire protocol constants.</summary>
    internal static class CasProtocol
    {
        /// <summary>
        /// The handshake starts with one of these five-character strings; CreateDriverInfo picks
        /// the second one when ssl is true.
        /// </summary>
        public const string MagicString = "CUBRK";
        public const string MagicStringSsl = "CUBRS";

        /// <summary>Client type CLIENT_JDBC.</summary>
        public const byte ClientJdbc = 0x03;

        /// <summary>
        /// CreateDriverInfo ORs the indicator bit with the protocol version in byte 6, and the mask
        /// recovers the version, e.g. 0x49 &amp; 0x3F = 9.
        /// </summary>
        public const byte ProtoIndicator = 0x40;
        public const byte ProtoVersionMask = 0x3F;

        public const int ProtocolV1 = 1;
        public const int ProtocolV2 = 2;
        public const int ProtocolV3 = 3;
        public const int ProtocolV4 = 4;
        public const int ProtocolV5 = 5;
        public const int ProtocolV7 = 7;
        public const int ProtocolV8 = 8;
        public const int ProtocolV9 = 9;
        public const int ProtocolV11 = 11;

        /// <summary>
        /// This version goes into the handshake byte, so the client announces ProtocolV9.
        /// </summary>
        public const int ClientProtocolVersion = ProtocolV9;
        public const int MinServerProtocolVersion = ProtocolV7;

        /// <summary>
        /// Capability bits for handshake byte 7; CreateDriverInfo sends RenewedErrorCode |
        /// SupportHoldableResult = 0xC0 and leaves ReconnectWhenServerDown clear.
        /// </summary>
        public const byte RenewedErrorCode = 0x80;
        public const byte SupportHoldableResult = 0x40;
        public const byte ReconnectWhenServerDown = 0x20;

        /// <summary>
        /// A CAS info block is four bytes: the status byte sits at index 0 and the additional-flag
        /// byte at index 3, and the latter holds the CasInfoFlag bits below.
        /// </summary>
        public const int CasInfoSize = 4;
        public const int CasInfoStatus = 0;
        public const int CasInfoAdditionalFlag = 3;

        public const byte CasInfoStatusInactive = 0;
        public const byte CasInfoStatusActive = 1;

        public const byte CasInfoFlagAutoCommit = 0x01;
        public const byte CasInfoFlagForceOutTran = 0x02;
        public const byte CasInfoFlagNewSessionId = 0x04;

        /// <summary>
        /// Byte offsets inside the eight-byte broker info block.
        /// </summary>
        public const int BrokerInfoSize = 8;
        public const int BrokerInfoDbmsType = 0;
        public const int BrokerInfoStatementPooling = 2;
        public const int BrokerInfoCciPconnect = 3;
        public const int BrokerInfoProtoVersion = 4;
        public const int BrokerInfoFunctionFlag = 5;

        /// <summary>
        /// Fixed field widths in bytes.
        /// </summary>
        public const int SessionIdSize = 20;
        public const int OidSize = 8;
        public const int DbNameSize = 32;
        public const int DbUserSize = 32;
        public const int DbPasswordSize = 32;

        public const int UrlSize = 512;
        /// <summary>
        /// 32 + 32 + 32 + 512 + 20 = 628 bytes.
        /// </summary>
        public const int DbInfoSize = DbNameSize + DbUserSize + DbPasswordSize + UrlSize + SessionIdSize;

        /// <summary>
        /// Negative response codes that mark an error reply.
        /// </summary>
        public const int CasErrorIndicator = -1;
        public const int DbmsErrorIndicator = -2;

        public const byte EndTranCommit = 0x01;
        public const byte EndTranRollback = 0x02;

        public const byte SavepointSet = 0x01;
        public const byte SavepointRollback = 0x02;

        public const byte QueryInfoPlan = 0x01;

        /// <summary>
        /// Per-parameter mode bytes; Execute sends an array of these only for a stored procedure
        /// call.
        /// </summary>
        public const byte ParamModeUnknown = 0x00;
        public const byte ParamModeIn = 0x01;
        public const byte ParamModeOut = 0x02;
        public const byte ParamModeInOut = 0x03;

        /// <summary>
        /// ReadColumnInfo and ReadAttribute split a type indicator byte with these masks. For 0x81,
        /// the 0x80 bit says a second type byte follows, the charset is 0x81 &amp; 0x07 = 1, and
        /// the collection bits are 0. For 0x22, the collection bits are 0x20 and the type is 0x02.
        /// </summary>
        public const byte MaskTypeHas2Bytes = 0x80;
        public const byte MaskCollection = 0x60;
        public const byte MaskTypeFromSingleByte = 0x1F;
        public const byte MaskCharset = 0x07;

        /// <summary>
        /// These equal the values the MaskCollection bits take in a type indicator.
        /// </summary>
        public const byte CollectionSet = 0x20;
        public const byte CollectionMultiset = 0x40;
        public const byte CollectionSequence = 0x60;

        /// <summary>
        /// Builds the 10-byte handshake sent to the broker: the magic string, the
        /// client type, the protocol version and the client's capability flags.
        /// </summary>
        public static byte[] CreateDriverInfo(bool ssl)
        {
            // Bytes 0–4 take the magic string, 5–7 are set below, and bytes 8 and 9 stay zero.
            byte[] driverInfo = new byte[10];
            string magic = ssl ? MagicStringSsl : MagicString;
            for (int i = 0; i < magic.Length; i++)
            {
                driverInfo[i] = (byte)magic[i];
            }
            driverInfo[5] = ClientJdbc;
            // With ClientProtocolVersion 9 this is 0x40 | 9 = 0x49.
            driverInfo[6] = ProtoIndicator | ClientProtocolVersion;
            // 0x80 | 0x40 = 0xC0.
            driverInfo[7] = RenewedErrorCode | SupportHoldableResult;
            return driverInfo;
        }
    }

    /// <summary>A bind value with its statement-level type code.</summary>
    internal struct BindValue
    {
        /// <summary>
        /// Non-collection binds get CCI_U_TYPE_FIRST as their element type.
        /// </summary>
        public BindValue(VeltaNexDataType type, object value)
            : this(type, value, VeltaNexDataType.CCI_U_TYPE_FIRST)
        {
        }

        public BindValue(VeltaNexDataType type, object value, VeltaNexDataType elementType)
        {
            Type = type;
            Value = value;
            ElementType = elementType;
        }

        public VeltaNexDataType Type { get; }

        public object Value { get; }

        /// <summary>The element type of a collection bind.</summary>
        public VeltaNexDataType ElementType { get; }
    }

    /// <summary>
    /// A result tuple: its position carried in the row, one decoded value per column.
    /// </summary>
    internal sealed class ResultRow
    {
        /// <summary>
        /// The values array holds one entry per column of the statement that read it, with
        /// DBNull.Value for SQL NULL.
        /// </summary>
        public ResultRow(int index, VeltaNexOid oid, object[] values)
        {
            Index = index;
            Oid = oid;
            Values = values;
        }

        /// <summary>This row's cursor position as sent by the server.</summary>
        public int Index { get; }

        public VeltaNexOid Oid { get; }

        public object[] Values { get; }
    }

    /// <summary>One result of a prepare/execute result array.</summary>
    internal sealed class ResultInfo
    {
        /// <summary>
        /// The statement type, count and OID of one entry in an execute reply, filled in by
        /// ReadExecuteResult.
        /// </summary>
        public VeltaNexStatementType StatementType { get; set; }

        public int ResultCount { get; set; }

        public VeltaNexOid Oid { get; set; }
    }

    /// <summary>
    /// One page of rows; EndOfData is true only when the server sent the end flag (protocol V5 or
    /// later) or when Fetch turned error -10012 into an empty page.
    /// </summary>
    internal sealed class FetchResult
    {
        public FetchResult(List<ResultRow> rows, bool endOfData)
        {
            Rows = rows;
            EndOfData = endOfData;
        }

        public List<ResultRow> Rows { get; }

        public bool EndOfData { get; }
    }

    /// <summary>
    /// TotalCount is the execute reply's response code. FirstPage is set only when the reply to a
    /// SELECT carried its first rows inline, and otherwise stays null.
    /// </summary>
    internal sealed class ExecuteResult
    {
        public int TotalCount { get; set; }

        public ResultInfo[] Results { get; set; } = Array.Empty<ResultInfo>();

        public FetchResult FirstPage { get; set; }
    }

    /// <summary>
    /// A server statement handle: column metadata plus the execute, fetch and close
    /// functions.
    /// </summary>
    internal sealed class CasStatement
    {
        /// <summary>Tuples fetched at a time by default.</summary>
        public const int DefaultFetchSize = 100;

        /// <summary>
        /// The connection owns the handle map and the generation counter that decide whether this
        /// statement may still use its handle.
        /// </summary>
        private readonly CasConnection connection;
        private readonly ValueCodec codec;

        /// <summary>
        /// Instances come only from the static factory methods and GetGeneratedKeys. The
        /// constructor captures the connection's current generation, so a later re-login makes
        /// IsValid false and EnsureUsable throw.
        /// </summary>
        private CasStatement(CasConnection connection, ValueCodec codec)
        {
            this.connection = connection;
            this.codec = codec;
            this.Generation = connection.Generation;
            this.Columns = Array.Empty<ColumnMetaData>();
        }

        public CasConnection Connection => connection;

        public ValueCodec Codec => codec;

        public string Sql { get; private set; }

        public byte PrepareFlag { get; private set; }

        public int Handle { get; private set; }

        /// <summary>
        /// The connection generation at construction time; it is compared with
        /// connection.Generation before every use.
        /// </summary>
        public int Generation { get; private set; }

        public int ResultCacheLifetime { get; private set; }

        public VeltaNexStatementType FirstStatementType { get; private set; }

        public VeltaNexStatementType StatementType { get; private set; }

        public int ParameterCount { get; private set; }

        public bool IsUpdatable { get; private set; }

        public ColumnMetaData[] Columns { get; private set; }

        /// <summary>
        /// True when this instance holds the result of generated keys or schema
        /// information.
        /// </summary>
        public bool IsMetaResult { get; private set; }

        /// <summary>
        /// Set by Close, and set at once on the generated-keys result built by GetGeneratedKeys.
        /// </summary>
        public bool IsClosed { get; private set; }

        /// <summary>
        /// False once the statement is closed, the connection has shut or re-logged-in
        /// since this statement was prepared, or its handle went to another statement.
        /// </summary>
        public bool IsValid => !IsClosed && connection.IsOpen && Generation == connection.Generation
            && connection.OwnsHandle(Handle, this);

        /// <summary>Prepares the statement on the server.</summary>
        public static CasStatement Prepare(CasConnection connection, ValueCodec codec, string sql, byte flag, bool autoCommit)
        {
            // Request layout: the SQL text with a terminator, the prepare flag, then the
            // auto-commit byte. A read timeout of 0 is passed for the reply.
            var writer = new PacketWriter(CasFunctionCode.Prepare);
            writer.AddSqlWithNull(sql, connection.Encoding);
            writer.AddByte(flag);
            writer.AddByte((byte)(autoCommit ? 1 : 0));
            // On success, the response code is the new server handle, and ReadPrepareInfo stores
            // it.
            CasResponse response = connection.SendReceive(writer, 0);

            var statement = new CasStatement(connection, codec);
            statement.Sql = sql;
            statement.PrepareFlag = flag;
            // If SendReceive throws, nothing has been claimed yet, so no handle needs releasing.
            statement.ReadPrepareInfo(response.ResponseCode, response.Reader);
            return statement;
        }

        /// <summary>
        /// Reads the prepare reply in wire order: cache lifetime, statement type, parameter count,
        /// updatable flag, then the full metadata of each column.
        /// </summary>
        private void ReadPrepareInfo(int handle, PacketReader reader)
        {
            this.Handle = handle;
            // Claiming registers this statement as the handle's owner; OwnsHandle checks the claim
            // from then on, and Close releases it.
            connection.ClaimHandle(handle, this);
            ResultCacheLifetime = reader.ReadInt();
            FirstStatementType = (VeltaNexStatementType)reader.ReadByte();
            StatementType = FirstStatementType;
            ParameterCount = reader.ReadInt();
            IsUpdatable = reader.ReadByte() == 1;
            int columnCount = reader.ReadInt();
            // Reads full metadata, so the extra per-column fields are read too.
            Columns = ReadColumnInfo(reader, columnCount, true);
            // Stored procedure calls always end up with ParameterCount + 1 metadata entries.
            AdjustCallColumns();
        }

        /// <summary>
        /// Gives a stored procedure call one metadata entry for the return value and
        /// one per parameter when the server reported a different number; the added
        /// entries are named "return" and "p1", "p2", ...
        /// </summary>
        private void AdjustCallColumns()
        {
            if (FirstStatementType != VeltaNexStatementType.VELTANEX_STMT_CALL_SP)
            {
                return;
            }
            // Example: with ParameterCount 2 the call needs 3 entries. If the server reported 1
            // column, entry 0 is kept and entries 1 and 2 are new columns named "p1" and "p2". If
            // the server reported more than 3, the copy loop keeps only the first 3.
            int expected = ParameterCount + 1;
            if (Columns.Length == expected)
            {
                return;
            }
            var adjusted = new ColumnMetaData[expected];
            for (int i = 0; i < expected; i++)
            {
                adjusted[i] = i < Columns.Length ? Columns[i] : new ColumnMetaData
                {
                    Name = i == 0 ? "return" : ("p" + i),
                };
            }
            Columns = adjusted;
        }

        /// <summary>
        /// Reads count column descriptions. Each one is a type indicator (one or two bytes), scale,
        /// precision and name. When full is true, eight flag bytes, the real name, the table and
        /// the default value follow. Prepare and result-set metadata are read full; generated keys
        /// and schema info are not.
        /// </summary>
        internal ColumnMetaData[] ReadColumnInfo(PacketReader reader, int count, bool full)
        {
            // A negative count from the server yields an empty array instead of an exception.
            if (count < 0)
            {
                count = 0;
            }
            var result = new ColumnMetaData[count];
            Encoding statementEncoding = connection.Encoding;
            for (int i = 0; i < count; i++)
            {
                var column = new ColumnMetaData();
                byte typeIndicator = reader.ReadByte();
                int collection;
                int type;
                // With the 0x80 bit set, the low three bits give the charset and the next byte is
                // the type. Otherwise the type comes from the low five bits of the same byte.
                // Example: indicator 0x85 followed by 0x02 gives charset 5, no collection, and
                // type 2.
                if ((typeIndicator & CasProtocol.MaskTypeHas2Bytes) != 0)
                {
                    column.CharsetId = typeIndicator & CasProtocol.MaskCharset;
                    // Only two-byte indicators set CharsetId and Charset; single-byte ones leave
                    // the ColumnMetaData defaults.
                    column.Charset = codec.EncodingForCharset(column.CharsetId);
                    collection = typeIndicator & CasProtocol.MaskCollection;
                    type = reader.ReadByte();
                }
                else
                {
                    collection = typeIndicator & CasProtocol.MaskCollection;
                    type = typeIndicator & CasProtocol.MaskTypeFromSingleByte;
                }
                // ConfirmType merges the raw type with the collection bits into the column's data
                // type.
                column.Type = ValueCodec.ConfirmType(type, collection);
                if (collection != 0)
                {
                    // For a collection column, the raw type byte describes the elements and is
                    // kept as ElementType.
                    column.ElementType = (VeltaNexDataType)type;
                }
                column.Scale = reader.ReadShort();
                column.Precision = reader.ReadInt();
                column.Name = reader.ReadSizedString(statementEncoding);
                if (full)
                {
                    column.RealName = reader.ReadSizedString(statementEncoding);
                    column.Table = reader.ReadSizedString(statementEncoding);
                    // A zero byte here sets IsNullable.
                    column.IsNullable = reader.ReadByte() == 0;
                    column.DefaultValue = reader.ReadSizedString(statementEncoding);
                    column.IsAutoIncrement = reader.ReadByte() == 1;
                    column.IsUniqueKey = reader.ReadByte() == 1;
                    column.IsPrimaryKey = reader.ReadByte() == 1;
                    column.IsReverseIndex = reader.ReadByte() == 1;
                    column.IsReverseUnique = reader.ReadByte() == 1;
                    column.IsForeignKey = reader.ReadByte() == 1;
                    column.IsShared = reader.ReadByte() == 1;
                }
                result[i] = column;
            }
            return result;
        }

        /// <summary>
        /// Sends one execution of the prepared handle with the given bind values. Every input goes
        /// through a fixed sequence: handle, option flags, max field size, max rows, parameter
        /// modes, SELECT marker, auto-commit byte, a constant 1, cache time, timeout, and then each
        /// bind.
        /// </summary>
        public ExecuteResult Execute(IList<BindValue> binds, byte[] paramModes, int maxRow, int queryTimeoutMs, bool autoCommit, bool holdable, bool generatedKeys)
        {
            EnsureUsable();
            // Every execution asks for all results. The holdable bit is added only when the
            // connection reports support for it, and the generated-keys bit only when asked.
            byte flag = (byte)CCIExecutionOption.CCI_EXEC_QUERY_ALL;
            if (holdable && connection.SupportsHoldableResult)
            {
                flag |= (byte)CCIExecutionOption.CCI_EXEC_HOLDABLE;
            }
            if (generatedKeys)
            {
                flag |= (byte)CCIExecutionOption.CCI_EXEC_GET_GENERATED_KEYS;
            }
            var writer = new PacketWriter(CasFunctionCode.Execute);
            writer.AddInt(Handle);
            writer.AddByte(flag);
            writer.AddInt(0); // max field size
            // Negative maxRow and queryTimeoutMs values are sent as 0.
            writer.AddInt(Math.Max(0, maxRow));
            // Parameter modes are sent only for a stored procedure call with a non-empty mode
            // array; otherwise a null marker takes their place.
            if (FirstStatementType == VeltaNexStatementType.VELTANEX_STMT_CALL_SP && paramModes != null && paramModes.Length > 0)
            {
                writer.AddBytes(paramModes);
            }
            else
            {
                writer.AddNull();
            }
            // 1 only when the prepared statement is a SELECT.
            writer.AddByte((byte)(FirstStatementType == VeltaNexStatementType.VELTANEX_STMT_SELECT ? 1 : 0));
            // The auto-commit byte is 0 whenever generated keys are requested, even if autoCommit
            // is true.
            writer.AddByte((byte)((autoCommit && !generatedKeys) ? 1 : 0));
            writer.AddByte(1);
            writer.AddCacheTime();
            writer.AddInt(Math.Max(0, queryTimeoutMs));
            // A null binds list sends no bind values. Each bind is a wire type byte followed by
            // its value, and a null or DBNull value is sent as type 0 plus a null marker.
            if (binds != null)
            {
                foreach (BindValue bind in binds)
                {
                    if (bind.Value == null || bind.Value is DBNull)
                    {
                        writer.AddByte(0);
                        writer.AddNull();
                    }
                    else
                    {
                        writer.AddByte((byte)ValueCodec.WireType(bind.Type));
                        codec.WriteValue(writer, bind.Type, bind.Value, bind.ElementType);
                    }
                }
            }
            // The reply may also hold the first page of a SELECT, so ReadExecuteResult decodes it
            // from the same reader.
            CasResponse response = connection.SendReceive(writer, connection.ComputeReadTimeout(queryTimeoutMs));
            return ReadExecuteResult(response.ResponseCode, response.Reader);
        }

        /// <summary>
        /// Decodes an execute reply: the per-result array, optional result-set metadata, an
        /// optional shard id, and for a SELECT the first page of rows. The optional parts are read
        /// only when the protocol version allows them and enough bytes remain.
        /// </summary>
        internal ExecuteResult ReadExecuteResult(int responseCode, PacketReader reader)
        {
            // The reply's response code is kept as TotalCount.
            var result = new ExecuteResult { TotalCount = responseCode };

            // Fields the driver ignores are still read so later fields start at the right offset.
            reader.ReadByte(); // Cache Reusable
            int resultCount = reader.ReadInt();
            // A negative result count gives an empty array.
            result.Results = new ResultInfo[Math.Max(0, resultCount)];
            for (int i = 0; i < result.Results.Length; i++)
            {
                var info = new ResultInfo();
                info.StatementType = (VeltaNexStatementType)reader.ReadByte();
                info.ResultCount = reader.ReadInt();
                info.Oid = VeltaNexOid.FromBytesOrNull(reader.ReadBytes(CasProtocol.OidSize));
                reader.ReadInt(); // CacheTime seconds
                reader.ReadInt(); // CacheTime microseconds
                result.Results[i] = info;
            }
            if (result.Results.Length > 0)
            {
                // The type of the first result overrides the statement type from prepare, and
                // ReadRow later uses it to decide whether values are typed.
                StatementType = result.Results[0].StatementType;
            }

            // Protocol V2 and later may send fresh column metadata. When they do, it replaces
            // Columns and is adjusted again for stored procedure calls.
            if (connection.ProtocolVersion >= CasProtocol.ProtocolV2 && reader.Remaining > 0)
            {
                // Included result set metadata flag.
                if (reader.ReadByte() == 1)
                {
                    reader.ReadInt(); // result set index
                    StatementType = (VeltaNexStatementType)reader.ReadByte();
                    reader.ReadInt(); // id
                    IsUpdatable = reader.ReadByte() == 1;
                    int columnCount = reader.ReadInt();
                    Columns = ReadColumnInfo(reader, columnCount, true);
                    AdjustCallColumns();
                }
            }
            if (connection.ProtocolVersion >= CasProtocol.ProtocolV5 && reader.Remaining >= 4)
            {
                reader.ReadInt(); // shard id
            }

            // The first page is inline only for a SELECT with at least 8 bytes left, enough for
            // the fetch code and the row count.
            if (StatementType == VeltaNexStatementType.VELTANEX_STMT_SELECT && reader.Remaining >= 8)
            {
                reader.ReadInt(); // fetch code
                result.FirstPage = ReadFetchData(reader, true);
            }
            return result;
        }

        /// <summary>A combined prepare+execute; returns the prepared statement.</summary>
        public static CasStatement PrepareAndExecute(CasConnection connection, ValueCodec codec, string sql, byte prepareFlag, int maxRow, int queryTimeoutMs, bool autoCommit, bool holdable, bool generatedKeys, out ExecuteResult result)
        {
            // Prepares and executes in one round trip. The request layout differs from Execute:
            // the auto-commit byte comes before the option flags, and parameter modes are always
            // null.
            byte flag = (byte)CCIExecutionOption.CCI_EXEC_QUERY_ALL;
            if (holdable && connection.SupportsHoldableResult)
            {
                flag |= (byte)CCIExecutionOption.CCI_EXEC_HOLDABLE;
            }
            if (generatedKeys)
            {
                flag |= (byte)CCIExecutionOption.CCI_EXEC_GET_GENERATED_KEYS;
            }
            var writer = new PacketWriter(connection.ProtocolVersion == CasProtocol.ProtocolV2
                ? CasFunctionCode.CursorClose : CasFunctionCode.PrepareAndExecute);
            writer.AddInt(3);
            writer.AddSqlWithNull(sql, connection.Encoding);
            writer.AddByte(prepareFlag);
            // As in Execute, auto-commit is sent as 0 when generated keys are requested.
            writer.AddByte((byte)((autoCommit && !generatedKeys) ? 1 : 0));
            writer.AddByte(flag);
            writer.AddInt(0); // max field size
            writer.AddInt(Math.Max(0, maxRow));
            writer.AddNull(); // parameter modes
            writer.AddCacheTime();
            writer.AddInt(Math.Max(0, queryTimeoutMs));
            CasResponse response = connection.SendReceive(writer, connection.ComputeReadTimeout(queryTimeoutMs));

            var statement = new CasStatement(connection, codec);
            statement.Sql = sql;
            statement.PrepareFlag = prepareFlag;
            // The first part of the reply is read exactly like a Prepare reply and claims the
            // handle.
            statement.ReadPrepareInfo(response.ResponseCode, response.Reader);

            // The second part of the reply is the execute result, sent under the
            // handle just prepared.
            PacketReader reader = response.Reader;
            // A negative execute code means the execution failed after the prepare succeeded.
            int executeCode = reader.ReadInt();
            if (executeCode < 0)
            {
                // The handle was claimed above, so it is released before the error is thrown.
                VeltaNexException error = connection.ReadError(executeCode, reader);
                // Close takes the same autoCommit and holdable values, so on an auto-commit,
                // non-holdable, non-pooling connection it releases the handle locally without
                // sending a close request.
                statement.Close(autoCommit, holdable);
                throw error;
            }
            result = statement.ReadExecuteResult(executeCode, reader);
            return statement;
        }

        /// <summary>
        /// Runs the prepared statement once per row in a single request. Each row's binds are
        /// written back to back, in the same format as Execute, with no separator between rows.
        /// </summary>
        public VeltaNexBatchResult ExecuteArray(IList<IList<BindValue>> rows, int queryTimeoutMs, bool autoCommit)
        {
            EnsureUsable();
            var writer = new PacketWriter(CasFunctionCode.ExecuteArray);
            writer.AddInt(Handle);
            // Only protocol V4 and later carry a timeout field in this request.
            if (connection.ProtocolVersion >= CasProtocol.ProtocolV4)
            {
                writer.AddInt(Math.Max(0, queryTimeoutMs));
            }
            writer.AddByte((byte)(autoCommit ? 1 : 0));
            foreach (IList<BindValue> row in rows)
            {
                foreach (BindValue bind in row)
                {
                    if (bind.Value == null || bind.Value is DBNull)
                    {
                        writer.AddByte(0);
                        writer.AddNull();
                    }
                    else
                    {
                        writer.AddByte((byte)ValueCodec.WireType(bind.Type));
                        codec.WriteValue(writer, bind.Type, bind.Value, bind.ElementType);
                    }
                }
            }
            CasResponse response = connection.SendReceive(writer, connection.ComputeReadTimeout(queryTimeoutMs));
            // The connection decodes the per-row results, and each entry is then tagged with the
            // prepared statement's type.
            VeltaNexBatchResult result = connection.ReadBatchResult(response.Reader, false);
            for (int i = 0; i < result.Length; i++)
            {
                result.SetStatementType(i, (int)FirstStatementType);
            }
            return result;
        }

        /// <summary>
        /// Requests up to fetchSize rows starting at cursorPosition (0 or less sends
        /// DefaultFetchSize = 100) from result set 0 and shard 0.
        /// </summary>
        public FetchResult Fetch(int cursorPosition, int fetchSize)
        {
            EnsureUsable();
            var writer = new PacketWriter(CasFunctionCode.Fetch);
            writer.AddInt(Handle);
            writer.AddInt(cursorPosition);
            writer.AddInt(fetchSize > 0 ? fetchSize : DefaultFetchSize);
            writer.AddByte(0); // result set index
            writer.AddInt(0); // shard id
            try
            {
                CasResponse response = connection.SendReceive(writer, 0);
                return ReadFetchData(response.Reader, true);
            }
            catch (VeltaNexException ex) when (ex.ErrorCode == -10012)
            {
                // Error -10012 is treated as no more rows: an empty page with EndOfData true comes
                // back instead of an exception.
                return new FetchResult(new List<ResultRow>(), true);
            }
        }

        /// <summary>
        /// Reads a row count (negative treated as 0), then that many rows, then an end-of-data byte
        /// if withEndFlag is set, the protocol is V5 or later, and a byte remains.
        /// </summary>
        internal FetchResult ReadFetchData(PacketReader reader, bool withEndFlag)
        {
            int count = reader.ReadInt();
            if (count < 0)
            {
                count = 0;
            }
            var result = new List<ResultRow>(count);
            for (int i = 0; i < count; i++)
            {
                result.Add(ReadRow(reader));
            }
            bool endOfData = false;
            if (withEndFlag && connection.ProtocolVersion >= CasProtocol.ProtocolV5 && reader.Remaining >= 1)
            {
                endOfData = reader.ReadByte() == 1;
            }
            return new FetchResult(result, endOfData);
        }

        /// <summary>
        /// A row is its cursor position, an eight-byte OID, then one attribute per entry in
        /// Columns, so Columns must match the result being read.
        /// </summary>
        private ResultRow ReadRow(PacketReader reader)
        {
            int index = reader.ReadInt(); // cursor position
            // An all-zero OID is skipped and yields a null Oid.
            VeltaNexOid oid = reader.IsZero(CasProtocol.OidSize) ? SkipOid(reader) : VeltaNexOid.FromBytesOrNull(reader.ReadBytes(CasProtocol.OidSize));
            var row = new object[Columns.Length];
            // For these statement types, each value carries its own type byte ahead of the data.
            bool typed = StatementType == VeltaNexStatementType.VELTANEX_STMT_CALL
                         || StatementType == VeltaNexStatementType.VELTANEX_STMT_EVALUATE
                         || StatementType == VeltaNexStatementType.VELTANEX_STMT_CALL_SP;
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = ReadAttribute(reader, Columns[i], typed);
            }
            return new ResultRow(index, oid, row);
        }

        /// <summary>Skips an all-zero OID.</summary>
        private static VeltaNexOid SkipOid(PacketReader reader)
        {
            // The OID bytes are still consumed so the next field lines up.
            reader.Skip(CasProtocol.OidSize);
            return null;
        }

        /// <summary>
        /// Each attribute starts with a size; a negative size means SQL NULL. For typed rows, or
        /// for columns whose type is CCI_U_TYPE_NULL, the size includes the leading type bytes, and
        /// they are subtracted before the value is decoded.
        /// </summary>
        private object ReadAttribute(PacketReader reader, ColumnMetaData column, bool typed)
        {
            int size = reader.ReadInt();
            if (size < 0)
            {
                return DBNull.Value;
            }
            VeltaNexDataType type = column.Type;
            Encoding encoding = column.Charset;
            // For typed rows a zero size also means NULL, since not even the type byte is present.
            if (typed || type == VeltaNexDataType.CCI_U_TYPE_NULL)
            {
                if (size == 0)
                {
                    return DBNull.Value;
                }
                byte typeByte = reader.ReadByte();
                // Example: a typed value with size 5 and a single type byte leaves 4 bytes for the
                // value, or 3 if a second type byte follows.
                size--;
                // Values of this kind are decoded by the codec straight from the first byte,
                // without the type-byte handling below.
                if (ValueCodec.IsUnprefixedJson(typeByte))
                {
                    return codec.ReadUnprefixedJson(typeByte, reader, size);
                }
                if ((typeByte & CasProtocol.MaskTypeHas2Bytes) != 0)
                {
                    byte typeByte2 = reader.ReadByte();
                    size--;
                    VeltaNexDataType attrType = ValueCodec.ConfirmType(typeByte2, typeByte & CasProtocol.MaskCollection);
                    // If the two-byte type resolves to CCI_U_TYPE_NULL, the column's own type and
                    // charset are kept.
                    if (attrType != VeltaNexDataType.CCI_U_TYPE_NULL)
                    {
                        type = attrType;
                        encoding = codec.EncodingForCharset(typeByte & CasProtocol.MaskCharset);
                    }
                }
                else if (typeByte != 0)
                {
                    // A nonzero single type byte replaces the column type; a zero byte keeps the
                    // column type.
                    type = (VeltaNexDataType)typeByte;
                }
            }
            // The codec reads exactly size bytes, so the reader stays aligned for the next
            // attribute.
            return codec.ReadValue(reader, type, size, encoding, column.Precision);
        }

        /// <summary>
        /// Moves to the next result of a multi-result execution and replaces the statement type,
        /// updatable flag and columns with those of that result.
        /// </summary>
        public bool NextResult(out int totalCount)
        {
            totalCount = 0;
            EnsureUsable();
            var writer = new PacketWriter(CasFunctionCode.NextResult);
            writer.AddInt(Handle);
            writer.AddInt(0); // result set index
            try
            {
                PacketReader reader = connection.SendReceive(writer, 0).Reader;
                totalCount = reader.ReadInt();
                StatementType = (VeltaNexStatementType)reader.ReadByte();
                IsUpdatable = reader.ReadByte() == 1;
                int columnCount = reader.ReadInt();
                Columns = ReadColumnInfo(reader, columnCount, true);
                return true;
            }
            catch (VeltaNexException ex) when (ex.ErrorCode == -10022 || ex.ErrorCode == -10012)
            {
                // Error codes -10022 and -10012 mean there is no further result: false comes back
                // and totalCount stays 0.
                return false;
            }
        }

        /// <summary>The metadata result holding the generated keys of the latest execution.</summary>
        public CasStatement GetGeneratedKeys(out FetchResult rows, out int totalCount)
        {
            // The reply carries the key columns and every key row in one message, so the returned
            // object never fetches.
            EnsureUsable();
            var writer = new PacketWriter(CasFunctionCode.GetGeneratedKeys);
            writer.AddInt(Handle);
            PacketReader reader = connection.SendReceive(writer, 0).Reader;

            var meta = new CasStatement(connection, codec);
            meta.Sql = Sql;
            // The handle is the parent's and is not claimed for this object. Because it is also
            // marked closed, EnsureUsable throws on it and Close returns at once, which leaves the
            // parent's handle untouched.
            meta.Handle = Handle;
            meta.IsMetaResult = true;
            meta.StatementType = (VeltaNexStatementType)reader.ReadByte();
            meta.FirstStatementType = meta.StatementType;
            totalCount = reader.ReadInt();
            meta.IsUpdatable = reader.ReadByte() == 1;
            int columnCount = reader.ReadInt();
            // The generated-keys reply carries only the short column metadata.
            meta.Columns = meta.ReadColumnInfo(reader, columnCount, false);
            // The type is forced to SELECT after the reply's own type byte is read, so
            // ReadFetchData decodes the rows untyped.
            meta.StatementType = VeltaNexStatementType.VELTANEX_STMT_SELECT;
            // This reply has no end-of-data byte.
            rows = meta.ReadFetchData(reader, false);
            meta.IsClosed = true;
            return meta;
        }

        /// <summary>
        /// Opens a schema query. The reply's response code becomes a new handle that is claimed
        /// like a prepared one, so the returned statement must be closed to release it.
        /// </summary>
        public static CasStatement SchemaInfo(CasConnection connection, ValueCodec codec, VeltaNexSchemaType type, string arg1, string arg2, VeltaNexSchemaPatternMatch flag, out int totalCount)
        {
            var writer = new PacketWriter(CasFunctionCode.SchemaInfo);
            writer.AddInt((int)type);
            // A null argument is sent as a null marker, and any other value as a null-terminated
            // string in the connection encoding.
            if (arg1 == null)
            {
                writer.AddNull();
            }
            else
            {
                writer.AddStringWithNull(arg1, connection.Encoding);
            }
            if (arg2 == null)
            {
                writer.AddNull();
            }
            else
            {
                writer.AddStringWithNull(arg2, connection.Encoding);
            }
            writer.AddByte((byte)flag);
            // Protocol V5 and later expect a shard id here.
            if (connection.ProtocolVersion >= CasProtocol.ProtocolV5)
            {
                writer.AddInt(0); // shard id
            }
            CasResponse response = connection.SendReceive(writer, 0);

            var meta = new CasStatement(connection, codec);
            meta.Handle = response.ResponseCode;
            connection.ClaimHandle(meta.Handle, meta);
            meta.IsMetaResult = true;
            meta.StatementType = VeltaNexStatementType.VELTANEX_STMT_SELECT;
            meta.FirstStatementType = meta.StatementType;
            totalCount = response.Reader.ReadInt();
            int columnCount = response.Reader.ReadInt();
            // Schema results describe their columns in the short form.
            meta.Columns = meta.ReadColumnInfo(response.Reader, columnCount, false);
            return meta;
        }

        /// <summary>Closes the server cursor, keeping the handle.</summary>
        public void CloseCursor()
        {
            // No request is sent when the handle is no longer this statement's.
            if (!IsValid)
            {
                return;
            }
            var writer = new PacketWriter(connection.ProtocolVersion == CasProtocol.ProtocolV2
                ? CasFunctionCode.PrepareAndExecute : CasFunctionCode.CursorClose);
            writer.AddInt(Handle);
            try
            {
                // Server-side errors are ignored here, while communication errors still propagate
                // to the caller.
                connection.SendReceive(writer, 0);
            }
            catch (VeltaNexException ex) when (!ex.IsCommunicationError)
            {
            }
        }

        /// <summary>
        /// Releases the server handle; the close request is sent unless the statement
        /// ran auto-committed, not holdable, on a broker without statement pooling.
        /// </summary>
        public void Close(bool autoCommit, bool holdable)
        {
            // Close can be called any number of times; only the first call does anything.
            if (IsClosed)
            {
                return;
            }
            // The statement is marked closed before the early returns below, so it counts as
            // closed even when no request goes out.
            IsClosed = true;
            if (!connection.IsOpen || Generation != connection.Generation)
            {
                return; // the server has already freed the handle
            }
            if (!connection.OwnsHandle(Handle, this))
            {
                return; // freed by an end-of-transaction or a rollback
            }
            // The handle leaves the connection's map before the request is sent, so it is released
            // locally even when the request is skipped or fails.
            connection.ReleaseHandle(Handle, this);
            // Example: with autoCommit true, no statement pooling and holdable false, nothing is
            // sent; if any one of those differs, the close request goes out.
            if (!autoCommit || connection.StatementPooling || holdable)
            {
                var writer = new PacketWriter(CasFunctionCode.CloseReqHandle);
                writer.AddInt(Handle);
                writer.AddByte((byte)(autoCommit ? 1 : 0));
                try
                {
                    connection.SendReceive(writer, 0);
                }
                catch (VeltaNexException ex) when (!ex.IsCommunicationError)
                {
                }
            }
        }

        /// <summary>
        /// The checks run in this order, and the first one that fails decides the error: a closed
        /// statement gives ER_IS_CLOSED, a shut or re-logged-in connection gives CAS_ER_SRV_HANDLE,
        /// and a handle now owned by another statement gives CAS_ER_SRV_HANDLE with an explanatory
        /// message.
        /// </summary>
        private void EnsureUsable()
        {
            if (IsClosed)
            {
                throw new VeltaNexException(VeltaNexErrorCode.ER_IS_CLOSED);
            }
            if (!connection.IsOpen || Generation != connection.Generation)
            {
                throw new VeltaNexException(VeltaNexErrorCode.CAS_ER_SRV_HANDLE);
            }
            if (!connection.OwnsHandle(Handle, this))
            {
                throw new VeltaNexException((int)VeltaNexErrorCode.CAS_ER_SRV_HANDLE, @"The statement's server handle was freed (end of its transaction or a rollback) and now belongs to another statement.");
            }
        }
    }
}
