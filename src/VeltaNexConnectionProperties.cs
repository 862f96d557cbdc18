/*
 * Turns a connection string into typed, checked settings for opening a connection. Parse lets
 * VeltaNexConnectionStringBuilder split the text and map synonyms to canonical keys. It passes
 * each stored key and its text to Set, which converts and validates the value. It then checks the
 * required fields and builds the host list from the server and althosts text. Because Set and all
 * the setters are private, an instance made with the public constructor keeps the defaults.
 * ToSettings copies the network values into a CasConnectionSettings, converting seconds to
 * milliseconds, and the static helpers throw VeltaNexException naming the offending key and value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Validated, typed connection settings parsed from a connection string.
    /// </summary>
    internal sealed class VeltaNexConnectionProperties
    {
        /// <summary>
        /// These defaults apply when a key is absent; for most keys they also survive blank text,
        /// because Set skips blank values.
        /// </summary>
        public const int DefaultConnectionTimeoutSeconds = 30;
        public const int DefaultMaxConnectionRetryCount = 1;
        public const string DefaultUser = "public";
        public const string DefaultServer = "localhost";
        public const string DefaultLogFile = "VeltaNex.ADO.NET.Log.txt";
        public const string AutoCharset = "auto";
        /// <summary>
        /// This is both the default and the lower bound for RcTimeSeconds.
        /// </summary>
        private const int MonitoringInterval = 60;

        /// <summary>
        /// Holds the raw althosts text, parsed only after Parse has applied every key, so its
        /// entries see the final Port whatever order the keys arrived in.
        /// </summary>
        private string altHosts;

        #region Properties

        /// <summary>
        /// Parse replaces this with the combined server and althosts list; an instance that never
        /// went through Parse has an empty list.
        /// </summary>
        public List<HostAddress> Hosts { get; private set; } = new List<HostAddress>();
        public string Server { get; private set; } = DefaultServer;
        public int Port { get; private set; } = VeltaNexConnectionStringBuilder.DefaultPort;
        public string Database { get; private set; } = string.Empty;
        public string User { get; private set; } = DefaultUser;
        public string Password { get; private set; } = string.Empty;
        /// <summary>
        /// Keeps the trimmed text as given, such as auto, while Encoding holds the resolved
        /// encoding; for auto that encoding is UTF-8 here.
        /// </summary>
        public string CharsetName { get; private set; } = AutoCharset;
        public System.Text.Encoding Encoding { get; private set; } = Charsets.Utf8;
        public bool AutoCommit { get; private set; } = true;
        public int ConnectionTimeoutSeconds { get; private set; } = DefaultConnectionTimeoutSeconds;
        public int MaxConnectionRetryCount { get; private set; } = DefaultMaxConnectionRetryCount;
        public int QueryTimeoutSeconds { get; private set; }
        public int ReadTimeoutSeconds { get; private set; }
        public bool LoadBalance { get; private set; }
        public int RcTimeSeconds { get; private set; } = MonitoringInterval;
        public bool UseSsl { get; private set; }
        public bool SslValidateCertificate { get; private set; } = true;
        public bool PersistSecurityInfo { get; private set; }
        public ZeroDateTimeBehavior ZeroDateTimeBehavior { get; private set; }
        public bool HoldCursors { get; private set; } = true;
        /// <summary>
        /// Null means no isolationlevel key was given; otherwise it holds one of the three levels
        /// that ParseIsolationLevel returns.
        /// </summary>
        public VeltaNexIsolationLevel? IsolationLevel { get; private set; }
        /// <summary>
        /// Null when unset; otherwise Set guarantees -1 or greater.
        /// </summary>
        public int? LockTimeout { get; private set; }
        public bool EnforceOldQueryProtocol { get; private set; }
        public bool DisconnectOnQueryTimeout { get; private set; }
        public bool LogTraceApi { get; private set; }
        public bool LogTraceNetwork { get; private set; }
        public string LogFile { get; private set; } = DefaultLogFile;
        public string LogBaseDir { get; private set; } = string.Empty;
        public bool LogSlowQueries { get; private set; }
        public int SlowQueryThresholdMillis { get; private set; } = 60000;

        public bool IsAutoCharset => IsAutoCharsetName(CharsetName);

        /// <summary>Full path of the trace log file.</summary>
        public string TraceFilePath =>
            Path.Combine(string.IsNullOrEmpty(LogBaseDir) ? Directory.GetCurrentDirectory() : LogBaseDir,
                         string.IsNullOrEmpty(LogFile) ? DefaultLogFile : LogFile);
        #endregion

        public VeltaNexConnectionProperties() { }

        /// <summary>
        /// Null-safe and ignores surrounding spaces and case, so " Auto " counts; Set calls it
        /// before EncodingFromName, which rejects auto.
        /// </summary>
        internal static bool IsAutoCharsetName(string name) =>
            string.Equals((name ?? string.Empty).Trim(), AutoCharset, StringComparison.OrdinalIgnoreCase);

        #region Parsing

        /// <summary>
        /// Null throws. An empty string yields no keys and fails the empty-database check.
        /// ArgumentException from the builder becomes VeltaNexException with code -1, while
        /// VeltaNexException from Set passes through unchanged.
        /// </summary>
        public static VeltaNexConnectionProperties Parse(string connectionString)
        {
            if (connectionString == null)
                throw new VeltaNexException(Messages.Get(MsgId.ConnectionStringIsNULL));

            VeltaNexConnectionStringBuilder builder;
            // Bad syntax and unknown keywords or synonyms both surface here as ArgumentException
            // from the builder's ConnectionString setter.
            try { builder = new VeltaNexConnectionStringBuilder(connectionString); }
            catch (ArgumentException ex)
            {
                throw new VeltaNexException(-1, ex.Message, ex);
            }

            var props = new VeltaNexConnectionProperties();
            // builder.Keys holds only canonical names, the same strings Set switches on, and each
            // value is turned into invariant text before Set sees it.
            foreach (string key in builder.Keys)
                props.Set(key, Convert.ToString(builder[key], CultureInfo.InvariantCulture));

            // These checks run after every key is applied, because server, user and database pass
            // Set's blank filter; database= with nothing after it fails here.
            if (string.IsNullOrWhiteSpace(props.Database))
                throw new VeltaNexException(Messages.Get(MsgId.DBNameIsEmpty));
            if (string.IsNullOrWhiteSpace(props.Server))
                throw new VeltaNexException(Messages.Get(MsgId.ServerIsEmpty));
            if (string.IsNullOrWhiteSpace(props.User))
                throw new VeltaNexException(Messages.Get(MsgId.UserIsEmpty));

            try
            {
                // ParseList is given the final Port. Alternates already present by Contains, that
                // is by HostAddress equality, are skipped, so server entries keep their places
                // ahead of althosts.
                List<HostAddress> hosts = HostAddress.ParseList(props.Server, props.Port);
                if (props.altHosts != null)
                {
                    foreach (HostAddress alt in HostAddress.ParseList(props.altHosts, props.Port))
                        if (!hosts.Contains(alt)) hosts.Add(alt);
                }
                props.Hosts = hosts;
            }
            catch (ArgumentException ex)
            {
                throw new VeltaNexException(-1, ex.Message, ex);
            }

            // This catches server text that parses to no entries at all, reusing the empty-server
            // message.
            if (props.Hosts.Count == 0)
                throw new VeltaNexException(Messages.Get(MsgId.ServerIsEmpty));

            return props;
        }

        /// <summary>
        /// Applies one canonical key, and a later call overwrites an earlier one. connectiontimeout
        /// and logintimeout both write ConnectionTimeoutSeconds, so whichever is applied last wins.
        /// </summary>
        private void Set(string key, string value)
        {
            // Blank values are ignored, except for keys that may legitimately be empty.
            if (string.IsNullOrWhiteSpace(value) && key != "password" && key != "user" && key != "server"
                && key != "database" && key != "althosts")
                return;

            switch (key)
            {
                case "server":
                    // Blank text is stored as empty and then rejected by the empty-server check in
                    // Parse.
                    Server = value?.Trim();
                    return;
                case "port":
                    // ParseInt rejects non-numbers first, then the range check limits ports to
                    // 1..65535, so port=0 or port=70000 throws InvalidConnectionPort.
                    Port = ParseInt(key, value);
                    if (Port <= 0 || Port > 65535)
                        throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionPort) + ": " + value);
                    return;
                case "database":
                    Database = value?.Trim() ?? string.Empty;
                    return;
                case "user":
                    // Empty text falls back to public, but text made only of spaces is kept as is
                    // and then fails Parse's user check.
                    User = string.IsNullOrEmpty(value) ? DefaultUser : value;
                    return;
                case "password":
                    Password = value ?? string.Empty;
                    return;
                case "charset":
                    // auto is tested first because EncodingFromName throws for it, so auto leaves
                    // Encoding at UTF-8.
                    CharsetName = value.Trim();
                    Encoding = IsAutoCharsetName(value) ? Charsets.Utf8 : EncodingFromName(value);
                    return;
                case "autocommit":
                    AutoCommit = ParseBool(key, value);
                    return;
                case "althosts":
                    // Stored raw, blank text included, and expanded in Parse once all keys are
                    // set.
                    altHosts = value;
                    return;
                case "connectiontimeout":
                    ConnectionTimeoutSeconds = ParseNonNegative(key, value);
                    return;
                case "logintimeout":
                    // Given in milliseconds; rounded up to whole seconds.
                    int millis = ParseNonNegative(key, value);
                    // For example, 1500 ms gives (1500+999)/1000 = 2 s, 1 ms gives 1 s, and 0
                    // stays 0.
                    ConnectionTimeoutSeconds = millis == 0 ? 0 : Math.Max(1, (millis + 999) / 1000);
                    return;
                case "maxconnectionretrycount":
                    MaxConnectionRetryCount = ParseNonNegative(key, value);
                    return;
                case "querytimeout":
                    QueryTimeoutSeconds = ParseNonNegative(key, value);
                    return;
                case "readtimeout":
                    ReadTimeoutSeconds = ParseNonNegative(key, value);
                    return;
                case "loadbalance":
                    LoadBalance = ParseBool(key, value);
                    return;
                case "rctime":
                    // Smaller values are raised, so rctime=10 gives 60, while rctime=120 stays
                    // 120.
                    RcTimeSeconds = Math.Max(MonitoringInterval, ParseNonNegative(key, value));
                    return;
                case "usessl":
                    UseSsl = ParseBool(key, value);
                    return;
                case "sslvalidatecertificate":
                    SslValidateCertificate = ParseBool(key, value);
                    return;
                case "persistsecurityinfo":
                    PersistSecurityInfo = ParseBool(key, value);
                    return;
                case "zerodatetimebehavior":
                    ZeroDateTimeBehavior = ParseZeroDate(value);
                    return;
                case "holdcursors":
                    HoldCursors = ParseBool(key, value);
                    return;
                case "isolationlevel":
                    IsolationLevel = ParseIsolationLevel(value);
                    return;
                case "locktimeout":
                    LockTimeout = ParseInt(key, value);
                    // The comparison is on int?, so -1 passes and -2 throws.
                    if (LockTimeout < -1)
                        throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": " + key + "=" + value);
                    return;
                case "enforceoldqueryprotocol":
                    EnforceOldQueryProtocol = ParseBool(key, value);
                    return;
                case "disconnectonquerytimeout":
                    DisconnectOnQueryTimeout = ParseBool(key, value);
                    return;
                case "logtraceapi":
                    LogTraceApi = ParseBool(key, value);
                    return;
                case "logtracenetwork":
                    LogTraceNetwork = ParseBool(key, value);
                    return;
                case "logfile":
                    // Blank logfile or logbasedir text never reaches these cases because of the
                    // filter at the top, so the defaults stay.
                    LogFile = value;
                    return;
                case "logbasedir":
                    LogBaseDir = value;
                    return;
                case "logslowqueries":
                    LogSlowQueries = ParseBool(key, value);
                    return;
                case "slowquerythresholdmillis":
                    SlowQueryThresholdMillis = ParseNonNegative(key, value);
                    return;
                default:
                    // Reached by any canonical builder key that has no case above.
                    throw new VeltaNexException(Messages.Get(MsgId.InvalidPropertyName) + ": " + key);
            }
        }

        /// <summary>
        /// Hosts is copied into a new list so the settings object does not share it. Second values
        /// are multiplied by 1000, so connectiontimeout=30 gives ConnectTimeoutMs 30000, and 0
        /// stays 0.
        /// </summary>
        public CasConnectionSettings ToSettings(IVeltaNexLogger logger)
        {
            return new CasConnectionSettings
            {
                Hosts = new List<HostAddress>(Hosts),
                Database = Database,
                User = User,
                Password = Password,
                ConnectTimeoutMs = ConnectionTimeoutSeconds * 1000,
                MaxConnectionRetryCount = MaxConnectionRetryCount,
                ReadTimeoutMs = ReadTimeoutSeconds * 1000,
                UseSsl = UseSsl,
                SslValidateCertificate = SslValidateCertificate,
                LoadBalance = LoadBalance,
                Encoding = Encoding,
                Logger = logger,
                LogTraceNetwork = LogTraceNetwork,
            };
        }

        internal static bool ParseBool(string key, string value)
        {
            // Matching ignores case after trimming; any other word, such as enabled, throws with
            // key=value in the message.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "true":
                case "on":
                case "yes":
                case "1":
                    return true;
                case "false":
                case "off":
                case "no":
                case "0":
                    return false;
                default:
                    throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": " + key + "=" + value);
            }
        }

        private static int ParseInt(string key, string value)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no
            // separators or decimals, so "+5" parses, while "1,000", "2.5" and numbers beyond int
            // range throw.
            if (!int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": " + key + "=" + value);
            return n;
        }

        private static int ParseNonNegative(string key, string value)
        {
            // Used for counts and timeouts, where zero is allowed but negative numbers are not.
            int n = ParseInt(key, value);
            if (n < 0)
                throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": " + key + "=" + value);
            return n;
        }

        private static ZeroDateTimeBehavior ParseZeroDate(string value)
        {
            // null is accepted as another spelling of converttonull, and matching ignores case.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "converttonull":
                case "null":
                    return ZeroDateTimeBehavior.ConvertToNull;
                case "round":
                    return ZeroDateTimeBehavior.Round;
                case "exception":
                    return ZeroDateTimeBehavior.Exception;
                default:
                    throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": zeroDateTimeBehavior=" + value);
            }
        }

        internal static VeltaNexIsolationLevel ParseIsolationLevel(string value)
        {
            // Underscores and hyphens become spaces before matching, so TRAN_READ_COMMITTED and
            // read-committed both hit the read committed cases; the digits 4, 5 and 6 are also
            // accepted as listed below.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant().Replace("_", " ").Replace("-", " "))
            {
                case "read committed":
                case "readcommitted":
                case "tran read committed":
                case "4":
                    return VeltaNexIsolationLevel.TRAN_READ_COMMITTED;
                case "repeatable read":
                case "repeatableread":
                case "tran repeatable read":
                case "5":
                    return VeltaNexIsolationLevel.TRAN_REPEATABLE_READ;
                case "serializable":
                case "tran serializable":
                case "6":
                    return VeltaNexIsolationLevel.TRAN_SERIALIZABLE;
                default:
                    throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": isolationLevel=" + value);
            }
        }

        internal static System.Text.Encoding EncodingFromName(string name)
        {
            // Lower-cases the name and turns '_' into '-', so UTF_8 matches utf-8 and ISO_8859_1
            // matches iso-8859-1.
            string normalized = (name ?? string.Empty).Trim().ToLowerInvariant().Replace('_', '-');
            switch (normalized)
            {
                case "utf-8":
                case "utf8":
                // Empty text maps to UTF-8, though Set never passes blank text here because it
                // filters it out.
                case "":
                    return Charsets.Utf8;
                case "iso-8859-1":
                case "iso8859-1":
                case "iso88591":
                case "latin1":
                    return Charsets.Latin1;
                case "ascii":
                case "us-ascii":
                    return Charsets.Strict(System.Text.Encoding.ASCII);
                // Set checks IsAutoCharsetName before calling, so auto never reaches this case
                // from Set.
                case AutoCharset:
                    throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter)
                        + ": charset=auto is resolved when the connection opens");
                default:
                    System.Text.Encoding encoding;
                    try
                    {
                        // Registering the code-page provider makes names such as windows-1252
                        // resolvable on .NET Core; it runs again on every unmatched lookup.
                        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                        encoding = Charsets.Strict(System.Text.Encoding.GetEncoding(normalized));
                    }
                    catch (ArgumentException)
                    {
                        // Encoding.GetEncoding throws ArgumentException for an unknown name, which
                        // is reported here with the caller's original text.
                        throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": charset=" + name);
                    }
                    // Only single byte, ASCII compatible encodings for the protocol's control characters.
                    if (encoding.GetByteCount("\0") != 1 || encoding.GetByteCount("A") != 1)
                        throw new VeltaNexException(Messages.Get(MsgId.InvalidConnectionParameter) + ": charset=" + name
                            + " (only ASCII compatible encodings are supported)");
                    // Reached only when both probe characters encode to one byte each; utf-16, for
                    // example, needs two bytes for "A" and is rejected, while windows-1252 passes.
                    return encoding;
            }
        }
        #endregion
    }
}
