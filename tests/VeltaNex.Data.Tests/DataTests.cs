/*
 * Checks features built on an open VeltaNexConnection: transactions and savepoints, writing and
 * chunked reading of LOBs, schema collections, database parameters, OID-based row and collection
 * operations, a DataAdapter round trip, and the static type-name helpers of VeltaNexMetaData. Each
 * test opens its own connection from the shared BrokerFixture and creates tables under names of
 * its own. Results are checked through the statically imported Execute and Scalar helpers, which
 * take SQL plus positional ? arguments. Only the type-name test runs without the broker.
 */
using System.Data;
using System.Text;
using VeltaNex.Data.VeltaNexClient;
using Xunit;
using static VeltaNex.Data.Tests.BrokerFixture;

namespace VeltaNex.Data.Tests
{
    public sealed class DataTests : IClassFixture<BrokerFixture>
    {
        private readonly BrokerFixture fixture;

        public DataTests(BrokerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TransactionsCommitRollBackAndKeepSavepoints()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE tx(x INT)");
            // Serializable maps to TRAN_SERIALIZABLE, and autocommit stays off while the
            // transaction lives.
            using (VeltaNexTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                Assert.Equal(VeltaNexIsolationLevel.TRAN_SERIALIZABLE, connection.GetIsolationLevel());
                Assert.False(connection.GetAutoCommit());
                Execute(connection, "INSERT INTO tx VALUES (1)");
                transaction.Save("one");
                Execute(connection, "INSERT INTO tx VALUES (2)");
                // Row 2 was written after savepoint one, so rolling back to it keeps only row 1.
                // An empty savepoint name is rejected, and a finished transaction cannot commit
                // again.
                transaction.Rollback("one");
                Assert.Throws<ArgumentException>(() => transaction.Save(""));
                transaction.Commit();
                Assert.Throws<InvalidOperationException>(() => transaction.Commit());
            }
            // Ending the transaction restores autocommit and returns the isolation level to
            // TRAN_READ_COMMITTED.
            Assert.True(connection.GetAutoCommit());
            Assert.Equal(VeltaNexIsolationLevel.TRAN_READ_COMMITTED, connection.GetIsolationLevel());
            using (VeltaNexTransaction transaction = connection.BeginTransaction())
            {
                Execute(connection, "INSERT INTO tx VALUES (3)");
                // Only one transaction per connection: a second BeginTransaction throws while the
                // first is open.
                Assert.Throws<InvalidOperationException>(() => connection.BeginTransaction());
                transaction.Rollback();
            }
            // Chaos has no TRAN_ equivalent, so it is rejected as an argument.
            Assert.Throws<ArgumentException>(() => connection.BeginTransaction(IsolationLevel.Chaos));

            // With autocommit=false and no commit, disposing the connection discards row 4.
            using (var manual = fixture.Open("autocommit=false"))
            {
                Execute(manual, "INSERT INTO tx VALUES (4)");
            }
            // Only row 1 survives: row 2 went with the savepoint rollback, row 3 with the full
            // rollback, and row 4 with the uncommitted dispose.
            Assert.Equal(1L, Scalar(connection, "SELECT count(*) FROM tx"));
        }

