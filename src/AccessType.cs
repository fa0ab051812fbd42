namespace QuareFen.LocalStorage
{
    /// <summary>
    /// Arrays of connections and commands are indexed by these values, so they stay 0 and 1.
    /// </summary>
    internal enum AccessType
    {
        ReadOnly = 0,
        ReadWrite = 1
    }
}
