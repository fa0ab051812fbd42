/*
 * Checks three storage rules through their behavior: the version checks of ValueCache, the
 * conflict retries of SetValuesAtomic, and soft delete with revive. The retry and delete tests
 * open two KeyValueService instances on one fresh file from TestStore, so one service can change
 * the row while the other is working. The delete test then reads the KeyValues table directly
 * through SQLite to see Id, Value, VersionId and IsDeleted.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Xunit;

namespace QuareFen.LocalStorage.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the value cache, the retries of SetValuesAtomic, and
    /// soft delete with revive.
    /// </summary>
    public class RuleTests
    {
        private static readonly Key Counter = new Key("counter", "rules");

        [Fact]
        public void ValueCacheNeverKeepsAValueOlderThanTheNewestKnownVersion()
        {
            ValueCache cache = new ValueCache();
            Assert.True(cache.TryAddOrUpdate(1, new StorageValue(1, "v5", 5, false)));
            Assert.False(cache.TryAddOrUpdate(1, new StorageValue(1, "v4", 4, false)));

            // Invalidating at the version the cache already holds leaves the entry in place.
            cache.Invalidate(1, 5);
            Assert.True(cache.TryGet(1, out StorageValue kept));
            Assert.Equal("v5", kept.Value);

            // A newer version drops the entry and raises the floor: the value read at version 6 is
            // refused, while version 7 is taken.
            cache.Invalidate(1, 7);
            Assert.False(cache.TryGet(1, out _));
            Assert.False(cache.TryAddOrUpdate(1, new StorageValue(1, "v6 read before the change", 6, false)));
            Assert.False(cache.TryGet(1, out _));
            Assert.True(cache.TryAddOrUpdate(1, new StorageValue(1, "v7", 7, false)));
            Assert.True(cache.TryGet(1, out StorageValue newest));
            Assert.Equal("v7", newest.Value);
        }

        [Fact]
        public void SetValuesAtomicRetriesWhenAnotherWriterCreatesTheKeyFirst()
        {
            string path = TestStore.NewFilePath();
            using KeyValueService service = new KeyValueService(path, true, null);
            using KeyValueService other = new KeyValueService(path, true, null);
            List<object> seen = new List<object>();

            // The current values passed to the callback are empty while the key does not exist,
            // and the Any checks turn that into null or 0.
            service.SetValuesAtomic(new[] { Counter }, (keys, current) =>
            {
                seen.Add(current.Any() ? current[Counter] : null);
                // Only the first call has the other service create the key with 10. That makes the
                // first write conflict, so the callback runs again, sees 10 and returns 10 + 1 =
                // 11.
                if (seen.Count == 1)
                {
                    other.SetValue(Counter, 10L);
                }

                return new[] { new KeyValuePair<Key, object>(Counter, (long)(current.Any() ? current[Counter] : 0L) + 1) };
            });

            Assert.Equal(new object[] { null, 10L }, seen);
            TestStore.AssertValue(11L, service, Counter);
        }

        [Fact]
        public void SetValuesAtomicGivesUpAfterOneHundredConflicts()
        {
            string path = TestStore.NewFilePath();
            using KeyValueService service = new KeyValueService(path, true, null);
            using KeyValueService other = new KeyValueService(path, true, null);
            service.SetValue(Counter, 0L);
            int calls = 0;

            // Each call has the other service overwrite the counter, so every attempt conflicts;
            // after the hundredth call the method throws instead of retrying.
            Assert.Throws<InvalidOperationException>(() => service.SetValuesAtomic(new[] { Counter }, (keys, current) =>
            {
                calls++;
                other.SetValue(Counter, (long)calls);
                return new[] { new KeyValuePair<Key, object>(Counter, -1L) };
            }));

            // A separate service reads back 100, the last value the other service wrote, which
            // shows that no -1 was ever stored.
            Assert.Equal(100, calls);
            using KeyValueService reader = new KeyValueService(path, false, null);
            TestStore.AssertValue(100L, reader, Counter);
        }

        [Fact]
        public void RemovalKeepsTheRowAndASetByNameRevivesIt()
        {
            string path = TestStore.NewFilePath();
            using KeyValueService service = new KeyValueService(path, false, null);
            using KeyValueService other = new KeyValueService(path, false, null);
            Assert.False(other.TryGetValue(Counter, out _));
            service.SetValue(Counter, 1L);
            (long id, object value, long versionId, long isDeleted) written = ReadRow(path);

            // Removal keeps the same row, sets Value to NULL, raises VersionId and sets IsDeleted
            // to 1.
            service.RemoveKey(Counter);
            (long id, object value, long versionId, long isDeleted) removed = ReadRow(path);
            Assert.Equal(written.id, removed.id);
            Assert.Equal(DBNull.Value, removed.value);
            Assert.True(removed.versionId > written.versionId);
            Assert.Equal(1L, removed.isDeleted);

            // The other service never loaded the key, so it writes by name and category.
            other.SetValue(Counter, 2L);
            // The revived row keeps the old Id, clears IsDeleted and raises VersionId by exactly
            // one, and the first service then reads 2.
            Assert.Equal((written.id, (object)2L, removed.versionId + 1, 0L), ReadRow(path));
            TestStore.AssertValue(2L, service, Counter);
        }

        /// <summary>
        /// Fails the test unless the KeyValues table holds exactly one row.
        /// </summary>
        private static (long id, object value, long versionId, long isDeleted) ReadRow(string path)
        {
            using SQLiteConnection connection = new SQLiteConnection("Data Source=" + path);
            connection.Open();
            using SQLiteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT Id, Value, VersionId, IsDeleted FROM KeyValues";
            using SQLiteDataReader reader = command.ExecuteReader();
            Assert.True(reader.Read());
            (long, object, long, long) row = (reader.GetInt64(0), reader.GetValue(1), reader.GetInt64(2), reader.GetInt64(3));
            Assert.False(reader.Read());
            return row;
        }
    }
}
