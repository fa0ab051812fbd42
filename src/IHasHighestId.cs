/*
 * Exposes the largest id a collection has seen.
 */
#nullable enable

namespace QuareFen.LocalStorage
{
    internal interface IHasHighestId
    {
        public long HighestId { get; }
    }
}
