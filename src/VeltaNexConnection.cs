/*
 * Implements an ADO.NET connection over one CAS session. Open builds a CasConnection from the
 * parsed properties, may ask the database for its charset, and then applies the configured
 * isolation level and lock timeout. Nearly every broker call goes through Run, which serializes
 * requests on one lock. Run also restores a lost session when no transaction is involved, returns
 * to the first host some time after a failover, and repeats a request once if it failed before it
 * could have run. CurrentTransaction tracks the single open transaction, and ending it restores
 * the auto-commit mode and isolation level saved when it began. The remaining members wrap single
 * broker functions (parameters, OIDs, collections, LOBs, schema lookups), and the schema lookups
 * back GetSchema.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// A connection to a VeltaNex broker: one CAS session, its transaction and its settings.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public sealed class VeltaNexConnection : DbConnection
    {
        // The schema collections of GetSchema besides MetaDataCollections: the schema type each
        // one reads, how many restrictions it takes and whether the first one is required.
        private static readonly (string Name, VeltaNexSchemaType Type, int Restrictions, bool Required)[] schemaCollections =
        {
            ("Tables", VeltaNexSchemaType.CCI_SCH_CLASS, 1, false),
            ("Views", VeltaNexSchemaType.CCI_SCH_VCLASS, 1, false),
            ("Columns", VeltaNexSchemaType.CCI_SCH_ATTRIBUTE, 2, false),
            ("Indexes", VeltaNexSchemaType.CCI_SCH_CONSTRAINT, 1, true),
            ("PrimaryKey", VeltaNexSchemaType.CCI_SCH_PRIMARY_KEY, 1, true),
            ("ForeignKeys", VeltaNexSchemaType.CCI_SCH_IMPORTED_KEYS, 1, true),
        };

        /// <summary>
        /// Run holds this lock for a whole request, including any reconnect and the one retry, so
        /// requests on this connection never overlap.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Kept exactly as given, password included. The getter may strip the password before
        /// returning it.
        /// </summary>
        private string connectionString = string.Empty;
        private ConnectionState state = ConnectionState.Closed;
        private IVeltaNexLogger logger;
        /// <summary>
        /// Built lazily by Logger from the current properties. The ConnectionString setter clears
        /// it so that new settings take effect.
        /// </summary>
        private IVeltaNexLogger defaultLogger;
        /// <summary>
        /// The session's auto-commit mode outside transactions. Open sets it from the properties,
        /// SetDatabaseParameter updates it, and EndTransaction restores it.
        /// </summary>
        private bool autoCommit = true;
        /// <summary>
        /// Once set by RejectHoldCursors, HoldCursors stays false for the rest of the session. Open
        /// clears it again.
        /// </summary>
        private bool holdCursorsRejected;
        /// <summary>
        /// The number of live readers, changed atomically. While it is nonzero, Run will not switch
        /// back to the first host. Open and Close reset it to 0.
        /// </summary>
        private int openReaders;
        /// <summary>
        /// Every Cancel raises this count, and it never goes down. CancelCount reads it with
        /// Volatile.Read.
        /// </summary>
        private int cancelCount;
        // Set while the session is on an alt host: when the failover happened.
        private long failedOverAt;

        public VeltaNexConnection() { }

        public VeltaNexConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        // --------------------------------------------------------- properties

        /// <summary>
        /// Refused while the connection is open. Once open, the password is left out unless
        /// persistsecurityinfo=true.
        /// </summary>
        public override string ConnectionString
        {
            // Returns the raw string when the connection is not open, when it has not been parsed,
            // or when PersistSecurityInfo is on. Otherwise it rebuilds the string without its
            // password entry.
            get
            {
                if (state != ConnectionState.Open || Properties == null || Properties.PersistSecurityInfo)
                {
                    return connectionString;
                }
                var builder = new VeltaNexConnectionStringBuilder(connectionString);
                builder.Remove(VeltaNexConnectionStringBuilder.Kw.Password);
                return builder.ConnectionString;
            }
            set
            {
                // Only a closed connection accepts a new string. Any other state throws, and the
                // state is named in the message.
                if (state != ConnectionState.Closed)
                {
                    throw new InvalidOperationException(
                        Messages.Get(MsgId.NotAllowedToChangeConnectionStringWhenStateIs) + " " + state);
                }
                // Parse runs before the field is assigned, so if it throws, the old string and
                // properties stay in place.
                Properties = VeltaNexConnectionProperties.Parse(value);
                connectionString = value;
                // Makes Logger build its default again from the new properties.
                defaultLogger = null;
            }
        }

        internal VeltaNexConnectionProperties Properties { get; private set; }

        internal CasConnection Cas { get; private set; }

        internal ValueCodec Codec { get; private set; }

        internal VeltaNexTransaction CurrentTransaction { get; private set; }

        public override ConnectionState State => state;

        public override string Database => Properties?.Database ?? string.Empty;

        /// <summary>
        /// Once a session exists, this reports the host actually in use, which differs from the
        /// configured server after a failover.
        /// </summary>
        public override string DataSource => Cas?.ActiveHost?.ToString() ?? Properties?.Server ?? string.Empty;

        /// <summary>
        /// Each read asks the broker through Run, so it throws when the connection is not open.
        /// </summary>
        public override string ServerVersion => Run(() => Cas.GetDbVersion(GetAutoCommit()));

        public override int ConnectionTimeout =>
            Properties?.ConnectionTimeoutSeconds ?? VeltaNexConnectionProperties.DefaultConnectionTimeoutSeconds;

        /// <summary>
        /// The connection's log. Unset, it is a trace log to the log file when logtraceapi,
        /// logtracenetwork or logslowqueries is on, and discards everything otherwise.
        /// </summary>
        public IVeltaNexLogger Logger
        {
            get
            {
                // A logger set explicitly always wins. Setting it to null goes back to the
                // default.
                if (logger != null)
                {
                    return logger;
                }
                if (defaultLogger == null)
                {
                    defaultLogger = Properties != null && (Properties.LogTraceApi || Properties.LogTraceNetwork || Properties.LogSlowQueries)
                        ? new VeltaNexTraceLogger(VeltaNexLogLevel.Debug, Properties.TraceFilePath)
                        : VeltaNexNoopLogger.Instance;
                }
                return defaultLogger;
            }
            set => logger = value;
        }

        internal bool HoldCursors => Properties.HoldCursors && Cas != null && Cas.SupportsHoldableResult && !holdCursorsRejected;

        internal void RejectHoldCursors() => holdCursorsRejected = true;

        internal bool EnforceOldQueryProtocol => Properties.EnforceOldQueryProtocol;

        internal bool DisconnectOnQueryTimeout => Properties.DisconnectOnQueryTimeout;

        internal bool LogSlowQueries => Properties.LogSlowQueries;

        internal int SlowQueryThresholdMillis => Properties.SlowQueryThresholdMillis;

        internal int CancelCount => Volatile.Read(ref cancelCount);

        internal int OpenReaderCount => openReaders;

        internal void ReaderOpened() => Interlocked.Increment(ref openReaders);

        internal void ReaderReleased() => Interlocked.Decrement(ref openReaders);

        /// <summary>
        /// After Open, the session's encoding comes first, because the auto-charset step may have
        /// replaced it. Before that comes the configured encoding, and then UTF-8.
        /// </summary>
        public Encoding GetEncoding() => Cas?.Encoding ?? Properties?.Encoding ?? Charsets.Utf8;

        internal Encoding ClobEncoding => GetEncoding();

        // ------------------------------------------------------- open, close

        public override void Open()
        {
            if (state == ConnectionState.Open)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.ConnectionAlreadyOpen));
            }
            if (Properties == null)
            {
                throw new VeltaNexException(Messages.Get(MsgId.ConnectionStringIsNULL));
            }
            // The broker session opens before any field changes. If cas.Open throws, the
            // connection is still Closed and there is nothing to undo.
            var cas = new CasConnection(Properties.ToSettings(Logger));
            cas.Open();
            // These per-session flags start afresh on every Open.
            Cas = cas;
            autoCommit = Properties.AutoCommit;
            holdCursorsRejected = false;
            openReaders = 0;
            NoteActiveHost();
            try
            {
                // The command below needs an open connection and a codec; the codec is made again
                // once the database's encoding is known.
                state = ConnectionState.Open;
                Codec = new ValueCodec(Cas);
                if (Properties.IsAutoCharset)
                {
                    // The charset query runs through the normal command path, which is why state
                    // must already be Open at this point.
                    using (var command = new VeltaNexCommand(Charsets.DatabaseCharsetSql, this))
                    {
                        int codeset = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                        Cas.SetEncoding(Charsets.ForDatabaseCodeset(codeset));
                    }
                }
                // The final codec is built once the encoding is settled, and it also receives the
                // owner and the zero-date behaviour.
                Codec = new ValueCodec(Cas) { Owner = this, ZeroDateTimeBehavior = Properties.ZeroDateTimeBehavior };
                if (Properties.IsolationLevel is VeltaNexIsolationLevel level)
                {
                    // The isolation level and lock timeout are sent only when configured.
                    // Otherwise the broker's own defaults apply.
                    Run(() => SetDbParameter(VeltaNexDatabaseParameter.CCI_PARAM_ISOLATION_LEVEL, (int)level));
                }
                if (Properties.LockTimeout is int lockTimeout)
                {
                    Run(() => SetDbParameter(VeltaNexDatabaseParameter.CCI_PARAM_LOCK_TIMEOUT, lockTimeout));
                }
            }
            catch (Exception)
            {
                // A failure after the session opened puts the connection back to Closed and closes
                // the session before rethrowing. No StateChange event is raised in that case.
                state = ConnectionState.Closed;
                Cas = null;
                Codec = null;
                cas.Close();
                throw;
            }
            // The event fires only after every setup step has succeeded.
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        /// <summary>
        /// Closes the session. An open transaction is only marked completed: the broker rolls it
        /// back when the session ends.
        /// </summary>
        public override void Close()
        {
            // Closing an already closed connection does nothing.
            if (state == ConnectionState.Closed)
            {
                return;
            }
            CurrentTransaction?.MarkCompleted();
            // Clearing the transaction lets a reopened connection begin a new one.
            CurrentTransaction = null;
            CasConnection cas = Cas;
            // State and Cas are cleared before the session closes, so EnsureOpen refuses any
            // further request even if cas.Close throws.
            state = ConnectionState.Closed;
            Cas = null;
            openReaders = 0;
            cas?.Close();
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string databaseName)
        {
            // Always throws. To use another database, close the connection, give it a new
            // connection string and open it again.
            throw new NotSupportedException(Messages.Get(MsgId.CantChangeDatabase));
        }

        /// <summary>
        /// The command is bound to this connection with no text set.
        /// </summary>
        public new VeltaNexCommand CreateCommand() => new VeltaNexCommand(null, this);

        protected override DbCommand CreateDbCommand() => CreateCommand();

        private void EnsureOpen()
        {
            // Both conditions are checked, since Open sets Cas before state and Close clears both.
            if (state != ConnectionState.Open || Cas == null)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.TheConnectionIsNotOpen));
            }
        }

        // Remembers when the session went to a host other than the first.
        private void NoteActiveHost()
        {
            // On Hosts[0] this stores 0. On another host at tick 5000 it stores 5000, and Run
            // measures rctime from that point.
            failedOverAt = Equals(Cas.ActiveHost, Properties.Hosts[0]) ? 0 : Math.Max(1, Environment.TickCount64);
        }

        /// <summary>
        /// Runs one request under the connection's lock. A read-only request that lost the
        /// connection outside a transaction runs once more on a new connection.
        /// </summary>
        internal T Run<T>(Func<T> request, [CallerMemberName] string caller = null)
        {
            // Everything below runs under sync, so two threads never interleave their requests on
            // the session.
            lock (sync)
            {
                EnsureOpen();
                // The caller's member name comes from CallerMemberName.
                if (Properties.LogTraceApi)
                {
                    Logger.Debug("{0}", caller);
                }
                // A connection lost by an earlier request comes back before this one, unless a
                // transaction was open on it.
                if (!Cas.IsOpen && CurrentTransaction == null && !Cas.WasInTransactionWhenLost)
                {
                    // A session lost in the middle of a transaction is not reconnected, so the
                    // request fails instead of quietly running outside that transaction.
                    Cas.Reconnect();
                    NoteActiveHost();
                }
                // After a failover, go back to the first host once rctime has passed, between
                // transactions and with no reader open.
                if (failedOverAt != 0 && CurrentTransaction == null && openReaders == 0 && !Cas.InTransaction
                    && !Cas.WasInTransactionWhenLost && Environment.TickCount64 - failedOverAt >= Properties.RcTimeSeconds * 1000L)
                {
                    Logger.Info("Trying to go back to the first host {0}", Properties.Hosts[0]);
                    // Reconnect may land on an alternate host again. NoteActiveHost then restarts
                    // the timer, or clears it if the first host was reached.
                    Cas.Reconnect();
                    NoteActiveHost();
                }
                try
                {
                    return request();
                }
                catch (VeltaNexException e) when (e.IsCommunicationError && !e.RequestMayHaveRun
                    && CurrentTransaction == null && !Cas.WasInTransactionWhenLost)
                {
                    Logger.Warn("Connection lost ([{0}] {1}); running {2} again on a new connection", e.ErrorCode, e.Message, caller);
                    Cas.Reconnect();
                    NoteActiveHost();
                    return request();
                }
            }
        }

        internal void Cancel()
        {
            // Not under the lock: the running command holds it.
            Interlocked.Increment(ref cancelCount);
            // The connection timeout, in milliseconds, limits the cancel request. With no session
            // nothing is sent, but the count still rises.
            Cas?.Cancel(ConnectionTimeout * 1000);
        }

        // -------------------------------------------------------- transactions

        public new VeltaNexTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);

        public new VeltaNexTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            // Unspecified keeps the current level. Levels with no broker equivalent, such as
            // ReadUncommitted or Snapshot, throw.
            switch (isolationLevel)
            {
                case IsolationLevel.ReadCommitted:
                    return BeginTransaction(VeltaNexIsolationLevel.TRAN_READ_COMMITTED);
                case IsolationLevel.RepeatableRead:
                    return BeginTransaction(VeltaNexIsolationLevel.TRAN_REPEATABLE_READ);
                case IsolationLevel.Serializable:
                    return BeginTransaction(VeltaNexIsolationLevel.TRAN_SERIALIZABLE);
                case IsolationLevel.Unspecified:
                    return BeginTransaction(VeltaNexIsolationLevel.TRAN_UNKNOWN_ISOLATION);
                default:
                    throw new ArgumentException(Messages.Get(MsgId.UnknownIsolationLevelNotSupported), nameof(isolationLevel));
            }
        }

        /// <summary>
        /// Begins a transaction; TRAN_UNKNOWN_ISOLATION keeps the connection's current level.
        /// </summary>
        public VeltaNexTransaction BeginTransaction(VeltaNexIsolationLevel isolationLevel)
        {
            EnsureOpen();
            // Only one transaction can be open at a time. A second BeginTransaction throws until
            // the first one ends.
            if (CurrentTransaction != null)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.NotSupported) + ": a transaction is already open");
            }
            // The transaction keeps the current auto-commit mode so that EndTransaction can
            // restore it.
            var transaction = new VeltaNexTransaction(this, isolationLevel, autoCommit);
            if (isolationLevel != VeltaNexIsolationLevel.TRAN_UNKNOWN_ISOLATION)
            {
                // The old level is read before the new one is set, so EndTransaction can put it
                // back. CurrentTransaction is assigned only after SetIsolationLevel succeeds.
                transaction.PreviousIsolationLevel = GetIsolationLevel();
                SetIsolationLevel(isolationLevel);
            }
            CurrentTransaction = transaction;
            return transaction;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

        internal void EndTransaction(bool commit)
        {
            VeltaNexTransaction transaction = CurrentTransaction;
            // The broker call runs while CurrentTransaction is still set, so Run will neither
            // reconnect nor repeat it if the connection drops.
            Run(() =>
            {
                Cas.EndTransaction(commit);
                return true;
            });
            // The transaction is cleared only after the broker accepts the commit or rollback. If
            // that call throws, the transaction stays current.
            CurrentTransaction = null;
            if (transaction != null)
            {
                autoCommit = transaction.PreviousAutoCommit;
                if (transaction.PreviousIsolationLevel != VeltaNexIsolationLevel.TRAN_UNKNOWN_ISOLATION)
                {
                    // Restoring the level goes through Run again, this time outside the
                    // transaction.
                    SetIsolationLevel(transaction.PreviousIsolationLevel);
                }
            }
        }

        internal void SetSavepoint(string name) => Savepoint(CasProtocol.SavepointSet, name);

        internal void RollbackToSavepoint(string name) => Savepoint(CasProtocol.SavepointRollback, name);

        private void Savepoint(byte mode, string name)
        {
            // Null or empty names are refused before anything is sent. The mode byte chooses
            // between setting a savepoint and rolling back to one.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(Messages.Get(MsgId.InvalidSavepointName), nameof(name));
            }
            Run(() =>
            {
                Cas.Savepoint(mode, name);
                return true;
            });
        }

        /// <summary>Auto-commit mode; always false while a transaction is open.</summary>
        public bool GetAutoCommit() => autoCommit && CurrentTransaction == null;

        public VeltaNexIsolationLevel GetIsolationLevel() =>
            (VeltaNexIsolationLevel)GetDatabaseParameter(VeltaNexDatabaseParameter.CCI_PARAM_ISOLATION_LEVEL);

        public void SetIsolationLevel(VeltaNexIsolationLevel isolationLevel)
        {
            // TRAN_UNKNOWN_ISOLATION has meaning only for BeginTransaction, so it is refused here.
            if (isolationLevel == VeltaNexIsolationLevel.TRAN_UNKNOWN_ISOLATION)
            {
                throw new ArgumentException(Messages.Get(MsgId.UnknownIsolationLevelNotSupported), nameof(isolationLevel));
            }
            SetDatabaseParameter(VeltaNexDatabaseParameter.CCI_PARAM_ISOLATION_LEVEL, (int)isolationLevel);
        }

        // ------------------------------------------------- broker functions

        public int GetDatabaseParameter(VeltaNexDatabaseParameter parameter) => Run(() => Cas.GetDbParameter(parameter));

        public void SetDatabaseParameter(VeltaNexDatabaseParameter parameter, int value)
        {
            Run(() => SetDbParameter(parameter, value));
            // The local auto-commit mirror changes only after the broker accepts the value. Any
            // nonzero value means auto-commit is on.
            if (parameter == VeltaNexDatabaseParameter.CCI_PARAM_AUTO_COMMIT)
            {
                autoCommit = value != 0;
            }
        }

        /// <summary>
        /// Returns true only so the call fits Run's Func&lt;T&gt;. Open calls it from inside Run.
        /// </summary>
        private bool SetDbParameter(VeltaNexDatabaseParameter parameter, int value)
        {
            Cas.SetDbParameter(parameter, value);
            return true;
        }

        /// <summary>Runs SQL texts in one request; each gets its own result.</summary>
        public VeltaNexBatchResult BatchExecute(string[] sqls) => Run(() => Cas.ExecuteBatch(sqls, GetAutoCommit(), Properties.QueryTimeoutSeconds * 1000));

        public object GetLastInsertId() => Run(() => Cas.GetLastInsertId());

        /// <summary>The row count of the last statement.</summary>
        public int GetRowCount() => Run(() => Cas.GetRowCount());

        public bool Ping() => Run(() => Cas.CheckCas());

        public void EndSession()
        {
            Run(() =>
            {
                Cas.EndSession();
                return true;
            });
        }

        public int GetCasStatus() => Run(() => Cas.GetCasStatus(ConnectionTimeout * 1000));

        public string GetQueryPlanOnly(string sql) => Run(() => Cas.GetQueryPlan(sql));

        // ----------------------------------------------------------- OIDs

        public void DropByOid(VeltaNexOid oid) => RunOidCommand(OidCommand.DROP_BY_OID, oid);

        /// <summary>
        /// A broker response code of 1 means the OID is an instance. Any other code yields false.
        /// </summary>
        public bool IsInstance(VeltaNexOid oid) => RunOidCommand(OidCommand.IS_INSTANCE, oid).ResponseCode == 1;

        public void GetReadLockByOid(VeltaNexOid oid) => RunOidCommand(OidCommand.GET_READ_LOCK_BY_OID, oid);

        public void GetWriteLockByOid(VeltaNexOid oid) => RunOidCommand(OidCommand.GET_WRITE_LOCK_BY_OID, oid);

        /// <summary>
        /// The class name is the rest of the response, decoded with the session's encoding.
        /// </summary>
        public string GetClassNameByOid(VeltaNexOid oid) =>
            RunOidCommand(OidCommand.GET_CLASS_NAME_BY_OID, oid).Reader.ReadRemainingString(Cas.Encoding);

        private CasResponse RunOidCommand(OidCommand command, VeltaNexOid oid) => Run(() => Cas.OidCommand(command, oid));

        // ---------------------------------------------------- collections

        public object[] GetCollectionValue(VeltaNexOid oid, string attributeName)
        {
            // The collection arrives as one typed value that fills the rest of the response. A
            // value that is not an object array comes back as null.
            PacketReader reader = RunCollectionCommand(VeltaNexCollectionCommand.GET_COLLECTION_VALUE, oid, attributeName, null, false, null).Reader;
            return Codec.ReadTypedValue(reader, reader.Remaining) as object[];
        }

        /// <summary>
        /// The broker returns the size as the response code.
        /// </summary>
        public int GetSizeOfCollection(VeltaNexOid oid, string attributeName) =>
            RunCollectionCommand(VeltaNexCollectionCommand.GET_SIZE_OF_COLLECTION, oid, attributeName, null, false, null).ResponseCode;

        public void AddElementToSet(VeltaNexOid oid, string attributeName, object value) =>
            RunCollectionCommand(VeltaNexCollectionCommand.ADD_ELEMENT_TO_SET, oid, attributeName, null, true, value);

        public void DropElementInSet(VeltaNexOid oid, string attributeName, object value) =>
            RunCollectionCommand(VeltaNexCollectionCommand.DROP_ELEMENT_IN_SET, oid, attributeName, null, true, value);

        public void InsertElementIntoSequence(VeltaNexOid oid, string attributeName, int index, object value) =>
            RunCollectionCommand(VeltaNexCollectionCommand.INSERT_ELEMENT_INTO_SEQUENCE, oid, attributeName, index, true, value);

        public void PutElementOnSequence(VeltaNexOid oid, string attributeName, int index, object value) =>
            RunCollectionCommand(VeltaNexCollectionCommand.PUT_ELEMENT_ON_SEQUENCE, oid, attributeName, index, true, value);

        public void DropElementInSequence(VeltaNexOid oid, string attributeName, int index) =>
            RunCollectionCommand(VeltaNexCollectionCommand.DROP_ELEMENT_IN_SEQUENCE, oid, attributeName, index, false, null);

        // A value goes as a bind value goes: its type byte, then the value.
        private CasResponse RunCollectionCommand(VeltaNexCollectionCommand command, VeltaNexOid oid, string attributeName,
            int? index, bool withValue, object value)
        {
            Action<PacketWriter> writeValue = null;
            if (withValue)
            {
                // Null and DBNull are sent with the NULL type. Any other value takes the type
                // inferred from its CLR type.
                VeltaNexDataType type = value == null || value is DBNull
                    ? VeltaNexDataType.CCI_U_TYPE_NULL : ValueConverter.InferDataType(value.GetType());
                // CollectionCommand calls this while it writes the request. Commands without a
                // value pass null instead.
                writeValue = writer => Codec.WriteBindValue(writer, type, value);
            }
            return Run(() => Cas.CollectionCommand(command, oid, attributeName, index, writeValue));
        }

        // ------------------------------------------------------------ LOBs

        internal byte[] LOBNewHandle(VeltaNexDataType lobType)
        {
            // Only BLOB and CLOB are accepted. Any other type throws before the broker is
            // contacted.
            if (lobType != VeltaNexDataType.CCI_U_TYPE_BLOB && lobType != VeltaNexDataType.CCI_U_TYPE_CLOB)
            {
                throw new VeltaNexException(Messages.Get(MsgId.NotAValidLOBType) + ": " + lobType);
            }
            return Run(() => Cas.LobNew(lobType));
        }

        /// <summary>
        /// Reads up to length bytes from the LOB at offset into buffer, starting at start, and
        /// returns the count the broker reports.
        /// </summary>
        internal int LOBReadInternal(VeltaNexLobHandle handle, long offset, byte[] buffer, int start, int length) =>
            Run(() => Cas.LobRead(handle.PackedLobHandleNoCopy, offset, buffer, start, length));

        /// <summary>
        /// Writes length bytes from buffer, starting at start, into the LOB at offset, and returns
        /// the count the broker reports.
        /// </summary>
        internal int LOBWriteInternal(VeltaNexLobHandle handle, long offset, byte[] buffer, int start, int length) =>
            Run(() => Cas.LobWrite(handle.PackedLobHandleNoCopy, offset, buffer, start, length));

        // ---------------------------------------------------------- schema

        /// <summary>
        /// Schema information of one kind; the reader owns the broker's result.
        /// </summary>
        public VeltaNexDataReader GetSchemaInfo(VeltaNexSchemaType type, string className, string attributeName,
            VeltaNexSchemaPatternMatch patternMatch)
        {
            int total = 0;
            // The lambda fills total as an out value, so total is valid only after Run returns.
            CasStatement statement = Run(() => CasStatement.SchemaInfo(Cas, Codec, type, className, attributeName, patternMatch, out total));
            // This hand-built single-result ExecuteResult lets the ordinary data reader walk the
            // schema rows.
            var result = new ExecuteResult
            {
                TotalCount = total,
                Results = new[] { new ResultInfo { StatementType = VeltaNexStatementType.VELTANEX_STMT_SELECT, ResultCount = total } },
            };
            return new VeltaNexDataReader(CreateCommand(), statement, result, true, CommandBehavior.Default, true);
        }

        public override DataTable GetSchema() => GetSchema("MetaDataCollections", null);

        public override DataTable GetSchema(string collectionName) => GetSchema(collectionName, null);

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            if (collectionName == null)
            {
                throw new ArgumentException(Messages.Get(MsgId.CollectionNameIsNull), nameof(collectionName));
            }
            int given = restrictionValues?.Length ?? 0;
            DataTable table;
            // MetaDataCollections lists itself with zero restrictions, followed by every entry of
            // schemaCollections. It accepts no restrictions of its own.
            if (string.Equals(collectionName, "MetaDataCollections", StringComparison.OrdinalIgnoreCase))
            {
                if (given > 0)
                {
                    throw new ArgumentException(Messages.Get(MsgId.IncorrectNumberOfFilters));
                }
                table = new DataTable("MetaDataCollections");
                table.Columns.Add("CollectionName", typeof(string));
                table.Columns.Add("NumberOfRestrictions", typeof(int));
                table.Rows.Add("MetaDataCollections", 0);
                foreach (var collection in schemaCollections)
                {
                    table.Rows.Add(collection.Name, collection.Restrictions);
                }
                return table;
            }
            foreach (var collection in schemaCollections)
            {
                // Names match case-insensitively. For example, "columns" with { "city", "name" }
                // passes the 2-restriction limit and sends both values as name patterns.
                if (!string.Equals(collection.Name, collectionName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (given > collection.Restrictions)
                {
                    throw new ArgumentException(Messages.Get(MsgId.IncorrectNumberOfFilters));
                }
                string className = given > 0 ? restrictionValues[0] : null;
                string attributeName = given > 1 ? restrictionValues[1] : null;
                // Indexes, PrimaryKey and ForeignKeys need a table name. A null first restriction
                // counts as missing.
                if (collection.Required && className == null)
                {
                    throw new ArgumentException(Messages.Get(MsgId.NoFiltersSpecified));
                }
                // Optional restrictions are name patterns; a required table name is exact.
                var match = VeltaNexSchemaPatternMatch.None;
                if (className != null && !collection.Required)
                {
                    match |= VeltaNexSchemaPatternMatch.ClassNamePattern;
                }
                if (attributeName != null)
                {
                    match |= VeltaNexSchemaPatternMatch.AttributeNamePattern;
                }
                table = new DataTable(collection.Name);
                using (VeltaNexDataReader reader = GetSchemaInfo(collection.Type, className, attributeName, match))
                {
                    // Column names and types come from the reader, so the table mirrors whatever
                    // the broker returns for that schema type.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                    }
                    // Rows.Add copies the array's items into a new row, so one array serves every
                    // row.
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                return table;
            }
            // A collection name that matches no entry throws.
            throw new ArgumentException(Messages.Get(MsgId.NotSupported) + ": " + collectionName, nameof(collectionName));
        }
    }
}
