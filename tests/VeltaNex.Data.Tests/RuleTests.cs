/*
 * Unit tests that check, without a broker, the pure rules the client depends on: SQL marker
 * parsing and binding, parameter naming, connection-string and host parsing, value conversion,
 * charset encoding, zoned times, OIDs and message texts. Each test builds its inputs inline and
 * asserts exact outputs or exception types, so no test depends on another or on shared state.
 */
using System.Data;
using System.Text;
using VeltaNex.Data.VeltaNexClient;
using VeltaNex.Data.VeltaNexClient.Protocol;
using Xunit;

namespace VeltaNex.Data.Tests
{
    /// <summary>The rules the jobs rest on that need no broker.</summary>
    public sealed class RuleTests
    {
        /// <summary>
        /// Gives InferDataType an enum whose underlying type is byte; the value test expects it to
        /// map to the short wire type.
        /// </summary>
        private enum Small : byte
        {
            One,
        }

        [Fact]
        public void ParserRewritesMarkersOutsideQuotesAndComments()
        {
            // The predicate says only "@a" is a known parameter, so "@a" is rewritten to "?" and
            // "@b" is left alone. "?id" and the bare "?" are always markers. Quoted text, the "--"
            // line comment and the block comment keep their "?" and "@" characters.
            var parsed = SqlParameterParser.Parse("SELECT '?', \"@a\", ?id, @a, @b -- ?\n/* ? */ FROM t WHERE x = ? AND e = 'a@b'", name => name == "@a");
            Assert.Equal("SELECT '?', \"@a\", ?, ?, @b -- ?\n/* ? */ FROM t WHERE x = ? AND e = 'a@b'", parsed.Sql);
            // Markers are recorded in order; a bare "?" has a null name.
            Assert.Equal(new[] { "?id", "@a", null }, parsed.Markers.Select(m => m.Name));
        }

        [Fact]
        public void BindGivesNamedMarkersTheirParameterAndBareOnesTheFreeOnesInOrder()
        {
            // Collection order is @a=0, positional 2 at 1, ReturnValue @r at 2, positional 3 at 3.
            var parameters = new VeltaNexParameterCollection();
            parameters.Add(new VeltaNexParameter("@a", 1));
            parameters.AddPositional(2);
            parameters.Add(new VeltaNexParameter("@r", (object)0) { Direction = ParameterDirection.ReturnValue });
            parameters.AddPositional(3);
            var parsed = SqlParameterParser.Parse("? = CALL f(?, @a, ?, @a)", parameters.Contains);
            // Both @a markers reuse index 0. The leading "? =" takes the ReturnValue parameter at
            // index 2, and the two other bare markers take positional entries 1 then 3 in order.
            Assert.Equal(new[] { 2, 1, 0, 3, 0 }, SqlParameterParser.Bind(parsed, parameters, parameters.IndexOf));

            var tooMany = SqlParameterParser.Parse("SELECT ?, ?, ?, ?", null);
            // Four bare markers with nothing left to bind them to must fail with this error code.
            Assert.Equal(-21007, Assert.Throws<VeltaNexException>(() => SqlParameterParser.Bind(tooMany, parameters, parameters.IndexOf)).ErrorCode);
            var unknown = SqlParameterParser.Parse("SELECT ?zz", null);
            // A named marker that matches no parameter fails with the same code.
            Assert.Equal(-21007, Assert.Throws<VeltaNexException>(() => SqlParameterParser.Bind(unknown, parameters, parameters.IndexOf)).ErrorCode);
        }

        [Fact]
        public void ParameterNamesMatchAcrossPrefixesButStayUnique()
        {
            var parameters = new VeltaNexParameterCollection();
            parameters.Add(new VeltaNexParameter("@id", 1));
            parameters.Add(new VeltaNexParameter("?code", 2));
            parameters.AddPositional(3);
            parameters.AddPositional(4);
            // A lookup matches with or without a prefix: "id" and "?id" both find "@id".
            Assert.Equal(0, parameters.IndexOf("id"));
            Assert.Equal(0, parameters.IndexOf("?id"));
            Assert.Equal(1, parameters.IndexOf("code"));
            // The match is not symmetric: "@code" does not find "?code", and a lone "?" finds no
            // positional entry.
            Assert.Equal(-1, parameters.IndexOf("@code"));
            Assert.Equal(-1, parameters.IndexOf("?"));
            // Adding "@ID" clashes with "@id", so names stay unique regardless of case. A name
            // starting with a digit, an unnamed parameter and the indexer on an unknown name all
            // throw.
            Assert.Throws<ArgumentException>(() => parameters.Add(new VeltaNexParameter("@ID", 5)));
            Assert.Throws<ArgumentException>(() => parameters.Add(new VeltaNexParameter("1st", 5)));
            Assert.Throws<ArgumentException>(() => parameters.Add(new VeltaNexParameter()));
            Assert.Throws<ArgumentException>(() => parameters["missing"]);
        }

