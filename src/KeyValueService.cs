/*
 * Offers a key-value store over a local data file, with an optional in-memory value cache. It
 * keeps a key-to-id cache and a value cache in step with the store by reading the rows whose
 * version id is above the last one seen. Reads first resync if the memory state has been marked
 * invalid, then resolve keys to ids and take values from the cache or the store. Writes go through
 * writer objects, commit, mark the memory state invalid and resync in the background; a
 * cross-process signal follows after a short random delay, and a signal from another process
 * starts the same invalidate-and-resync path. Changed keys found by a sync are queued and raised
 * as KeysChanged on one background loop, storage failures are mostly reported through Error
 * instead of thrown, and every public read and write waits for the initial load the constructor
 * starts.
 */
using QuareFen.Extensions;
using QuareFen.Windows.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace QuareFen.LocalStorage
{
	public class KeyValueService : IDisposable
	{
		/// <summary>
		/// Raised with the exception when a storage operation fails inside a catch here; for most
		/// public methods this replaces throwing, so callers that need to see failures must
		/// subscribe.
		/// </summary>
		public event EventHandler<LocalStorageErrorEventArgs> Error;

		/// <summary>
		/// Raised from the background loop, not the writing thread, with the keys whose versions
		/// changed during a sync; the initial load never raises it.
		/// </summary>
		public event EventHandler<KeyChangedEventArgs> KeysChanged;

		/// <summary>
		/// Maps row id to its last read StorageValue; guarded by its SyncRoot, and entries are
		/// invalidated by id and version id when a sync sees newer versions.
		/// </summary>
		private readonly ValueCache valueCache;

		private readonly DataStorage dataStorage;

		private readonly PreparedDataCommands dataCommands;

		/// <summary>
		/// Resolves a Key to its row id and back, and tracks the highest id loaded; always used
		/// under its SyncRoot, which is taken before valueCache's when both are held.
		/// </summary>
		private readonly KeyIdCache keysCache;

		private readonly CategoryService categoryService;

		private readonly Random random = new Random();

		/// <summary>
		/// Null when no process registry was given; writes then notify only this process.
		/// </summary>
		private readonly CrossProcessEventHandler dataStoreHasChangedEvent;

		/// <summary>
		/// Serializes full syncs so only one thread applies store changes to memory at a time.
		/// </summary>
		private readonly object memoryCacheSyncLock = new object();

		private readonly string fileName;

		private readonly bool useMemoryCache;

		/// <summary>
		/// Highest version id already applied; a sync only reads rows with a greater version.
		/// </summary>
		private LastKnownVersionId lastKnownVersionId = new LastKnownVersionId();

		/// <summary>
		/// Writes and cross-process signals mark it invalid, and the sync loop marks it valid
		/// again.
		/// </summary>
		private readonly MemoryStateValidity memoryStateValidity = new MemoryStateValidity();

		private const int maxRetryCount = 100;

		/// <summary>
		/// Set once the initial load ends, even if it failed; operations block on it before
		/// touching the caches.
		/// </summary>
		private readonly ManualResetEventSlim initializationCompleted = new ManualResetEventSlim(false);

		/// <summary>
		/// Holds batches of changed keys until the single event loop raises them in posting order.
		/// </summary>
		private readonly BufferBlock<IEnumerable<Key>> keysChangedBuffer = new BufferBlock<IEnumerable<Key>>(new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 });

		private readonly CancellationTokenSource keyChangedEventLoopCancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		/// 0 or 1; it is 1 while a delayed cross-process trigger is pending, so a burst of writes
		/// sends one signal.
		/// </summary>
		private int hasScheduledTriggerDataStoreHasChangedEvent = 0;

		public KeyValueService(string fileName, bool useMemoryCache, IProcessRegistry processRegistry)
		{
			valueCache = new ValueCache();
			dataStorage = new DataStorage(fileName);
			dataCommands = new PreparedDataCommands(dataStorage);
			keysCache = new KeyIdCache();
			categoryService = new CategoryService(dataStorage, dataCommands);
			this.fileName = fileName;
			this.useMemoryCache = useMemoryCache;
			// The initial load runs in the background so the constructor returns at once;
			// operations wait for it through EnsureInitialized.
			InitializeAsync().Forget(ErrorHandler.DoNothing);

			if (processRegistry != null)
			{
				dataStoreHasChangedEvent = new CrossProcessEventHandler(Path.GetFileName(fileName), processRegistry);
				dataStoreHasChangedEvent.Signaled += DataStoreHasChangedEvent_Signaled;
			}
		}

		/// <summary>
		/// Another process wrote to the store: mark the memory state stale and resync in the
		/// background, raising KeysChanged for what changed.
		/// </summary>
		private void DataStoreHasChangedEvent_Signaled(object sender, EventArgs e)
		{
			InvalidateMemoryState();
			SyncInMemoryStateWithDataStoreIfNecessaryAsync().Forget(ErrorHandler.DoNothing);
		}

		private async Task RaiseKeyChangedEventWhenAvailableAsync(BufferBlock<IEnumerable<Key>> bufferBlock, CancellationToken cancellationToken)
		{
			while (await bufferBlock.OutputAvailableAsync(cancellationToken).ConfigureAwait(false))
			{
				var changedKeys = await bufferBlock.ReceiveAsync(cancellationToken).ConfigureAwait(false);

				// Reads the delegate once so a handler removed concurrently cannot turn the
				// invocation into a call on null.
				var localEvent = Volatile.Read(ref KeysChanged);
				localEvent?.Invoke(this, new KeyChangedEventArgs(changedKeys));
			}
		}

		internal void InvalidateMemoryState()
		{
			memoryStateValidity.Invalidate();
		}

		private async Task SyncInMemoryStateWithDataStoreIfNecessaryAsync()
		{
			await Task.Run(() => SyncInMemoryStateWithDataStoreIfNecessary()).ConfigureAwait(false);
		}

		/// <summary>
		/// Loads every change since version zero without raising KeysChanged, then starts the event
		/// loop; the finally releases waiting operations even if loading throws.
		/// </summary>
		private async Task InitializeAsync()
		{
			try
			{
				await Task.Run(() => SyncInMemoryStateWithDataStoreIfNotValid(false))
					.ConfigureAwait(false);

				RaiseKeyChangedEventWhenAvailableAsync(keysChangedBuffer, keyChangedEventLoopCancellationTokenSource.Token).Forget(ErrorHandler.DoNothing);
			}
			finally
			{
				initializationCompleted.Set();
			}
		}

		private void SyncInMemoryStateWithDataStoreIfNotValid(bool raiseChangeEvent)
		{
			// Double-checked: the lock-free test skips the lock when nothing is stale, and the
			// loop under the lock repeats whenever an Invalidate arrives mid-sync. Example: index
			// 1 and last valid 0 give checkpoint 1; if a write raises the index to 2 during the
			// sync, TryMakeValid(1) fails and the loop syncs again with checkpoint 2.
			if (!memoryStateValidity.IsValid(out long memoryStateValidityCheckpoint))
			{
				lock (memoryCacheSyncLock)
				{
					long newMemoryStateValidityCheckpoint;

					while (!memoryStateValidity.IsValid(out newMemoryStateValidityCheckpoint))
					{
						SyncInMemoryStateWithDataStore(raiseChangeEvent);
						memoryStateValidity.TryMakeValid(newMemoryStateValidityCheckpoint);
					}
				}
			}
		}

		private void SyncInMemoryStateWithDataStoreIfNecessary()
		{
			EnsureInitialized();
			SyncInMemoryStateWithDataStoreIfNotValid(true);
		}

		/// <summary>
		/// Blocks the caller until InitializeAsync has finished, so no read or write uses the
		/// caches before the first load.
		/// </summary>
		private void EnsureInitialized()
		{
			if (!initializationCompleted.IsSet)
			{
				initializationCompleted.Wait();
			}
		}

		private void RaiseError(Exception ex)
		{
			Error?.Invoke(this, new LocalStorageErrorEventArgs(ex));
		}

		/// <summary>
		/// Order matters: read the id/version pairs above the last known version, invalidate those
		/// cached values, advance the last known version, load keys newer than the cached highest
		/// id when needed, then queue the change event. Any exception goes to Error instead of
		/// being thrown.
		/// </summary>
		private void SyncInMemoryStateWithDataStore(bool raiseChangeEvent)
		{
			try
			{
				IReadOnlyList<(long id, long versionId)> idVersionIdPairs;
				long bulkUpdateFromId;
				long bulkUpdateToId;
				long lastKnownVersionIdValue;

				// Verify newly modified values and invalidate cached values
				using (KeyValueReader reader = CreateKeyValueReader())
				{
					lastKnownVersionIdValue = lastKnownVersionId.Get();
					idVersionIdPairs = reader.GetIdAndVersionIdHavingVersionIdGreaterThan(lastKnownVersionIdValue, out bulkUpdateFromId, out bulkUpdateToId);
				}

				// Nothing newer: the last known version stays as it is and no event is raised.
				if (idVersionIdPairs == null || idVersionIdPairs.Count <= 0)
				{
					return;
				}

				lock (valueCache.SyncRoot)
				{
					if (idVersionIdPairs != null && idVersionIdPairs.Count > 0)
					{
						for (int i = 0; i < idVersionIdPairs.Count; i++)
						{
							valueCache.Invalidate(idVersionIdPairs[i].id, idVersionIdPairs[i].versionId);
						}
					}
				}

				// Later syncs start from bulkUpdateToId, so the rows just handled are not read
				// again.
				lastKnownVersionId.SetIfGreater(bulkUpdateToId);

				bool updateCacheFromId = false;
				long highestId;
				lock (keysCache.SyncRoot)
				{
					highestId = keysCache.HighestId;
					// New keys are loaded only when the changes start above the highest cached id;
					// for example, highest id 40 and bulkUpdateFromId 41 loads the keys after id
					// 40.
					updateCacheFromId = highestId < bulkUpdateFromId;
				}

				// Read all keys (id and category) after last registered id
				if (updateCacheFromId)
				{
					UpdateKeysCache(highestId);
				}

				if (raiseChangeEvent)
				{
					RaiseChangeEvent(idVersionIdPairs);
				}
			}
			catch (Exception ex)
			{
				RaiseError(ex);
			}
		}

		/// <summary>
		/// Maps each changed id to its Key under the keys lock, keeping the order of the pairs, and
		/// hands the batch to the event loop instead of raising the event on this thread.
		/// </summary>
		private void RaiseChangeEvent(IReadOnlyList<(long id, long versionId)> idVersionIdPairs)
		{
			List<Key> changedKeys = new List<Key>(idVersionIdPairs.Count);

			lock (keysCache.SyncRoot)
			{
				foreach (var item in idVersionIdPairs)
				{
					keysCache.TryGet(item.id, out Key key);
					changedKeys.Add(key);
				}
			}

			keysChangedBuffer.Post(changedKeys);
		}

		/// <summary>
		/// Reads the storage keys after lastKnownId outside any lock, then adds them to keysCache
		/// with their category names under its lock.
		/// </summary>
		private void UpdateKeysCache(long lastKnownId)
		{
			IReadOnlyList<StorageKey> storageKeysLow;
			using (KeyValueReader reader = new KeyValueReader(dataStorage, dataCommands))
			{
				storageKeysLow = reader.ReadStorageKeys(lastKnownId);
			}

			if (storageKeysLow != null && storageKeysLow.Count > 0)
			{
				lock (keysCache.SyncRoot)
				{
					foreach (var storageKey in storageKeysLow)
					{
						keysCache.Add(storageKey.Id, new Key(storageKey.Name, categoryService.GetCategoryName(storageKey.CategoryId)));
					}
				}
			}
		}

		/// <summary>
		/// Keys without a cached id get -1 and are left out of the result. With the memory cache,
		/// hits come from valueCache and only the misses are read from the store in one call;
		/// without it, every known id is read. Read failures go to Error and the partial result is
		/// returned; empty input gives an empty dictionary.
		/// </summary>
		private VersionedKeyValueDictionary GetValuesInternal(IReadOnlyList<Key> keys)
		{
			long[] cachedIds = new long[keys.Count];
			VersionedKeyValueDictionary result = new VersionedKeyValueDictionary();

			lock (keysCache.SyncRoot)
			{
				for (int i = 0; i < cachedIds.Length; i++)
				{
					if (keysCache.TryGet(keys[i], out long id))
					{
						cachedIds[i] = id;
					}
					else
					{
						cachedIds[i] = -1;
					}
				}
			}

			if (cachedIds.Length > 0)
			{
				if (useMemoryCache)
				{
					List<long> missedIds = new List<long>(keys.Count);

					// Get values from cache, register into list items that are not cached
					lock (valueCache.SyncRoot)
					{
						for (int i = 0; i < cachedIds.Length; i++)
						{
							// Only ids above zero are looked up, which skips the -1 markers.
							if (cachedIds[i] > 0)
							{
								if (valueCache.TryGet(cachedIds[i], out StorageValue value))
								{
									result.Add(keys[i], value);
								}
								else
								{
									missedIds.Add(cachedIds[i]);
								}
							}
						}
					}

					if (missedIds.Count > 0)
					{
						try
						{
							// The single-value path is used only when exactly one key was
							// requested, not when only one key missed the cache.
							KeyValueReaderReadValues(result, missedIds, keys.Count == 1);
						}
						catch (Exception ex)
						{
							RaiseError(ex);
						}
					}
				}
				else
				{
					try
					{
						// realIds is lazy and is enumerated by both HasSingle and the reader;
						// cachedIds does not change in between, so both see the same ids.
						var realIds = cachedIds.Where(id => id > 0);

						bool isSingleItem = realIds.HasSingle();

						KeyValueReaderReadValues(result, realIds, isSingleItem);
					}
					catch (Exception ex)
					{
						RaiseError(ex);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Reads outside the cache locks, then, holding the keysCache lock and then the valueCache
		/// lock, maps each value's id back to its Key, stores the value in valueCache and adds it
		/// to the result.
		/// </summary>
		private void KeyValueReaderReadValues(VersionedKeyValueDictionary values, IEnumerable<long> ids, bool isSingleItem)
		{
			IReadOnlyList<StorageValue> storageValues = null;

			using (KeyValueReader reader = CreateKeyValueReader())
			{
				if (isSingleItem)
				{
					List<StorageValue> singleValue = new List<StorageValue>(1);

					if (reader.TryGetValue(ids.First(), out StorageValue value))
					{
						singleValue.Add(value);
					}

					storageValues = singleValue;
				}
				else
				{
					storageValues = reader.GetValues(ids);
				}
			}

			lock (keysCache.SyncRoot)
			{
				lock (valueCache.SyncRoot)
				{
					for (int i = 0; i < storageValues.Count; i++)
					{
						StorageValue storageValue = storageValues[i];

						keysCache.TryGet(storageValue.Id, out Key key);

						valueCache.TryAddOrUpdate(storageValue.Id, storageValue);

						values.Add(key, storageValue);
					}
				}
			}
		}

		/// <summary>
		/// Resolves the key to an id. With the memory cache, a hit returns at once and a miss reads
		/// the store and caches what it finds. An unknown key or a read failure, which is reported
		/// through Error, ends with StorageValue.NotSet and false.
		/// </summary>
		private bool TryGetValueInternal(Key key, out StorageValue value)
		{
			bool valueFound;
			long id;

			lock (keysCache.SyncRoot)
			{
				valueFound = keysCache.TryGet(key, out id);
			}

			if (valueFound)
			{
				if (useMemoryCache)
				{
					// Try get from cache; try read from data, update cache
					lock (valueCache.SyncRoot)
					{
						valueFound = valueCache.TryGet(id, out value);
					}

					if (!valueFound)
					{
						// Read value
						try
						{
							using (KeyValueReader reader = CreateKeyValueReader())
							{
								valueFound = reader.TryGetValue(id, out value);
							}
						}
						catch (Exception ex)
						{
							RaiseError(ex);
						}

						if (valueFound)
						{
							lock (valueCache.SyncRoot)
							{
								valueCache.TryAddOrUpdate(id, value);
							}

							return true;
						}
					}
					else
					{
						return true;
					}
				}
				else
				{
					// Only read from data
					try
					{
						using (KeyValueReader reader = CreateKeyValueReader())
						{
							return reader.TryGetValue(id, out value);
						}
					}
					catch (Exception ex)
					{
						RaiseError(ex);
					}
				}
			}

			value = StorageValue.NotSet;
			return false;
		}

		public IReadOnlyDictionary<Key, object> GetValues(IEnumerable<Key> keys)
		{
			// Pending store changes are applied first, so a write another process has already
			// signaled is visible to this read.
			SyncInMemoryStateWithDataStoreIfNecessary();

			if (keys == null)
			{
				throw new ArgumentNullException(nameof(keys));
			}

			// Copied once so the keys are enumerated a single time and can be indexed alongside
			// the id array.
			var keysArray = keys.ToArray();
			return GetValuesInternal(keysArray);
		}

		public bool TryGetValue(Key key, out object value)
		{
			SyncInMemoryStateWithDataStoreIfNecessary();

			// A value marked IsDeleted is reported as absent, like a key that was never set.
			if (TryGetValueInternal(key, out StorageValue oldValue))
			{
				if (!oldValue.IsDeleted)
				{
					value = oldValue.Value;
					return true;
				}
			}

			value = null;
			return false;
		}

		/// <summary>
		/// Optimistic read-decide-write: each attempt resyncs, reads the current values, asks the
		/// callback for the pairs to write and writes them with version checks. A
		/// ConcurrencyControlException starts another attempt; after maxRetryCount (100) attempts
		/// an InvalidOperationException is thrown. Any other write failure goes to Error and ends
		/// the loop without throwing, and exceptions from the callback are not caught here.
		/// </summary>
		public void SetValuesAtomic(IEnumerable<Key> keys, Func<IEnumerable<Key>, IKeyValueLookup<Key, object>, IEnumerable<KeyValuePair<Key, object>>> dataProviderCallback)
		{
			if (keys == null)
			{
				throw new ArgumentNullException(nameof(keys));
			}

			if (dataProviderCallback == null)
			{
				throw new ArgumentNullException(nameof(dataProviderCallback));
			}

			EnsureInitialized();

			int retryCount = 0;
			bool changesSaved = false;

			while (retryCount < maxRetryCount && !changesSaved)
			{
				lock (memoryCacheSyncLock)
				{
					// A full sync rather than the validity-gated one, so every retry sees the
					// newest versions before reading old values; it also raises KeysChanged.
					SyncInMemoryStateWithDataStore(true);
				}

				var oldValues = GetValuesInternal(keys.ToArray());

				IKeyValueLookup<Key, StorageValue> oldValuesAsIKeyValueLookup = oldValues;

				// Runs once per attempt, so the callback may run several times and must base its
				// result on the oldValues it is given.
				var arguments = dataProviderCallback(keys, oldValues);

				try
				{
					using (KeyValueWriterWithConcurrencyControl keyValueWriter = new KeyValueWriterWithConcurrencyControl(dataStorage, dataCommands))
					{
						foreach (var kvp in arguments)
						{
							if (!oldValues.ContainsKey(kvp.Key))
							{
								// Required key does not exist in memory state, create it optimistically
								Category category = categoryService.GetCategory(kvp.Key.Category);

								// If another writer already holds this key, CreateNew throws
								// ConcurrencyControlException and the attempt is retried with
								// fresh state.
								keyValueWriter.CreateNew(kvp.Key.Name, category.Id, kvp.Value, out long id);
							}
							else
							{
								long id;

								// Get 'key id' from cache, update value at key
								lock (keysCache.SyncRoot)
								{
									keysCache.TryGet(kvp.Key, out id);
								}

								// Uses the version id read at the start of this attempt; if the
								// row changed since then, the writer throws and the attempt is
								// retried.
								keyValueWriter.SetValue(id, kvp.Value, oldValuesAsIKeyValueLookup[kvp.Key].VersionId);
							}
						}

						WriteChanges(keyValueWriter);

						changesSaved = true;
					}
				}
				catch (ConcurrencyControlException)
				{
					retryCount++;
				}
				catch (Exception ex)
				{
					RaiseError(ex);
					break;
				}
			}

			// True only when the attempts ran out on conflicts; a break after another error leaves
			// retryCount below the limit.
			if (retryCount >= maxRetryCount)
			{
				throw new InvalidOperationException("Maximum retry count exceeded");
			}
		}

		/// <summary>
		/// Writes without version checks, so concurrent writers overwrite each other; only a null
		/// key throws, and storage failures go to Error.
		/// </summary>
		public void SetValue(Key key, object value)
		{
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}

			try
			{
				EnsureInitialized();

				using (KeyValueWriterWithoutConcurrencyControl keyValueWriter = CreateKeyValueWriterWithoutConcurrencyControl())
				{
					SetValueInternal(keyValueWriter, key, value);

					WriteChanges(keyValueWriter);
				}
			}
			catch (Exception ex)
			{
				RaiseError(ex);
			}
		}

		/// <summary>
		/// Every pair goes through one writer and is committed by a single WriteChanges call.
		/// </summary>
		public void SetValues(IKeyValueEnumerable<Key, object> keyValuePairs)
		{
			if (keyValuePairs == null)
			{
				throw new ArgumentNullException(nameof(keyValuePairs));
			}

			try
			{
				EnsureInitialized();

				using (KeyValueWriterWithoutConcurrencyControl keyValueWriter = CreateKeyValueWriterWithoutConcurrencyControl())
				{
					foreach (var item in keyValuePairs)
					{
						SetValueInternal(keyValueWriter, item.Key, item.Value);
					}

					WriteChanges(keyValueWriter);
				}
			}
			catch (Exception ex)
			{
				RaiseError(ex);
			}
		}

		/// <summary>
		/// A cached key is updated by id; an unknown one is written by name and category id.
		/// </summary>
		private void SetValueInternal(KeyValueWriterWithoutConcurrencyControl keyValueWriter, Key key, object value)
		{
			bool keyFound;
			long id;

			lock (keysCache.SyncRoot)
			{
				keyFound = keysCache.TryGet(key, out id);
			}

			if (keyFound)
			{
				keyValueWriter.SetValue(id, value);
			}
			else
			{
				Category category = categoryService.GetCategory(key.Category);

				keyValueWriter.SetValue(key.Name, category.Id, value);
			}
		}

		/// <summary>
		/// All removals share one writer and one WriteChanges call; only a null sequence throws.
		/// </summary>
		public void RemoveKeys(IEnumerable<Key> keys)
		{
			if (keys == null)
			{
				throw new ArgumentNullException(nameof(keys));
			}

			try
			{
				EnsureInitialized();

				using (KeyValueWriterWithoutConcurrencyControl keyValueWriter = CreateKeyValueWriterWithoutConcurrencyControl())
				{
					foreach (var item in keys)
					{
						RemoveKeyInternal(keyValueWriter, item);
					}

					WriteChanges(keyValueWriter);
				}
			}
			catch (Exception ex)
			{
				RaiseError(ex);
			}
		}

		public void RemoveKey(Key key)
		{
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}

			try
			{
				EnsureInitialized();

				using (KeyValueWriterWithoutConcurrencyControl keyValueWriter = CreateKeyValueWriterWithoutConcurrencyControl())
				{
					RemoveKeyInternal(keyValueWriter, key);

					WriteChanges(keyValueWriter);
				}
			}
			catch (Exception ex)
			{
				RaiseError(ex);
			}
		}

		/// <summary>
		/// Removes by id when the key is cached, otherwise by name and category id, so a key
		/// written by another process and not yet loaded can still be removed.
		/// </summary>
		private void RemoveKeyInternal(KeyValueWriterWithoutConcurrencyControl keyValueWriter, Key key)
		{
			bool keyFound;
			long id;

			lock (keysCache.SyncRoot)
			{
				keyFound = keysCache.TryGet(key, out id);
			}

			if (keyFound)
			{
				keyValueWriter.RemoveKey(id);
			}
			else
			{
				Category category = categoryService.GetCategory(key.Category);

				keyValueWriter.RemoveKey(key.Name, category.Id);
			}
		}

		private KeyValueWriterWithoutConcurrencyControl CreateKeyValueWriterWithoutConcurrencyControl()
		{
			return new KeyValueWriterWithoutConcurrencyControl(dataStorage, dataCommands);
		}

		private KeyValueReader CreateKeyValueReader()
		{
			return new KeyValueReader(dataStorage, dataCommands);
		}

		/// <summary>
		/// The memory state is marked invalid after the commit and before the background resync
		/// starts, so that resync and any concurrent reader reload the new versions instead of
		/// treating the cache as current.
		/// </summary>
		private void WriteChanges(KeyValueWriter keyValueWriter)
		{
			keyValueWriter.CommitChanges();
			InvalidateMemoryState();

			SyncMemoryStateAndNotifyListeners().Forget(ErrorHandler.DoNothing);
		}

		private async Task SyncMemoryStateAndNotifyListeners()
		{
			await SyncInMemoryStateWithDataStoreIfNecessaryAsync().ConfigureAwait(false);

			await RaiseDataStoreHasChangedEventAfterTimeoutAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// The compare-exchange allows only one pending delayed trigger, and writes during the
		/// 100–399 ms delay (random.Next(300) gives 0–299, plus 100) share it. The flag is cleared
		/// before Trigger, so a write after that point schedules a new signal.
		/// </summary>
		private async Task RaiseDataStoreHasChangedEventAfterTimeoutAsync()
		{
			if (Interlocked.CompareExchange(ref hasScheduledTriggerDataStoreHasChangedEvent, 1, 0) == 0)
			{
				await Task.Delay(random.Next(300) + 100)
					.ConfigureAwait(false);

				Interlocked.Exchange(ref hasScheduledTriggerDataStoreHasChangedEvent, 0);

				if (dataStoreHasChangedEvent != null)
				{
					dataStoreHasChangedEvent.Trigger();
				}
			}
		}

		#region IDisposable Support

		private bool disposedValue = false;

		/// <summary>
		/// Waits for initialization, stops the event loop, unhooks and disposes the cross-process
		/// event, then disposes the commands before the storage they were built on; later calls do
		/// nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// wait for initialization process to complete and dispose of initializationCompleted variable
					initializationCompleted.Wait();
					initializationCompleted.Dispose();

					// cancel KeyChanged event adiministration task
					keyChangedEventLoopCancellationTokenSource.Cancel();

					// dispose of cross process event
					if (dataStoreHasChangedEvent != null)
					{
						dataStoreHasChangedEvent.Signaled -= DataStoreHasChangedEvent_Signaled;
						// A signal still waiting out its delay goes now, so other processes hear of
						// the last writes even when this process ends next.
						if (Interlocked.Exchange(ref hasScheduledTriggerDataStoreHasChangedEvent, 0) == 1)
						{
							dataStoreHasChangedEvent.Trigger();
						}
						dataStoreHasChangedEvent.Dispose();
					}

					dataCommands.Dispose();
					dataStorage.Dispose();
					keyChangedEventLoopCancellationTokenSource.Dispose();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
