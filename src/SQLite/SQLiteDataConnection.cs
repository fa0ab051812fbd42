using System;
using System.Data;
using System.Data.SQLite;
using System.Threading;

namespace QuareFen.LocalStorage.SQLite
{
    /// <summary>
    /// One provider connection with a lock object of its own. A ReadOnly connection begins
    /// deferred transactions, so a read never takes the write lock that a writer in another
    /// process waits for; a ReadWrite connection takes it at once.
    /// </summary>
    internal sealed class SQLiteDataConnection : IDisposable
    {
        private readonly SQLiteConnection connection;
        private readonly AccessType accessType;
        private readonly object lockObject = new object();

        public SQLiteDataConnection(DataSource dataSource, AccessType accessType)
        {
            SQLiteConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder { DataSource = dataSource.FileName };
            connection = new SQLiteConnection(connectionString.ConnectionString);
            this.accessType = accessType;
        }

        public void Open()
        {
            connection.Open();
        }

        public LockHandle AcquireLock()
        {
            return new LockHandle(lockObject);
        }

        /// <summary>
        /// Whether the calling thread holds this connection's lock.
        /// </summary>
        public bool IsExclusiveLockHeld()
        {
            return Monitor.IsEntered(lockObject);
        }

        public SQLiteDataCommand CreateCommand(string sql, int numParameters, bool prepared)
        {
            return new SQLiteDataCommand(connection, sql, numParameters, prepared);
        }

        public Transaction BeginTransaction()
        {
            // The provider begins ReadCommitted deferred and Serializable immediate.
            IsolationLevel isolationLevel = accessType == AccessType.ReadOnly ? IsolationLevel.ReadCommitted : IsolationLevel.Serializable;
            return new Transaction(connection.BeginTransaction(isolationLevel));
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
