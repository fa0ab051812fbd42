/*
 * Id-keyed StorageValue map filled through Add, which raises HighestId and HighestVersionId to the
 * largest id and version seen; both start at 0 and never decrease.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    internal class IdVersionedValueDictionary : IIdVersionedValueEnumerable, IIdVersionedValueLookup
    {
        private readonly Dictionary<long, StorageValue> keyValues = new();

        public long HighestId { get; private set; }

        public long HighestVersionId { get; private set; }

        public long Count => keyValues.Count;

        /// <summary>
        /// Dictionary.Add throws on a repeated id. Example: adding ids 4 then 9 with versions 7
        /// then 3 leaves HighestId 9 and HighestVersionId 7.
        /// </summary>
        public void Add(long id, StorageValue value)
        {
            HighestId = Math.Max(HighestId, id);
            HighestVersionId = Math.Max(HighestVersionId, value.VersionId);
            keyValues.Add(id, value);
        }

        public bool Contains(long id) => keyValues.ContainsKey(id);

        public IEnumerator<KeyValuePair<long, StorageValue>> GetEnumerator()
        {
            return keyValues.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
