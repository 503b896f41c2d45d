/*
 * Keeps runtime-created assets under dynamic guids (the top bit of the 64-bit value set) in an
 * immutable Head that holds a guid-to-refcounted-asset map and a path-to-guid map. Each mutation
 * builds a new Head from the current one and publishes it with a compare-and-swap retry loop, so
 * readers work on one consistent snapshot without locks. Outside legacy mode, assets get Loaded
 * when added and Disposed when their shared reference count reaches zero. Databases linked by
 * CopyFrom share wrappers and raise their counts. Non-dynamic guids and unknown paths are
 * forwarded to StaticResourceManager through the IResourceManager implementation.
 */
namespace Quantum {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;
  
  public sealed class DynamicAssetDB : IResourceManager {
    /// <summary>
    /// Snapshot of both maps that is replaced as a whole, so ByGuid and PathToGuid are always
    /// published together and describe the same set of assets.
    /// </summary>
    class Head {
      public readonly PersistentMap<AssetGuid, AssetObjectRefCounter> ByGuid;
      public readonly PersistentMap<string, AssetGuid> PathToGuid;

      public Head(PersistentMap<AssetGuid, AssetObjectRefCounter> byGuid, PersistentMap<string, AssetGuid> pathToGuid) {
        ByGuid     = byGuid;
        PathToGuid = pathToGuid;
      }

      public Head() : this(new PersistentMap<AssetGuid, AssetObjectRefCounter>(), new PersistentMap<string, AssetGuid>()) {
      }
    }

    Head          _head;
    /// <summary>
    /// Highest dynamic guid issued so far, stored without the dynamic flag; new guids are its
    /// increment with the flag ORed back in.
    /// </summary>
    long          _lastGuid;
    /// <summary>
    /// Set while CheckedDisposeAllAssets runs Disposed callbacks; adds then throw, and DisposeAsset
    /// only reports presence, so callbacks cannot change the Head being visited.
    /// </summary>
    bool          _beingDisposed;

    public readonly Native.Allocator Allocator;
    public readonly bool IsLegacyModeEnabled;

    const int FormatVersion = 1;

    public DynamicAssetDB(Native.Allocator allocator, bool isLegacyMode = false, AssetGuid? lastGuid = null) {
      _head = new Head();
      // A supplied last guid must be dynamic, because StripDynamicFlag throws otherwise; its flag
      // is removed so the counter stays a plain count.
      _lastGuid = lastGuid.HasValue ? StripDynamicFlag(lastGuid.Value) : 0L;
      IsLegacyModeEnabled = isLegacyMode;
      Allocator = allocator;
    }
    
    /// <summary>
    /// Shares the other database's Head and counter through CopyFrom, which outside legacy mode
    /// also adds a reference to every shared asset.
    /// </summary>
    public DynamicAssetDB(DynamicAssetDB other) {
      IsLegacyModeEnabled   = other.IsLegacyModeEnabled;
      Allocator             = other.Allocator;
      StaticResourceManager = other.StaticResourceManager;
      CopyFrom(other);
    }

    public bool IsEmpty {
      get {
        return _head.ByGuid.Count == 0;
      }
    }

    public AssetGuid NextGuid {
      // Peeks at the guid the next AddAsset would assign without reserving it; with _lastGuid 5 it
      // returns 6 with the top bit set. Another thread may take that value first.
      get { return new AssetGuid(_lastGuid + 1 | long.MinValue); }
    }

    /// <summary>
    /// Assigns a fresh dynamic guid to an asset that has none, stores it with reference count 1,
    /// and then calls Loaded unless legacy mode is on.
    /// </summary>
    public AssetGuid AddAsset(AssetObject asset) {
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      if (asset.Guid.IsValid) {
        throw new ArgumentException("Guid already set", nameof(asset));
      }

      // Generate a new global ID.
      asset.Guid = (AssetGuid)(Interlocked.Increment(ref _lastGuid) | long.MinValue);
      AddAssetWithValidDynamicGuid(asset);

      // Call the Loaded() callback only if this class is not use in the legacy mode.
      if (!IsLegacyModeEnabled) {
        asset.Loaded(this, Allocator);
      }
      return asset.Guid;
    }

