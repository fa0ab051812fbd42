/*
 * Two-way map between Key and numeric id that also tracks the largest id added. It takes no lock
 * of its own: callers must hold SyncRoot for every read and write, which Debug.Assert checks only
 * in debug builds.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace QuareFen.LocalStorage
{
    internal sealed class KeyIdCache
    {
        public object SyncRoot { get; } = new();

        public bool TryGet(Key key, out long id)
        {
            Debug.Assert(Monitor.IsEntered(SyncRoot));
            return keyToId.TryGetValue(key, out id);
        }

        public bool TryGet(long id, out Key? key)
        {
            Debug.Assert(Monitor.IsEntered(SyncRoot));
            if (idToKey.TryGetValue(id, out key))
            {
                return true;
            }
            return false;
        }

        public long HighestId
        {
            get
            {
                Debug.Assert(Monitor.IsEntered(SyncRoot));
                return highestId;
            }
        }
        
        /// <summary>
        /// An id already present is ignored; a new id whose key is already mapped makes keyToId.Add
        /// throw. highestId starts at 0, so it only grows for positive ids.
        /// </summary>
        public void Add(long id, Key key)
        {
            Debug.Assert(Monitor.IsEntered(SyncRoot));

            if (!idToKey.ContainsKey(id))
            {
                highestId = Math.Max(highestId, id);
                keyToId.Add(key, id);
                idToKey.Add(id, key);
            }
        }

        private readonly Dictionary<Key, long> keyToId = new();
        private readonly Dictionary<long, Key> idToKey = new();

        private long highestId;
    }
}
