/*
 * A key's row id with its category id and name, as stored.
 */
#nullable enable

namespace QuareFen.LocalStorage
{
    internal record StorageKey(long Id, long CategoryId, string Name);
}
