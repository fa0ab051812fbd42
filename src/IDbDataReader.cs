/*
 * A data reader that also tells whether its result has any rows.
 */
using System.Data;

namespace QuareFen.LocalStorage
{
    internal interface IDbDataReader : IDataReader
    {
        bool HasRows { get; }
    }
}
