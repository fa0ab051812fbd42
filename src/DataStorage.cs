/*
 * Owns one file connection and hands out two kinds of object: accessors, which each hold the
 * connection's exclusive lock for an access type together with a transaction, and commands bound
 * to the same connection. The public constructor asks the connection to use a separate connection
 * for read-only access.
 */
using System;

namespace QuareFen.LocalStorage
{
    internal class DataStorage : IDisposable
    {
        private readonly FileConnection fileConnection;
        private bool disposedValue;

        internal DataStorage(FileConnection fileConnection)
        {
            this.fileConnection = fileConnection;
        }

        public DataStorage(string fileName)
        {
            fileConnection = new FileConnection(new DataSource(fileName), useSeparateConnectionForReadOnlyAccess: true);
        }

        /// <summary>
        /// Takes the lock before beginning the transaction. If beginning the transaction or
        /// building the accessor throws, the catch disposes the transaction if one was begun,
        /// disposes the lock handle and rethrows, so a failed open releases the acquired lock.
        /// </summary>
        internal DataAccessor Open(AccessType accessType)
        {
            LockHandle lockHandle = default;
            Transaction transaction = null;
            try
            {
                lockHandle = fileConnection.AcquireExclusiveLock(accessType);
                transaction = fileConnection.BeginTransaction(accessType);
                return new DataAccessor(accessType, transaction, lockHandle);
            }
            catch
            {
                transaction?.Dispose();
                lockHandle.Dispose();
                throw;
            }
        }

        internal DataCommand CreateCommand(string sql, int parametersCount, bool prepared)
        {
            return new DataCommand(sql, fileConnection, parametersCount, prepared);
        }

        /// <summary>
        /// Disposes the connection on the first call only; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    fileConnection.Dispose();                    
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {            
            Dispose(disposing: true);         
        }
    }
}
