/*
 * Holds no state beyond the read-only dateFormats table. InferDataType picks a protocol type code
 * from a CLR type, while the typed reads coerce a supplied value to the CLR type that code needs,
 * parsing strings with invariant rules. Text forms come from ToInvariantString, or from
 * ToNumericString, which passes its result through ExpandExponent. ToDateTime, ToTimeOfDay and
 * ToDateTimeTz share ParseDateTime, ParseDateTimeTz and the format table. Failures surface either
 * as VeltaNexException with ER_TYPE_CONVERSION or as the framework's FormatException,
 * OverflowException or InvalidCastException from parsing and Convert.
 */
using System.Collections;
using System.Globalization;
using System.Numerics;

namespace VeltaNex.Data.VeltaNexClient.Protocol;

/// <summary>
/// Converts between CLR values and the invariant-culture string forms the engine parses for
/// arithmetic / date types, and maps CLR types onto protocol type codes. Treating everything
/// this way sidesteps locale-dependent decimal separators and date formats.
/// </summary>
internal static class ValueConverter
{
    #region Type mapping

    public static VeltaNexDataType InferDataType(Type t)
    {
        // Unwrapping Nullable<T> first makes int? map exactly like int.
        Type u = Nullable.GetUnderlyingType(t) ?? t;
        if (u == typeof(string) || u == typeof(char) || u == typeof(Guid))
            return VeltaNexDataType.CCI_U_TYPE_STRING;
        // bool, byte and sbyte all travel as SHORT; unsigned types move up one size so their whole
        // range fits, e.g. ushort.MaxValue 65535 exceeds short and goes as INT.
        if (u == typeof(bool) || u == typeof(byte) || u == typeof(sbyte) || u == typeof(short))
            return VeltaNexDataType.CCI_U_TYPE_SHORT;
        if (u == typeof(int) || u == typeof(ushort))
            return VeltaNexDataType.CCI_U_TYPE_INT;
        if (u == typeof(long) || u == typeof(uint))
            return VeltaNexDataType.CCI_U_TYPE_BIGINT;
        // ulong can exceed long, so it goes as NUMERIC alongside BigInteger and decimal.
        if (u == typeof(ulong) || u == typeof(BigInteger))
            return VeltaNexDataType.CCI_U_TYPE_NUMERIC;
        if (u == typeof(float))
            return VeltaNexDataType.CCI_U_TYPE_FLOAT;
        if (u == typeof(double))
            return VeltaNexDataType.CCI_U_TYPE_DOUBLE;
        if (u == typeof(decimal))
            return VeltaNexDataType.CCI_U_TYPE_NUMERIC;
        if (u == typeof(DateTime))
            return VeltaNexDataType.CCI_U_TYPE_DATETIME;
        if (u == typeof(DateOnly))
            return VeltaNexDataType.CCI_U_TYPE_DATE;
        if (u == typeof(TimeOnly) || u == typeof(TimeSpan))
            return VeltaNexDataType.CCI_U_TYPE_TIME;
        if (u == typeof(DateTimeOffset) || u == typeof(VeltaNexDateTimeTz))
            return VeltaNexDataType.CCI_U_TYPE_DATETIMETZ;
        // Must stay ahead of the array test below, since byte[] is an array and would otherwise
        // map to SEQUENCE.
        if (u == typeof(byte[]))
            return VeltaNexDataType.CCI_U_TYPE_VARBIT;
        if (u == typeof(VeltaNexOid))
            return VeltaNexDataType.CCI_U_TYPE_OBJECT;
        if (u == typeof(VeltaNexBlob))
            return VeltaNexDataType.CCI_U_TYPE_BLOB;
        if (u == typeof(VeltaNexClob))
            return VeltaNexDataType.CCI_U_TYPE_CLOB;
        // Any other array or enumerable maps to SEQUENCE; string has already returned above.
        if (u.IsArray || (typeof(System.Collections.IEnumerable).IsAssignableFrom(u) && u != typeof(string)))
            return VeltaNexDataType.CCI_U_TYPE_SEQUENCE;
        // An enum recurses on its underlying type, so an enum backed by int maps to INT.
        if (u.IsEnum)
            return InferDataType(Enum.GetUnderlyingType(u));
        return VeltaNexDataType.CCI_U_TYPE_FIRST; // unknown — let the engine decide
    }

    #endregion

    #region String conversion (invariant culture)

