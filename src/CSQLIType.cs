namespace VeltaNex.Data.CCI
{
    /// <summary>Parameter modes of a procedure call, the protocol's values.</summary>
    internal enum CSQLIType
    {
        CCI_PARAM_MODE_IN = 1,
        CCI_PARAM_MODE_OUT = 2,
        CCI_PARAM_MODE_INOUT = 3,
    }
}
