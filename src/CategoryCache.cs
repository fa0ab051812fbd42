/*
 * Keeps a two-way in-memory map between category ids and names, so lookups work in both
 * directions; it does no locking itself and exposes SyncRoot for callers to hold around every
 * call.
 */
using System.Collections.Generic;

namespace QuareFen.LocalStorage
{
    internal class CategoryCache
    {
        private readonly Dictionary<long, string> categoriesNames = new Dictionary<long, string>();
        private readonly Dictionary<string, long> categoriesIds = new Dictionary<string, long>();

        public object SyncRoot { get; } = new object();

        public void Add(long categoryId, string categoryName)
        {
            AddInternal(categoryId, categoryName);
        }

        public void AddMany(IEnumerable<Category> categories)
        {
            foreach (Category category in categories)
            {
                AddInternal(category.Id, category.Name);
            }
        }

        /// <summary>
        /// Both maps are written with indexer assignment, so a repeated id or name overwrites the
        /// earlier entry instead of throwing: adding id 3 as "a" and then id 4 as "a" leaves name
        /// "a" pointing to 4.
        /// </summary>
        private void AddInternal(long categoryId, string categoryName)
        {
            categoriesNames[categoryId] = categoryName;
            categoriesIds[categoryName] = categoryId;
        }

        public bool TryGetCategoryName(long id, out string categoryName)
        {
            return categoriesNames.TryGetValue(id, out categoryName);
        }

        public bool TryGetCategoryId(string categoryName, out long id)
        {
            return categoriesIds.TryGetValue(categoryName, out id);
        }
    }
}
