/*
 * Turns SQL text and strings into bytes for the connection's charset, and parses broker addresses.
 * Encodings built here throw on characters they can't hold, and Unencodable turns that into a
 * driver error that gives the code point and its position. EncodeSql normally encodes the whole
 * text at once. When charset-marked literals or characters beyond Latin-1 are present, it splits
 * the text with a regex and encodes each piece on its own, so a marked literal or a comment can
 * use a different encoding from the surrounding text. HostAddress parses host:port lists and
 * compares addresses case-insensitively.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    /// <summary>
    /// Database charsets and the encoding of SQL text.
    /// </summary>
    internal static class Charsets
    {
        /// <summary>Reads the database codeset on a connection given no charset parameter.</summary>
        public const string DatabaseCharsetSql = "SELECT charset FROM db_root";

        /// <summary>
        /// Untyped text against a west-European codeset database is Latin-1 (each
        /// character, including accented ones, is one byte). Every other database
        /// charset is UTF-8: any ASCII string is identical in both, and UTF-8 can hold
        /// whatever else is typed.
        /// </summary>
        public const int CodesetIso88591 = 3;

        /// <summary>
        /// Example: codeset 3 gives the Latin1 encoding, and codeset 5 or any other value gives
        /// Utf8.
        /// </summary>
        public static Encoding ForDatabaseCodeset(int codeset)
        {
            return codeset == CodesetIso88591 ? Latin1 : Utf8;
        }

        /// <summary>
        /// Throws on unencodable characters instead of silently sending "?" — text that
        /// can't be represented in the chosen charset must surface as an error, not as
        /// silently corrupted data.
        /// </summary>
        public static Encoding Strict(Encoding encoding)
        {
            // An encoding that already throws is returned as is, so applying Strict twice changes
            // nothing.
            if (encoding.EncoderFallback is EncoderExceptionFallback)
            {
                return encoding;
            }
            // The library's shared encoding instances are read-only and throw if their fallback is
            // changed, so a writable clone is changed instead.
            var strict = (Encoding)encoding.Clone();
            strict.EncoderFallback = EncoderFallback.ExceptionFallback;
            return strict;
        }

        /// <summary>
        /// Both fields are strict, so Encode and EncodeAt throw on text these encodings can't hold.
        /// The UTF-8 instance is created without a byte order mark.
        /// </summary>
        public static readonly Encoding Utf8 = Strict(new UTF8Encoding(false));
        public static readonly Encoding Latin1 = Strict(Encoding.Latin1);

        // Comments, charset-marked literals, string literals and quoted identifiers;
        // the text between them takes the connection's encoding.
        private static readonly Regex sqlPieces = new Regex(
            @"--[^\n\r]*|//[^\n\r]*|/\*[\s\S]*?\*/|_(utf8|iso88591)'(?:[^']|'')*'|'(?:[^']|'')*'|""(?:[^""]|"""")*""|`[^`]*`",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Null text is encoded as an empty string. An error position here is the character index
        /// in the whole text.
        /// </summary>
        public static byte[] Encode(string text, Encoding encoding)
        {
            try
            {
                return encoding.GetBytes(text ?? string.Empty);
            }
            catch (EncoderFallbackException ex)
            {
                throw Unencodable(ex, 0, encoding);
            }
        }

        private static VeltaNexException Unencodable(EncoderFallbackException ex, int offset, Encoding encoding)
        {
            // The code point comes from CharUnknown, or from the surrogate pair when the failing
            // character is outside the BMP.
            int rune = ex.CharUnknown != 0 ? ex.CharUnknown : Char.ConvertToUtf32(ex.CharUnknownHigh, ex.CharUnknownLow);
            return new VeltaNexException(-21016,
                string.Format(CultureInfo.InvariantCulture,
                    "The text has a character the connection's charset ({0}) can't hold (U+{1:X4}, at {2}). Use charset=utf-8 or a _utf8'...' literal.",
                    encoding.WebName, rune, offset + Math.Max(0, ex.Index)));
        }

        /// <summary>
        /// Encodes SQL text for the connection, honouring _utf8'...' and _iso88591'...' literals.
        /// </summary>
        public static byte[] EncodeSql(string sql, Encoding encoding)
        {
            string text = sql ?? string.Empty;
            bool latin1Connection = IsLatin1(encoding);
            // Takes the fast path when nothing needs a different encoding. On a Latin-1 connection
            // that means no _utf8' marker and no character above 255. On any other connection it
            // means no _iso88591' marker, or a connection encoding that is not UTF-8. Example:
            // "SELECT 'é'" on Latin-1 encodes in one call.
            if (latin1Connection
                ? text.IndexOf("_utf8'", StringComparison.OrdinalIgnoreCase) < 0 && !HasNonLatin1(text)
                : text.IndexOf("_iso88591'", StringComparison.OrdinalIgnoreCase) < 0 || !IsUtf8(encoding))
            {
                return Encode(text, encoding);
            }

            var buffer = new System.Collections.Generic.List<byte>(text.Length + 16);
            int offset = 0;
            // Matches are comments, marked literals, plain literals, quoted identifiers and
            // backtick names. Marked literals appear before plain literals in the pattern, so
            // _utf8'x' matches as one piece.
            foreach (Match piece in sqlPieces.Matches(text))
            {
                if (piece.Index > offset)
                {
                    // The gap before a piece uses the connection encoding, and its offset is
                    // passed on so error positions match the full text.
                    buffer.AddRange(EncodeAt(text.Substring(offset, piece.Index - offset), encoding, offset));
                }
                offset = piece.Index + piece.Length;
                string value = piece.Value;
                // Group 1 succeeds only for marked literals; the marker is lowercased because the
                // pattern ignores case, so _UTF8'x' is handled like _utf8'x'.
                string marker = piece.Groups[1].Success ? piece.Groups[1].Value.ToLowerInvariant() : null;
                if (marker == "utf8")
                {
                    // The whole piece, including the prefix and quotes, is sent as UTF-8 whatever
                    // the connection encoding.
                    buffer.AddRange(Utf8.GetBytes(value));
                }
                else if (marker == "iso88591")
                {
                    buffer.AddRange(EncodeAt(value, Latin1, piece.Index));
                }
                else if (latin1Connection && (value[0] == '-' || value[0] == '/') && HasNonLatin1(value))
                {
                    // A comment on a Latin-1 connection that holds characters beyond
                    // Latin-1 is sent as UTF-8.
                    buffer.AddRange(Utf8.GetBytes(value));
                }
                else
                {
                    // A plain literal or identifier on a Latin-1 connection that holds a character
                    // above 255 still throws here, with that character's position.
                    buffer.AddRange(EncodeAt(value, encoding, piece.Index));
                }
            }
            if (offset < text.Length)
            {
                // Text after the last piece is encoded with the connection encoding.
                buffer.AddRange(EncodeAt(text.Substring(offset), encoding, offset));
            }
            return buffer.ToArray();
        }

        private static byte[] EncodeAt(string piece, Encoding encoding, int offset)
        {
            try
            {
                return encoding.GetBytes(piece);
            }
            catch (EncoderFallbackException ex)
            {
                throw Unencodable(ex, offset, encoding);
            }
        }

        private static bool HasNonLatin1(string text)
        {
            foreach (char c in text)
            {
                // Any UTF-16 unit above 255 counts, including each half of a surrogate pair.
                if (c > 255)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsLatin1(Encoding encoding)
        {
            // 28591 is the ISO-8859-1 code page.
            return encoding != null && encoding.CodePage == 28591;
        }

        public static bool IsUtf8(Encoding encoding)
        {
            // Only the code page is compared, so a UTF-8 instance matches whatever its
            // byte-order-mark or fallback settings.
            return encoding != null && encoding.CodePage == Encoding.UTF8.CodePage;
        }
    }

    /// <summary>One broker address.</summary>
    internal sealed class HostAddress : IEquatable<HostAddress>
    {
        /// <summary>
        /// The host must be non-blank and is stored trimmed; the port must be 1 to 65535.
        /// </summary>
        public HostAddress(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                throw new ArgumentException(Messages.Get(MsgId.ServerIsEmpty), nameof(host));
            }
            if (port <= 0 || port > 65535)
            {
                throw new ArgumentException(Messages.Get(MsgId.InvalidConnectionPort) + ": " + port, nameof(port));
            }
            Host = host.Trim();
            Port = port;
        }

        public string Host { get; }

        public int Port { get; }

        /// <summary>
        /// Accepts host:port, [ipv6]:port and bare host (which takes defaultPort).
        /// </summary>
        public static HostAddress Parse(string value, int defaultPort)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(Messages.Get(MsgId.ServerIsEmpty));
            }
            string text = value.Trim();
            string host = text;
            int port = defaultPort;
            if (text.StartsWith("[", StringComparison.Ordinal))
            {
                // A bracketed host without a closing bracket is rejected. Example: "[::1]:33000"
                // gives host "::1" and port 33000, and "[::1]" keeps defaultPort.
                int close = text.IndexOf(']');
                if (close < 0)
                {
                    throw new ArgumentException(Messages.Get(MsgId.InvalidConnectionParameter) + ": " + value);
                }
                host = text.Substring(1, close - 1);
                string rest = text.Substring(close + 1);
                if (rest.StartsWith(":", StringComparison.Ordinal))
                {
                    port = ParsePort(rest.Substring(1), value);
                }
            }
            else
            {
                int colon = text.LastIndexOf(':');
                // The text is split only at a single colon that is not the first character.
                // Example: "db1:33000" gives "db1" and 33000, while an unbracketed "fe80::1" is
                // kept whole as the host with defaultPort.
                if (colon > 0 && text.IndexOf(':') == colon)
                {
                    host = text.Substring(0, colon);
                    port = ParsePort(text.Substring(colon + 1), value);
                }
            }
            return new HostAddress(host, port);
        }

        public static System.Collections.Generic.List<HostAddress> ParseList(string value, int defaultPort)
        {
            var result = new System.Collections.Generic.List<HostAddress>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }
            // Entries are comma-separated; empty and whitespace-only entries are skipped, and
            // blank input gives an empty list.
            foreach (string item in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (item.Trim().Length > 0)
                {
                    result.Add(Parse(item, defaultPort));
                }
            }
            return result;
        }

        private static int ParsePort(string s, string original)
        {
            // Only the number format is checked here; the HostAddress constructor enforces the
            // port range.
            if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            {
                throw new ArgumentException(Messages.Get(MsgId.InvalidConnectionPort) + ": " + original);
            }
            return port;
        }

        public bool Equals(HostAddress other)
        {
            // Host names compare case-insensitively, so "DB1:33000" equals "db1:33000".
            return other != null
                && Port == other.Port
                && string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HostAddress);
        }

        public override int GetHashCode()
        {
            // The hash uses the same case-insensitive comparer as Equals, so equal addresses hash
            // alike.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Host) * 31 + Port;
        }

        public override string ToString()
        {
            // Hosts containing a colon are bracketed, so Parse reads the result back into the same
            // host and port.
            return Host.Contains(":") ? "[" + Host + "]:" + Port : Host + ":" + Port;
        }
    }
}