        [Fact]
        public void LobsAreWrittenBoundAndReadBack()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE lobs(id INT, b BLOB, t CLOB)");
            var blob = new VeltaNexBlob(connection);
            // Blob and clob positions are one-based, so SetBytes(1, ...) writes from the first
            // byte.
            blob.SetBytes(1, new byte[] { 1, 2, 3 });
            var clob = new VeltaNexClob(connection);
            clob.SetString(1, "héllo");
            Execute(connection, "INSERT INTO lobs VALUES (1, ?, ?)", blob, clob);
            // Past one 128 KiB chunk, from a stream and a string.
            byte[] large = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            using (var insert = new VeltaNexCommand("INSERT INTO lobs VALUES (2, ?, ?)", connection))
            {
                // A Stream for the BLOB parameter and a string for the CLOB parameter are accepted
                // as plain values.
                insert.Parameters.Add("?", VeltaNexDataType.CCI_U_TYPE_BLOB).Value = new MemoryStream(large);
                insert.Parameters.Add("?", VeltaNexDataType.CCI_U_TYPE_CLOB).Value = new string('é', 70000);
                insert.ExecuteNonQuery();
            }
            using var query = new VeltaNexCommand("SELECT b, t FROM lobs ORDER BY id", connection);
            using VeltaNexDataReader reader = query.ExecuteReader();
            Assert.True(reader.Read());
            // GetBytes(2, 5) starts at one-based position 2 of a 3-byte blob and asks for 5 bytes,
            // so it returns only the 2 that exist.
            Assert.Equal(new byte[] { 2, 3 }, reader.GetBlob(0).GetBytes(2, 5));
            Assert.Equal("héllo", reader.GetClob(1).GetString());
            char[] chars = new char[4];
            // The reader's GetChars offset is zero-based: offset 1 skips 'h', and four chars give
            // 'éllo'.
            Assert.Equal(4, reader.GetChars(1, 1, chars, 0, 4));
            Assert.Equal("éllo", new string(chars));
            Assert.True(reader.Read());
            var copy = new MemoryStream();
            reader.GetStream(0).CopyTo(copy);
            Assert.Equal(large, copy.ToArray());
            byte[] part = new byte[10];
            // The reader's GetBytes offset is zero-based too, so 200000 lines up with
            // Skip(200000).
            Assert.Equal(10, reader.GetBytes(0, 200000, part, 0, 10));
            Assert.Equal(large.Skip(200000).Take(10), part);
            // With a null buffer, GetBytes returns the column's length in bytes: 70000 'é'
            // characters at 2 bytes each give 140000.
            Assert.Equal(140000, reader.GetBytes(1, 0, null, 0, 0));
            Assert.Equal(new string('é', 70000), reader.GetString(1));
        }

        [Fact]
        public void SchemaCollectionsDescribeTheDatabase()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE parent(id INTEGER PRIMARY KEY, code VARCHAR(8) UNIQUE)");
            Execute(connection, "CREATE TABLE child(id INT PRIMARY KEY, parent_id INT REFERENCES parent(id), note VARCHAR(20) DEFAULT 'n')");
            Execute(connection, "CREATE VIEW child_view AS SELECT id FROM child");

            // With no name, GetSchema lists the available collections, seven of them.
            Assert.Equal(7, connection.GetSchema().Rows.Count);
            // Restrictions are LIKE patterns: 'chi%' matches both the table and the view.
            Assert.Equal(new[] { "child", "child_view" }, Names(connection.GetSchema("Tables", new[] { "chi%" }), "NAME"));
            Assert.Equal(new[] { "child_view" }, Names(connection.GetSchema("Views"), "NAME"));
            Assert.Equal(new[] { "id", "parent_id", "note" }, Names(connection.GetSchema("Columns", new[] { "child" }), "ATTR_NAME"));
            // For parent, Indexes lists only the UNIQUE column code.
            Assert.Equal(new[] { "code" }, Names(connection.GetSchema("Indexes", new[] { "parent" }), "ATTR_NAME"));
            Assert.Equal(new[] { "id" }, Names(connection.GetSchema("PrimaryKey", new[] { "child" }), "ATTR_NAME"));
            DataTable foreignKeys = connection.GetSchema("ForeignKeys", new[] { "child" });
            Assert.Equal("parent", foreignKeys.Rows[0]["PKTABLE_NAME"]);
            Assert.Equal("parent_id", foreignKeys.Rows[0]["FKCOLUMN_NAME"]);

            // Rejected: a null collection name, Indexes without its table, more restrictions than
            // Tables accepts, and an unknown collection.
            Assert.Throws<ArgumentException>(() => connection.GetSchema(null));
            Assert.Throws<ArgumentException>(() => connection.GetSchema("Indexes"));
            Assert.Throws<ArgumentException>(() => connection.GetSchema("Tables", new[] { "a", "b" }));
            Assert.Throws<ArgumentException>(() => connection.GetSchema("Planets"));

