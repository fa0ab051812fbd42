/*
 * Writes with optimistic concurrency: each update or removal carries the version id the caller
 * last read. A scalar result of zero affected rows becomes a ConcurrencyControlException meaning
 * the key was modified or no longer exists. CreateNew fails the same way when insert-or-revive
 * yields no id because the key already exists. SetValuesAtomic in KeyValueService catches these
 * exceptions and retries its whole read-decide-write cycle.
 */
namespace QuareFen.LocalStorage
{
	internal class KeyValueWriterWithConcurrencyControl : KeyValueWriter
	{
		public KeyValueWriterWithConcurrencyControl(DataStorage dataStorage, IPreparedDataCommandProvider dataCommandProvider) : base(dataStorage, dataCommandProvider)
		{
		}

		public void RemoveKey(long id, long versionId)
		{
			long rowsAffected;

			TryReadScalarValue(DataCommandType.RemoveKeyValueByIdConcurrenceControlOptimistic, new object[] { id, versionId }, out rowsAffected, -1);

			if (rowsAffected == 0)
			{
				ThrowConcurrencyExceptionKeyHasBeenModifiedOrDoesNotExists(id);
			}
		}

		public void CreateNew(string name, long categoryId, object value, out long id)
		{
			if (!TryInsertOrReviveDeletedByKey(name, categoryId, value, out id))
			{
				// Insert or revive was not succsessfull, cancel write operations
				throw new ConcurrencyControlException($"Key \"{name}:{categoryId}\" already exists", ConcurrencyControlErrorType.KeyAlreadyExists);
			}
		}
		
		public void SetValue(long id, object value, long versionId)
		{
			long rowsAffected;

			// The scalar read back is taken as the affected row count, and zero is treated as a
			// lost race.
			TryReadScalarValue(DataCommandType.UpdateValueByIdConcurrenceControlOptimistic, new object[] { id, value, versionId }, out rowsAffected, 1);

			if (rowsAffected == 0)
			{
				ThrowConcurrencyExceptionKeyHasBeenModifiedOrDoesNotExists(id);
			}
		}

		private static void ThrowConcurrencyExceptionKeyHasBeenModifiedOrDoesNotExists(string key)
		{
			throw new ConcurrencyControlException("Key \"" + key + "\" has been modified", ConcurrencyControlErrorType.KeyHasBeenModifiedOrDoesNotExist);
		}

		private static void ThrowConcurrencyExceptionKeyHasBeenModifiedOrDoesNotExists(long id)
		{
			throw new ConcurrencyControlException($"Key with id=\"{id}\" has been modified", ConcurrencyControlErrorType.KeyHasBeenModifiedOrDoesNotExist);
		}
	}
}
