/*
 * Wraps a statement's execution result as a forward-only ADO.NET data reader over one or more
 * result sets. The constructor computes RecordsAffected over every result of the batch, loads the
 * first page through LoadResult and registers itself on the connection's open-reader count. Read
 * walks the buffered page and asks the statement for further blocks by 1-based cursor position,
 * while NextResult asks the statement for the following result and skips those that are not
 * SELECT-like. Most column accessors go through RawValue or NonNullValue on the current row and
 * convert the stored object to the requested CLR type. Close gives back the reader count, closes
 * the statement or commits a pending auto-commit transaction, then notifies the command and may
 * close the connection and dispose the command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Data.Common;
using System.Text;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Read only, forward only result reader, now close to DbDataReader.
    /// </summary>
    public sealed class VeltaNexDataReader : DbDataReader
    {
        /// <summary>
        /// Source of MaxRows and FetchSize, and the target of CloseStatement, ReaderClosed and
        /// Dispose when the reader closes.
        /// </summary>
        private readonly VeltaNexCommand command;
        /// <summary>
        /// Taken from command.Connection once in the constructor; when it is null, ReaderOpened is
        /// skipped and countedOpen stays false.
        /// </summary>
        private readonly VeltaNexConnection conn;
        /// <summary>
        /// Supplies Columns and StatementType; LoadResult reads stmt.Columns at call time, so it
        /// runs only after stmt has moved to the result being loaded.
        /// </summary>
        private readonly CasStatement stmt;
        /// <summary>
        /// When true, Close hands stmt to command.CloseStatement; when false, Close may instead
        /// commit the transaction a held cursor left open.
        /// </summary>
        private readonly bool ownsStatement;
        /// <summary>
        /// When true, Close disposes the command in its finally block, after ReaderClosed has been
        /// called on it.
        /// </summary>
        private readonly bool disposeCommand;
        /// <summary>
        /// Rows asked for per Fetch call: the command's FetchSize when it is positive, otherwise
        /// CasStatement.DefaultFetchSize.
        /// </summary>
        private readonly int fetchSize;
        /// <summary>
        /// Fixed at construction from all results of the batch, so moving with NextResult never
        /// changes it.
        /// </summary>
        private readonly int recordsAffected;

        /// <summary>
        /// Tested as flags for SingleRow, SingleResult, SchemaOnly and CloseConnection; the
        /// commandBehavior property can change it, and later Read, NextResult and Close calls see
        /// the new value.
        /// </summary>
        private CommandBehavior behavior;//The behavior of the command which created this reader
        private ColumnMetaData[] columns;//Column infos of the current result set
        /// <summary>
        /// LoadResult sets it to 0 for results that are not SELECT-like, to 1 for CALL_SP, and caps
        /// it at command.MaxRows when that is positive.
        /// </summary>
        private int totalCount;        //rows in the cursor (SELECT), affected rows (DML/call) or result count (meta)
        /// <summary>
        /// Cleared in Close before ReaderReleased is called, so the count is given back once.
        /// </summary>
        private bool countedOpen;      //this reader holds a ReaderOpened() count on the connection

        /// <summary>
        /// Set only by EndOfResults; once true, NextResult returns false without asking the
        /// statement again.
        /// </summary>
        private bool noMoreResults;    //no further results in the statement
        /// <summary>
        /// Rows Read has returned in the current result; compared with totalCount for the MaxRows
        /// cap and with 1 for SingleRow, and reset to 0 by LoadResult.
        /// </summary>
        private int rowsRead;
        /// <summary>
        /// Set from the page's EndOfData flag or from an empty fetch; when set and the buffer is
        /// used up, Read stops without another fetch.
        /// </summary>
        private bool endOfData;
        /// <summary>
        /// True for SELECT, GET_STATS, EVALUATE, CALL and CALL_SP; while false, Read returns false
        /// at once.
        /// </summary>
        private bool isSelect;
        /// <summary>
        /// Row last returned by Read; null before the first Read, after the end and after each
        /// result change, and RawValue throws while it is null.
        /// </summary>
        private ResultRow current;
        private bool isClosed;

        /// <summary>
        /// Case-insensitive name map, built lazily by GetOrdinal; LoadResult sets it to null so the
        /// map is rebuilt for the next result's columns.
        /// </summary>
        private Dictionary<string, int> ordinals;
        /// <summary>
        /// Case-sensitive companion of ordinals, always replaced together with it, and tried first
        /// on lookup.
        /// </summary>
        private Dictionary<string, int> ordinalsExact;

        /// <summary>
        /// GetChars keys its cache on this row reference plus charsOrdinal, so chunked reads of one
        /// value do not rebuild or reread the text on each call.
        /// </summary>
        private ResultRow charsRow;    //cached text of the last char read
        private string charsValue;

        /// <summary>
        /// Rows of the page in use; LoadResult takes the first page from the ExecuteResult, and
        /// Read replaces it with each fetched page.
        /// </summary>
        private List<ResultRow> buffer = new List<ResultRow>();
        /// <summary>
        /// Index of current within buffer; -1 means no row of this page has been returned yet.
        /// </summary>
        private int bufferIndex = -1;
        /// <summary>
        /// 1-based cursor position of the next row to fetch; after a first page of 100 rows it is
        /// 101.
        /// </summary>
        private int nextCursor = 1;
        /// <summary>
        /// Ordinal whose text charsValue holds; -1 before GetChars has cached anything.
        /// </summary>
        private int charsOrdinal = -1;

        internal VeltaNexDataReader(VeltaNexCommand command, CasStatement stmt, ExecuteResult result,
            bool ownsStatement, CommandBehavior behavior, bool disposeCommand)
        {
            this.command = command;
            conn = command.Connection;
            this.stmt = stmt;
            this.ownsStatement = ownsStatement;
            this.behavior = behavior;
            this.disposeCommand = disposeCommand;
            // A FetchSize of 0 or below falls back to the statement default.
            fetchSize = command.FetchSize > 0 ? command.FetchSize : CasStatement.DefaultFetchSize;
            // Computed before LoadResult, from result.Results, which covers the whole batch rather
            // than only the first result.
            recordsAffected = ComputeRecordsAffected(result);

            // Loads the first result with the ExecuteResult's total and first page, so the first
            // Read can be served without a round trip.
            LoadResult(stmt.StatementType, result.TotalCount, result.FirstPage);
            // The open count is taken after LoadResult succeeds; Close releases it only when
            // countedOpen is set here.
            conn?.ReaderOpened();
            countedOpen = conn != null;

            //for non-select results, advance to the first real result
            if (!isSelect && stmt.StatementType != VeltaNexStatementType.VELTANEX_STMT_CALL_SP
                && result.Results.Length > 1)
            {
                // For a batch such as UPDATE then SELECT, this moves straight to the SELECT; if no
                // SELECT-like result follows, EndOfResults leaves the reader empty.
                // RecordsAffected is already fixed and does not change.
                NextResult();
            }
        }

        /// <summary>
        /// Sums over every ResultInfo of the batch, not only the current result, so the value stays
        /// the same for the reader's lifetime.
        /// </summary>
        private static int ComputeRecordsAffected(ExecuteResult result)
        {
            int affected = 0;
            bool any = false;
            foreach (ResultInfo info in result.Results)
            {
                if (info.StatementType is not (VeltaNexStatementType.VELTANEX_STMT_SELECT or VeltaNexStatementType.VELTANEX_STMT_GET_STATS
                    or VeltaNexStatementType.VELTANEX_STMT_EVALUATE or VeltaNexStatementType.VELTANEX_STMT_CALL or VeltaNexStatementType.VELTANEX_STMT_CALL_SP))
                {
                    any = true;
                    affected += Math.Max(0, info.ResultCount);
                }
            }
            // Only results that are not SELECT-like (as LoadResult sees them) count; negative counts
            // add 0. For SELECT, UPDATE of 3 and DELETE of -1 the result is 3. When every result is
            // SELECT-like, it is -1.
            return any ? affected : -1;
        }

        /// <summary>
        /// Resets every piece of per-result state for the result stmt now points at: columns,
        /// ordinal cache, select flag, row count, page buffer, cursor and current row. firstPage is
        /// null when called from NextResult or EndOfResults.
        /// </summary>
        private void LoadResult(VeltaNexStatementType type, int total, FetchResult firstPage)
        {
            columns = stmt.Columns ?? Array.Empty<ColumnMetaData>();
            // A null map makes the next GetOrdinal call rebuild it against the new columns.
            ordinals = null;
            isSelect = type == VeltaNexStatementType.VELTANEX_STMT_SELECT || type == VeltaNexStatementType.VELTANEX_STMT_GET_STATS
                || type == VeltaNexStatementType.VELTANEX_STMT_EVALUATE || type == VeltaNexStatementType.VELTANEX_STMT_CALL
                || type == VeltaNexStatementType.VELTANEX_STMT_CALL_SP;
            // Negative totals become 0, and results that are not SELECT-like get 0, so HasRows is
            // false for them.
            totalCount = isSelect ? Math.Max(0, total) : 0;
            if (type == VeltaNexStatementType.VELTANEX_STMT_CALL_SP)
            {
                // CALL_SP always reports one row, whatever total the server sent.
                totalCount = 1;
            }

            //MaxRows caps the rows a result set returns
            if (command.MaxRows > 0 && totalCount > command.MaxRows)
            {
                // With MaxRows 50 and a total of 200, totalCount becomes 50, and Read stops after
                // 50 rows at its rowsRead check even if more rows are buffered.
                totalCount = command.MaxRows;
            }

            // A null page gives an empty buffer, so the first Read goes straight to a fetch from
            // cursor 1.
            buffer = firstPage?.Rows ?? new List<ResultRow>();
            bufferIndex = -1;
            rowsRead = 0;
            // Rows already in the first page are skipped by the next fetch; a first page of 30
            // rows makes the next fetch start at 31.
            nextCursor = 1 + buffer.Count;
            // A null page leaves endOfData false, so Read is still allowed to fetch.
            endOfData = firstPage != null && firstPage.EndOfData;
            current = null;
        }

        /// <summary>
        /// Column meta data of the current result.
        /// </summary>
        public ColumnMetaData[] ColumnInfos => columns;

        /// <summary>
        /// Get/Set command behavior.
        /// </summary>
        public CommandBehavior commandBehavior { get => behavior; set => behavior = value; }

        /// <summary>
        /// Number of rows in the current result set.
        /// </summary>
        public int RowCount => totalCount;

        /// <summary>
        /// The type of the current result set.
        /// </summary>
        public VeltaNexStatementType StatementType => stmt.StatementType;

        /// <summary>
        /// Based on the reported or capped count rather than on rows actually read, so it can be
        /// true before the first Read.
        /// </summary>
        public override bool HasRows => totalCount > 0;

        public override int VisibleFieldCount => FieldCount;

        public override int Depth => 0;

        /// <summary>
        /// After EndOfResults the column array is empty, so this returns 0 while the reader is
        /// still open.
        /// </summary>
        public override int FieldCount
        {
            get
            {
                if (isClosed)
                {
                    throw new InvalidOperationException(Messages.Get(MsgId.InvalidAttemptToReadDataWhenReaderNotOpen));
                }
                return columns.Length;
            }
        }

        public override bool IsClosed => isClosed;

        public override int RecordsAffected => recordsAffected;

        public override object this[int ordinal] => GetValue(ordinal);

        /// <summary>
        /// Name lookup goes through GetOrdinal, which tries a case-sensitive match before a
        /// case-insensitive one.
        /// </summary>
        public override object this[string name] => GetValue(GetOrdinal(name));

        /// <summary>
        /// Advance to the next row.
        /// </summary>
        public override bool Read()
        {
            // The checks run in order: closed reader, result that is not SELECT-like, SingleRow
            // already used, row cap reached, and only then a buffer refill that may hit the
            // server.
            if (isClosed)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.InvalidAttemptToReadDataWhenReaderNotOpen));
            }
            if (!isSelect)
            {
                current = null;
                return false;
            }
            //SingleRow: at most one row, and only on the first call
            if ((behavior & CommandBehavior.SingleRow) != 0 && rowsRead >= 1)
            {
                current = null;
                return false;
            }
            // A totalCount of 0 does not stop reading here, so rows already in the first page are
            // still returned when the server reported no count; the refill check below then stops
            // without fetching.
            if (rowsRead >= totalCount && totalCount > 0)
            {
                current = null;
                return false;
            }
            if (bufferIndex + 1 >= buffer.Count)
            {
                // Trace with totalCount 250, fetchSize 100 and a first page of 100 rows: fetches
                // start at 101 and 201, the third page holds 50 rows, and at 250 rows read the
                // check above ends the result. If a page is flagged as the end before 250,
                // CheckNotTruncated throws.
                if (endOfData || totalCount == 0 || (nextCursor > totalCount && totalCount > 0))
                {
                    current = null;
                    CheckNotTruncated();
                    return false;
                }
                //fetch next block, one command
                FetchResult page = conn.Run(() => stmt.Fetch(nextCursor, fetchSize));
                buffer = page.Rows;
                bufferIndex = -1;
                nextCursor += buffer.Count;
                // An empty page also counts as the end, so Read never keeps asking for pages that
                // bring no rows.
                endOfData = page.EndOfData || buffer.Count == 0;
                if (buffer.Count == 0)
                {
                    current = null;
                    // Ending here with fewer rows than totalCount throws rather than returning
                    // false.
                    CheckNotTruncated();
                    return false;
                }
            }
            // The buffer index and rowsRead move together, so rowsRead counts every row across
            // pages.
            bufferIndex++;
            current = buffer[bufferIndex];
            // rowsRead feeds the MaxRows cap, the SingleRow check and the truncation check.
            rowsRead++;
            return true;
        }

        // a read-only or updatable cursor accompanies the result sets of a
        // SELECT statement (and nothing else): if the server closed it while the
        // result was still being read, tell the application instead of ending
        // the reader silently
        private void CheckNotTruncated()
        {
            // Throws only when a positive count was reported, fewer rows arrived, and SingleRow is
            // off; a SingleRow reader stops after one row by design and is exempt.
            if (totalCount > 0 && rowsRead < totalCount
                && (behavior & CommandBehavior.SingleRow) == 0)
            {
                // The message reports rowsRead and totalCount, for example 120 of 500 rows.
                throw new VeltaNexException(-21004,
                    $"The result ended after {rowsRead} of {totalCount} rows: the server closed the cursor because its transaction ended " +
                    "(a commit, a rollback, or an auto-commit statement on the same connection). Use holdcursors=true (the default) " +
                    "or read the result before running other commands.");
            }
        }

        /// <summary>
        /// Move to next result set (results of multi statements).
        /// </summary>
        public override bool NextResult()
        {
            if (isClosed)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.InvalidAttemptToReadDataWhenReaderNotOpen));
            }
            // Meta results and SchemaOnly never advance, and SingleResult stops once a SELECT-like
            // result has been reached. The reader is left with no columns, as if the last result
            // were read.
            if (stmt.IsMetaResult || noMoreResults || (behavior & CommandBehavior.SchemaOnly) != 0
                || (isSelect && (behavior & CommandBehavior.SingleResult) != 0))
            {
                // EndOfResults also empties the columns, so FieldCount becomes 0 and
                // GetSchemaTable returns null afterwards.
                EndOfResults();
                return false;
            }
            // Loops past results that are not SELECT-like: for SELECT, UPDATE, SELECT it loads the
            // UPDATE, finds isSelect false and loads the second SELECT before returning true.
            do
            {
                int total = 0;
                // total is set by stmt.NextResult inside the lambda and then passed to LoadResult
                // with a null page, so the new result's first Read fetches from cursor 1.
                bool hasResult = conn.Run(() => stmt.NextResult(out total));
                if (!hasResult)
                {
                    // When the statement has no further result, the reader is left empty and later
                    // NextResult calls return false at once through noMoreResults.
                    EndOfResults();
                    return false;
                }
                LoadResult(stmt.StatementType, total, null);
            } while (!isSelect);
            return true;
        }

        /// <summary>
        /// Marks the batch as finished and clears the reader to a state with no rows and no
        /// columns.
        /// </summary>
        private void EndOfResults()
        {
            noMoreResults = true;
            // LoadResult with an unknown type and a total of 0 clears the buffer, counts and
            // current row; it still takes stmt.Columns, hence the override below.
            LoadResult(VeltaNexStatementType.VELTANEX_STMT_UNKNOWN, 0, null);
            isSelect = false;
            columns = Array.Empty<ColumnMetaData>();
        }

        public override void Close()
        {
            // A second Close returns at once, so the count, the statement and the command are each
            // handled once.
            if (isClosed)
            {
                return;
            }
            isClosed = true;
            // The count is given back before the transaction check below, which requires
            // OpenReaderCount to be 0.
            if (countedOpen)
            {
                countedOpen = false;
                conn.ReaderReleased();
            }
            try
            {
                // Either the command closes the statement, or, when the command keeps it, the
                // transaction is committed only if the connection is open, conn.Cas exists and is
                // not broken, auto-commit is on, no CurrentTransaction exists, conn.Cas reports a
                // transaction and no reader is still open.
                if (ownsStatement)
                {
                    //covers commands that are not tracked in Readers, e.g. ExecuteScalar's throwaway command
                    command.CloseStatement(stmt);
                }
                else if (conn != null && conn.State == ConnectionState.Open && conn.Cas != null
                    && !conn.Cas.IsBroken && conn.GetAutoCommit() && conn.CurrentTransaction == null
                    && conn.Cas.InTransaction && conn.OpenReaderCount == 0)
                {
                    //auto-commit mode with hold cursors: the result is fully read,
                    //so end the transaction the result set started
                    try
                    {
                        // Only VeltaNexException is swallowed; any other exception propagates, but
                        // the finally block still runs.
                        conn.Cas.EndTransaction(commit: true);
                    }
                    catch (VeltaNexException)
                    {
                        //best effort
                    }
                }
            }
            finally
            {
                // In the finally block so the command is told this reader closed even if closing
                // the statement or committing throws.
                command.ReaderClosed(this);
                if ((behavior & CommandBehavior.CloseConnection) != 0 && conn != null)
                {
                    // With CloseConnection, closing the reader also closes the connection, after
                    // the command has been notified.
                    conn.Close();
                }
                if (disposeCommand)
                {
                    // The command is disposed last, after ReaderClosed has run on it.
                    command.Dispose();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the managed dispose path closes the reader; the base Dispose runs in both
            // cases.
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// DbEnumerator's second argument makes it close the reader when enumeration ends, which is
        /// requested only when CloseConnection is set.
        /// </summary>
        public override IEnumerator GetEnumerator() => new DbEnumerator(this, (behavior & CommandBehavior.CloseConnection) != 0);

        ////////////Get info

        private void CheckOrdinal(int ordinal)
        {
            // Shared by the column accessors; after EndOfResults every ordinal is out of range,
            // since the column array is empty.
            if (isClosed)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.InvalidAttemptToReadDataWhenReaderNotOpen));
            }
            if (ordinal < 0 || ordinal >= columns.Length)
            {
                throw new IndexOutOfRangeException("Column index " + ordinal + " is out of range.");
            }
        }

        public override string GetName(int ordinal)
        {
            CheckOrdinal(ordinal);
            string name = columns[ordinal].Name;
            // A column without a name is given its 1-based position as text, so an unnamed first
            // column is named "1".
            return name ?? (ordinal + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public string GetColumnName(int index) => GetName(index);

        public override int GetOrdinal(string name)
        {
            // Unlike the other accessors, a closed reader here throws with the ResultsetIsClosed
            // message.
            if (isClosed)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.ResultsetIsClosed));
            }
            if (ordinals == null)
            {
                // Built once per result; TryAdd keeps the first ordinal of a duplicate name, so
                // with columns "ID" and "id", GetOrdinal("id") gives 1 by exact match and
                // GetOrdinal("Id") gives 0 through the case-insensitive map.
                var exact = new Dictionary<string, int>(StringComparer.Ordinal);
                var exactIgnoreCase = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < columns.Length; i++)
                {
                    // Uses the same fallback names as GetName, so an unnamed third column is found
                    // as "3".
                    string colName = columns[i].Name ?? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    exact.TryAdd(colName, i);
                    exactIgnoreCase.TryAdd(colName, i);
                }
                ordinalsExact = exact;
                ordinals = exactIgnoreCase;
            }
            // A null name skips both maps and ends in the exception below.
            if (name != null)
            {
                if (ordinalsExact.TryGetValue(name, out int i) || ordinals.TryGetValue(name, out i))
                {
                    return i;
                }
            }
            //do not use Messages.NAMED_COLUMN_NOT_EXIST, because of different behaviors of JDBC and C#
            throw new IndexOutOfRangeException("Column '" + name + "' not found.");
        }

        public override string GetDataTypeName(int ordinal) => GetColumnTypeName(ordinal);

        public string GetColumnTypeName(int index)
        {
            CheckOrdinal(index);
            // Types missing from typeNames fall back to the enum member's name.
            return typeNames.TryGetValue(columns[index].Type, out string typeName) ? typeName : columns[index].Type.ToString();
        }

        public VeltaNexDataType GetColumnDataType(int index)
        {
            CheckOrdinal(index);
            return columns[index].Type;
        }

        public override Type GetFieldType(int ordinal) => GetColumnType(ordinal);

        public Type GetColumnType(int index)
        {
            CheckOrdinal(index);
            return ClrTypeOf(columns[index]);
        }

        internal static Type ClrTypeOf(ColumnMetaData c)
        {
            // a NUMERIC with precision over 28 digits does not fit into .NET decimal
            // (96-bit) and is exposed as its exact string representation instead
            if (c.Type == VeltaNexDataType.CCI_U_TYPE_NUMERIC && c.Precision > ValueCodec.MaxDecimalPrecision)
            {
                return typeof(string);
            }
            // Used by GetColumnType, the schema table's DataType and SchemaDefaultValue, so all
            // three agree on the precision rule.
            return ClrTypeOf(c.Type);
        }

        internal static Type ClrTypeOf(VeltaNexDataType type)
        {
            // Types not listed here, including CCI_U_TYPE_FIRST, map to object.
            switch (type)
            {
                case VeltaNexDataType.CCI_U_TYPE_CHAR:
                case VeltaNexDataType.CCI_U_TYPE_STRING:
                case VeltaNexDataType.CCI_U_TYPE_NCHAR:
                case VeltaNexDataType.CCI_U_TYPE_VARNCHAR:
                case VeltaNexDataType.CCI_U_TYPE_ENUM:
                case VeltaNexDataType.CCI_U_TYPE_JSON:
                    return typeof(string);
                case VeltaNexDataType.CCI_U_TYPE_SHORT:
                    return typeof(short);
                case VeltaNexDataType.CCI_U_TYPE_USHORT:
                    return typeof(ushort);
                case VeltaNexDataType.CCI_U_TYPE_INT:
                    return typeof(int);
                case VeltaNexDataType.CCI_U_TYPE_UINT:
                    return typeof(uint);
                case VeltaNexDataType.CCI_U_TYPE_BIGINT:
                    return typeof(long);
                case VeltaNexDataType.CCI_U_TYPE_UBIGINT:
                    return typeof(ulong);
                case VeltaNexDataType.CCI_U_TYPE_FLOAT:
                    return typeof(float);
                // MONETARY is reported as double, like DOUBLE.
                case VeltaNexDataType.CCI_U_TYPE_MONETARY:
                case VeltaNexDataType.CCI_U_TYPE_DOUBLE:
                    return typeof(double);
                case VeltaNexDataType.CCI_U_TYPE_NUMERIC:
                    return typeof(decimal);
                case VeltaNexDataType.CCI_U_TYPE_DATE:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMP:
                case VeltaNexDataType.CCI_U_TYPE_DATETIME:
                    return typeof(DateTime);
                case VeltaNexDataType.CCI_U_TYPE_TIME:
                    return typeof(TimeSpan);
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMETZ:
                case VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ:
                case VeltaNexDataType.CCI_U_TYPE_TIMETZ:
                    return typeof(VeltaNexDateTimeTz);
                case VeltaNexDataType.CCI_U_TYPE_OBJECT:
                case VeltaNexDataType.CCI_U_TYPE_GRAPH_OBJECT:
                    return typeof(VeltaNexOid);
                // A RESULTSET column is reported as long.
                case VeltaNexDataType.CCI_U_TYPE_RESULTSET:
                    return typeof(long);
                case VeltaNexDataType.CCI_U_TYPE_BIT:
                case VeltaNexDataType.CCI_U_TYPE_VARBIT:
                    return typeof(byte[]);
                case VeltaNexDataType.CCI_U_TYPE_SET:
                case VeltaNexDataType.CCI_U_TYPE_MULTISET:
                case VeltaNexDataType.CCI_U_TYPE_SEQUENCE:
                    return typeof(object[]);
                case VeltaNexDataType.CCI_U_TYPE_CLOB:
                    return typeof(VeltaNexClob);
                case VeltaNexDataType.CCI_U_TYPE_BLOB:
                    return typeof(VeltaNexBlob);
                default:
                    return typeof(object);
            }
        }

        public int GetColumnCount() => FieldCount;

        public override DataTable GetSchemaTable()
        {
            if (isClosed)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.InvalidAttemptToReadDataWhenReaderNotOpen));
            }
            // No columns, as after EndOfResults, gives null rather than an empty table.
            if (columns.Length == 0)
            {
                return null;
            }
            var schema = new DataTable("SchemaTable");
            schema.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
            schema.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            schema.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(short));
            schema.Columns.Add(SchemaTableColumn.NumericScale, typeof(short));
            schema.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
            schema.Columns.Add("IsReverseUnique", typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            schema.Columns.Add("IsForeignKey", typeof(bool));
            schema.Columns.Add("IsPrimaryKey", typeof(bool));
            schema.Columns.Add("IsShared", typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.BaseCatalogName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            schema.Columns.Add(SchemaTableColumn.ProviderType, typeof(int));
            schema.Columns.Add("ProviderTypeName", typeof(string));
            schema.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.DefaultValue, typeof(string));
            schema.Columns.Add(SchemaTableColumn.IsAliased, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsExpression, typeof(bool));
            schema.Columns.Add("IsIdentity", typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsRowVersion, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsHidden, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));

            for (int i = 0; i < columns.Length; i++)
            {
                ColumnMetaData col = columns[i];
                DataRow row = schema.NewRow();
                row[SchemaTableColumn.ColumnName] = GetName(i);
                row[SchemaTableColumn.ColumnOrdinal] = i;
                // ColumnSize takes the column's Precision, the same figure used for
                // NumericPrecision.
                row[SchemaTableColumn.ColumnSize] = col.Precision;
                // Precision outside 0..32767 would not fit the short column and is left DBNull.
                if (col.Precision >= 0 && col.Precision <= short.MaxValue)
                {
                    row[SchemaTableColumn.NumericPrecision] = (short)col.Precision;
                }
                if (col.Scale >= 0)
                {
                    row[SchemaTableColumn.NumericScale] = col.Scale;
                }
                row[SchemaTableColumn.IsUnique] = col.IsUniqueKey || col.IsPrimaryKey;
                row["IsReverseUnique"] = col.IsReverseUnique;
                row[SchemaTableColumn.IsKey] = col.IsPrimaryKey;
                row["IsForeignKey"] = col.IsForeignKey;
                row["IsPrimaryKey"] = col.IsPrimaryKey;
                row["IsShared"] = col.IsShared;
                // BaseCatalogName comes from the connection's Database, or null when there is no
                // connection.
                row[SchemaTableOptionalColumn.BaseCatalogName] = conn?.Database;
                // Falls back to the display name from GetName when the server sent no real column
                // name.
                row[SchemaTableColumn.BaseColumnName] = string.IsNullOrEmpty(col.RealName) ? GetName(i) : col.RealName;
                row[SchemaTableColumn.BaseSchemaName] = DBNull.Value;
                row[SchemaTableColumn.BaseTableName] = string.IsNullOrEmpty(col.Table) ? DBNull.Value : col.Table;
                row[SchemaTableColumn.DataType] = ClrTypeOf(col);
                row[SchemaTableColumn.ProviderType] = (int)col.Type;
                row["ProviderTypeName"] = GetColumnTypeName(i);
                row[SchemaTableColumn.AllowDBNull] = col.IsNullable;
                row[SchemaTableOptionalColumn.DefaultValue] = SchemaDefaultValue(col) ?? (object)DBNull.Value;
                // A real name "emp_id" shown as "id" counts as aliased, while "ID" shown as "id"
                // does not, since the comparison ignores case.
                row[SchemaTableColumn.IsAliased] = !string.IsNullOrEmpty(col.RealName)
                    && !string.Equals(col.RealName, col.Name, StringComparison.OrdinalIgnoreCase);
                // A column without a source table is treated as an expression and, below, as
                // read-only.
                row[SchemaTableColumn.IsExpression] = string.IsNullOrEmpty(col.Table);
                row["IsIdentity"] = col.IsAutoIncrement;
                row[SchemaTableOptionalColumn.IsAutoIncrement] = col.IsAutoIncrement;
                row[SchemaTableOptionalColumn.IsRowVersion] = false;
                row[SchemaTableOptionalColumn.IsHidden] = false;
                row[SchemaTableColumn.IsLong] =
                    col.Type == VeltaNexDataType.CCI_U_TYPE_BLOB || col.Type == VeltaNexDataType.CCI_U_TYPE_CLOB;
                row[SchemaTableOptionalColumn.IsReadOnly] = string.IsNullOrEmpty(col.Table);
                schema.Rows.Add(row);
            }
            return schema;
        }

        /// <summary>
        /// The table column default value, converted to the text form ColumnSchema.DefaultValue expects
        /// (printable literal without quotes), or null when there is none.
        /// </summary>
        internal static string SchemaDefaultValue(ColumnMetaData c)
        {
            string defaultValue = c.DefaultValue;
            // Blank text and the word NULL in any case or with surrounding spaces both mean no
            // default.
            if (string.IsNullOrWhiteSpace(defaultValue) || string.Equals(defaultValue.Trim(), "NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            defaultValue = defaultValue.Trim();
            // drop enclosing quotes of character literals ('abc' -> abc)
            if (defaultValue.Length >= 2 && defaultValue[0] == '\'' && defaultValue[^1] == '\'')
            {
                // Doubled quotes inside the literal become single ones: 'it''s' yields it's.
                defaultValue = defaultValue.Substring(1, defaultValue.Length - 2).Replace("''", "'");
            }
            // types whose default cannot be exposed as a typed value (e.g. a monetary with a currency prefix)
            // are omitted; the rest are validated like the Java implementation
            Type clrType = ClrTypeOf(c);
            // String-typed columns, including NUMERIC columns exposed as string, return the
            // unquoted text without any parse check.
            if (clrType == typeof(string))
            {
                return defaultValue;
            }
            try
            {
                // Raw bytes, collections and untyped columns never expose a default.
                if (clrType == typeof(byte[]) || clrType == typeof(object[]) || clrType == typeof(object))
                {
                    return null;
                }
                if (clrType == typeof(TimeSpan))
                {
                    // Convert.ChangeType cannot target TimeSpan, so TIME defaults are checked with
                    // TimeSpan.Parse instead.
                    TimeSpan.Parse(defaultValue, System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    // Only a parse check; the text is returned, not the converted value. An INT
                    // default "12" or "'12'" yields "12", while "abc" throws and yields null.
                    // Types string cannot convert to, such as the reader's own date, LOB or OID
                    // types, also fail here and yield null.
                    Convert.ChangeType(defaultValue, clrType, System.Globalization.CultureInfo.InvariantCulture);
                }
                return defaultValue;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Raw decoded value of the column in the current row, without DBNull conversion.
        /// </summary>
        private object RawValue(int ordinal)
        {
            // The ordinal is checked before the current row, so a bad ordinal throws
            // IndexOutOfRangeException even when there is no row.
            CheckOrdinal(ordinal);
            if (current == null)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.NoCurrentRow));
            }
            object value = current.Values[ordinal];
            if (value is ZeroDateValue)
            {
                // A zero date sentinel throws here, so every accessor built on RawValue, IsDBNull
                // included, throws for it.
                throw new VeltaNexException(VeltaNexErrorCode.ER_ILLEGAL_TIMESTAMP);
            }
            return value;
        }

        // throws when the current column is NULL; for non-nullable
        // accessors such as GetDateTime and GetDecimal
        private object NonNullValue(int ordinal)
        {
            object value = RawValue(ordinal);
            if (value == null || value is DBNull)
            {
                throw new InvalidCastException("Column " + ordinal + " contains a NULL value; check IsDBNull first.");
            }
            return value;
        }

        /// <summary>
        /// A stored null becomes DBNull.Value; any other value is returned as stored, without
        /// conversion.
        /// </summary>
        public override object GetValue(int ordinal) => RawValue(ordinal) ?? DBNull.Value;

        // object-producing convenience accessors; the port drops
        // the legacy ColumnValue wrapper, so these simply expose the typed value
        public object GetObject(int index) => GetValue(index);

        public object GetObject(string name) => GetValue(GetOrdinal(name));

        public override int GetValues(object[] values)
        {
            // Copies min(values.Length, FieldCount) values: an array of 3 with 5 columns receives
            // the first 3 and the result is 3.
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override bool IsDBNull(int ordinal)
        {
            // Both a stored null and a stored DBNull count as NULL.
            object value = RawValue(ordinal);
            return value == null || value is DBNull;
        }

        // every accessor throws InvalidCastException when the value is
        // NULL; check IsDBNull or read GetFieldValue<T> for nullable types
        public override bool GetBoolean(int ordinal)
        {
            object value = NonNullValue(ordinal);
            switch (value)
            {
                case bool b:
                    return b;
                case string s:
                    // Text is trimmed and matched ignoring case, so " Yes " gives true and "N"
                    // gives false; any other text, such as "2", throws.
                    string text = s.Trim();
                    if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)
                        || text.Equals("y", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase)
                        || text.Equals("n", StringComparison.OrdinalIgnoreCase) || text.Equals("no", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    throw new InvalidCastException("Can't convert '" + s + "' to Boolean.");
                case byte[] bytes:
                    // Bit values look only at the first byte: {0x01, 0x00} gives true, while an
                    // empty array gives false.
                    return bytes.Length != 0 && bytes[0] != 0;
                default:
                    // Numeric values go through Convert, so any nonzero number gives true.
                    return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public override byte GetByte(int ordinal)
        {
            object value = NonNullValue(ordinal);
            if (value is byte[] bytes)
            {
                // Only the first byte of a bit value is returned; an empty array gives 0.
                return bytes.Length == 0 ? (byte)0 : bytes[0];
            }
            return Convert.ToByte(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            // A NULL value returns 0 before dataOffset or buffer are checked.
            CheckOrdinal(ordinal);
            VeltaNexDataType columnType = columns[ordinal].Type;
            object value = RawValue(ordinal);
            if (value == null || value is DBNull)
            {
                return 0;
            }
            if (dataOffset < 0)
            {
                throw new IndexOutOfRangeException(Messages.Get(MsgId.DataOffsetMustBeValidPositionInField));
            }
            VeltaNexLob lob = value as VeltaNexLob;
            byte[] bytesValue = value as byte[];
            string textValue = value as string;
            if (lob == null && bytesValue == null && textValue == null)
            {
                throw new VeltaNexException(Messages.Get(MsgId.GetBytesCanBeCalledOnlyOnBinaryColumns) + ": " + columnType);
            }

            // String length is measured in bytes of the connection's encoding rather than in
            // characters; under UTF-8 the one-character text "é" counts 2.
            long valueLength = lob != null ? lob.Length : (bytesValue != null ? bytesValue.Length : conn.GetEncoding().GetByteCount(textValue));
            if (buffer == null)
            {
                // A null buffer is the ADO.NET way to ask for the total length; nothing is copied.
                return valueLength;
            }
            if (bufferOffset < 0 || bufferOffset > buffer.Length)
            {
                throw new IndexOutOfRangeException(Messages.Get(MsgId.BufferIndexMustBeValidIndexInBuffer));
            }
            if (buffer.Length < bufferOffset + length)
            {
                throw new ArgumentException(Messages.Get(MsgId.BufferNotLargeEnoughToHoldRequestedData));
            }
            // An offset at or past the end is not an error and copies nothing.
            if (dataOffset >= valueLength)
            {
                return 0;
            }
            // With a length of 10, a dataOffset of 8 and a request of 5, only 2 bytes are copied.
            int count = (int)Math.Min(length, valueLength - dataOffset);
            if (lob != null)
            {
                return lob.Read(dataOffset, buffer, bufferOffset, count);
            }
            if (bytesValue == null)
            {
                // Text is encoded again on each call, so chunked reads of a long string repeat the
                // encoding.
                bytesValue = conn.GetEncoding().GetBytes(textValue);
            }
            Buffer.BlockCopy(bytesValue, (int)dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override char GetChar(int ordinal)
        {
            object value = NonNullValue(ordinal);
            if (value is string text)
            {
                // Only the first character of a string is returned; an empty string throws.
                if (text.Length == 0)
                {
                    throw new InvalidCastException("Empty string can't be converted to Char.");
                }
                return text[0];
            }

            return Convert.ToChar(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Get characters from th column value.
        /// </summary>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            CheckOrdinal(ordinal);
            object value = RawValue(ordinal);
            if (value == null || value is DBNull)
            {
                return 0;
            }
            string fullValue;
            // The cache applies only while the same row object is current and the same ordinal is
            // asked for; a new Read or another column rebuilds it.
            if (ReferenceEquals(charsRow, current) && charsOrdinal == ordinal && charsValue != null)
            {
                fullValue = charsValue;
            }
            else
            {
                // A CLOB is read whole as text; other values take GetString's formatting, so a
                // DATE reads as its yyyy-MM-dd text.
                fullValue = value is VeltaNexClob clob ? clob.GetString() : GetString(ordinal);
                charsRow = current;
                charsOrdinal = ordinal;
                charsValue = fullValue;
            }
            if (buffer == null)
            {
                // A null buffer returns the length in characters of the full text.
                return fullValue.Length;
            }
            if (bufferOffset < 0 || bufferOffset > buffer.Length)
            {
                throw new IndexOutOfRangeException(Messages.Get(MsgId.BufferIndexMustBeValidIndexInBuffer));
            }
            if (buffer.Length < bufferOffset + length)
            {
                throw new ArgumentException(Messages.Get(MsgId.BufferNotLargeEnoughToHoldRequestedData));
            }
            if (dataOffset < 0)
            {
                throw new IndexOutOfRangeException(Messages.Get(MsgId.DataOffsetMustBeValidPositionInField));
            }
            if (dataOffset >= fullValue.Length)
            {
                return 0;
            }
            // With a 10-character value, a dataOffset of 7 and a request of 5, 3 characters are
            // copied.
            int count = (int)Math.Min(length, fullValue.Length - dataOffset);
            fullValue.CopyTo((int)dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override DateTime GetDateTime(int ordinal)
        {
            object value = NonNullValue(ordinal);
            switch (value)
            {
                case DateTime dt:
                    return dt;
                case TimeSpan ts:
                    // A TIME value is added to the fixed base day set in this line, so 13:45 gives
                    // that day at 13:45.
                    return new DateTime(1970, 1, 1).Add(ts);
                case VeltaNexDateTimeTz dtz:
                    // The time zone is dropped and only the DateTime part is returned.
                    return dtz.DateTime;
                case string s:
                    return ValueConverter.ToDateTime(s);
                default:
                    return Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Get <see cref="TimeSpan"/> value of a TIME value.
        /// </summary>
        public TimeSpan GetTimeSpan(int ordinal)
        {
            object value = NonNullValue(ordinal);
            switch (value)
            {
                case TimeSpan ts:
                    return ts;
                case DateTime dt:
                    // A DATE or DATETIME gives only its time of day; the date part is lost.
                    return dt.TimeOfDay;
                case VeltaNexDateTimeTz dtz:
                    return dtz.DateTime.TimeOfDay;
                default:
                    return ValueConverter.ToTimeOfDay(value);
            }
        }

        /// <summary>
        /// Get VeltaNexClient specific <see cref="VeltaNexDateTimeTz"/> value. Supported only for WITH TIME ZONE, etc.
        /// </summary>
        public VeltaNexDateTimeTz GetDateTimeTz(int ordinal) =>
            ValueConverter.ToDateTimeTz(NonNullValue(ordinal));

        /// <summary>
        /// Get <see cref="DateTimeOffset"/> value. Supported only for WITH TIME ZONE, etc.
        /// </summary>
        public DateTimeOffset GetDateTimeOffset(int ordinal)
        {
            object value = NonNullValue(ordinal);
            // A stored DateTimeOffset is returned as is; anything else goes through
            // VeltaNexDateTimeTz.
            return value is DateTimeOffset dateTimeOffset
                ? dateTimeOffset
                : ValueConverter.ToDateTimeTz(value).ToDateTimeOffset();
        }

        public override decimal GetDecimal(int ordinal)
        {
            object value = NonNullValue(ordinal);
            if (value is string text)
            {
                // Text values, as used for NUMERIC columns too wide for decimal, are parsed with
                // sign, exponent and thousands allowed: "1.5E3" gives 1500, and magnitudes beyond
                // decimal's range throw OverflowException.
                return decimal.Parse(text, System.Globalization.NumberStyles.AllowLeadingWhite
                    | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign
                    | System.Globalization.NumberStyles.AllowTrailingSign | System.Globalization.NumberStyles.AllowDecimalPoint
                    | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent,
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override double GetDouble(int ordinal)
        {
            object value = NonNullValue(ordinal);
            // Text is parsed with the invariant culture, so "2.5" always reads with a dot as the
            // decimal separator.
            return value is string text
                ? double.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override float GetFloat(int ordinal)
        {
            object value = NonNullValue(ordinal);
            return value is string text
                ? float.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override Guid GetGuid(int ordinal)
        {
            object value = NonNullValue(ordinal);
            switch (value)
            {
                case Guid g:
                    return g;
                case string s:
                    // Text is trimmed before parsing; a byte array must be exactly 16 bytes, and
                    // any other length throws.
                    return new Guid(s.Trim());
                case byte[] bytes when bytes.Length == 16:
                    return new Guid(bytes);
                default:
                    throw new InvalidCastException("Can't convert the value to Guid.");
            }
        }

        public override short GetInt16(int ordinal)
        {
            object value = NonNullValue(ordinal);
            // Text parsing accepts only integer syntax, so "12.0" throws FormatException, while a
            // stored double goes through Convert, which rounds half to even: 2.5 gives 2.
            return value is string text
                ? short.Parse(text, System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToInt16(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override int GetInt32(int ordinal)
        {
            object value = NonNullValue(ordinal);
            // Same rules as GetInt16: "42" parses, "42.0" throws, and a double 3.5 converts to 4.
            return value is string text
                ? int.Parse(text, System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override long GetInt64(int ordinal)
        {
            object value = NonNullValue(ordinal);
            // Same rules as GetInt16, with long's range.
            return value is string text
                ? long.Parse(text, System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override string GetString(int ordinal)
        {
            object value = NonNullValue(ordinal);
            switch (value)
            {
                case string s:
                    return s;
                case VeltaNexClob clob:
                    return clob.GetString();
                case DateTime dt:
                    // Formatting depends on the column type: DATE gives only the day, DATETIME
                    // adds milliseconds, and any other DateTime column, such as TIMESTAMP, stops
                    // at seconds.
                    return columns[ordinal].Type == VeltaNexDataType.CCI_U_TYPE_DATE ? dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                        : (columns[ordinal].Type == VeltaNexDataType.CCI_U_TYPE_DATETIME ? dt.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) : dt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                case TimeSpan ts:
                    // The hh format drops days, so a span of one day, 2 hours, 3 minutes and 4
                    // seconds prints as 02:03:04.
                    return ts.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
                case byte[] bytes:
                    // Bytes print as uppercase hex: {0x0A, 0xFF} gives "0AFF".
                    return Convert.ToHexString(bytes);
                case object[] objects:
                    // Collection items are joined in braces with NULL for null items: {1, NULL,
                    // 3}.
                    return "{" + string.Join(", ", Array.ConvertAll(objects, o => o == null ? "NULL" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture))) + "}";
                default:
                    // Other formattable values use the invariant culture, so a double 1.5 prints
                    // "1.5" on every machine.
                    return value is IFormattable formattable ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
            }
        }

        public string GetString(string name) => GetString(GetOrdinal(name));

        public override T GetFieldValue<T>(int ordinal)
        {
            object value = RawValue(ordinal);
            if (value == null || value is DBNull)
            {
                // For NULL, object and DBNull get DBNull.Value, reference and Nullable types get
                // null, and other value types throw.
                if (typeof(T) == typeof(object) || typeof(T) == typeof(DBNull))
                {
                    return (T)(object)DBNull.Value;
                }
                if (default(T) == null)
                {
                    return default;
                }
                throw new InvalidCastException("Column " + ordinal + " contains a NULL value; use IsDBNull or a nullable type.");
            }
            // An exact type match, including a boxed int read as int?, is returned without
            // conversion.
            if (value is T typed)
            {
                return typed;
            }
            // For Nullable targets the conversion below works on the underlying type, and the
            // boxed result casts back to T.
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object converted;
            if (target == typeof(DateTime))
            {
                converted = GetDateTime(ordinal);
            }
            else if (target == typeof(TimeSpan))
            {
                converted = GetTimeSpan(ordinal);
            }
            else if (target == typeof(DateTimeOffset))
            {
                converted = GetDateTimeOffset(ordinal);
            }
            else if (target == typeof(DateOnly))
            {
                // DateOnly and TimeOnly are built from GetDateTime and GetTimeSpan, so they accept
                // the same stored forms.
                converted = DateOnly.FromDateTime(GetDateTime(ordinal));
            }
            else if (target == typeof(TimeOnly))
            {
                converted = TimeOnly.FromTimeSpan(GetTimeSpan(ordinal));
            }
            else if (target == typeof(Guid))
            {
                converted = GetGuid(ordinal);
            }
            else if (target == typeof(bool))
            {
                converted = GetBoolean(ordinal);
            }
            else if (target == typeof(string))
            {
                converted = GetString(ordinal);
            }
            else if (target == typeof(byte[]) && value is VeltaNexBlob blob)
            {
                converted = blob.ReadAll();
            }
            else if (target.IsEnum)
            {
                // Enum names are matched ignoring case, and numeric values map through
                // Enum.ToObject.
                converted = value is string s ? Enum.Parse(target, s, true) : Enum.ToObject(target, value);
            }
            else
            {
                // Everything else goes through Convert.ChangeType, so an int column read as long
                // converts, while an incompatible target throws InvalidCastException.
                converted = Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            }
            return (T)converted;
        }

        public override Stream GetStream(int ordinal)
        {
            object value = NonNullValue(ordinal);
            if (value is VeltaNexLob lob)
            {
                // The whole LOB is copied into memory and the stream is rewound to its start
                // before returning.
                MemoryStream stream = new MemoryStream();
                lob.CopyTo(stream);
                stream.Position = 0;
                return stream;
            }
            if (value is byte[] bytes)
            {
                // Wraps the stored array itself in a read-only stream, without copying.
                return new MemoryStream(bytes, writable: false);
            }
            // Values that are neither LOB nor bytes fall through to the base implementation.
            return base.GetStream(ordinal);
        }

        public override TextReader GetTextReader(int ordinal)
        {
            // A NULL value gives an empty reader instead of throwing, unlike GetString.
            if (IsDBNull(ordinal))
            {
                return new StringReader(string.Empty);
            }
            return new StringReader(GetString(ordinal));
        }

        // generic named accessors forwarding to the typed ones
        public short GetShort(int ordinal) => GetInt16(ordinal);

        public int GetInt(int ordinal) => GetInt32(ordinal);

        /// <summary>
        /// The default format gives the day only, for example 2024-05-01.
        /// </summary>
        public string GetDate(int ordinal) => GetDateTime(ordinal).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        public string GetDate(int ordinal, string dateFormat) => GetDateTime(ordinal).ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture);

        public string GetTime(int ordinal)
        {
            DateTime dt = new DateTime(1970, 1, 1);
            // The span is added to a fixed base day, so a span of 25 hours rolls into the next day
            // and prints as 01:00:00.
            dt = dt.Add(GetTimeSpan(ordinal));
            return dt.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        public string GetTime(int ordinal, string timeFormat)
        {
            DateTime dt = new DateTime(1970, 1, 1);
            dt = dt.Add(GetTimeSpan(ordinal));
            return dt.ToString(timeFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The default format includes milliseconds, matching GetString's output for DATETIME
        /// columns.
        /// </summary>
        public string GetTimestamp(int ordinal) => GetDateTime(ordinal).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

        public string GetTimestamp(int ordinal, string timestampFormat) => GetDateTime(ordinal).ToString(timestampFormat, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Get OID value (0, 0, 0 if NULL)
        /// </summary>
        /// <returns>OID value</returns>
        public VeltaNexOid GetOid()
        {
            // Returns the OID stored on the row itself rather than a column value; it checks only
            // for a current row.
            if (current == null)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.NoCurrentRow));
            }
            return current.Oid;
        }

        /// <summary>
        /// Get OID value (0, 0, 0 in the case of a NULL value)
        /// </summary>
        /// <param name="ordinal">column index</param>
        /// <returns>OID value</returns>
        public VeltaNexOid GetOid(int ordinal)
        {
            // Goes through NonNullValue, so a NULL column throws InvalidCastException, as does a
            // value that is not an OID.
            return NonNullValue(ordinal) is VeltaNexOid oid ? oid : throw new InvalidCastException("The column is not an OBJECT.");
        }

        /// <summary>
        /// Get array (SET/MULTISET/SEQUENCE) value by index
        /// </summary>
        /// <param name="index">index</param>
        /// <returns>array data, null if NULL value</returns>
        public object[] GetArray(int index)
        {
            object value = RawValue(index);
            // NULL gives null; any other value that is not an object array throws.
            return value == null || value is DBNull ? null : value as object[] ?? throw new InvalidCastException("The column is not a collection.");
        }

        /// <summary>
        /// Get BLOB value by index
        /// </summary>
        /// <param name="ordinal">index</param>
        /// <returns>BLOB object; null in the case of a NULL column value</returns>
        public VeltaNexBlob GetBlob(int ordinal)
        {
            object value = RawValue(ordinal);
            // NULL gives null, and a value that is not a BLOB throws.
            return value is DBNull || value == null ? null : value as VeltaNexBlob ?? throw new InvalidCastException("The column is not a BLOB.");
        }

        /// <summary>
        /// Get CLOB value by index
        /// </summary>
        /// <param name="ordinal">index</param>
        /// <returns>CLOB object; null in the case of a NULL column value</returns>
        public VeltaNexClob GetClob(int ordinal)
        {
            object value = RawValue(ordinal);
            // NULL gives null, and a value that is not a CLOB throws.
            return value is DBNull || value == null ? null : value as VeltaNexClob ?? throw new InvalidCastException("The column is not a CLOB.");
        }

        /// <summary>
        /// Get the prefetched row as a dictionary, columns first -wins on duplicate names.
        /// </summary>

        public Dictionary<string, object> GetRowAsObject()
        {
            // Keys ignore case, so columns "ID" and "id" also collide and the first one wins.
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < FieldCount; i++)
            {
                // Unnamed columns are keyed by their 1-based position, as GetName gives; GetValue
                // then throws if there is no current row.
                string name = GetName(i);
                // duplicate column names (e.g. select a.id, b.id): keep the first value
                if (!row.ContainsKey(name))
                {
                    row[name] = GetValue(i);
                }
            }
            return row;
        }

        /// <summary>
        /// Nested readers are not supported; every call throws.
        /// </summary>
        public DbDataReader GetDataReader(int ordinal) => throw new NotSupportedException(Messages.Get(MsgId.NotSupportedInVeltaNex));

        /// <summary>
        /// Name table for GetColumnTypeName; CCI_U_TYPE_FIRST is reported as "NULL", and types
        /// missing here fall back to the enum member's name.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<VeltaNexDataType, string> typeNames = new()
        {
            { VeltaNexDataType.CCI_U_TYPE_FIRST, "NULL" },
            { VeltaNexDataType.CCI_U_TYPE_CHAR, "CHAR" },
            { VeltaNexDataType.CCI_U_TYPE_STRING, "STRING" },
            { VeltaNexDataType.CCI_U_TYPE_NCHAR, "NCHAR" },
            { VeltaNexDataType.CCI_U_TYPE_VARNCHAR, "VARNCHAR" },
            { VeltaNexDataType.CCI_U_TYPE_BIT, "BIT" },
            { VeltaNexDataType.CCI_U_TYPE_VARBIT, "VARBIT" },
            { VeltaNexDataType.CCI_U_TYPE_NUMERIC, "NUMERIC" },
            { VeltaNexDataType.CCI_U_TYPE_INT, "INT" },
            { VeltaNexDataType.CCI_U_TYPE_SHORT, "SHORT" },
            { VeltaNexDataType.CCI_U_TYPE_MONETARY, "MONETARY" },
            { VeltaNexDataType.CCI_U_TYPE_FLOAT, "FLOAT" },
            { VeltaNexDataType.CCI_U_TYPE_DOUBLE, "DOUBLE" },
            { VeltaNexDataType.CCI_U_TYPE_DATE, "DATE" },
            { VeltaNexDataType.CCI_U_TYPE_TIME, "TIME" },
            { VeltaNexDataType.CCI_U_TYPE_TIMESTAMP, "TIMESTAMP" },
            { VeltaNexDataType.CCI_U_TYPE_SET, "SET" },
            { VeltaNexDataType.CCI_U_TYPE_MULTISET, "MULTISET" },
            { VeltaNexDataType.CCI_U_TYPE_SEQUENCE, "SEQUENCE" },
            { VeltaNexDataType.CCI_U_TYPE_OBJECT, "OBJECT" },
            { VeltaNexDataType.CCI_U_TYPE_RESULTSET, "RESULTSET" },
            { VeltaNexDataType.CCI_U_TYPE_BIGINT, "BIGINT" },
            { VeltaNexDataType.CCI_U_TYPE_DATETIME, "DATETIME" },
            { VeltaNexDataType.CCI_U_TYPE_BLOB, "BLOB" },
            { VeltaNexDataType.CCI_U_TYPE_CLOB, "CLOB" },
            { VeltaNexDataType.CCI_U_TYPE_ENUM, "ENUM" },
            { VeltaNexDataType.CCI_U_TYPE_USHORT, "USHORT" },
            { VeltaNexDataType.CCI_U_TYPE_UINT, "UINT" },
            { VeltaNexDataType.CCI_U_TYPE_UBIGINT, "UBIGINT" },
            { VeltaNexDataType.CCI_U_TYPE_TIMESTAMPTZ, "TIMESTAMPTZ" },
            { VeltaNexDataType.CCI_U_TYPE_TIMESTAMPLTZ, "TIMESTAMPLTZ" },
            { VeltaNexDataType.CCI_U_TYPE_DATETIMETZ, "DATETIMETZ" },
            { VeltaNexDataType.CCI_U_TYPE_DATETIMELTZ, "DATETIMELTZ" },
            { VeltaNexDataType.CCI_U_TYPE_TIMETZ, "TIMETZ" },
            { VeltaNexDataType.CCI_U_TYPE_JSON, "JSON" },
            { VeltaNexDataType.CCI_U_TYPE_GRAPH_OBJECT, "GRAPH_OBJECT" }
        };
    }
}
