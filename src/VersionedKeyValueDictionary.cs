/*
 * Key-to-StorageValue map that serves both as a StorageValue lookup and as a read-only dictionary
 * of plain values, raising HighestVersionId on each Add. Deleted entries stay stored: Count, Keys,
 * Values, ContainsKey, the indexers and both TryGetValue overloads include them, while the
 * object-valued enumerator skips them.
 */
#nullable enable

using System.Collections;
using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    internal class VersionedKeyValueDictionary : IVersionedKeyValueLookup
    {
        private Dictionary<Key, StorageValue> keyValues = new Dictionary<Key, StorageValue>();

        /// <summary>
        /// Throws KeyNotFoundException for an absent key, as Dictionary's indexer does.
        /// </summary>
        public object? this[Key key] => keyValues[key].Value;
        StorageValue IKeyValueLookup<Key, StorageValue>.this[Key key] => keyValues[key];

        public int Count => keyValues.Count;
        public long HighestVersionId { get; private set; }

        public IEnumerable<Key> Keys => keyValues.Keys;

        public IEnumerable<object?> Values
        {
            get
            {
                foreach (var keyValue in keyValues.Values)
                {
                    yield return keyValue.Value;
                }
            }
        }

        /// <summary>
        /// HighestVersionId starts at 0 and only rises; Add throws on a duplicate key.
        /// </summary>
        public void Add(Key key, StorageValue value)
        {
            if (value.VersionId > HighestVersionId)
            {
                HighestVersionId = value.VersionId;
            }
            keyValues.Add(key, value);
        }

        public bool ContainsKey(Key key) => keyValues.ContainsKey(key);

        /// <summary>
        /// Skips entries marked IsDeleted, so enumeration can yield fewer pairs than Count.
        /// </summary>
        public IEnumerator<KeyValuePair<Key, object?>> GetEnumerator()
        {
            foreach (var keyValue in keyValues)
            {
                if (!keyValue.Value.IsDeleted)
                {
                    yield return new KeyValuePair<Key, object?>(keyValue.Key, keyValue.Value.Value);
                }
            }
        }

        public bool TryGetValue(Key key, out StorageValue value) => keyValues.TryGetValue(key, out value);

        public bool TryGetValue(Key key, out object? value)
        {
            if (keyValues.TryGetValue(key, out var storageValue))
            {
                value = storageValue.Value;
                return true;
            }
            value = null;
            return false;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Unlike the object-valued enumerator, this one also yields deleted entries.
        /// </summary>
        IEnumerator<KeyValuePair<Key, StorageValue>> IEnumerable<KeyValuePair<Key, StorageValue>>.GetEnumerator()
        {
            foreach (var keyValue in keyValues)
            {
                yield return new KeyValuePair<Key, StorageValue>(keyValue.Key, keyValue.Value);
            }
        }
    }
}
