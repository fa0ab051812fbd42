/*
 * Read-only queries against the storage, run through the base class on the ReadOnly access type
 * with commands chosen by DataCommandType. Each method maps result columns by position into
 * StorageValue records, id pairs or StorageKey objects, and passes stored values through
 * EnsureNoDbNull. Bulk id lookups go in fixed groups of MAX_BULK_ID_QUERIES, and the version scans
 * return everything newer than a given version id.
 */
#nullable enable

using QuareFen.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace QuareFen.LocalStorage
{
    internal sealed class KeyValueReader : DataStorageOperations
    {
        /// <summary>
        /// Number of id arguments the bulk query takes per call.
        /// </summary>
        internal const int MAX_BULK_ID_QUERIES = 20;

        public KeyValueReader(
            DataStorage dataStorage,
            IPreparedDataCommandProvider dataCommandProvider)
            : base(dataStorage, AccessType.ReadOnly, dataCommandProvider)
        {
        }

        /// <summary>
        /// Reads only the first row; when the id is missing, versionedValue stays
        /// StorageValue.NotSet and false is returned. Columns are value, version id and deleted
        /// flag.
        /// </summary>
        public bool TryGetValue(long id, out StorageValue versionedValue)
        {
            using var reader = ExecuteReader(
                DataCommandType.TryReadValueAndVersionIdById, new object[] { id }, -1);
            var idExists = reader.HasRows;
            versionedValue = StorageValue.NotSet;
            if (idExists)
            {
                reader.Read();
                var valueObject = EnsureNoDbNull(reader.GetValue(0));
                var versionId = reader.GetInt64(1);
                var isDeleted = reader.GetBoolean(2);
                versionedValue = new StorageValue(id, valueObject, versionId, isDeleted);
            }
            return idExists;
        }

        public IReadOnlyList<StorageValue> GetValues(IEnumerable<long> ids)
        {
            var list = new List<StorageValue>();
            // Example: 45 ids give chunks of 20, 20 and 5; the last array gets 15 trailing -1
            // entries so every call passes exactly MAX_BULK_ID_QUERIES arguments. An empty input
            // runs no query and returns an empty list.
            foreach (var bulkIds in ids.Chunk(MAX_BULK_ID_QUERIES))
            {
                var args = new object[MAX_BULK_ID_QUERIES];
                Array.Copy(bulkIds, args, bulkIds.Length);
                if (bulkIds.Length < MAX_BULK_ID_QUERIES)
                {
                    for (var i = bulkIds.Length; i < args.Length; ++i)
                    {
                        args[i] = -1;
                    }
                }
                using var reader = ExecuteReader(
                    DataCommandType.TryReadManyValueAndVersionIdByIds,
                    args, -1);
                // Each row carries its own id in column 0, so the result is built from what the
                // query returns rather than from the input order.
                while (reader.Read())
                {
                    var id = reader.GetInt64(0);
                    var valueObject = EnsureNoDbNull(reader.GetValue(1));
                    var versionId = reader.GetInt64(2);
                    var isDeleted = reader.GetBoolean(3);
                    list.Add(new StorageValue(id, valueObject, versionId, isDeleted));
                }
            }
            return list;
        }

        /// <summary>
        /// Collects every row with a version id above afterVersionId into an
        /// IdVersionedValueDictionary, which tracks the highest id and version seen; a repeated id
        /// would make its Add throw.
        /// </summary>
        public IIdVersionedValueLookup GetValues(long afterVersionId)
        {
            using var reader = ExecuteReader(
                DataCommandType.ReadKeyValuesWithVersionIdGreaterThan,
                new object[] { afterVersionId }, -1);
            var keyValueDictionary = new IdVersionedValueDictionary();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                var valueObject = EnsureNoDbNull(reader.GetValue(1));
                var versionId = reader.GetInt64(2);
                var isDeleted = reader.GetBoolean(3);
                keyValueDictionary.Add(id, new StorageValue(id, valueObject, versionId, isDeleted));
            }
            return keyValueDictionary;
        }

        /// <summary>
        /// maxId and maxVersionId start at 0 and take the largest values read. Example: rows (5,
        /// 12) and (3, 14) give maxId 5 and maxVersionId 14.
        /// </summary>
        public IReadOnlyList<(long Id, long VersionId)> GetIdAndVersionIdHavingVersionIdGreaterThan(
            long versionId, out long maxId, out long maxVersionId)
        {
            maxId = 0;
            maxVersionId = 0;
            using var reader = ExecuteReader(
                DataCommandType.ReadIdAndVersionIdHavingVersionIdGreaterThan,
                new object[] { versionId }, -1);
            // The list is created only when the reader has rows.
            var idAndVersionIdList = reader.HasRows ?
                new List<(long Id, long VersionId)>(capacity: 10) : null;
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                var versionIdFromDatabase = reader.GetInt64(1);
                maxId = Math.Max(id, maxId);
                maxVersionId = Math.Max(versionIdFromDatabase, maxVersionId);
                idAndVersionIdList!.Add((id, versionIdFromDatabase));
            }
            return idAndVersionIdList!;
        }

        /// <summary>
        /// Returns null rather than an empty list when no key has an id above idsGreaterThan;
        /// columns are id, category id and name.
        /// </summary>
        public IReadOnlyList<StorageKey>? ReadStorageKeys(long idsGreaterThan)
        {
            // We first try to fill the cache with all the newer keys
            using var reader = ExecuteReader(
                DataCommandType.ReadIdCategoryIdAndNameWithIdGreaterThan,
                new object[] { idsGreaterThan }, -1);

            IReadOnlyList<StorageKey>? list = null;
            if (reader.HasRows)
            {
                var internalList = new List<StorageKey>();
                list = internalList;
                while (reader.Read())
                {
                    var id = reader.GetInt64(0);
                    var categoryId = reader.GetInt64(1);
                    var name = reader.GetString(2);
                    internalList.Add(new StorageKey(id, categoryId, name));
                }
            }

            return list;
        }
    }
}
