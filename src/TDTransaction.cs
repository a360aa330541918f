/*
 * Wraps an open ADO.NET transaction together with its connection, so that ending the transaction
 * also closes and disposes the connection. Commit and Rollback end the transaction at most once
 * and then release the connection. Dispose rolls back a transaction that is still active and
 * releases the connection only if that has not happened yet.
 */
using System;
using System.Data;

namespace RaldaNo.EvtaRia.MSSQL {
    public class TDTransaction : Core.ITDTransaction {
        private readonly IDbConnection m_Connection;
        private bool m_IsTransactionActive;
        /// <summary>
        /// Starts true, but the constructor sets it false. It becomes true again once the
        /// connection has been closed and disposed.
        /// </summary>
        private bool m_IsDisposed = true;

        public IDbTransaction Transaction { get; private set; }
        public IDbConnection Connection { get { return this.m_Connection; } }
        public IsolationLevel IsolationLevel { get { return this.Transaction.IsolationLevel; } }

        public TDTransaction(IDbTransaction transaction) {
            if (transaction == null) throw new ArgumentException("Original transaction could not be null");
            this.Transaction = transaction;
            this.m_Connection = transaction.Connection;
            this.m_IsTransactionActive = true;
            this.m_IsDisposed = false;
        }

        public void Commit() {
            // The flag is cleared in finally, so a Commit that throws is not attempted again by a
            // later call. A repeated call skips the transaction but closes the connection again.
            if (this.m_IsTransactionActive) { try { this.Transaction.Commit(); } finally { this.m_IsTransactionActive = false; } }
            this.Connection.Close();
            this.Connection.Dispose();
            this.m_IsDisposed = true;
        }
        public void Rollback() {
            if (this.m_IsTransactionActive) { try { this.Transaction.Rollback(); } finally { this.m_IsTransactionActive = false; } }
            this.Connection.Close();
            this.Connection.Dispose();
            this.m_IsDisposed = true;
        }
        public void Dispose() {
            try {
                if (this.m_IsTransactionActive) { try { this.Transaction.Rollback(); } finally { this.m_IsTransactionActive = false; } }
            } finally {
                if (!this.m_IsDisposed) {
                    this.Connection.Close();
                    this.Connection.Dispose();
                    this.m_IsDisposed = true;
                }
            }
        }
    }
}
