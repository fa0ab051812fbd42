/*
 * Pairs an access type, a transaction and the lock handle taken for it, letting holders commit or
 * roll back. Disposal disposes the transaction first and then the lock handle, so the lock
 * outlasts the transaction.
 */
using System;

namespace QuareFen.LocalStorage
{
    public sealed class DataAccessor : IDisposable
    {
        private readonly LockHandle lockHandle;

        internal DataAccessor(
            AccessType accessType,
            Transaction transaction,
            LockHandle lockHandle)
        {
            AccessType = accessType;
            Transaction = transaction;
            this.lockHandle = lockHandle;
        }

        internal AccessType AccessType { get; }

        internal Transaction Transaction { get; }

        public void CommitChanges()
        {
            Transaction.Commit();
        }

        public void RollbackChanges()
        {
            Transaction.Rollback();
        }

        public void Dispose()
        {
            Transaction.Dispose();
            lockHandle.Dispose();
        }
    }
}
