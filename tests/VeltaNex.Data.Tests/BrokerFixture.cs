using VeltaNex.Data.VeltaNexClient;
using VeltaNexBroker;

namespace VeltaNex.Data.Tests
{
    /// <summary>A stand-in broker on 127.0.0.1 and a free port, with a database file of its own.</summary>
    public sealed class BrokerFixture : IDisposable
    {
        public BrokerFixture()
        {
            DataFile = Path.Combine(Path.GetTempPath(), "veltanex-test-" + Guid.NewGuid().ToString("N") + ".db");
            Broker = Broker.Start(new BrokerOptions { Port = 0, Database = "testdb", DataFile = DataFile });
        }

        public Broker Broker { get; private set; }

        public string DataFile { get; }

        /// <summary>
        /// Whatever is in more follows the database setting, for example
        /// "querytimeout=1;disconnectonquerytimeout=true".
        /// </summary>
        public string ConnectionString(string more = "") =>
            "server=127.0.0.1;port=" + Broker.Port + ";database=testdb;" + more;

        public VeltaNexConnection Open(string more = "")
        {
            var connection = new VeltaNexConnection(ConnectionString(more));
            connection.Open();
            return connection;
        }

        public static int Execute(VeltaNexConnection connection, string sql, params object[] values)
        {
            using (var command = new VeltaNexCommand(sql, connection))
            {
                foreach (object value in values)
                {
                    command.Parameters.AddPositional(value);
                }
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(VeltaNexConnection connection, string sql)
        {
            using (var command = new VeltaNexCommand(sql, connection))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>Stops the broker, dropping every session, and starts it again on the same port.</summary>
        public void Restart()
        {
            // Read before Dispose, so the new broker listens where existing connection strings
            // already point.
            int port = Broker.Port;
            Broker.Dispose();
            Broker = Broker.Start(new BrokerOptions { Port = port, Database = "testdb", DataFile = DataFile });
        }

        public void Dispose()
        {
            Broker.Dispose();
            // The trailing wildcard also removes files that start with the data file's name; a
            // file that cannot be deleted is left in place rather than failing the dispose.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(DataFile), Path.GetFileName(DataFile) + "*"))
            {
                try { File.Delete(file); } catch (IOException) { }
            }
        }
    }
}
