/*
 * Builds the SQL for every DataCommandType at construction and keeps each as a prepared command
 * from DataStorage, so each statement is parsed once and then reused. Callers fetch a command with
 * GetDataCommand and bind values by position, and Dispose disposes them all. Every write stamps
 * its row with a new version id from one counter shared by all keys, so a reader can ask for
 * whatever changed after the highest version it has seen. Removals mark rows as deleted instead of
 * dropping them, so a removed key keeps its id and still shows up in reads of changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// Holds one prepared DataCommand per DataCommandType. Parameters are bound by position as
    /// @p0, @p1 and so on, and readers read the result columns by position.
    /// </summary>
    internal sealed class PreparedDataCommands : IPreparedDataCommandProvider, IDisposable
    {
        /// <summary>
        /// Every write takes a version id one above the highest in KeyValues.
        /// </summary>
        private const string NextVersionId = "(SELECT IFNULL(MAX(VersionId), 0) + 1 FROM KeyValues)";

        /// <summary>
        /// Filled with every enum member in the constructor and not changed afterward.
        /// </summary>
        private readonly Dictionary<DataCommandType, DataCommand> dataCommands = new Dictionary<DataCommandType, DataCommand>();

        public PreparedDataCommands(DataStorage dataStorage)
        {
            // A new DataCommandType member needs a case in GetSql, or this constructor throws
            // ArgumentOutOfRangeException.
            foreach (DataCommandType dataCommandType in Enum.GetValues<DataCommandType>())
            {
                (string sql, int parametersCount) = GetSql(dataCommandType);
                dataCommands.Add(dataCommandType, dataStorage.CreateCommand(sql, parametersCount, prepared: true));
            }
        }

        public DataCommand GetDataCommand(DataCommandType dataCommandType)
        {
            // Every defined member was added in the constructor, so this lookup finds each of
            // them.
            return dataCommands[dataCommandType];
        }

        private static (string sql, int parametersCount) GetSql(DataCommandType dataCommandType)
        {
            switch (dataCommandType)
            {
                // Reading rows with an id above a given one lets a caller load only rows added
                // since the highest id it knows; 0 reads them all.
                case DataCommandType.ReadCategoriesWithIdGreaterThan:
                    return ("SELECT Id, Name FROM Categories WHERE Id > @p0;", 1);
                case DataCommandType.InsertCategory:
                    // INSERT OR IGNORE leaves an existing category untouched, and the SELECT then
                    // returns its Id whether it was just added or already there; @p0 is one
                    // parameter used twice.
                    return ("INSERT OR IGNORE INTO Categories (Name) VALUES (@p0); SELECT Id FROM Categories WHERE Name = @p0;", 1);
                case DataCommandType.TryReadValueAndVersionIdById:
                    return ("SELECT Value, VersionId, IsDeleted FROM KeyValues WHERE Id = @p0;", 1);
                case DataCommandType.TryReadManyValueAndVersionIdByIds:
                    // Every placeholder is bound on each run, so more ids than MAX_BULK_ID_QUERIES
                    // take several runs: at 20, the 41 keys of the batch test take three.
                    string idParameters = string.Join(", ", Enumerable.Range(0, KeyValueReader.MAX_BULK_ID_QUERIES).Select(index => "@p" + index));
                    return ($"SELECT Id, Value, VersionId, IsDeleted FROM KeyValues WHERE Id IN ({idParameters});", KeyValueReader.MAX_BULK_ID_QUERIES);
                case DataCommandType.ReadKeyValuesWithVersionIdGreaterThan:
                    // Deleted rows come back too, with IsDeleted set, so a caller sees removals as
                    // well as new values.
                    return ("SELECT Id, Value, VersionId, IsDeleted FROM KeyValues WHERE VersionId > @p0;", 1);
                case DataCommandType.ReadIdAndVersionIdHavingVersionIdGreaterThan:
                    return ("SELECT Id, VersionId FROM KeyValues WHERE VersionId > @p0;", 1);
                case DataCommandType.ReadIdCategoryIdAndNameWithIdGreaterThan:
                    // Reads only key identities by row id, so keys made by other connections can
                    // be learned bit by bit.
                    return ("SELECT Id, CategoryId, Name FROM KeyValues WHERE Id > @p0;", 1);
                // A deleted row with the same category and name is revived in place, keeping its
                // Id, with the new value, a new version id and IsDeleted cleared.
                case DataCommandType.InsertOrReviveDeletedByKey:
                    // No row comes back where the key exists and is not deleted.
                    return ("INSERT INTO KeyValues (Name, CategoryId, Value, VersionId) VALUES (@p0, @p1, @p2, " + NextVersionId + ") " +
                        "ON CONFLICT (CategoryId, Name) DO UPDATE SET Value = excluded.Value, VersionId = excluded.VersionId, IsDeleted = 0 " +
                        "WHERE IsDeleted = 1 RETURNING Id;", 3);
                case DataCommandType.UpdateValueByIdConcurrenceControlOptimistic:
                    // Parameters are id, value, then expected version; SELECT changes() gives 1
                    // when the row still had version @p2 and was updated, and 0 when another write
                    // changed it first.
                    return ("UPDATE KeyValues SET Value = @p1, VersionId = " + NextVersionId + ", IsDeleted = 0 WHERE Id = @p0 AND VersionId = @p2; SELECT changes();", 3);
                case DataCommandType.RemoveKeyValueByIdConcurrenceControlOptimistic:
                    // Only a live row matches, so removing a key that is already deleted also
                    // gives 0.
                    return ("UPDATE KeyValues SET Value = NULL, VersionId = " + NextVersionId + ", IsDeleted = 1 WHERE Id = @p0 AND VersionId = @p1 AND IsDeleted = 0; SELECT changes();", 2);
                case DataCommandType.UpdateValueByIdConcurrencyControlNone:
                    // Overwrites whatever version the row has and revives a deleted row.
                    return ("UPDATE KeyValues SET Value = @p1, VersionId = " + NextVersionId + ", IsDeleted = 0 WHERE Id = @p0;", 2);
                case DataCommandType.UpdateValueByKeyConcurrencyControlNone:
                    // Here the name and category id come first and the value last; RETURNING Id
                    // yields no row when no key matches.
                    return ("UPDATE KeyValues SET Value = @p2, VersionId = " + NextVersionId + ", IsDeleted = 0 WHERE Name = @p0 AND CategoryId = @p1 RETURNING Id;", 3);
                case DataCommandType.RemoveKeyValueByIdConcurrenceControlNone:
                    // Removing a key that is absent or already deleted changes no row and leaves
                    // the version counter as it was.
                    return ("UPDATE KeyValues SET Value = NULL, VersionId = " + NextVersionId + ", IsDeleted = 1 WHERE Id = @p0 AND IsDeleted = 0;", 1);
                case DataCommandType.RemoveKeyValueByKeyConcurrenceControlNone:
                    return ("UPDATE KeyValues SET Value = NULL, VersionId = " + NextVersionId + ", IsDeleted = 1 WHERE Name = @p0 AND CategoryId = @p1 AND IsDeleted = 0;", 2);
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataCommandType));
            }
        }

        public void Dispose()
        {
            foreach (DataCommand dataCommand in dataCommands.Values)
            {
                dataCommand.Dispose();
            }
        }
    }
}
