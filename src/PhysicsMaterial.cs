using System;

namespace Quantum {
  using Photon.Deterministic;
  
  /// <summary>
  /// A deterministic asset storing physics material properties such as static and dynamic friction and restitution (bounciness).
  /// <para>To use a physics material for a 2D or 3D collider in Quantum's built-in physics engine create a 
  /// physics material instance in the Unity editor and then set the reference in the <see cref="Shape2DConfig.PhysicsMaterial"/> property.</para>
  /// </summary>
  [Migration.IgnoreInAssetObjectCheck]
  [System.Serializable]
  public class PhysicsMaterial : AssetObject {
    /// <summary>
    /// <para> Deprecated: Use the default asset that is set inside the QuantumEditorSettings. </para>
    /// </summary>
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 1;
    
    /// <summary>
    /// The bounciness setting with 1 bouncing forever and 0 being perfectly inelastic.
    /// </summary>
    public FP                     Restitution = FP._0;
    /// <summary>
    /// Defines how the bounciness of two colliding bodies is combined.
    /// </summary>
    public PhysicsCombineFunction RestitutionCombineFunction = PhysicsCombineFunction.Average;
    /// <summary>
    /// The static friction is used when the object is laying still being pushed by a force.
    /// </summary>
    public FP                     FrictionStatic = FP._0_50 + FP._0_10;
    /// <summary>
    /// The dynamic friction is used when the object is already moving.
    /// </summary>
    public FP                     FrictionDynamic = FP._0_50 + FP._0_10;
    /// <summary>
    /// Defines how the friction of two colliding bodies is combined.
    /// </summary>
    public PhysicsCombineFunction FrictionCombineFunction = PhysicsCombineFunction.Average;
    
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PhysicsMaterial Settings => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PhysicsMaterial AssetObjectT => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public PhysicsMaterial GetUnityAsset() { return this; }

    /// <summary>
    /// Creates a new instance of the <see cref="PhysicsMaterial"/> asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PhysicsMaterial Create() {
      // This forwards to the generic factory.
      return AssetObject.Create<PhysicsMaterial>();
    }
  
    /// <summary>
    /// Creates a new instance of the <see cref="PhysicsMaterial"/> asset and runs the initializer before <see cref="PhysicsMaterial.Loaded"/> is invoked on the asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static PhysicsMaterial Create(Action<PhysicsMaterial> initializer) {
      // The initializer runs before Loaded.
      return AssetObject.Create(initializer);
    }

    /// <summary>
    /// The runtime material data allocated when the asset is loaded.
    /// </summary>
    public unsafe PhysicsMaterialData* MaterialData { get; private set; }

    /// <summary>
    /// Friction may not be negative and restitution is held to the range 0 to 1; this is enforced
    /// only in the editor, so values set in code skip the check.
    /// </summary>
    private void OnValidate() {
      FrictionStatic = FPMath.Max(FP._0, FrictionStatic);
      FrictionDynamic = FPMath.Max(FP._0, FrictionDynamic);
      Restitution = FPMath.Clamp01(Restitution);
    }

    /// <inheritdoc cref="AssetObject.Loaded"/>
    public override unsafe void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // The block is allocated only once. Reloading reuses it and simply overwrites the contents,
      // so any pointer handed out earlier stays valid.
      if (MaterialData == (void*)0) {
        MaterialData = allocator.AllocAndClear<PhysicsMaterialData>();
      }
      *MaterialData = new PhysicsMaterialData(Restitution, RestitutionCombineFunction, FrictionStatic, FrictionDynamic, FrictionCombineFunction);
    }

    /// <inheritdoc cref="AssetObject.Disposed"/>
    public override unsafe void Disposed(IResourceManager resourceManager, Native.Allocator allocator) {
      // Freeing is guarded and the pointer is nulled, so a second Disposed call, or one without a
      // prior Loaded, does nothing.
      if (MaterialData != (void*)0) {
        allocator.Free(MaterialData);
        MaterialData = null;
      }

      // The base call comes after the native memory is released.
      base.Disposed(resourceManager, allocator);
    }
  }
}
