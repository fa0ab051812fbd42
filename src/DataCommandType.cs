/*
 * Names the reads, inserts, updates and removals run against the Categories and KeyValues tables.
 */
namespace QuareFen.LocalStorage
{
    /// <summary>
    /// One prepared statement each; PreparedDataCommands holds their SQL.
    /// </summary>
    internal enum DataCommandType
    {
        ReadCategoriesWithIdGreaterThan,
        InsertCategory,
        TryReadValueAndVersionIdById,
        TryReadManyValueAndVersionIdByIds,
        ReadKeyValuesWithVersionIdGreaterThan,
        ReadIdAndVersionIdHavingVersionIdGreaterThan,
        ReadIdCategoryIdAndNameWithIdGreaterThan,
        InsertOrReviveDeletedByKey,
        /// <summary>
        /// Optimistic commands match the version id read earlier; the None commands overwrite
        /// whatever is there.
        /// </summary>
        UpdateValueByIdConcurrenceControlOptimistic,
        RemoveKeyValueByIdConcurrenceControlOptimistic,
        UpdateValueByIdConcurrencyControlNone,
        UpdateValueByKeyConcurrencyControlNone,
        RemoveKeyValueByIdConcurrenceControlNone,
        RemoveKeyValueByKeyConcurrenceControlNone
    }
}
