/*
 * Checks that the shared pool gives back the same connection for one path and a different one for
 * another path. A writer and a reader built on a pooled connection round-trip one value. After
 * DisposeInstance, both the data storage made from that connection and the pool itself throw
 * ObjectDisposedException.
 */
using System;
using Xunit;

namespace QuareFen.LocalStorage.Tests
{
    /// <summary>
    /// The only test that uses the process-wide pool: DisposeInstance cannot be undone.
    /// </summary>
    public class FileConnectionPoolTests
    {
        [Fact]
        public void PoolGivesOneConnectionPerFileUntilDisposed()
        {
            string path = TestStore.NewFilePath();
            FileConnection connection = FileConnectionPool.Instance.GetConnection(path);
            Assert.Same(connection, FileConnectionPool.Instance.GetConnection(path));
            Assert.NotSame(connection, FileConnectionPool.Instance.GetConnection(TestStore.NewFilePath()));

            DataStorage dataStorage = new DataStorage(connection);
            using (PreparedDataCommands dataCommands = new PreparedDataCommands(dataStorage))
            {
                using (KeyValueWriterWithoutConcurrencyControl writer = new KeyValueWriterWithoutConcurrencyControl(dataStorage, dataCommands))
                {
                    // 1 is passed straight in as the category id; no Categories row is made for it
                    // first.
                    writer.SetValue("name", 1, "value");
                    writer.CommitChanges();
                }

                using (KeyValueReader reader = new KeyValueReader(dataStorage, dataCommands))
                {
                    // The store file is new, so reading keys with an id above 0 yields just the
                    // one written.
                    StorageKey storageKey = Assert.Single(reader.ReadStorageKeys(0));
                    Assert.True(reader.TryGetValue(storageKey.Id, out StorageValue value));
                    Assert.Equal("value", value.Value);
                }
            }

            FileConnectionPool.DisposeInstance();
            Assert.Throws<ObjectDisposedException>(() => dataStorage.Open(AccessType.ReadOnly));
            Assert.Throws<ObjectDisposedException>(() => FileConnectionPool.Instance.GetConnection(path));
        }
    }
}
