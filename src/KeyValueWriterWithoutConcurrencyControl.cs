/*
 * Writes without version checks, so the last committer wins. Values are updated and keys removed
 * either by row id, when the caller already knows it, or by name and category id. Setting by name
 * first tries to insert the key or revive a deleted row, and when that yields no id it updates the
 * existing row by name instead.
 */
using System.Data.SQLite;

namespace QuareFen.LocalStorage
{
	internal sealed class KeyValueWriterWithoutConcurrencyControl : KeyValueWriter
	{
		public KeyValueWriterWithoutConcurrencyControl(DataStorage dataStorage, IPreparedDataCommandProvider dataCommandProvider) : base(dataStorage, dataCommandProvider)
		{
		}

		public void RemoveKey(long id)
		{
			ExecuteNonQuery(DataCommandType.RemoveKeyValueByIdConcurrenceControlNone, new object[] { id }, -1);
		}

		public void RemoveKey(string name, long categoryId)
		{
			ExecuteNonQuery(DataCommandType.RemoveKeyValueByKeyConcurrenceControlNone, new object[] { name, categoryId }, -1);
		}

		public void SetValue(string name, long categoryId, object value)
		{
			if (!TryInsertOrReviveDeletedByKey(name, categoryId, value, out long id))
			{
				id = UpdateKeyValue(name, categoryId, value);
			}
		}

		public void SetValue(long id, object value)
		{
			UpdateKeyValue(id, value);
		}

		private void UpdateKeyValue(long id, object value)
		{
			TryReadScalarValue(DataCommandType.UpdateValueByIdConcurrencyControlNone, new object[] { id, value }, out long _, 1);
		}
		
		private long UpdateKeyValue(string name, long categoryId, object value)
		{
			TryReadScalarValue(DataCommandType.UpdateValueByKeyConcurrencyControlNone, new object[] { name, categoryId, value }, out long id, 2);
			return id;
		}
	}
}
