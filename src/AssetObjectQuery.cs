/*
 * Filters assets by an optional loaded flag and an optional base type, and a null filter field
 * matches everything. It also carries two fields where a resource manager can keep enumeration
 * state, which Dispose releases.
 */
namespace Quantum {
  using System;
  
  /// <summary>
  /// Helper for AssetObjectQuery.
  /// </summary>
  public struct AssetObjectQuery : IDisposable {
    public Boolean?          Loaded;
    public Type              Type;

    public int  ResourceManagerStateValue;
    public object ResourceManagerStateObj;

    internal bool IsUsed => ResourceManagerStateObj != null || ResourceManagerStateValue != 0;

    public AssetObjectQuery(Type type = null, Boolean? loaded = default) {
      ResourceManagerStateValue = 0;
      ResourceManagerStateObj = null;

      Loaded = loaded;
      Type   = type;
    }

    public static implicit operator AssetObjectQuery(Type type) {
      return new AssetObjectQuery(type, default);
    }

    public Boolean IsMatch(AssetObjectState state) {
      if (Loaded.HasValue) {
        return (Loaded.Value == (state == AssetObjectState.Loaded));
      }
      return true;
    }

    public Boolean IsMatch(Type assetType) {
      // A null Type makes this comparison null rather than false, so the check passes.
      if (Type?.IsAssignableFrom(assetType) == false) {
        return false;
      }
      return true;
    }


    public Boolean IsMatch(AssetObject obj) {
      if (Type?.IsInstanceOfType(obj) == false) {
        return false;
      }
      return true;
    }

    public void Dispose() {
      var d = ResourceManagerStateObj as IDisposable;
      
      // The fields are cleared before disposing, so a second Dispose on the same value finds
      // nothing left to dispose.
      ResourceManagerStateObj = null;
      ResourceManagerStateValue = 0;
      
      if (d != null) {
        d.Dispose();
      }
    }
  }
}