    /// <summary>
    /// Inserts an asset whose dynamic guid is already set, as AddAsset and Deserialize do, without
    /// calling Loaded. The guid may not exceed the last issued one, so it cannot collide with guids
    /// handed out later.
    /// </summary>
    public void AddAssetWithValidDynamicGuid(AssetObject asset) {
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      // StripDynamicFlag also throws here if the guid lacks the dynamic bit.
      if (_lastGuid < StripDynamicFlag(asset.Guid)) {
        throw new ArgumentException("Guid out of range", nameof(asset));
      }
      if (_beingDisposed) {
        throw new InvalidOperationException($"Cannot add asset {asset.Guid} while disposing the DB");
      }
      var refCounter = new AssetObjectRefCounter(asset, 1);
      Head currentHead;
      Head newHead;
      // Rebuilds the Head from whatever is current and publishes it only if no other thread
      // swapped it in between; otherwise it retries against the newer Head.
      do {
        currentHead = this._head;
        newHead     = new Head(
          currentHead.ByGuid.Add(asset.Guid, refCounter),
          asset.HasPath ? currentHead.PathToGuid.Add(asset.Path, asset.Guid) : currentHead.PathToGuid);
      } while (Interlocked.CompareExchange(ref _head, newHead, currentHead) != currentHead);
    }

    /// <summary>
    /// Puts a new asset object under an existing dynamic guid, gives it that guid and the old path,
    /// and returns the replaced asset. If the same object is already stored, it returns early
    /// without callbacks.
    /// </summary>
    public AssetObject ReplaceAsset(AssetGuid guid, AssetObject asset) {
      if (!guid.IsDynamic) {
        throw new ArgumentException("Guid not dynamic", nameof(guid));
      }
      if (AssetObjectUtils.IsNull(asset)) {
        throw new ArgumentNullException(nameof(asset));
      }
      if (asset.Guid.IsValid || asset.HasPath) {
        throw new ArgumentException("Asset can't have guid or path assigned", nameof(asset));
      }
      var refCounter = new AssetObjectRefCounter(asset, 1);
      Head currentHead;
      Head newHead;
      AssetObjectRefCounter replacedAsset = default;
      AssetGuid replacedPathGuid          = default;
      do {
        currentHead = this._head;

        // Swap assets in the dictionary based on guids.
        var newByGuid = currentHead.ByGuid.Set(guid, refCounter, ref replacedAsset);
        Assert.Check(replacedAsset != null);
        Assert.Check(replacedAsset.Guid == guid);
        // Return immediately if the old an new assets are the same.
        if (AssetObjectUtils.AreSame(replacedAsset.Asset, asset)) {
          return asset;
        }

        // Update the mapping in the path-to-guid dictionary if the paths are set.
        var newPathToGuid = currentHead.PathToGuid;
        if (replacedAsset.HasPath) {
          newPathToGuid = newPathToGuid.Set(replacedAsset.Path, guid, ref replacedPathGuid);
        }

        // Create and swap the new DB state.
        newHead = new Head(newByGuid, newPathToGuid);
      } while (Interlocked.CompareExchange(ref _head, newHead, currentHead) != currentHead);

      // Rewrite guid and path variables (same as in AddAsset() and Deserialize()).
      asset.Guid = guid;
      // The new asset takes over the old path, so path lookups keep resolving to this guid.
      asset.Path = replacedAsset.Path;

      // Call the Loaded() callback for the new asset and the Disposed() for the old one if the class is not used in the
      // legacy mode. The position of these callbacks can be checked against the same callbacks in the AddAsset() and
      // DisposeAsset() methods. The semantics should be really similar. Basically replacing is conceptually the same
      // as removing followed by adding to a map.
      if (!IsLegacyModeEnabled) {
        asset.Loaded(this, Allocator);

        // The old wrapper is released, not disposed outright; if a copied database still shares
        // it, Disposed waits for the last holder.
        CheckedDispose(replacedAsset);
      }
      return replacedAsset.Asset;
    }

    /// <summary>
    /// Removes an asset by dynamic guid from both maps and releases its reference; returns false if
    /// the guid is not stored.
    /// </summary>
    public bool DisposeAsset(AssetGuid guid) {
      if (!guid.IsDynamic) {
        throw new ArgumentException("Guid not dynamic", nameof(guid));
      }
      if (_beingDisposed) {
        // During a full disposal the Head is left untouched, and the call only answers whether the
        // guid is stored.
        return _head.ByGuid.TryFind(guid, out _);
      }
      AssetObjectRefCounter removedAsset = default;
      Head currentHead;
      Head newHead;
      do {
        currentHead = this._head;

        // Remove in the guid-to-asset dictionary.
        var newByGuid = currentHead.ByGuid.TryRemove(guid, ref removedAsset);
        // A null map from TryRemove means the guid was absent, so nothing is swapped.
        if (newByGuid == null) {
          return false;
        }

        Assert.Check(removedAsset != null);

        // Remove from the path map (if path assigned).
        var newPathToGuid = currentHead.PathToGuid;
        if (removedAsset.HasPath) {
          AssetGuid removedGuid = default;
          newPathToGuid = newPathToGuid.TryRemove(removedAsset.Path, ref removedGuid);
          // An asset with a path must also be in the path map under the same guid, and a mismatch
          // fails the assertion instead of leaving stale path entries.
          Assert.Always(newPathToGuid != null, "Failed to remove asset {0}", removedAsset.Path);
          Assert.Always(guid == removedGuid, "The removed asset has a different guid {0} != {1}", guid, removedGuid);
        }

        // Create and swap the new DB state.
        newHead = new Head(newByGuid, newPathToGuid);

      } while (Interlocked.CompareExchange(ref _head, newHead, currentHead) != currentHead);

      // Dispose the asset if not in the legacy mode.
      if (!IsLegacyModeEnabled) {
        CheckedDispose(removedAsset);
      }

      return true;
    }

