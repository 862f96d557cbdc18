namespace VeltaNex.Data.VeltaNexClient;

/// <summary>
/// Client-level severity for the connection's trace log.
/// </summary>
public enum VeltaNexLogLevel
{
    /// <summary>
    /// Values are implicit, 0 to 4 in declaration order, rising in severity with None highest.
    /// Inserting a member shifts every later value.
    /// </summary>
    Debug,
    Info,
    Warn,
    Error,
    None,
}

/// <summary>
/// Destination for connection log events.
/// </summary>
public interface IVeltaNexLogger
{
    bool IsEnabled(VeltaNexLogLevel level);
    void Log(VeltaNexLogLevel level, string message);
}

/// <summary>
/// Statement types reported by the broker for a prepared statement.
/// </summary>
public enum VeltaNexStatementType
{
    /// <summary>
    /// These are the broker's codes and must match it exactly. 0 to 44 run without gaps, then the
    /// list jumps to 126 and 127. Every value is explicit, so the order of lines doesn't matter.
    /// </summary>
    VELTANEX_STMT_ALTER_CLASS = 0,
    VELTANEX_STMT_ALTER_SERIAL = 1,
    VELTANEX_STMT_COMMIT_WORK = 2,
    VELTANEX_STMT_REGISTER_DATABASE = 3,
    VELTANEX_STMT_CREATE_CLASS = 4,
    VELTANEX_STMT_CREATE_INDEX = 5,
    VELTANEX_STMT_CREATE_TRIGGER = 6,
    VELTANEX_STMT_CREATE_SERIAL = 7,
    VELTANEX_STMT_DROP_DATABASE = 8,
    VELTANEX_STMT_DROP_CLASS = 9,
    VELTANEX_STMT_DROP_INDEX = 10,
    VELTANEX_STMT_DROP_LABEL = 11,
    VELTANEX_STMT_DROP_TRIGGER = 12,
    VELTANEX_STMT_DROP_SERIAL = 13,
    VELTANEX_STMT_EVALUATE = 14,
    VELTANEX_STMT_RENAME_CLASS = 15,
    VELTANEX_STMT_ROLLBACK_WORK = 16,
    VELTANEX_STMT_GRANT = 17,
    VELTANEX_STMT_REVOKE = 18,
    VELTANEX_STMT_STATISTICS = 19,
    VELTANEX_STMT_INSERT = 20,
    VELTANEX_STMT_SELECT = 21,
    VELTANEX_STMT_UPDATE = 22,
    VELTANEX_STMT_DELETE = 23,
    VELTANEX_STMT_CALL = 24,
    VELTANEX_STMT_GET_ISO_LVL = 25,
    VELTANEX_STMT_GET_TIMEOUT = 26,
    VELTANEX_STMT_GET_OPT_LVL = 27,
    VELTANEX_STMT_SET_OPT_LVL = 28,
    VELTANEX_STMT_SCOPE = 29,
    VELTANEX_STMT_GET_TRIGGER = 30,
    VELTANEX_STMT_SET_TRIGGER = 31,
    VELTANEX_STMT_SAVEPOINT = 32,
    VELTANEX_STMT_PREPARE = 33,
    VELTANEX_STMT_ATTACH = 34,
    VELTANEX_STMT_USE = 35,
    VELTANEX_STMT_REMOVE_TRIGGER = 36,
    VELTANEX_STMT_RENAME_TRIGGER = 37,
    VELTANEX_STMT_ON_LDB = 38,
    VELTANEX_STMT_GET_LDB = 39,
    VELTANEX_STMT_SET_LDB = 40,
    VELTANEX_STMT_GET_STATS = 41,
    VELTANEX_STMT_CREATE_USER = 42,
    VELTANEX_STMT_DROP_USER = 43,
    VELTANEX_STMT_ALTER_USER = 44,

    /// <summary>
    /// Stored-procedure invocation.
    /// </summary>
    VELTANEX_STMT_CALL_SP = 126,

    /// <summary>
    /// Statement type not recognized by the protocol.
    /// </summary>
    VELTANEX_STMT_UNKNOWN = 127,
}

/// <summary>Specifies the transaction isolation level of a connection or command.</summary>
public enum VeltaNexIsolationLevel
{
    /// <summary>
    /// Only 0, 4, 5 and 6 have names, so a broker value outside them casts to an unnamed member.
    /// Several names share each value, so ToString on 4 may return any of its names. A default
    /// isolation of 4 can't be told apart from an explicit read committed.
    /// </summary>
    TRAN_UNKNOWN_ISOLATION = 0,

    /// <summary>Read committed.</summary>
    TRAN_READ_COMMITTED = 4,
    /// <summary>Alias of <see cref="TRAN_READ_COMMITTED"/>; the broker's name for it.</summary>
    TRAN_REP_CLASS_COMMIT_INSTANCE = 4,
    /// <summary>Alias of <see cref="TRAN_READ_COMMITTED"/>.</summary>
    TRAN_CURSOR_STABILITY = 4,

