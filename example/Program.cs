/*
 * Opens a KeyValueService on the store file named by the first argument, with a memory cache and a
 * registry of this example's processes, and prints every KeysChanged and Error event. It then
 * writes and reads two single keys, writes and reads back three window settings as one batch, adds
 * one to a counter atomically and removes one key, printing each result. The service is disposed
 * only when Main returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuareFen.LocalStorage.Example
{
    /// <summary>
    /// Runs each job of KeyValueService once on the store file given, printing the results. With
    /// "watch" it then prints the changes that other runs on the same file make, until Enter.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Only the store file is required; a second argument other than watch is ignored.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <store file> [watch]");
                return 1;
            }

            using KeyValueService service = new KeyValueService(args[0], useMemoryCache: true, new ExampleProcessRegistry());
            service.KeysChanged += (sender, e) => Console.WriteLine("KeysChanged: " + string.Join(", ", e.Keys.Select(Show)));
            service.Error += (sender, e) => Console.WriteLine("Error: " + e.Exception.Message);

            // Key takes the name first and the category second, so Show prints this as
            // settings/language.
            Key language = new Key("language", "settings");
            Key theme = new Key("theme", "display");
            service.SetValue(language, "en");
            service.SetValue(theme, "dark");
            PrintValue(service, language);
            PrintValue(service, theme);

            // The numbers are long and double, types the store keeps, so they read back unchanged.
            KeyValuePairs window = new KeyValuePairs
            {
                new KeyValuePair<Key, object>(new Key("width", "window"), 800L),
                new KeyValuePair<Key, object>(new Key("height", "window"), 600L),
                new KeyValuePair<Key, object>(new Key("scale", "window"), 1.25)
            };
            service.SetValues(window);
            // The result is keyed by Key, so each pair prints with the key it was written under.
            IReadOnlyDictionary<Key, object> values = service.GetValues(window.Select(pair => pair.Key));
            Console.WriteLine("GetValues: " + string.Join(", ", values.Select(pair => $"{Show(pair.Key)} = {pair.Value}")));

            Key runs = new Key("runs", "counters");
            // The function gets the current values of the listed keys: on a first run current is
            // empty and 1 is written, and when it holds 2 the run writes 3.
            service.SetValuesAtomic(new[] { runs }, (keys, current) =>
                new[] { new KeyValuePair<Key, object>(runs, current.Any() ? (long)current[runs] + 1 : 1L) });
            PrintValue(service, runs);

            // After this, theme reads as not found while language keeps its value.
            service.RemoveKey(theme);
            PrintValue(service, theme);

            // The service is still open here, so changes from other runs keep printing while
            // ReadLine waits.
            if (args.Length > 1 && args[1] == "watch")
            {
                Console.WriteLine("Watching for changes; press Enter to stop.");
                Console.ReadLine();
            }

            return 0;
        }

        private static void PrintValue(KeyValueService service, Key key)
        {
            Console.WriteLine(service.TryGetValue(key, out object value)
                ? $"TryGetValue {Show(key)}: {value}"
                : $"TryGetValue {Show(key)}: not found");
        }

        private static string Show(Key key) => $"{key.Category}/{key.Name}";
    }
}
