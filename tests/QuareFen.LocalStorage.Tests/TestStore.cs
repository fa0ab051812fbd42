/*
 * Gives each test a store path in its own new GUID-named folder under the temp directory, so tests
 * never share a file. AssertValue and Next fail with a message instead of returning defaults.
 * KeyValuePairs and ThisProcessRegistry are minimal implementations of interfaces the storage code
 * takes.
 */
using QuareFen.Windows.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuareFen.LocalStorage.Tests
{
    /// <summary>
    /// A new temp folder for each test, and the caller's parts that KeyValueService takes.
    /// </summary>
    internal static class TestStore
    {
        public static string NewFilePath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "QuareFen.LocalStorage.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "store.db");
        }

        public static void AssertValue(object expected, KeyValueService service, Key key)
        {
            Assert.True(service.TryGetValue(key, out object value), key + " not found");
            Assert.Equal(expected, value);
        }

        public static T Next<T>(BlockingCollection<T> received)
        {
            // Waits at most ten seconds, so a missing item fails the test rather than hanging it.
            Assert.True(received.TryTake(out T item, TimeSpan.FromSeconds(10)), "nothing arrived in 10 s");
            return item;
        }
    }

    internal sealed class KeyValuePairs : List<KeyValuePair<Key, object>>, IKeyValueEnumerable<Key, object>
    {
    }

    internal sealed class ThisProcessRegistry : IProcessRegistry
    {
        /// <summary>
        /// Reports only the current process.
        /// </summary>
        public IEnumerable<int> GetProcessIds() => new[] { Environment.ProcessId };
    }
}