    /// <summary>
    /// Makes this database share the other's Head and guid counter. Outside legacy mode every asset
    /// in the other Head gains a reference before this database's own assets lose one. Wrappers
    /// present in both therefore never reach zero in between and are not disposed.
    /// </summary>
    public void CopyFrom(DynamicAssetDB other) {
      if (ReferenceEquals(this, other)) {
        return;
      }

      if (!ReferenceEquals(_head, other._head)) {
        if (!IsLegacyModeEnabled) {

          if (!other.IsEmpty) {
            using var profilerScope = Profiling.HostProfiler.Markers.DynamicDBCopyFromIncrementAll.Start();

            other._head.ByGuid.Visit(delegate(AssetGuid guid, AssetObjectRefCounter wrapper) {
              var refCount = Interlocked.Increment(ref wrapper.RefCount);
              Assert.Check(refCount >= 0);
            });
          }

          // _head is still null when this is called from the copy constructor, which has no assets
          // of its own to release.
          if (_head != null && !IsEmpty) {
            using var profilerScope = Profiling.HostProfiler.Markers.DynamicDBCopyFromDisposeAll.Start();
            CheckedDisposeAllAssets();
          }
        }

        _head = other._head;
      }
      // The counter is copied even when both databases already share the same Head.
      _lastGuid = other._lastGuid;
    }

    [Obsolete("Use Deserialize(byte[], IAssetSerializer) instead")]
    [LastSupportedVersion("3.0")]
    public void Deserialize(byte[] bytes, IAssetSerializer assetSerializer, Native.Allocator allocator) {
      Deserialize(bytes, assetSerializer);
    }
    
    /// <summary>
    /// Reads a 4-byte format version and an 8-byte last guid, then hands the rest of the bytes to
    /// the serializer. A version newer than FormatVersion is rejected before any state changes.
    /// </summary>
    public void Deserialize(byte[] bytes, IAssetSerializer assetSerializer) {
      var offset = 0;
      var formatVer = BitConverter.ToInt32(bytes, offset);
      offset += 4;
      if (formatVer > FormatVersion) {
        throw new InvalidOperationException($"Format verison not supported: {formatVer}");
      }

      // The counter is restored before the assets are added, so the range check in
      // AddAssetWithValidDynamicGuid accepts every stored guid.
      _lastGuid = BitConverter.ToInt64(bytes, offset);
      offset   += 8;

      if (!IsLegacyModeEnabled) {
        // Existing assets are released before the Head is reset, so they receive Disposed as if
        // the database had been cleared.
        CheckedDisposeAllAssets();
      }

      _head = new Head();

      // Scope for the memory stream.
       using (var stream = new MemoryStream(bytes, offset, bytes.Length - offset, false)) {
        var assets = assetSerializer.DeserializeAssets(stream);

        // First, add all assets to make sure all references between each other are set up correctly.
        foreach (var asset in assets) {
          AddAssetWithValidDynamicGuid(asset);
        }

        // Second, call the Loaded() for each asset.
        foreach (var asset in assets) {
          asset.Loaded(this, Allocator);
        }
      }
    }

    public byte[] Serialize(IAssetSerializer serializer) {
      Serialize(serializer, out var header, out var assets);
      var result = new byte[header.Length + assets.Length];
      Array.Copy(header, 0, result, 0, header.Length);
      Array.Copy(assets, 0, result, header.Length, assets.Length);
      return result;
    }

