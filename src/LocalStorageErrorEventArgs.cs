/*
 * Carries the failing exception to handlers of the Error event.
 */
using System;

namespace QuareFen.LocalStorage
{
	public class LocalStorageErrorEventArgs : EventArgs
	{
		public LocalStorageErrorEventArgs(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; }
	}
}
