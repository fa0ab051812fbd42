// Stand-in for part of the maker's QuareFen.Windows.Threading library, which no registry serves.
// .NET has no named events off Windows, so each process watches a signal file of its own.
using System;
using System.Diagnostics;
using System.IO;

namespace QuareFen.Windows.Threading
{
    /// <summary>
    /// Raises Signaled when any process listed by the registry calls Trigger with the same name.
    /// Each process has one signal file per name in the temp folder; Trigger writes the signal
    /// file of every listed process that has one, this process included.
    /// </summary>
    public sealed class CrossProcessEventHandler : IDisposable
    {
        private readonly string name;
        private readonly IProcessRegistry processRegistry;
        private readonly FileSystemWatcher watcher;

        public event EventHandler Signaled;

        public CrossProcessEventHandler(string name, IProcessRegistry processRegistry)
        {
            this.name = name;
            this.processRegistry = processRegistry;

            string signalFilePath = GetSignalFilePath(Environment.ProcessId);
            if (!File.Exists(signalFilePath))
            {
                File.WriteAllText(signalFilePath, string.Empty);
            }

            watcher = new FileSystemWatcher(Path.GetDirectoryName(signalFilePath), Path.GetFileName(signalFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
            };
            watcher.Changed += (sender, e) => Signaled?.Invoke(this, EventArgs.Empty);
            watcher.EnableRaisingEvents = true;
        }

        public void Trigger()
        {
            foreach (int processId in processRegistry.GetProcessIds())
            {
                string signalFilePath = GetSignalFilePath(processId);
                if (File.Exists(signalFilePath))
                {
                    File.WriteAllText(signalFilePath, Stopwatch.GetTimestamp().ToString());
                }
            }
        }

        private string GetSignalFilePath(int processId)
            => Path.Combine(Path.GetTempPath(), $"{name}.{processId}.signal");

        public void Dispose()
        {
            watcher.Dispose();
        }
    }
}
