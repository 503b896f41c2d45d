/*
 * Extensions over IResourceManager that turn paths and asset references into guid-based calls and
 * drive asset queries. Path helpers resolve the guid with GetAssetGuid first and treat an invalid
 * guid as a miss. Query helpers call FindNextAssetGuid repeatedly with the same query, which
 * carries the manager's iteration state between calls, and dispose the query in a finally block.
 * The generic TResourceManager parameter lets struct managers be called through the constraint
 * without boxing.
 */
namespace Quantum {
  using System.Collections.Generic;
  using Photon.Deterministic;

  public static class IResourceManagerExtensions {
    
    /// <summary>
    /// Resolves only by the reference's guid.
    /// </summary>
    public static AssetObject GetAsset<TResourceManager>(this TResourceManager resourceManager, AssetRef assetRef) 
    where TResourceManager : IResourceManager {
      return resourceManager.GetAsset(assetRef.Id);
    }
    
    /// <summary>
    /// Wraps the guid in an AssetRef and defers to that overload.
    /// </summary>
    public static bool TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, AssetGuid assetGuid, out T result) 
    where TResourceManager : IResourceManager 
    where T : AssetObject {
      return TryGetAsset(resourceManager, new AssetRef(assetGuid), out result);
    }
    
    public static bool TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, AssetRef assetRef, out T result) 
    where TResourceManager : IResourceManager 
    where T : AssetObject {
      var guid = assetRef.Id;
      var asset = resourceManager.GetAsset(guid);
      // The type test makes both a missing asset and an asset of another type return false with
      // result set to null.
      if (asset is T casted) {
        result = casted;
        return true;
      }
      result = null;
      return false;
    }
    
    public static bool TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, AssetRef<T> assetRef, out T result) 
    where TResourceManager : IResourceManager 
    where T : AssetObject {
      var asset = resourceManager.GetAsset(assetRef.Id);
      if (asset is T casted) {
        result = casted;
        return true;
      }
      result = null;
      return false;
    }
    
    public static bool TryGetAsset<TResourceManager, T>(this TResourceManager resourceManager, string assetPath, out T result) 
    where TResourceManager : IResourceManager 
    where T : AssetObject {
      // Uses the path overload of GetAsset below, so an unknown path and a wrong type both give
      // false.
      var asset = resourceManager.GetAsset(assetPath);
      if (asset is T casted) {
        result = casted;
        return true;
      }
      result = null;
      return false;
    }

    public static bool DisposeAsset<TResourceManager>(this TResourceManager resourceManager, string assetPath) 
    where TResourceManager : IResourceManager {
      // An unknown path yields an invalid guid, which is reported as false without calling
      // DisposeAsset.
      var guid = resourceManager.GetAssetGuid(assetPath);
      
      if (!guid.IsValid) {
        return false;
      }

      return resourceManager.DisposeAsset(guid);
    }
    
    public static AssetObject GetAsset<TResourceManager>(this TResourceManager resourceManager, string assetPath) 
    where TResourceManager : IResourceManager {
      var guid = resourceManager.GetAssetGuid(assetPath);
      
      // An invalid guid from the path lookup short-circuits to null without asking the manager by
      // guid.
      if (!guid.IsValid) {
        return null;
      }

      return resourceManager.GetAsset(guid);
    }
    
    public static bool LoadAssetAsync<TResourceManager>(this TResourceManager resourceManager, string assetPath) 
    where TResourceManager : IResourceManager {
      var guid = resourceManager.GetAssetGuid(assetPath);
      
      // An invalid guid short-circuits to false here as well.
      if (!guid.IsValid) {
        return false;
      }

      return resourceManager.LoadAssetAsync(guid);
    }
    
    #region FindAssetGuid / GetAssets
    
    /// <summary>
    /// Use the <paramref name="resourceManager"/> to find the first match for the given
    /// <paramref name="query"/> and return its asset unique id. Returns the default guid if not found.
    /// </summary>
    public static AssetGuid FindAssetGuid<TResourceManager>(this TResourceManager resourceManager, 
      AssetObjectQuery query) where TResourceManager : IResourceManager {
      try {
        // The query must be fresh because FindNextAssetGuid stores iteration state in it; the
        // finally releases that state whether a match is found, none is, or an exception is
        // thrown.
        Assert.Check(!query.IsUsed);
        if (resourceManager.FindNextAssetGuid(ref query, out var guid)) {
          return guid;
        }
        return default;
      } finally {
        // Disposes the local copy that was updated by ref, since that copy holds the state the
        // manager stored.
        query.Dispose();
      }
    }

    /// <summary>
    /// Use the <paramref name="resourceManager"/> to find all matches for the given
    /// <paramref name="query"/> and copy the assets unique ids to the reusable <paramref name="result"/>.
    /// </summary>
    public static void FindAssetGuids<TResourceManager>(this TResourceManager resourceManager, AssetObjectQuery query,
      List<AssetGuid> result) where TResourceManager : IResourceManager {
      try {
        Assert.Check(!query.IsUsed);
        // Each call resumes where the previous one stopped, and the loop ends when the manager
        // reports no further match. Guids are appended, so entries already in result are kept.
        while (resourceManager.FindNextAssetGuid(ref query, out var guid)) {
          result.Add(guid);
        }
      } finally {
        query.Dispose();
      }
    }

    /// <inheritdoc cref="FindAssetGuids{TResourceManager}(TResourceManager,AssetObjectQuery,System.Collections.Generic.List{AssetGuid})"/>
    public static List<AssetGuid> FindAssetGuids<TResourceManager>(this TResourceManager resourceManager,
      AssetObjectQuery query) where TResourceManager : IResourceManager {
      var result = new List<AssetGuid>();
      FindAssetGuids(resourceManager, query, result);
      return result;
    }

    public static List<AssetObject> GetAssets<TResourceManager>(this TResourceManager resourceManager, AssetObjectQuery query) 
      where TResourceManager : IResourceManager {
      var result = new List<AssetObject>();
      GetAssets(resourceManager, query, result);
      return result;
    }

    public static void GetAssets<TResourceManager>(this TResourceManager resourceManager, 
      AssetObjectQuery query, List<AssetObject> result) 
      where TResourceManager : IResourceManager {
      try {
        Assert.Check(!query.IsUsed);
        while (resourceManager.FindNextAssetGuid(ref query, out var guid)) {
          // Each match is fetched again by its guid, so the list holds asset objects rather than
          // ids.
          result.Add(resourceManager.GetAsset(guid));
        }
      } finally {
        query.Dispose();
      }
    }
    
    public static List<AssetObject> LoadAllAssets<TResourceManager>(this TResourceManager resourceManager) 
      where TResourceManager : IResourceManager {
      var result = new List<AssetObject>();
      // Passes a default query, so which assets are returned depends on how the query and the
      // manager treat it.
      GetAssets(resourceManager, default, result);
      return result;
    }

    public static List<AssetObject> GetAllLoadedAssets<TResourceManager>(this TResourceManager resourceManager) 
      where TResourceManager : IResourceManager  {
      var result = new List<AssetObject>();
      // Runs the same loop with a query built from null and true.
      GetAssets(resourceManager, new AssetObjectQuery(null, true), result);
      return result;
    }
    
    #endregion
    
    #region Deprecated
    
    /// <summary>
    /// Every overload in this region ignores mainThread and forwards to the current method with the
    /// same remaining arguments.
    /// </summary>
    [System.Obsolete]
    public static List<AssetObject> LoadAllAssets(this IResourceManager resourceManager, bool mainThread) {
      return LoadAllAssets(resourceManager);
    }

    [System.Obsolete]
    public static AssetObject GetAsset(this IResourceManager resourceManager,
      AssetGuid assetGuid, bool mainThread) {
      return resourceManager.GetAsset(assetGuid);
    }
    
    [System.Obsolete]
    public static AssetObject GetAsset(this IResourceManager resourceManager, string assetPath, bool mainThread) {
      return resourceManager.GetAsset(assetPath);
    }
    
    [System.Obsolete]
    public static bool LoadAssetAsync(this IResourceManager resourceManager, AssetGuid assetGuid, bool mainThread) {
      return resourceManager.LoadAssetAsync(assetGuid);
    }
    
    #endregion
  }
}
