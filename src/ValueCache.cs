using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// Values by key id, with the newest version id known for each id. Not synchronized itself;
    /// callers must hold SyncRoot around every call.
    /// </summary>
    internal sealed class ValueCache
    {
        private readonly Dictionary<long, StorageValue> values = new Dictionary<long, StorageValue>();
        private readonly Dictionary<long, long> newestVersionIds = new Dictionary<long, long>();

        public object SyncRoot { get; } = new object();

        public bool TryGet(long id, out StorageValue value)
        {
            return values.TryGetValue(id, out value);
        }

        /// <summary>
        /// A value older than the cached one or than the newest known version is not stored, so
        /// a value read before a change is never cached after it.
        /// </summary>
        public bool TryAddOrUpdate(long id, StorageValue value)
        {
            if ((values.TryGetValue(id, out StorageValue cachedValue) && cachedValue.VersionId > value.VersionId)
                || (newestVersionIds.TryGetValue(id, out long newestVersionId) && newestVersionId > value.VersionId))
            {
                return false;
            }

            values[id] = value;
            return true;
        }

        /// <summary>
        /// Records versionId as the newest known for id and drops a cached value older than it.
        /// </summary>
        public void Invalidate(long id, long versionId)
        {
            if (!newestVersionIds.TryGetValue(id, out long newestVersionId) || newestVersionId < versionId)
            {
                newestVersionIds[id] = versionId;
            }

            if (values.TryGetValue(id, out StorageValue cachedValue) && cachedValue.VersionId < versionId)
            {
                values.Remove(id);
            }
        }
    }
}
