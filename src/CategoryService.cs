/*
 * Resolves category ids to names, and names to categories, through an in-memory cache. When a
 * lookup misses, it reloads from storage only the categories newer than the highest id already
 * loaded. Both public lookups hold the cache's SyncRoot, release it only while storage is read or
 * written, and re-enter it before touching the cache. A name still unknown after a reload is
 * inserted and committed as a new category, then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuareFen.LocalStorage
{
    internal class CategoryService
    {
        private readonly CategoryCache categoryCache;
        private readonly DataStorage dataStorage;
        private readonly IPreparedDataCommandProvider preparedDataCommandProvider;

        /// <summary>
        /// Highest category id loaded into the cache so far; it only grows, and it is read and
        /// written under the cache lock.
        /// </summary>
        private long lastKnownId;

        /// <summary>
        /// Raised after each reload while the raising thread still holds the cache lock.
        /// </summary>
        internal event EventHandler<EventArgs> MemoryCacheSynced;

        public CategoryService(
            DataStorage dataStorage,
            IPreparedDataCommandProvider preparedDataCommandProvider)
        {
            this.dataStorage = dataStorage;
            this.preparedDataCommandProvider = preparedDataCommandProvider;
            categoryCache = new CategoryCache();
        }

        /// <summary>
        /// Throws ArgumentException when the id is missing from the cache and is still missing
        /// after a reload from storage.
        /// </summary>
        public string GetCategoryName(long categoryId)
        {
            lock (categoryCache.SyncRoot)
            {
                if (!categoryCache.TryGetCategoryName(categoryId, out string categoryName))
                {
                    SyncMemoryCacheWithDataStorage();

                    if (!categoryCache.TryGetCategoryName(categoryId, out categoryName))
                    {
                        throw new ArgumentException("categoryId does not exists in data table");
                    }

                    return categoryName;
                }

                return categoryName;
            }
        }

        /// <summary>
        /// Must be called with SyncRoot held, because it exits and re-enters that monitor. The
        /// snapshot is taken under the lock. After re-entering, Math.Max keeps any higher id
        /// another thread stored in the meantime: if the snapshot is 5, another thread moves
        /// lastKnownId to 9, and this read returns 7, lastKnownId stays 9.
        /// </summary>
        private void SyncMemoryCacheWithDataStorage()
        {           
            long lastKnownCategoryIdSnapshot = lastKnownId;

            // make sure to release the lock during potentially long operations         
            System.Threading.Monitor.Exit(categoryCache.SyncRoot);
            IEnumerable<Category> categoriesFromDataStorage;
            long newLastKnownCategoryId;            
            try
            {
                categoriesFromDataStorage = ReadCategories(lastKnownCategoryIdSnapshot, out newLastKnownCategoryId);
            }
            finally
            {
                System.Threading.Monitor.Enter(categoryCache.SyncRoot);
            }
            // Rows read here may overlap those another thread added while the lock was released;
            // AddMany overwrites such entries.
            categoryCache.AddMany(categoriesFromDataStorage);
            lastKnownId = Math.Max(lastKnownId, newLastKnownCategoryId);
            MemoryCacheSynced?.Invoke(this, EventArgs.Empty);
        }

        public Category GetCategory(string categoryName)
        {
            lock (categoryCache.SyncRoot)
            {
                if (!categoryCache.TryGetCategoryId(categoryName, out long categoryId))
                {
                    SyncMemoryCacheWithDataStorage();

                    // The new row is written and committed through its own read-write writer, and
                    // the id that the insert returns is what gets cached and returned.
                    if (!categoryCache.TryGetCategoryId(categoryName, out categoryId))
                    {
                        // release lock during potentially long operations
                        System.Threading.Monitor.Exit(categoryCache.SyncRoot);
                        try
                        {
                            using (CategoryWriter categoryWriter = CreateCategoryWriter())
                            {
                                categoryId = categoryWriter.InsertNewCategory(categoryName);
                                categoryWriter.CommitChanges();
                            }
                        }
                        finally
                        {
                            System.Threading.Monitor.Enter(categoryCache.SyncRoot);
                        }
                        categoryCache.Add(categoryId, categoryName);
                    }
                }

                return new Category(categoryId, categoryName);
            }
        }

        private IEnumerable<Category> ReadCategories(long lastKnownCategoryId, out long newLastKnownCategoryId)
        {
            using (CategoryReader categoryReader = CreateCategoryReader())
            {
                return categoryReader.GetCategories(lastKnownCategoryId, out newLastKnownCategoryId);
            }
        }

        private CategoryReader CreateCategoryReader()
        {
            return new CategoryReader(dataStorage, preparedDataCommandProvider);
        }

        private CategoryWriter CreateCategoryWriter()
        {
            return new CategoryWriter(dataStorage, preparedDataCommandProvider);
        }
    }
}
