/*
 * Adapts the generic ADO.NET data adapter to VeltaNex. The four command properties are typed views
 * over the base class's commands, and the row events are raised with VeltaNex argument types.
 * DbDataAdapter drives Fill and Update: it calls the Create…Event overrides to build event data
 * and the On… overrides to raise the events.
 */
using System.Data;
using System.Data.Common;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>Fills a DataSet from VeltaNex and writes its changes back.</summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public sealed class VeltaNexDataAdapter : DbDataAdapter
    {
        public VeltaNexDataAdapter(VeltaNexCommand selectCommand)
        {
            // The command is stored as given. Its connection and text stay exactly as the caller
            // set them.
            SelectCommand = selectCommand;
        }

        public VeltaNexDataAdapter(string selectCommandText, VeltaNexConnection connection)
            : this(new VeltaNexCommand(selectCommandText, connection)) { }

        public event VeltaNexRowUpdatingEventHandler RowUpdating;

        public event VeltaNexRowUpdatedEventHandler RowUpdated;

        public new VeltaNexCommand SelectCommand
        {
            // These properties keep no store of their own, so a command set through the base class
            // appears here too.
            get => (VeltaNexCommand)base.SelectCommand;
            set => base.SelectCommand = value;
        }

        public new VeltaNexCommand InsertCommand
        {
            get => (VeltaNexCommand)base.InsertCommand;
            set => base.InsertCommand = value;
        }

        public new VeltaNexCommand UpdateCommand
        {
            get => (VeltaNexCommand)base.UpdateCommand;
            set => base.UpdateCommand = value;
        }

        public new VeltaNexCommand DeleteCommand
        {
            get => (VeltaNexCommand)base.DeleteCommand;
            set => base.DeleteCommand = value;
        }

        protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command,
            StatementType statementType, DataTableMapping tableMapping)
        {
            // Always builds the VeltaNex type, which the cast in OnRowUpdated relies on.
            return new VeltaNexRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
        }

        protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command,
            StatementType statementType, DataTableMapping tableMapping)
        {
            // Always builds the VeltaNex type, which the cast in OnRowUpdating relies on.
            return new VeltaNexRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
        }

        protected override void OnRowUpdating(RowUpdatingEventArgs value)
        {
            // With no handlers attached, nothing runs.
            RowUpdating?.Invoke(this, (VeltaNexRowUpdatingEventArgs)value);
        }

        protected override void OnRowUpdated(RowUpdatedEventArgs value)
        {
            // With no handlers attached, nothing runs.
            RowUpdated?.Invoke(this, (VeltaNexRowUpdatedEventArgs)value);
        }
    }

    /// <summary>The event data of <see cref="VeltaNexDataAdapter.RowUpdating"/>.</summary>
    public sealed class VeltaNexRowUpdatingEventArgs : RowUpdatingEventArgs
    {
        /// <summary>
        /// Adds no data to the base class. It only gives RowUpdating handlers a VeltaNex-typed
        /// argument.
        /// </summary>
        public VeltaNexRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType,
            DataTableMapping tableMapping) : base(row, command, statementType, tableMapping) { }
    }

    /// <summary>The event data of <see cref="VeltaNexDataAdapter.RowUpdated"/>.</summary>
    public sealed class VeltaNexRowUpdatedEventArgs : RowUpdatedEventArgs
    {
        /// <summary>
        /// Adds no data to the base class. It only gives RowUpdated handlers a VeltaNex-typed
        /// argument.
        /// </summary>
        public VeltaNexRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType,
            DataTableMapping tableMapping) : base(row, command, statementType, tableMapping) { }
    }
}
