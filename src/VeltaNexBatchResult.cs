namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// Results of a batch: for each statement its result count or its error, its statement type
    /// and its OID.
    /// </summary>
    public sealed class VeltaNexBatchResult
    {
        public VeltaNexBatchResult(int count)
        {
            Results = new int[count];
            ErrorCodes = new int[count];
            ErrorMessages = new string[count];
            StatementTypes = new int[count];
            Oids = new VeltaNexOid[count];
        }

        public int Length => Results.Length;

        /// <summary>The result count of each statement (rows affected).</summary>
        public int[] Results { get; }

        /// <summary>The error code of each statement, 0 where it ran.</summary>
        public int[] ErrorCodes { get; }

        public string[] ErrorMessages { get; }

        public int[] StatementTypes { get; }

        public VeltaNexOid[] Oids { get; }

        internal void SetResultCode(int index, int code) => Results[index] = code;

        internal void SetResultError(int index, int code, string message)
        {
            ErrorCodes[index] = code;
            ErrorMessages[index] = message;
        }

        internal void SetStatementType(int index, int type) => StatementTypes[index] = type;

        internal void SetOid(int index, VeltaNexOid oid) => Oids[index] = oid;
    }
}
