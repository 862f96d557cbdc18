/*
 * Names the one-byte function codes that identify server requests, and declares the transport
 * contract that provides the stream those requests travel over plus a read timeout.
 */
namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    /// <summary>
    /// Backed by byte so every code fits in one byte; the numbers 12 to 14 and 25 have no member.
    /// </summary>
    internal enum CasFunctionCode : byte
    {
        EndTran = 1,
        Prepare = 2,
        Execute = 3,
        GetDbParameter = 4,
        SetDbParameter = 5,
        CloseReqHandle = 6,
        Cursor = 7,
        Fetch = 8,
        SchemaInfo = 9,
        OidGet = 10,
        OidPut = 11,
        GetDbVersion = 15,
        GetClassNumObjs = 16,
        OidCmd = 17,
        Collection = 18,
        NextResult = 19,
        ExecuteBatch = 20,
        ExecuteArray = 21,
        CursorUpdate = 22,
        GetAttrTypeStr = 23,
        GetQueryInfo = 24,
        Savepoint = 26,
        ParameterInfo = 27,
        XaPrepare = 28,
        XaRecover = 29,
        XaEndTran = 30,
        ConClose = 31,
        CheckCas = 32,
        MakeOutRs = 33,
        GetGeneratedKeys = 34,
        LobNew = 35,
        LobWrite = 36,
        LobRead = 37,
        EndSession = 38,
        GetRowCount = 39,
        GetLastInsertId = 40,
        PrepareAndExecute = 41,
        CursorClose = 42,
        GetShardInfo = 43,
        /// <summary>
        /// Shares value 41 with PrepareAndExecute, and the next member shares 42 with CursorClose,
        /// so the byte alone cannot tell them apart and converting it to text may give either name.
        /// </summary>
        CursorCloseForProtoV2 = 41,
        PrepareAndExecuteForProtoV2 = 42,
    }

    internal interface ICasTransport : System.IDisposable
    {
        System.IO.Stream Stream { get; }
        void SetReadTimeout(int milliseconds);
    }
}
