/*
 * Process-wide registry that hands out one FileConnection per file name string, created lazily
 * with a separate read-only connection and kept until DisposeInstance. Both operations lock the
 * dictionary, so lookups and shutdown do not interleave; after DisposeInstance, GetConnection
 * throws ObjectDisposedException.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    public sealed class FileConnectionPool
    {
        private bool isDisposed;

        /// <summary>
        /// The static constructor makes Instance the single pool; the private constructor keeps
        /// other code from creating more.
        /// </summary>
        static FileConnectionPool()
        {
            Instance = new FileConnectionPool();
        }
        private FileConnectionPool() { }

        public static FileConnectionPool Instance { get; }

        /// <summary>
        /// Keyed by the exact fileName string, so two spellings of one path get separate
        /// connections.
        /// </summary>
        private Dictionary<string, FileConnection> connectionPool = new();

        /// <summary>
        /// Gets the file connection for the specified file.
        /// </summary>
        /// <param name="fileName">Path to the database file used as storage</param>
        /// <returns>A connection ready for use</returns>
        internal FileConnection GetConnection(string fileName)
        {
            lock (connectionPool)
            {
                CheckDisposed();

                FileConnection? fileConnection = null;
                if (!connectionPool.TryGetValue(fileName, out fileConnection))
                {
                    // The new connection starts opening its file on the thread pool right away;
                    // callers block only when they first use it.
                    fileConnection = new FileConnection(
                        new DataSource(fileName),
                        useSeparateConnectionForReadOnlyAccess: true);
                    connectionPool.Add(fileName, fileConnection);
                }
                return fileConnection!;
            }
        }

        /// <summary>
        /// Disposes every pooled connection, clears the pool and marks it disposed.
        /// </summary>
        public static void DisposeInstance()
        {
            lock (Instance.connectionPool)
            {
                foreach (var connection in Instance.connectionPool.Values)
                {
                    connection.Dispose();
                }
                Instance.connectionPool.Clear();
                Instance.isDisposed = true;
            }
        }

        public void CheckDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