        [Fact]
        public void ConnectionStringsResolveSynonymsUrlsAndHosts()
        {
            // In the colon-separated URL form, the password field keeps its inner colon and "%3B"
            // is decoded to ";".
            var builder = new VeltaNexConnectionStringBuilder("cci:veltanex:db.example:33100:demo:dba:p%3Ba:ss:?logintimeout=1500&charset=iso8859-1");
            Assert.Equal("db.example", builder.Server);
            Assert.Equal("p;a:ss", builder.Password);
            // A query property without "=" is refused.
            Assert.Throws<ArgumentException>(() => new VeltaNexConnectionStringBuilder("cci:veltanex:h:1:d:u:p:?novalue"));

            var properties = VeltaNexConnectionProperties.Parse(
                "althosts=alt1,alt2:34000;host=main;uid=u;pwd=' secret ';db=d;port=33100;logintimeout=1500;rctime=10;readtimeout=");
            // The host= entry comes first and the althosts follow. alt1 takes the default port
            // from port=, while alt2 keeps its own port.
            Assert.Equal(new[] { "main:33100", "alt1:33100", "alt2:34000" }, properties.Hosts.Select(h => h.ToString()));
            // Quoting preserves the leading and trailing spaces of the password.
            Assert.Equal(" secret ", properties.Password);
            // logintimeout=1500 reads back as 2 seconds, rctime=10 as 60, and an empty readtimeout
            // as 0.
            Assert.Equal(2, properties.ConnectionTimeoutSeconds);
            Assert.Equal(60, properties.RcTimeSeconds);
            Assert.Equal(0, properties.ReadTimeoutSeconds);
            Assert.Equal(28591, VeltaNexConnectionProperties.Parse("database=d;charset=latin1").Encoding.CodePage);
            // A negative lock timeout, a UTF-16 charset, a blank quoted user and an unknown
            // zerodatetimebehavior value each throw.
            Assert.Throws<VeltaNexException>(() => VeltaNexConnectionProperties.Parse("database=d;locktimeout=-2"));
            Assert.Throws<VeltaNexException>(() => VeltaNexConnectionProperties.Parse("database=d;charset=utf-16"));
            Assert.Throws<VeltaNexException>(() => VeltaNexConnectionProperties.Parse("database=d;user=' '"));
            Assert.Throws<VeltaNexException>(() => VeltaNexConnectionProperties.Parse("database=d;zerodatetimebehavior=later"));
        }

        [Fact]
        public void HostAddressesParseEveryFormAndRefuseBadPorts()
        {
            // A bracketed IPv6 address keeps its port. Surrounding spaces are trimmed.
            Assert.Equal("[::1]:33001", HostAddress.Parse("[::1]:33001", 1).ToString());
            Assert.Equal("h:5", HostAddress.Parse(" h:5 ", 1).ToString());
            // A bare IPv6 address takes the default port and is bracketed when written out.
            Assert.Equal("[fe80::1]:7", HostAddress.Parse("fe80::1", 7).ToString());
            // Equality ignores host case, and an explicit port overrides the default: HOST:1 with
            // default 2 equals host with default 1.
            Assert.Equal(HostAddress.Parse("HOST:1", 2), HostAddress.Parse("host", 1));
            // Port 0, a non-numeric port and an unclosed bracket are refused.
            Assert.Throws<ArgumentException>(() => HostAddress.Parse("h:0", 1));
            Assert.Throws<ArgumentException>(() => HostAddress.Parse("h:x", 1));
            Assert.Throws<ArgumentException>(() => HostAddress.Parse("[::1", 1));
        }

