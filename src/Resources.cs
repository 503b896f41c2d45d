using System;
using System.IO;

namespace Quantum
{
  public interface IResourceManager : IDisposable {
    Boolean DisposeAsset(AssetGuid guid);
    AssetObject GetAsset(AssetGuid guid);
    Boolean LoadAssetAsync(AssetGuid guid);
    AssetGuid GetAssetGuid(String path);
    AssetObjectState GetAssetState(AssetGuid guid);
    /// <summary>
    /// Return null if the asset guid is not known.
    /// </summary>
    Type GetAssetType(AssetGuid guid);
    /// <summary>
    /// Iterates matching assets by carrying position in the ref query; a false return means no more
    /// matches.
    /// </summary>
    Boolean FindNextAssetGuid(ref AssetObjectQuery query, out AssetGuid guid);
    void Update(Boolean inSimulation = false, in Profiling.Profiler profiler = default);

    event AssetObjectDisposingDelegate AssetObjectDisposing;
  }

  public delegate void AssetObjectDisposingDelegate(AssetGuid guid);

  /// <summary>
  /// Lifecycle states of an asset as reported by GetAssetState.
  /// </summary>
  public enum AssetObjectState {
    NotLoaded,
    NotFound,
    Error,
    Loading,
    Loaded,
    Disposing
  }

  [Flags]
  public enum DatabaseType {
    AssetDB   = 1 << 0,
    DynamicDB = 1 << 1,
    /// <summary>
    /// Any is both databases combined; Default is the asset database alone.
    /// </summary>
    Any       = AssetDB | DynamicDB,
    Default   = AssetDB
  }

  [Obsolete("Don't use hard-coded asset guids instead use the configs registered in the SimulationConfig.")]
  public enum DefaultAssetGuids : long {
    PhysicsMaterial             = 1,
    NavMeshAgentConfig          = 2,
    CharacterController2DConfig = 3,
    CharacterController3DConfig = 4,
    SimulationConfig            = 5,
    /// <summary>
    /// Max is a bound, not an asset.
    /// </summary>
    Max                         = 256
  }

  /// <summary>
  /// Implement a custom <see cref="IAssetSerializer"/> and assign it in the <see cref="QuantumGameStartParameters.AssetSerializer"/>
  /// if you wish to serialize the simulation state (or the individual parts of it) into the standard binary stream with your custom format.
  /// </summary>
  public interface IAssetSerializer {
    /// <summary>
    /// Round-trip rule: each Serialize method must be readable by its matching Deserialize method
    /// in the same format.
    /// </summary>
    String PrintObject(Object obj);
    void SerializeConfig(Stream stream, IRuntimeConfig config);
    void SerializePlayer(Stream stream, IRuntimePlayer player);
    void SerializeAssets(Stream stream, AssetObject[] assets);
    void SerializeResult(Stream stream, IGameResult result);
    IRuntimeConfig DeserializeConfig(Stream stream);
    IRuntimePlayer DeserializePlayer(Stream stream);
    AssetObject[] DeserializeAssets(Stream stream);
    IGameResult DeserializeResult(Stream stream);
  }
}
