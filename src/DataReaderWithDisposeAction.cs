/*
 * Exposes a DbDataReader as IDbDataReader, forwarding every member unchanged, and runs an extra
 * action on disposal. DataCommand uses it to unbind a cached command's transaction and parameters
 * only once the caller has finished reading.
 */
using System;
using System.Data;
using System.Data.Common;

namespace QuareFen.LocalStorage
{
    internal class DataReaderWithDisposeAction : IDbDataReader
    {
        private readonly DbDataReader dbDataReader;
        private readonly Action disposeAction;

        public DataReaderWithDisposeAction(DbDataReader dbDataReader, Action disposeAction)
        {
            this.dbDataReader = dbDataReader;
            this.disposeAction = disposeAction;
        }

        /// <summary>
        /// Indexers and properties read straight through to the wrapped reader, so they reflect its
        /// current row and state.
        /// </summary>
        public object this[int i] => dbDataReader[i];

        public object this[string name] => dbDataReader[name];

        public int Depth => dbDataReader.Depth;

        public bool IsClosed => dbDataReader.IsClosed;

        public int RecordsAffected => dbDataReader.RecordsAffected;

        public int FieldCount => dbDataReader.FieldCount;

        /// <summary>
        /// CategoryReader and TryReadSingleInt64 test this before reading, to treat an empty result
        /// separately.
        /// </summary>
        public bool HasRows => dbDataReader.HasRows;

        /// <summary>
        /// Close only closes the wrapped reader and does not run the dispose action; only Dispose
        /// runs that.
        /// </summary>
        public void Close()
        {
            dbDataReader.Close();
        }

        /// <summary>
        /// The wrapped reader is disposed first and the action second; the action runs only if that
        /// disposal returns normally.
        /// </summary>
        public void Dispose()
        {
            dbDataReader.Dispose();
            disposeAction();
        }

        public bool GetBoolean(int i)
        {
            return dbDataReader.GetBoolean(i);
        }

        public byte GetByte(int i)
        {
            return dbDataReader.GetByte(i);
        }

        /// <summary>
        /// Chunked reads pass straight through, so return values and buffer handling are those of
        /// the wrapped DbDataReader.
        /// </summary>
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
        {
            return dbDataReader.GetBytes(i, fieldOffset, buffer, bufferOffset, length);
        }

        public char GetChar(int i)
        {
            return dbDataReader.GetChar(i);
        }

        public long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
        {
            return dbDataReader.GetChars(i, fieldOffset, buffer, bufferOffset, length);
        }

        public IDataReader GetData(int i)
        {
            return dbDataReader.GetData(i);
        }

        public string GetDataTypeName(int i)
        {
            return dbDataReader.GetDataTypeName(i);
        }

        public DateTime GetDateTime(int i)
        {
            return dbDataReader.GetDateTime(i);
        }

        public decimal GetDecimal(int i)
        {
            return dbDataReader.GetDecimal(i);
        }

        public double GetDouble(int i)
        {
            return dbDataReader.GetDouble(i);
        }

        public Type GetFieldType(int i)
        {
            return dbDataReader.GetFieldType(i);
        }

        public float GetFloat(int i)
        {
            return dbDataReader.GetFloat(i);
        }

        public Guid GetGuid(int i)
        {
            return dbDataReader.GetGuid(i);
        }

        public short GetInt16(int i)
        {
            return dbDataReader.GetInt16(i);
        }

        public int GetInt32(int i)
        {
            return dbDataReader.GetInt32(i);
        }

        /// <summary>
        /// Used for id columns. There is no DBNull check here, so callers test IsDBNull first where
        /// nulls can occur, as TryReadSingleInt64 does.
        /// </summary>
        public long GetInt64(int i)
        {
            return dbDataReader.GetInt64(i);
        }

        public string GetName(int i)
        {
            return dbDataReader.GetName(i);
        }

        public int GetOrdinal(string name)
        {
            return dbDataReader.GetOrdinal(name);
        }

        public DataTable GetSchemaTable()
        {
            return dbDataReader.GetSchemaTable();
        }

        public string GetString(int i)
        {
            return dbDataReader.GetString(i);
        }

        public object GetValue(int i)
        {
            return dbDataReader.GetValue(i);
        }

        public int GetValues(object[] values)
        {
            return dbDataReader.GetValues(values);
        }

        /// <summary>
        /// TryReadSingleInt64 calls this before GetInt64 to decide whether a null result counts as
        /// success.
        /// </summary>
        public bool IsDBNull(int i)
        {
            return dbDataReader.IsDBNull(i);
        }

        public bool NextResult()
        {
            return dbDataReader.NextResult();
        }

        /// <summary>
        /// Advances the wrapped reader; CategoryReader loops on it until it returns false.
        /// </summary>
        public bool Read()
        {
            return dbDataReader.Read();
        }
    }
}
