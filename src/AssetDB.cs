using System;
using System.Collections.Generic;

namespace Quantum {
  /// <summary>
  /// Simple wrapper around <see cref="IResourceManager"/>.
  /// </summary>
  [System.Obsolete("Use ResourceManager instead")]
  public readonly ref struct AssetDB {
    /// <summary>
    /// The resource manager instance.
    /// </summary>
    public readonly IResourceManager ResourceManager;

    /// <summary>
    /// Initializes a new AssetDB instance.
    /// </summary>
    /// <param name="manager"></param>
    public AssetDB(IResourceManager manager) {
      // A ref struct cannot be boxed or stored on the heap, so this wrapper lives only on the
      // stack.
      ResourceManager = manager;
    }

    /// <summary>
    /// Returns an instance of <see cref="AssetObject"/> with the type defined via <paramref name="guid"/>.
    /// </summary>
    /// <param name="guid">The unique id to identify the asset content.</param>
    /// <returns>AssetObject</returns>
    [System.Obsolete("Use ResourceManager.GetAsset instead")]
    public AssetObject FindAsset(AssetGuid guid) {
      // An invalid or dynamic guid returns null without querying the manager.
      return guid.IsValid && !guid.IsDynamic ? ResourceManager.GetAsset(guid) : null;
    }

    /// <summary>
    /// Returns an instance of <see cref="AssetObject"/> with the type defined via id.
    /// </summary>
    /// <param name="path">The path to find a <see cref="AssetObject"/> deterministically converted from a Unity asset.</param>
    /// <returns>AssetObject</returns>
    [System.Obsolete("Use ResourceManager.GetAsset instead")]
    public AssetObject FindAsset(String path) {
      // Path lookups are passed to the manager without any guard.
      return ResourceManager.GetAsset(path);
    }

    /// <summary>
    /// Starts loading an asset.  
    /// </summary>
    /// <param name="guid">Unique asset identifier.</param>
    /// <returns></returns>
    [System.Obsolete("Use ResourceManager.LoadAssetAsync instead")]
    public bool LoadAsset(AssetGuid guid) {
      // A guid that is invalid or dynamic returns false and never starts a load.
      return guid.IsValid && !guid.IsDynamic && ResourceManager.LoadAssetAsync(guid);
    }

    /// <summary>
    /// Dispose a loaded asset.
    /// </summary>
    [System.Obsolete("Use ResourceManager.DisposeAsset instead")]
    public Boolean DisposeAsset(AssetGuid guid) {
      // This applies the same guid guard as LoadAsset. The path overload below has no such check.
      return guid.IsValid && !guid.IsDynamic && ResourceManager.DisposeAsset(guid);
    }

    /// <summary>
    /// Dispose a loaded asset.
    /// </summary>
    [System.Obsolete("Use ResourceManager.DisposeAsset instead")]
    public bool DisposeAsset(String path) {
      return ResourceManager.DisposeAsset(path);
    }

    /// <summary>
    /// Returns all currently loaded and accessible asset instances.
    /// </summary>
    [System.Obsolete("Use ResourceManager.GetAllLoadedAssets instead")]
    public IEnumerable<AssetObject> LoadedAssets => ResourceManager.GetAllLoadedAssets();
  }
}
