/*
 * Exception that carries, besides its message, a ConcurrencyControlErrorType value exposed
 * read-only for callers to inspect.
 */
using System;

namespace QuareFen.LocalStorage
{
    public class ConcurrencyControlException : Exception
    {
        public ConcurrencyControlException(string message, ConcurrencyControlErrorType concurrencyControlErrorType)
            : base(message)
        {
            ConcurrencyControlErrorType = concurrencyControlErrorType;
        }

        public ConcurrencyControlErrorType ConcurrencyControlErrorType { get; }
    }
}