    /// <summary>
    /// The 12-byte header holds the format version as a 4-byte int followed by the last guid as an
    /// 8-byte long, matching what Deserialize reads.
    /// </summary>
    public void Serialize(IAssetSerializer serializer, out byte[] header, out byte[] assets) {
      header = new byte[12];
      int offset = 0;

      offset += ByteUtils.WriteBytes(FormatVersion, header, offset);
      offset += ByteUtils.WriteBytes(_lastGuid, header, offset);

      Assert.Check(offset == header.Length);

      // Scope for the memory stream.
      using (var stream = new MemoryStream()) {
        serializer.SerializeAssets(stream, Assets.ToArray());
        assets = stream.ToArray();
      }
    }
    
    public AssetEnumerable Assets => new AssetEnumerable(this);

    /// <summary>
    /// Only dynamic guids are meant to be looked up here; a missing guid and an asset of another
    /// type both yield null.
    /// </summary>
    public T FindAsset<T>(AssetGuid guid) where T : AssetObject {
      Assert.Check(guid.IsDynamic, "Guid not dynamic");
      if (_head.ByGuid.TryFind(guid, out AssetObjectRefCounter wrapper)) {
        return wrapper.Asset as T;
      }
      return null;
    }

    public AssetObject FindAsset(AssetGuid guid) => FindAsset<AssetObject>(guid);

    /// <summary>
    /// Resolves the path through PathToGuid and then looks up the guid, and each step reads _head
    /// separately.
    /// </summary>
    public T FindAsset<T>(string path) where T : AssetObject {
      if (path == null) {
        throw new ArgumentNullException(nameof(path));
      }
      if (_head.PathToGuid.TryFind(path, out var guid)) {
        return FindAsset<T>(guid);
      }
      return null;
    }

    public AssetObject FindAsset(string path) => FindAsset<AssetObject>(path);

    /// <summary>
    /// Any stored guid counts as Loaded; this database has no intermediate state.
    /// </summary>
    public AssetObjectState GetAssetState(AssetGuid guid) {
      if (_head.ByGuid.TryFind(guid, out var wrapper)) {
        return AssetObjectState.Loaded;
      }
      return AssetObjectState.NotFound;
    }
    
    /// <summary>
    /// Releases one reference to every asset and clears the Head; in legacy mode the Head is kept
    /// and no asset is notified.
    /// </summary>
    public void Dispose() {
      // In the legacy mode we don't notify the AssetObjects.
      if (IsLegacyModeEnabled) {
        return;
      }

      CheckedDisposeAllAssets();
      _head = new Head();
    }

    /// <summary>
    /// Decrements the shared count and calls Disposed only when it reaches zero, so an asset shared
    /// with copies is disposed once, by the last holder.
    /// </summary>
    void CheckedDispose(AssetObjectRefCounter asset) {
      Assert.Check(!IsLegacyModeEnabled);

      var refCount = Interlocked.Decrement(ref asset.RefCount);
      Assert.Check(refCount >= 0);
      if (refCount == 0) {
        asset.Asset.Disposed(this, Allocator);
      }
    }

    void CheckedDisposeAllAssets() {
      Assert.Check(!IsLegacyModeEnabled);
      Assert.Check(!_beingDisposed);

      try {
        _beingDisposed = true;
        _head.ByGuid.Visit((guid, wrapper, db) => db.CheckedDispose(wrapper), this);
      } finally {
        // The finally clears the flag even if a Disposed callback throws, so later adds are not
        // blocked.
        _beingDisposed = false;
      }
    }

    /// <summary>
    /// Returns the counter part of a dynamic guid: clearing the sign bit turns long.MinValue | 6
    /// back into 6. A non-dynamic guid throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static long StripDynamicFlag(AssetGuid guid) {
      if (!guid.IsDynamic) {
        throw new ArgumentException("Guid not dynamic", nameof(guid));
      }
      return guid.Value & ~long.MinValue;
    }

    #region IResourceManager Interface

    /// <summary>
    /// Fallback for guids and paths this database does not hold; while it is null, such lookups
    /// return null, false or default.
    /// </summary>
    internal IResourceManager StaticResourceManager { get; set; }

    AssetObject IResourceManager.GetAsset(AssetGuid guid) {
      if (guid.IsDynamic) {
        return FindAsset(guid);
      } else if (StaticResourceManager != null) {
        return StaticResourceManager.GetAsset(guid);
      } else {
        return null;
      }
    }
    
    bool IResourceManager.LoadAssetAsync(AssetGuid guid) {
      if (guid.IsDynamic) {
        return AssetObjectUtils.IsNotNull(FindAsset(guid));
      } else if (StaticResourceManager != null) {
        return StaticResourceManager.LoadAssetAsync(guid);
      } else {
        return false;
      }
    }
    
