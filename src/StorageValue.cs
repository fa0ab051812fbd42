#nullable enable

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// One stored value: null, long, double, string or byte[], as SQLite keeps it. A deleted
    /// value keeps its row with a null Value.
    /// </summary>
    internal readonly record struct StorageValue(long Id, object? Value, long VersionId, bool IsDeleted)
    {
        public static StorageValue NotSet { get; } = new StorageValue(0, null, 0, false);
    }
}
