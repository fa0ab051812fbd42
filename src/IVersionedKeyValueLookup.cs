/*
 * Lookup from Key to StorageValue that also reads as a plain value dictionary and tracks the
 * highest version id.
 */
#nullable enable

using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    internal interface IVersionedKeyValueLookup : IKeyValueLookup<Key, StorageValue>, IKeyValueLookup<Key, object?>, IReadOnlyDictionary<Key, object?>
    {
        public long HighestVersionId { get; }
        public bool TryGetValue(Key key, out StorageValue value);
    }
}
