/*
 * Record with value equality on Name and Category, so it works as a dictionary key.
 */
#nullable enable


namespace QuareFen.LocalStorage
{
    public record Key(string Name, string Category);
}