        [Fact]
        public void ValuesMapToWireTypesAndInvariantText()
        {
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_VARBIT, ValueConverter.InferDataType(typeof(byte[])));
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_SEQUENCE, ValueConverter.InferDataType(typeof(List<int>)));
            // Nullable ushort is unwrapped and widened to int, and uint is widened to bigint.
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_INT, ValueConverter.InferDataType(typeof(ushort?)));
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_BIGINT, ValueConverter.InferDataType(typeof(uint)));
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_SHORT, ValueConverter.InferDataType(typeof(Small)));
            Assert.Equal(VeltaNexDataType.CCI_U_TYPE_BLOB, ValueConverter.InferDataType(typeof(VeltaNexBlob)));
            // Doubles are written without an exponent. ExpandExponent leaves text that is not a
            // plain number unchanged, and NaN is refused.
            Assert.Equal("0.0000001", ValueConverter.ToNumericString(1E-07));
            Assert.Equal("150000000000000000000", ValueConverter.ToNumericString(1.5E+20));
            Assert.Equal("1E-07abc", ValueConverter.ExpandExponent("1E-07abc"));
            Assert.Throws<VeltaNexException>(() => ValueConverter.ToNumericString(double.NaN));
            // Hex text needs the "0x" prefix; "abc" without it throws.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, ValueConverter.ToBytes("0x0aff"));
            Assert.Throws<VeltaNexException>(() => ValueConverter.ToBytes("abc"));
            // A double beyond the single range overflows instead of becoming infinity.
            Assert.Throws<OverflowException>(() => ValueConverter.ToSingle(1e300));
            Assert.Equal(new VeltaNexDateTimeTz(new DateTime(2020, 1, 31, 12, 0, 0), "Asia/Seoul"),
                ValueConverter.ToDateTimeTz("2020-01-31 12:00:00 Asia/Seoul"));
            // An ISO offset suffix is kept as the zone text "+09:00", and leading whitespace is
            // tolerated.
            Assert.Equal("+09:00", ValueConverter.ToDateTimeTz("2020-01-31T12:00:00+09:00").TimeZone);
            Assert.Equal(new VeltaNexDateTimeTz(new DateTime(2020, 1, 31, 12, 0, 5), "Asia/Seoul"),
                ValueConverter.ToDateTimeTz(" 2020-01-31 12:00:05 Asia/Seoul"));
            // A negative TimeSpan is written with a leading minus sign and a day part.
            Assert.Equal("-1.02:03:04", ValueConverter.ToInvariantString(-new TimeSpan(1, 2, 3, 4)));
        }

        [Fact]
        public void SqlTextTakesTheConnectionCharsetExceptInMarkedLiterals()
        {
            byte[] latin = Charsets.EncodeSql("SELECT 'é', _utf8'한' -- ü", Charsets.Latin1);
            // Only the _utf8-marked literal is sent as UTF-8. The text before it and the trailing
            // comment use the connection charset.
            Assert.Equal(Encoding.Latin1.GetBytes("SELECT 'é', ").Concat(Encoding.UTF8.GetBytes("_utf8'한'")).Concat(Encoding.Latin1.GetBytes(" -- ü")), latin);
            // A character that Latin-1 cannot hold, outside a marked literal, fails with this
            // code.
            Assert.Equal(-21016, Assert.Throws<VeltaNexException>(() => Charsets.EncodeSql("SELECT '한'", Charsets.Latin1)).ErrorCode);
            Assert.Same(Charsets.Latin1, Charsets.ForDatabaseCodeset(Charsets.CodesetIso88591));
            // Codeset 5 is expected to give the Utf8 instance.
            Assert.Same(Charsets.Utf8, Charsets.ForDatabaseCodeset(5));
        }

        [Fact]
        public void ZonedValuesResolveOffsetsZonesAndAbbreviations()
        {
            Assert.Equal(TimeSpan.FromHours(-5.5), new VeltaNexDateTimeTz(new DateTime(2024, 1, 1), "-05:30").ToDateTimeOffset().Offset);
            var ambiguous = new DateTime(2024, 10, 27, 2, 30, 0);
            // On this date 02:30 occurs twice in Berlin as clocks fall back, so the abbreviation
            // after the zone name picks +2 for CEST or +1 for CET.
            Assert.Equal(TimeSpan.FromHours(2), new VeltaNexDateTimeTz(ambiguous, "Europe/Berlin CEST").ToDateTimeOffset().Offset);
            Assert.Equal(TimeSpan.FromHours(1), new VeltaNexDateTimeTz(ambiguous, "Europe/Berlin CET").ToDateTimeOffset().Offset);
            // Offsets beyond +14:00 and the colonless "+930" form are rejected.
            Assert.False(VeltaNexDateTimeTz.TryParseOffset("+14:01", out _));
            Assert.False(VeltaNexDateTimeTz.TryParseOffset("+930", out _));
            // A value built from a DateTimeOffset takes its offset as the zone text.
            Assert.Equal("+09:00", new VeltaNexDateTimeTz(new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.FromHours(9))).TimeZone);
        }

        [Fact]
        public void OidsRoundTripTheirTextAndRefuseBadOnes()
        {
            var oid = new VeltaNexOid("@10|-2|3");
            // The first field is stored as four big-endian bytes and the other two as two bytes
            // each, so -2 becomes FF FE.
            Assert.Equal(new byte[] { 0, 0, 0, 10, 0xFF, 0xFE, 0, 3 }, oid.Oid);
            Assert.Equal("@10|-2|3", oid.GetOidString());
            Assert.Equal(oid, new VeltaNexOid(10, -2, 3));
            // 40000 does not fit the signed 16-bit second field. ToString output is not accepted
            // as OID text, and eight zero bytes yield null.
            Assert.Throws<ArgumentException>(() => new VeltaNexOid("@1|40000|0"));
            Assert.Throws<ArgumentException>(() => new VeltaNexOid(oid.ToString()));
            Assert.Null(VeltaNexOid.FromBytesOrNull(new byte[8]));
        }

        [Fact]
        public void EveryMessageIdHasItsText()
        {
            // Fails if any message id lacks its text.
            Assert.True(Messages.AllDefined());
        }
    }
}
