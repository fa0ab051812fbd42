// Stand-in for part of the maker's QuareFen.Extensions library, which no registry serves.
using System;

namespace QuareFen.Extensions
{
    public static class ErrorHandler
    {
        /// <summary>
        /// A handler for Forget that ignores the exception.
        /// </summary>
        public static void DoNothing(Exception exception)
        {
        }
    }
}
