using System;
using System.Data.SQLite;

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// Wraps the provider's transaction, which commands are bound to while a session runs them.
    /// </summary>
    internal sealed class Transaction : IDisposable
    {
        internal Transaction(SQLiteTransaction providerTransaction)
        {
            ProviderTransaction = providerTransaction;
        }

        internal SQLiteTransaction ProviderTransaction { get; }

        public void Commit()
        {
            ProviderTransaction.Commit();
        }

        public void Rollback()
        {
            ProviderTransaction.Rollback();
        }

        public void Dispose()
        {
            ProviderTransaction.Dispose();
        }
    }
}
