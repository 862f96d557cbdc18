/*
 * Holds the protocol-level connection options as settable properties with defaults: an empty host
 * list, empty database, user and password, zero timeouts, one connection retry, the shared
 * VeltaNexNoopLogger.Instance logger and UTF-8 text encoding.
 */
using System.Collections.Generic;
using System.Text;

namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    internal sealed class CasConnectionSettings
    {
        public List<HostAddress> Hosts { get; set; } = new List<HostAddress>();
        public string Database { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public int ConnectTimeoutMs { get; set; }
        public int ReadTimeoutMs { get; set; }
        public int MaxConnectionRetryCount { get; set; } = 1;
        public bool UseSsl { get; set; }
        public bool SslValidateCertificate { get; set; }
        public bool LoadBalance { get; set; }
        public bool LogTraceNetwork { get; set; }
        /// <summary>
        /// Passing false to UTF8Encoding means no byte-order-mark preamble is emitted.
        /// </summary>
        public Encoding Encoding { get; set; } = new UTF8Encoding(false);
        public IVeltaNexLogger Logger { get; set; } = VeltaNexNoopLogger.Instance;
    }
}
