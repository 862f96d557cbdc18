// Stand-in for the VeltaNex broker, for tests and the example only: it is not the real broker.
// One client session: the login, then the driver's requests, each answered from SQLite.
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using VeltaNex.Data.VeltaNexClient;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNexBroker
{
    internal sealed class Session : IDisposable
    {
        private const int FirstPageSize = 100;
        private const int SqliteInterrupt = 9;
        private static readonly Regex insertTarget = new Regex(
            @"^\s*(?:INSERT|REPLACE)\s+(?:OR\s+\w+\s+)?INTO\s+(""(?:[^""]|"""")+""|\[[^\]]+\]|`[^`]+`|[\w$#]+)", RegexOptions.IgnoreCase);
        private static readonly Regex callText = new Regex(
            @"^\s*(\?\s*=\s*)?CALL\s+([\w$#.]+)\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex typeSize = new Regex(@"\((\d+)(?:\s*,\s*(\d+))?\)");

        private readonly Broker broker;
        private readonly Stream stream;
        private readonly Encoding encoding;
        private readonly WireValues values;
        private readonly Dictionary<int, Handle> handles = new Dictionary<int, Handle>();
        // The database parameters, by VeltaNexDatabaseParameter code.
        private readonly Dictionary<int, int> parameters = new Dictionary<int, int> { { 1, 4 }, { 2, -1 }, { 3, 1048576 }, { 4, 1 }, { 5, 0 } };
        private SqliteConnection db;
        private SqliteTransaction tx;
        private int nextHandle;

        public Session(Broker broker, Stream stream)
        {
            this.broker = broker;
            this.stream = stream;
            encoding = broker.Encoding;
            values = new WireValues(encoding, broker.Lobs);
            ProcessId = broker.NewProcessId();
        }

        public int ProcessId { get; }

        /// <summary>1 while a transaction is open, else 0.</summary>
        public int Status => tx != null ? 1 : 0;

        private sealed class Column
        {
            public string Name;
            public string RealName;
            public string Table;
            public string Default;
            public VeltaNexDataType Type;
            public bool NotNull;
            public bool Key;
            public bool AutoIncrement;
            public bool Unique;
            public short Scale;
            public int Precision;
        }

        private sealed class Result
        {
            public VeltaNexStatementType Type;
            public int Count;
            public long LastRowId;
            public List<Column> Columns = new List<Column>();
            public List<(VeltaNexOid Oid, object[] Values)> Rows = new List<(VeltaNexOid, object[])>();
        }

        private sealed class Handle
        {
            public int Id;
            public List<SqlStatement> Statements = new List<SqlStatement>();
            public VeltaNexStatementType Type;
            public int ParamCount;
            public byte PrepareFlag;
            public List<Column> Columns = new List<Column>();
            public List<Result> Results = new List<Result>();
            public int Current;
            public bool Holdable;
            public bool CursorClosed;
            public Result Keys;
        }

        // ----- the connection -----

        public void Run()
        {
            try
            {
                byte[] info = ReadFully(stream, CasProtocol.DbInfoSize);
                string database = CString(info, 0, CasProtocol.DbNameSize);
                string user = CString(info, 32, CasProtocol.DbUserSize);
                string password = CString(info, 64, CasProtocol.DbPasswordSize);
                var answer = new PacketWriter((byte)0);
                if (!database.Equals(broker.Options.Database, StringComparison.OrdinalIgnoreCase))
                {
                    WriteError(answer, CasProtocol.CasErrorIndicator, -10010, "The database " + database + " does not exist on this broker.");
                    Send(answer);
                    return;
                }
                if (!user.Equals(broker.Options.User, StringComparison.OrdinalIgnoreCase) || password != broker.Options.Password)
                {
                    WriteError(answer, CasProtocol.CasErrorIndicator, -1018, "Incorrect or missing password for user " + user + ".");
                    Send(answer);
                    return;
                }
                db = broker.OpenDatabase();
                broker.Register(this);
                answer.WriteRawInt(ProcessId);
                answer.WriteRawBytes(new byte[] { 1, 0, 0, 0, CasProtocol.ProtoIndicator | CasProtocol.ProtocolV9,
                    CasProtocol.RenewedErrorCode | CasProtocol.SupportHoldableResult, 0, 0 });
                answer.WriteRawInt(1);
                answer.WriteRawBytes(RandomNumberGenerator.GetBytes(CasProtocol.SessionIdSize));
                Send(answer);
                while (true)
                {
                    byte[] header = ReadFully(stream, 8);
                    int length = BinaryPrimitives.ReadInt32BigEndian(header);
                    byte[] body = ReadFully(stream, length);
                    var response = new PacketWriter((byte)0);
                    bool close = false;
                    try
                    {
                        close = Answer((CasFunctionCode)body[0], new PacketReader(body, 1, length - 1), response);
                    }
                    catch (BrokerException e)
                    {
                        response = new PacketWriter((byte)0);
                        WriteError(response, e.Indicator, e.Code, e.Message);
                    }
                    catch (SqliteException e)
                    {
                        response = new PacketWriter((byte)0);
                        // A query stopped by sqlite3_interrupt, whether by a cancel request or by
                        // the query timer, is answered with DBMS code -4. Any other SQLite failure
                        // is answered with its SQLite result code negated; for example, a
                        // constraint failure (code 19) is answered as -19.
                        WriteError(response, CasProtocol.DbmsErrorIndicator, e.SqliteErrorCode == SqliteInterrupt ? -4 : -e.SqliteErrorCode, e.Message);
                    }
                    catch (Exception e) when (e is not IOException)
                    {
                        response = new PacketWriter((byte)0);
                        WriteError(response, CasProtocol.CasErrorIndicator, -10001, e.Message);
                    }
                    Send(response);
                    if (close)
                    {
                        return;
                    }
                }
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>Interrupts the running query (cancel or query timeout).</summary>
        public int Interrupt()
        {
            try
            {
                SQLitePCL.raw.sqlite3_interrupt(db.Handle);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public void Dispose()
        {
            broker.Unregister(this);
            stream.Dispose();
            try
            {
                tx?.Dispose();
                db?.Dispose();
            }
            catch (Exception)
            {
                // The connection is going away anyway.
            }
            tx = null;
        }

        private void Send(PacketWriter answer)
        {
            byte[] payload = answer.ToPayload();
            byte[] frame = new byte[8 + payload.Length - 1];
            BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length - 1);
            frame[4] = (byte)(tx != null ? 1 : 0);
            Buffer.BlockCopy(payload, 1, frame, 8, payload.Length - 1);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        private void WriteError(PacketWriter w, int indicator, int code, string message)
        {
            w.WriteRawInt(indicator);
            w.WriteRawInt(code);
            w.WriteRawBytes(encoding.GetBytes(message + "\0"));
        }

        // ----- requests -----

        private bool Answer(CasFunctionCode function, PacketReader r, PacketWriter w)
        {
            switch (function)
            {
                case CasFunctionCode.EndTran:
                    EndTransaction(ArgByte(r) == CasProtocol.EndTranCommit);
                    w.WriteRawInt(0);
                    return false;
                case CasFunctionCode.Prepare:
                {
                    Handle h = NewHandle(ArgString(r), ArgByte(r));
                    if (h.Type == VeltaNexStatementType.VELTANEX_STMT_SELECT)
                    {
                        h.Columns = Describe(h.Statements[0]);
                    }
                    else if (h.Type != VeltaNexStatementType.VELTANEX_STMT_CALL_SP)
                    {
                        using (SqliteCommand check = Command(h.Statements[0].Numbered, new List<object>()))
                        {
                            check.Prepare();
                        }
                    }
                    WritePrepareInfo(w, h);
                    return false;
                }
                case CasFunctionCode.Execute:
                {
                    Handle h = Find(ArgInt(r));
                    byte flag = ArgByte(r);
                    ArgInt(r);
                    int maxRow = ArgInt(r);
                    byte[] modes = ArgBytes(r);
                    ArgByte(r);
                    bool autoCommit = ArgByte(r) == 1;
                    ArgByte(r);
                    ArgBytes(r);
                    int timeout = ArgInt(r);
                    Execute(h, ReadBinds(r), modes, flag, maxRow, autoCommit, timeout);
                    WriteExecuteResult(w, h);
                    return false;
                }
                case CasFunctionCode.PrepareAndExecute:
                {
                    ArgInt(r);
                    Handle h = NewHandle(ArgString(r), ArgByte(r));
                    bool autoCommit = ArgByte(r) == 1;
                    byte flag = ArgByte(r);
                    ArgInt(r);
                    int maxRow = ArgInt(r);
                    ArgBytes(r);
                    ArgBytes(r);
                    int timeout = ArgInt(r);
                    try
                    {
                        Execute(h, new List<object>(), null, flag, maxRow, autoCommit, timeout);
                    }
                    catch (Exception)
                    {
                        handles.Remove(h.Id);
                        throw;
                    }
                    h.Columns = h.Results[0].Columns;
                    WritePrepareInfo(w, h);
                    WriteExecuteResult(w, h);
                    return false;
                }
                case CasFunctionCode.Fetch:
                {
                    Handle h = Find(ArgInt(r));
                    int position = ArgInt(r);
                    int size = ArgInt(r);
                    Result result = h.Results[h.Current];
                    if (h.CursorClosed || position > result.Rows.Count)
                    {
                        throw new BrokerException(CasProtocol.CasErrorIndicator, -10012, "No more rows.");
                    }
                    w.WriteRawInt(0);
                    WriteRows(w, result, position, size, true);
                    return false;
                }
                case CasFunctionCode.NextResult:
                {
                    Handle h = Find(ArgInt(r));
                    if (h.Current + 1 >= h.Results.Count)
                    {
                        throw new BrokerException(CasProtocol.CasErrorIndicator, -10022, "No more results.");
                    }
                    Result result = h.Results[++h.Current];
                    w.WriteRawInt(0);
                    w.WriteRawInt(result.Count);
                    w.WriteRawByte((byte)result.Type);
                    w.WriteRawByte(0);
                    WriteColumns(w, result.Columns, true);
                    return false;
                }
                case CasFunctionCode.CursorClose:
                    // Only the handle is checked here; its rows and cursor state stay as they are,
                    // so a later Fetch on the same handle still answers them.
                    Find(ArgInt(r));
                    w.WriteRawInt(0);
                    return false;
                case CasFunctionCode.CloseReqHandle:
                    handles.Remove(ArgInt(r));
                    w.WriteRawInt(0);
                    return false;
                case CasFunctionCode.GetDbVersion:
                    w.WriteRawInt(0);
                    // The version text is a fixed label followed by SQLite's own version, not a
                    // database server's version.
                    w.WriteRawBytes(Encoding.ASCII.GetBytes("VeltaNex broker stand-in on SQLite " + Scalar("SELECT sqlite_version()") + "\0"));
                    return false;
                case CasFunctionCode.GetDbParameter:
                {
                    int parameter = ArgInt(r);
                    w.WriteRawInt(0);
                    w.WriteRawInt(parameters.TryGetValue(parameter, out int value) ? value
                        : throw new BrokerException(CasProtocol.CasErrorIndicator, -10001, "Unknown database parameter " + parameter));
                    return false;
                }
                case CasFunctionCode.SetDbParameter:
                {
                    int parameter = ArgInt(r);
                    int value = ArgInt(r);
                    parameters[parameter] = value;
                    if (parameter == (int)VeltaNexDatabaseParameter.CCI_PARAM_LOCK_TIMEOUT)
                    {
                        // The lock timeout waits on SQLite's busy handler.
                        db.DefaultTimeout = value < 0 ? 30 : (value + 999) / 1000;
                    }
                    w.WriteRawInt(0);
                    return false;
                }
                case CasFunctionCode.SchemaInfo:
                {
                    var type = (VeltaNexSchemaType)ArgInt(r);
                    string name = ArgString(r);
                    string attribute = ArgString(r);
                    var match = (VeltaNexSchemaPatternMatch)ArgByte(r);
                    Result result = SchemaInfo(type, name, attribute, match);
                    var h = new Handle { Id = ++nextHandle, Type = VeltaNexStatementType.VELTANEX_STMT_SELECT, Holdable = true, Columns = result.Columns };
                    h.Results.Add(result);
                    handles[h.Id] = h;
                    w.WriteRawInt(h.Id);
                    w.WriteRawInt(result.Rows.Count);
                    WriteColumns(w, result.Columns, false);
                    return false;
                }
                case CasFunctionCode.ExecuteBatch:
                {
                    bool autoCommit = ArgByte(r) == 1;
                    ArgInt(r);
                    var sqls = new List<string>();
                    while (r.Remaining > 0)
                    {
                        sqls.Add(ArgString(r));
                    }
                    if (!autoCommit)
                    {
                        EnsureTransaction();
                    }
                    w.WriteRawInt(0);
                    w.WriteRawInt(sqls.Count);
                    foreach (string sql in sqls)
                    {
                        SqlStatement statement = SqlText.Split(sql ?? string.Empty).FirstOrDefault();
                        w.WriteRawByte((byte)(statement?.Type ?? VeltaNexStatementType.VELTANEX_STMT_UNKNOWN));
                        WriteBatchEntry(w, () => Run(statement, new List<object>(), 0, false));
                    }
                    Committed(autoCommit, null);
                    return false;
                }
                case CasFunctionCode.ExecuteArray:
                {
                    Handle h = Find(ArgInt(r));
                    ArgInt(r);
                    bool autoCommit = ArgByte(r) == 1;
                    List<object> binds = ReadBinds(r);
                    int rows = h.ParamCount == 0 ? 0 : binds.Count / h.ParamCount;
                    if (!autoCommit)
                    {
                        EnsureTransaction();
                    }
                    w.WriteRawInt(0);
                    w.WriteRawInt(rows);
                    for (int i = 0; i < rows; i++)
                    {
                        List<object> row = binds.GetRange(i * h.ParamCount, h.ParamCount);
                        WriteBatchEntry(w, () => Run(h.Statements[0], row, 0, false));
                    }
                    Committed(autoCommit, h);
                    return false;
                }
                case CasFunctionCode.GetGeneratedKeys:
                {
                    Handle h = Find(ArgInt(r));
                    Result keys = h.Keys ?? new Result();
                    w.WriteRawInt(0);
                    w.WriteRawByte((byte)VeltaNexStatementType.VELTANEX_STMT_SELECT);
                    w.WriteRawInt(keys.Rows.Count);
                    w.WriteRawByte(0);
                    WriteColumns(w, keys.Columns, false);
                    WriteRows(w, keys, 1, keys.Rows.Count, false);
                    return false;
                }
                case CasFunctionCode.GetQueryInfo:
                {
                    ArgInt(r);
                    ArgByte(r);
                    SqlStatement statement = SqlText.Split(ArgString(r)).First();
                    var plan = new StringBuilder();
                    using (SqliteCommand command = Command("EXPLAIN QUERY PLAN " + statement.Numbered, Nulls(statement.Markers)))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            plan.Append(reader.GetInt64(0)).Append('|').Append(reader.GetInt64(1)).Append('|').AppendLine(reader.GetString(3));
                        }
                    }
                    w.WriteRawInt(0);
                    w.WriteRawBytes(encoding.GetBytes(plan + "\0"));
                    return false;
                }
                case CasFunctionCode.Savepoint:
                {
                    byte mode = ArgByte(r);
                    string name = ArgString(r);
                    EnsureTransaction();
                    if (mode == CasProtocol.SavepointSet)
                    {
                        tx.Save(name);
                    }
                    else
                    {
                        tx.Rollback(name);
                    }
                    w.WriteRawInt(0);
                    return false;
                }
                case CasFunctionCode.LobNew:
                {
                    byte[] packed = broker.Lobs.Create((VeltaNexDataType)ArgInt(r));
                    w.WriteRawInt(packed.Length);
                    w.WriteRawBytes(packed);
                    return false;
                }
                case CasFunctionCode.LobWrite:
                {
                    byte[] packed = ArgBytes(r);
                    long offset = ArgLong(r);
                    w.WriteRawInt(broker.Lobs.Write(packed, offset, ArgBytes(r) ?? Array.Empty<byte>()));
                    return false;
                }
                case CasFunctionCode.LobRead:
                {
                    byte[] packed = ArgBytes(r);
                    long offset = ArgLong(r);
                    byte[] data = broker.Lobs.Read(packed, offset, ArgInt(r));
                    w.WriteRawInt(data.Length);
                    w.WriteRawBytes(data);
                    return false;
                }
                case CasFunctionCode.OidCmd:
                    RunOidCommand((OidCommand)ArgByte(r), new VeltaNexOid(ArgBytes(r)), w);
                    return false;
                case CasFunctionCode.Collection:
                    CollectionCommand(r, w);
                    return false;
                case CasFunctionCode.GetLastInsertId:
                {
                    // last_insert_rowid belongs to this session's SQLite connection. When no row
                    // was inserted it is 0 and the answer carries length 0 and no value. For id 42
                    // the text is "42\0" (3 bytes), so the length sent is 4, which counts the type
                    // byte.
                    long id = Convert.ToInt64(Scalar("SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
                    w.WriteRawInt(0);
                    byte[] text = Encoding.ASCII.GetBytes(id.ToString(CultureInfo.InvariantCulture) + "\0");
                    w.WriteRawInt(id == 0 ? 0 : text.Length + 1);
                    if (id != 0)
                    {
                        w.WriteRawByte((byte)VeltaNexDataType.CCI_U_TYPE_NUMERIC);
                        w.WriteRawBytes(text);
                    }
                    return false;
                }
                case CasFunctionCode.GetRowCount:
                    w.WriteRawInt(0);
                    w.WriteRawInt(Convert.ToInt32(Scalar("SELECT changes()"), CultureInfo.InvariantCulture));
                    return false;
                case CasFunctionCode.CheckCas:
                // These two do nothing but answer 0; the session and its handles stay open until
                // ConClose or until the socket ends.
                case CasFunctionCode.EndSession:
                    w.WriteRawInt(0);
                    return false;
                case CasFunctionCode.ConClose:
                    w.WriteRawInt(0);
                    return true;
                default:
                    throw new BrokerException(CasProtocol.CasErrorIndicator, -10001, "The stand-in broker does not serve function " + function + ".");
            }
        }

        // ----- statements -----

        private Handle NewHandle(string sql, byte prepareFlag)
        {
            var h = new Handle { Id = ++nextHandle, Statements = SqlText.Split(sql ?? string.Empty), PrepareFlag = prepareFlag };
            if (h.Statements.Count == 0)
            {
                throw new BrokerException(CasProtocol.DbmsErrorIndicator, -1, "The SQL text holds no statement.");
            }
            h.Type = h.Statements[0].Type;
            h.ParamCount = h.Statements.Sum(s => s.Markers);
            if (h.Type == VeltaNexStatementType.VELTANEX_STMT_CALL_SP)
            {
                // The result, then one column per marker.
                for (int i = 0; i <= h.ParamCount; i++)
                {
                    h.Columns.Add(new Column { Name = i == 0 ? "result" : "p" + i, Type = VeltaNexDataType.CCI_U_TYPE_NULL });
                }
            }
            handles[h.Id] = h;
            return h;
        }

        private void Execute(Handle h, List<object> binds, byte[] modes, byte flag, int maxRow, bool autoCommit, int timeoutMs)
        {
            h.Holdable = (flag & (byte)CCIExecutionOption.CCI_EXEC_HOLDABLE) != 0;
            h.Results.Clear();
            h.Current = 0;
            h.CursorClosed = false;
            h.Keys = null;
            if (!autoCommit)
            {
                EnsureTransaction();
            }
            using (var timer = timeoutMs > 0 ? new Timer(_ => Interrupt(), null, timeoutMs, Timeout.Infinite) : null)
            {
                if (h.Type == VeltaNexStatementType.VELTANEX_STMT_CALL_SP)
                {
                    h.Results.Add(Call(h, binds, modes));
                }
                else
                {
                    int next = 0;
                    foreach (SqlStatement statement in h.Statements)
                    {
                        h.Results.Add(Run(statement, binds.GetRange(next, Math.Min(statement.Markers, binds.Count - next)), maxRow,
                            (h.PrepareFlag & (byte)CCIPrepareOption.CCI_PREPARE_INCLUDE_OID) != 0));
                        next += statement.Markers;
                    }
                }
            }
            if ((flag & (byte)CCIExecutionOption.CCI_EXEC_GET_GENERATED_KEYS) != 0 && h.Type == VeltaNexStatementType.VELTANEX_STMT_INSERT)
            {
                h.Keys = GeneratedKeys(h.Statements[0], h.Results[0]);
            }
            if (h.Results.Any(result => result.Type != VeltaNexStatementType.VELTANEX_STMT_SELECT))
            {
                Committed(autoCommit, h);
            }
        }

        /// <summary>
        /// Runs one statement; a SELECT's rows are kept whole. With includeOid a one-table
        /// SELECT also reads each row's rowid for its OID.
        /// </summary>
        private Result Run(SqlStatement statement, List<object> args, int maxRow, bool includeOid)
        {
            if (statement == null)
            {
                throw new BrokerException(CasProtocol.DbmsErrorIndicator, -1, "The SQL text holds no statement.");
            }
            if (includeOid && statement.Numbered.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return Run(statement, "SELECT _rowid_, " + statement.Numbered.Substring(7), args, maxRow, true);
                }
                catch (SqliteException e) when (e.SqliteErrorCode != SqliteInterrupt)
                {
                    // Not a one-table SELECT: no OIDs.
                }
            }
            return Run(statement, statement.Numbered, args, maxRow, false);
        }

        private Result Run(SqlStatement statement, string sql, List<object> args, int maxRow, bool withRowId)
        {
            var result = new Result { Type = statement.Type };
            using (SqliteCommand command = Command(sql, args))
            {
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        // SQLite keeps the last change count through DDL: only DML affects rows.
                        bool dml = statement.Type == VeltaNexStatementType.VELTANEX_STMT_INSERT
                            || statement.Type == VeltaNexStatementType.VELTANEX_STMT_UPDATE || statement.Type == VeltaNexStatementType.VELTANEX_STMT_DELETE;
                        result.Count = dml ? Math.Max(0, reader.RecordsAffected) : 0;
                    }
                    else
                    {
                        int skip = withRowId ? 1 : 0;
                        result.Columns = Columns(reader, skip);
                        short volume = withRowId ? Convert.ToInt16(Scalar("SELECT rootpage FROM sqlite_master WHERE name = ?1", result.Columns[0].Table), CultureInfo.InvariantCulture) : (short)0;
                        while ((maxRow <= 0 || result.Rows.Count < maxRow) && reader.Read())
                        {
                            object[] row = new object[reader.FieldCount - skip];
                            for (int i = 0; i < row.Length; i++)
                            {
                                row[i] = reader.GetValue(i + skip);
                            }
                            result.Rows.Add((withRowId ? new VeltaNexOid((int)reader.GetInt64(0), 0, volume) : null, row));
                        }
                        result.Count = result.Rows.Count;
                    }
                }
            }
            if (statement.Type == VeltaNexStatementType.VELTANEX_STMT_INSERT)
            {
                result.LastRowId = Convert.ToInt64(Scalar("SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
            }
            return result;
        }

        // SQLite has no procedures: CALL f(args) runs SELECT f(args); the row holds the result,
        // then per marker the result (return marker), the sent value (IN, INOUT) or NULL (OUT).
        private Result Call(Handle h, List<object> binds, byte[] modes)
        {
            Match call = callText.Match(h.Statements[0].Text);
            if (!call.Success)
            {
                throw new BrokerException(CasProtocol.DbmsErrorIndicator, -1, "Not a procedure call: " + h.Statements[0].Text);
            }
            bool hasReturn = call.Groups[1].Success;
            SqlStatement select = SqlText.Split("SELECT " + call.Groups[2].Value + "(" + call.Groups[3].Value + ")")[0];
            object value = Scalar(select.Numbered, binds.Skip(hasReturn ? 1 : 0).Cast<object>().ToArray());
            object[] row = new object[h.ParamCount + 1];
            row[0] = value;
            for (int m = 0; m < h.ParamCount; m++)
            {
                byte mode = modes != null && m < modes.Length ? modes[m] : CasProtocol.ParamModeIn;
                row[m + 1] = m == 0 && hasReturn ? value : mode == CasProtocol.ParamModeOut || m >= binds.Count ? DBNull.Value : binds[m];
            }
            var result = new Result { Type = VeltaNexStatementType.VELTANEX_STMT_CALL_SP, Count = 1, Columns = h.Columns };
            result.Rows.Add((null, row));
            return result;
        }

        // The rowids of the rows an INSERT added, under the table's integer key column.
        private Result GeneratedKeys(SqlStatement statement, Result insert)
        {
            Match target = insertTarget.Match(statement.Text);
            string table = target.Success ? target.Groups[1].Value.Trim('"', '[', ']', '`') : null;
            string key = table == null ? null : Scalar("SELECT name FROM pragma_table_info(?1) WHERE pk = 1 AND upper(type) LIKE 'INT%'", table) as string;
            var keys = new Result { Type = VeltaNexStatementType.VELTANEX_STMT_SELECT };
            keys.Columns.Add(new Column { Name = key ?? "rowid", RealName = key ?? "rowid", Table = table, Type = VeltaNexDataType.CCI_U_TYPE_BIGINT });
            // The keys are worked out on the assumption that the inserted rows got consecutive
            // rowids that end at the last one. For example, 3 rows with last rowid 12 give keys
            // 10, 11 and 12. A count of 0 gives no keys.
            for (long id = insert.LastRowId - insert.Count + 1; insert.Count > 0 && id <= insert.LastRowId; id++)
            {
                keys.Rows.Add((null, new object[] { id }));
            }
            return keys;
        }

        private List<Column> Describe(SqlStatement statement)
        {
            using (SqliteCommand command = Command(statement.Numbered, Nulls(statement.Markers)))
            using (SqliteDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                return Columns(reader, 0);
            }
        }

        // Column metadata from SQLite's schema: declared type, base table and column, keys,
        // default. An expression has no declared type, so each value carries its own.
        private List<Column> Columns(SqliteDataReader reader, int skip)
        {
            var columns = new List<Column>();
            DataTable schema = reader.GetSchemaTable();
            foreach (DataRow row in schema.Rows.Cast<DataRow>().Skip(skip))
            {
                string table = row["BaseTableName"] as string;
                bool expression = row["IsExpression"] is true || string.IsNullOrEmpty(table);
                // The base table keeps the declared "(10,2)" that SqliteDataReader's DataTypeName drops.
                object[] info = expression ? null
                    : Rows("SELECT type, dflt_value FROM pragma_table_info(?1) WHERE name = ?2", table, row["BaseColumnName"]).FirstOrDefault();
                string declared = info?[0] as string ?? row["DataTypeName"] as string;
                var column = new Column
                {
                    Name = row["ColumnName"] as string,
                    RealName = row["BaseColumnName"] as string,
                    Table = table,
                    Type = expression ? VeltaNexDataType.CCI_U_TYPE_NULL : VeltaNexMetaData.NameToType(declared),
                    NotNull = row["AllowDBNull"] is false || row["IsKey"] is true,
                    Key = row["IsKey"] is true,
                    AutoIncrement = row["IsAutoIncrement"] is true,
                    Unique = row["IsUnique"] is true,
                    Default = info?[1] as string,
                };
                Match size = typeSize.Match(declared ?? string.Empty);
                if (!expression && size.Success)
                {
                    column.Precision = int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture);
                    column.Scale = size.Groups[2].Success ? short.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture) : (short)0;
                }
                columns.Add(column);
            }
            return columns;
        }

        // ----- transactions -----

        private void EnsureTransaction()
        {
            tx ??= db.BeginTransaction(deferred: true);
        }

        private void EndTransaction(bool commit)
        {
            if (tx != null)
            {
                if (commit)
                {
                    tx.Commit();
                }
                else
                {
                    tx.Rollback();
                }
                tx.Dispose();
                tx = null;
            }
            CloseCursors(null);
        }

        // A change in auto-commit mode commits, which closes the cursors that are not holdable.
        private void Committed(bool autoCommit, Handle running)
        {
            if (!autoCommit)
            {
                return;
            }
            if (tx != null)
            {
                EndTransaction(true);
            }
            CloseCursors(running);
        }

        private void CloseCursors(Handle except)
        {
            foreach (Handle h in handles.Values)
            {
                if (h != except && !h.Holdable)
                {
                    h.CursorClosed = true;
                }
            }
        }

        // ----- OIDs and collections -----

        // An OID is page = rowid, slot = 0, volume = the table's rootpage.
        private string TableOf(VeltaNexOid oid)
        {
            return Scalar("SELECT name FROM sqlite_master WHERE type = 'table' AND rootpage = ?1", (long)oid.Volume()) as string
                ?? throw new BrokerException(CasProtocol.CasErrorIndicator, -10037, "No table holds the object " + oid.GetOidString() + ".");
        }

        private void RunOidCommand(OidCommand command, VeltaNexOid oid, PacketWriter w)
        {
            string table = TableOf(oid);
            switch (command)
            {
                case OidCommand.DROP_BY_OID:
                    Scalar("DELETE FROM " + SqlText.Quote(table) + " WHERE _rowid_ = ?1", (long)oid.Page());
                    w.WriteRawInt(0);
                    break;
                case OidCommand.IS_INSTANCE:
                    w.WriteRawInt(Scalar("SELECT 1 FROM " + SqlText.Quote(table) + " WHERE _rowid_ = ?1", (long)oid.Page()) == null ? 0 : 1);
                    break;
                case OidCommand.GET_CLASS_NAME_BY_OID:
                    w.WriteRawInt(0);
                    w.WriteRawBytes(encoding.GetBytes(table + "\0"));
                    break;
                default:
                    // SQLite locks the whole database, so the object locks are already held.
                    w.WriteRawInt(0);
                    break;
            }
        }

        private void CollectionCommand(PacketReader r, PacketWriter w)
        {
            var command = (VeltaNexCollectionCommand)ArgByte(r);
            var oid = new VeltaNexOid(ArgBytes(r));
            bool indexed = command == VeltaNexCollectionCommand.DROP_ELEMENT_IN_SEQUENCE
                || command == VeltaNexCollectionCommand.INSERT_ELEMENT_INTO_SEQUENCE || command == VeltaNexCollectionCommand.PUT_ELEMENT_ON_SEQUENCE;
            int index = indexed ? ArgInt(r) - 1 : 0;
            string attribute = ArgString(r);
            object value = r.Remaining > 0 ? values.ReadBind((VeltaNexDataType)ArgByte(r), ArgBytes(r)) : null;
            if (value is DBNull)
            {
                value = null;
            }
            string table = TableOf(oid);
            string declared = Scalar("SELECT type FROM pragma_table_info(?1) WHERE name = ?2", table, attribute) as string
                ?? throw new BrokerException(CasProtocol.DbmsErrorIndicator, -1, "No column " + attribute + " in " + table + ".");
            string where = " FROM " + SqlText.Quote(table) + " WHERE _rowid_ = ?1";
            // SQLite has no set, multiset or sequence types, so a collection is kept as JSON text
            // in an ordinary column. Each command reads the whole list, changes it in memory and
            // writes it back with the UPDATE below.
            List<object> elements = WireValues.FromJson(Scalar("SELECT " + SqlText.Quote(attribute) + where, (long)oid.Page()) as string);
            VeltaNexDataType type = VeltaNexMetaData.NameToType(declared);
            int found = elements.FindIndex(e => Equals(e == null ? null : WireValues.Text(e), value == null ? null : WireValues.Text(value)));
            switch (command)
            {
                case VeltaNexCollectionCommand.GET_COLLECTION_VALUE:
                    w.WriteRawInt(0);
                    w.WriteRawBytes(values.TypeHeader(type == VeltaNexDataType.CCI_U_TYPE_SET || type == VeltaNexDataType.CCI_U_TYPE_MULTISET
                        ? type : VeltaNexDataType.CCI_U_TYPE_SEQUENCE, VeltaNexDataType.CCI_U_TYPE_STRING));
                    values.WriteCollection(w, elements);
                    return;
                case VeltaNexCollectionCommand.GET_SIZE_OF_COLLECTION:
                    w.WriteRawInt(elements.Count);
                    return;
                case VeltaNexCollectionCommand.ADD_ELEMENT_TO_SET:
                    if (type != VeltaNexDataType.CCI_U_TYPE_SET || found < 0)
                    {
                        elements.Add(value);
                    }
                    break;
                case VeltaNexCollectionCommand.DROP_ELEMENT_IN_SET:
                    if (found >= 0)
                    {
                        elements.RemoveAt(found);
                    }
                    break;
                case VeltaNexCollectionCommand.DROP_ELEMENT_IN_SEQUENCE:
                    CheckIndex(index, elements.Count - 1);
                    elements.RemoveAt(index);
                    break;
                case VeltaNexCollectionCommand.INSERT_ELEMENT_INTO_SEQUENCE:
                    CheckIndex(index, elements.Count);
                    elements.Insert(index, value);
                    break;
                case VeltaNexCollectionCommand.PUT_ELEMENT_ON_SEQUENCE:
                    CheckIndex(index, elements.Count - 1);
                    elements[index] = value;
                    break;
            }
            Scalar("UPDATE " + SqlText.Quote(table) + " SET " + SqlText.Quote(attribute) + " = ?2 WHERE _rowid_ = ?1",
                (long)oid.Page(), WireValues.ToJson(elements));
            w.WriteRawInt(0);
        }

        private static void CheckIndex(int index, int last)
        {
            if (index < 0 || index > last)
            {
                throw new BrokerException(CasProtocol.CasErrorIndicator, -10001, "The index " + (index + 1) + " is outside the collection.");
            }
        }

        // ----- schema information -----

        private Result SchemaInfo(VeltaNexSchemaType type, string name, string attribute, VeltaNexSchemaPatternMatch match)
        {
            var result = new Result { Type = VeltaNexStatementType.VELTANEX_STMT_SELECT };
            bool namePattern = (match & VeltaNexSchemaPatternMatch.ClassNamePattern) != 0;
            bool attributePattern = (match & VeltaNexSchemaPatternMatch.AttributeNamePattern) != 0;
            var tables = new List<(string Name, string Type)>();
            using (SqliteCommand command = Command("SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') ORDER BY name", new List<object>()))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    tables.Add((reader.GetString(0), reader.GetString(1)));
                }
            }
            List<string> Matching(string pattern, bool isPattern) =>
                tables.Where(t => Like(t.Name, pattern, isPattern)).Select(t => t.Name).ToList();
            switch (type)
            {
                case VeltaNexSchemaType.CCI_SCH_CLASS:
                case VeltaNexSchemaType.CCI_SCH_VCLASS:
                    Define(result, ("NAME", VeltaNexDataType.CCI_U_TYPE_STRING), ("TYPE", VeltaNexDataType.CCI_U_TYPE_SHORT));
                    foreach (var t in tables.Where(t => Like(t.Name, name, namePattern)
                        && (type == VeltaNexSchemaType.CCI_SCH_CLASS || t.Type == "view")))
                    {
                        Add(result, t.Name, t.Name.StartsWith("sqlite_", StringComparison.Ordinal) ? 0 : t.Type == "view" ? 1 : 2);
                    }
                    break;
                case VeltaNexSchemaType.CCI_SCH_ATTRIBUTE:
                    Define(result, ("ATTR_NAME", VeltaNexDataType.CCI_U_TYPE_STRING), ("DOMAIN", VeltaNexDataType.CCI_U_TYPE_SHORT),
                        ("SCALE", VeltaNexDataType.CCI_U_TYPE_SHORT), ("PRECISION", VeltaNexDataType.CCI_U_TYPE_INT),
                        ("INDEXED", VeltaNexDataType.CCI_U_TYPE_SHORT), ("NON_NULL", VeltaNexDataType.CCI_U_TYPE_SHORT),
                        ("SHARED", VeltaNexDataType.CCI_U_TYPE_SHORT), ("UNIQUE", VeltaNexDataType.CCI_U_TYPE_SHORT),
                        ("DEFAULT", VeltaNexDataType.CCI_U_TYPE_STRING), ("ATTR_ORDER", VeltaNexDataType.CCI_U_TYPE_INT),
                        ("CLASS_NAME", VeltaNexDataType.CCI_U_TYPE_STRING), ("SOURCE_CLASS", VeltaNexDataType.CCI_U_TYPE_STRING),
                        ("IS_KEY", VeltaNexDataType.CCI_U_TYPE_SHORT));
                    foreach (string table in Matching(name, namePattern))
                    {
                        foreach (object[] c in Rows("SELECT p.name, p.type, p.\"notnull\", p.dflt_value, p.pk, p.cid,"
                            + " (SELECT count(*) FROM pragma_index_list(?1) il JOIN pragma_index_info(il.name) ii WHERE ii.name = p.name),"
                            + " (SELECT count(*) FROM pragma_index_list(?1) il JOIN pragma_index_info(il.name) ii WHERE ii.name = p.name AND il.\"unique\" = 1)"
                            + " FROM pragma_table_info(?1) p ORDER BY p.cid", table))
                        {
                            if (!Like((string)c[0], attribute, attributePattern))
                            {
                                continue;
                            }
                            Match size = typeSize.Match(c[1] as string ?? string.Empty);
                            Add(result, c[0], (int)VeltaNexMetaData.NameToType(c[1] as string),
                                size.Groups[2].Success ? int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture) : 0,
                                size.Success ? int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
                                (long)c[6] > 0 || (long)c[4] > 0 ? 1 : 0, c[2], 0, (long)c[7] > 0 || (long)c[4] > 0 ? 1 : 0,
                                c[3], (long)c[5] + 1, table, table, (long)c[4] > 0 ? 1 : 0);
                        }
                    }
                    break;
                case VeltaNexSchemaType.CCI_SCH_CONSTRAINT:
                    Define(result, ("TYPE", VeltaNexDataType.CCI_U_TYPE_SHORT), ("NAME", VeltaNexDataType.CCI_U_TYPE_STRING),
                        ("ATTR_NAME", VeltaNexDataType.CCI_U_TYPE_STRING), ("NUM_PAGES", VeltaNexDataType.CCI_U_TYPE_INT),
                        ("NUM_KEYS", VeltaNexDataType.CCI_U_TYPE_INT), ("PRIMARY_KEY", VeltaNexDataType.CCI_U_TYPE_SHORT),
                        ("KEY_ORDER", VeltaNexDataType.CCI_U_TYPE_SHORT));
                    foreach (string table in Matching(name, namePattern))
                    {
                        foreach (object[] c in Rows("SELECT il.\"unique\", il.name, ii.name, il.origin, ii.seqno FROM pragma_index_list(?1) il"
                            + " JOIN pragma_index_info(il.name) ii ORDER BY il.name, ii.seqno", table))
                        {
                            Add(result, (long)c[0] == 1 ? 0 : 1, c[1], c[2], 0, 0, (string)c[3] == "pk" ? 1 : 0, (long)c[4] + 1);
                        }
                    }
                    break;
                case VeltaNexSchemaType.CCI_SCH_PRIMARY_KEY:
                    Define(result, ("CLASS_NAME", VeltaNexDataType.CCI_U_TYPE_STRING), ("ATTR_NAME", VeltaNexDataType.CCI_U_TYPE_STRING),
                        ("KEY_SEQ", VeltaNexDataType.CCI_U_TYPE_SHORT), ("KEY_NAME", VeltaNexDataType.CCI_U_TYPE_STRING));
                    foreach (string table in Matching(name, namePattern))
                    {
                        foreach (object[] c in Rows("SELECT name, pk FROM pragma_table_info(?1) WHERE pk > 0 ORDER BY pk", table))
                        {
                            Add(result, table, c[0], c[1], "pk_" + table);
                        }
                    }
                    break;
                case VeltaNexSchemaType.CCI_SCH_IMPORTED_KEYS:
                case VeltaNexSchemaType.CCI_SCH_EXPORTED_KEYS:
                case VeltaNexSchemaType.CCI_SCH_CROSS_REFERENCE:
                    Define(result, ("PKTABLE_NAME", VeltaNexDataType.CCI_U_TYPE_STRING), ("PKCOLUMN_NAME", VeltaNexDataType.CCI_U_TYPE_STRING),
                        ("FKTABLE_NAME", VeltaNexDataType.CCI_U_TYPE_STRING), ("FKCOLUMN_NAME", VeltaNexDataType.CCI_U_TYPE_STRING),
                        ("KEY_SEQ", VeltaNexDataType.CCI_U_TYPE_SHORT), ("UPDATE_RULE", VeltaNexDataType.CCI_U_TYPE_SHORT),
                        ("DELETE_RULE", VeltaNexDataType.CCI_U_TYPE_SHORT), ("FK_NAME", VeltaNexDataType.CCI_U_TYPE_STRING),
                        ("PK_NAME", VeltaNexDataType.CCI_U_TYPE_STRING));
                    // Imported: the keys of the table named; exported: the keys naming it;
                    // cross reference: the keys of the second table naming the first.
                    string primaryTable = type == VeltaNexSchemaType.CCI_SCH_IMPORTED_KEYS ? null : name;
                    IEnumerable<string> foreignTables = type == VeltaNexSchemaType.CCI_SCH_IMPORTED_KEYS ? Matching(name, namePattern)
                        : type == VeltaNexSchemaType.CCI_SCH_CROSS_REFERENCE ? Matching(attribute, attributePattern) : tables.Select(t => t.Name);
                    foreach (string table in foreignTables)
                    {
                        foreach (object[] c in Rows("SELECT f.\"table\", coalesce(f.\"to\", (SELECT name FROM pragma_table_info(f.\"table\") WHERE pk = f.seq + 1)),"
                            + " f.\"from\", f.seq, f.on_update, f.on_delete, f.id FROM pragma_foreign_key_list(?1) f ORDER BY f.id, f.seq", table))
                        {
                            if (primaryTable == null || Like((string)c[0], primaryTable, namePattern))
                            {
                                Add(result, c[0], c[1], table, c[2], (long)c[3] + 1, Rule((string)c[4]), Rule((string)c[5]),
                                    "fk_" + table + "_" + c[6], "pk_" + c[0]);
                            }
                        }
                    }
                    break;
                default:
                    // SQLite has no methods, superclasses or privileges.
                    Define(result, ("NAME", VeltaNexDataType.CCI_U_TYPE_STRING));
                    break;
            }
            result.Count = result.Rows.Count;
            return result;
        }

        private static int Rule(string action) => action switch
        {
            "CASCADE" => 0,
            "RESTRICT" => 1,
            "SET NULL" => 2,
            "SET DEFAULT" => 4,
            _ => 3,
        };

        // A name matches a null pattern, a LIKE pattern (% and _, any case), or else equals it.
        private static bool Like(string name, string pattern, bool isPattern)
        {
            if (pattern == null)
            {
                return true;
            }
            if (!isPattern)
            {
                return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
            }
            string regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static void Define(Result result, params (string Name, VeltaNexDataType Type)[] columns)
        {
            result.Columns = columns.Select(c => new Column { Name = c.Name, RealName = c.Name, Type = c.Type }).ToList();
        }

        private static void Add(Result result, params object[] row)
        {
            result.Rows.Add((null, row.Select(v => v ?? DBNull.Value).ToArray()));
        }

        // ----- wire -----

        private void WritePrepareInfo(PacketWriter w, Handle h)
        {
            w.WriteRawInt(h.Id);
            w.WriteRawInt(-1);
            w.WriteRawByte((byte)h.Type);
            w.WriteRawInt(h.ParamCount);
            w.WriteRawByte(0);
            WriteColumns(w, h.Columns, true);
        }

        private void WriteExecuteResult(PacketWriter w, Handle h)
        {
            Result first = h.Results[0];
            w.WriteRawInt(first.Count);
            w.WriteRawByte(0);
            w.WriteRawInt(h.Results.Count);
            foreach (Result result in h.Results)
            {
                w.WriteRawByte((byte)result.Type);
                w.WriteRawInt(result.Count);
                // Every result's OID in the execute answer is all zero bytes; row OIDs are sent
                // only with the rows themselves.
                w.WriteRawBytes(new byte[CasProtocol.OidSize]);
                w.WriteRawInt(0);
                w.WriteRawInt(0);
            }
            w.WriteRawByte(0);
            w.WriteRawInt(0);
            if (first.Type == VeltaNexStatementType.VELTANEX_STMT_SELECT)
            {
                w.WriteRawInt(0);
                WriteRows(w, first, 1, FirstPageSize, true);
            }
        }

        // Rows from a 1-based position: each its position, its OID and its values.
        private void WriteRows(PacketWriter w, Result result, int position, int count, bool withEndFlag)
        {
            int start = Math.Max(0, position - 1);
            int n = Math.Max(0, Math.Min(count, result.Rows.Count - start));
            w.WriteRawInt(n);
            bool typed = result.Type == VeltaNexStatementType.VELTANEX_STMT_CALL_SP;
            for (int i = start; i < start + n; i++)
            {
                w.WriteRawInt(i + 1);
                w.WriteRawBytes(result.Rows[i].Oid?.Oid ?? new byte[CasProtocol.OidSize]);
                for (int c = 0; c < result.Columns.Count; c++)
                {
                    VeltaNexDataType type = result.Columns[c].Type;
                    values.WriteValue(w, type, result.Rows[i].Values[c], typed || type == VeltaNexDataType.CCI_U_TYPE_NULL);
                }
            }
            if (withEndFlag)
            {
                w.WriteRawByte((byte)(start + n >= result.Rows.Count ? 1 : 0));
            }
        }

        private void WriteColumns(PacketWriter w, List<Column> columns, bool full)
        {
            w.WriteRawInt(columns.Count);
            byte charset = (byte)(encoding.CodePage == 28591 ? 2 : 0);
            foreach (Column c in columns)
            {
                byte[] header = values.TypeHeader(c.Type, VeltaNexDataType.CCI_U_TYPE_STRING);
                w.WriteRawByte((byte)(CasProtocol.MaskTypeHas2Bytes | (header.Length == 2 ? header[0] : 0) | charset));
                w.WriteRawByte(header.Length == 2 ? header[1] : header[0]);
                w.WriteRawShort(c.Scale);
                w.WriteRawInt(c.Precision);
                WriteSized(w, c.Name);
                if (full)
                {
                    WriteSized(w, c.RealName);
                    WriteSized(w, c.Table);
                    w.WriteRawByte((byte)(c.NotNull ? 1 : 0));
                    WriteSized(w, c.Default);
                    w.WriteRawByte((byte)(c.AutoIncrement ? 1 : 0));
                    w.WriteRawByte((byte)(c.Unique ? 1 : 0));
                    w.WriteRawByte((byte)(c.Key ? 1 : 0));
                    w.WriteRawBytes(new byte[4]);
                }
            }
        }

        private void WriteSized(PacketWriter w, string text)
        {
            if (text == null)
            {
                w.WriteRawInt(0);
                return;
            }
            byte[] bytes = encoding.GetBytes(text + "\0");
            w.WriteRawInt(bytes.Length);
            w.WriteRawBytes(bytes);
        }

        // One statement of a batch: its count and OID, or its error.
        private void WriteBatchEntry(PacketWriter w, Func<Result> run)
        {
            try
            {
                Result result = run();
                w.WriteRawInt(result.Count);
                // A statement in a batch that succeeds always gets an all-zero OID.
                w.WriteRawBytes(new byte[CasProtocol.OidSize]);
            }
            catch (Exception e) when (e is SqliteException or BrokerException)
            {
                w.WriteRawInt(CasProtocol.DbmsErrorIndicator);
                w.WriteRawInt(e is SqliteException s ? -s.SqliteErrorCode : ((BrokerException)e).Code);
                WriteSized(w, e.Message);
            }
        }

        private List<object> ReadBinds(PacketReader r)
        {
            var binds = new List<object>();
            while (r.Remaining > 0)
            {
                var type = (VeltaNexDataType)ArgByte(r);
                binds.Add(values.ReadBind(type, ArgBytes(r)));
            }
            return binds;
        }

        private Handle Find(int id) => handles.TryGetValue(id, out Handle h) ? h
            : throw new BrokerException(CasProtocol.CasErrorIndicator, -10006, "The statement handle " + id + " is not known.");

        private SqliteCommand Command(string sql, IList<object> args)
        {
            SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            command.Transaction = tx;
            for (int i = 0; i < args.Count; i++)
            {
                command.Parameters.AddWithValue("?" + (i + 1).ToString(CultureInfo.InvariantCulture), args[i] ?? DBNull.Value);
            }
            return command;
        }

        private object Scalar(string sql, params object[] args)
        {
            using (SqliteCommand command = Command(sql, args))
            {
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private List<object[]> Rows(string sql, params object[] args)
        {
            var rows = new List<object[]>();
            using (SqliteCommand command = Command(sql, args))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static List<object> Nulls(int count) => Enumerable.Repeat<object>(DBNull.Value, count).ToList();

        // Request arguments: each is its length, then its bytes.
        private static int ArgInt(PacketReader r)
        {
            r.ReadInt();
            return r.ReadInt();
        }

        private static long ArgLong(PacketReader r)
        {
            r.ReadInt();
            return r.ReadLong();
        }

        private static byte ArgByte(PacketReader r)
        {
            r.ReadInt();
            return r.ReadByte();
        }

        private static byte[] ArgBytes(PacketReader r)
        {
            int length = r.ReadInt();
            return length > 0 ? r.ReadBytes(length) : null;
        }

        private string ArgString(PacketReader r)
        {
            byte[] bytes = ArgBytes(r);
            return bytes == null ? null : encoding.GetString(bytes).TrimEnd('\0');
        }

        private string CString(byte[] data, int offset, int size)
        {
            int end = Array.IndexOf(data, (byte)0, offset, size);
            return encoding.GetString(data, offset, (end < 0 ? offset + size : end) - offset);
        }

        internal static byte[] ReadFully(Stream s, int size)
        {
            byte[] buffer = new byte[size];
            s.ReadExactly(buffer, 0, size);
            return buffer;
        }

        internal static void WriteInt(Stream s, int value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            s.Write(bytes, 0, 4);
            s.Flush();
        }
    }
}
