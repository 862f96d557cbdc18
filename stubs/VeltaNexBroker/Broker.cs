// Stand-in for the VeltaNex broker, for tests and the example only: it is not the real broker.
// It listens on the broker port, speaks the broker's CAS wire protocol and hands the SQL to SQLite.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNexBroker
{
    public sealed class BrokerOptions
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 33000;
        public string Database { get; set; } = "demodb";
        /// <summary>The SQLite file; by default one in the temp folder named after the database.</summary>
        public string DataFile { get; set; }
        public string User { get; set; } = "public";
        public string Password { get; set; } = string.Empty;
        /// <summary>utf-8 or iso88591: the database charset that db_root answers.</summary>
        public string Charset { get; set; } = "utf-8";
    }

    /// <summary>An error answered to the driver: the indicator (-1 CAS, -2 DBMS), code and message.</summary>
    internal sealed class BrokerException : Exception
    {
        public BrokerException(int indicator, int code, string message) : base(message)
        {
            Indicator = indicator;
            Code = code;
        }

        public int Indicator { get; }
        public int Code { get; }
    }

    public sealed class Broker : IDisposable
    {
        private readonly TcpListener listener;
        private readonly ConcurrentDictionary<int, Session> sessions = new ConcurrentDictionary<int, Session>();
        private readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(CreateCertificate);
        private int nextProcessId = 1000;

        private Broker(BrokerOptions options)
        {
            Options = options;
            Options.DataFile ??= Path.Combine(Path.GetTempPath(), "veltanex-" + options.Database + ".db");
            // Only utf-8 and iso88591 are told apart, with or without the dash and in any case;
            // any other charset name falls back to UTF-8 without a byte order mark.
            Encoding = options.Charset.Replace("-", string.Empty).Equals("iso88591", StringComparison.OrdinalIgnoreCase)
                ? Encoding.Latin1 : new UTF8Encoding(false);
            using (var connection = OpenDatabase())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS db_root(charset INTEGER);"
                    + " INSERT INTO db_root(charset) SELECT @code WHERE NOT EXISTS (SELECT 1 FROM db_root);"
                    + " UPDATE db_root SET charset = @code";
                command.Parameters.AddWithValue("@code", Encoding.CodePage == 28591 ? 3 : 5);
                command.ExecuteNonQuery();
            }
            listener = new TcpListener(IPAddress.Parse(options.Host), options.Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "broker accept" }.Start();
        }

        public BrokerOptions Options { get; }

        /// <summary>The port listened on (the free one chosen for port 0).</summary>
        public int Port { get; }

        internal Encoding Encoding { get; }

        internal LobStore Lobs { get; } = new LobStore();

        public static Broker Start(BrokerOptions options) => new Broker(options);

        internal SqliteConnection OpenDatabase()
        {
            var connection = new SqliteConnection("Data Source=" + Options.DataFile + ";Pooling=False");
            connection.Open();
            return connection;
        }

        internal int NewProcessId() => Interlocked.Increment(ref nextProcessId);

        internal void Register(Session session) => sessions[session.ProcessId] = session;

        internal void Unregister(Session session) => sessions.TryRemove(session.ProcessId, out _);

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "broker client" }.Start();
            }
        }

        // The first 10 bytes say what the client wants: a session (plain or SSL), a cancel or a
        // status request.
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    byte[] hello = Session.ReadFully(stream, 10);
                    string magic = Encoding.ASCII.GetString(hello, 0, 5);
                    if (hello[0] == 'X' && hello[1] == '1' && hello[2] == 'I' && hello[3] == 0xC0)
                    {
                        int pid = BinaryPrimitives.ReadInt32BigEndian(hello.AsSpan(6, 4));
                        Session.WriteInt(stream, sessions.TryGetValue(pid, out Session target) ? target.Interrupt() : -1);
                    }
                    else if (hello[0] == 'S' && hello[1] == 'T')
                    {
                        int pid = BinaryPrimitives.ReadInt32BigEndian(hello.AsSpan(2, 4));
                        Session.WriteInt(stream, sessions.TryGetValue(pid, out Session target) ? target.Status : -1);
                    }
                    else if (magic == CasProtocol.MagicString || magic == CasProtocol.MagicStringSsl)
                    {
                        Session.WriteInt(stream, 0);
                        if (magic == CasProtocol.MagicStringSsl)
                        {
                            var ssl = new SslStream(stream, false);
                            ssl.AuthenticateAsServer(certificate.Value);
                            stream = ssl;
                        }
                        using (var session = new Session(this, stream))
                        {
                            session.Run();
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException
                or System.Security.Authentication.AuthenticationException)
            {
                // The client went away.
            }
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // The certificate is self-signed for CN=localhost and is made once per broker
                    // process, on the first SSL session. A client that checks the certificate
                    // chain has to be set to accept it.
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
                }
            }
        }

        /// <summary>Stops listening and ends every session.</summary>
        public void Dispose()
        {
            listener.Stop();
            foreach (Session session in sessions.Values)
            {
                session.Dispose();
            }
        }

        public static int Main(string[] args)
        {
            var options = new BrokerOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--host": options.Host = value; break;
                    case "--port": options.Port = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--database": options.Database = value; break;
                    case "--data": options.DataFile = value; break;
                    case "--user": options.User = value; break;
                    case "--password": options.Password = value; break;
                    case "--charset": options.Charset = value; break;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i]);
                        return 2;
                }
            }
            using (Broker broker = Start(options))
            {
                Console.WriteLine("VeltaNex broker stand-in listening on {0}:{1} (database {2}, SQLite file {3})",
                    options.Host, broker.Port, options.Database, options.DataFile);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
