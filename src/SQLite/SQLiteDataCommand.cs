using System;
using System.Data.Common;
using System.Data.SQLite;

namespace QuareFen.LocalStorage.SQLite
{
    /// <summary>
    /// A provider command with numParameters parameters, named @p0, @p1 and so on in its SQL. A
    /// prepared command is prepared once, when made.
    /// </summary>
    internal sealed class SQLiteDataCommand : IDisposable
    {
        private readonly SQLiteCommand command;

        public SQLiteDataCommand(SQLiteConnection connection, string sql, int numParameters, bool prepared)
        {
            command = connection.CreateCommand();
            command.CommandText = sql;
            for (int parameterIndex = 0; parameterIndex < numParameters; parameterIndex++)
            {
                command.Parameters.Add(new SQLiteParameter("@p" + parameterIndex));
            }

            if (prepared)
            {
                command.Prepare();
            }
        }

        /// <summary>
        /// A null value binds NULL.
        /// </summary>
        public void SetParameter(int index, object value)
        {
            command.Parameters[index].Value = value;
        }

        /// <summary>
        /// A parameter keeps the type of the first value bound to it, so one whose values change
        /// type from call to call is reset before each bind.
        /// </summary>
        public void ResetParameterType(int index)
        {
            command.Parameters[index].ResetDbType();
        }

        public void SetTransaction(Transaction transaction)
        {
            command.Transaction = transaction?.ProviderTransaction;
        }

        public DbDataReader ExecuteReader()
        {
            return command.ExecuteReader();
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }
}
