/*
 * Manages one connection to a broker. Open chooses the host order and retry budget, and ConnectTo
 * runs the handshake: driver info, then an optional redirect and TLS wrap, then the credential
 * block. ConnectTo stores the returned cas info, broker info, session id and process id only after
 * the whole handshake succeeds. Every later request goes through SendReceive under the shared sync
 * lock. SendReceive sends the current cas info, replaces it with the copy echoed in each response
 * header, and turns error frames into VeltaNexException. A transport failure marks the connection
 * broken and drops the transport, so callers must Open or Reconnect before sending again; Cancel
 * and GetCasStatus use short-lived side connections through the same TransportFactory.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    /// <summary>
    /// One physical connection to a broker: handshake, transaction endpoints
    /// and timeout enforcement.
    /// </summary>
    internal sealed class CasConnection : IDisposable
    {
        /// <summary>
        /// Shared by every connection for the load-balance shuffle; Open locks on it because Random
        /// instances are not thread-safe.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Callers own this settings object, and SetEncoding writes into it, so an encoding change
        /// is seen by everything else holding the same settings.
        /// </summary>
        private readonly CasConnectionSettings settings;
        /// <summary>
        /// Serializes Open, Reconnect, SendReceive and the normal Close path; Monitor locks are
        /// re-entrant, so Reconnect can call Open and Close can call SendReceive while already
        /// holding it.
        /// </summary>
        private readonly object sync = new object();

        // Connection data echoed back by the broker in every response.
        private byte[] casInfo = new byte[CasProtocol.CasInfoSize];
        /// <summary>
        /// Replaced as a whole by each successful handshake; the DbmsType and flag properties below
        /// read fixed bytes of it.
        /// </summary>
        private byte[] brokerInfo = new byte[CasProtocol.BrokerInfoSize];
        /// <summary>
        /// Sent back to the broker at offset 608 of every credential block. A reconnect therefore
        /// presents the previous session id, ReadError may replace it, and EndSession zeroes it.
        /// </summary>
        private byte[] sessionId = new byte[CasProtocol.SessionIdSize];

        /// <summary>
        /// Null while closed; CloseTransport nulls it and ConnectTo assigns it only after the
        /// handshake has finished.
        /// </summary>
        private ICasTransport transport;
        /// <summary>
        /// Set on any transport or framing failure and cleared only by a successful ConnectTo;
        /// while set, SendReceive refuses requests even if a transport object still exists.
        /// </summary>
        private bool broken;
        /// <summary>
        /// Snapshot of InTransaction taken in CloseTransport just before casInfo is reset, so the
        /// transaction state can still be read after the link is gone.
        /// </summary>
        private bool lastKnownInTransaction;

        /// <summary>
        /// Guarded by its own lock rather than sync, so the handle methods never wait for a request
        /// in progress; ConnectTo empties it on every new connection.
        /// </summary>
        private readonly Dictionary<int, CasStatement> handleOwners = new Dictionary<int, CasStatement>();

        // Replaceable for tests.
        internal Func<HostAddress, int, ICasTransport> TransportFactory { get; set; } = TcpTransport.Open;

        /// <summary>
        /// Upper bound (1 GiB) on a response length, checked before the body buffer is allocated.
        /// </summary>
        internal const int MaxFrameSize = 1024 * 1024 * 1024;
        /// <summary>
        /// Reused as the wait for the sync lock in Close, the read timeout of the ConClose request,
        /// and the timeout of the cancel sent after a request timeout.
        /// </summary>
        internal const int CloseTimeoutMs = 2000;

        public CasConnection(CasConnectionSettings settings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public CasConnectionSettings Settings => settings;
        /// <summary>
        /// Falls back to the no-op logger when the settings carry none, so logging calls never need
        /// a null check.
        /// </summary>
        public IVeltaNexLogger Logger => settings.Logger ?? VeltaNexNoopLogger.Instance;
        public Encoding Encoding => settings.Encoding;
        /// <summary>
        /// A null encoding resets the shared settings to UTF-8 instead of being stored.
        /// </summary>
        internal void SetEncoding(Encoding encoding) => settings.Encoding = encoding ?? Charsets.Utf8;
        public HostAddress ActiveHost { get; private set; }
        public int CasProcessId { get; private set; }
        public int CasId { get; private set; }
        /// <summary>Negotiated wire protocol version (the driver's 9).</summary>
        public int ProtocolVersion { get; private set; }
        /// <summary>The broker's advertised version.</summary>
        public int ServerProtocolVersion { get; private set; }
        /// <summary>Incremented on every (re)connect so handles from the old process are detected.</summary>
        public int Generation { get; private set; }

        // Tracks which statement owns each server query handle.
        internal void ClaimHandle(int handle, CasStatement statement)
        {
            // The last claimant wins: a second claim on the same handle number overwrites the
            // earlier owner.
            lock (handleOwners) { handleOwners[handle] = statement; }
        }
        /// <summary>
        /// Compares owners by reference, so a statement holding a handle number that was later
        /// claimed by another statement no longer matches.
        /// </summary>
        internal bool OwnsHandle(int handle, CasStatement statement)
        {
            lock (handleOwners)
                return handleOwners.TryGetValue(handle, out CasStatement owner) && ReferenceEquals(owner, statement);
        }
        /// <summary>
        /// Only the current owner can remove the entry; a release by any other statement is a
        /// no-op.
        /// </summary>
        internal void ReleaseHandle(int handle, CasStatement statement)
        {
            lock (handleOwners)
                if (handleOwners.TryGetValue(handle, out CasStatement owner) && ReferenceEquals(owner, statement))
                    handleOwners.Remove(handle);
        }

        /// <summary>
        /// Requires both a live transport and no recorded failure; after Close or a failed request
        /// this stays false until Open succeeds.
        /// </summary>
        public bool IsOpen => transport != null && !broken;
        public bool IsBroken => broken;
        /// <summary>
        /// These getters return clones, so callers cannot change the bytes that are sent back to
        /// the broker.
        /// </summary>
        public byte[] SessionId => (byte[])sessionId.Clone();
        public byte[] BrokerInfo => (byte[])brokerInfo.Clone();
        public byte[] CasInfo => (byte[])casInfo.Clone();

        /// <summary>Broker info byte 0: the DBMS type.</summary>
        public byte DbmsType => brokerInfo[CasProtocol.BrokerInfoDbmsType];
        /// <summary>Broker info byte 2: statement pooling.</summary>
        public bool StatementPooling => brokerInfo[CasProtocol.BrokerInfoStatementPooling] == 1;
        /// <summary>Broker info byte 5: bit 7 — renewed error codes.</summary>
        public bool RenewedErrorCode => (brokerInfo[CasProtocol.BrokerInfoFunctionFlag] & CasProtocol.RenewedErrorCode) != 0;
        /// <summary>Broker info byte 5: bit 6 — holdable results.</summary>
        public bool SupportsHoldableResult => (brokerInfo[CasProtocol.BrokerInfoFunctionFlag] & CasProtocol.SupportHoldableResult) != 0;
        /// <summary>
        /// Also decides whether ReadError looks for a renewed session id after an error message.
        /// </summary>
        public bool ReconnectWhenServerDown => (brokerInfo[CasProtocol.BrokerInfoFunctionFlag] & CasProtocol.ReconnectWhenServerDown) != 0;
        /// <summary>
        /// Reads the status byte of the cas info most recently echoed by the broker, so it follows
        /// every response.
        /// </summary>
        public bool InTransaction => casInfo[CasProtocol.CasInfoStatus] == CasProtocol.CasInfoStatusActive;
        /// <summary>
        /// Only refreshed when CloseTransport actually disposes a transport; it keeps its old value
        /// across closes that find no transport.
        /// </summary>
        public bool WasInTransactionWhenLost => lastKnownInTransaction;

        /// <summary>
        /// Connects to the first reachable host of the settings' host list. A
        /// redirect response replaces the port; with more than one host configured
        /// they are tried in order (shuffled with loadBalance) and the connect is
        /// retried up to maxConnectionRetryCount rounds. connectTimeoutMs overall.
        /// </summary>
        public void Open()
        {
            // The whole connect sequence runs under sync, so a request cannot run on a half-built
            // connection.
            lock (sync)
            {
                // An empty or missing host list fails at once, without touching the network.
                if (settings.Hosts == null || settings.Hosts.Count == 0)
                    throw new VeltaNexException(Messages.Get(MsgId.ServerIsEmpty));

                // Works on a copy so that shuffling never reorders the caller's host list.
                var hostList = new List<HostAddress>(settings.Hosts);
                if (settings.LoadBalance && hostList.Count > 1)
                {
                    lock (random)
                    {
                        // Fisher–Yates shuffle: each position i swaps with a random index from 0
                        // to i, so every ordering is equally likely.
                        for (int i = hostList.Count - 1; i > 0; i--)
                        {
                            int j = random.Next(i + 1);
                            (hostList[i], hostList[j]) = (hostList[j], hostList[i]);
                        }
                    }
                }

                // Negative retry counts act as zero; for example, MaxConnectionRetryCount 2 gives
                // 3 rounds over the whole list.
                int rounds = 1 + Math.Max(0, settings.MaxConnectionRetryCount);
                // Total tries still to make; for example, 3 rounds over 2 hosts gives 6, used to
                // split the remaining time.
                int attemptsLeft = rounds * hostList.Count;
                // A deadline of 0 means no overall limit; perAttempt then stays 0, which the
                // transport treats as unbounded.
                long deadline = settings.ConnectTimeoutMs > 0
                    ? Environment.TickCount64 + settings.ConnectTimeoutMs
                    : 0;
                VeltaNexException last = null;
                for (int round = 0; round < rounds; round++)
                {
                    foreach (var host in hostList)
                    {
                        int perAttempt = 0;
                        if (deadline != 0)
                        {
                            long remaining = deadline - Environment.TickCount64;
                            // Once the overall budget is spent, the last retryable failure is
                            // rethrown, or a plain timeout if none occurred.
                            if (remaining <= 0)
                                throw last ?? new VeltaNexException(VeltaNexErrorCode.ER_TIMEOUT);
                            // Gives each try an even share of the time left, but at least 2 s when
                            // that much remains. For example, 10000 ms over 6 tries gives
                            // max(1666, 2000) = 2000; 1500 ms over 3 tries gives max(500, 1500) =
                            // 1500.
                            perAttempt = (int)Math.Min(remaining,
                                Math.Max(remaining / attemptsLeft, Math.Min(remaining, 2000)));
                        }
                        // Decremented before the try, so the divisor above counted this try
                        // together with all the later ones.
                        attemptsLeft--;
                        try
                        {
                            // ConnectTo commits the connection state only on success, so returning
                            // here leaves a fully opened connection.
                            ConnectTo(host, perAttempt);
                            return;
                        }
                        catch (VeltaNexException e) when (IsRetryableConnectError(e))
                        {
                            // Only retryable errors reach this point; any other VeltaNexException
                            // leaves Open at once without trying the remaining hosts.
                            Logger.Warn("Connection to {0} failed: [{1}] {2}", host, e.ErrorCode, e.Message);
                            last = e;
                        }
                    }
                }
                // Reports the last retryable failure seen after every round and host has been
                // tried.
                throw last ?? new VeltaNexException(VeltaNexErrorCode.ER_CONNECTION);
            }
        }

        // Network failures are worth the next host/round; anything else (authentication,
        // protocol or query errors) means the session did not move and is final.
        private static bool IsRetryableConnectError(VeltaNexException e)
        {
            // The named ER_ codes and the listed raw codes count as network failures and move Open
            // on to the next host; every other code is final.
            switch (e.ErrorCode)
            {
                case (int)VeltaNexErrorCode.ER_CONNECTION_TIMEOUT:
                case (int)VeltaNexErrorCode.ER_TIMEOUT:
                case (int)VeltaNexErrorCode.ER_CONNECTION:
                case (int)VeltaNexErrorCode.ER_COMMUNICATION:
                case -10101:
                case -10025:
                case -10017:
                case -10003:
                case -677:
                case -224:
                case -199:
                case -111:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Drops the current transport first, so Open starts from a closed state even when the old
        /// link still looked usable.
        /// </summary>
        public void Reconnect()
        {
            lock (sync)
            {
                CloseTransport();
                Open();
            }
        }

        /// <summary>
        /// Performs the full handshake with one host; every exception path disposes whichever
        /// transport is current at the time.
        /// </summary>
        private void ConnectTo(HostAddress host, int timeoutMs)
        {
            // A failed attempt therefore leaves the connection without a transport and IsOpen
            // false, even if a usable one existed before.
            CloseTransport();
            // One deadline across all phases: the TCP connect, the handshake write and
            // the reply.
            long deadline = timeoutMs > 0 ? Environment.TickCount64 + timeoutMs : 0;
            Logger.Debug("Connecting to broker {0}", host);
            // RemainingMs throws a timeout once the budget is gone; a return of 0 means no
            // deadline and lets the factory connect without a limit.
            var t = TransportFactory(host, RemainingMs(deadline));
            try
            {
                // Bounds the handshake reads by the same remaining budget.
                t.SetReadTimeout(RemainingMs(deadline));
                Stream stream = t.Stream;
                // Driver info always goes over the plain socket, even with SSL; TLS is only set up
                // on the transport left after the redirect step.
                WriteFully(stream, CasProtocol.CreateDriverInfo(settings.UseSsl));
                // One big-endian int answers the driver info: a negative value is a rejection, a
                // positive value is a new port, and zero means continue on this socket.
                int redirectPort = ReadInt(stream);
                if (redirectPort < 0)
                {
                    // The broker rejected the connection; codes above -10000 are offset by 9000.
                    int rejected = redirectPort;
                    // For example, -100 becomes -9100; codes of -10000 or lower are kept as they
                    // are.
                    if (rejected > -10000) rejected -= 9000;
                    throw new VeltaNexException(rejected, VeltaNexException.MessageFor(rejected), -1);
                }
                // The redirected dial reuses the same host name and draws on the same deadline, so
                // a redirect does not extend the connect time.
                if (redirectPort > 0)
                {
                    // Above 65535 the peer is not a broker at all.
                    if (redirectPort > 65535)
                        throw new VeltaNexException((int)VeltaNexErrorCode.ER_CONNECTION, "The server at " + host + " did not answer like a VeltaNex broker.");
                    // The first socket is closed before the new one is opened, so only one
                    // transport is ever held by t.
                    t.Dispose();
                    Logger.Debug("Broker redirected the connection to port {0}", redirectPort);
                    t = TransportFactory(new HostAddress(host.Host, redirectPort), RemainingMs(deadline));
                    t.SetReadTimeout(RemainingMs(deadline));
                }
                if (settings.UseSsl)
                {
                    // Certificates are checked against the configured host name; the redirect
                    // changes only the port, so the name stays the same.
                    t = SslTransport.Wrap(t, host.Host, RemainingMs(deadline), settings.SslValidateCertificate);
                }
                // Re-read because t may now be the redirected or TLS-wrapped transport.
                stream = t.Stream;

                // Plaintext credentials are staged in this mutable array so we can scrub
                // them once the broker has read it.
                byte[] dbInfo = CreateDbInfo(host);
                // The finally block clears the buffer even when the write throws.
                try { WriteFully(stream, dbInfo); }
                finally { Array.Clear(dbInfo, 0, dbInfo.Length); }

                // The reply is a length int, then the cas info bytes, then a body of that many
                // bytes; the length is checked only after the cas info has been read.
                int responseLength = ReadInt(stream);
                byte[] casInfo = ReadFully(stream, CasProtocol.CasInfoSize);
                // At least 4 bytes are needed for the result int read next.
                if (responseLength < 4 || responseLength > MaxFrameSize)
                    throw new VeltaNexException(VeltaNexErrorCode.ER_ILLEGAL_DATA_SIZE);
                var reader = new PacketReader(ReadFully(stream, responseLength));
                // A non-negative result is the CAS process id, later stored as CasProcessId and
                // used by Cancel and GetCasStatus.
                int result = reader.ReadInt();
                if (result < 0)
                {
                    // For example, with the CAS error indicator an error code of -494 becomes
                    // -9494; -1018 is always offset and becomes -10018.
                    int indicator = reader.ReadInt();
                    // DBMS errors above -10000 and the authentication failure -1018
                    // are offset by 9000.
                    if ((result == CasProtocol.CasErrorIndicator && indicator > -10000) || indicator == -1018)
                        indicator -= 9000;
                    // An empty server text is replaced by the driver's own message for the code.
                    string serverMessage = reader.ReadRemainingString(settings.Encoding);
                    if (string.IsNullOrEmpty(serverMessage))
                        serverMessage = VeltaNexException.MessageFor(indicator);
                    throw new VeltaNexException(indicator, serverMessage, result);
                }

                byte[] brokerInfo = reader.ReadBytes(CasProtocol.BrokerInfoSize);
                // The version counts only when the ProtoIndicator bit is set, and then only its
                // masked low bits are used; otherwise it is treated as 0.
                int serverVersion = (brokerInfo[CasProtocol.BrokerInfoProtoVersion] & CasProtocol.ProtoIndicator) != 0 ? brokerInfo[CasProtocol.BrokerInfoProtoVersion] & CasProtocol.ProtoVersionMask : 0;
                if (serverVersion < CasProtocol.MinServerProtocolVersion)
                    throw new VeltaNexException(VeltaNexErrorCode.ER_NOT_SUPPORTED_PROTOCOL);
                // The CAS id and the session id are optional tail fields, read only when the
                // server version and the bytes left allow them.
                int casId = 0;
                if (serverVersion >= CasProtocol.ProtocolV4 && reader.Remaining >= 4)
                {
                    casId = reader.ReadInt();
                }
                // When no session id comes back, the one already held is kept for the next
                // reconnect.
                byte[] sessionId = this.sessionId;
                if (serverVersion >= CasProtocol.ProtocolV3 && reader.Remaining >= CasProtocol.SessionIdSize)
                {
                    sessionId = reader.ReadBytes(CasProtocol.SessionIdSize);
                }

                // The handshake itself is bounded by the dial timeout; afterwards
                // readTimeout takes over.
                t.SetReadTimeout(settings.ReadTimeoutMs);
                // All connection state is written only after the whole reply has been parsed, so a
                // failure above never leaves a mix of old and new values.
                transport = t;
                broken = false;
                this.casInfo = casInfo;
                this.brokerInfo = brokerInfo;
                this.sessionId = sessionId;
                CasProcessId = result;
                CasId = casId;
                ServerProtocolVersion = serverVersion;
                // The two sides use the lower of the broker's version and the client's own
                // version.
                ProtocolVersion = Math.Min(serverVersion, CasProtocol.ClientProtocolVersion);
                ActiveHost = host;
                // Statements compare this with the value they saw earlier to detect handles from a
                // previous process.
                Generation++;
                // Handles from the previous process mean nothing on this one, so every ownership
                // record is dropped.
                lock (handleOwners) handleOwners.Clear();
                Logger.Info("Connected to {0} (database {1}, CAS pid {2}, protocol V{3})",
                    host, settings.Database, CasProcessId, ProtocolVersion);
            }
            catch (VeltaNexException)
            {
                // t may be the plain, redirected or TLS transport; disposing the TLS wrapper also
                // disposes the socket under it.
                t.Dispose();
                throw;
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or System.Security.Authentication.AuthenticationException)
            {
                t.Dispose();
                // TLS failures get their own code; other I/O failures become a connection timeout
                // or a communication error, both retryable in Open.
                if (e is System.Security.Authentication.AuthenticationException)
                    throw new VeltaNexException(VeltaNexErrorCode.ER_SSL_HANDSHAKE, e);
                throw new VeltaNexException(IsTimeout(e) ? VeltaNexErrorCode.ER_CONNECTION_TIMEOUT : VeltaNexErrorCode.ER_COMMUNICATION, e);
            }
            catch (Exception)
            {
                // Any other exception still releases the socket before it propagates.
                t.Dispose();
                throw;
            }
        }

        /// <summary>Milliseconds left until a deadline; 0 = no deadline, throws when already spent.</summary>
        private static int RemainingMs(long deadline)
        {
            // 0 stands for "no deadline" and is passed on as an unbounded timeout.
            if (deadline == 0) return 0;
            long remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
                throw new VeltaNexException(VeltaNexErrorCode.ER_TIMEOUT);
            // Clamped to int.MaxValue, so very long budgets do not overflow the int timeout
            // parameters.
            return (int)Math.Min(int.MaxValue, remaining);
        }

        /// <summary>
        /// Builds the fixed-size credential block. Name, user and password start at offsets 0, 32
        /// and 64, the URL and client version start at 96, and the session id sits at 608. Unused
        /// bytes stay zero.
        /// </summary>
        internal byte[] CreateDbInfo(HostAddress host)
        {
            byte[] info = new byte[CasProtocol.DbInfoSize];
            CopyString(info, 0, CasProtocol.DbNameSize, settings.Database, settings.Encoding, "database name");
            CopyString(info, 32, CasProtocol.DbUserSize, settings.User, settings.Encoding, "user name");
            CopyString(info, 64, CasProtocol.DbPasswordSize, settings.Password, settings.Encoding, "password");

            // url:  veltanex:ado.net:<host>:<port>:<db>:<user>::
            string url = string.Format(CultureInfo.InvariantCulture,
                "veltanex:ado.net:{0}:{1}:{2}:{3}::", host?.Host, host?.Port, settings.Database, settings.User);
            // Encoding.ASCII turns any non-ASCII character in the host, database or user name into
            // '?' in the URL.
            byte[] urlBytes = Encoding.ASCII.GetBytes(url);
            byte[] driver = Encoding.ASCII.GetBytes(DriverVersion);
            // The URL and version go in only if both fit with their separator bytes and the
            // version is at most 20 bytes; otherwise that area stays zero.
            if (urlBytes.Length + driver.Length + 3 <= CasProtocol.UrlSize && driver.Length <= 20)
            {
                Buffer.BlockCopy(urlBytes, 0, info, 96, urlBytes.Length);
                // One zero byte ends the URL, then comes a length byte and the version; for
                // example, a 40-byte URL puts the length at 137 and the version from 138.
                int clientVersionOffset = 96 + urlBytes.Length + 1;
                info[clientVersionOffset] = (byte)driver.Length;
                Buffer.BlockCopy(driver, 0, info, clientVersionOffset + 1, driver.Length);
            }
            // The current session id is sent along, so a reconnect asks to resume the earlier
            // session.
            Buffer.BlockCopy(sessionId, 0, info, 608, CasProtocol.SessionIdSize);
            return info;
        }

        private static void CopyString(byte[] dest, int offset, int size, string value, Encoding encoding, string what)
        {
            // Null or empty values leave the field all zeros.
            if (string.IsNullOrEmpty(value)) return;
            byte[] bytes = Charsets.Encode(value, encoding);
            try
            {
                // One byte of each field is reserved so the value stays zero-terminated; a 32-byte
                // field takes at most 31 encoded bytes.
                if (bytes.Length > size - 1)
                    throw new VeltaNexException(-21016, string.Format(CultureInfo.InvariantCulture,
                        "The {0} is too long (at most {1} bytes).", what, size - 1));
                Buffer.BlockCopy(bytes, 0, dest, offset, bytes.Length);
            }
            finally
            {
                // It is a copy of a credential string; don't leave it on the heap.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        internal static string DriverVersion
        {
            get
            {
                var v = typeof(CasConnection).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}",
                    v.Major, v.Minor, v.Build < 0 ? 0 : v.Build, v.Revision < 0 ? 0 : v.Revision);
            }
        }

        /// <summary>
        /// Closes in two ways. When sync can be taken within CloseTimeoutMs, the broker is sent
        /// ConClose and the transport is dropped. Otherwise the transport is disposed from outside
        /// the lock.
        /// </summary>
        public void Close()
        {
            // Never block indefinitely: Close can run on finalizer-ish / pool-clearing paths.
            // Give an active request a small window to finish, then drop the socket.
            if (!Monitor.TryEnter(sync, CloseTimeoutMs))
            {
                // Another thread owns the connection (e.g. blocked on a hanging socket op).
                // Dispose whatever transport exists now without taking the lock; the owner
                // will then fail with a transport/IO error instead of us hanging here.
                var pending = transport;
                // Written without holding sync, so the thread stuck inside SendReceive sees a
                // broken connection once its I/O fails.
                broken = true;
                try { pending?.Dispose(); } catch (Exception) { /* best effort */ }
                return;
            }
            try
            {
                // ConClose is sent only over a connection that still works; a broken one is just
                // dropped.
                if (transport != null && !broken)
                {
                    try
                    {
                        // Runs under the sync lock already held here, with CloseTimeoutMs as its
                        // own read limit.
                        SendReceive(new PacketWriter(CasFunctionCode.ConClose), CloseTimeoutMs);
                    }
                    catch (VeltaNexException)
                    {
                        // Best-effort: the socket is dropped below regardless.
                    }
                }
                // Runs whether or not ConClose succeeded, so the socket is always released on this
                // path.
                CloseTransport();
            }
            finally
            {
                Monitor.Exit(sync);
            }
        }

        /// <summary>
        /// Disposes and forgets the transport without touching broken. It resets casInfo so the
        /// next request cannot reuse stale status. Swallowing dispose errors keeps the close paths
        /// from throwing.
        /// </summary>
        private void CloseTransport()
        {
            if (transport != null)
            {
                try
                {
                    transport.Dispose();
                }
                catch (Exception)
                {
                    // Best effort.
                }
                // Must run before casInfo is reset below, since InTransaction reads casInfo.
                lastKnownInTransaction = InTransaction;
            }
            transport = null;
            casInfo = new byte[CasProtocol.CasInfoSize];
        }

        /// <summary>
        /// Dispose behaves exactly like Close, including the bounded wait for the lock.
        /// </summary>
        public void Dispose() => Close();

        /// <summary>
        /// Sends one request (cas info prepended, broker info appended) and reads the
        /// response frame. An error frame (indicator &lt; 0) becomes a
        /// <see cref="VeltaNexException"/>.
        ///
        /// A positive <paramref name="timeoutMs"/> replaces the read timeout for this
        /// request only. When it expires after the request was sent, the running query
        /// is cancelled through <see cref="Cancel"/> on the broker port.
        /// </summary>
        public CasResponse SendReceive(PacketWriter request, int timeoutMs)
        {
            // One request at a time per connection: the write and the matching read must not
            // interleave with another thread's.
            lock (sync)
            {
                if (transport == null || broken)
                    throw new VeltaNexException(VeltaNexErrorCode.ER_IS_CLOSED);

                // The cas info from the most recent response goes out with this request.
                byte[] wire = request.ToMessage(casInfo);
                byte[] frame;
                bool requestSent = false;
                try
                {
                    // A zero or negative timeoutMs leaves the connection's normal read timeout in
                    // place.
                    if (timeoutMs > 0)
                        transport.SetReadTimeout(timeoutMs);

                    if (settings.LogTraceNetwork)
                        Logger.Debug("-> function {0} ({1} bytes)", request.FunctionCode, wire.Length);

                    Stream stream = transport.Stream;
                    WriteFully(stream, wire);
                    // From here on the server may have run the request, which decides
                    // RequestMayHaveRun and whether a cancel is attempted.
                    requestSent = true;

                    // The 8-byte header holds a big-endian body length in its first 4 bytes; the
                    // cas info is copied from offset 4.
                    byte[] frameHeader = ReadFully(stream, 8);
                    int responseLength = BinaryPrimitives.ReadInt32BigEndian(frameHeader);
                    // A length of 0 is valid and yields an empty frame.
                    if (responseLength < 0 || responseLength > MaxFrameSize)
                        throw new InvalidDataException("Invalid response frame length " + responseLength + ".");
                    var newCasInfo = new byte[CasProtocol.CasInfoSize];
                    Buffer.BlockCopy(frameHeader, 4, newCasInfo, 0, newCasInfo.Length);
                    // Stored before the body is read, so if the body read fails, CloseTransport
                    // still snapshots the latest transaction status.
                    casInfo = newCasInfo;
                    frame = responseLength > 0 ? ReadFully(stream, responseLength) : Array.Empty<byte>();
                    if (settings.LogTraceNetwork)
                        Logger.Debug("<- {0} bytes, cas info {1}", frame.Length, BitConverter.ToString(newCasInfo));
                }
                catch (InvalidDataException e)
                {
                    // A bad frame length means the stream can no longer be trusted, so the
                    // connection is closed rather than reused.
                    broken = true;
                    CloseTransport();
                    // The request was sent, so it may already have run on the server.
                    throw new VeltaNexException(VeltaNexErrorCode.ER_ILLEGAL_DATA_SIZE, e) { RequestMayHaveRun = true };
                }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
                {
                    // Timeouts are told apart from other failures by walking the exception chain
                    // for a socket timeout or TimeoutException.
                    bool timedOut = IsTimeout(e);
                    broken = true;
                    // On a timeout after sending, ask the broker to cancel the running query.
                    if (timedOut && requestSent)
                        TryCancelAfterTimeout();
                    CloseTransport();
                    throw new VeltaNexException(
                        timedOut ? VeltaNexErrorCode.ER_CONNECTION_TIMEOUT : VeltaNexErrorCode.ER_CONNECT, e)
                    {
                        RequestMayHaveRun = requestSent && !IsSideEffectFree(request.FunctionCode),
                    };
                }
                finally
                {
                    // Restores the normal read timeout after a one-off override; after a failure
                    // the transport is already null and this is skipped.
                    if (timeoutMs > 0 && transport != null)
                    {
                        try { transport.SetReadTimeout(settings.ReadTimeoutMs); }
                        catch (Exception) { /* the transport may already be gone */ }
                    }
                }

                var reader = new PacketReader(frame);
                // An empty frame is reported as response code 0 with nothing to read.
                if (frame.Length == 0)
                    return new CasResponse(0, reader);
                int indicator = reader.ReadInt();
                // A negative first int marks an error frame; anything else becomes ResponseCode,
                // with the reader left just after it.
                if (indicator < 0)
                    throw ReadError(indicator, reader);
                return new CasResponse(indicator, reader);
            }
        }

        internal VeltaNexException ReadError(int indicator, PacketReader reader)
        {
            // -21023 stands in when the frame ends before an error code.
            int errorCode = reader.Remaining >= 4 ? reader.ReadInt() : -21023;
            string message;
            // Only with the reconnect flag from the broker and the new-session flag in the current
            // cas info does the message leave room for a trailing session id.
            if (ReconnectWhenServerDown && (casInfo[CasProtocol.CasInfoAdditionalFlag] & CasProtocol.CasInfoFlagNewSessionId) != 0
                && reader.Remaining >= CasProtocol.SessionIdSize)
            {
                // With the "broker resets Session_ID" flag the message is followed by the new id.
                message = reader.ReadNullTerminatedString(reader.Remaining - CasProtocol.SessionIdSize, settings.Encoding);
                // The replaced id is what the next reconnect sends in its credential block.
                sessionId = reader.ReadBytes(CasProtocol.SessionIdSize);
            }
            else
            {
                message = reader.ReadRemainingString(settings.Encoding);
            }
            errorCode = ConvertErrorCode(indicator, errorCode);
            if (string.IsNullOrEmpty(message))
                message = VeltaNexException.MessageFor(errorCode) ?? "Server error " + errorCode.ToString(CultureInfo.InvariantCulture);
            Logger.Debug("Server error [{0}] {1}", errorCode, message);
            return new VeltaNexException(errorCode, message, indicator);
        }

        /// <summary>
        /// Without renewed error codes, DBMS errors and -1018 above -10000 are
        /// offset by a fixed 9000.
        /// </summary>
        internal int ConvertErrorCode(int indicator, int errorCode)
        {
            // Examples: without renewed codes, indicator CasErrorIndicator with -493 gives -9493;
            // -10005 stays -10005; with renewed codes nothing changes.
            if (!RenewedErrorCode && (indicator == CasProtocol.CasErrorIndicator || errorCode == -1018) && errorCode > -10000)
                return errorCode - 9000;
            return errorCode;
        }

        /// <summary>
        /// Searches the whole InnerException chain, because timeouts often arrive wrapped inside an
        /// IOException.
        /// </summary>
        private static bool IsTimeout(Exception e)
        {
            for (Exception cur = e; cur != null; cur = cur.InnerException)
            {
                if (cur is SocketException s && s.SocketErrorCode == SocketError.TimedOut)
                    return true;
                if (cur is TimeoutException)
                    return true;
            }
            return false;
        }

        // Read-only requests whose response went missing can be retried on a fresh
        // connection. Writes, transaction boundaries and LOB writes cannot, since they
        // may already have been applied.
        internal static bool IsSideEffectFree(byte functionCode) => (CasFunctionCode)functionCode switch
        {
            CasFunctionCode.Prepare or CasFunctionCode.GetDbParameter or CasFunctionCode.SetDbParameter
                or CasFunctionCode.SchemaInfo or CasFunctionCode.OidGet or CasFunctionCode.GetDbVersion
                or CasFunctionCode.GetClassNumObjs or CasFunctionCode.GetQueryInfo
                or CasFunctionCode.ParameterInfo or CasFunctionCode.ConClose or CasFunctionCode.CheckCas
                or CasFunctionCode.LobRead => true,
            _ => false,
        };

        /// <summary>
        /// Runs only when a host and a positive CAS pid are known; any failure is swallowed so the
        /// original timeout error is the one reported.
        /// </summary>
        private void TryCancelAfterTimeout()
        {
            // Best-effort: a failed cancel is ignored.
            try
            {
                if (ActiveHost != null && CasProcessId > 0)
                    Cancel(CloseTimeoutMs);
            }
            catch (Exception)
            {
                // Best effort.
            }
        }

        internal static void WriteFully(Stream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
            // Flushed so that buffering streams such as SslStream put the request on the wire
            // before the read starts.
            s.Flush();
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a size of 0 returns an
        /// empty array at once.
        /// </summary>
        internal static byte[] ReadFully(Stream s, int size)
        {
            byte[] buffer = new byte[size];
            int offset = 0;
            while (offset < size)
            {
                int n = s.Read(buffer, offset, size - offset);
                // End of stream becomes an IOException, which the callers map to their own
                // connection error codes.
                if (n <= 0)
                    throw new IOException("The connection was closed by the broker.");
                offset += n;
            }
            return buffer;
        }

        /// <summary>
        /// Wire ints are 4-byte big-endian.
        /// </summary>
        internal static int ReadInt(Stream s) => BinaryPrimitives.ReadInt32BigEndian(ReadFully(s, 4));

        // ----- transaction endpoints & misc statement-less functions -----

        public void EndTransaction(bool commit)
        {
            // A single byte picks commit or rollback; timeout 0 keeps the normal read timeout.
            var request = new PacketWriter(CasFunctionCode.EndTran);
            request.AddByte(commit ? CasProtocol.EndTranCommit : CasProtocol.EndTranRollback);
            SendReceive(request, 0);
        }

        public string GetDbVersion(bool autoCommit)
        {
            var request = new PacketWriter(CasFunctionCode.GetDbVersion);
            request.AddByte(autoCommit ? (byte)1 : (byte)0);
            // The version text is decoded as ASCII whatever the connection encoding is; a null
            // result becomes an empty string.
            return SendReceive(request, 0).Reader.ReadRemainingString(Encoding.ASCII) ?? string.Empty;
        }

        public int GetDbParameter(VeltaNexDatabaseParameter parameter)
        {
            var request = new PacketWriter(CasFunctionCode.GetDbParameter);
            request.AddInt((int)parameter);
            // The value is the first int after the response code.
            return SendReceive(request, 0).Reader.ReadInt();
        }

        public void SetDbParameter(VeltaNexDatabaseParameter parameter, int value)
        {
            var request = new PacketWriter(CasFunctionCode.SetDbParameter);
            request.AddInt((int)parameter);
            request.AddInt(value);
            // Only the success of the request matters; the response body is not read.
            SendReceive(request, 0);
        }

        public bool CheckCas()
        {
            try
            {
                // Any VeltaNexException counts as "not alive"; a transport failure also leaves the
                // connection broken.
                SendReceive(new PacketWriter(CasFunctionCode.CheckCas), 0);
                return true;
            }
            catch (VeltaNexException)
            {
                return false;
            }
        }

        public void EndSession()
        {
            SendReceive(new PacketWriter(CasFunctionCode.EndSession), 0);
            // Reset only after the broker confirms, so later reconnects start a new session
            // instead of resuming this one.
            sessionId = new byte[CasProtocol.SessionIdSize];
        }

        /// <summary>
        /// Savepoint endpoint: the mode byte followed by the null-terminated name.
        /// </summary>
        public void Savepoint(byte mode, string name)
        {
            var request = new PacketWriter(CasFunctionCode.Savepoint);
            request.AddByte(mode);
            // The name is written with a trailing zero byte in the connection encoding.
            request.AddStringWithNull(name, settings.Encoding);
            SendReceive(request, 0);
        }

        /// <summary>
        /// Executes a batch of SQL texts in one request.
        /// </summary>
        public VeltaNexBatchResult ExecuteBatch(IList<string> sqls, bool autoCommit, int queryTimeoutMs)
        {
            // The request holds auto-commit, then the query timeout, then each SQL text; null
            // entries are written as explicit nulls, so positions in the result line up with the
            // input.
            var request = new PacketWriter(CasFunctionCode.ExecuteBatch);
            request.AddByte(autoCommit ? (byte)1 : (byte)0);
            request.AddInt(queryTimeoutMs);
            foreach (string sql in sqls)
            {
                if (sql == null) request.AddNull();
                else request.AddSqlWithNull(sql, settings.Encoding);
            }
            // The read limit is the query timeout plus a 10 s margin, so the server can report its
            // own timeout first.
            CasResponse response = SendReceive(request, ComputeReadTimeout(queryTimeoutMs));
            return ReadBatchResult(response.Reader, withStatementType: true);
        }

        // Batch results: per statement an optional [stmt_type], then [response_code]
        // followed by either [error_code][error_msg] or [oid].
        internal VeltaNexBatchResult ReadBatchResult(PacketReader reader, bool withStatementType)
        {
            // Entries are read in order with no length prefix, so every branch must consume
            // exactly its own fields.
            int count = reader.ReadInt();
            var result = new VeltaNexBatchResult(count);
            for (int i = 0; i < count; i++)
            {
                // Batches read without a type byte record 127 for every statement.
                int statementType = withStatementType ? reader.ReadByte() : 127;
                result.SetStatementType(i, statementType);
                int responseCode = reader.ReadInt();
                if (responseCode < 0)
                {
                    // Failed entries go through the same code conversion as single-request errors.
                    int errorCode = ConvertErrorCode(responseCode, reader.ReadInt());
                    string message = reader.ReadSizedString(settings.Encoding);
                    result.SetResultError(i, errorCode, message);
                }
                else
                {
                    result.SetResultCode(i, responseCode);
                    // Every successful entry carries a fixed-size OID; FromBytesOrNull turns it
                    // into a value or null.
                    byte[] oid = reader.ReadBytes(CasProtocol.OidSize);
                    result.SetOid(i, VeltaNexOid.FromBytesOrNull(oid));
                }
            }
            return result;
        }

        /// <summary>
        /// Query plan for a SQL text.
        /// </summary>
        public string GetQueryPlan(string sql)
        {
            // The int and byte written before the SQL are fixed values; the plan text is the rest
            // of the response.
            var request = new PacketWriter(CasFunctionCode.GetQueryInfo);
            request.AddInt(0);
            request.AddByte(1);
            request.AddSqlWithNull(sql, settings.Encoding);
            return SendReceive(request, 0).Reader.ReadRemainingString(settings.Encoding);
        }

        // ----- OID / collection functions -----

        public CasResponse OidCommand(OidCommand command, VeltaNexOid oid)
        {
            // The command byte comes first, then the OID.
            var request = new PacketWriter(CasFunctionCode.OidCmd);
            request.AddByte((byte)command);
            request.AddOid(oid);
            return SendReceive(request, 0);
        }

        public CasResponse CollectionCommand(VeltaNexCollectionCommand command, VeltaNexOid oid,
            string attribute, int? index, Action<PacketWriter> writeValue)
        {
            // Field order is command, OID, optional index, attribute name or an explicit null,
            // then whatever writeValue adds.
            var request = new PacketWriter(CasFunctionCode.Collection);
            request.AddByte((byte)command);
            request.AddOid(oid);
            if (index is { } i)
                request.AddInt(i);
            if (attribute == null) request.AddNull();
            else request.AddStringWithNull(attribute, settings.Encoding);
            writeValue?.Invoke(request);
            return SendReceive(request, 0);
        }

        public object GetLastInsertId()
        {
            var response = SendReceive(new PacketWriter(CasFunctionCode.GetLastInsertId), 0);
            PacketReader reader = response.Reader;
            // Fewer than 4 bytes, or a type of zero or less, means there is no id, and null is
            // returned.
            if (reader.Remaining < 4)
                return null;
            int type = reader.ReadInt();
            if (type <= 0)
                return null;
            // The value is decoded with this connection's codec, so the connection encoding
            // applies.
            return new ValueCodec(this).ReadTypedValue(reader, type);
        }

        public int GetRowCount()
        {
            // The count is the first int after the response code.
            return SendReceive(new PacketWriter(CasFunctionCode.GetRowCount), 0).Reader.ReadInt();
        }

        // ----- LOB functions -----

        public byte[] LobNew(VeltaNexDataType lobType)
        {
            var request = new PacketWriter(CasFunctionCode.LobNew);
            request.AddInt((int)lobType);
            var response = SendReceive(request, 0);
            // The response code is the length of the packed LOB handle that follows.
            return response.Reader.ReadBytes(response.ResponseCode);
        }

        public int LobWrite(byte[] packedHandle, long offset, byte[] buffer, int start, int length)
        {
            var request = new PacketWriter(CasFunctionCode.LobWrite);
            request.AddBytes(packedHandle);
            request.AddLong(offset);
            request.AddBytes(buffer, start, length);
            // The response code is returned as the broker sends it.
            return SendReceive(request, 0).ResponseCode;
        }

        public int LobRead(byte[] packedHandle, long offset, byte[] buffer, int start, int length)
        {
            var request = new PacketWriter(CasFunctionCode.LobRead);
            request.AddBytes(packedHandle);
            request.AddLong(offset);
            request.AddInt(length);
            var response = SendReceive(request, 0);
            int read = response.ResponseCode;
            // Only a positive count copies data, placing read bytes at start; the caller's buffer
            // must have room for them.
            if (read > 0)
                response.Reader.ReadBytes(buffer, start, read);
            return read;
        }

        public int ComputeReadTimeout(int queryTimeoutMs)
        {
            // A zero or negative query timeout means no per-request override.
            if (queryTimeoutMs <= 0) return 0;
            // The addition is done in long and clamped, so int.MaxValue - 5000 + 10000 becomes
            // int.MaxValue instead of a negative number.
            return (int)Math.Min(int.MaxValue, queryTimeoutMs + 10000L);
        }

        /// <summary>
        /// Cancels the CAS's running query through the broker port: sends the cancel
        /// magic and the CAS pid to the original host, then reads the 4-byte status.
        /// A negative status fails the cancel.
        /// </summary>
        public void Cancel(int timeoutMs)
        {
            // Uses the host and pid recorded at connect, so cancelling does not need the sync lock
            // held by the waiting request.
            HostAddress host = ActiveHost;
            if (host == null || CasProcessId <= 0)
                throw new VeltaNexException(VeltaNexErrorCode.ER_IS_CLOSED);

            // Ten bytes: the four fixed prefix bytes set below, two zero bytes, then the
            // big-endian pid at offsets 6 to 9.
            byte[] packet = new byte[10];
            packet[0] = (byte)'X';
            packet[1] = (byte)'1';
            packet[2] = (byte)'I';
            packet[3] = 0xC0;
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(6, 4), CasProcessId);

            // Only a negative status counts as failure; other values are ignored.
            int status = OutOfBandRequest(host, packet, timeoutMs);
            if (status < 0)
                throw new VeltaNexException(VeltaNexErrorCode.CAS_ER_QUERY_CANCEL);
        }

        /// <summary>
        /// Reads the CAS status out-of-band through the broker port; -2 when there is no CAS.
        /// </summary>
        public int GetCasStatus(int timeoutMs)
        {
            // -2 is returned without any network traffic when no host or pid is known.
            HostAddress host = ActiveHost;
            if (host == null || CasProcessId <= 0)
                return -2;

            byte[] packet = new byte[10];
            // The two marker bytes, the big-endian pid at 2 to 5, then session id bytes 8 to 11 at
            // offsets 6 to 9.
            packet[0] = (byte)'S';
            packet[1] = (byte)'T';
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(2, 4), CasProcessId);
            // Four bytes of the session id, starting at offset 8.
            Buffer.BlockCopy(sessionId, 8, packet, 6, 4);
            return OutOfBandRequest(host, packet, timeoutMs);
        }

        /// <summary>
        /// Opens a fresh transport for one request and reply and disposes it whatever happens; the
        /// same timeout bounds the connect and the read, and 0 leaves them unbounded.
        /// </summary>
        private int OutOfBandRequest(HostAddress host, byte[] packet, int timeoutMs)
        {
            try
            {
                ICasTransport oob = TransportFactory(host, timeoutMs);
                try
                {
                    oob.SetReadTimeout(timeoutMs);
                    WriteFully(oob.Stream, packet);
                    return ReadInt(oob.Stream);
                }
                finally
                {
                    oob?.Dispose();
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
                // VeltaNexExceptions from the factory pass through unchanged; only raw I/O
                // failures are wrapped here.
                throw new VeltaNexException(IsTimeout(e) ? VeltaNexErrorCode.ER_CONNECTION_TIMEOUT : VeltaNexErrorCode.ER_COMMUNICATION, e);
            }
        }

        /// <summary>The driver's default TCP connector.</summary>
        private sealed class TcpTransport : ICasTransport
        {
            private readonly Socket socket;
            private readonly NetworkStream stream;

            private TcpTransport(Socket socket)
            {
                this.socket = socket;
                // The stream owns the socket, so disposing the stream also closes the socket.
                this.stream = new NetworkStream(socket, ownsSocket: true);
            }

            public Stream Stream => stream;

            /// <summary>
            /// Tries each resolved address in turn against one shared deadline; a timeout of 0
            /// connects with no limit.
            /// </summary>
            public static ICasTransport Open(HostAddress host, int timeoutMs)
            {
                DateTime deadline = timeoutMs > 0 ? DateTime.UtcNow.AddMilliseconds(timeoutMs) : DateTime.MaxValue;
                IPAddress[] addresses = Resolve(host.Host, timeoutMs);
                Exception last = null;
                foreach (var address in addresses)
                {
                    // Each address gets whatever remains of the deadline, at least 1 ms.
                    int perAttempt = timeoutMs <= 0 ? 0 : Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (timeoutMs > 0 && DateTime.UtcNow >= deadline)
                        throw new VeltaNexException(VeltaNexErrorCode.ER_TIMEOUT);
                    var socket = new Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        // Nagle's delay is turned off so small request frames go out at once.
                        socket.NoDelay = true;
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                        var endpoint = new IPEndPoint(address, host.Port);
                        // A cancelled async connect becomes ER_TIMEOUT, which the catch below lets
                        // escape, so the remaining addresses are not tried after a timeout.
                        if (perAttempt > 0)
                        {
                            using var cancel = new CancellationTokenSource(perAttempt);
                            try { socket.ConnectAsync(endpoint, cancel.Token).AsTask().GetAwaiter().GetResult(); }
                            catch (OperationCanceledException)
                            {
                                throw new VeltaNexException(VeltaNexErrorCode.ER_TIMEOUT);
                            }
                        }
                        else
                        {
                            // Without a timeout the blocking Connect may wait as long as the
                            // operating system allows.
                            socket.Connect(endpoint);
                        }
                        return new TcpTransport(socket);
                    }
                    catch (SocketException e)
                    {
                        // A socket error moves on to the next address; the last such error is
                        // thrown if every address fails.
                        socket.Dispose();
                        last = new VeltaNexException(e.SocketErrorCode == SocketError.TimedOut
                            ? VeltaNexErrorCode.ER_CONNECTION_TIMEOUT
                            : VeltaNexErrorCode.ER_COMMUNICATION, e);
                    }
                    catch (Exception)
                    {
                        socket.Dispose();
                        throw;
                    }
                }
                throw last ?? new VeltaNexException(VeltaNexErrorCode.ER_CONNECTION);
            }

            private static IPAddress[] Resolve(string host, int timeoutMs)
            {
                // IP literals skip DNS altogether.
                if (IPAddress.TryParse(host, out var literal))
                    return new[] { literal };
                try
                {
                    var lookup = Dns.GetHostAddressesAsync(host);
                    // The lookup is abandoned after timeoutMs, but the task itself is not
                    // cancelled.
                    if (timeoutMs > 0 && !lookup.Wait(timeoutMs))
                        throw new VeltaNexException(VeltaNexErrorCode.ER_TIMEOUT);
                    IPAddress[] addresses = lookup.GetAwaiter().GetResult();
                    // An empty lookup result counts as a connection failure.
                    if (addresses.Length == 0)
                        throw new VeltaNexException(VeltaNexErrorCode.ER_CONNECTION);
                    // IPv4 addresses first; the others remain as fallbacks.
                    return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(addresses,
                        a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1));
                }
                catch (AggregateException e) when (e.InnerException is SocketException inner)
                {
                    // Socket errors from the lookup, whether wrapped by Wait or raised directly,
                    // become ER_CONNECTION.
                    throw new VeltaNexException(VeltaNexErrorCode.ER_CONNECTION, inner);
                }
                catch (SocketException e)
                {
                    throw new VeltaNexException(VeltaNexErrorCode.ER_CONNECTION, e);
                }
            }

            public void SetReadTimeout(int milliseconds)
            {
                // Zero or negative means infinite (-1) for both reads and writes.
                stream.ReadTimeout = milliseconds > 0 ? milliseconds : -1;
                stream.WriteTimeout = milliseconds > 0 ? milliseconds : -1;
            }

            public void Dispose()
            {
                try
                {
                    // Reset the connection on close instead of lingering.
                    socket.LingerState = new LingerOption(true, 0);
                }
                catch (Exception) { /* already disposed */ }
                stream.Dispose();
            }
        }

        private sealed class SslTransport : ICasTransport
        {
            private readonly ICasTransport inner;
            private readonly SslStream ssl;

            private SslTransport(ICasTransport inner, SslStream ssl)
            {
                this.inner = inner;
                this.ssl = ssl;
            }

            public Stream Stream => ssl;

            public static ICasTransport Wrap(ICasTransport inner, string host, int timeoutMs, bool validateCertificate)
            {
                // With validation on, only certificates with no policy errors pass; with it off,
                // every certificate is accepted.
                RemoteCertificateValidationCallback callback = validateCertificate
                    ? (_, _, _, errors) => errors == SslPolicyErrors.None
                    : (_, _, _, _) => true;
                // The inner stream is left open here because Dispose closes the inner transport
                // itself.
                var ssl = new SslStream(inner.Stream, leaveInnerStreamOpen: true, callback);
                var handshake = ssl.AuthenticateAsClientAsync(host);
                bool finished;
                try
                {
                    // A positive timeout bounds the handshake; otherwise the wait has no limit.
                    finished = timeoutMs > 0 ? handshake.Wait(timeoutMs) : WaitForever(handshake);
                }
                catch (AggregateException e)
                {
                    // Only the SslStream is disposed on failure; the inner transport stays with
                    // the caller, and ConnectTo's catch disposes it.
                    ssl.Dispose();
                    throw new VeltaNexException(VeltaNexErrorCode.ER_SSL_HANDSHAKE, e.InnerException ?? e);
                }
                if (!finished)
                {
                    ssl.Dispose();
                    throw new VeltaNexException(VeltaNexErrorCode.ER_TIMEOUT);
                }
                return new SslTransport(inner, ssl);
            }

            // Without a timeout the wait is unbounded.
            private static bool WaitForever(System.Threading.Tasks.Task t)
            {
                t.Wait();
                return true;
            }

            /// <summary>
            /// Timeouts go to the underlying stream, which SslStream reads through.
            /// </summary>
            public void SetReadTimeout(int milliseconds) => inner.SetReadTimeout(milliseconds);

            public void Dispose()
            {
                // SSL first, then the socket underneath, matching the leaveInnerStreamOpen choice
                // above.
                ssl.Dispose();
                inner.Dispose();
            }
        }
    }
}
