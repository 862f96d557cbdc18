/*
 * Exercises VeltaNexConnection against the broker that BrokerFixture provides, covering connection
 * string parsing, opening and closing sessions, failover between hosts, connect retries and
 * timeouts, SSL, logging, and what happens to requests when the broker restarts under a live
 * connection. Most tests open through fixture.ConnectionString or fixture.Open and run SQL through
 * the statically imported Execute and Scalar helpers. A few start extra Broker instances on their
 * own ports or data files, so they can stop them without touching the shared broker. IClassFixture
 * hands one fixture instance to every test in the class, so a restart in one test hits the same
 * broker the others use.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using VeltaNex.Data.VeltaNexClient;
using VeltaNexBroker;
using Xunit;
using static VeltaNex.Data.Tests.BrokerFixture;

namespace VeltaNex.Data.Tests
{
    public sealed class ConnectionTests : IClassFixture<BrokerFixture>
    {
        private readonly BrokerFixture fixture;

        public ConnectionTests(BrokerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Records every message at every level; the lock serialises Add calls so logging from more
        /// than one thread cannot corrupt the list.
        /// </summary>
        private sealed class ListLogger : IVeltaNexLogger
        {
            public List<string> Messages { get; } = new List<string>();
            public bool IsEnabled(VeltaNexLogLevel level) => true;
            public void Log(VeltaNexLogLevel level, string message)
            {
                lock (Messages)
                {
                    Messages.Add(message);
                }
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, and stopping the listener frees
        /// it again, so connects to that port are refused until a test starts a broker there.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ConnectionStringsParseKeyValueAndUrlFormsAndRefuseBadKeysAndValues()
        {
            // URL form: host, port, database and user are separated by colons, with properties
            // after '?'. Keys match case-insensitively, so queryTimeout is read back under
            // querytimeout, and it becomes the CommandTimeout of commands the connection creates.
            var builder = new VeltaNexConnectionStringBuilder("cci:veltanex:127.0.0.1:" + fixture.Broker.Port + ":testdb:public::?queryTimeout=7");
            Assert.Equal("7", builder["querytimeout"]);
            using (var connection = new VeltaNexConnection(builder.ConnectionString))
            {
                connection.Open();
                Assert.Equal("testdb", connection.Database);
                Assert.Equal(7, connection.CreateCommand().CommandTimeout);
            }
            // Each of these fails in the constructor, before any network use: an unknown key, a
            // port above 65535, a non-boolean autocommit, and a string without a database.
            Assert.Throws<VeltaNexException>(() => new VeltaNexConnection("server=h;database=d;colour=red"));
            Assert.Throws<VeltaNexException>(() => new VeltaNexConnection("server=h;database=d;port=70000"));
            Assert.Throws<VeltaNexException>(() => new VeltaNexConnection("server=h;database=d;autocommit=maybe"));
            Assert.Throws<VeltaNexException>(() => new VeltaNexConnection("server=h;port=33000"));
        }

        [Fact]
        public void OpenStartsASessionAndCloseEndsIt()
        {
            var states = new List<ConnectionState>();
            // The password key is present but empty.
            var connection = new VeltaNexConnection(fixture.ConnectionString("user=public;password="));
            connection.StateChange += (_, e) => states.Add(e.CurrentState);
            connection.Open();
            Assert.Equal(ConnectionState.Open, connection.State);
            Assert.Equal("testdb", connection.Database);
            Assert.Equal("127.0.0.1:" + fixture.Broker.Port, connection.DataSource);
            Assert.Contains("SQLite", connection.ServerVersion);
            // The ConnectionString read back omits the password.
            Assert.DoesNotContain("password", connection.ConnectionString);
            // While open, the connection string cannot change and a second Open is refused;
            // StateChange fires only on real transitions, giving exactly Open then Closed.
            Assert.Throws<InvalidOperationException>(() => connection.ConnectionString = fixture.ConnectionString());
            Assert.Throws<InvalidOperationException>(() => connection.Open());
            connection.Close();
            Assert.Equal(new[] { ConnectionState.Open, ConnectionState.Closed }, states);
            // ServerVersion needs an open session, so it throws once the connection is closed.
            Assert.Throws<InvalidOperationException>(() => connection.ServerVersion);

            var wrong = new VeltaNexConnection(fixture.ConnectionString("password=secret"));
            // A wrong password fails at Open with a message that mentions the password.
            Assert.Contains("password", Assert.Throws<VeltaNexException>(() => wrong.Open()).Message);

            // charset=auto takes the database's codeset from db_root.
            using (Broker latin = Broker.Start(new BrokerOptions { Port = 0, Database = "testdb", DataFile = fixture.DataFile + ".latin", Charset = "iso88591" }))
            using (var auto = new VeltaNexConnection("server=127.0.0.1;port=" + latin.Port + ";database=testdb;charset=auto"))
            {
                auto.Open();
                // With charset=auto the encoding comes from the broker's configured charset, so
                // the accented literal round-trips intact.
                Assert.Equal(28591, auto.GetEncoding().CodePage);
                Assert.Equal("été", Scalar(auto, "SELECT 'été'"));
            }
        }

        [Fact]
        public void FailsOverToAnAltHostAndGoesBackToTheFirstAfterRcTime()
        {
            // Nothing listens on firstPort, so Open falls through to the althosts entry.
            // maxconnectionretrycount=0 allows one try per host, and rctime=60 sets how long
            // before the first host is tried again.
            int firstPort = FreePort();
            using var connection = new VeltaNexConnection("server=127.0.0.1;port=" + firstPort + ";althosts=127.0.0.1:" + fixture.Broker.Port
                + ";database=testdb;connectiontimeout=10;maxconnectionretrycount=0;rctime=60");
            connection.Open();
            Assert.Equal("127.0.0.1:" + fixture.Broker.Port, connection.DataSource);
            // A second connection loses its alt host with work of its own transaction on it.
            Broker alt = Broker.Start(new BrokerOptions { Port = 0, Database = "testdb", DataFile = fixture.DataFile + ".alt" });
            using var lost = new VeltaNexConnection("server=127.0.0.1;port=" + firstPort + ";althosts=127.0.0.1:" + alt.Port
                + ";database=testdb;autocommit=false;maxconnectionretrycount=0;rctime=60");
            lost.Open();
            Execute(lost, "CREATE TABLE unsaved(x INT)");
            // Disposing the alt broker drops lost's socket. With autocommit off and uncommitted
            // work in its transaction, the insert is not replayed and surfaces as a communication
            // error.
            alt.Dispose();
            Assert.True(Assert.Throws<VeltaNexException>(() => Execute(lost, "INSERT INTO unsaved VALUES (1)")).IsCommunicationError);
            // The first host is reachable again, but the first Ping stays on the alt host because
            // rctime has not elapsed. After sleeping 61 s, past the 60 s rctime, the next Ping
            // moves back to firstPort, while lost stays broken.
            using (Broker.Start(new BrokerOptions { Port = firstPort, Database = "testdb", DataFile = fixture.DataFile }))
            {
                Assert.True(connection.Ping());
                Assert.Equal("127.0.0.1:" + fixture.Broker.Port, connection.DataSource);
                Thread.Sleep(61000);
                Assert.True(connection.Ping());
                Assert.Equal("127.0.0.1:" + firstPort, connection.DataSource);
                Assert.False(lost.Ping());
            }
        }

        [Fact]
        public void ConnectTriesEveryHostEachRoundThenGivesUp()
        {
            // Each socket is accepted and closed at once, so every connect attempt reaches TCP but
            // never gets a reply; counting accepts counts attempts.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int accepted = 0;
            var thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Interlocked.Increment(ref accepted);
                        client.Dispose();
                    }
                }
                catch (SocketException)
                {
                }
            });
            thread.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var connection = new VeltaNexConnection("server=127.0.0.1;port=" + port + ";database=testdb;maxconnectionretrycount=2;connectiontimeout=20");
                Assert.True(Assert.Throws<VeltaNexException>(() => connection.Open()).IsCommunicationError);
                // One host with maxconnectionretrycount=2 gives a first try plus two retries: 1 +
                // 2 = 3 accepted sockets.
                Assert.Equal(3, Volatile.Read(ref accepted));
            }
            finally
            {
                listener.Stop();
            }

            // A host that never answers costs no more than connectiontimeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener is started but never accepts, so connects get no protocol reply.
            silent.Start();
            try
            {
                var started = DateTime.UtcNow;
                var connection = new VeltaNexConnection("server=127.0.0.1;port=" + ((IPEndPoint)silent.LocalEndpoint).Port
                    + ";database=testdb;connectiontimeout=1;maxconnectionretrycount=5");
                var logger = new ListLogger();
                connection.Logger = logger;
                Assert.True(Assert.Throws<VeltaNexException>(() => connection.Open()).IsCommunicationError);
                // Five retries at 1 s each would take 6 s, yet Open stays under 5 s, so
                // connectiontimeout bounds all attempts together.
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
                // Only the hosts tried before the deadline are logged as failed.
                Assert.Equal(logger.Messages.Count(m => m.StartsWith("Connecting", StringComparison.Ordinal)),
                    logger.Messages.Count(m => m.StartsWith("Connection to", StringComparison.Ordinal)));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void ConnectsOverSsl()
        {
            // sslvalidatecertificate=false accepts the broker's certificate as it is. With
            // validation left on, the same broker fails the handshake and Open reports
            // ER_SSL_HANDSHAKE.
            using (var connection = fixture.Open("usessl=true;sslvalidatecertificate=false"))
            {
                Assert.Equal(1L, Scalar(connection, "SELECT 1"));
            }
            var validating = new VeltaNexConnection(fixture.ConnectionString("usessl=true"));
            Assert.Equal((int)VeltaNexErrorCode.ER_SSL_HANDSHAKE, Assert.Throws<VeltaNexException>(() => validating.Open()).ErrorCode);
        }

        [Fact]
        public void LogsToTheCallersLoggerAndToTheLogFile()
        {
            var logger = new ListLogger();
            // slowquerythresholdmillis=0 counts every query as slow, and logtraceapi adds entries
            // naming internal calls such as ExecuteCore. The logger is set before Open.
            using (var connection = new VeltaNexConnection(fixture.ConnectionString("logtraceapi=true;logslowqueries=true;slowquerythresholdmillis=0")))
            {
                connection.Logger = logger;
                connection.Open();
                Scalar(connection, "SELECT 1");
            }
            Assert.Contains(logger.Messages, m => m.StartsWith("Slow query", StringComparison.Ordinal) && m.Contains("SELECT 1"));
            Assert.Contains("ExecuteCore", logger.Messages);

            string folder = Path.Combine(Path.GetTempPath(), "veltanex-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The relative logfile is placed under logbasedir, and logtracenetwork writes each
            // outgoing request there as a '-> function' line.
            using (var connection = fixture.Open("logtracenetwork=true;logfile=trace.log;logbasedir=" + folder))
            {
                Scalar(connection, "SELECT 1");
            }
            Assert.Contains("-> function", File.ReadAllText(Path.Combine(folder, "trace.log")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ARequestThatLostItsConnectionRunsAgainOnANewOne()
        {
            using var connection = fixture.Open();
            string version = connection.ServerVersion;
            // After the restart the socket is dead, yet ServerVersion and a plain SELECT are sent
            // again on a fresh session and succeed.
            fixture.Restart();
            Assert.Equal(version, connection.ServerVersion);
            Assert.Equal(2L, Scalar(connection, "SELECT 1 + 1"));
            // The open reader depends on server-side state that the restart loses, so closing it
            // cannot be replayed and fails as a communication error.
            VeltaNexDataReader reader = new VeltaNexCommand("SELECT 1", connection).ExecuteReader();
            fixture.Restart();
            Assert.True(Assert.Throws<VeltaNexException>(() => reader.Close()).IsCommunicationError);
        }

        [Fact]
        public void ALostRequestThatMayHaveRunOrWasInATransactionIsNotRunAgain()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE lost(x INT)");
            fixture.Restart();
            // An INSERT lost in flight may have run, so it is not sent again and RequestMayHaveRun
            // says so; the count of 0 shows it did not run here.
            VeltaNexException e = Assert.Throws<VeltaNexException>(() => Execute(connection, "INSERT INTO lost VALUES (1)"));
            Assert.True(e.IsCommunicationError);
            Assert.True(e.RequestMayHaveRun);
            Assert.Equal(0L, Scalar(connection, "SELECT count(*) FROM lost"));

            // Inside a transaction even a read is not sent again after a restart, because the new
            // session would lack the transaction's work.
            connection.BeginTransaction();
            Execute(connection, "INSERT INTO lost VALUES (2)");
            fixture.Restart();
            Assert.Throws<VeltaNexException>(() => connection.ServerVersion);
        }

        [Fact]
        public void SessionFunctionsAnswerFromTheSession()
        {
            using var connection = fixture.Open();
            Execute(connection, "CREATE TABLE counted(x INT)");
            Execute(connection, "INSERT INTO counted VALUES (1), (2), (3)");
            // GetRowCount reports rows affected by the last statement, so the three-row insert
            // gives 3.
            Assert.Equal(3, connection.GetRowCount());
            Assert.True(connection.Ping());
            // GetCasStatus is 0 with no open transaction and 1 once a transaction has done work.
            Assert.Equal(0, connection.GetCasStatus());
            using (VeltaNexTransaction transaction = connection.BeginTransaction())
            {
                Execute(connection, "INSERT INTO counted VALUES (4)");
                Assert.Equal(1, connection.GetCasStatus());
                transaction.Rollback();
            }
            // EndSession ends the server session but leaves the connection open, so Ping still
            // succeeds; after Close, Ping throws InvalidOperationException.
            connection.EndSession();
            Assert.True(connection.Ping());
            connection.Close();
            Assert.Throws<InvalidOperationException>(() => connection.Ping());
        }
    }
}
