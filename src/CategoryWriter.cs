/*
 * Inserts a category name through a read-write accessor and returns the id that the insert command
 * yields as its scalar result.
 */
namespace QuareFen.LocalStorage
{
    internal class CategoryWriter : DataStorageOperations
    {
        public CategoryWriter(DataStorage dataStorage, IPreparedDataCommandProvider valueDataCommandProvider)
            : base(dataStorage, AccessType.ReadWrite, valueDataCommandProvider)
        {
        }

        public long InsertNewCategory(string categoryName)
        {
            // The success flag is ignored, so a null scalar result comes back as 0.
            TryReadScalarValue(DataCommandType.InsertCategory, new object[] { categoryName }, out long categoryId, -1);
            return categoryId;
        }
    }
}
