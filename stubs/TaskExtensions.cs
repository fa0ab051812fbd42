// Stand-in for part of the maker's QuareFen.Extensions library, which no registry serves.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on unawaited; a fault's exception goes to the handler, so it is
        /// always observed.
        /// </summary>
        public static void Forget(this Task task, Action<Exception> errorHandler)
        {
            task.ContinueWith(
                faultedTask => errorHandler(faultedTask.Exception.InnerException ?? faultedTask.Exception),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
