namespace VeltaNex.Data.VeltaNexClient.Protocol
{
    /// <summary>
    /// A received response packet: the response code and a reader over the
    /// still unread payload.
    /// </summary>
    internal sealed class CasResponse
    {
        /// <summary>
        /// Neither argument is checked, so a null reader is stored as given.
        /// </summary>
        public CasResponse(int responseCode, PacketReader reader)
        {
            ResponseCode = responseCode;
            Reader = reader;
        }

        public int ResponseCode { get; }
        public PacketReader Reader { get; }
    }
}
