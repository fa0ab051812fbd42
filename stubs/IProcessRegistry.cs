// Stand-in for part of the maker's QuareFen.Windows.Threading library, which no registry serves.
using System.Collections.Generic;

namespace QuareFen.Windows.Threading
{
    /// <summary>
    /// Implemented by the caller: names the processes that share a cross-process event.
    /// </summary>
    public interface IProcessRegistry
    {
        /// <summary>
        /// The ids of the running processes that share the event, this process included.
        /// </summary>
        IEnumerable<int> GetProcessIds();
    }
}