    /// <summary>Repeatable read.</summary>
    TRAN_REPEATABLE_READ = 5,
    /// <summary>Alias of <see cref="TRAN_REPEATABLE_READ"/>.</summary>
    TRAN_REP_READ = 5,
    /// <summary>Alias of <see cref="TRAN_REPEATABLE_READ"/>; the broker's name for it.</summary>
    TRAN_REP_CLASS_REP_INSTANCE = 5,
    /// <summary>Alias of <see cref="TRAN_REPEATABLE_READ"/>.</summary>
    TRAN_DEGREE_2_9999_CONSISTENCY = 5,

    /// <summary>Serializable.</summary>
    TRAN_SERIALIZABLE = 6,
    /// <summary>Alias of <see cref="TRAN_SERIALIZABLE"/>.</summary>
    TRAN_DEGREE_3_CONSISTENCY = 6,
    /// <summary>Alias of <see cref="TRAN_SERIALIZABLE"/>.</summary>
    TRAN_NO_PHANTOM_READ = 6,

    /// <summary>The engine's own default (4).</summary>
    TRAN_DEFAULT_ISOLATION = 4,
    /// <summary>
    /// Same value as <see cref="TRAN_DEFAULT_ISOLATION"/>.
    /// </summary>
    MVCC_TRAN_DEFAULT_ISOLATION = 4,
}

/// <summary>Database parameters settable on a connection.</summary>
public enum VeltaNexDatabaseParameter
{
    /// <summary>Transaction isolation level.</summary>
    CCI_PARAM_ISOLATION_LEVEL         = 1,
    /// <summary>Lock wait time in milliseconds.</summary>
    CCI_PARAM_LOCK_TIMEOUT            = 2,
    /// <summary>Maximum string size returned to the client in bytes.</summary>
    CCI_PARAM_MAX_STRING_LENGTH       = 3,
    /// <summary>Automatic commit for each query execution flag.</summary>
    CCI_PARAM_AUTO_COMMIT             = 4,
    /// <summary>
    /// <c>no_backslash_escapes</c> — whether <c>\</c> is an escape character in string literals.
    /// </summary>
    CCI_PARAM_NO_BACKSLASH_ESCAPES    = 5,
}

/// <summary>Kinds of schema information that can be retrieved.</summary>
public enum VeltaNexSchemaType
{
    /// <summary>Retrieves table information (including view information).</summary>
    CCI_SCH_CLASS                   = 1,
    /// <summary>Retrieves view information.</summary>
    CCI_SCH_VCLASS,
    /// <summary>Retrieves query specification (SELECT statement of view definition).</summary>
    CCI_SCH_QUERY_SPEC,
    /// <summary>Retrieves instance attribute information (existing attributes).</summary>
    CCI_SCH_ATTRIBUTE,
    /// <summary>Retrieves class attribute information (existing attributes).</summary>
    CCI_SCH_CLASS_ATTRIBUTE,
    /// <summary>Retrieves method information.</summary>
    CCI_SCH_METHOD,
    /// <summary>Retrieves class method information.</summary>
    CCI_SCH_CLASS_METHOD,
    /// <summary>Retrieves method files.</summary>
    CCI_SCH_METHOD_FILE,
    /// <summary>Retrieves information about the superclasses of the specified class.</summary>
    CCI_SCH_SUPERCLASS,
    /// <summary>Retrieves information about the subclasses of the specified class.</summary>
    CCI_SCH_SUBCLASS,
    /// <summary>Retrieves constraint information.</summary>
    CCI_SCH_CONSTRAINT,
    /// <summary>Retrieves trigger information.</summary>
    CCI_SCH_TRIGGER,
    /// <summary>Retrieves table privileges of the users.</summary>
    CCI_SCH_CLASS_PRIVILEGE,
    /// <summary>Retrieves attribute privileges of the users.</summary>
    CCI_SCH_ATTR_PRIVILEGE,
    /// <summary>Retrieves information about directly inherited superclasses of the specified class.</summary>
    CCI_SCH_DIRECT_SUPER_CLASS,
    /// <summary>Retrieves primary key information of the specified table.</summary>
    CCI_SCH_PRIMARY_KEY,
    /// <summary>Retrieves information about the key column of other table referenced by foreign key FK of the specified table.</summary>
    CCI_SCH_IMPORTED_KEYS,
    /// <summary>Retrieves information about the foreign key FK of other table referenced by the key column of the specified table.</summary>
    CCI_SCH_EXPORTED_KEYS,
    /// <summary>Retrieves information about the foreign key FK of the child table referenced by the key column of the parent table and the key column of foreign key FK referenced by the key column of the parent table.</summary>
    CCI_SCH_CROSS_REFERENCE,
    /// <summary>Retrieves attribute including shared attributes</summary>
    CCI_SCH_ATTR_WITH_SYNONYM
}

/// <summary>Supports the search pattern on schema information (GetSchema) calls.
/// Multiple search patterns can be specified on both table name and column name by OR bit operation.</summary>
[Flags()]
public enum VeltaNexSchemaPatternMatch
{
    /// <summary>The search pattern is disabled.</summary>
    None = 0,
    /// <summary>Searches the table name with a search pattern.</summary>
    ClassNamePattern = 1,
    /// <summary>Searches the column name with a search pattern.</summary>
    AttributeNamePattern = 2
}
