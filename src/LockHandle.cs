/*
 * Holds a Monitor lock from construction until Dispose, for use in a using block; a default
 * instance holds no lock and its Dispose does nothing.
 */
using System;
using System.Threading;

namespace QuareFen.LocalStorage
{
	internal struct LockHandle : IDisposable
	{
		private readonly object locker;

		internal LockHandle(object locker)
		{
			Monitor.Enter(locker);
			this.locker = locker;
		}

		public void Dispose()
		{
			if (locker != null)
			{
				Monitor.Exit(locker);
			}
		}
	}
}
