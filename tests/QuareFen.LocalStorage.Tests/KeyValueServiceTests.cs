/*
 * Exercises KeyValueService end to end on new store files from TestStore: schema creation and
 * persistence, value types and categories, batch reads, atomic increments under contention,
 * removals, change events, and failures from arguments or from opening. Several tests open two
 * services on one file to check that each sees the other's writes. Events and errors are collected
 * into BlockingCollections, which TestStore.Next reads from.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace QuareFen.LocalStorage.Tests
{
    /// <summary>
    /// One test a job of the public surface, through KeyValueService as a caller uses it.
    /// </summary>
    public class KeyValueServiceTests
    {
        /// <summary>
        /// Name color in category settings, used by most tests.
        /// </summary>
        private static readonly Key Color = new Key("color", "settings");

        [Fact]
        public void OpenCreatesTheSchemaAndDisposeLeavesTheDataInTheDbFileAlone()
        {
            string path = TestStore.NewFilePath();
            // The arguments are the path, useMemoryCache and a process registry, here none.
            using (KeyValueService service = new KeyValueService(path, true, null))
            {
                service.SetValue(Color, "red");
            }

            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                using SQLiteCommand command = connection.CreateCommand();
                command.CommandText = "PRAGMA user_version";
                // user_version 1 means migration 1 ran; SQLite reports the journal mode in lower
                // case.
                Assert.Equal(1L, command.ExecuteScalar());
                command.CommandText = "PRAGMA journal_mode";
                Assert.Equal("wal", command.ExecuteScalar());
            }

            // Only the main file is copied, so reading red from the copy shows that the value
            // reached that file and not just the write-ahead log.
            string copy = Path.Combine(Path.GetDirectoryName(path), "copy.db");
            File.Copy(path, copy);
            using (KeyValueService reopened = new KeyValueService(copy, false, null))
            {
                TestStore.AssertValue("red", reopened, Color);
            }
        }

        [Fact]
        public void OneKeyKeepsEachValueTypeAndEachCategory()
        {
            using KeyValueService service = new KeyValueService(TestStore.NewFilePath(), true, null);
            // One value of each stored type, null last, each written over the previous value of
            // the same key.
            object[] values = { "text", 42L, 2.5, new byte[] { 1, 2, 3 }, null };
            foreach (object expected in values)
            {
                service.SetValue(Color, expected);
                TestStore.AssertValue(expected, service, Color);
            }

            Key sameNameOtherCategory = new Key("color", "theme");
            service.SetValue(sameNameOtherCategory, "blue");
            // Rewriting settings/color leaves theme/color alone, so it still reads blue.
            service.SetValue(Color, "red");
            TestStore.AssertValue("blue", service, sameNameOtherCategory);
            Assert.False(service.TryGetValue(new Key("never", "written"), out _));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ManyKeysAreReadInBatchesOfTwentyByThisAndASecondService(bool useMemoryCache)
        {
            string path = TestStore.NewFilePath();
            KeyValuePairs pairs = new KeyValuePairs();
            // 41 keys plus one unknown make 42 requested, and 41 come back; in batches of twenty
            // that is three batches, the last holding two.
            for (int i = 0; i < 41; i++)
            {
                pairs.Add(new KeyValuePair<Key, object>(new Key("key" + i, "many"), (long)i));
            }

            Key[] keys = pairs.Select(pair => pair.Key).Append(new Key("unknown", "many")).ToArray();
            using KeyValueService service = new KeyValueService(path, useMemoryCache, null);
            service.SetValues(pairs);
            using KeyValueService second = new KeyValueService(path, useMemoryCache, null);

            // The second service was opened after the write, so it has no values of its own from
            // it.
            foreach (KeyValueService reader in new[] { service, second })
            {
                IReadOnlyDictionary<Key, object> values = reader.GetValues(keys);
                // The unknown key is left out of the result, not mapped to null.
                Assert.Equal(41, values.Count);
                Assert.All(pairs, pair => Assert.Equal(pair.Value, values[pair.Key]));
            }
        }

        [Fact]
        public void SetValuesAtomicAddsOneFromTwoServicesWithoutLosingAnUpdate()
        {
            string path = TestStore.NewFilePath();
            Key counter = new Key("counter", "atomic");
            using KeyValueService first = new KeyValueService(path, true, null);
            using KeyValueService second = new KeyValueService(path, true, null);

            // Two services each add one 50 times in parallel; a lost update would leave the total
            // below 100.
            Parallel.ForEach(new[] { first, second }, new ParallelOptions { MaxDegreeOfParallelism = 2 }, service =>
            {
                for (int i = 0; i < 50; i++)
                {
                    service.SetValuesAtomic(new[] { counter }, (keys, current) =>
                        new[] { new KeyValuePair<Key, object>(counter, current.Any() ? (long)current[counter] + 1 : 1L) });
                }
            });

            using KeyValueService reader = new KeyValueService(path, false, null);
            // A third service without a memory cache reads the file, so the count comes from
            // neither writer's cache.
            TestStore.AssertValue(100L, reader, counter);
        }

        [Fact]
        public void RemovedKeysAreGoneUntilSetAgainAlsoWhenNotLoadedYet()
        {
            string path = TestStore.NewFilePath();
            Key first = new Key("first", "remove");
            Key second = new Key("second", "remove");
            using KeyValueService writer = new KeyValueService(path, true, null);
            using KeyValueService remover = new KeyValueService(path, true, null);
            // Loaded before the write, so the remover has no id for the key.
            Assert.False(remover.TryGetValue(first, out _));
            // new(first, 1L) is target-typed to KeyValuePair<Key, object>.
            writer.SetValues(new KeyValuePairs { new(first, 1L), new(second, 2L) });

            // The remover removes a key it has not loaded, and the writer removes one through the
            // batch call.
            remover.RemoveKey(first);
            writer.RemoveKeys(new[] { second });

            Assert.False(writer.TryGetValue(first, out _));
            Assert.False(writer.TryGetValue(second, out _));
            // Setting a removed key again brings it back with the new value.
            writer.SetValue(first, 3L);
            TestStore.AssertValue(3L, writer, first);
        }

        [Fact]
        public void KeysChangedNamesTheWrittenKeysInThisServiceAndInASecondOne()
        {
            string path = TestStore.NewFilePath();
            BlockingCollection<IEnumerable<Key>> ownChanges = new BlockingCollection<IEnumerable<Key>>();
            BlockingCollection<IEnumerable<Key>> otherChanges = new BlockingCollection<IEnumerable<Key>>();
            using KeyValueService writer = new KeyValueService(path, true, new ThisProcessRegistry());
            using KeyValueService listener = new KeyValueService(path, true, new ThisProcessRegistry());
            writer.KeysChanged += (sender, e) => ownChanges.Add(e.Keys);
            listener.KeysChanged += (sender, e) => otherChanges.Add(e.Keys);
            // The initial load raises no events, so the listener finishes it before the write.
            Assert.False(listener.TryGetValue(Color, out _));

            // One write raises one event in each service, naming only Color.
            writer.SetValue(Color, "green");

            Assert.Equal(new[] { Color }, TestStore.Next(ownChanges));
            Assert.Equal(new[] { Color }, TestStore.Next(otherChanges));
            // After the event, the listener reads the new value rather than its earlier miss.
            TestStore.AssertValue("green", listener, Color);
        }

        [Fact]
        public void NullArgumentsThrowAndAStoreThatCannotOpenReportsErrors()
        {
            // The folder does not exist, so the store file cannot be made and opening it fails.
            string path = Path.Combine(TestStore.NewFilePath() + ".missing", "store.db");
            BlockingCollection<Exception> errors = new BlockingCollection<Exception>();
            // Construction does not throw here; the failure to open is reported through Error
            // instead.
            KeyValueService service = new KeyValueService(path, true, null);
            service.Error += (sender, e) => errors.Add(e.Exception);

            // Null arguments throw even on a store that never opened.
            Assert.Throws<ArgumentNullException>(() => service.SetValue(null, 1L));
            Assert.Throws<ArgumentNullException>(() => service.GetValues(null));
            Assert.Throws<ArgumentNullException>(() => service.SetValuesAtomic(new[] { Color }, null));

            // The write is dropped without an exception, and the read then finds nothing.
            service.SetValue(Color, "red");
            Assert.False(service.TryGetValue(Color, out _));
            // The failure to open is what is reported, not a later one of the unopened connection.
            Assert.IsType<SQLiteException>(TestStore.Next(errors).InnerException);
        }
    }
}
