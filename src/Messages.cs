/*
 * Maps each message id to a fixed English text, held in one static dictionary that is built when
 * the class is first used. Get is the lookup that callers such as Bind and the transaction checks
 * use when they raise exceptions. When the table has no entry for an id, Get returns the id's enum
 * name, so the message is never null. AllDefined checks every MsgId value against the table, which
 * exposes a missing entry before it surfaces as a bare name in an error.
 */
using System;
using System.Collections.Generic;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// English message texts of the driver, keyed by message id.
    /// </summary>
    internal static class Messages
    {
        /// <summary>
        /// The collection initializer calls Add for each pair, so an id listed twice would make the
        /// type initializer throw and every later use of Messages fail; each id must appear once.
        /// Texts carry no trailing period and some end mid-sentence, such as the two
        /// NotAllowedToChange entries ending in 'is'. The ParameterNameMustStartWith text describes
        /// the '?' and '@' prefixes that SqlParameterParser recognizes.
        /// </summary>
        private static readonly Dictionary<MsgId, string> table = new Dictionary<MsgId, string>
        {
            { MsgId.ArgumentMustBeVeltaNexParameter, "Argument must be of type VeltaNexParameter" },
            { MsgId.BufferIndexMustBeValidIndexInBuffer, "Buffer index must be a valid index in buffer" },
            { MsgId.BufferNotLargeEnoughToHoldRequestedData, "Buffer is not large enough to hold the requested data" },
            { MsgId.CantChangeDatabase, "Changing database is not supported in VeltaNex. Please open a new connection instead" },
            { MsgId.ConnectionAlreadyOpen, "Connection is already open" },
            { MsgId.ConnectionMustBeValidAndOpenToCommit, "Connection must be valid and open to commit transaction" },
            { MsgId.ConnectionMustBeValidAndOpenToRollBack, "Connection must be valid and open to rollback transaction" },
            { MsgId.ConnectionStringIsNULL, "Connection string is null" },
            { MsgId.ConnectFailed, "Connect failed" },
            { MsgId.VeltaNexDataTypeCantBeMappedToDbType, "VeltaNex data type can't be mapped to a Db type" },
            { MsgId.DataOffsetMustBeValidPositionInField, "Data offset must be a valid position in the field" },
            { MsgId.DataReaderIsAlreadyOpen, "The DataReader is already open" },
            { MsgId.DBNameIsEmpty, "The database name can't be empty" },
            { MsgId.DbTypeCantBeMappedToVeltaNexDataType, "DbType can't be mapped to a VeltaNex data type" },
            { MsgId.DontKnowHowToWriteParameter, "Don't know how to write the parameter" },
            { MsgId.ErrorReadingLOBContent, "Error reading LOB content" },
            { MsgId.ErrorWritingLOBContent, "Error writing LOB content" },
            { MsgId.GetBytesCanBeCalledOnlyOnBinaryColumns, "GetBytes() can be called only on binary (BLOB, CLOB, BIT, VARBIT) columns" },
            { MsgId.IncorrectNumberOfFilters, "Incorrect number of filters were specified" },
            { MsgId.InvalidAttemptToReadDataWhenReaderNotOpen, "Invalid attempt to read data when reader is not open" },
            { MsgId.InvalidBufferPosition, "Invalid buffer position" },
            { MsgId.InvalidConnectionParameter, "Invalid connection parameter" },
            { MsgId.InvalidConnectionPort, "Invalid connection port" },
            { MsgId.InvalidConnectionString, "Invalid connection string" },
            { MsgId.InvalidLOBPosition, "Invalid LOB Position" },
            { MsgId.InvalidPropertyName, "Invalid property name" },
            { MsgId.InvalidQueryType, "Invalid query type" },
            { MsgId.InvalidTimeoutValue, "Invalid timeout value" },
            { MsgId.NoFiltersSpecified, "No filters were specified" },
            { MsgId.NotAllowedToChangeConnectionStringWhenStateIs, "Not allowed to change the 'ConnectionString' property while the connection state is" },
            { MsgId.NotAllowedToChangeConnectionTimeoutWhenStateIs, "Not allowed to change the 'ConnectionTimeout' property while the connection state is" },
            { MsgId.NotAllParametersAreBound, "Not all parameters are bound" },
            { MsgId.NotAValidLOBType, "Not a valid LOB type" },
            { MsgId.NotImplemented, "Not implemented" },
            { MsgId.NotSupported, "Not supported" },
            { MsgId.NotSupportedInVeltaNex, "Not supported in VeltaNex" },
            { MsgId.OnlyVeltaNexParameterObjectsAreValid, "Only VeltaNexParameter objects are valid" },
            { MsgId.ParameterAlreadyAdded, "Parameter already added to the collection" },
            { MsgId.ParameterNameMustStartWith, "Parameter name must be an identifier, optionally prefixed with '?' or '@'" },
            { MsgId.ParameterNotFound, "Parameter not found in the collection" },
            { MsgId.ParameterNotFoundMissingPrefix, "Parameter not found in collection. You should add '?' to the parameter name before searching" },
            { MsgId.ParametersMustBeNamed, "Parameters must be named" },
            { MsgId.PasswordIsEmpty, "The Password can't be empty" },
            { MsgId.ResultsetIsClosed, "Resultset is closed" },
            { MsgId.ServerIsEmpty, "The Server can't be empty" },
            { MsgId.TheConnectionIsNotOpen, "The connection is not open" },
            { MsgId.TheConnectionPropertyHasNotBeenSet, "The connection property has not been set" },
            { MsgId.TransactionAlreadyCommittedOrNotPending, "Transaction has already been committed or is not pending" },
            { MsgId.UnknownIsolationLevelNotSupported, "Unknown isolation level is not supported" },
            { MsgId.UserIsEmpty, "The User can't be empty" },
            { MsgId.CollectionNameIsNull, "The collectionName is specified as null" },
            { MsgId.NoCurrentRow, "Invalid attempt to read when no data is present" },
            { MsgId.ConnectionIsBusy, "The connection is busy with another open DataReader" },
            { MsgId.InvalidSavepointName, "The savepoint name can't be empty" },
            { MsgId.CommandTextIsEmpty, "The CommandText property has not been initialized" },
        };

        public static string Get(MsgId id)
        {
            // The dictionary is never written after initialization, so calls here only read it. An
            // id missing from the table, say a newly added enum member Foo, comes back as "Foo"
            // rather than null.
            return table.TryGetValue(id, out string text) ? text : id.ToString();
        }

        internal static bool AllDefined()
        {
            // Enum.GetValues lists every defined member, so an enum value added without a table
            // entry makes this return false. The loop stops at the first gap, and an enum with no
            // members yields true.
            foreach (MsgId id in Enum.GetValues(typeof(MsgId)))
            {
                if (!table.ContainsKey(id))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
