/*
 * Stores connection-string keys under canonical lower-case names and accepts either standard
 * key=value text or a colon-separated URL form. Every key passed to the indexer, TryGetValue or
 * Remove goes through Normalize. Normalize maps any synonym, ignoring case, to a Kw name and
 * throws ArgumentException for anything else, while ContainsKey answers false instead. The
 * ConnectionString setter clears the builder and then refills it, either from ParseUrl or from a
 * throwaway DbConnectionStringBuilder, writing each pair through the indexer. The typed properties
 * are thin text views over the same keys. Conversion and range checks happen later in
 * VeltaNexConnectionProperties.Parse, which reads Keys and switches on the exact Kw spellings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Provides a typed, key value (KVP) connection string builder (ADO.NET).
    /// In addition to the bare "key=value" format it accepts JDBC style URL connection strings:
    /// <code>cci:veltanex:server:port:database:user:password:?queryTimeout=30</code>
    /// </summary>
    [DefaultProperty("Server")]
    public sealed class VeltaNexConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>
        /// Port used by the six-argument constructor and by VeltaNexConnectionProperties when no port
        /// key is given.
        /// </summary>
        public const int DefaultPort = 33000;

        #region Keywords

        // Canonical (lower case) keywords and their accepted synonyms (case insensitive).
        private static readonly Dictionary<string, string> synonyms =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { Kw.Server, Kw.Server }, { "host", Kw.Server }, { "hosts", Kw.Server },
            { "data source", Kw.Server }, { "datasource", Kw.Server }, { "address", Kw.Server },
            { Kw.Port, Kw.Port },
            { Kw.Database, Kw.Database }, { "db", Kw.Database }, { "initial catalog", Kw.Database },
            { Kw.User, Kw.User }, { "user id", Kw.User }, { "userid", Kw.User },
                { "uid", Kw.User }, { "username", Kw.User },
            { Kw.Password, Kw.Password }, { "pwd", Kw.Password },
            { Kw.Charset, Kw.Charset }, { "encoding", Kw.Charset },
            { Kw.AutoCommit, Kw.AutoCommit }, { "auto commit", Kw.AutoCommit },
            { Kw.AltHosts, Kw.AltHosts },
            { Kw.ConnectionTimeout, Kw.ConnectionTimeout }, { "connection timeout", Kw.ConnectionTimeout },
                { "connect timeout", Kw.ConnectionTimeout }, { "connecttimeout", Kw.ConnectionTimeout },
            { Kw.LoginTimeout, Kw.LoginTimeout }, { "login_timeout", Kw.LoginTimeout },
            { Kw.MaxConnectionRetryCount, Kw.MaxConnectionRetryCount },
                { "connectionretrycount", Kw.MaxConnectionRetryCount },
            { Kw.QueryTimeout, Kw.QueryTimeout }, { "query_timeout", Kw.QueryTimeout },
                { "command timeout", Kw.QueryTimeout },
            { Kw.ReadTimeout, Kw.ReadTimeout },
            { Kw.LoadBalance, Kw.LoadBalance },
            { Kw.RcTime, Kw.RcTime },
            { Kw.UseSsl, Kw.UseSsl }, { "ssl", Kw.UseSsl },
            { Kw.SslValidateCertificate, Kw.SslValidateCertificate }, { "validatecertificate", Kw.SslValidateCertificate },
            { Kw.PersistSecurityInfo, Kw.PersistSecurityInfo }, { "persist security info", Kw.PersistSecurityInfo },
            { Kw.ZeroDateTimeBehavior, Kw.ZeroDateTimeBehavior },
            { Kw.HoldCursors, Kw.HoldCursors }, { "holdcursorsovercommit", Kw.HoldCursors },
            { Kw.IsolationLevel, Kw.IsolationLevel },
            { Kw.LockTimeout, Kw.LockTimeout },
            { Kw.EnforceOldQueryProtocol, Kw.EnforceOldQueryProtocol },
            { Kw.DisconnectOnQueryTimeout, Kw.DisconnectOnQueryTimeout }, { "disconnect_on_query_timeout", Kw.DisconnectOnQueryTimeout },
            { Kw.LogTraceApi, Kw.LogTraceApi },
            { Kw.LogTraceNetwork, Kw.LogTraceNetwork },
            { Kw.LogFile, Kw.LogFile },
            { Kw.LogBaseDir, Kw.LogBaseDir },
            { Kw.LogSlowQueries, Kw.LogSlowQueries },
            { Kw.SlowQueryThresholdMillis, Kw.SlowQueryThresholdMillis },
        };

        /// <summary>
        /// These are the keys actually stored in the base dictionary.
        /// VeltaNexConnectionProperties.Set switches on the same literal strings, so a new or renamed
        /// keyword needs a matching case there, or Parse fails with InvalidPropertyName.
        /// </summary>
        internal static class Kw
        {
            /// <summary>
            /// The synonyms host, hosts, data source, datasource and address all collapse to this
            /// key, so a host list given under any of them lands in server, not in althosts.
            /// </summary>
            public const string Server = "server";
            public const string Port = "port";
            public const string Database = "database";
            public const string User = "user";
            public const string Password = "password";
            public const string Charset = "charset";
            public const string AutoCommit = "autocommit";
            /// <summary>
            /// Only this name, in any case, reaches althosts; the plural hosts is a server synonym.
            /// </summary>
            public const string AltHosts = "althosts";
            public const string ConnectionTimeout = "connectiontimeout";
            /// <summary>
            /// Holds milliseconds, unlike connectiontimeout, yet both end up in
            /// ConnectionTimeoutSeconds after conversion.
            /// </summary>
            public const string LoginTimeout = "logintimeout";
            public const string MaxConnectionRetryCount = "maxconnectionretrycount";
            /// <summary>
            /// Also reached through command timeout and query_timeout; a URL's ?queryTimeout=30
            /// matches too, because lookups ignore case.
            /// </summary>
            public const string QueryTimeout = "querytimeout";
            public const string ReadTimeout = "readtimeout";
            public const string LoadBalance = "loadbalance";
            public const string RcTime = "rctime";
            public const string UseSsl = "usessl";
            public const string SslValidateCertificate = "sslvalidatecertificate";
            public const string PersistSecurityInfo = "persistsecurityinfo";
            public const string ZeroDateTimeBehavior = "zerodatetimebehavior";
            public const string HoldCursors = "holdcursors";
            public const string IsolationLevel = "isolationlevel";
            public const string LockTimeout = "locktimeout";
            public const string EnforceOldQueryProtocol = "enforceoldqueryprotocol";
            public const string DisconnectOnQueryTimeout = "disconnectonquerytimeout";
            public const string LogTraceApi = "logtraceapi";
            public const string LogTraceNetwork = "logtracenetwork";
            public const string LogFile = "logfile";
            public const string LogBaseDir = "logbasedir";
            public const string LogSlowQueries = "logslowqueries";
            public const string SlowQueryThresholdMillis = "slowquerythresholdmillis";
        }

        /// <summary>All canonical (lower case) keywords.</summary>
        public static IReadOnlyCollection<string> Keywords => synonyms.Values.Distinct().ToList();
        #endregion

        #region Constructors
        public VeltaNexConnectionStringBuilder() : base() { }

        /// <summary>
        /// Null or empty text leaves the builder empty instead of throwing; any other text goes to
        /// the ConnectionString setter, which can throw ArgumentException.
        /// </summary>
        public VeltaNexConnectionStringBuilder(string connString) : this()
        {
            if (!string.IsNullOrEmpty(connString))
                ConnectionString = connString;
        }

        /// <summary>
        /// Positional constructor (host, port, database, user, password, charset, autoCommit).
        /// </summary>
        public VeltaNexConnectionStringBuilder(string server, string port, string database, string user,
                                             string password, string charset, bool autoCommit) : this()
        {
            // Each assignment goes through the indexer, so a null argument leaves that key unset
            // rather than storing null.
            Server = server;
            Port = port;
            Database = database;
            User = user;
            Password = password;
            if (charset != null) Encoding = charset;
            // Stored as the words true or false, both of which
            // VeltaNexConnectionProperties.ParseBool accepts.
            AutoCommit = autoCommit ? "true" : "false";
        }

        /// <summary>
        /// Formats the port as invariant text before delegating to the string overload.
        /// </summary>
        public VeltaNexConnectionStringBuilder(string server, int port, string database, string user,
                                             string password, string encoding, bool autoCommit) :
            this(server, port.ToString(CultureInfo.InvariantCulture), database, user, password, encoding, autoCommit)
        { }

        /// <summary>
        /// Passes DefaultPort as text, so with this overload the port key is always present.
        /// </summary>
        public VeltaNexConnectionStringBuilder(string server, string database, string user, string password,
                                             string encoding, bool autoCommit) :
            this(server, DefaultPort.ToString(CultureInfo.InvariantCulture), database, user, password, encoding, autoCommit)
        { }
        #endregion

        #region Indexer / ConnectionString
        /// <summary>Gets or sets the value of a connection string key (synonyms accepted).</summary>
        public override object this[string keyword]
        {
            // Normalize runs first, so an unknown keyword throws ArgumentException; null comes
            // back only for a known key that is unset. TryGetValue normalizes again, which is
            // harmless because each canonical name maps to itself.
            get => TryGetValue(Normalize(keyword), out var v) ? v : null;
            set
            {
                // Assigning null deletes the key, which is how the typed setters clear a value.
                // Any other object is stored unchanged under the canonical name, so this["UID"] =
                // "dba" stores user.
                string key = Normalize(keyword);
                if (value == null) Remove(key);
                else base[key] = value;
            }
        }

        /// <summary>
        /// Accepts both bare "key=value;key=value" strings and JDBC style URLs
        /// ("cci:veltanex:server:port:database:user:password:?queryTimeout=30").
        /// </summary>
        [Browsable(false)]
        public new string ConnectionString
        {
            get => base.ConnectionString;
            set
            {
                // Clear runs first, so the new string replaces every earlier key; if parsing then
                // throws, the builder keeps only the keys applied before the failure.
                Clear();
                if (string.IsNullOrEmpty(value)) return;

                // URL values are plain strings, and an empty password from a URL is stored as an
                // empty string rather than removed.
                if (IsUrl(value))
                {
                    foreach (var kv in ParseUrl(value))
                        this[kv.Key] = kv.Value;
                    return;
                }

                // A separate base builder handles the standard syntax, quoting and ';' separators,
                // so that this[] and its Normalize step can then be applied key by key.
                var parsed = new DbConnectionStringBuilder();
                try { parsed.ConnectionString = value; }
                catch (ArgumentException ex)
                {
                    // Syntax errors are rethrown with the InvalidConnectionString prefix, and the
                    // original is kept as the inner exception.
                    throw new ArgumentException(Messages.Get(MsgId.InvalidConnectionString) + ": " + ex.Message, ex);
                }
                // An unknown keyword throws from Normalize here. Two synonyms of one key, such as
                // host and server, both write server, so whichever is applied later wins.
                foreach (string? key in parsed.Keys)
                    this[key!] = parsed[key!];
            }
        }

        public override bool ContainsKey(string keyword)
        {
            // Unlike TryGetValue and Remove, an unknown or null keyword yields false instead of
            // throwing; the lookup trims and ignores case.
            return synonyms.TryGetValue(keyword?.Trim() ?? "", out string canonical) && base.ContainsKey(canonical);
        }

        /// <summary>
        /// Normalize runs first, so removing an unknown keyword throws ArgumentException.
        /// </summary>
        public override bool Remove(string keyword) => base.Remove(Normalize(keyword));

        public override bool TryGetValue(string keyword, out object? value) =>
            base.TryGetValue(Normalize(keyword), out value);

        /// <summary>
        /// Trims the keyword and maps any accepted synonym, case-insensitively, to its canonical
        /// key. Throws ArgumentNullException for null and ArgumentException for an unknown name;
        /// Parse turns the latter into VeltaNexException.
        /// </summary>
        private static string Normalize(string keyword)
        {
            if (keyword == null) throw new ArgumentNullException(nameof(keyword));
            // Only the outer spaces are trimmed, so "user id" matches but "user  id" does not;
            // underscore spellings match only where listed, as with login_timeout.
            if (!synonyms.TryGetValue(keyword.Trim(), out string canonical))
                throw new ArgumentException(Messages.Get(MsgId.InvalidConnectionString) + ": unknown keyword '" + keyword + "'");
            return canonical;
        }
        #endregion

        #region URL support

        internal static bool IsUrl(string value)
        {
            string v = value.TrimStart();
            // Only these three fixed prefixes, after leading whitespace and ignoring case, switch
            // to URL parsing; all other text goes to key=value parsing.
            return v.StartsWith("cci:", StringComparison.OrdinalIgnoreCase)
                || v.StartsWith("veltanex:", StringComparison.OrdinalIgnoreCase)
                || v.StartsWith("cubrid:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses a JDBC style URL into canonical key/value pairs.
        /// Format: [cci:]veltanex:server:port:database:user:password:[?name=value[&amp;name=value...]]
        /// </summary>
        internal static List<KeyValuePair<string, string>> ParseUrl(string url)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            string u = url.Trim();

            // Trailing "?name=value&name=value" property segment.
            string props = null;
            // Everything after the first '?' is the property segment, so a literal '?' in a
            // password has to be written as %3F, which the unescape step below decodes.
            int qidx = u.IndexOf('?');
            if (qidx >= 0)
            {
                props = u.Substring(qidx + 1);
                u = u.Substring(0, qidx);
            }

            // The prefixes are stripped in order, cci first and then either of the other two, so
            // "cci:veltanex:h1:..." and "veltanex:h1:..." both leave the parts starting at the
            // server.
            var parts = u.Split(':').ToList();
            // Strip the protocol prefix 'cci' / 'veltanex' / 'cubrid'.
            if (parts.Count > 0 && parts[0].Equals("cci", StringComparison.OrdinalIgnoreCase))
                parts.RemoveAt(0);
            if (parts.Count > 0 && (parts[0].Equals("veltanex", StringComparison.OrdinalIgnoreCase)
                                 || parts[0].Equals("cubrid", StringComparison.OrdinalIgnoreCase)))
                parts.RemoveAt(0);

            // Password may contain ':' — re-join everything after the 4th remaining part.
            if (parts.Count > 5)
            {
                // Remove trailing empty parts first (user may omit user/password).
                while (parts.Count > 5 && parts[parts.Count - 1].Length == 0)
                    parts.RemoveAt(parts.Count - 1);
                // For example, "h1:33000:demodb:dba:p:w:" splits into seven parts. The trailing
                // empty part is dropped, and the parts from index 4 on are rejoined as "p:w",
                // leaving five fields with the password intact.
                string head = string.Join(":", parts.Skip(4));
                parts.RemoveRange(4, parts.Count - 4);
                parts.Add(head);
            }

            // Fields are positional, and any missing trailing parts simply leave their keys unset.
            var fields = new[] { Kw.Server, Kw.Port, Kw.Database, Kw.User, Kw.Password };
            for (int i = 0; i < fields.Length && i < parts.Count; i++)
            {
                // Empty positions are skipped so that defaults apply, except the password, which
                // is kept even when empty. "h1:33000:demodb:::" yields server, port, database and
                // an empty password, and user later falls back to public. Values are
                // percent-decoded, while '+' stays as it is.
                if (parts[i].Length > 0 || fields[i] == Kw.Password)
                    pairs.Add(new KeyValuePair<string, string>(fields[i], Uri.UnescapeDataString(parts[i])));
            }

            if (!string.IsNullOrEmpty(props))
            {
                // Both '&' and a further '?' separate properties and empty segments are dropped,
                // so "a=1&&b=2" gives two pairs; a segment with no '=', or one starting with '=',
                // throws ArgumentException.
                foreach (string seg in props.Split(new[] { '&', '?' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = seg.IndexOf('=');
                    if (eq <= 0) throw new ArgumentException(Messages.Get(MsgId.InvalidConnectionParameter) + ": " + seg);
                    // Names are only trimmed and must still match a synonym when the indexer
                    // stores them; values are trimmed and then percent-decoded.
                    pairs.Add(new KeyValuePair<string, string>(
                        seg.Substring(0, eq).Trim(), Uri.UnescapeDataString(seg.Substring(eq + 1).Trim())));
                }
            }

            return pairs;
        }
        #endregion

        #region Typed properties

        /// <summary>
        /// Converts whatever object is stored to invariant text, or returns null for an unset key;
        /// the Kw name passes through the normalizing TryGetValue unchanged.
        /// </summary>
        private string GetString(string key) =>
            TryGetValue(key, out object v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// Goes through the indexer, so a null value removes the key.
        /// </summary>
        private void SetString(string key, string value) => this[key] = value;

        /// <summary>
        /// Stored as unchecked text; host lists are split only later, by HostAddress.ParseList in
        /// VeltaNexConnectionProperties.Parse.
        /// </summary>
        [Category("Connection"), DisplayName("Server"), RefreshProperties(RefreshProperties.All)]
        [Description("Broker host name or address; a comma separated list of host[:port] is accepted")]
        public string Server { get => GetString(Kw.Server); set => SetString(Kw.Server, value); }

        /// <summary>
        /// Kept as text; the range check (1 to 65535) happens only in
        /// VeltaNexConnectionProperties.Set. DefaultValue is designer metadata, so the getter still
        /// returns null when the key is unset.
        /// </summary>
        [Category("Connection"), DisplayName("Port"), RefreshProperties(RefreshProperties.All)]
        [Description("Broker port"), DefaultValue("33000")]
        public string Port { get => GetString(Kw.Port); set => SetString(Kw.Port, value); }

        /// <summary>
        /// Not checked here; an unset or blank database fails later in Parse with DBNameIsEmpty.
        /// </summary>
        [Category("Connection"), DisplayName("Database"), RefreshProperties(RefreshProperties.All)]
        [Description("Database to connect to")]
        public string Database { get => GetString(Kw.Database); set => SetString(Kw.Database, value); }

        /// <summary>
        /// Reads null when unset; the public default is applied only by
        /// VeltaNexConnectionProperties.
        /// </summary>
        [Category("Security"), DisplayName("User"), RefreshProperties(RefreshProperties.All)]
        [Description("User name"), DefaultValue("public")]
        public string User { get => GetString(Kw.User); set => SetString(Kw.User, value); }

        [Category("Security"), DisplayName("Password"), RefreshProperties(RefreshProperties.All)]
        [Description("User password for the database"), PasswordPropertyText(true)]
        public string Password { get => GetString(Kw.Password); set => SetString(Kw.Password, value); }

        /// <summary>
        /// Backed by the charset key, so a value given as either charset= or encoding= shows up
        /// here, and auto is kept as plain text.
        /// </summary>
        [Category("Connection"), DisplayName("Charset"), RefreshProperties(RefreshProperties.All)]
        [Description("Connection character set"), DefaultValue("utf-8")]
        public string Encoding { get => GetString(Kw.Charset); set => SetString(Kw.Charset, value); }

        /// <summary>
        /// Any text is stored; ParseBool later accepts true, on, yes and 1, or false, off, no and
        /// 0.
        /// </summary>
        [Category("Connection"), DisplayName("Auto-Commit"), RefreshProperties(RefreshProperties.All)]
        [Description("Turn ON/OFF the auto-commit mode")]
        public string AutoCommit { get => GetString(Kw.AutoCommit); set => SetString(Kw.AutoCommit, value); }

        /// <summary>
        /// Kept as raw text and merged into the host list only after every key is parsed.
        /// </summary>
        [Category("Connection"), DisplayName("AltHosts")]
        public string AltHosts { get => GetString(Kw.AltHosts); set => SetString(Kw.AltHosts, value); }

        [Category("Connection"), DisplayName("ConnectionTimeout")]
        public int ConnectionTimeout
        {
            // Unset or non-integer text falls back to the default here. Negative or malformed
            // values are rejected only by VeltaNexConnectionProperties.Parse.
            get => GetInt(Kw.ConnectionTimeout, VeltaNexConnectionProperties.DefaultConnectionTimeoutSeconds);
            // Stored as invariant text, so a negative value is accepted here and rejected only by
            // Parse.
            set => this[Kw.ConnectionTimeout] = value.ToString(CultureInfo.InvariantCulture);
        }

        [Category("Connection"), DisplayName("MaxConnectionRetryCount")]
        public int MaxConnectionRetryCount
        {
            // Follows the same fallback rule as ConnectionTimeout, defaulting to one retry.
            get => GetInt(Kw.MaxConnectionRetryCount, VeltaNexConnectionProperties.DefaultMaxConnectionRetryCount);
            set => this[Kw.MaxConnectionRetryCount] = value.ToString(CultureInfo.InvariantCulture);
        }

        [Category("Connection"), DisplayName("QueryTimeout")]
        public int QueryTimeout
        {
            // Returns 0 when the key is unset or its text is not an integer.
            get => GetInt(Kw.QueryTimeout, 0);
            set => this[Kw.QueryTimeout] = value.ToString(CultureInfo.InvariantCulture);
        }

        private int GetInt(string key, int defaultValue)
        {
            // Unset, blank or non-integer text gives defaultValue, so "abc" or "1,000" returns the
            // default, while " 42 " returns 42 because surrounding whitespace is allowed.
            string v = GetString(key);
            return (v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                ? n : defaultValue;
        }
        #endregion

        /// <summary>Returns the connection string (KVP format).</summary>
        public string GetConnectionString() => ConnectionString;
    }
}
