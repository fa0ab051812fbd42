/*
 * A plain list of Key and value pairs, passed as one batch to SetValues.
 */
using System.Collections.Generic;

namespace QuareFen.LocalStorage.Example
{
    internal sealed class KeyValuePairs : List<KeyValuePair<Key, object>>, IKeyValueEnumerable<Key, object>
    {
    }
}
