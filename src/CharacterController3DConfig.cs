/*
 * This is a configuration asset for a 3D character controller. Its public fields hold tunable
 * fixed-point defaults, including a vertical offset and downward gravity. Loaded derives the
 * gravity magnitude and unit direction and clamps PenetrationCorrection into 0..1. GravityStrength
 * and GravityNormalized are written only in Loaded, so they keep default values until the asset is
 * loaded.
 */
using System;
using Photon.Deterministic;

namespace Quantum {

  /// <summary>
  /// Defined generated asset type for the 3D KCC configuration.
  /// </summary>
  [Serializable]
  [Migration.IgnoreInAssetObjectCheck]
  public class CharacterController3DConfig : AssetObject {
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 4;

    /// <summary>
    /// Lifts the shape by 0.5 on the y axis by default.
    /// </summary>
    public FPVector3 Offset = new FPVector3(0, FP._0_50, 0);

    public FP Radius = FP._0_50;

    public FP MaxPenetration = FP._0_05;

    public FP PenetrationCorrection = FP._0_50;

    public FP Extent = FP._0_10;

    /// <summary>
    /// The default allows up to 8 contacts, twice the 2D config's 4.
    /// </summary>
    public int MaxContacts = 8;

    /// <summary>
    /// The field is assigned from -1, an int with all bits set.
    /// </summary>
    public LayerMask LayerMask = -1;

    public bool UseManifoldNormal = false;

    public bool AirControl = true;

    public FP Acceleration = 25;

    public FP Braking = 10;

    public FP BaseJumpImpulse = 4;

    public FP MaxSpeed = 3;

    /// <summary>
    /// The default gravity is (0, -10, 0), straight down on y.
    /// </summary>
    public FPVector3 Gravity = new FPVector3(0, -FP._10, 0);

    public FP GravityStrength { get; private set; }

    /// <summary>
    /// The private setter means only Loaded assigns it, from Gravity.Normalized.
    /// </summary>
    public FPVector3 GravityNormalized { get; private set; }

    public FP MaxSlope = 60;

    public FP MaxSlopeSpeed = FP._5;

    /// <summary>
    /// Called when the asset has been loaded. Usefull to parse pre-computed values.
    /// </summary>
    /// <param name="assets">Resource manager used to load the asset.</param>
    public override void Loaded(IResourceManager assets, Photon.Deterministic.Native.Allocator allocator) {
      // With the default (0, -10, 0), GravityStrength is 10 and GravityNormalized is (0, -1, 0).
      GravityStrength = Gravity.Magnitude;
      GravityNormalized = Gravity.Normalized;
      // The value is clamped to 0..1, so an authored 2 loads as 1. The clamped value replaces the
      // field's value on this instance.
      PenetrationCorrection = FPMath.Clamp01(PenetrationCorrection);
    }
    [Obsolete("No longer needed, access asset properties directly.")] public CharacterController3DConfig Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")] public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")] public CharacterController3DConfig AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")] public CharacterController3DConfig GetUnityAsset() => this;

    /// <summary>
    /// This obsolete factory forwards to AssetObject.Create&lt;T&gt;.
    /// </summary>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController3DConfig Create() {
      return AssetObject.Create<CharacterController3DConfig>();
    }
    /// <summary>
    /// This forwards the initializer to AssetObject.Create, which runs it on the new instance
    /// before returning.
    /// </summary>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController3DConfig Create(Action<CharacterController3DConfig> initializer) {
      return AssetObject.Create(initializer);
    }

  }
}
