/*
 * Represents a connection's transaction as an ADO.NET DbTransaction and delegates commit, rollback
 * and savepoints to the connection. Commit and Rollback clear the open flag only after the
 * connection call returns, so a server failure leaves the transaction pending and retryable.
 * MarkCompleted closes it without any server call. Disposing a still-open transaction on an open
 * connection rolls it back and swallows VeltaNexException.
 */
using System;
using System.Data;
using System.Data.Common;

namespace VeltaNex.Data.VeltaNexClient
{
    public sealed class VeltaNexTransaction : DbTransaction
    {
        private readonly VeltaNexConnection conn;
        private readonly VeltaNexIsolationLevel requestedLevel;
        private bool open;

        internal VeltaNexTransaction(VeltaNexConnection conn, VeltaNexIsolationLevel isolationLevel, bool previousAutoCommit)
        {
            this.conn = conn;
            this.requestedLevel = isolationLevel;
            PreviousAutoCommit = previousAutoCommit;
            open = true;
        }

        /// <summary>Auto-commit mode the connection had before this transaction.</summary>
        internal bool PreviousAutoCommit { get; }

        /// <summary>Isolation level the connection had before this transaction.</summary>
        internal VeltaNexIsolationLevel PreviousIsolationLevel { get; set; }

        /// <summary>
        /// Returns null once the transaction is no longer open, although conn itself is kept for
        /// the checks below.
        /// </summary>
        public VeltaNexConnection Connection => open ? conn : null;

        protected override DbConnection DbConnection => Connection;

        public bool IsOpen => open;

        public VeltaNexIsolationLevel VeltaNexIsolationLevel
        {
            get
            {
                // A requested level equal to the enum's default value counts as none requested,
                // and the level is then read from the connection, or reported as unknown when the
                // connection is not open.
                if (requestedLevel != default(VeltaNexIsolationLevel))
                {
                    return requestedLevel;
                }
                if (conn.State != ConnectionState.Open)
                {
                    return VeltaNexIsolationLevel.TRAN_UNKNOWN_ISOLATION;
                }
                return conn.GetIsolationLevel();
            }
        }

        public override IsolationLevel IsolationLevel => ToSystemIsolationLevel(VeltaNexIsolationLevel);

        /// <summary>
        /// Values other than the three listed, including TRAN_UNKNOWN_ISOLATION, map to
        /// IsolationLevel.Unspecified.
        /// </summary>
        public static IsolationLevel ToSystemIsolationLevel(VeltaNexIsolationLevel level)
        {
            return level switch
            {
                VeltaNexIsolationLevel.TRAN_READ_COMMITTED => IsolationLevel.ReadCommitted,
                VeltaNexIsolationLevel.TRAN_REPEATABLE_READ => IsolationLevel.RepeatableRead,
                VeltaNexIsolationLevel.TRAN_SERIALIZABLE => IsolationLevel.Serializable,
                _ => IsolationLevel.Unspecified,
            };
        }

        /// <exception cref="VeltaNexException">If the server fails to commit.</exception>
        public override void Commit()
        {
            EnsurePending(MsgId.ConnectionMustBeValidAndOpenToCommit);
            conn.EndTransaction(commit: true);
            open = false;
        }

        /// <exception cref="VeltaNexException">If the server fails to rollback.</exception>
        public override void Rollback()
        {
            EnsurePending(MsgId.ConnectionMustBeValidAndOpenToRollBack);
            conn.EndTransaction(commit: false);
            open = false;
        }

        public override void Save(string savepointName)
        {
            // Savepoint calls leave open unchanged, so the transaction stays pending afterwards;
            // they reuse the commit and rollback precondition messages.
            EnsurePending(MsgId.ConnectionMustBeValidAndOpenToCommit);
            conn.SetSavepoint(savepointName);
        }

        public override void Rollback(string savepointName)
        {
            EnsurePending(MsgId.ConnectionMustBeValidAndOpenToRollBack);
            conn.RollbackToSavepoint(savepointName);
        }

        public override bool SupportsSavepoints => true;

        private void EnsurePending(MsgId whenClosed)
        {
            // The connection check runs first, so on a closed connection even a finished
            // transaction reports the connection message.
            if (conn == null || conn.State != ConnectionState.Open)
            {
                throw new InvalidOperationException(Messages.Get(whenClosed));
            }
            if (!open)
            {
                throw new InvalidOperationException(Messages.Get(MsgId.TransactionAlreadyCommittedOrNotPending));
            }
        }

        internal void MarkCompleted()
        {
            open = false;
        }

        protected override void Dispose(bool disposing)
        {
            // These conditions mirror EnsurePending, so the Rollback below does not raise
            // InvalidOperationException here; a server failure is swallowed so that Dispose does
            // not throw.
            if (disposing && open && conn != null && conn.State == ConnectionState.Open)
            {
                try
                {
                    Rollback();
                }
                catch (VeltaNexException)
                {
                }
            }
            base.Dispose(disposing);
        }
    }
}
