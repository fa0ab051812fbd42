/*
 * Reads every category whose id exceeds a given id and reports the largest id seen, inside a
 * read-only accessor opened by the base class, so callers fetch only rows they have not loaded
 * yet.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuareFen.LocalStorage
{
    internal class CategoryReader : DataStorageOperations
    {
        public CategoryReader(DataStorage dataStorage, IPreparedDataCommandProvider valueDataCommandProvider)
            : base(dataStorage, AccessType.ReadOnly, valueDataCommandProvider)
        {
        }

        /// <summary>
        /// Column 0 is read as the id and column 1 as the name. Rows are copied into a list before
        /// the reader is disposed, so the returned sequence stays valid. With no rows it returns an
        /// empty sequence and maxId 0: asking for ids above 5 when none exist yields 0, not 5.
        /// </summary>
        public IEnumerable<Category> GetCategories(
            long withIdGreaterThan,
            out long maxId)
        {
            using (IDbDataReader dataReader = ExecuteReader(
                DataCommandType.ReadCategoriesWithIdGreaterThan,
                new object[] { withIdGreaterThan },
                -1))
            {
                IEnumerable<Category> categories = Enumerable.Empty<Category>();
                maxId = 0;
                if (dataReader.HasRows)
                {
                    List<Category> categoriesList = new List<Category>();
                    categories = categoriesList;

                    while (dataReader.Read())
                    {
                        long id = dataReader.GetInt64(0);
                        string name = dataReader.GetString(1);
                        maxId = System.Math.Max(maxId, id);
                        categoriesList.Add(new Category(id, name));
                    }
                }

                return categories;
            }            
        }
    }
}
