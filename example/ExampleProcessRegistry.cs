using QuareFen.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuareFen.LocalStorage.Example
{
    /// <summary>
    /// Lists the running processes of this example, which share the store's change events.
    /// </summary>
    internal sealed class ExampleProcessRegistry : IProcessRegistry
    {
        public IEnumerable<int> GetProcessIds()
        {
            return Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Select(process => process.Id).ToArray();
        }
    }
}
