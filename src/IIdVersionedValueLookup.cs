namespace QuareFen.LocalStorage
{
    /// <summary>
    /// Versioned values looked up by key id, as KeyValueReader.GetValues(long) returns them.
    /// </summary>
    internal interface IIdVersionedValueLookup
    {
    }
}
