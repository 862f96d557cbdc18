namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Error codes the driver raises itself: its own codes in the -21000 range, the CAS codes in
    /// the -10000 range. The network codes are the ones CasConnection tries the next host on.
    /// </summary>
    public enum VeltaNexErrorCode
    {
        ER_IS_CLOSED = -21001,
        ER_ILLEGAL_DATA_SIZE = -21002,
        ER_CONNECT = -21003,
        ER_COMMUNICATION = -21003,
        ER_TYPE_CONVERSION = -21005,
        ER_NOT_SUPPORTED_PROTOCOL = -21006,
        ER_NOT_BIND = -21007,
        ER_ILLEGAL_TIMESTAMP = -21008,
        ER_SSL_HANDSHAKE = -21010,
        ER_CONNECTION = -21013,
        ER_TIMEOUT = -21019,
        ER_CONNECTION_TIMEOUT = -21024,
        CAS_ER_SRV_HANDLE = -10006,
        CAS_ER_QUERY_CANCEL = -10040,
    }
}
