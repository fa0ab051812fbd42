/*
 * Key and value pairs that can also be read by indexing with a key.
 */
namespace QuareFen.LocalStorage
{
    public interface IKeyValueLookup<TKey, TValue> : IKeyValueEnumerable<TKey, TValue>
    {
        TValue this[TKey key] { get; }
    }
}
