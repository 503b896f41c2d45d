/*
 * Keeps a fixed set of AssetObjects by guid and by path and loads each one lazily on first
 * GetAsset through its Loaded call. A per-entry atomic state moves through NotLoaded, Loading,
 * Loaded, Disposing and Error. DisposeAsset only marks a loaded entry and queues it, and the
 * actual Disposed call happens later in ProcessDisposals, which Update runs outside simulation and
 * which Dispose also runs. Loading and disposing are serialized by one lock, and a guid not found
 * here is forwarded to FallbackResourceManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Deterministic;
using static Photon.Deterministic.Native;
using Quantum.Inspector;
using Quantum.Profiling;

namespace Quantum
{
	public class ResourceManagerStatic : IResourceManager, IDisposable
	{
		readonly Native.Allocator                                  _allocator;
		readonly bool                                       _allowDisposals;
		/// <summary>
		/// Filled only through AddAsset, and entries are never removed, so disposing an asset only
		/// changes its state.
		/// </summary>
		readonly Dictionary<AssetGuid, Entry>               _assets        = new Dictionary<AssetGuid, Entry>();
		/// <summary>
		/// Holds only assets with a non-empty Path.
		/// </summary>
		readonly Dictionary<string, AssetGuid>              _pathToGuid    = new Dictionary<string, AssetGuid>();
		/// <summary>
		/// DisposeAsset adds to this queue, possibly from other threads, and ProcessDisposals
		/// drains it.
		/// </summary>
		readonly SynchronizedQueue<Entry>                   _assetsToDispose    = new SynchronizedQueue<Entry>();
		/// <summary>
		/// Held while an asset's Loaded or Disposed runs, so no two of those calls overlap.
		/// </summary>
		readonly object                                     _loadGuard = new object();
		/// <summary>
		/// Set only while ProcessDisposals is inside Disposed or the disposing event for that guid,
		/// so GetAsset can detect a reload attempted during that window.
		/// </summary>
		AssetGuid                                           _assetBeingUnloaded;
		
		/// <summary>
		/// Queries for guids or paths missing here go to this manager, and FindNextAssetGuid also
		/// iterates its entries.
		/// </summary>
		public ResourceManagerStatic FallbackResourceManager { get; set; }

		public ResourceManagerStatic(Native.Allocator allocator, bool allowDisposals = true)
		{
			_allocator = allocator;
			_allowDisposals = allowDisposals;
		}
		
		public ResourceManagerStatic(AssetObject[] assets, Native.Allocator allocator, bool allowDisposals = true)
		{
			_allocator = allocator;
			_allowDisposals = allowDisposals;
			foreach (var asset in assets)
			{
				// Assets added here start as NotLoaded, so their Loaded call runs on the first
				// GetAsset.
				AddAsset(asset, false);
			}
		}
		
		public void AddAssets(IEnumerable<AssetObject> assets, bool areLoaded)
		{
			Assert.Check(assets != null);
			foreach (var asset in assets)
			{
				AddAsset(asset, areLoaded);
			}
		}
		
		public void AddAsset(AssetObject asset, bool isLoaded)
		{
			Assert.Check(AssetObjectUtils.IsNotNull(asset));
			Assert.Check(asset.Guid.IsValid);
			// Dictionary.Add throws on a duplicate guid, and the path index below throws on a
			// duplicate path.
			_assets.Add(asset.Guid, new Entry
			{
				Asset = asset, 
				State = new Task.AtomicEnum<AssetObjectState>(isLoaded ? AssetObjectState.Loaded : AssetObjectState.NotLoaded)
			});
			if (!string.IsNullOrEmpty(asset.Path))
			{
				_pathToGuid.Add(asset.Path, asset.Guid);
			}
		}

		public void Dispose()
		{
			ProcessDisposals();
		}

		/// <summary>
		/// Raised by ProcessDisposals for each asset it is about to unload, before Disposed runs, so
		/// caches (the FrameContext's asset cache) drop the asset and the next query loads it again.
		/// </summary>
		public event AssetObjectDisposingDelegate AssetObjectDisposing;
		
		public bool DisposeAsset(AssetGuid guid)
		{
			if (!_allowDisposals)
			{
				// With disposals turned off, this returns false without consulting the fallback.
				return false;
			}
			if (_assets.TryGetValue(guid, out var entry) == false)
			{
				return FallbackResourceManager?.DisposeAsset(guid) == true;
			}
			// Only a Loaded entry moves to Disposing and is queued, so repeated calls do not queue
			// it twice, and true is still returned for entries in other states.
			if (entry.State.TryCompareExchange(AssetObjectState.Disposing, AssetObjectState.Loaded)) {
				_assetsToDispose.Enqueue(entry);
			}
			return true;
		}

		public AssetObject GetAsset(AssetGuid guid)
		{
			if (_assets.TryGetValue(guid, out var entry) == false)
			{
				return FallbackResourceManager?.GetAsset(guid);
			}

			// Fast path without the lock for assets that are already loaded.
			if (entry.State.Value == AssetObjectState.Loaded)
			{
				Assert.Check(AssetObjectUtils.IsNotNull(entry.Asset));
				return entry.Asset;
			}
			
			lock (_loadGuard) {
			
				// Re-reads the state under the lock, because it may have changed since the
				// unlocked check.
				var state = entry.State.Value;
				
				// might be beaten by an other thread
				if (state == AssetObjectState.Loading) {
					return entry.Asset;
				}

				// if the same asset is getting queried between Dispose() and Update() reactivate it.
				if (state == AssetObjectState.Disposing) {
					// This can only fail on re-entry from the disposing event or from Disposed of
					// that same asset, since ProcessDisposals holds this lock.
					Assert.Always(guid != _assetBeingUnloaded, $"Trying to load an asset while it's being disposed");
					// The entry stays in the queue, and ProcessDisposals skips it because its
					// state is no longer Disposing.
					entry.State.Exchange(AssetObjectState.Loaded);
					return entry.Asset;
				}

				entry.State.Exchange(AssetObjectState.Loading);
				try {
					entry.Asset.Loaded(this, _allocator);
					entry.State.Exchange(AssetObjectState.Loaded);
					return entry.Asset;
				}
				catch {
					// Error is not handled specially above, so a later GetAsset tries Loaded
					// again.
					entry.State.Exchange(AssetObjectState.Error);
					throw;
				} 
			}
		}

		public bool LoadAssetAsync(AssetGuid guid)
		{
			// Starts no loading and only reports whether the guid is known here or in the
			// fallback.
			return _assets.ContainsKey(guid) || FallbackResourceManager?.LoadAssetAsync(guid) == true;
		}

		public AssetGuid GetAssetGuid(string path)
		{
			if (_pathToGuid.TryGetValue(path, out var guid))
			{
				return guid;
			}
			if (FallbackResourceManager != null)
			{
				return FallbackResourceManager.GetAssetGuid(path);
			}
			// Returns the default guid when neither this manager nor its fallback knows the path.
			return default;
		}

		public Type GetAssetType(AssetGuid guid)
		{
			if (_assets.TryGetValue(guid, out var entry))
			{
				return entry.Asset.GetType();
			}
			
			if (FallbackResourceManager != null)
			{
				return FallbackResourceManager.GetAssetType(guid);
			}
			
			return null;
		}

		public bool FindNextAssetGuid(ref AssetObjectQuery query, out AssetGuid guid)
		{
			// store or retrieve enumerator in/from the query (requires classes/boxing)
			var enumerator = (IEnumerator<KeyValuePair<AssetGuid, Entry>>) query.ResourceManagerStateObj;
			
			if (enumerator == null)
			{
				IEnumerable<KeyValuePair<AssetGuid, Entry>> enumerable =_assets;
				
				if (FallbackResourceManager != null)
				{
					// Only the fallback's own entries are appended, and a fallback of the fallback
					// is not included.
					enumerable = enumerable.Concat(FallbackResourceManager._assets);
				}
				query.ResourceManagerStateObj = enumerator = enumerable.GetEnumerator();
			}

			while (enumerator.MoveNext())
			{
				var entry = enumerator.Current.Value;
				
				// test asset type
				if (query.IsMatch(entry.Asset) == false)
					continue;

				// test state
				if (query.IsMatch(entry.State.Value) == false)
					continue;

				guid = enumerator.Current.Key;
				return true;
			}

			guid = default;
			return false;
		}

		public void Update(bool inSimulation = false, in Profiler profiler = default)
		{
			// Disposals run only outside simulation, while the fallback is updated in both cases.
			if (inSimulation == false)
			{
				ProcessDisposals();
			}
			
			FallbackResourceManager?.Update(inSimulation, in profiler);
		}

		public AssetObjectState GetAssetState(AssetGuid guid)
		{
			if (_assets.TryGetValue(guid, out var entry))
			{
				return entry.State.Value;
			}
			if (FallbackResourceManager != null)
			{
				return FallbackResourceManager.GetAssetState(guid);
			}
			return AssetObjectState.NotFound;
		}

		public void ProcessDisposals() {
			// Returns early when the queue is empty, so the lock is never taken.
			if (_assetsToDispose.TryDequeue(out var entry) == false) {
				return;
			}
			
			List<Exception> exceptions = null;
			
			lock (_loadGuard) {
				do {
					// Skips entries that GetAsset reactivated after they were queued.
					if (entry.State.Value != AssetObjectState.Disposing) {
						continue;
					}
					
					_assetBeingUnloaded = entry.Asset.Guid;
					try {
						// The event fires before Disposed so listeners drop the asset while it is
						// still valid.
						AssetObjectDisposing?.Invoke(entry.Asset.Guid);
						entry.Asset.Disposed(this, _allocator);
						entry.State.Exchange(AssetObjectState.NotLoaded);
					} catch (Exception e) {
						// A failed disposal marks only this entry as Error, the rest of the queue
						// is still processed, and all failures are thrown together after the lock
						// is released.
						entry.State.Exchange(AssetObjectState.Error);
						(exceptions ??= new List<Exception>()).Add(e);
					} finally {
						_assetBeingUnloaded = default;
					}
				} while (_assetsToDispose.TryDequeue(out entry));
			}
			
			if (exceptions != null) {
				throw new AggregateException(exceptions);
			}
		}


		private class Entry
		{
			public Task.AtomicEnum<AssetObjectState> State;
			public AssetObject Asset;
		}
	}
}
