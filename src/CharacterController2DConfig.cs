/*
 * This is a configuration asset for a 2D character controller. Its public fields hold tunable
 * fixed-point defaults. Loaded derives the gravity magnitude and direction from Gravity and clamps
 * PenetrationCorrection. GravityStrength and GravityNormalized are assigned only in Loaded, so
 * they hold their default values until the asset has been loaded.
 */
using System;
using Photon.Deterministic;

namespace Quantum {

  /// <summary>
  /// Defined generated asset type for the 2D KCC configuration.
  /// </summary>
  [Serializable]
  [Migration.IgnoreInAssetObjectCheck]
  public class CharacterController2DConfig : AssetObject {
    /// <summary>
    /// Marked obsolete and kept only as a constant.
    /// </summary>
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 3;

    /// <summary>
    /// 0.50 + 0.20 gives a default radius of 0.70.
    /// </summary>
    public FP Radius = FP._0_50 + FP._0_20;

    public FP MaxPenetration = FP._0_01;

    public FP PenetrationCorrection = FP._0_50;

    public FP Extent = FP._0_20;

    public int MaxContacts = 4;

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
    /// The default gravity points straight down at (0, -10).
    /// </summary>
    public FPVector2 Gravity = new FPVector2(0, -FP._10);

    /// <summary>
    /// The private setter means it is filled only by Loaded, from Gravity.
    /// </summary>
    public FP GravityStrength { get; private set; }

    public FPVector2 GravityNormalized { get; private set; }

    public FP MaxSlope = 60;

    public FP MaxSlopeSpeed = FP._5;

    public FPVector2 Offset = default;

    /// <summary>
    /// Called when the asset has been loaded. Usefull to parse pre-computed values.
    /// </summary>
    /// <param name="assets">Resource manager used to load the asset.</param>
    public override void Loaded(IResourceManager assets, Photon.Deterministic.Native.Allocator allocator) {
      // With the default gravity (0, -10), GravityStrength becomes 10 and GravityNormalized
      // becomes (0, -1).
      GravityStrength = Gravity.Magnitude;
      GravityNormalized = Gravity.Normalized;
      // The value is clamped to 0..1, so an authored 1.5 loads as 1 and -0.2 as 0. The clamped
      // value overwrites the field on this instance.
      PenetrationCorrection = FPMath.Clamp01(PenetrationCorrection);
    }
    [Obsolete("No longer needed, access asset properties directly.")] public CharacterController2DConfig Settings => this;
    [Obsolete("No longer needed, access asset properties directly.")] public AssetObject AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")] public CharacterController2DConfig AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")] public CharacterController2DConfig GetUnityAsset() => this;
    /// <summary>
    /// This obsolete factory forwards to AssetObject.Create&lt;T&gt;.
    /// </summary>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController2DConfig Create() {
      return AssetObject.Create<CharacterController2DConfig>();
    }

    /// <summary>
    /// This forwards the initializer to AssetObject.Create, which invokes it on the new instance
    /// before returning.
    /// </summary>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static CharacterController2DConfig Create(Action<CharacterController2DConfig> initializer) {
      return AssetObject.Create(initializer);
    }

  }
}
