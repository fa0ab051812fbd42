/*
 * Keeps the highest version id seen, starting at zero, behind a lock; SetIfGreater never lowers
 * it.
 */
using System;
using System.Linq;

namespace QuareFen.LocalStorage
{
	internal class LastKnownVersionId
	{
		private long lastKnownVersionId = 0;

		private readonly object syncRoot = new object();

		public void SetIfGreater(long versionId)
		{
			lock (syncRoot)
			{
				lastKnownVersionId = Math.Max(lastKnownVersionId, versionId);
			}
		}

		public long Get()
		{
			lock (syncRoot)
			{
				return lastKnownVersionId;
			}
		}
	}
}
