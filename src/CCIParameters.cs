namespace VeltaNex.Data.VeltaNexClient;

/// <summary>
/// CAS protocol ("CCI") numeric constants. These are wire-format values the CAS understands
/// directly. Values are part of the CUBRID client/server protocol and must not be changed
/// arbitrarily.
/// </summary>
[Flags]
internal enum CCIExecutionOption
{
    /// <summary>Normal execution.</summary>
    CCI_EXEC_NORMAL             = 0,
    /// <summary>Asynchronous execution.</summary>
    CCI_EXEC_ASYNC              = 0x01,
    /// <summary>
    /// Flags combine with |, so a new member needs an unused single bit.
    /// </summary>
    CCI_EXEC_QUERY_ALL          = 0x02,
    CCI_EXEC_QUERY_INFO         = 0x04,
    CCI_EXEC_ONLY_QUERY_PLAN    = 0x08,
    CCI_EXEC_THREAD             = 0x10,
    CCI_EXEC_HOLDABLE           = 0x20,
    CCI_EXEC_GET_GENERATED_KEYS = 0x40,
}

[Flags]
internal enum CCIPrepareOption
{
    /// <summary>
    /// Values skip 0x20; they are protocol bits, so keep each one as given.
    /// </summary>
    CCI_PREPARE_NORMAL            = 0,
    CCI_PREPARE_INCLUDE_OID       = 0x01,
    CCI_PREPARE_UPDATABLE         = 0x02,
    CCI_PREPARE_QUERY_INFO        = 0x04,
    CCI_PREPARE_HOLDABLE          = 0x08,
    CCI_PREPARE_XASL_CACHE_PINNED = 0x10,
    CCI_PREPARE_CALL              = 0x40,
}

/// <summary>
/// Command codes start at 1 and go to the protocol unchanged.
/// </summary>
internal enum VeltaNexCollectionCommand
{
    GET_COLLECTION_VALUE   = 1,
    GET_SIZE_OF_COLLECTION = 2,
    DROP_ELEMENT_IN_SET    = 3,
    ADD_ELEMENT_TO_SET     = 4,
    DROP_ELEMENT_IN_SEQUENCE    = 5,
    INSERT_ELEMENT_INTO_SEQUENCE = 6,
    PUT_ELEMENT_ON_SEQUENCE      = 7,
}
