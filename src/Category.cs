/*
 * Pairs a category's row id with its unique name.
 */
#nullable enable

namespace QuareFen.LocalStorage
{
    internal record Category(long Id, string Name);
}