            using VeltaNexDataReader reader = connection.GetSchemaInfo(VeltaNexSchemaType.CCI_SCH_ATTRIBUTE, "child", "n%",
                VeltaNexSchemaPatternMatch.AttributeNamePattern);
            Assert.True(reader.Read());
            Assert.Equal("note", reader.GetString(0));
            Assert.Equal("n", reader.GetString(reader.GetOrdinal("DEFAULT")).Trim('\''));
            Assert.False(reader.Read());
        }

        private static string[] Names(DataTable table, string column) =>
            table.Rows.Cast<DataRow>().Select(row => (string)row[column]).ToArray();

        [Fact]
        public void DatabaseParametersAreReadAndSet()
        {
            // isolationlevel and locktimeout from the connection string are already in effect once
            // the connection opens.
            using var connection = fixture.Open("isolationlevel=repeatable_read;locktimeout=2000");
            Assert.Equal(VeltaNexIsolationLevel.TRAN_REPEATABLE_READ, connection.GetIsolationLevel());
            Assert.Equal(2000, connection.GetDatabaseParameter(VeltaNexDatabaseParameter.CCI_PARAM_LOCK_TIMEOUT));
            connection.SetIsolationLevel(VeltaNexIsolationLevel.TRAN_SERIALIZABLE);
            Assert.Equal(VeltaNexIsolationLevel.TRAN_SERIALIZABLE, connection.GetIsolationLevel());
            // TRAN_UNKNOWN_ISOLATION cannot be set.
            Assert.Throws<ArgumentException>(() => connection.SetIsolationLevel(VeltaNexIsolationLevel.TRAN_UNKNOWN_ISOLATION));
            connection.SetDatabaseParameter(VeltaNexDatabaseParameter.CCI_PARAM_MAX_STRING_LENGTH, 64);
            Assert.Equal(64, connection.GetDatabaseParameter(VeltaNexDatabaseParameter.CCI_PARAM_MAX_STRING_LENGTH));
            // Autocommit is also a database parameter, and setting it to 0 shows in GetAutoCommit.
            connection.SetDatabaseParameter(VeltaNexDatabaseParameter.CCI_PARAM_AUTO_COMMIT, 0);
            Assert.False(connection.GetAutoCommit());
        }

        [Fact]
        public void RowsCarryOidsThatTheOidCommandsActOn()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE things(name VARCHAR(10), other OBJECT)");
            Execute(connection, "INSERT INTO things(name) VALUES ('a'), ('b')");
            VeltaNexOid first;
            // IncludeOid makes each row carry its OID, which the parameterless GetOid reads.
            using (var command = new VeltaNexCommand("SELECT name FROM things ORDER BY name", connection) { IncludeOid = true })
            using (VeltaNexDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                first = reader.GetOid();
            }
            Assert.True(connection.IsInstance(first));
            Assert.Equal("things", connection.GetClassNameByOid(first));
            // The locks are taken by OID; the test checks only that they do not throw.
            connection.GetReadLockByOid(first);
            connection.GetWriteLockByOid(first);
            // An OID binds as a ? argument into the OBJECT column and reads back equal through
            // GetOid(0).
            Execute(connection, "UPDATE things SET other = ? WHERE name = 'b'", first);
            using (var command = new VeltaNexCommand("SELECT other FROM things WHERE name = 'b'", connection))
            using (VeltaNexDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal(first, reader.GetOid(0));
            }
            // Dropping by OID deletes row 'a', so IsInstance turns false and one row remains.
            connection.DropByOid(first);
            Assert.False(connection.IsInstance(first));
            Assert.Equal(1L, Scalar(connection, "SELECT count(*) FROM things"));
        }

        [Fact]
        public void CollectionsAreReadBoundAndChangedOnTheirOid()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE bags(name VARCHAR(10), tags [SET], items MULTISET, seq SEQUENCE)");
            // Arrays and a List bind as collection values for the SET, MULTISET and SEQUENCE
            // columns.
            Execute(connection, "INSERT INTO bags VALUES (?, ?, ?, ?)", "a", new[] { "x", "y" }, new[] { 1, 1, 2 }, new List<string> { "p", "q" });
            VeltaNexOid oid;
            using (var command = new VeltaNexCommand("SELECT tags, items, seq FROM bags", connection) { IncludeOid = true })
            using (VeltaNexDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal(new object[] { "x", "y" }, reader.GetArray(0));
                // Integer elements come back as long, and GetString renders the sequence as '{p,
                // q}'.
                Assert.Equal(new object[] { 1L, 1L, 2L }, reader.GetArray(1));
                Assert.Equal("{p, q}", reader.GetString(2));
                oid = reader.GetOid();
            }
            // Adding 'x' again still leaves a single 'x' in the set, and dropping 'y' leaves {x,
            // z}.
            connection.AddElementToSet(oid, "tags", "z");
            connection.AddElementToSet(oid, "tags", "x");
            connection.DropElementInSet(oid, "tags", "y");
            Assert.Equal(new object[] { "x", "z" }, connection.GetCollectionValue(oid, "tags"));
            // Sequence positions are one-based: inserting 'o' at 1 gives o,p,q; putting 'r' at 3
            // replaces q; dropping 2 removes p, leaving o,r.
            connection.InsertElementIntoSequence(oid, "seq", 1, "o");
            connection.PutElementOnSequence(oid, "seq", 3, "r");
            connection.DropElementInSequence(oid, "seq", 2);
            Assert.Equal(new object[] { "o", "r" }, connection.GetCollectionValue(oid, "seq"));
            // A MULTISET keeps duplicates, so items still has 3 elements.
            Assert.Equal(3, connection.GetSizeOfCollection(oid, "items"));
        }

        [Fact]
        public void AnAdapterFillsATableAndWritesItsChangesBack()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE adapted(id INT PRIMARY KEY, name VARCHAR(20))");
            Execute(connection, "INSERT INTO adapted VALUES (1, 'one'), (2, 'two')");
            var adapter = new VeltaNexDataAdapter("SELECT id, name FROM adapted ORDER BY id", connection)
            {
                UpdateCommand = new VeltaNexCommand("UPDATE adapted SET name = @name WHERE id = @id", connection),
                InsertCommand = new VeltaNexCommand("INSERT INTO adapted VALUES (@id, @name)", connection),
            };
            // Both commands get the same @-named parameters, bound to DataTable columns through
            // SourceColumn.
            foreach (VeltaNexCommand command in new[] { adapter.UpdateCommand, adapter.InsertCommand })
            {
                command.Parameters.Add(new VeltaNexParameter("@name", DbType.String) { SourceColumn = "name" });
                command.Parameters.Add(new VeltaNexParameter("@id", DbType.Int32) { SourceColumn = "id" });
            }
            var events = new List<string>();
            adapter.RowUpdating += (_, e) => events.Add("updating " + e.StatementType);
            adapter.RowUpdated += (_, e) => events.Add("updated " + e.RecordsAffected);
            var table = new DataTable();
            // AddWithKey makes Fill read key metadata, so id becomes the table's primary key.
            adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            Assert.Equal(2, adapter.Fill(table));
            Assert.Equal("id", table.PrimaryKey.Single().ColumnName);
            table.Rows[0]["name"] = "first";
            table.Rows.Add(3, "three");
            // Update sends one command per changed row in row order: the modified row 0 as an
            // UPDATE, then the added row as an INSERT, each raising RowUpdating then RowUpdated
            // with 1 record.
            Assert.Equal(2, adapter.Update(table));
            Assert.Equal(new[] { "updating Update", "updated 1", "updating Insert", "updated 1" }, events);
            Assert.Equal("first", Scalar(connection, "SELECT name FROM adapted WHERE id = 1"));
            Assert.Equal("three", Scalar(connection, "SELECT name FROM adapted WHERE id = 3"));
        }

        [Fact]
        public void TypeNameHelpersClassifyAndMapTypeNames()
        {
            // NameToType ignores case, a length or precision suffix and leading spaces, but the
            // double space in 'CHAR  VARYING' does not match and yields CCI_U_TYPE_FIRST.
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_STRING, VeltaNexMetaData.NameToType("varchar(255)"));
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_NUMERIC, VeltaNexMetaData.NameToType(" numeric (10, 2)"));
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_VARNCHAR, VeltaNexMetaData.NameToType("NCHAR VARYING"));
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_FIRST, VeltaNexMetaData.NameToType("CHAR  VARYING"));
            // The Is* predicates take a bare type name, so 'numeric(10,2)' with its suffix is not
            // numeric, while 'Monetary' is in any case.
            Assert.True(VeltaNexMetaData.IsNumericType("Monetary"));
            Assert.False(VeltaNexMetaData.IsNumericType("numeric(10,2)"));
            Assert.True(VeltaNexMetaData.IsTextType("NVARCHAR"));
            Assert.True(VeltaNexMetaData.IsTextType("VARNCHAR"));
            Assert.True(VeltaNexMetaData.IsBitType("bit varying"));
            Assert.True(VeltaNexMetaData.IsCollectionType("list"));
            Assert.True(VeltaNexMetaData.IsDateTimeType("datetimeltz"));
            Assert.True(VeltaNexMetaData.IsLOBType("CLOB"));
            // SupportsScale goes by type name: false for double, true for real.
            Assert.False(VeltaNexMetaData.SupportsScale("double"));
            Assert.True(VeltaNexMetaData.SupportsScale("real"));
        }
    }
}
