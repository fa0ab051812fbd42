/*
 * Tracks staleness with two counters that start invalid (1 against 0). Invalidate bumps
 * currentIndex, and the state is valid only while lastValidIndex equals it. TryMakeValid succeeds
 * only for the checkpoint read before a sync, so an Invalidate during that sync keeps the state
 * invalid.
 */
namespace QuareFen.LocalStorage
{
	class MemoryStateValidity
	{
		private object syncRoot = new object();

		private long currentIndex = 1;
		private long lastValidIndex = 0;

		public void Invalidate() 
		{
			lock (syncRoot)
			{
				currentIndex++;
			}
		}

		public bool TryMakeValid(long validityCheckpoint)
		{
			lock (syncRoot)
			{
				if (validityCheckpoint == currentIndex)
				{
					lastValidIndex = currentIndex;
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		public bool IsValid(out long validityCheckpoint)
		{
			lock (syncRoot)
			{
				validityCheckpoint = currentIndex;
				return lastValidIndex == currentIndex;
			}
		}
	}
}
