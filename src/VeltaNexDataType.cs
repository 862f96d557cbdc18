/*
 * Wire type codes exchanged with the server; values follow implicit numbering from
 * CCI_U_TYPE_NULL, so CHAR is 1 and each later member is one more, as the trailing comments
 * record.
 */
namespace VeltaNex.Data.VeltaNexClient;

/// <summary>
/// Data type codes used in the CAS wire protocol (CCI U_TYPE). These are protocol constants, not
/// the SQL types.
/// </summary>
public enum VeltaNexDataType
{
    /// <summary>
    /// FIRST, UNKNOWN and NULL all share 0, so InferDataType's fallback can't be told apart from an
    /// unknown or null code.
    /// </summary>
    CCI_U_TYPE_FIRST = 0,

    CCI_U_TYPE_UNKNOWN = 0,
    CCI_U_TYPE_NULL = 0,
    /// <summary>
    /// Inserting or reordering any member here shifts every later code.
    /// </summary>
    CCI_U_TYPE_CHAR,       //  1
    CCI_U_TYPE_STRING,     //  2
    CCI_U_TYPE_NCHAR,      //  3
    CCI_U_TYPE_VARNCHAR,   //  4
    CCI_U_TYPE_BIT,        //  5
    CCI_U_TYPE_VARBIT,     //  6
    CCI_U_TYPE_NUMERIC,    //  7
    CCI_U_TYPE_INT,        //  8
    CCI_U_TYPE_SHORT,      //  9
    CCI_U_TYPE_MONETARY,   // 10
    CCI_U_TYPE_FLOAT,      // 11
    CCI_U_TYPE_DOUBLE,     // 12
    CCI_U_TYPE_DATE,       // 13
    CCI_U_TYPE_TIME,       // 14
    CCI_U_TYPE_TIMESTAMP,  // 15
    CCI_U_TYPE_SET,        // 16
    CCI_U_TYPE_MULTISET,   // 17
    CCI_U_TYPE_SEQUENCE,   // 18
    CCI_U_TYPE_OBJECT,     // 19
    CCI_U_TYPE_RESULTSET,  // 20
    CCI_U_TYPE_BIGINT,     // 21
    CCI_U_TYPE_DATETIME,   // 22
    CCI_U_TYPE_BLOB,       // 23
    CCI_U_TYPE_CLOB,       // 24
    CCI_U_TYPE_ENUM,       // 25
    CCI_U_TYPE_USHORT,     // 26
    CCI_U_TYPE_UINT,       // 27
    CCI_U_TYPE_UBIGINT,    // 28
    CCI_U_TYPE_TIMESTAMPTZ,  // 29 — see VeltaNexDateTimeTz
    CCI_U_TYPE_TIMESTAMPLTZ, // 30
    CCI_U_TYPE_DATETIMETZ,   // 31 — see VeltaNexDateTimeTz
    CCI_U_TYPE_DATETIMELTZ,  // 32
    CCI_U_TYPE_TIMETZ,       // 33
    CCI_U_TYPE_JSON,         // 34
    CCI_U_TYPE_GRAPH_OBJECT, // 35
    /// <summary>
    /// LAST is pinned explicitly to the same value as GRAPH_OBJECT, the highest member.
    /// </summary>
    CCI_U_TYPE_LAST = 35,
}
