/*
 * Base writer opened with read-write access; TryInsertOrReviveDeletedByKey runs the
 * insert-or-revive command for a name and category id and reports whether it returned a row id.
 */
using System.Data.SQLite;

namespace QuareFen.LocalStorage
{
	internal abstract class KeyValueWriter : DataStorageOperations
	{
		public KeyValueWriter(DataStorage dataStorage, IPreparedDataCommandProvider dataCommandProvider) : base(dataStorage, AccessType.ReadWrite, dataCommandProvider)
		{
		}

		protected override void OnCommitChanges()
		{
			base.OnCommitChanges();
		}

		protected bool TryInsertOrReviveDeletedByKey(string name, long categoryId, object value, out long id)
		{
			return TryReadScalarValue<long>(DataCommandType.InsertOrReviveDeletedByKey, new object[] { name, categoryId, value }, out id, 2);
		}
	}
}
