/*
 * Event data carrying the keys that changed; it holds the given sequence without enumerating it.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    public class KeyChangedEventArgs : EventArgs
    {
        public KeyChangedEventArgs(IEnumerable<Key> keys)
        {
            Keys = keys;
        }

        public IEnumerable<Key> Keys { get; }
    }
}
