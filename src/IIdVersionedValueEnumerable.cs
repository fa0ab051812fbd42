/*
 * Marker pairing id enumeration with StorageValue entries.
 */
#nullable enable


namespace QuareFen.LocalStorage
{
    internal interface IIdVersionedValueEnumerable : IIdValueEnumerable<StorageValue>
    {
    }
}
