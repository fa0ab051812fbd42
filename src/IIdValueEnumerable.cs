using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// Enumerates pairs of key id and value.
    /// </summary>
    internal interface IIdValueEnumerable<T> : IEnumerable<KeyValuePair<long, T>>
    {
    }
}
