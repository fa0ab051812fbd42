/*
 * A sequence of key and value pairs under an interface name of its own.
 */
using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    public interface IKeyValueEnumerable<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
    }
}
