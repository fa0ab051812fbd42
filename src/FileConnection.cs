/*
 * Owns the SQLite connections for one database file: a read-write connection and, when asked for,
 * a separate read-only one, kept in an array indexed by AccessType. The constructor only creates
 * them and hands OpenConnections to the thread pool. That method opens the read-write connection
 * and, while holding its lock, migrates the schema under a named mutex; it then opens the
 * read-only connection. Lock, command and transaction requests, apart from IsExclusiveLockHeld,
 * check disposal, block on the initialization event and rethrow any opening failure wrapped in
 * InvalidOperationException. Dispose checkpoints the write-ahead log into the main file before
 * closing.
 */
using QuareFen.Extensions;
using QuareFen.LocalStorage.SQLite;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// One SQLite connection for both read-only and read-write access
    /// </summary>
    internal sealed class FileConnection : IDisposable
    {
        /// <summary>
        /// Set once in the constructor; decides whether OpenConnections opens a second connection.
        /// </summary>
        private readonly bool useSeparateConnectionForReadOnlyAccess;

        public DataSource DataSource { get; }

        /// <summary>
        /// Indices come from casting AccessType, so with a shared connection both slots reference
        /// the same object.
        /// </summary>
        private readonly SQLiteDataConnection[] sqliteWriteConnections = new SQLiteDataConnection[2];

        /// <summary>
        /// Starts unset and is set in OpenConnections' finally block, so waiters are released on
        /// success, failure or disposal alike.
        /// </summary>
        private ManualResetEventSlim initializationCompletedEvent = new ManualResetEventSlim(initialState: false);
        /// <summary>
        /// Serializes OpenConnections so a direct call and the thread-pool call cannot open or
        /// migrate twice.
        /// </summary>
        private object initializationLock = new();

        /// <summary>
        /// volatile so a Dispose on one thread is seen by CheckDisposed on another without a lock.
        /// </summary>
        private volatile bool isDisposed;

        /// <summary>
        /// What made opening or migrating fail. Entry points throw it after the wait, so no caller
        /// goes on with an unopened or unmigrated connection.
        /// </summary>
        private Exception? initializationException;

        public FileConnection(
            DataSource dataSource,
            bool useSeparateConnectionForReadOnlyAccess)
        {
            sqliteWriteConnections[(int)AccessType.ReadWrite] = CreateConnection(dataSource, AccessType.ReadWrite);

            // DisposeReadOnlyConnection relies on this reference equality to avoid disposing a
            // shared connection twice.
            sqliteWriteConnections[(int)AccessType.ReadOnly] = useSeparateConnectionForReadOnlyAccess ?
                CreateConnection(dataSource, AccessType.ReadOnly) :
                sqliteWriteConnections[(int)AccessType.ReadWrite];

            DataSource = dataSource;
            this.useSeparateConnectionForReadOnlyAccess = useSeparateConnectionForReadOnlyAccess;

            // since we are opening the connections, we
            // might as well do it on another thread
            // so that users aren't bothered
            Task.Run(OpenConnections).Forget(ErrorHandler.DoNothing);
        }

        private static SQLiteDataConnection CreateConnection(DataSource dataSource, AccessType accessType)
            => new(dataSource, accessType);

        /// <summary>
        /// Double-checked: the first IsSet test skips the lock once initialization is done, and the
        /// second, inside the lock, stops a caller that waited on the lock from repeating the work.
        /// </summary>
        internal void OpenConnections()
        {
            if (initializationCompletedEvent.IsSet)
            {
                return;
            }
            lock (initializationLock)
            {
                if (initializationCompletedEvent.IsSet)
                {
                    return;
                }
                try
                {
                    var rootSqliteConnection = sqliteWriteConnections[(int)AccessType.ReadWrite];
                    rootSqliteConnection.Open();

                    // keep the read-write connection always locked
                    // just to make sure no one else can access the
                    // connection
                    using (var hLock = rootSqliteConnection.AcquireLock())
                    {
                        // A user_version below 1 takes the mutex path; otherwise migration is
                        // skipped without touching the mutex.
                        var currentUserVersion = GetUserVersion(rootSqliteConnection);
                        if (currentUserVersion < 1)
                        {
                            // To solve problems with simultaneous sqlite connections,
                            // particularly writing the PRAGMA user_version, we use a Windows
                            // mutex. This will help us store in the database only the latest
                            // user_version value.
                            var userVersionMutexName = $"Local\\schema-migration{Path.GetFileName(DataSource.FileName)}";
                            using var userVersionMutex = new Mutex(
                                initiallyOwned: false,
                                userVersionMutexName);
                            try
                            {
                                try
                                {
                                    // Blocks until no other thread or process in the session holds
                                    // the mutex.
                                    userVersionMutex.WaitOne();
                                }
                                catch (AbandonedMutexException)
                                {
                                    // the mutex is owned by this thread anyway
                                }
                                // we get the current user vystem between the mutex for cases when
                                // 2 database objects are created by different threads and both of
                                // them notice that the database is at a lower version than the latest version
                                currentUserVersion = GetUserVersion(rootSqliteConnection);
                                if (currentUserVersion < 1)
                                {
                                    // Each returned script runs in order on the read-write
                                    // connection; a failing script throws to the outer catch,
                                    // which records it.
                                    var allMigrations = SchemaMigration
                                        .GetMigrationForMigrationToLatestVersion(currentUserVersion);
                                    foreach (var migration in allMigrations)
                                    {
                                        ExecuteMigrationScript(rootSqliteConnection, migration.SqlScript);
                                    }
                                }
                            }
                            finally
                            {
                                // Released in finally so a failing migration does not leave other
                                // processes blocked on the mutex.
                                userVersionMutex.ReleaseMutex();
                            }
                        }
                    }
                    // Opened only after migration and the read-write lock are done, so the
                    // read-only connection sees the migrated schema.
                    if (useSeparateConnectionForReadOnlyAccess)
                    {
                        sqliteWriteConnections[(int)AccessType.ReadOnly].Open();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // can happen if the file connection is disposed
                    // just after the object is created in the constructor
                    // ignore
                }
                catch (Exception exception)
                {
                    // Kept rather than thrown, because no caller waits on this thread;
                    // EnsureInitializationIsCompleted rethrows it to each caller.
                    initializationException = exception;
                }
                finally
                {
                    // Set in finally so callers blocked in EnsureInitializationIsCompleted are
                    // released even when opening fails.
                    initializationCompletedEvent.Set();
                }
            }
        }

        private static long GetUserVersion(SQLiteDataConnection sqliteConnection)
        {
            using var userVersionCommand =
                sqliteConnection.CreateCommand("PRAGMA user_version;", 0, false);
            return (int)(long)userVersionCommand.ExecuteScalar()!;
        }

        private static void ExecuteMigrationScript(
            SQLiteDataConnection sqliteConnection,
            string migrationScript)
        {
            using var migrationCommand = sqliteConnection
                .CreateCommand(migrationScript, 0, false);
            migrationCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Waits for initialization before locking, so no caller can lock a connection that is
        /// still being opened or migrated.
        /// </summary>
        internal LockHandle AcquireExclusiveLock(AccessType accessType)
        {
            CheckDisposed();
            EnsureInitializationIsCompleted();
            var dataConnection = GetDataConnection(accessType);
            return dataConnection.AcquireLock();
        }

        /// <summary>
        /// Reads the connection directly, without the disposal check or the wait for initialization
        /// that the other entry points do.
        /// </summary>
        internal bool IsExclusiveLockHeld(AccessType accessType)
        {
            var dataConnection = sqliteWriteConnections[(int)accessType];
            return dataConnection.IsExclusiveLockHeld();
        }

        internal SQLiteDataCommand CreateCommand(
            AccessType accessType,
            string sql,
            int numParameters,
            bool prepared)
        {
            CheckDisposed();
            EnsureInitializationIsCompleted();
            var dataConnection = GetDataConnection(accessType);
            return dataConnection.CreateCommand(sql, numParameters, prepared);
        }

        internal Transaction BeginTransaction(AccessType accessType)
        {
            CheckDisposed();
            EnsureInitializationIsCompleted();
            var dataConnection = GetDataConnection(accessType);
            return dataConnection.BeginTransaction();
        }

        private SQLiteDataConnection GetDataConnection(AccessType accessType)
            => sqliteWriteConnections[(int)accessType];

        private void CheckDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// After an ObjectDisposedException during opening no exception is stored, so this returns
        /// without throwing.
        /// </summary>
        private void EnsureInitializationIsCompleted()
        {
            initializationCompletedEvent.Wait();
            if (initializationException != null)
            {
                throw new InvalidOperationException("The database file could not be opened or migrated.", initializationException);
            }
        }

        private void MergeAllTransactionsToOriginalDatabase()
        {
            using var writeAheadlogCheckpointCommand =
                GetDataConnection(AccessType.ReadWrite).CreateCommand("PRAGMA wal_checkpoint(FULL);", 0, false);
            writeAheadlogCheckpointCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Disposes only when the read-only slot holds its own connection.
        /// </summary>
        private void DisposeReadOnlyConnection()
        {
            if (sqliteWriteConnections[(int)AccessType.ReadOnly] != sqliteWriteConnections[(int)AccessType.ReadWrite])
            {
                sqliteWriteConnections[(int)AccessType.ReadOnly].Dispose();
            }
        }

        private void DisposeReadWriteConnection()
        {
            GetDataConnection(AccessType.ReadWrite).Dispose();
        }

        #region IDisposable

        // Guard against disposed instance
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            // Holding the read-write lock makes disposal wait for the current lock holder; it also
            // waits for initialization and throws if opening failed.
            using (AcquireExclusiveLock(AccessType.ReadWrite))
            {
                // The read-only connection closes first, then the checkpoint runs on the
                // still-open read-write connection before that one is disposed; isDisposed is set
                // only after all three steps.
                DisposeReadOnlyConnection();
                MergeAllTransactionsToOriginalDatabase();
                DisposeReadWriteConnection();
                isDisposed = true;
            }
            // Disposed outside the lock; later entry points throw from CheckDisposed before
            // touching the event.
            initializationCompletedEvent.Dispose();
        }

        #endregion
    }
}
