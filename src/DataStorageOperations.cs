/*
 * Base for storage operations. The constructor opens an accessor, so the access type's exclusive
 * lock and a transaction stay held from construction until Dispose. Subclasses run prepared
 * commands from the provider against that accessor through the protected execute helpers, then
 * commit or roll back. Commit runs the OnCommitChanges hook afterwards.
 */
using System;
using System.Data;
using System.Diagnostics;

namespace QuareFen.LocalStorage
{
    internal abstract class DataStorageOperations : IDisposable
    {
        private bool disposedValue;

        protected DataStorageOperations(DataStorage dataStorage, AccessType accessType, IPreparedDataCommandProvider valueDataCommandProvider)
        {
            DataAccessor = dataStorage.Open(accessType);            
            DataCommandProvider = valueDataCommandProvider;
        }

        protected DataAccessor DataAccessor { get; }

        protected IPreparedDataCommandProvider DataCommandProvider { get; }

        /// <summary>
        /// OnCommitChanges runs only after the commit returns without throwing.
        /// </summary>
        public void CommitChanges()
        {
            DataAccessor.CommitChanges();
            OnCommitChanges();
        }

        public void RollbackChanges()
        {
            DataAccessor.RollbackChanges();
        }

        protected virtual void OnCommitChanges()
        {
        }

        /// <summary>
        /// Reads only column 0 of the first row. Returns false when there are no rows, and false
        /// for a DBNull value unless isDbNullSupported is true, in which case it returns true with
        /// value 0.
        /// </summary>
        protected static bool TryReadSingleInt64(DataAccessor fileHandle, IDbDataReader dataReader, bool isDbNullSupported, out long value)
        {
            bool ret = dataReader.HasRows;
            value = 0;
            if (ret)
            {
                dataReader.Read();
                if (!dataReader.IsDBNull(0))
                {
                    value = dataReader.GetInt64(0);
                }
                else if (!isDbNullSupported)
                {
                    ret = false;
                }
            }

            return ret;
        }

        protected IDbDataReader ExecuteReader(DataCommandType dataCommandType, object[] parameters, int dynamicTypeParameterIndex)
        {
            return DataCommandProvider.GetDataCommand(dataCommandType).ExecuteReader(DataAccessor, parameters, dynamicTypeParameterIndex);
        }

        protected void ExecuteNonQuery(DataCommandType dataCommandType, object[] parameters, int dynamicTypeParameterIndex)
        {
            DataCommandProvider.GetDataCommand(dataCommandType).ExecuteNonQuery(DataAccessor, parameters, dynamicTypeParameterIndex);
        }

        /// <summary>
        /// Returns false with the default value only when the command yields null. A DBNull result
        /// is turned into null by EnsureNoDbNull before the cast to T, and the method still returns
        /// true.
        /// </summary>
        protected bool TryReadScalarValue<T>(DataCommandType dataCommandType, object[] parameters, out T value, int dynamicTypeParameterIndex)
        {
            bool ret = false;
            value = default;
            object executionResult = DataCommandProvider.GetDataCommand(dataCommandType).ExecuteScalar(DataAccessor, parameters, dynamicTypeParameterIndex);
            if (executionResult != null)
            {
                value = (T)EnsureNoDbNull(executionResult);
                ret = true;
            }

            return ret;
        }

        protected static object EnsureNoDbNull(object value)
        {
            if (value == DBNull.Value)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Disposes the accessor at most once, which disposes its transaction and lock handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DataAccessor.Dispose();                    
                }

                disposedValue = true;
            }
        }

        [Conditional("DEBUG")]
#pragma warning disable IDE0060 // Remove unused parameter
        protected static void VerifyFieldsCount(IDbDataReader dataReader, int expectedFieldsCount)
#pragma warning restore IDE0060 // Remove unused parameter
        {
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this are kept only in builds that define
        /// DEBUG; it advances the reader by one row.
        /// </summary>
        [Conditional("DEBUG")]
        protected static void VerifyNoMoreRowsLeftForRead(IDbDataReader dataReader)
        {
            dataReader.Read();
        }

        public void Dispose()
        {            
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
