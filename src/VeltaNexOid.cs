using System;
using System.Buffers.Binary;
using System.Globalization;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Cubrid Object ID
    /// </summary>
    public sealed class VeltaNexOid : IEquatable<VeltaNexOid>
    {
        /// <summary>
        /// Every constructor yields exactly this many bytes: a 4-byte page, then a 2-byte slot,
        /// then a 2-byte volume, all big-endian. Equals and GetHashCode index the array without a
        /// length check and rely on this.
        /// </summary>
        public const int OID_BYTE_SIZE = 8;
        private readonly byte[] oid;

        public VeltaNexOid(byte[] oid)
        {
            if (oid == null)
            {
                throw new ArgumentNullException(nameof(oid));
            }

            if (oid.Length != OID_BYTE_SIZE)
            {
                throw new ArgumentException("An OID must be " + OID_BYTE_SIZE + " bytes long.", nameof(oid));
            }

            // Cloned so that later writes to the caller's array cannot change this OID or its hash
            // code.
            this.oid = (byte[])oid.Clone();
        }

        /// <summary>
        /// Constructs an OID from its '@page|slot|volume' string representation.
        /// </summary>
        /// <param name="oidStr"><see cref="Get_OidStr"/></param>
        public VeltaNexOid(string oidStr)
        {
            if (oidStr == null || !oidStr.StartsWith("@", StringComparison.Ordinal))
            {
                throw new ArgumentException("Invalid OID string; expected '@page|slot|volume'.", nameof(oidStr));
            }

            // Split keeps empty pieces, so "@1||2" still has three parts and is rejected by the
            // numeric parse, not by the count check.
            string[] parts = oidStr.Substring(1).Split('|');
            if (parts.Length != 3)
            {
                throw new ArgumentException("Invalid OID string; expected '@page|slot|volume'.", nameof(oidStr));
            }

            // NumberStyles.Integer accepts a leading sign and surrounding whitespace. A slot or
            // volume outside -32768..32767 fails short parsing and is reported as a format error,
            // for example "@1|40000|0".
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int page)
                || !short.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out short slot)
                || !short.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out short volume))
            {
                throw new ArgumentException("Invalid OID string; expected '@page|slot|volume' with numeric parts: " + oidStr, nameof(oidStr));
            }

            oid = new byte[OID_BYTE_SIZE];
            // Example: "@10|2|3" is stored as 00 00 00 0A 00 02 00 03.
            BinaryPrimitives.WriteInt32BigEndian(oid.AsSpan(0, 4), page);
            BinaryPrimitives.WriteInt16BigEndian(oid.AsSpan(4, 2), slot);
            BinaryPrimitives.WriteInt16BigEndian(oid.AsSpan(6, 2), volume);
        }

        /// <summary>
        /// Constructs an OID from its page/slot/volume components.
        /// </summary>
        /// <param name="page">the OID page</param>
        /// <param name="slot">the OID slot</param>
        /// <param name="volume">the OID volume</param>
        public VeltaNexOid(int page, short slot, short volume)
            : this("@" + page.ToString(CultureInfo.InvariantCulture) + "|" + slot.ToString(CultureInfo.InvariantCulture) + "|" + volume.ToString(CultureInfo.InvariantCulture))
        {
        }

        /// <summary>
        /// Gets the raw bytes of this OID (a defensive copy).
        /// </summary>
        public byte[] Oid => (byte[])oid.Clone();

        /// <summary>
        /// Gets the OID page.
        /// </summary>
        /// <returns></returns>
        public int Page()
        {
            return BinaryPrimitives.ReadInt32BigEndian(oid.AsSpan(0, 4));
        }

        /// <summary>
        /// Gets the OID slot.
        /// </summary>
        /// <returns></returns>
        public int Slot()
        {
            // Read as a signed 16-bit value, so a negative slot written by the string constructor
            // comes back negative after widening to int.
            return BinaryPrimitives.ReadInt16BigEndian(oid.AsSpan(4, 2));
        }

        /// <summary>
        /// Gets the OID volume.
        /// </summary>
        /// <returns></returns>
        public int Volume()
        {
            return BinaryPrimitives.ReadInt16BigEndian(oid.AsSpan(6, 2));
        }

        /// <summary>
        /// Gets the OID as its '@page|slot|volume' string representation.
        /// </summary>
        /// <returns>the OID string</returns>
        public string GetOidString()
        {
            return "@" + Page().ToString(CultureInfo.InvariantCulture) + "|" + Slot().ToString(CultureInfo.InvariantCulture) + "|" + Volume().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the OID as its '@page|slot|volume' string representation.
        /// </summary>
        /// <remarks>Obsolete; use <see cref="GetOidString"/> instead.</remarks>
        /// <returns>the OID string</returns>
        [Obsolete("Use GetOidString().")]
        public string Get_OidStr()
        {
            return GetOidString();
        }

        public override string ToString()
        {
            // The "OID:" prefix means this result is refused by the string constructor. Use
            // GetOidString for a round trip.
            return "OID:" + GetOidString();
        }

        /// <summary>
        /// Determines whether two <see cref="VeltaNexOid" /> instances are equal.
        /// </summary>
        /// <param name="other">the other instance</param>
        /// <returns><c>true</c> if they are equal, otherwise, <c>false</c></returns>
        public bool Equals(VeltaNexOid other)
        {
            if (other == null)
            {
                return false;
            }

            for (int ii = 0; ii < OID_BYTE_SIZE; ++ii)
            {
                // other.oid is also always 8 bytes, because every constructor enforces the size.
                if (oid[ii] != other.oid[ii])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether this <see cref="VeltaNexOid" /> instance is equal to another object.
        /// </summary>
        /// <param name="obj">the object to check</param>
        /// <returns><c>true</c> if they are equal, otherwise, <c>false</c></returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as VeltaNexOid);
        }

        public override int GetHashCode()
        {
            int result = BinaryPrimitives.ReadInt32BigEndian(oid.AsSpan(0, 4));
            // Bytes 4..7, the slot and volume together, are read as one int. For example, page 1,
            // slot 2 and volume 3 give 1*31 + 0x00020003 = 31 + 131075 = 131106. Overflow wraps
            // under default unchecked arithmetic. Only bytes that Equals compares feed in, so
            // equal OIDs hash equally.
            result = (result * 31) + BinaryPrimitives.ReadInt32BigEndian(oid.AsSpan(4, 4));
            return result;
        }

        /// <summary>
        /// Wraps a wire-level OID value read from CUBRID, mapping a null-valued OID to <c>null</c>.
        /// </summary>
        /// <param name="bytes">The eight OID bytes, or <c>null</c> for a null OID.</param>
        /// <returns>The corresponding OID, or <c>null</c> if <paramref name="bytes"/> is <c>null</c> or contains no set bit.</returns>
        internal static VeltaNexOid? FromBytesOrNull(byte[]? bytes)
        {
            // A wrong length gives null here, not the ArgumentException the byte constructor would
            // throw.
            if (bytes == null || bytes.Length != OID_BYTE_SIZE)
            {
                return null;
            }

            foreach (byte b in bytes)
            {
                if (b != 0)
                {
                    // The constructor copies the array, so the caller may reuse its buffer.
                    return new VeltaNexOid(bytes);
                }
            }

            return null;
        }
    }
}
