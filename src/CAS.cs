using VeltaNex.Data.VeltaNexClient.Protocol;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Enum representing object identifier (OID) commands.
    /// </summary>
    internal enum OidCommand : int
    {
        /// <summary>
        /// OID command to drop an object by OID.
        /// </summary>
        DROP_BY_OID = 1,

        /// <summary>
        /// OID command to check if an object is an instance by OID.
        /// </summary>
        IS_INSTANCE = 2,

        /// <summary>
        /// OID command to get a read lock for an object by OID.
        /// </summary>
        GET_READ_LOCK_BY_OID = 3,

        /// <summary>
        /// OID command to get a write lock for an object by OID.
        /// </summary>
        GET_WRITE_LOCK_BY_OID = 4,

        /// <summary>
        /// OID command to get the class name of an object by OID.
        /// </summary>
        GET_CLASS_NAME_BY_OID = 5,
    }

    /// <summary>
    /// Defines how zero date/time values (0000-00-00) should be handled when reading from the database.
    /// </summary>
    public enum ZeroDateTimeBehavior
    {
        /// <summary>
        /// Convert zero dates to null.
        /// </summary>
        ConvertToNull = 0,

        /// <summary>
        /// Round zero dates to the nearest valid DateTime.
        /// </summary>
        Round = 1,

        /// <summary>
        /// Throw an exception when encountering zero dates.
        /// </summary>
        Exception = 2,
    }
}
