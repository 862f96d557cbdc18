/*
 * Builds the server SQL from CommandText and CommandType in BuildSql, parses its parameter markers
 * with SqlParameterParser, binds values from the parameter collection, then prepares and executes
 * over the connection's CAS channel inside conn.Run. Execution flows Execute → ExecuteCore (retry
 * without holdable cursors) → ExecuteCore(sql, holdable). The last step reuses the handle cached
 * by Prepare, uses combined prepare-and-execute for parameterless non-call statements, or prepares
 * a fresh owned handle. The resulting ExecutionContext is read for OUT parameters and generated
 * keys, then either handed to a reader or closed by FinishExecution. State shared between calls is
 * the cached handle with its two SQL texts, the current reader, the last column metadata and the
 * last generated keys; changing the text, type or connection drops the cached handle. ExecuteArray
 * sends many rows of positional values in one batch call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VeltaNex.Data.CCI;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// The command tracks at most one reader of its own, the cached prepared handle and the last
    /// generated keys; these are released by Close and Dispose.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public sealed class VeltaNexCommand : DbCommand, ICloneable
    {
        /// <summary>
        /// CommandTimeout falls back to this only when no explicit value is set and the connection
        /// gives no positive QueryTimeoutSeconds.
        /// </summary>
        public const int DefaultCommandTimeoutSeconds = 30;

        // Identifier in simple-quoting mode: backtick, straight double quotes,
        // bracketed, or unquoted (a letter or underscore followed by
        // identifier characters). Escaped quotes inside identifiers are
        // accepted, unlike a pattern terminating at the first quote.
        private const string IdentifierPart = "(?:`(?:[^`]|``)+`|\"(?:[^\"]|\"\")+\"" +
            @"|\[[^\]]+\]|[\p{L}_][\p{L}\p{Nd}_$#]*)";

        /// <summary>
        /// Matches a whole string made of one identifier or a dotted chain of them, with spaces
        /// allowed around dots, e.g. `owner`.tbl or [a] . "b c". It is used for stored procedure
        /// names in BuildSql and for quoted TableDirect names.
        /// </summary>
        private static readonly Regex qualifiedIdentifier = new Regex("^" + IdentifierPart +
            @"(?:\s*\.\s*" + IdentifierPart + ")*$",
            RegexOptions.CultureInvariant);

        private static readonly Regex callParameterName = new Regex(
            @"^[?@]?[\p{L}_][\p{L}\p{Nd}_$#]*$",
            RegexOptions.CultureInvariant);

        // Server interruption error code reported when a query is cancelled
        // or times out server-side.
        private const int ServerInterruptedError = -4;

        /// <summary>
        /// The CommandText setter also copies the trimmed text into this collection's sql field.
        /// </summary>
        private readonly VeltaNexParameterCollection paramCollection = new VeltaNexParameterCollection();
        private string cmdText = string.Empty;
        private CommandType cmdType = CommandType.Text;
        /// <summary>
        /// Null means "not set", so the getter falls back to the connection or the default; Clone
        /// copies the nullable, so an unset clone keeps falling back.
        /// </summary>
        private int? cmdTimeout;
        private UpdateRowSource updatedRowSource = UpdateRowSource.Both;
        private VeltaNexConnection conn;
        private VeltaNexTransaction transaction;
        /// <summary>
        /// This is the reader last handed out by ExecuteReaderInternal; ReaderClosed clears it, so
        /// a new execution closes only a reader that is still open.
        /// </summary>
        private VeltaNexDataReader dataReader;

        // Statement handle cached by Prepare().
        private CasStatement prepared;
        /// <summary>
        /// preparedSql is the text after BuildSql and serves as the cache key; preparedServerSql is
        /// the parsed server text. ExecuteCore reuses the handle only when both match the current
        /// command.
        /// </summary>
        private string preparedSql;
        private string preparedServerSql;

        // Auto-generated keys: the keys of the last INSERT executed with
        // RetrieveGeneratedKeys = true, kept by the command.
        private CasStatement generatedKeysStatement;
        /// <summary>
        /// GetGeneratedKeys copies these rows into each reader it makes, so the keys can be read
        /// repeatedly until the next execution clears them.
        /// </summary>
        private FetchResult generatedKeysRows;
        private int generatedKeysCount;

        // Result set column metadata of the last executed/prepared statement,
        // exposed through the ColumnInfos property.
        private ColumnMetaData[] columnInfos;

        public int FetchSize { get; set; } = CasStatement.DefaultFetchSize;

        /// <summary>
        /// Prepare sets this from the handle's first statement type; schema-only preparation and
        /// each execution set it from the handle's StatementType. It stays UNKNOWN until one of
        /// these runs.
        /// </summary>
        public VeltaNexStatementType StatementType { get; private set; }
            = VeltaNexStatementType.VELTANEX_STMT_UNKNOWN;

        public VeltaNexCommand() { }

        public VeltaNexCommand(string sql) : this()
        {
            CommandText = sql;
        }

        /// <summary>
        /// The command adopts the connection's current transaction, or none when conn is null.
        /// </summary>
        public VeltaNexCommand(string sql, VeltaNexConnection conn) : this(sql)
        {
            this.conn = conn;
            this.transaction = conn?.CurrentTransaction;
        }

        /// <summary>
        /// An explicit transaction replaces the one taken from the connection by the chained
        /// constructor.
        /// </summary>
        public VeltaNexCommand(string sql, VeltaNexConnection conn, VeltaNexTransaction transaction) : this(sql, conn)
        {
            this.transaction = transaction;
        }

        // --------------------------------------------------------- properties

        public ColumnMetaData[] ColumnInfos => columnInfos;

        public override string CommandText
        {
            get => cmdText;
            set
            {
                // Null becomes empty and the text is trimmed, so setting " SELECT 1 " after
                // "SELECT 1" counts as no change and keeps the prepared handle.
                string trimmed = value?.Trim() ?? string.Empty;
                if (trimmed != cmdText)
                {
                    // A handle prepared for the old text no longer fits, so it is closed before
                    // the text changes.
                    ReleasePrepared();
                }
                cmdText = trimmed;
                paramCollection.sql = trimmed;
            }
        }

        public override int CommandTimeout
        {
            get
            {
                // Resolution order: an explicit value (zero included), then a positive connection
                // QueryTimeoutSeconds, then 30. For example, unset with a connection value of 0
                // gives 30.
                if (cmdTimeout.HasValue)
                {
                    return cmdTimeout.Value;
                }
                if (conn != null && conn.Properties != null &&
                    conn.Properties.QueryTimeoutSeconds > 0)
                {
                    return conn.Properties.QueryTimeoutSeconds;
                }
                return DefaultCommandTimeoutSeconds;
            }
            set
            {
                // Zero is stored as is and becomes a 0 ms timeout in ExecuteCore; only negative
                // values throw.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value),
                        Messages.Get(MsgId.InvalidTimeoutValue));
                }
                cmdTimeout = value;
            }
        }

        public override CommandType CommandType
        {
            get => cmdType;
            set
            {
                // BuildSql's output depends on the type, so a different type drops the cached
                // handle.
                if (value != cmdType)
                {
                    ReleasePrepared();
                }
                cmdType = value;
            }
        }

        public VeltaNexConnection Connection
        {
            get => conn;
            set
            {
                // Assigning the same connection keeps the handle and the transaction. A different
                // one, or null, first releases the handle while conn still refers to the old
                // connection, which CloseStatement needs; it then adopts the new connection's
                // current transaction.
                if (!ReferenceEquals(conn, value))
                {
                    ReleasePrepared();
                    transaction = value?.CurrentTransaction;
                    conn = value;
                }
            }
        }

        protected override DbConnection DbConnection
        {
            get => conn;
            // The cast throws InvalidCastException for a connection that is not a
            // VeltaNexConnection.
            set => Connection = (VeltaNexConnection)value;
        }

        public VeltaNexTransaction Transaction
        {
            get => transaction;
            // Setting the transaction leaves the prepared handle alone; ValidateCommand later
            // swaps a transaction that is no longer open for the connection's current one.
            set => transaction = value;
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set => transaction = (VeltaNexTransaction)value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => updatedRowSource;
            set => updatedRowSource = value;
        }

        protected override DbParameterCollection DbParameterCollection => paramCollection;

        public VeltaNexParameterCollection Parameters => paramCollection;

        /// <summary>
        /// Passed unchanged to every Execute and PrepareAndExecute call; the default is 0.
        /// </summary>
        public int MaxRows { get; set; }

        // --------------------------------------------------------- prepare

        public bool RetrieveGeneratedKeys { get; set; }

        public bool IsGeneratedKeys => RetrieveGeneratedKeys;

        /// <summary>
        /// When true, PrepareFlag adds CCI_PREPARE_INCLUDE_OID to every prepare.
        /// </summary>
        public bool IncludeOid { get; set; }

        /// <summary>
        /// A handle that exists but reports itself invalid counts as unprepared.
        /// </summary>
        public bool IsPrepared => prepared != null && prepared.IsValid;

        public override void Prepare()
        {
            // Parsing and binding run before ReleasePrepared, so if either throws, the previously
            // prepared handle stays in place.
            ValidateCommand();
            string sql = BuildSql();
            SqlParameterParser.ParsedSql parsed = SqlParameterParser.Parse(sql, IsKnownParameter);
            SqlParameterParser.Bind(parsed, ParametersList, paramCollection.IndexOf);
            ReleasePrepared();
            // The prepare runs through conn.Run under the current autocommit mode. The pre-parse
            // text is then stored as the cache key next to the parsed server text.
            prepared = conn.Run(() => PrepareStatement(parsed.Sql, conn.GetAutoCommit()));
            preparedSql = sql;
            preparedServerSql = parsed.Sql;
            StatementType = prepared.FirstStatementType;
        }

        private void ReleasePrepared()
        {
            if (prepared != null)
            {
                CasStatement stmt = prepared;
                prepared = null;
                CloseStatement(stmt);
            }
            preparedSql = null;
            preparedServerSql = null;
        }

        // ------------------------------------------------------- execution

        protected override DbParameter CreateDbParameter()
        {
            return new VeltaNexParameter();
        }

        public VeltaNexParameter CreateParameter()
        {
            return new VeltaNexParameter();
        }

        public override int ExecuteNonQuery()
        {
            // FinishExecution runs in finally, so the owned handle is closed and keys are
            // collected even when reading OUT parameters throws.
            ExecutionContext ctx = Execute(false);
            try
            {
                int affected = AffectedRows(ctx.Result);
                if (ctx.Statement.FirstStatementType == VeltaNexStatementType.VELTANEX_STMT_CALL_SP)
                {
                    ReadOutParameters(ctx);
                }
                return affected;
            }
            finally
            {
                FinishExecution(ctx);
            }
        }

        public override object? ExecuteScalar()
        {
            // SingleRow is requested, and only column 0 of the first row is returned. The result
            // is null when there is no row or no column, and disposing the reader closes it.
            using (VeltaNexDataReader reader = ExecuteReaderInternal(CommandBehavior.SingleRow, false))
            {
                if (reader.Read() && reader.FieldCount > 0)
                {
                    return reader.GetValue(0);
                }
                return null;
            }
        }

        public VeltaNexDataReader ExecuteReader()
        {
            return ExecuteReaderInternal(CommandBehavior.Default, false);
        }

        public VeltaNexDataReader ExecuteReader(CommandBehavior behavior)
        {
            return ExecuteReaderInternal(behavior, false);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReaderInternal(behavior, false);
        }

        internal VeltaNexDataReader ExecuteReaderInternal(CommandBehavior behavior, bool disposeCommandWithReader)
        {
            // A command runs at most one reader at a time.
            if (dataReader != null && !dataReader.IsClosed)
            {
                dataReader.Close();
            }

            // SchemaOnly takes a separate path that prepares the statement but never executes it.
            if ((behavior & CommandBehavior.SchemaOnly) != 0)
            {
                dataReader = PrepareSchemaOnly(behavior, disposeCommandWithReader);
                return dataReader;
            }

            ExecutionContext ctx = Execute(true);
            try
            {
                // OUT values are copied into the parameters and keys are collected before the
                // reader exists, so both are available as soon as the reader is returned.
                if (ctx.Statement.FirstStatementType == VeltaNexStatementType.VELTANEX_STMT_CALL_SP)
                {
                    ReadOutParameters(ctx);
                }
                if (RetrieveGeneratedKeys)
                {
                    CollectGeneratedKeys(ctx);
                }
                // The reader receives ctx.Owned and so takes over the handle on success; only the
                // failure path below calls FinishExecution.
                dataReader = new VeltaNexDataReader(this, ctx.Statement, ctx.Result,
                    ctx.Owned, behavior, disposeCommandWithReader);
            }
            catch (Exception)
            {
                FinishExecution(ctx);
                throw;
            }
            return dataReader;
        }

        /// <summary>
        /// Prepares without binding or executing, then builds an empty result (TotalCount 0, an
        /// empty first page, one ResultInfo with count 0) so the reader exposes only column
        /// metadata. The handle is passed as owned.
        /// </summary>
        private VeltaNexDataReader PrepareSchemaOnly(CommandBehavior behavior, bool disposeCommandWithReader)
        {
            ValidateCommand();
            ClearGeneratedKeys();
            SqlParameterParser.ParsedSql parsed =
                SqlParameterParser.Parse(BuildSql(), IsKnownParameter);
            CasStatement stmt = conn.Run(() => PrepareStatement(parsed.Sql, conn.GetAutoCommit()));
            StatementType = stmt.FirstStatementType;
            columnInfos = stmt.Columns;
            ExecuteResult result = new ExecuteResult()
            {
                TotalCount = 0,
                FirstPage = new FetchResult(new List<ResultRow>(), true),
                Results = new ResultInfo[]
                {
                    new ResultInfo { StatementType = stmt.StatementType, ResultCount = 0 }
                }
            };
            try
            {
                return new VeltaNexDataReader(this, stmt, result, true, behavior, disposeCommandWithReader);
            }
            catch (Exception)
            {
                // If the reader cannot be built, the freshly prepared handle is closed before the
                // exception propagates.
                CloseStatement(stmt);
                throw;
            }
        }

        public override void Cancel()
        {
            // This does nothing without an open connection; otherwise the cancel is delegated to
            // the connection. Execute compares the connection's CancelCount before and after a
            // call to tell a user cancel from a timeout.
            if (conn == null || conn.State != ConnectionState.Open)
            {
                return;
            }
            conn.Cancel();
        }

        // ----------------------------------------------------- batch array

        public VeltaNexBatchResult ExecuteArray(IEnumerable<object[]> rows)
        {
            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }
            ValidateCommand();
            string sql = BuildSql();
            SqlParameterParser.ParsedSql parsed = SqlParameterParser.Parse(sql, IsKnownParameter);
            // Parameters of each batch row are positional in order of
            // appearance of the markers in the statement.
            VeltaNexParameter[] markerParams = new VeltaNexParameter[parsed.Markers.Count];
            // A named marker is resolved by name; unnamed marker i takes collection entry i if one
            // exists. Example: "VALUES (?, ?)" with one parameter in the collection maps marker 0
            // to it and marker 1 to null, so the types for marker 1 come from the row values.
            for (int i = 0; i < markerParams.Length; i++)
            {
                string name = parsed.Markers[i].Name;
                int index = name != null ? paramCollection.IndexOf(name)
                    : (i < paramCollection.Count ? i : -1);
                markerParams[i] = index >= 0 ? paramCollection[index] : null;
            }

            List<IList<BindValue>> binds = new List<IList<BindValue>>();
            foreach (object[] row in rows)
            {
                // Each row needs exactly one value per marker. A null row or a length mismatch
                // throws ER_NOT_BIND before anything reaches the server.
                if (row == null || row.Length != parsed.Markers.Count)
                {
                    throw new VeltaNexException(VeltaNexErrorCode.ER_NOT_BIND);
                }
                List<BindValue> values = new List<BindValue>(row.Length);
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    VeltaNexParameter param = markerParams[i];
                    // An explicitly typed parameter (not IsTypeInferred) decides the type.
                    // Otherwise null and DBNull get CCI_U_TYPE_FIRST and other values go through
                    // InferType, which uses STRING when no mapping exists.
                    VeltaNexDataType type = (param != null && !param.IsTypeInferred) ? param.VeltaNexDataType
                        : (v == null || v is DBNull) ? VeltaNexDataType.CCI_U_TYPE_FIRST : InferType(v);
                    values.Add(new BindValue(type, PrepareLobValue(type, v),
                        param?.InnerVeltaNexDataType ?? VeltaNexDataType.CCI_U_TYPE_FIRST));
                }
                binds.Add(values);
            }
            // With no rows, the method returns a zero result after validation and parsing, without
            // contacting the server.
            if (binds.Count == 0)
            {
                return new VeltaNexBatchResult(0);
            }

            return conn.Run(() =>
            {
                // The cached handle is used only if it is valid and was prepared for this same
                // built SQL; any other handle is temporary and closed in finally. The timeout is
                // multiplied in long and clamped, e.g. 3,000,000 s gives int.MaxValue ms.
                CasStatement stmt = (IsPrepared && preparedSql == sql)
                    ? prepared : PrepareStatement(parsed.Sql, conn.GetAutoCommit());
                try
                {
                    return stmt.ExecuteArray(binds,
                        (int)Math.Min(int.MaxValue, CommandTimeout * 1000L),
                        conn.GetAutoCommit());
                }
                finally
                {
                    if (!ReferenceEquals(stmt, prepared))
                    {
                        CloseStatement(stmt);
                    }
                }
            });
        }

        // --------------------------------------------------- generated keys

        public DbDataReader GetGeneratedKeys()
        {
            // This throws until an execution with RetrieveGeneratedKeys on a valid INSERT has
            // stored a key handle; every new execution clears it first.
            if (generatedKeysStatement == null)
            {
                throw new InvalidOperationException(
                    "No statement executed with RetrieveGeneratedKeys = true is available.");
            }
            // Each call wraps a fresh copy of the stored row list, so repeated calls all start
            // from the same rows.
            FetchResult rows = new FetchResult(new List<ResultRow>(generatedKeysRows.Rows), true);
            ExecuteResult result = new ExecuteResult
            {
                TotalCount = generatedKeysCount,
                FirstPage = rows,
                Results = new ResultInfo[]
                {
                    new ResultInfo { StatementType = VeltaNexStatementType.VELTANEX_STMT_SELECT,
                        ResultCount = generatedKeysCount }
                }
            };
            // The key handle is passed with ownership false, whereas PrepareSchemaOnly passes its
            // handle as owned.
            return new VeltaNexDataReader(this, generatedKeysStatement, result, false,
                CommandBehavior.Default, false);
        }

        // ------------------------------------------ CCI-only features

        // Query execution plan of the current SQL, without executing it (CCI).
        public string GetQueryPlan()
        {
            // This runs the same validation, SQL building and parsing as execution, but only the
            // parsed server text is sent to GetQueryPlanOnly; no parameters are bound.
            ValidateCommand();
            string sql = BuildSql();
            SqlParameterParser.ParsedSql parsed = SqlParameterParser.Parse(sql, IsKnownParameter);
            return conn.GetQueryPlanOnly(parsed.Sql);
        }

        // ---------------------------------------------------------- lifecycle

        public void Close()
        {
            // The command stays usable afterwards: the next execution prepares again and generated
            // keys must be produced anew.
            ReleasePrepared();
            ClearGeneratedKeys();
        }

        protected override void Dispose(bool disposing)
        {
            // The reader is closed before the command releases its handles. Only VeltaNexException
            // is swallowed; other exceptions still propagate.
            if (disposing)
            {
                // The reader is closed first, then the handles are released.
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }
                try
                {
                    Close();
                }
                catch (VeltaNexException)
                {
                    // Errors while closing are not propagated from disposal.
                }
            }
            base.Dispose(disposing);
        }

        // ------------------------------------------------------ internals

        private IList<VeltaNexParameter> ParametersList => paramCollection;

        /// <summary>
        /// Passed to SqlParameterParser.Parse as its test for names present in the collection.
        /// </summary>
        private bool IsKnownParameter(string name)
        {
            return paramCollection.IndexOf(name) >= 0;
        }

        private void ValidateCommand()
        {
            // Checks run in order: connection set, connection open, text not blank. Then a stale
            // transaction is replaced.
            if (conn == null)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.TheConnectionPropertyHasNotBeenSet));
            }
            if (conn.State != ConnectionState.Open)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.TheConnectionIsNotOpen));
            }
            if (string.IsNullOrWhiteSpace(cmdText))
            {
                throw new InvalidOperationException(Messages.Get(MsgId.CommandTextIsEmpty));
            }
            // A transaction that is no longer open is replaced by the connection's current one,
            // which may be null, instead of failing.
            if (transaction != null && !transaction.IsOpen)
            {
                transaction = conn.CurrentTransaction;
            }
        }

        // Resolves the CommandType into the final SQL text.
        internal string BuildSql()
        {
            switch (cmdType)
            {
                case CommandType.StoredProcedure:
                {
                    string text = cmdText;
                    // Text already in call form passes through unchanged: it starts with "call "
                    // in any case, or with "?", as in "? = CALL f(?)".
                    string lower = text.TrimStart().ToLowerInvariant();
                    if (lower.StartsWith("call ", StringComparison.Ordinal) ||
                        lower.StartsWith("?", StringComparison.Ordinal))
                    {
                        return text;
                    }
                    string name = text.Trim();
                    if (!IsQualifiedIdentifier(name))
                    {
                        throw new ArgumentException(
                            "CommandText must be a procedure name when CommandType is StoredProcedure: " + text);
                    }
                    StringBuilder sb = new StringBuilder();
                    // A ReturnValue parameter adds the "? = " prefix and is skipped in the
                    // argument list wherever it sits in the collection. Example: name pkg.proc
                    // with parameters ret (ReturnValue), "@a" and "b" gives "? = CALL pkg.proc(@a,
                    // ?b)".
                    bool hasReturn = paramCollection.Cast<VeltaNexParameter>()
                        .Any(p => p.Direction == ParameterDirection.ReturnValue);
                    if (hasReturn)
                    {
                        sb.Append("? = ");
                    }
                    sb.Append("CALL ").Append(name).Append('(');
                    int count = 0;
                    foreach (VeltaNexParameter param in paramCollection)
                    {
                        if (param.Direction == ParameterDirection.ReturnValue)
                        {
                            continue;
                        }
                        // The post-increment puts ", " before every argument except the first.
                        if (count++ > 0)
                        {
                            sb.Append(", ");
                        }
                        string pname = param.ParameterName;
                        // Names the collection treats as positional become a bare "?". Other names
                        // must match callParameterName and get a "?" prefix unless they already
                        // begin with ? or @.
                        if (VeltaNexParameterCollection.IsPositionalName(pname))
                        {
                            sb.Append('?');
                        }
                        else if (callParameterName.IsMatch(pname))
                        {
                            sb.Append(pname[0] == '?' || pname[0] == '@' ? pname : "?" + pname);
                        }
                        else
                        {
                            throw new ArgumentException(
                                "Invalid parameter name for a stored procedure call: " + pname);
                        }
                    }
                    sb.Append(')');
                    return sb.ToString();
                }
                case CommandType.TableDirect:
                {
                    string text = cmdText;
                    // Text starting with "select " (any case) passes through unchanged. Otherwise
                    // the name is quoted, e.g. "owner.tbl" becomes "SELECT * FROM `owner`.`tbl`".
                    if (text.StartsWith("select ", StringComparison.OrdinalIgnoreCase))
                    {
                        return text;
                    }
                    return "SELECT * FROM " + QuoteIdentifierIfNeeded(text);
                }
                default:
                    return cmdText;
            }
        }

        // CommandText for TableDirect must itself be a short view name or a
        // schema-qualified name such as owner.table_name. It cannot be a
        // comma-delimited list.
        internal static bool IsQualifiedIdentifier(string name)
        {
            // Null and empty names are rejected without running the regex.
            return !string.IsNullOrEmpty(name) && qualifiedIdentifier.IsMatch(name);
        }

        private static string QuoteIdentifierIfNeeded(string name)
        {
            string trimmed = name.Trim();
            // Text that starts with a quote or bracket must be a complete qualified identifier and
            // is kept as written. Unquoted text is split on every dot, and each part is trimmed
            // and wrapped in backticks with inner backticks doubled, e.g. "a`b" becomes "`a``b`".
            if (trimmed.StartsWith("`", StringComparison.Ordinal) ||
                trimmed.StartsWith("\"", StringComparison.Ordinal) ||
                trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                if (!IsQualifiedIdentifier(trimmed))
                {
                    throw new ArgumentException(
                        "CommandText must be a table name when CommandType is TableDirect: " + name);
                }
                return trimmed;
            }
            return string.Join(".", trimmed.Split('.')
                .Select(part => "`" + part.Trim().Replace("`", "``") + "`"));
        }

        private CasStatement PrepareStatement(string serverSql, bool autoCommit, bool pinned = false)
        {
            // When a HOLDABLE prepare fails with either error code in the filter, the connection
            // is told to reject hold cursors and the prepare is retried once. The retry's flag is
            // recomputed, so it reflects HoldCursors after RejectHoldCursors.
            byte flag = PrepareFlag(serverSql, pinned);
            try
            {
                return CasStatement.Prepare(conn.Cas, conn.Codec, serverSql, flag, autoCommit);
            }
            catch (VeltaNexException e) when ((flag & (byte)CCIPrepareOption.CCI_PREPARE_HOLDABLE) != 0 &&
                (e.ErrorCode == -10027 || e.ErrorCode == -10028))
            {
                conn.RejectHoldCursors();
                return CasStatement.Prepare(conn.Cas, conn.Codec, serverSql,
                    PrepareFlag(serverSql, pinned), autoCommit);
            }
        }

        private byte PrepareFlag(string sql, bool pinned = false)
        {
            // Pinning applies only when requested and the CAS protocol is V7 or later. CALL is set
            // for the StoredProcedure type or call-like text, HOLDABLE when the connection holds
            // cursors, and INCLUDE_OID when IncludeOid is set.
            CCIPrepareOption flag = CCIPrepareOption.CCI_PREPARE_NORMAL;
            if (pinned && conn.Cas != null && conn.Cas.ProtocolVersion >= CasProtocol.ProtocolV7)
            {
                // The compiled plan stays in the XASL cache until this handle
                // is closed.
                flag |= CCIPrepareOption.CCI_PREPARE_XASL_CACHE_PINNED;
            }
            if (cmdType == CommandType.StoredProcedure || IsCallStatement(sql))
            {
                flag |= CCIPrepareOption.CCI_PREPARE_CALL;
            }
            if (conn.HoldCursors)
            {
                flag |= CCIPrepareOption.CCI_PREPARE_HOLDABLE;
            }
            if (IncludeOid)
            {
                flag |= CCIPrepareOption.CCI_PREPARE_INCLUDE_OID;
            }
            return (byte)flag;
        }

        internal static bool IsCallStatement(string sql)
        {
            // Collects up to the first six non-whitespace characters, lowercased, into a stack
            // buffer, then tests the prefixes "?=call" and "call". Example: "  ? = CALL f()"
            // yields "?=call" and returns true; "Select 1" gives false, and null or empty text
            // gives an empty prefix and false.
            Span<char> text = stackalloc char[6];
            int i = 0;
            string source = sql ?? string.Empty;
            foreach (char ch in source)
            {
                if (!char.IsWhiteSpace(ch))
                {
                    text[i++] = char.ToLowerInvariant(ch);
                    if (i == text.Length)
                    {
                        break;
                    }
                }
            }
            ReadOnlySpan<char> prefix = text.Slice(0, i);
            return prefix.StartsWith("?=call", StringComparison.Ordinal) ||
                prefix.StartsWith("call", StringComparison.Ordinal);
        }

        private VeltaNexDataType InferType(object value)
        {
            // Inference uses the value's runtime type; a NULL result means no mapping was found,
            // and STRING is used instead.
            VeltaNexDataType inferred = Protocol.ValueConverter.InferDataType(value.GetType());
            if (inferred != VeltaNexDataType.CCI_U_TYPE_NULL)
            {
                return inferred;
            }
            return VeltaNexDataType.CCI_U_TYPE_STRING;
        }

        // BLOB/CLOB parameters accept VeltaNexBlob/VeltaNexClob, byte[], strings
        // or streams; non-LOB values are wrapped into a LOB transparently.
        private object PrepareLobValue(VeltaNexDataType type, object value)
        {
            // Non-LOB types, and values that are null, DBNull or already LOB objects, pass
            // unchanged. Other values are written at offset 0 into a new BLOB or CLOB on this
            // connection: bytes as given, streams via WriteFrom, and strings or other values
            // encoded with the connection's ClobEncoding, even for a BLOB.
            if (type != VeltaNexDataType.CCI_U_TYPE_BLOB && type != VeltaNexDataType.CCI_U_TYPE_CLOB)
            {
                return value;
            }
            if (value == null || value is DBNull || value is VeltaNexLob || value is VeltaNexLobHandle)
            {
                return value;
            }
            VeltaNexLob lob = type == VeltaNexDataType.CCI_U_TYPE_BLOB ?
                new VeltaNexBlob(conn) : new VeltaNexClob(conn);
            switch (value)
            {
                case byte[] b:
                    lob.Write(0, b, 0, b.Length);
                    break;
                case string s:
                    byte[] bytes = Charsets.Encode(s, conn.ClobEncoding);
                    lob.Write(0, bytes, 0, bytes.Length);
                    break;
                case Stream st:
                    lob.WriteFrom(st);
                    break;
                default:
                    byte[] str = Charsets.Encode(Protocol.ValueConverter.ToInvariantString(value), conn.ClobEncoding);
                    lob.Write(0, str, 0, str.Length);
                    break;
            }
            return lob;
        }

        private List<BindValue> BuildBindValues(int[] map, out byte[] paramModes)
        {
            // map[i] is the collection index for marker i, so binds and modes come out in marker
            // order. Output and ReturnValue send null in OUT mode, InputOutput sends its value in
            // INOUT mode, and everything else is IN.
            List<BindValue> ordered = new List<BindValue>(map.Length);
            paramModes = new byte[map.Length];
            for (int i = 0; i < map.Length; i++)
            {
                VeltaNexParameter param = paramCollection[map[i]];
                object? value = param.Value;
                switch (param.Direction)
                {
                    case ParameterDirection.Output:
                    case ParameterDirection.ReturnValue:
                        paramModes[i] = (byte)CSQLIType.CCI_PARAM_MODE_OUT;
                        value = null;
                        break;
                    case ParameterDirection.InputOutput:
                        paramModes[i] = (byte)CSQLIType.CCI_PARAM_MODE_INOUT;
                        break;
                    default:
                        paramModes[i] = (byte)CSQLIType.CCI_PARAM_MODE_IN;
                        break;
                }
                VeltaNexDataType type = param.VeltaNexDataType;
                // Only a parameter declared as NULL type that carries a real value gets an
                // inferred type; a null value keeps the NULL type. ExecuteArray uses
                // IsTypeInferred instead.
                if (value != null && !(value is DBNull) && type == VeltaNexDataType.CCI_U_TYPE_NULL)
                {
                    type = InferType(value);
                }
                ordered.Add(new BindValue(type, PrepareLobValue(type, value), param.InnerVeltaNexDataType));
            }
            return ordered;
        }

        // Executes the current command text.
        private ExecutionContext Execute(bool forReader)
        {
            ValidateCommand();
            // Keys from an earlier execution are dropped before running, so GetGeneratedKeys never
            // returns stale keys after a failure.
            ClearGeneratedKeys();
            string sql = BuildSql();
            Stopwatch sw = Stopwatch.StartNew();
            // If CancelCount changes during the call, Cancel was used, the interruption counts as
            // user-driven, and the connection is left open.
            int cancelBefore = conn.CancelCount;
            try
            {
                return ExecuteCore(sql);
            }
            catch (VeltaNexException e) when (e.ErrorCode == ServerInterruptedError &&
                CommandTimeout > 0 && conn.DisconnectOnQueryTimeout && conn.CancelCount == cancelBefore)
            {
                // A query timeout that was not user-driven closes the
                // connection, then the original exception is rethrown.
                conn.Logger.Warn("Query timeout after {0} ms: closing the connection (disconnectOnQueryTimeout).",
                    sw.ElapsedMilliseconds);
                conn.Close();
                throw;
            }
            finally
            {
                sw.Stop();
                // Running in finally, the slow-query log also covers failed executions. It logs
                // the built SQL text, not the bound values.
                if (conn.LogSlowQueries && sw.ElapsedMilliseconds >= conn.SlowQueryThresholdMillis)
                {
                    conn.Logger.Warn("Slow query ({0} ms): {1}", sw.ElapsedMilliseconds, sql);
                }
            }
        }

        private ExecutionContext ExecuteCore(string sql)
        {
            // HoldCursors is read once. After a rejection, a cached handle for this SQL (prepared
            // holdable) is closed and forgotten, and the statement runs once more with holdable
            // false; a failure of that retry propagates.
            bool holdable = conn.HoldCursors;
            try
            {
                return ExecuteCore(sql, holdable);
            }
            catch (VeltaNexException e) when (holdable && (e.ErrorCode == -10027 || e.ErrorCode == -10028))
            {
                // The server rejected holdable cursors.
                conn.RejectHoldCursors();
                if (prepared != null && preparedSql == sql)
                {
                    CloseStatement(prepared);
                    prepared = null;
                }
                return ExecuteCore(sql, false);
            }
        }

        private ExecutionContext ExecuteCore(string sql, bool holdable)
        {
            // Autocommit and the timeout are read once before conn.Run; e.g. CommandTimeout 30
            // gives 30000 ms, and the long multiply avoids overflow before clamping.
            bool autoCommit = conn.GetAutoCommit();
            int timeoutMs = (int)Math.Min(int.MaxValue, CommandTimeout * 1000L);
            ExecutionContext ctx = conn.Run(() =>
            {
                ExecutionContext c = new ExecutionContext();
                c.Sql = sql;
                // Parsing and binding are redone on every execution, so the map always follows the
                // current parameter collection.
                SqlParameterParser.ParsedSql parsed = SqlParameterParser.Parse(sql, IsKnownParameter);
                c.Map = SqlParameterParser.Bind(parsed, ParametersList, paramCollection.IndexOf);

                // Reuse requires a valid handle and a match of both the built text and the parsed
                // server text.
                if (prepared != null && prepared.IsValid && preparedSql == sql &&
                    preparedServerSql == parsed.Sql)
                {
                    // Run the handle prepared by Prepare().
                    c.Statement = prepared;
                    // A borrowed handle is not closed by FinishExecution or on failure; it stays
                    // cached.
                    c.Owned = false;
                }
                else
                {
                    // A cached handle for this SQL that is invalid or whose server text differs is
                    // closed if still valid, then forgotten together with both texts.
                    if (prepared != null && preparedSql == sql)
                    {
                        if (prepared.IsValid)
                        {
                            CloseStatement(prepared);
                        }
                        prepared = null;
                        preparedSql = null;
                        preparedServerSql = null;
                    }

                    // The combined path needs no bound markers, no forced old protocol, no CALL
                    // flag and no key retrieval. Its result returns at once, skipping the
                    // marker-count check and bind building.
                    if (c.Map.Length == 0 && !conn.EnforceOldQueryProtocol &&
                        (PrepareFlag(parsed.Sql) & (byte)CCIPrepareOption.CCI_PREPARE_CALL) == 0 &&
                        !RetrieveGeneratedKeys)
                    {
                        // Combined prepare+execute.
                        c.Statement = CasStatement.PrepareAndExecute(conn.Cas, conn.Codec, parsed.Sql,
                            PrepareFlag(parsed.Sql), MaxRows, timeoutMs, autoCommit, holdable,
                            false, out ExecuteResult combined);
                        c.Result = combined;
                        c.Owned = true;
                        return c;
                    }

                    c.Statement = PrepareStatement(parsed.Sql, autoCommit);
                    c.Owned = true;
                }

                byte[] paramModes;
                List<BindValue> binds = BuildBindValues(c.Map, out paramModes);
                // The check applies only when the statement reports markers. Example: 3 markers
                // and 2 binds throws ER_NOT_BIND with "(statement has 3 markers, 2 bound)", after
                // closing an owned handle.
                if (c.Statement.ParameterCount != binds.Count && c.Statement.ParameterCount > 0)
                {
                    if (c.Owned)
                    {
                        CloseStatement(c.Statement);
                    }
                    throw new VeltaNexException((int)VeltaNexErrorCode.ER_NOT_BIND,
                        Messages.Get(MsgId.NotAllParametersAreBound) +
                        $" (statement has {c.Statement.ParameterCount} markers, {binds.Count} bound)");
                }
                try
                {
                    c.Result = c.Statement.Execute(binds, paramModes, MaxRows, timeoutMs,
                        autoCommit, holdable, RetrieveGeneratedKeys);
                }
                catch (VeltaNexException e) when (!c.Owned &&
                    (e.ErrorCode == -10024 || e.ErrorCode == (int)VeltaNexErrorCode.CAS_ER_SRV_HANDLE))
                {
                    // PREPARE_NOT_CALLED / invalid prepared handle: reprepare
                    // once on a fresh handle.
                    prepared = PrepareStatement(parsed.Sql, autoCommit,
                        e.ErrorCode == -10024);
                    c.Statement = prepared;
                    c.Result = c.Statement.Execute(binds, paramModes, MaxRows, timeoutMs,
                        autoCommit, holdable, RetrieveGeneratedKeys);
                }
                catch (VeltaNexException)
                {
                    // On other failures, a handle this execution created is closed; a borrowed
                    // cached handle is kept.
                    if (c.Owned)
                    {
                        CloseStatement(c.Statement);
                    }
                    throw;
                }
                return c;
            });

            // Statement type and column metadata are updated only after a successful execution.
            StatementType = ctx.Statement.StatementType;
            columnInfos = ctx.Statement.Columns;
            return ctx;
        }

        // Affected rows of an execution, summed over its non-SELECT results.
        private static int AffectedRows(ExecuteResult result)
        {
            // Without per-statement results this returns TotalCount, or -1 for a null result.
            // Otherwise it sums positive counts of non-SELECT results, e.g. INSERT 2, SELECT 5,
            // UPDATE 3 gives 5; a single UPDATE of 0 rows gives 0, and only SELECTs give -1.
            if (result?.Results == null || result.Results.Length == 0)
            {
                return result?.TotalCount ?? -1;
            }
            int total = 0;
            bool affected = false;
            foreach (ResultInfo info in result.Results)
            {
                if (info.StatementType != VeltaNexStatementType.VELTANEX_STMT_SELECT)
                {
                    affected = true;
                    if (info.ResultCount > 0)
                    {
                        total += info.ResultCount;
                    }
                }
            }
            return affected ? total : -1;
        }

        private void ReadOutParameters(ExecutionContext ctx)
        {
            // Nothing happens when every parameter is Input. Otherwise the first page is used, or
            // one row is fetched with Fetch(1, 1) when that page is missing or empty.
            bool anyOut = paramCollection.Cast<VeltaNexParameter>()
                .Any(p => p.Direction != ParameterDirection.Input);
            if (!anyOut)
            {
                return;
            }
            FetchResult page = ctx.Result.FirstPage;
            if (page == null || page.Rows.Count == 0)
            {
                page = conn.Run(() => ctx.Statement.Fetch(1, 1));
            }
            if (page.Rows.Count == 0)
            {
                return;
            }
            // OUT/INOUT values are returned as the first data row, after an
            // additional column at the front.
            object[] values = page.Rows[0].Values;
            // Marker p maps to column p + 1, so markers (IN a, OUT b) put values[2] into b.
            // Parameters whose column lies beyond the row keep their value, and a zero date throws
            // after earlier parameters were already assigned.
            for (int p = 0; p < ctx.Map.Length; p++)
            {
                VeltaNexParameter param = paramCollection[ctx.Map[p]];
                if (param.Direction != ParameterDirection.Input && p + 1 < values.Length)
                {
                    if (values[p + 1] is ZeroDateValue)
                    {
                        throw new VeltaNexException(VeltaNexErrorCode.ER_ILLEGAL_TIMESTAMP);
                    }
                    param.Value = values[p + 1];
                }
            }
        }

        private void FinishExecution(ExecutionContext ctx)
        {
            // KeysCollected prevents a second collection when ExecuteReaderInternal already
            // collected the keys.
            if (RetrieveGeneratedKeys && !ctx.KeysCollected)
            {
                // Keys not yet collected are kept before the statement closes.
                CollectGeneratedKeys(ctx);
            }
            if (ctx.Owned)
            {
                CloseStatement(ctx.Statement);
            }
        }

        // RetrieveGeneratedKeys: preserve the keys of the INSERT just executed,
        // ending the one autocommit transaction the server may leave open.
        private void CollectGeneratedKeys(ExecutionContext ctx)
        {
            // The flag is set first, so FinishExecution does not retry a collection that failed.
            // Only a valid INSERT handle is asked for keys, and the handle is copied to a local
            // for the lambda.
            ctx.KeysCollected = true;
            try
            {
                if (ctx.Statement.FirstStatementType == VeltaNexStatementType.VELTANEX_STMT_INSERT &&
                    ctx.Statement.IsValid)
                {
                    FetchResult rows = null;
                    int total = 0;
                    CasStatement source = ctx.Statement;
                    generatedKeysStatement = conn.Run(() => source.GetGeneratedKeys(out rows, out total));
                    generatedKeysRows = rows;
                    generatedKeysCount = total;
                }
            }
            finally
            {
                // Only the one autocommit transaction the server leaves open,
                // and only when nothing else holds a transaction: the user's
                // explicit transaction must not be committed.
                if (conn.GetAutoCommit() && conn.CurrentTransaction == null &&
                    conn.Cas != null && !conn.Cas.IsBroken && conn.Cas.InTransaction)
                {
                    conn.Cas.EndTransaction(true);
                }
            }
        }

        private void ClearGeneratedKeys()
        {
            // Runs at the start of each execution and schema-only prepare, and from Close.
            generatedKeysStatement = null;
            generatedKeysRows = null;
            generatedKeysCount = 0;
        }

        // Closes a statement: drops its server handle. An explicit
        // transaction stays active.
        internal void CloseStatement(CasStatement stmt)
        {
            // Returns silently for a null or closed handle, a missing or not-open connection, or
            // no CAS channel.
            if (stmt == null || stmt.IsClosed || conn == null ||
                conn.State != ConnectionState.Open || conn.Cas == null)
            {
                return;
            }
            try
            {
                bool autoCommit = conn.GetAutoCommit();
                // In autocommit mode a transaction the server started on its
                // own is committed before the handle is closed.
                if (autoCommit && conn.CurrentTransaction == null &&
                    conn.Cas.InTransaction && !conn.Cas.IsBroken && conn.OpenReaderCount == 0)
                {
                    conn.Cas.EndTransaction(true);
                }
                stmt.Close(autoCommit, conn.HoldCursors);
            }
            catch (VeltaNexException e) when (!e.IsCommunicationError)
            {
                // Errors when closing a statement are ignored (it may already
                // be invalid).
            }
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public VeltaNexCommand Clone()
        {
            // The constructor copies the text (trimmed again), connection and transaction. Fields
            // are then set directly, while the cached handle, reader, column metadata and keys are
            // not copied, so the clone starts unprepared.
            VeltaNexCommand clone = new VeltaNexCommand(cmdText, conn, transaction);
            clone.cmdType = cmdType;
            clone.cmdTimeout = cmdTimeout;
            clone.UpdatedRowSource = UpdatedRowSource;
            clone.FetchSize = FetchSize;
            clone.MaxRows = MaxRows;
            clone.RetrieveGeneratedKeys = RetrieveGeneratedKeys;
            clone.IncludeOid = IncludeOid;
            foreach (object p in paramCollection)
            {
                // Each parameter is cloned; positional names go through AddPositional so they stay
                // positional in the copy.
                VeltaNexParameter param = ((VeltaNexParameter)p).Clone();
                if (VeltaNexParameterCollection.IsPositionalName(param.ParameterName))
                {
                    clone.Parameters.AddPositional(param);
                }
                else
                {
                    clone.Parameters.Add(param);
                }
            }
            return clone;
        }

        internal void ReaderClosed(VeltaNexDataReader reader)
        {
            // Only the current reader clears the field, so an older reader closing late does not
            // detach a newer one.
            if (ReferenceEquals(dataReader, reader))
            {
                dataReader = null;
            }
        }

        // ------------------------------------------------- nested types

        private sealed class ExecutionContext
        {
            /// <summary>
            /// Owned means this execution created the handle, and the command or the reader must
            /// close it. Map holds the collection index for each marker, and KeysCollected guards
            /// against collecting keys twice.
            /// </summary>
            public CasStatement Statement;
            public ExecuteResult Result;
            public bool Owned;
            public int[] Map;
            public string Sql;
            public bool KeysCollected;
        }
    }
}