    /// <summary>
    /// Arm order matters: DateTime, DateTimeOffset, DateOnly, TimeOnly and TimeSpan are all
    /// IFormattable, so their fixed layouts must precede the general IFormattable arm. DateTime
    /// keeps only milliseconds (fff), dropping finer ticks; bool becomes 1 or 0; byte[] becomes
    /// uppercase hex with no prefix. Custom TimeSpan formats print magnitudes only, so the sign is
    /// added as a literal: minus one day two hours becomes -1.02:00:00, while 01:30:00 without days
    /// prints as 01:30:00.
    /// </summary>
    public static string ToInvariantString(object value) => value switch
    {
        string s => s,
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        TimeSpan ts => ts.ToString((ts < TimeSpan.Zero ? @"\-" : "") + (ts.Days != 0 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss"), CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToHexString(bytes),
        char[] chars => new string(chars),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!,
    };

    /// <summary>
    /// Invariant decimal strings, round-trip (<c>"R"</c>) format for floating types, exponents
    /// expanded to plain decimal form and a leading <c>+</c> stripped from the result.
    /// </summary>
    public static string ToNumericString(object value)
    {
        // double and float use round-trip R format, which can yield exponent text such as 2.5E-05;
        // ExpandExponent then turns that into plain digits. NaN and infinities have no NUMERIC
        // form, so they throw before any text is built. Strings are only trimmed, not validated.
        string s = value switch
        {
            decimal dm => dm.ToString(CultureInfo.InvariantCulture),
            double d when double.IsNaN(d) || double.IsInfinity(d) =>
                throw new VeltaNexException((int)VeltaNexErrorCode.ER_TYPE_CONVERSION, "NaN / Infinity can't be stored as NUMERIC."),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f when float.IsNaN(f) || float.IsInfinity(f) =>
                throw new VeltaNexException((int)VeltaNexErrorCode.ER_TYPE_CONVERSION, "NaN / Infinity can't be stored as NUMERIC."),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            string str => str.Trim(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()!,
        };
        s = ExpandExponent(s);
        // Strips one leading plus only when something follows it, e.g. +5 becomes 5 while a lone +
        // stays.
        return s.Length > 1 && s[0] == '+' ? s[1..] : s;
    }

    /// <summary>
    /// The CUBRID engine's NUMERIC parser doesn't accept exponent notation, so strings like
    /// <c>1E-07</c> are converted to the plain decimal form <c>0.0000001</c> before they're sent.
    /// Non-exponent input carrying an exponent marker (<c>1E-07abc</c>) is left untouched so the
    /// engine still reports the original error.
    /// </summary>
    internal static string ExpandExponent(string text)
    {
        // Only the first e or E counts; the text after it must parse wholly as a signed int, so
        // 1E5x or a bare 1E returns unchanged.
        int e = text.IndexOfAny(new[] { 'e', 'E' });
        if (e < 0)
            return text;

        if (!int.TryParse(text.AsSpan(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int exponent))
            return text;

        // The sign is recorded and stripped so digit positions are computed on the magnitude
        // alone.
        string mantissa = text[..e];
        bool negative = mantissa.StartsWith('-');
        mantissa = mantissa.TrimStart('-', '+');

        // point is where the decimal point lands after shifting by the exponent, counted in digits
        // from the left: for -1.5E3 the digits are 15 and point is 1 + 3 = 4.
        int dot = mantissa.IndexOf('.');
        string digits = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
        int point = (dot < 0 ? mantissa.Length : dot) + exponent;

        // A mantissa holding anything but digits, such as a second dot, leaves the input
        // unchanged.
        foreach (char c in digits)
            if (c is < '0' or > '9')
                return text;

        string result;
        // Three placements: a point at or before the first digit pads zeros after 0. (2.5E-3 has
        // digits 25 and point -2, giving 0.0025); a point at or past the end pads trailing zeros
        // (15 with point 4 gives 1500); otherwise the point splits the digits (125 with point 2
        // gives 12.5).
        if (point <= 0)
            result = "0." + new string('0', -point) + digits;
        else if (point >= digits.Length)
            result = digits + new string('0', point - digits.Length);
        else
            result = digits.Substring(0, point) + "." + digits.Substring(point);

        // Trailing zeros are trimmed only when a fraction exists, so 1500 keeps its zeros while
        // 1.50 becomes 1.5 and 2.0 becomes 2.
        if (result.Contains('.'))
            result = result.TrimEnd('0').TrimEnd('.');
        // Leading zeros go next, which can leave nothing or a bare fraction; the following check
        // restores a single 0 in front, e.g. .0025 back to 0.0025.
        result = result.TrimStart('0');

        if (result.Length == 0 || result[0] == '.')
            result = "0" + result;

        // A zero result never carries a minus sign, so -0E0 comes back as 0.
        return negative && result != "0" ? "-" + result : result;
    }

    #endregion

    #region Typed reads

    /// <summary>
    /// Accepts only the listed shapes; anything else, including int values, throws
    /// ER_TYPE_CONVERSION. bool becomes one byte 1 or 0, sbyte is reinterpreted so -1 becomes 0xFF,
    /// and a Guid uses ToByteArray order, whose first three groups are little-endian rather than
    /// textual order.
    /// </summary>
    public static byte[] ToBytes(object value) => value switch
    {
        byte[] b => b,
        bool b => [(byte)(b ? 1 : 0)],
        byte b => [b],
        sbyte s => [unchecked((byte)s)],
        Guid g => g.ToByteArray(),
        string s => ParseHexOrText(s),
        BitArray bits => ToVarbitBytes(bits),
        _ => throw new VeltaNexException(VeltaNexErrorCode.ER_TYPE_CONVERSION),
    };

    /// <summary>
    /// BIT/VARBIT strings are hexadecimal (with an optional <c>0x</c> prefix); any other string is
    /// rejected.
    /// </summary>
    private static byte[] ParseHexOrText(string s)
    {
        // Whitespace and an optional 0x prefix in either case are removed first. An odd digit
        // count is rejected without parsing, and a non-hex character raises FormatException,
        // caught here so both cases throw the same VeltaNexException: 0x0aFF gives bytes 0x0A and
        // 0xFF, while abc fails.
        string t = s.Trim();
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            t = t.Substring(2);
        if (t.Length % 2 == 0)
        {
            try { return Convert.FromHexString(t); }
            catch (FormatException) { }
        }
        throw new VeltaNexException((int)VeltaNexErrorCode.ER_TYPE_CONVERSION, "A BIT/VARBIT parameter given as a string must contain hexadecimal digits.");
    }

    /// <summary>Converts a <see cref="BitArray"/> to the packed form used by VARBIT values, most significant bit first, padding the final byte with zero bits.</summary>
    private static byte[] ToVarbitBytes(BitArray bits)
    {
        // Rounds the bit count up to whole bytes, then sets bit i in byte i / 8 at mask 0x80 >> (i
        // % 8); 10 bits with bits 0 and 9 set give two bytes, 0x80 and 0x40, with the last six
        // bits left zero.
        byte[] bytes = new byte[(bits.Length + 7) / 8];
        for (int i = 0; i < bits.Length; i++)
        {
            if (bits[i])
                bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        }
        return bytes;
    }

    /// <summary>
    /// Strings parse with invariant rules allowing sign, decimal point and exponent but no
    /// thousands separators; other values go through Convert, which throws InvalidCastException for
    /// types without a conversion.
    /// </summary>
    public static double ToDouble(object value) => value switch
    {
        string s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture),
    };

    public static float ToSingle(object value)
    {
        // A string such as 1e39 parses to infinity rather than failing, so it reaches the overflow
        // check below like an out-of-range double.
        float f = value switch
        {
            string s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture),
            _ => Convert.ToSingle(value, CultureInfo.InvariantCulture),
        };
        // A value beyond float range becomes infinity when rounded to 32 bits; report the
        // overflow instead, unless the input itself was a float.
        if (float.IsInfinity(f) && value is not float)
            throw new OverflowException("The value is outside the range of a FLOAT.");
        return f;
    }

    /// <summary>
    /// String inputs use integer style, so 1.0 or 1e3 throw FormatException, whereas a double goes
    /// through Convert and rounds to nearest even, e.g. 2.5 becomes 2; values outside short range
    /// throw OverflowException.
    /// </summary>
    public static short ToInt16(object value) => value switch
    {
        bool b => (short)(b ? 1 : 0),
        string s => short.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture),
        _ => Convert.ToInt16(value, CultureInfo.InvariantCulture),
    };

    public static int ToInt32(object value) => value switch
    {
        bool b => b ? 1 : 0,
        string s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture),
        _ => Convert.ToInt32(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// A TimeSpan becomes its tick count in 100-nanosecond units, so one second gives 10,000,000.
    /// </summary>
    public static long ToInt64(object value) => value switch
    {
        bool b => b ? 1 : 0,
        TimeSpan ts => ts.Ticks,
        string s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// DateTimeOffset keeps its clock time and drops the offset; DateOnly becomes midnight. Times
    /// and spans are placed on 1970-01-01, so a span of 25 hours lands on 1970-01-02 01:00 and a
    /// negative span falls before 1970.
    /// </summary>
    public static DateTime ToDateTime(object value) => value switch
    {
        DateTime dt => dt,
        DateTimeOffset dto => dto.DateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeOnly t => new DateTime(1970, 1, 1).Add(t.ToTimeSpan()),
        TimeSpan ts => new DateTime(1970, 1, 1).Add(ts),
        VeltaNexDateTimeTz tz => tz.DateTime,
        string s => ParseDateTime(s),
        _ => Convert.ToDateTime(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// A string is tried first as a TimeSpan, so 12:30 gives 12:30:00 and 1.02:00:00 gives a span
    /// longer than a day; only when that fails is it read as a date with its date part dropped, as
    /// for every non-string value.
    /// </summary>
    public static TimeSpan ToTimeOfDay(object value) => value switch
    {
        TimeSpan ts => ts,
        TimeOnly t => t.ToTimeSpan(),
        string s => TimeSpan.TryParse(s.Trim(), CultureInfo.InvariantCulture, out TimeSpan result)
            ? result
            : ToDateTime(s).TimeOfDay,
        _ => ToDateTime(value).TimeOfDay,
    };

    /// <summary>
    /// DateTime kind picks the zone: Utc gets the zone name UTC, Unspecified an empty zone name,
    /// and Local its machine offset through DateTimeOffset. Other types pass through ToDateTime
    /// first and then recurse, always landing in one of the DateTime arms.
    /// </summary>
    public static VeltaNexDateTimeTz ToDateTimeTz(object value) => value switch
    {
        VeltaNexDateTimeTz tz => tz,
        DateTimeOffset dto => new VeltaNexDateTimeTz(dto),
        DateTime dt when dt.Kind == DateTimeKind.Utc => new VeltaNexDateTimeTz(dt, "UTC"),
        DateTime dt when dt.Kind == DateTimeKind.Unspecified => new VeltaNexDateTimeTz(dt, string.Empty),
        DateTime dt => new VeltaNexDateTimeTz(new DateTimeOffset(dt)),
        string s => ParseDateTimeTz(s),
        _ => ToDateTimeTz(ToDateTime(value)),
    };

    /// <summary>
    /// Accepts both the engine's own layout (<c>2020-01-31 12:00:00.123</c>) and common ISO/US forms.
    /// </summary>
    private static readonly string[] dateFormats =
    [
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-dd",
        "yyyy/MM/dd HH:mm:ss",
        "yyyy/MM/dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss",
        "MM/dd/yyyy HH:mm:ss",
        "MM/dd/yyyy",
        "HH:mm:ss.FFFFFFF",
        "HH:mm:ss",
        "HH:mm",
    ];

    /// <summary>
    /// TryParseExact tries every entry of dateFormats, where F fractions accept zero to seven
    /// digits, month-first forms read 01/02/2020 as January 2, and time-only forms take the current
    /// date. Unmatched text falls back to DateTime.Parse, which throws FormatException when it also
    /// fails.
    /// </summary>
    private static DateTime ParseDateTime(string s) =>
        DateTime.TryParseExact(s.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime result)
            ? result
            : DateTime.Parse(s, CultureInfo.InvariantCulture);

    private static VeltaNexDateTimeTz ParseDateTimeTz(string s)
    {
        // Trying the offset-free formats first keeps such text out of DateTimeOffset parsing,
        // which would assign the machine's local offset; text without an offset that only the
        // general parse accepts still receives that local offset. A numeric offset such as +09:00
        // is handled by the second step.
        if (DateTime.TryParseExact(s.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dt))
            return new VeltaNexDateTimeTz(dt, string.Empty);

        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset dto))
            return new VeltaNexDateTimeTz(dto);

        // "2020-01-31 12:00:00 Asia/Seoul": trailing zone name rides along unchanged.
        s = s.Trim();
        // Failing both, the last space splits a date part from a zone name: the left side goes
        // through ParseDateTime and may throw FormatException, while text with no interior space
        // ends in ER_TYPE_CONVERSION.
        int space = s.LastIndexOf(' ');
        if (space > 0)
            return new VeltaNexDateTimeTz(ParseDateTime(s[..space]), s[(space + 1)..].Trim());

        throw new VeltaNexException(VeltaNexErrorCode.ER_TYPE_CONVERSION);
    }

    #endregion
}
