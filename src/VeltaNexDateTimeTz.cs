using System;
using System.Collections.Concurrent;
using System.Globalization;
using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Represents a VeltaNex time-zone-bearing date/time value. The broker exposes
    /// these types through a civil wall time plus a time-zone name; this struct
    /// preserves that paired representation instead of normalising to UTC.
    /// </summary>
	    public readonly struct VeltaNexDateTimeTz : IEquatable<VeltaNexDateTimeTz>
	    {
	        public VeltaNexDateTimeTz(DateTime dateTime, string timeZone)
	        {
	            // Kind is forced to Unspecified so the value stays a plain wall time. A Utc or
	            // Local kind would make the later DateTimeOffset construction reject or
	            // reinterpret an offset that does not match that kind.
	            DateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
	            // A null zone is stored as empty, but a default(VeltaNexDateTimeTz) still has a null
	            // TimeZone, which is why the getters and GetHashCode guard with ??.
	            TimeZone = timeZone ?? string.Empty;
	        }

	        /// <summary>
	        /// Creates a zoned value from a .NET offset-aware value. VeltaNex stores
	        /// a civil time-zone name, so the offset is converted to the driver's
	        /// canonical <c>+HH:mm</c> offset designator.
	        /// </summary>
	        public VeltaNexDateTimeTz(DateTimeOffset value)
	            : this(value.DateTime, FormatOffset(value.Offset))
	        {
	        }

	        public DateTime DateTime { get; }

	        /// <summary>
	        /// The broker-reported time-zone name or numeric offset (for example
	        /// <c>+09:00</c>), optionally followed by an abbreviation.
	        /// </summary>
	        public string TimeZone { get; }

	        /// <summary>The time-zone identifier or numeric offset portion.</summary>
	        public string TimeZoneId
	        {
	            get
	            {
	                var value = TimeZone ?? string.Empty;
	                var separator = value.IndexOf(' ');
	                // Only a space after the first character splits, so "Europe/Paris CEST" gives
	                // "Europe/Paris", and a value with a leading space is returned whole.
	                return separator > 0 ? value.Substring(0, separator) : value;
	            }
	        }

	        /// <summary>
	        /// Converts this value to an unambiguous local <see cref="DateTimeOffset"/>.
	        /// Accepts a numeric offset or a recognised system time zone identifier
	        /// (for example <c>Pacific/Auckland</c> on .NET 6+ or
	        /// <c>New Zealand Standard Time</c> on Windows).
	        /// On a fall-back day where the same wall time occurs twice, the abbreviation
	        /// carried with the value selects the matching instant; a broker advertising
	        /// a standard abbreviation selects the later one.
	        /// </summary>
	        public DateTimeOffset ToDateTimeOffset()
	        {
	            // Numeric offsets such as "+09:00" or "UTC" are tried first. Anything else must be
	            // a system zone id, and FindSystemTimeZoneById throws when the id is unknown.
	            if (TryParseOffset(TimeZoneId, out var offset)) return new DateTimeOffset(DateTime, offset);
	            var zone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
	            if (zone.IsAmbiguousTime(DateTime))
	            {
	                var offsets = zone.GetAmbiguousTimeOffsets(DateTime);
	                // Ascending order puts the standard offset first and the daylight offset last.
	                // For example, Europe/Berlin yields +01:00 and +02:00, and CEST picks +02:00.
	                Array.Sort(offsets);
	                var isDaylight = IsDaylightAbbreviation(Abbreviation);
	                // An unknown or missing abbreviation falls through to the zone's default
	                // offset for the ambiguous time.
	                if (isDaylight.HasValue) return new DateTimeOffset(DateTime, isDaylight.Value ? offsets[offsets.Length - 1] : offsets[0]);
	            }
	            return new DateTimeOffset(DateTime, zone.GetUtcOffset(DateTime));
	        }

	        /// <summary>
	        /// Abbreviation the broker advertised with this value (for example
	        /// <c>CEST</c>), or an empty string when none was supplied.
	        /// </summary>
	        public string Abbreviation
	        {
	            get
	            {
	                var value = TimeZone ?? string.Empty;
	                var separator = value.IndexOf(' ');
	                // This is everything after the first space, trimmed. It is empty when there is
	                // no space or the space is the first character.
	                return separator > 0 ? value.Substring(separator + 1).Trim() : string.Empty;
	            }
	        }

	        /// <summary>
	        /// The explicit lists cover abbreviations the suffix rules get wrong, such as IST and
	        /// BST for daylight and GMT and MSK for standard.
	        /// </summary>
	        private static readonly string[] daylightAbbreviations = { "EEST", "CEST", "MEST", "WEST", "BST", "IST",
	            "MSD", "AEDT", "ACDT", "LHDT", "NZDT", "CHADT", "AKDT", "HDT" };
	        private static readonly string[] standardAbbreviations = { "EET", "CET", "MET", "WET", "GMT", "MSK",
	            "AEST", "ACST", "LHST", "NZST", "CHAST", "AKST", "HST", "UTC" };

	        internal static bool? IsDaylightAbbreviation(string abbreviation)
	        {
	            var value = (abbreviation ?? string.Empty).Trim().ToUpperInvariant();
	            if (value.Length == 0) return null;
	            // The daylight test runs before the standard test, so IST, which ends in "ST", is
	            // still classed as daylight. By suffix, PDT gives true and PST gives false.
	            if (Array.IndexOf(daylightAbbreviations, value) >= 0 || (value.Length >= 3 && value.EndsWith("DT", StringComparison.Ordinal))) return true;
	            if (Array.IndexOf(standardAbbreviations, value) >= 0 || (value.Length >= 3 && value.EndsWith("ST", StringComparison.Ordinal))) return false;
	            // A null result means the abbreviation is not recognised, so the caller uses the
	            // zone's own offset.
	            return null;
	        }

	        public static bool TryParseOffset(string value, out TimeSpan offset)
	        {
	            offset = TimeSpan.Zero;
	            if (string.IsNullOrEmpty(value)) return false;
	            var text = value.Trim();
	            // Z, UTC and GMT (case-insensitive except Z) mean a zero offset.
	            if (text == "Z" || string.Equals(text, "UTC", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "GMT", StringComparison.OrdinalIgnoreCase)) return true;
	            if (text[0] != '+' && text[0] != '-') return false;
	            var sign = text[0] == '-' ? -1 : 1;
	            var digits = text.Substring(1);
	            var colon = digits.IndexOf(':');
	            if (colon >= 0)
	            {
	                // In colon form the hour part must have one or two digits and the minute part
	                // exactly two. "+9:30" becomes "0930".
	                if (colon < 1 || colon > 2 || digits.Length - colon - 1 != 2) return false;
	                digits = digits.Substring(0, colon).PadLeft(2, '0') + digits.Substring(colon + 1);
	            }
	            // Without a colon only "+HH" or "+HHMM" is accepted, so "+930" is rejected.
	            if (digits.Length != 4 && digits.Length != 2) return false;
	            int hours, minutes = 0;
	            if (!int.TryParse(digits.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out hours)) return false;
	            if (digits.Length == 4 && !int.TryParse(digits.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out minutes)) return false;
	            // The magnitude is capped at 14:00. "+14:00" passes, while "+14:01" and "+09:60"
	            // fail.
	            if (minutes > 59 || (hours * 60 + minutes) > 14 * 60) return false;
	            // The sign applies to both parts, so "-05:30" gives -5 h -30 min rather than -4 h
	            // 30 min.
	            offset = new TimeSpan(sign * hours, sign * minutes, 0);
	            return true;
	        }

	        internal static string FormatOffset(TimeSpan offset)
	        {
	            var sign = offset < TimeSpan.Zero ? "-" : "+";
	            var value = offset.Duration();
	            // Duration drops the sign, so -05:30 formats as "-05:30" and zero as "+00:00".
	            // Days are not printed, which is fine because any offset that passed
	            // TryParseOffset is at most 14 h.
	            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}:{2:00}", sign, value.Hours, value.Minutes);
	        }

	        /// <summary>
	        /// Equality compares the whole TimeZone text ordinally, abbreviation included. "+09:00"
	        /// and "Asia/Tokyo" are therefore unequal even for the same instant.
	        /// </summary>
	        public bool Equals(VeltaNexDateTimeTz other)
	            => DateTime == other.DateTime && string.Equals(TimeZone, other.TimeZone, StringComparison.Ordinal);

	        public override bool Equals(object obj) => obj is VeltaNexDateTimeTz && Equals((VeltaNexDateTimeTz)obj);

	        public override int GetHashCode()
	            => DateTime.GetHashCode() ^ (TimeZone ?? string.Empty).GetHashCode();

	        public override string ToString()
	            => $"{DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {TimeZone}";

	        public static bool operator ==(VeltaNexDateTimeTz a, VeltaNexDateTimeTz b) => a.Equals(b);
	        public static bool operator !=(VeltaNexDateTimeTz a, VeltaNexDateTimeTz b) => !a.Equals(b);
	    }
	}
