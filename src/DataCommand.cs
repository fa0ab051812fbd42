/*
 * Wraps one SQL statement and, on the shared file connection, lazily creates one underlying SQLite
 * command per access type, reusing it across calls. Each execute method binds the caller's
 * transaction and positional parameters, runs the command, then detaches the transaction and nulls
 * the parameters, so the cached command carries nothing into the next call. For readers this
 * cleanup waits until the returned reader is disposed. Disposal marks the object unusable and
 * disposes each created command under that access type's exclusive lock.
 */
using QuareFen.LocalStorage.SQLite;

using System;
using System.Data.Common;
using System.Linq;

namespace QuareFen.LocalStorage
{
    internal sealed class DataCommand : IDisposable
    {
        private readonly string sql;
        private readonly FileConnection dataConnection;
        private readonly bool prepared;
        /// <summary>
        /// One slot per access type, indexed by the numeric AccessType value; only values 0 and 1
        /// fit.
        /// </summary>
        private readonly SQLiteDataCommand[] commands = new SQLiteDataCommand[2];
        private readonly object syncRoot = new object();
        private bool isDisposed;

        public int ParametersCount { get; }

        internal DataCommand(string sql, FileConnection dataConnection, int parametersCount, bool prepared)
        {
            this.sql = sql;
            this.dataConnection = dataConnection;
            ParametersCount = parametersCount;
            this.prepared = prepared;
        }

        /// <summary>
        /// Parameters are bound by position. The one at dynamicTypeParameterIndex has its stored
        /// type reset before its value is set, and -1 resets none: index 2 with three values resets
        /// only the third.
        /// </summary>
        private static void SetCommandParameters(SQLiteDataCommand command, object[] parameters, int dynamicTypeParameterIndex)
        {
            if (parameters != null)
            {
                for (int parameterIndex = 0; parameterIndex < parameters.Length; parameterIndex++)
                {
                    if (parameterIndex == dynamicTypeParameterIndex)
                    {
                        command.ResetParameterType(parameterIndex);
                    }

                    command.SetParameter(parameterIndex, parameters[parameterIndex]);
                }
            }
        }

        /// <summary>
        /// Nulls exactly as many positions as the caller supplied, matching what
        /// SetCommandParameters bound.
        /// </summary>
        private static void ClearCommandParameters(SQLiteDataCommand command, object[] parameters)
        {
            if (parameters != null)
            {
                for (int parameterIndex = 0; parameterIndex < parameters.Length; parameterIndex++)
                {
                    command.SetParameter(parameterIndex, null);
                }
            }
        }

        /// <summary>
        /// Cleanup runs from the returned reader's Dispose, so this call's transaction and values
        /// stay bound on the cached command until the caller disposes the reader.
        /// </summary>
        public IDbDataReader ExecuteReader(DataAccessor fileHandle, object[] parameters, int dynamicTypeParameterIndex)
        {
            SQLiteDataCommand command = GetCommand(fileHandle.AccessType);
            command.SetTransaction(fileHandle.Transaction);
            SetCommandParameters(command, parameters, dynamicTypeParameterIndex);
            return new DataReaderWithDisposeAction(
                command.ExecuteReader(),
                () =>
                {
                    command.SetTransaction(null);
                    ClearCommandParameters(command, parameters);
                });
        }

        /// <summary>
        /// The finally block unbinds the transaction and parameters even when execution throws, so
        /// a failed call leaves no transaction or values bound on the cached command.
        /// </summary>
        public object ExecuteScalar(DataAccessor dataAccessor, object[] parameters, int dynamicTypeParameterIndex)
        {
            SQLiteDataCommand command = GetCommand(dataAccessor.AccessType);
            command.SetTransaction(dataAccessor.Transaction);
            object result = 0;
            try
            {
                SetCommandParameters(command, parameters, dynamicTypeParameterIndex);
                result = command.ExecuteScalar();
            }
            finally
            {
                command.SetTransaction(null);
                ClearCommandParameters(command, parameters);
            }

            return result;
        }

        /// <summary>
        /// Returns the affected row count reported by the command, and unbinds on success or
        /// failure the same way ExecuteScalar does.
        /// </summary>
        public int ExecuteNonQuery(DataAccessor fileHandle, object[] parameters, int dynamicTypeParameterIndex)
        {
            SQLiteDataCommand command = GetCommand(fileHandle.AccessType);
            command.SetTransaction(fileHandle.Transaction);
            int affectedRowsCount = 0;
            try
            {
                SetCommandParameters(command, parameters, dynamicTypeParameterIndex);
                affectedRowsCount = command.ExecuteNonQuery();
            }
            finally
            {
                command.SetTransaction(null);
                ClearCommandParameters(command, parameters);
            }

            return affectedRowsCount;
        }

        /// <summary>
        /// Creates the command for an access type on first use, under syncRoot, so concurrent
        /// callers share one instance; throws ObjectDisposedException once Dispose has run.
        /// </summary>
        private SQLiteDataCommand GetCommand(AccessType accessType)
        {
            int accessTypeIndex = (int)accessType;
            lock (syncRoot)
            {
                CheckDisposed();

                if (commands[accessTypeIndex] == null)
                {
                    SQLiteDataCommand newCommand = dataConnection.CreateCommand(accessType, sql, ParametersCount, prepared);
                    commands[accessTypeIndex] = newCommand;
                }
            }

            return commands[accessTypeIndex];
        }

        private void CheckDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// The array is copied and the flag set under syncRoot, so no command can be created after
        /// the copy. Each existing command is then disposed outside syncRoot, under the exclusive
        /// lock for its access type, with its index cast back to AccessType.
        /// </summary>
        public void Dispose()
        {
            SQLiteDataCommand[] commands;
            lock (syncRoot)
            {
                commands = this.commands.ToArray();
                isDisposed = true;
            }

            for (int commandIndex = 0; commandIndex < commands.Length; commandIndex++)
            {
                if (commands[commandIndex] != null)
                {
                    AccessType accessType = (AccessType)commandIndex;
                    using (LockHandle existingAccessLock = dataConnection.AcquireExclusiveLock(accessType))
                    {
                        commands[commandIndex].Dispose();
                    }
                }
            }
        }
    }
}
