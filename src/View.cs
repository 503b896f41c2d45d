namespace Quantum {
  using System;
  using Photon.Deterministic;
  using System.Runtime.InteropServices;
  using UnityEngine.Scripting;

  /// <summary>
  /// A polymorphic component that holds a reference to the instantiated EntityView that will be created as a Unity
  /// game object representing this entity (such as GraphicsPrefab).
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public partial struct View : IComponent {

    /// <summary>
    /// The size (in bytes) of the component's struct.
    /// </summary>
    public const Int32 SIZE = 8;

    /// <summary>
    /// The reference to the instantiated entity view. See remarks in <see cref="EntityView.Flags.Accessible"/>.
    /// </summary>
    [FieldOffset(0)]
    public AssetRef<EntityView> Current;

    /// <summary>
    /// Creates a new View component with the given EntityView.
    /// </summary>
    public static View Create(EntityView viewAsset) {
      View view = default;

      // The EntityView is stored as an asset reference, not as the object itself.
      view.Current = viewAsset;

      return view;
    }

    /// <summary>
    /// Creates a new View component containing the EntityView loaded from the given path using the given database type.
    /// </summary>
    public static View Create(Core.FrameBase f, string path, DatabaseType dbType = DatabaseType.AssetDB) {
      // The asset is looked up by path in the given database, which is the AssetDB unless another
      // type is passed.
      return Create(f.FindAsset<EntityView>(path, dbType));
    }
  }
}
