/*
 * Exercises the VeltaNex client against the class's shared broker: commands, parameter binding,
 * readers and schema tables, prepared statements, multi-statement texts, procedures, generated
 * keys, array and batch execution, query plans, cancellation, timeouts, zero dates and held
 * cursors. Each test opens its own connection through the fixture and creates tables whose names
 * no other test in the class uses, since one broker and database serve every test. Results are
 * checked through the fixture's Execute and Scalar helpers or through a data reader.
 */
using System.Data;
using System.Data.Common;
using VeltaNex.Data.VeltaNexClient;
using Xunit;
using static VeltaNex.Data.Tests.BrokerFixture;

namespace VeltaNex.Data.Tests
{
    /// <summary>
    /// IClassFixture gives every test in this class the same fixture instance, so tables created by
    /// one test are still there for the next.
    /// </summary>
    public sealed class CommandTests : IClassFixture<BrokerFixture>
    {
        // Counts up to half a billion: long enough to be cancelled or timed out.
        private const string SlowQuery =
            "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n) SELECT count(*) FROM (SELECT i FROM n LIMIT 500000000)";

        private readonly BrokerFixture fixture;

        public CommandTests(BrokerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void DdlAndDmlReturnTheRowsTheyAffected()
        {
            using var connection = fixture.Open();
            // DDL reports 0 rows; the three-row insert reports 3; the update matches ids 2 and 3,
            // so it reports 2.
            Assert.Equal(0, Execute(connection, "CREATE TABLE dml(id INT PRIMARY KEY, name VARCHAR(20))"));
            Assert.Equal(3, Execute(connection, "INSERT INTO dml VALUES (1, 'a'), (2, 'b'), (3, 'c')"));
            Assert.Equal(2, Execute(connection, "UPDATE dml SET name = 'z' WHERE id > 1"));
            Assert.Equal(1, Execute(connection, "DELETE FROM dml WHERE id = 1"));
            Assert.Equal(0, Execute(connection, "CREATE INDEX dml_name ON dml(name)"));
            // Id 2 is still present after id 1 is deleted, so inserting it again breaks the
            // primary key and the message must mention UNIQUE.
            Assert.Contains("UNIQUE", Assert.Throws<VeltaNexException>(() => Execute(connection, "INSERT INTO dml VALUES (2, 'again')")).Message);
            // A text of only whitespace fails with InvalidOperationException rather than a
            // VeltaNexException.
            Assert.Throws<InvalidOperationException>(() => new VeltaNexCommand(" ", connection).ExecuteNonQuery());
        }

        [Fact]
        public void ParametersBindEveryValueTypeByNameOrPosition()
        {
            using var connection = fixture.Open();
            // One column per bindable type, with the last column left to receive a null.
            Execute(connection, "CREATE TABLE typed(i INT, s SHORT, b BIGINT, n NUMERIC(10,2), f FLOAT, d DOUBLE, t VARCHAR(20),"
                + " dt DATE, tm TIME, ts TIMESTAMP, dtm DATETIME, tz DATETIMETZ, bits VARBIT, q SEQUENCE, missing VARCHAR(5))");
            var zoned = new VeltaNexDateTimeTz(new DateTime(2024, 5, 6, 7, 8, 9, 10), "Asia/Seoul");
            // The markers mix @name, ?name and a bare ?; the bare third marker takes the one
            // positional value.
            using (var insert = new VeltaNexCommand("INSERT INTO typed VALUES (@i, ?s, ?, @n, @f, @d, @t, @dt, @tm, @ts, @dtm, @tz, @bits, @q, @missing)", connection))
            {
                insert.Parameters.AddWithValue("@i", 42);
                // The DbType is Int16 while the value is an int, and the column still reads back
                // through GetInt16.
                insert.Parameters.Add(new VeltaNexParameter("?s", DbType.Int16) { Value = 7 });
                insert.Parameters.AddPositional(1234567890123L);
                insert.Parameters.Add("@n", VeltaNexDataType.CCI_U_TYPE_NUMERIC).Value = 12.34m;
                insert.Parameters.AddWithValue("@f", 1.5f);
                insert.Parameters.AddWithValue("@d", 2.25);
                insert.Parameters.AddWithValue("@t", "text");
                insert.Parameters.Add("@dt", VeltaNexDataType.CCI_U_TYPE_DATE).Value = new DateTime(2024, 2, 29);
                insert.Parameters.AddWithValue("@tm", new TimeSpan(13, 45, 10));
                insert.Parameters.Add("@ts", VeltaNexDataType.CCI_U_TYPE_TIMESTAMP).Value = new DateTime(2024, 1, 2, 3, 4, 5);
                insert.Parameters.AddWithValue("@dtm", new DateTime(2024, 1, 2, 3, 4, 5, 678));
                insert.Parameters.AddWithValue("@tz", zoned);
                insert.Parameters.AddWithValue("@bits", new byte[] { 0xA5, 0x01 });
                // An int array goes into the SEQUENCE column; GetArray later returns its elements
                // as longs.
                insert.Parameters.AddWithValue("@q", new[] { 1, 2, 3 });
                // A null value must come back as a database null, checked by IsDBNull on the last
                // column.
                insert.Parameters.AddWithValue("@missing", null);
                Assert.Equal(1, insert.ExecuteNonQuery());
            }
            using var query = new VeltaNexCommand("SELECT * FROM typed", connection);
            using VeltaNexDataReader reader = query.ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal(42, reader.GetInt32(0));
            Assert.Equal((short)7, reader.GetInt16(1));
            Assert.Equal(1234567890123L, reader.GetInt64(2));
            Assert.Equal(12.34m, reader.GetDecimal(3));
            Assert.Equal(1.5f, reader.GetFloat(4));
            Assert.Equal(2.25, reader.GetDouble(5));
            Assert.Equal("text", reader.GetString(6));
            Assert.Equal(new DateTime(2024, 2, 29), reader.GetDateTime(7));
            Assert.Equal(new TimeSpan(13, 45, 10), reader.GetTimeSpan(8));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), reader.GetDateTime(9));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, 678), reader.GetDateTime(10));
            // The zoned value is compared whole, so both the local time and the zone name must
            // survive the round trip.
            Assert.Equal(zoned, reader.GetValue(11));
            Assert.Equal(new byte[] { 0xA5, 0x01 }, reader.GetValue(12));
            Assert.Equal(new object[] { 1L, 2L, 3L }, reader.GetArray(13));
            Assert.True(reader.IsDBNull(14));
        }

        [Fact]
        public void MarkersBindByNameThenTheFreeParametersInOrder()
        {
            using var connection = fixture.Open();
            // Named markers bind by name, and ?a binds twice from one parameter registered as a.
            // The two bare ? markers take the positional values in the order they were added.
            using var command = new VeltaNexCommand("SELECT ?, @b, ?a, ?a, ?", connection);
            command.Parameters.AddWithValue("@b", 2);
            command.Parameters.AddWithValue("a", 3);
            command.Parameters.AddPositional(1);
            command.Parameters.AddPositional(4);
            using (VeltaNexDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                // Every column comes back as a long, even though each value was bound as an int.
                Assert.Equal(new object[] { 1L, 2L, 3L, 3L, 4L }, Enumerable.Range(0, 5).Select(reader.GetValue));
            }
            // The list is @b, a, 1, 4; removing index 3 leaves one free value for two bare
            // markers, so execution fails with the error code checked here.
            command.Parameters.RemoveAt(3);
            Assert.Equal(-21007, Assert.Throws<VeltaNexException>(() => command.ExecuteScalar()).ErrorCode);
        }

        [Fact]
        public void ReaderGivesTypedValuesTheSchemaAndEveryRow()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE many(id INT PRIMARY KEY, name VARCHAR(10) NOT NULL DEFAULT 'x')");
            // The recursive CTE generates ids 1 to 250, with names "row1" to "row250".
            Execute(connection, "INSERT INTO many(id, name) WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 250) SELECT i, 'row' || i FROM n");
            // At a FetchSize of 60, the 250 rows span five fetch-size blocks (60+60+60+60+10), so
            // the loop checks count and order across block boundaries.
            using var command = new VeltaNexCommand("SELECT id, name FROM many ORDER BY id", connection) { FetchSize = 60 };
            using (VeltaNexDataReader reader = command.ExecuteReader())
            {
                DataTable schema = reader.GetSchemaTable();
                Assert.Equal("name", schema.Rows[1][SchemaTableColumn.ColumnName]);
                Assert.Equal("many", schema.Rows[1][SchemaTableColumn.BaseTableName]);
                // Schema row 1 describes name; NOT NULL gives AllowDBNull false, and DEFAULT 'x'
                // appears as DefaultValue.
                Assert.Equal(false, schema.Rows[1][SchemaTableColumn.AllowDBNull]);
                Assert.Equal("x", schema.Rows[1][SchemaTableOptionalColumn.DefaultValue]);
                Assert.Equal(true, schema.Rows[0][SchemaTableColumn.IsKey]);
                Assert.Equal(typeof(int), reader.GetFieldType(0));
                int count = 0;
                while (reader.Read())
                {
                    count++;
                    Assert.Equal(count, reader.GetInt32(0));
                    // Looks up the column by name instead of ordinal.
                    Assert.Equal("row" + count, reader.GetString("name"));
                }
                Assert.Equal(250, count);
            }
            // MaxRows 10 caps the reader at 10 of the 250 rows; 0 lifts the cap, and SingleRow
            // then yields exactly one row.
            command.MaxRows = 10;
            Assert.Equal(10, Count(command.ExecuteReader()));
            command.MaxRows = 0;
            Assert.Equal(1, Count(command.ExecuteReader(CommandBehavior.SingleRow)));
            Execute(connection, "CREATE TABLE sized(n NUMERIC(10,2), v VARCHAR(32767))");
            using (VeltaNexDataReader sized = new VeltaNexCommand("SELECT n, v FROM sized", connection).ExecuteReader())
            {
                DataTable schema = sized.GetSchemaTable();
                // Precision and scale come back as shorts; for the VARCHAR column,
                // NumericPrecision reports its declared length of 32767.
                Assert.Equal(new object[] { (short)10, (short)2, (short)32767 },
                    new[] { schema.Rows[0][SchemaTableColumn.NumericPrecision], schema.Rows[0][SchemaTableColumn.NumericScale], schema.Rows[1][SchemaTableColumn.NumericPrecision] });
            }
            // SchemaOnly still describes both columns but returns no rows.
            using (VeltaNexDataReader schemaOnly = command.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                Assert.Equal(2, schemaOnly.FieldCount);
                Assert.False(schemaOnly.Read());
            }
            // CloseConnection makes the reader's disposal inside Count close the connection, so
            // this check has to come last in the test.
            Assert.Equal(250, Count(command.ExecuteReader(CommandBehavior.CloseConnection)));
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        /// <summary>
        /// Reads to the end and always disposes the reader, which is what closes the connection
        /// under CommandBehavior.CloseConnection.
        /// </summary>
        private static int Count(VeltaNexDataReader reader)
        {
            using (reader)
            {
                int count = 0;
                while (reader.Read())
                {
                    count++;
                }
                return count;
            }
        }

        [Fact]
        public void ScalarGivesTheFirstValueOrNull()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE scalar(x INT)");
            Execute(connection, "INSERT INTO scalar VALUES (5), (6)");
            // sum comes back as a long (11), a plain INT column as an int (5 from the first
            // ordered row), and an empty result as null rather than DBNull.
            Assert.Equal(11L, Scalar(connection, "SELECT sum(x) FROM scalar"));
            Assert.Equal(5, Scalar(connection, "SELECT x FROM scalar ORDER BY x"));
            Assert.Null(Scalar(connection, "SELECT x FROM scalar WHERE x > 100"));
        }

        [Fact]
        public void APreparedCommandRunsAgainWithNewValues()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE prepared(id INT, name VARCHAR(10))");
            using var insert = new VeltaNexCommand("INSERT INTO prepared VALUES (?id, ?name)", connection);
            VeltaNexParameter id = insert.Parameters.Add("?id", VeltaNexDataType.CCI_U_TYPE_INT);
            VeltaNexParameter name = insert.Parameters.Add("?name", VeltaNexDataType.CCI_U_TYPE_STRING);
            // The command is prepared once, and only the parameter objects change between runs;
            // IsPrepared must still hold after three executions.
            insert.Prepare();
            Assert.True(insert.IsPrepared);
            for (int i = 1; i <= 3; i++)
            {
                id.Value = i;
                name.Value = "n" + i;
                Assert.Equal(1, insert.ExecuteNonQuery());
            }
            Assert.True(insert.IsPrepared);
            Assert.Equal("n3", Scalar(connection, "SELECT name FROM prepared WHERE id = 3"));
        }

        [Fact]
        public void APreparedHandleIsDroppedWithItsTextAndPreparedAgainAfterAReconnect()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE reprepared(id INT)");
            using var insert = new VeltaNexCommand("INSERT INTO reprepared VALUES (?)", connection);
            insert.Parameters.AddPositional(1);
            insert.Prepare();
            // Text that differs only by a trailing space leaves the command prepared, while a
            // changed expression clears IsPrepared.
            insert.CommandText = "INSERT INTO reprepared VALUES (?) ";
            Assert.True(insert.IsPrepared);
            insert.CommandText = "INSERT INTO reprepared VALUES (? + 1)";
            Assert.False(insert.IsPrepared);
            insert.Prepare();
            // The restart drops the session that holds the prepared handle. The first execution
            // fails, with RequestMayHaveRun set, and the next one succeeds against the new broker.
            fixture.Restart();
            Assert.True(Assert.Throws<VeltaNexException>(() => insert.ExecuteNonQuery()).RequestMayHaveRun);
            Assert.Equal(1, insert.ExecuteNonQuery());
            // The bound value is 1, and the marker expression is ? + 1, so the stored id is 2.
            Assert.Equal(2, Scalar(connection, "SELECT id FROM reprepared"));
        }

        [Fact]
        public void EveryResultOfAMultiStatementTextIsRead()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE multi(x INT)");
            using var command = new VeltaNexCommand("INSERT INTO multi VALUES (1); SELECT x FROM multi; SELECT x * 10 AS y FROM multi", connection);
            using VeltaNexDataReader reader = command.ExecuteReader();
            // RecordsAffected reflects the INSERT, and the reader starts on the first SELECT's
            // rows.
            Assert.Equal(1, reader.RecordsAffected);
            Assert.True(reader.Read());
            Assert.Equal(1, reader.GetInt32(0));
            Assert.True(reader.NextResult());
            Assert.Equal("y", reader.GetName(0));
            Assert.True(reader.Read());
            // x * 10 reads back as a long, and after the second SELECT there is no further result.
            Assert.Equal(10L, reader.GetValue(0));
            Assert.False(reader.NextResult());
            var single = new VeltaNexCommand("UPDATE multi SET x = x; SELECT x FROM multi; SELECT 2", connection);
            // SingleResult stops after one result, so Count sees a single row.
            Assert.Equal(1, Count(single.ExecuteReader(CommandBehavior.SingleResult)));
        }

        [Fact]
        public void ProceduresReturnTheirValueAndOutParameters()
        {
            using var connection = fixture.Open();
            // The leading ? is the return-value marker, typed as a string. The bare ? inside upper
            // takes the one positional value.
            using (var call = new VeltaNexCommand("? = CALL upper(?)", connection))
            {
                VeltaNexParameter result = call.Parameters.Add(new VeltaNexParameter("?", VeltaNexDataType.CCI_U_TYPE_STRING) { Direction = ParameterDirection.ReturnValue });
                call.Parameters.AddPositional("abc");
                call.ExecuteNonQuery();
                Assert.Equal("ABC", result.Value);
            }
            // With CommandType.StoredProcedure, the text is the routine name, and the Output and
            // InputOutput parameters become its arguments. coalesce(null, 7) yields 7, which fills
            // both the return value and @b, while @a stays DBNull.
            using (var procedure = new VeltaNexCommand("coalesce", connection) { CommandType = CommandType.StoredProcedure })
            {
                VeltaNexParameter result = procedure.Parameters.Add(new VeltaNexParameter("@result", DbType.Int32) { Direction = ParameterDirection.ReturnValue });
                VeltaNexParameter output = procedure.Parameters.Add(new VeltaNexParameter("@a", DbType.Int32) { Direction = ParameterDirection.Output });
                VeltaNexParameter both = procedure.Parameters.Add(new VeltaNexParameter("@b", DbType.Int32) { Direction = ParameterDirection.InputOutput, Value = 7 });
                procedure.ExecuteNonQuery();
                Assert.Equal(7L, result.Value);
                Assert.Equal(DBNull.Value, output.Value);
                Assert.Equal(7L, both.Value);
            }
            using (VeltaNexDataReader reader = new VeltaNexCommand("CALL upper('abc')", connection).ExecuteReader())
            {
                // A CALL run through a reader reports -1 for RecordsAffected.
                Assert.Equal(-1, reader.RecordsAffected);
            }
        }

        [Fact]
        public void GeneratedKeysAndTheLastInsertId()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE keyed(id INTEGER PRIMARY KEY AUTOINCREMENT, name VARCHAR(10))");
            Execute(connection, "INSERT INTO keyed(name) VALUES ('a')");
            // The earlier insert took id 1, so this two-row insert should generate ids 2 and 3,
            // read back through GetGeneratedKeys.
            using var insert = new VeltaNexCommand("INSERT INTO keyed(name) VALUES (?), (?)", connection) { RetrieveGeneratedKeys = true };
            insert.Parameters.AddPositional("b");
            insert.Parameters.AddPositional("c");
            Assert.Equal(2, insert.ExecuteNonQuery());
            using (var keys = insert.GetGeneratedKeys())
            {
                Assert.Equal("id", keys.GetName(0));
                Assert.True(keys.Read());
                Assert.Equal(2L, keys.GetInt64(0));
                Assert.True(keys.Read());
                Assert.Equal(3L, keys.GetInt64(0));
                Assert.False(keys.Read());
            }
            // GetLastInsertId returns a decimal, here the last generated id, 3.
            Assert.Equal(3m, connection.GetLastInsertId());
            Assert.Equal(3L, Scalar(connection, "SELECT count(*) FROM keyed"));
        }

        [Fact]
        public void OneStatementRunsForManyRowsOfValues()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE arrayed(id INT PRIMARY KEY, name VARCHAR(10))");
            using var insert = new VeltaNexCommand("INSERT INTO arrayed VALUES (?, ?)", connection);
            // The third row repeats id 1; it fails on its own while the first two report one row
            // each. The count of 2 shows the failed row was not stored.
            VeltaNexBatchResult result = insert.ExecuteArray(new[] { new object[] { 1, "a" }, new object[] { 2, "b" }, new object[] { 1, "again" } });
            Assert.Equal(3, result.Length);
            Assert.Equal(new[] { 1, 1 }, result.Results.Take(2));
            Assert.True(result.ErrorCodes[2] < 0);
            Assert.Contains("UNIQUE", result.ErrorMessages[2]);
            Assert.Equal(2L, Scalar(connection, "SELECT count(*) FROM arrayed"));
        }

        [Fact]
        public void ABatchOfTextsRunsEachOne()
        {
            using var connection = fixture.Open();
            // The third text names a missing table; its error is recorded at index 2, and the
            // batch goes on. The UPDATE then turns 1 and 2 into 2 and 3, so the sum is 5.
            VeltaNexBatchResult result = connection.BatchExecute(new[]
            {
                "CREATE TABLE batched(x INT)", "INSERT INTO batched VALUES (1), (2)", "INSERT INTO nowhere VALUES (1)", "UPDATE batched SET x = x + 1",
            });
            Assert.Equal(4, result.Length);
            Assert.Equal(2, result.Results[1]);
            Assert.Equal((int)VeltaNexStatementType.VELTANEX_STMT_INSERT, result.StatementTypes[1]);
            Assert.Contains("nowhere", result.ErrorMessages[2]);
            Assert.Equal(2, result.Results[3]);
            Assert.Equal(5L, Scalar(connection, "SELECT sum(x) FROM batched"));
        }

        [Fact]
        public void TheQueryPlanNamesTheTable()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE planned(id INTEGER PRIMARY KEY, name VARCHAR(10))");
            using var command = new VeltaNexCommand("SELECT name FROM planned WHERE id = ?", connection);
            command.Parameters.AddPositional(1);
            // The plan is requested with a bound parameter, and its text must mention the table.
            Assert.Contains("planned", command.GetQueryPlan());
        }

        [Fact]
        public void ARunningCommandIsCancelledOrTimedOut()
        {
            using var connection = fixture.Open();
            // A CommandTimeout of 0 sets no limit, so only Cancel can stop this query.
            using (var command = new VeltaNexCommand(SlowQuery, connection) { CommandTimeout = 0 })
            {
                Task<object> running = Task.Run(() => command.ExecuteScalar());
                // SpinUntil returns false after 300 ms if the task is still running, so Cancel is
                // repeated until it lands. This covers a Cancel sent before the query has started
                // on the other thread.
                while (!SpinWait.SpinUntil(() => running.IsCompleted, 300))
                {
                    command.Cancel();
                }
                Assert.Equal(-4, Assert.Throws<VeltaNexException>(() => running.GetAwaiter().GetResult()).ErrorCode);
            }
            // After the cancellation, the same connection still runs queries.
            Assert.Equal(1L, Scalar(connection, "SELECT 1"));

            using (var command = new VeltaNexCommand(SlowQuery, connection) { CommandTimeout = 1 })
            {
                // A one-second CommandTimeout fails with the same error code as a cancel, and the
                // connection stays open.
                Assert.Equal(-4, Assert.Throws<VeltaNexException>(() => command.ExecuteScalar()).ErrorCode);
            }
            Assert.Equal(ConnectionState.Open, connection.State);

            // A timeout set in the connection string, together with disconnectonquerytimeout,
            // closes the connection as well as failing the query.
            using var disconnecting = fixture.Open("querytimeout=1;disconnectonquerytimeout=true");
            Assert.Equal(-4, Assert.Throws<VeltaNexException>(() => Scalar(disconnecting, SlowQuery)).ErrorCode);
            Assert.Equal(ConnectionState.Closed, disconnecting.State);
        }

        [Fact]
        public void ZeroDatesFollowTheSettingAndZonedValuesRoundTrip()
        {
            using (var connection = fixture.Open())
            {
                Execute(connection, "CREATE TABLE zero(d DATE, tz DATETIMETZ)");
                // The DATE column holds a zero date, and the zoned value is bound positionally
                // through the fixture's Execute.
                Execute(connection, "INSERT INTO zero VALUES ('0000-00-00', ?)", new VeltaNexDateTimeTz(new DateTime(2024, 3, 4, 5, 6, 7, 89), "Europe/Paris CET"));
            }
            // Each setting reopens a connection, and the zoned column must read the same every
            // time; only the zero date changes.
            foreach (string behavior in new[] { "convertToNull", "round", "exception" })
            {
                using var connection = fixture.Open("zerodatetimebehavior=" + behavior);
                using var command = new VeltaNexCommand("SELECT d, tz FROM zero", connection);
                using VeltaNexDataReader reader = command.ExecuteReader();
                Assert.True(reader.Read());
                var zoned = (VeltaNexDateTimeTz)reader.GetValue(1);
                Assert.Equal(new DateTime(2024, 3, 4, 5, 6, 7, 89), zoned.DateTime);
                Assert.Equal("Europe/Paris CET", zoned.TimeZone);
                // The zoned value's offset comes out as one hour.
                Assert.Equal(TimeSpan.FromHours(1), zoned.ToDateTimeOffset().Offset);
                if (behavior == "round")
                {
                    // With round, the zero date becomes the minimum DateTime.
                    Assert.Equal(new DateTime(1, 1, 1), reader.GetDateTime(0));
                }
                else if (behavior == "exception")
                {
                    Assert.Equal((int)VeltaNexErrorCode.ER_ILLEGAL_TIMESTAMP, Assert.Throws<VeltaNexException>(() => reader.GetValue(0)).ErrorCode);
                }
                else
                {
                    Assert.True(reader.IsDBNull(0));
                }
            }
        }

        [Fact]
        public void HeldCursorsKeepReadingAcrossACommitAndOthersEnd()
        {
            using (var connection = fixture.Open())
            {
                Execute(connection, "CREATE TABLE held(x INT)");
                // Fills the table with 150 rows.
                Execute(connection, "INSERT INTO held WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 150) SELECT i FROM n");
            }
            foreach (bool hold in new[] { true, false })
            {
                using var connection = fixture.Open("holdcursors=" + hold);
                using var command = new VeltaNexCommand("SELECT x FROM held", connection);
                using VeltaNexDataReader reader = command.ExecuteReader();
                Assert.True(reader.Read());
                // The UPDATE runs on the same connection while the reader is still open after its
                // first row.
                Execute(connection, "UPDATE held SET x = x WHERE x = 1");
                if (hold)
                {
                    // With held cursors, the remaining 149 rows are all read; 200 is only an upper
                    // bound for the loop.
                    Assert.Equal(149, Enumerable.Range(0, 200).TakeWhile(_ => reader.Read()).Count());
                }
                else
                {
                    // Without held cursors, 99 more reads succeed (rows 2 to 100), and the next
                    // read fails with the error code checked below.
                    for (int i = 1; i < 100; i++)
                    {
                        Assert.True(reader.Read());
                    }
                    Assert.Equal(-21004, Assert.Throws<VeltaNexException>(() => reader.Read()).ErrorCode);
                }
            }
        }
    }
}