    /// <summary>
    /// Paths are checked in the local map first, whatever kind of guid they map to, and only then
    /// in the static manager.
    /// </summary>
    AssetGuid IResourceManager.GetAssetGuid(string path) {
      if (_head.PathToGuid.TryFind(path, out AssetGuid guid)) {
        return guid;
      } else if (StaticResourceManager != null) {
        return StaticResourceManager.GetAssetGuid(path);
      } else {
        return default;
      }
    }
    
    Type IResourceManager.GetAssetType(AssetGuid guid) {
      if (guid.IsDynamic) {
        return FindAsset(guid)?.GetType();
      } else if (StaticResourceManager != null) {
        return StaticResourceManager.GetAssetType(guid);
      } else {
        return null;
      }
    }

    /// <summary>
    /// On the first call the enumerator is stored in the query, and later calls resume it, so
    /// successive calls walk the ByGuid map taken at that first call and return the next matching
    /// guid.
    /// </summary>
    bool IResourceManager.FindNextAssetGuid(ref AssetObjectQuery query, out AssetGuid guid) {
      var db = (IEnumerator<KeyValuePair<AssetGuid, AssetObjectRefCounter>>)query.ResourceManagerStateObj;
      if (db == null) {
        query.ResourceManagerStateObj = db = _head.ByGuid.GetEnumerator();
      }

      while (db.MoveNext()) {
        var current = db.Current;
        // Every stored asset counts as Loaded, so this checks whether the query accepts loaded
        // assets at all.
        if (!query.IsMatch(AssetObjectState.Loaded)) {
          continue;
        }
        if (!query.IsMatch(current.Value.Asset)) {
          continue;
        }

        guid = current.Key;
        return true;
      }

      guid = default;
      return false;
    }

    /// <summary>
    /// Disposal events and Update are not offered, and subscribing or calling them throws.
    /// </summary>
    event AssetObjectDisposingDelegate IResourceManager.AssetObjectDisposing {
      add => throw new NotSupportedException();
      remove => throw new NotSupportedException();
    }
    
    void IResourceManager.Update(bool inSimulation, in Profiling.Profiler profiler) {
      throw new NotSupportedException();
    }

    bool IResourceManager.DisposeAsset(AssetGuid guid) {
      if (guid.IsDynamic) {
        return DisposeAsset(guid);
      } else if (StaticResourceManager != null) {
        return StaticResourceManager.DisposeAsset(guid);
      } else {
        return false;
      }
    }
    
    #endregion

    #region Helper Types

    /// <summary>
    /// Enumerates the assets of the Head that is current when enumeration starts.
    /// </summary>
    public readonly struct AssetEnumerable : IEnumerable<AssetObject> {
      public AssetEnumerable(DynamicAssetDB db) => _db = db;
      readonly DynamicAssetDB _db;
      
      IEnumerator<AssetObject> IEnumerable<AssetObject>.GetEnumerator() => GetEnumerator();
      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

      AssetEnumerator GetEnumerator() => new AssetEnumerator(_db._head.ByGuid);

      public AssetObject[] ToArray() {
        // The array is sized and filled from the same Head, read once here, so a concurrent swap
        // cannot make the two counts differ.
        var byGuid     = _db._head.ByGuid;
        var assetArray = new AssetObject[byGuid.Count];
        var i = 0;
        using (var iterator = new AssetEnumerator(byGuid)) {
          while (iterator.MoveNext()) {
            assetArray[i++] = iterator.Current;
          }
        }
        return assetArray;
      }
    }

    /// <summary>
    /// Adapts the persistent map's enumerator to yield only the asset objects. Current is null
    /// before the first MoveNext, and Reset is not supported.
    /// </summary>
    public struct AssetEnumerator : IEnumerator<AssetObject> {
      PersistentMap<AssetGuid, AssetObjectRefCounter>.Enumerator _enumerator;

      internal AssetEnumerator(PersistentMap<AssetGuid, AssetObjectRefCounter> map) {  
        Current = null;
        _enumerator = map.GetEnumerator();
      }

      public bool MoveNext() {
        if (!_enumerator.MoveNext()) {
          return false;
        }
        Current = _enumerator.Current.Value.Asset;
        return true;
      }

      public void Reset() {
        throw new NotSupportedException();
      }

      public AssetObject Current        { get; private set; }
      object             IEnumerator.Current => Current;

      /// <summary>
      /// Forwards disposal to the map enumerator, which ToArray triggers through its using block.
      /// </summary>
      public void Dispose() => _enumerator.Dispose();
    }

    #endregion
  }
}
