using System;
using System.Runtime.CompilerServices;
using static Photon.Deterministic.Native;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Custom asset type format based on Unity ScriptableObject which has guarantees on the AssetGuid being initialized or the assets complete data is stored in the AssetObject field.
  /// </summary>
  public abstract class AssetObject : ScriptableObject {
    /// <summary>
    /// The <see cref="AssetObject" /> identifier.
    /// This value is used to construct sub-assets identifiers by combining the guid and the index of the asset in the data container.
    /// </summary>
    [ReadOnly]
    public AssetObjectIdentifier Identifier;
    /// <summary>
    /// Gets (or sets) the asset identifier. <see cref="Identifier"/>
    /// </summary>
    public AssetGuid Guid {
      // Forwards to the Identifier struct field, so asset identity and path are stored together
      // and serialized as one.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Identifier.Guid;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Identifier.Guid = value;
    }

    /// <summary>
    /// Gets (or sets) the asset path.
    /// </summary>
    public String Path {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Identifier.Path;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Identifier.Path = value;
    }

    /// <summary>
    /// Called when the asset has been loaded. Usefull to parse pre-computed values.
    /// </summary>
    /// <param name="resourceManager">Resource manager used to load the asset.</param>
    /// <param name="allocator">Freeable native memory.</param>
    public virtual void Loaded(IResourceManager resourceManager, Photon.Deterministic.Native.Allocator allocator) { }

    /// <summary>
    /// Called when the <see cref="AssetObject"/> is being disposed.
    /// </summary>
    /// <param name="resourceManager">Resource manager used to loaded the asset.</param>
    /// <param name="allocator">Freeable native memory.</param>
    public virtual void Disposed(IResourceManager resourceManager, Photon.Deterministic.Native.Allocator allocator) { }

    /// <summary>
    /// Gets if this <see cref="AssetObject"/> has a file path.
    /// </summary>
    /// <seealso cref="System.String.IsNullOrEmpty(System.String)"/>
    internal bool HasPath {
      // Both null and "" count as having no path.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => !string.IsNullOrEmpty(Path);
    }

    /// <summary>
    /// Creates a new instance of type <typeparamref name="T"/> and calls <see cref="ScriptableObject.CreateInstance{T}"/>.
    /// </summary>
    /// <seealso cref="ScriptableObject.CreateInstance{T}"/>
    public static T Create<T>() where T : AssetObject => ScriptableObject.CreateInstance<T>();

    /// <summary>
    /// Instanciates the <paramref name="t"/> type and calls <see cref="ScriptableObject.CreateInstance"/>.
    /// </summary>
    /// <seealso cref="ScriptableObject.CreateInstance"/>
    public static AssetObject Create(Type t) => (AssetObject)ScriptableObject.CreateInstance(t);

    /// <summary>
    /// Instanciates the <typeparamref name="T"/> type and calls <see cref="ScriptableObject.CreateInstance"/>. A custom init
    /// action can be specified in order to modify the instance before it is returned.<br/>
    /// Example:
    /// <code>
    /// MapAsset mapAsset = AssetObject.Create&lt;MapAsset&gt;(asset => { asset.AstarSerializedMap = mapBinary; });
    /// </code>
    /// </summary>
    /// <seealso cref="ScriptableObject.CreateInstance{T}"/>
    public static T Create<T>(Action<T> init) where T : AssetObject {
      // The instance is created first so init sees a fully constructed ScriptableObject; a null
      // init is allowed and just returns the new instance.
      var instance = Create<T>();
      init?.Invoke(instance);
      return instance;
    }

    /// <summary>
    /// Called when the AssetObject has to be reset to default values.
    /// This can also be used in addition to Unity's behaviour. https://docs.unity3d.com/Manual/class-ScriptableObject.html because ScriptableObjects are considered as immutable assets.
    /// </summary>
    public virtual void Reset() {
      // Default method is empty
    }

    /// <summary>
    /// Returns the asset itself; kept only for callers of the old API.
    /// </summary>
    [Obsolete] public AssetObject Settings => this;
  }
}
