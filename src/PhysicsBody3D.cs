/*
 * Defines a rigid-body component for deterministic 3D physics. It stores mass, drag, gravity scale
 * and inertia as compact fixed-point raw integers behind an explicit byte layout, and FP
 * properties convert them on every read and write. Bodies are built through the CreateDynamic or
 * CreateKinematic factories, which all go through InitBody. When the component is added to an
 * entity, OnAdded can rebuild the center of mass from the collider shape and then the inertia, in
 * that order. Forces, torques and impulses build up in private fields that kinematic bodies
 * ignore, and they may wake a sleeping body depending on the config flags.
 */
namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Quantum.Core;
  using Quantum.Physics3D;
  using Photon.Deterministic;

  [StructLayout(LayoutKind.Explicit)]
  public partial struct PhysicsBody3D : IComponent {
    /// <summary>
    /// Matches the explicit layout: the 64 bytes of raw-int data end at offset 88, and four 24-byte
    /// FPVector3 fields follow, so 88 + 96 = 184.
    /// </summary>
    public const Int32 SIZE = 184;
    /// <summary>
    /// Number of fractional bits kept for the two drag fields; FP uses 16, so drag is stored
    /// shifted right by 16 - 10 = 6 bits.
    /// </summary>
    const int DRAG_PRECISION = 10;

    /// <summary>
    /// Byte-backed so the whole set fits in the single Config byte at offset 0; several flags can
    /// be combined in one value.
    /// </summary>
    [FlagsAttribute]
    public enum ConfigFlags : byte {
      /// <summary>
      /// Excludes IsKinematic, IsAwakenedByKinematics and UseContinuousCollisionDetection, so a
      /// body with Default config is dynamic, may sleep, wakes on forces, and rebuilds inertia and
      /// center of mass when added.
      /// </summary>
      Default                         = IsAllowedToSleep | IsAwakenedByForces | ResetInertiaOnAdded | ResetCenterOfMassOnAdded,
      IsKinematic                     = 1 << 0,
      IsAllowedToSleep                = 1 << 1,
      IsAwakenedByKinematics          = 1 << 2,
      ResetInertiaOnAdded             = 1 << 3,
      ResetCenterOfMassOnAdded        = 1 << 4,
      IsAwakenedByForces              = 1 << 5,
      UseContinuousCollisionDetection = 1 << 6,
    }

    // OPTIMIZATION: don't hide these fields at all, but access them directly at runtime for physics calculations
    [FieldOffset(0)]
    internal ConfigFlags Config;

    /// <summary>
    /// Sits in the second byte of the layout, between Config and Status.
    /// </summary>
    [FieldOffset(1)] public RotationFreezeFlags RotationFreeze;

    /// <summary>
    /// None means disabled, Active means simulated, and Asleep is the state that WakeUpInternal and
    /// Sleep move the body to and from.
    /// </summary>
    [FieldOffset(2)]
    internal PhysicsCommon.PhysicsBodyStatus Status;

    /// <summary>
    /// Fills byte 3 so the ushort drag fields start at an even offset.
    /// </summary>
    [FieldOffset(3)]
    private byte _padding1;

    // Global drag value (to lose speed over distance). Scale is 10 bits.
    [FieldOffset(4)]
    private ushort _drag;

    // Angular drag value (to lose angular speed over time). Scale is 10 bits.
    [FieldOffset(6)]
    private ushort   _angularDrag;

    /// <summary>
    /// Raw sleep timer; WakeUp and WakeUpInternal set it back to zero.
    /// </summary>
    [FieldOffset(8)]
    internal int _sleepTimeRawInt;

    // Inverse Mass value (an object with zero carries an infinite mass)
    [FieldOffset(12)]
    internal int _massInverseRawInt;

    // Adjust the default gravity for each body, if needed
    [FieldOffset(16)]
    internal int _gravityScaleRawInt;

    /// <summary>
    /// Reserves bytes 20 to 23 so the raw-int vector block starts at offset 24.
    /// </summary>
    [FieldOffset(20)]
    private Int32 _padding2;

    /// <summary>
    /// Each FPVector3RawInt takes 12 bytes (three Int32), so the following offsets step by 12.
    /// </summary>
    const int FirstVector3RawInt = 24;

    // Holds the value Ia^-1 = (I^-1) * q^-1, where Ia is the local interia tensor 
    // and q is the current rotation of the body.
    [FieldOffset(FirstVector3RawInt + 0)]
    internal FPVector3RawInt _inertiaTensorInverse;

    // represents the center of mass in the body frame
    [FieldOffset(FirstVector3RawInt + 12)]
    internal FPVector3RawInt _centerOfMass;

    // used for dynamic centerOfMass changes (per frame): 
    // this data exist ONLY during the physics simulation and then cleared at the beginning of the next.
    [FieldOffset(FirstVector3RawInt + 24)]
    internal FPVector3RawInt _angularImpulse;

    /// <summary>
    /// Kept in the compact 32-bit raw form like the rest of this block; nothing in this struct
    /// writes it except default construction.
    /// </summary>
    [FieldOffset(FirstVector3RawInt + 36)]
    internal FPVector3RawInt _lastPosition;

    /// <summary>
    /// The quaternion takes 16 bytes at offset 72, ending the raw block at 88. InitBody sets it to
    /// identity so a new body never holds an all-zero quaternion.
    /// </summary>
    [FieldOffset(FirstVector3RawInt + 48)]
    internal FPQuaternionRawInt _lastRotation;

    /// <summary>
    /// Start of the full-width FP block: 24 + 64 = 88. Each FPVector3 here takes 24 bytes.
    /// </summary>
    const int FirstVector3 = FirstVector3RawInt + 64;

    /// <summary>
    /// Changed only through AddForce, AddForceAtPosition, ClearForce and the IsKinematic setter;
    /// the Force property is read-only.
    /// </summary>
    [FieldOffset(FirstVector3 + 0)]
    private FPVector3 _force;
    [FieldOffset(FirstVector3 + 24)]
    private FPVector3 _torque;

    // The velocity of the body
    [FieldOffset(FirstVector3 + 48)]
    public FPVector3 Velocity;

    // The angular velocity of the body
    [FieldOffset(FirstVector3 + 72)]
    public FPVector3 AngularVelocity;

    // Force applied current physics frame
    public FPVector3 Force {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _force;
    }

    // Torque applied current physics frame
    public FPVector3 Torque {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _torque;
    }

    /// <summary>
    /// Any non-None status counts as enabled, so a sleeping body is still enabled. Setting true
    /// forces Active, which also wakes a sleeping body; setting false sets None.
    /// </summary>
    public Boolean Enabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Status != PhysicsCommon.PhysicsBodyStatus.None);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Status = value ? PhysicsCommon.PhysicsBodyStatus.Active : PhysicsCommon.PhysicsBodyStatus.None;
    }

    /// <summary>
    /// Each flag property sets or clears one bit of Config and leaves the others unchanged.
    /// </summary>
    public Boolean AllowSleeping {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Config & ConfigFlags.IsAllowedToSleep) == ConfigFlags.IsAllowedToSleep;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Config = value ? (Config | ConfigFlags.IsAllowedToSleep) : (Config & ~ConfigFlags.IsAllowedToSleep);
    }

    public Boolean IsAwakenedByKinematics {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Config & ConfigFlags.IsAwakenedByKinematics) == ConfigFlags.IsAwakenedByKinematics;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Config = value ? (Config | ConfigFlags.IsAwakenedByKinematics) : (Config & ~ConfigFlags.IsAwakenedByKinematics);
    }

    /// <summary>
    /// Read-only; the state changes only through Sleep, WakeUp, WakeUpInternal or the Enabled
    /// setter.
    /// </summary>
    public Boolean IsSleeping {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Status == PhysicsCommon.PhysicsBodyStatus.Asleep);
    }

    // Indicate if the body will use the continuous collision detection algorithm.
    public Boolean UseContinuousCollisionDetection {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Config & ConfigFlags.UseContinuousCollisionDetection) == ConfigFlags.UseContinuousCollisionDetection;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Config = value ? (Config | ConfigFlags.UseContinuousCollisionDetection) : (Config & ~ConfigFlags.UseContinuousCollisionDetection);
    }

    // Global drag value (to lose speed over distance).
    public FP Drag {
      // Shifts the 10-bit value back to FP scale. For example, a stored 512 becomes 512 << 6 =
      // 32768, which is 0.5. The ushort limits drag to just under 64, in steps of 1/1024.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => new FP { RawValue = _drag << (16 - DRAG_PRECISION) };
      // Drops the low 6 fraction bits. For example, 0.5 (raw 32768) is stored as 512, and any part
      // finer than 1/1024 is lost.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _drag = (UInt16)(value.RawValue >> (16 - DRAG_PRECISION));
    }

    // Angular drag value (to lose angular speed over time).
    public FP AngularDrag {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => new FP { RawValue = _angularDrag << (16 - DRAG_PRECISION) };
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _angularDrag = (UInt16)(value.RawValue >> (16 - DRAG_PRECISION));
    }

    // Mass value (an object with zero carries an infinite mass)
    public FP Mass {
      // Inverse mass is kept in FP raw units, so 2^32 divided by it gives the mass in raw units.
      // Inverse 32768 (0.5) gives 131072 (2.0). Zero inverse reads as mass 0, which means infinite
      // mass.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(_massInverseRawInt > 0 ? (0x100000000L / _massInverseRawInt) : 0L);
      // A positive mass rescales the inverse inertia by oldInverse / newInverse before storing the
      // new inverse. A zero or negative mass makes the body kinematic and clears its inertia.
      set {
        if (value.RawValue > 0) {
          // massFactor = 1 / (oldInvMass * newMass). For example, going from mass 2 (inverse
          // 32768) to mass 4 (raw 262144) gives (32768 * 262144 + 32768) >> 16 = 131072, and 2^32
          // / 131072 = 32768, so each inverse-inertia axis is halved.
          if (_massInverseRawInt > 0) {
            // update the local moment of inertia (factor of 65536, fixed point type)
            Int64 massFactor = 0x100000000L / ((_massInverseRawInt * value.RawValue + 32768) >> 16);
            _inertiaTensorInverse.RawIntX = (Int32)((_inertiaTensorInverse.RawIntX * massFactor + 32768) >> 16);
            _inertiaTensorInverse.RawIntY = (Int32)((_inertiaTensorInverse.RawIntY * massFactor + 32768) >> 16);
            _inertiaTensorInverse.RawIntZ = (Int32)((_inertiaTensorInverse.RawIntZ * massFactor + 32768) >> 16);
          } else {
            Log.DebugWarnPhysics3D("Setting the mass of a body that did not have a mass before. Inertia will not be automatically updated, consider calling 'ResetInertia'.");
          }

          // 2^32 / raw mass gives the inverse in raw units. For example, mass 4 gives 16384, which
          // is 0.25.
          _massInverseRawInt = (Int32)(0x100000000L / value.RawValue);
        } else {
          // Setting IsKinematic last also wakes the body and clears any pending force and torque.
          _massInverseRawInt = 0;
          _inertiaTensorInverse = default;
          IsKinematic = true;
        }
      }
    }

    // Inverse Mass value (an object with zero carries an infinite mass)
    public FP MassInverse {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(_massInverseRawInt);
      set {
        if (value.RawValue > 0) {
          // massFactor = new / old inverse in FP scale. For example, old 32768 and new 16384 give
          // (16384 << 16) / 32768 = 32768, which is 0.5, so the inverse inertia halves along with
          // the inverse mass.
          if (_massInverseRawInt > 0) {
            // update the local moment of inertia (factor of 65536, fixed point type)
            Int64 massFactor = (value.RawValue << 16) / _massInverseRawInt;
            _inertiaTensorInverse.RawIntX = (Int32)((_inertiaTensorInverse.RawIntX * massFactor + 32768) >> 16);
            _inertiaTensorInverse.RawIntY = (Int32)((_inertiaTensorInverse.RawIntY * massFactor + 32768) >> 16);
            _inertiaTensorInverse.RawIntZ = (Int32)((_inertiaTensorInverse.RawIntZ * massFactor + 32768) >> 16);
          } else {
            Log.DebugWarnPhysics3D("Setting the mass of a body that did not have a mass before. Inertia will not be automatically updated, consider calling 'ResetInertia'.");
          }

          // Narrowed to 32 bits like the other raw-int fields.
          _massInverseRawInt = (Int32)value.RawValue;
        } else {
          _massInverseRawInt = 0;
          _inertiaTensorInverse = default;
          IsKinematic = true;
        }
      }
    }

    // Adjust the default gravity for each body, if needed
    public FP GravityScale {
      // Stored as a 32-bit raw value; only FP values whose raw form fits an Int32 (magnitude below
      // 32768) survive the round trip.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(_gravityScaleRawInt);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _gravityScaleRawInt = (Int32)value.RawValue;
    }

    // represents the center of mass in the body frame
    public FPVector3 CenterOfMass {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (FPVector3)_centerOfMass;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _centerOfMass = (FPVector3RawInt)value;
    }

    /// <summary>
    /// Setting true always applies; setting false takes effect only when the body has a nonzero
    /// inverse mass. Otherwise the config is left as it is and a debug warning is logged.
    /// </summary>
    public Boolean IsKinematic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic;
      set {
        if (value) {
          Config |= ConfigFlags.IsKinematic;
          // wake up the body, it receives new interactions from the physics engine
          WakeUpInternal();
          // clear force
          _force  = default;
          _torque = default;
        } else {
          // setting it to false is harder, because the user can forget to define a mass anywhere
          // in order to prevent problems with managing velocities if there is no mass, we'll just simply not
          // change the state and issue a warning, it should be set together with mass
          if (_massInverseRawInt != 0) {
            Config &= ~ConfigFlags.IsKinematic;
          } else {
            Log.DebugWarnPhysics3D("Trying to set a body without mass as non-kinematic. The body config remains unchanged.");
          }
        }
      }
    }

    /// <summary>
    /// Returns the per-axis local inertia by taking the raw reciprocal (2^32 / value) of each
    /// inverse component. For example, an inverse of 16384 (0.25) gives 262144 (4.0). A zero
    /// inverse axis reads back as 0 rather than dividing by zero.
    /// </summary>
    public FPVector3 GetInertiaTensor() {
      FPVector3 inertiaTensor;
      inertiaTensor.X.RawValue = _inertiaTensorInverse.RawIntX == 0 ? 0 : 0x100000000L / _inertiaTensorInverse.RawIntX;
      inertiaTensor.Y.RawValue = _inertiaTensorInverse.RawIntY == 0 ? 0 : 0x100000000L / _inertiaTensorInverse.RawIntY;
      inertiaTensor.Z.RawValue = _inertiaTensorInverse.RawIntZ == 0 ? 0 : 0x100000000L / _inertiaTensorInverse.RawIntZ;
      return inertiaTensor;
    }

    /// <summary>
    /// Stores the per-axis reciprocal, so an axis given as 0 gets zero inverse inertia and no
    /// rotational response on that axis. This overwrites what ResetInertia computed, but OnAdded
    /// can recompute it if ResetInertiaOnAdded is set.
    /// </summary>
    public void SetInertiaTensor(FPVector3 inertiaTensor) {
      _inertiaTensorInverse.RawIntX = (Int32)(inertiaTensor.X.RawValue == 0 ? 0 : 0x100000000L / inertiaTensor.X.RawValue);
      _inertiaTensorInverse.RawIntY = (Int32)(inertiaTensor.Y.RawValue == 0 ? 0 : 0x100000000L / inertiaTensor.Y.RawValue);
      _inertiaTensorInverse.RawIntZ = (Int32)(inertiaTensor.Z.RawValue == 0 ? 0 : 0x100000000L / inertiaTensor.Z.RawValue);
    }

    /// <summary>
    /// Unlike the other overload and ConfigFlags.Default, this config never includes
    /// IsAwakenedByForces, so forces and impulses will not wake a sleeping body built this way.
    /// </summary>
    public static PhysicsBody3D CreateDynamic(FP mass, FP drag, FP angularDrag, bool allowSleeping,
                                              bool awakenByKinematics = default, RotationFreezeFlags flags = RotationFreezeFlags.None,
                                              FPVector3? centerOfMass = null, NullableFP gravityScale = default) {
      // Both reset flags are always set, so OnAdded derives the center of mass and inertia from
      // the collider even when a centerOfMass argument is passed.
      ConfigFlags bodyConfig = ConfigFlags.ResetInertiaOnAdded | ConfigFlags.ResetCenterOfMassOnAdded;
      if (allowSleeping) bodyConfig |= ConfigFlags.IsAllowedToSleep;
      if (awakenByKinematics) bodyConfig |= ConfigFlags.IsAwakenedByKinematics;

      PhysicsBody3D body = default;
      body.InitBody(mass, drag, angularDrag, bodyConfig, flags, centerOfMass, gravityScale);

      return body;
    }

    /// <summary>
    /// Takes the config flags exactly as given.
    /// </summary>
    public static PhysicsBody3D CreateDynamic(FP mass, FP drag = default, FP angularDrag = default, ConfigFlags bodyConfig = ConfigFlags.Default,
                                              RotationFreezeFlags flags = RotationFreezeFlags.None,
                                              FPVector3? centerOfMass = null, NullableFP gravityScale = default) {
      PhysicsBody3D body = default;
      body.InitBody(mass, drag, angularDrag, bodyConfig, flags, centerOfMass, gravityScale);

      return body;
    }

    /// <summary>
    /// Passes zero mass, so InitBody takes its kinematic branch. Drag is zero, the center of mass
    /// is the origin and gravity scale defaults to 1.
    /// </summary>
    public static PhysicsBody3D CreateKinematic() {
      PhysicsBody3D body = default;
      body.InitBody(default, default, default, ConfigFlags.IsKinematic, default, null, default);

      return body;
    }

    /// <summary>
    /// Sets only config, inverse mass, status, last rotation, drag, rotation freeze, center of mass
    /// and gravity scale; velocities, inertia and sleep time keep their current values. The
    /// factories start from default, so for them those fields are zero.
    /// </summary>
    public void InitBody(FP bodyMass, FP drag, FP angularDrag, ConfigFlags bodyConfig,
                         RotationFreezeFlags rotationFlags,
                         FPVector3? centerOfMass = null, NullableFP gravityScale = default) {
      // reset rigidbody state
      Config = bodyConfig;

      // Config must be assigned before this point so that the IsKinematic setter in the else
      // branch adds its bit to the given flags rather than having it overwritten.
      if (bodyMass.RawValue > 0) {
        // OPTIMIZATION: To improve speed by avoiding divisions, the physics engines interfaces uses the mass inverse.
        _massInverseRawInt = (Int32)(0x100000000L / bodyMass.RawValue);
      } else {
        _massInverseRawInt = 0;
        IsKinematic = true;
      }

      // Set after the kinematic branch, so the body always ends up Active whatever WakeUpInternal
      // did.
      Status = PhysicsCommon.PhysicsBodyStatus.Active;
      _lastRotation = FPQuaternion.Identity;
      Drag = drag;
      AngularDrag = angularDrag;
      RotationFreeze = rotationFlags;
      // A null argument places the center of mass at the body origin.
      _centerOfMass = centerOfMass ?? default;
      // No value means a gravity scale of exactly 1.
      _gravityScaleRawInt = gravityScale.HasValue ? (Int32)gravityScale.Value.RawValue : (Int32)FP._1.RawValue;
    }

    // recalculate the local moment of inertia
    public unsafe void ResetInertia(FrameBase frame, EntityRef entity) {
      // Requires a collider because the inertia factor comes from its shape. It reads
      // CenterOfMass, so the center of mass should be set first, as OnAdded does.
      Assert.Check(frame.Has<PhysicsCollider3D>(entity), "Trying to reset body inertia, but {0} doesn't have a PhysicsCollider3D.", entity);
      // A body with infinite mass gets zero inverse inertia and so never rotates from impulses.
      if (_massInverseRawInt == 0) {
        _inertiaTensorInverse = default;
      } else {
        // factor of the tensor matrix
        FPVector3 inertiaTensorFactor = frame.Unsafe.GetPointer<PhysicsCollider3D>(entity)->Shape.CalculateInertiaTensorFactor(frame, CenterOfMass);

        // Widening to 64 bits and shifting by the fractional bits makes the division yield invMass
        // / factor in raw units. For example, (32768 << 16) / 131072 = 16384, so inverse mass 0.5
        // with a factor of 2 gives 0.25. A non-positive factor gives zero on that axis.
        Int64 massInverseWide = (Int64)_massInverseRawInt << FP.FRACTIONAL_BITS;
        _inertiaTensorInverse.RawIntX = (Int32)(inertiaTensorFactor.X.RawValue <= 0 ? 0 : massInverseWide / inertiaTensorFactor.X.RawValue);
        _inertiaTensorInverse.RawIntY = (Int32)(inertiaTensorFactor.Y.RawValue <= 0 ? 0 : massInverseWide / inertiaTensorFactor.Y.RawValue);
        _inertiaTensorInverse.RawIntZ = (Int32)(inertiaTensorFactor.Z.RawValue <= 0 ? 0 : massInverseWide / inertiaTensorFactor.Z.RawValue);
      }
    }

    // recalculates the centroid of the body
    public unsafe void ResetCenterOfMass(FrameBase f, EntityRef entity) {
      // Copies the shape's centroid into the body-frame center of mass; it does not touch inertia.
      Assert.Check(f.Has<PhysicsCollider3D>(entity), "Trying to reset the body center of mass, but {0} doesn't have a PhysicsCollider3D.", entity);
      _centerOfMass = f.Unsafe.GetPointer<PhysicsCollider3D>(entity)->Shape.Centroid;
    }

    /// <summary>
    /// Changes velocity at once by amount times inverse mass. If a point relative to the center of
    /// mass is given, it also adds r × amount to the angular impulse store, which is not scaled by
    /// inertia here.
    /// </summary>
    public void AddLinearImpulse(FPVector3 amount, FPVector3? relativePoint = default) {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      // Each axis adds (amount * invMass + 32768) >> 16, with rounding. For example, impulse 1.0
      // (raw 65536) with inverse 32768 adds 32768, which is 0.5, to velocity.
      Int64 massInvRaw = _massInverseRawInt;
      Velocity.X.RawValue  += (amount.X.RawValue * massInvRaw + 32768) >> 16;
      Velocity.Y.RawValue  += (amount.Y.RawValue * massInvRaw + 32768) >> 16;
      Velocity.Z.RawValue  += (amount.Z.RawValue * massInvRaw + 32768) >> 16;

      // Velocity has already changed by this point even if the body stays asleep because
      // IsAwakenedByForces is not set.
      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      // The wake check happens before this return, so a pure linear impulse can still wake the
      // body.
      if (relativePoint == null) return;

      FPVector3 _relativePoint = relativePoint.Value;
      // Cross product r × amount in fixed point, each product rounded before subtracting.
      _angularImpulse.RawIntX +=
        (Int32)(((_relativePoint.Y.RawValue * amount.Z.RawValue + 32768) >> 16) -
                ((_relativePoint.Z.RawValue * amount.Y.RawValue + 32768) >> 16));
      _angularImpulse.RawIntY +=
        (Int32)(((_relativePoint.Z.RawValue * amount.X.RawValue + 32768) >> 16) -
                ((_relativePoint.X.RawValue * amount.Z.RawValue + 32768) >> 16));
      _angularImpulse.RawIntZ +=
        (Int32)(((_relativePoint.X.RawValue * amount.Y.RawValue + 32768) >> 16) -
                ((_relativePoint.Y.RawValue * amount.X.RawValue + 32768) >> 16));
    }

    /// <summary>
    /// Takes the address of the by-value parameter copy; the pointer is valid only for the duration
    /// of this call.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void AddLinearImpulseAtPosition(FPVector3 impulse, FPVector3 position, Transform3D transform) {
      AddLinearImpulseAtPosition(impulse, position, &transform);
    }

    /// <summary>
    /// The position is a world point. It is turned into an offset from the world-space center of
    /// mass before being passed on as the relative point.
    /// </summary>
    public unsafe void AddLinearImpulseAtPosition(FPVector3 impulse, FPVector3 position, Transform3D* transform) {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      // Must run before AddLinearImpulse, which expects the point relative to the center of mass.
      ComputeCenterOfMassOffset(ref position, transform);
      AddLinearImpulse(impulse, position);
    }

    /// <summary>
    /// Subtracts the body position and then the center of mass rotated into world space, leaving
    /// the lever arm from the world center of mass to the point.
    /// </summary>
    private unsafe void ComputeCenterOfMassOffset(ref FPVector3 position, Transform3D* transform) {
      var translatedPoint = transform->Position;
      position.X.RawValue -= translatedPoint.X.RawValue;
      position.Y.RawValue -= translatedPoint.Y.RawValue;
      position.Z.RawValue -= translatedPoint.Z.RawValue;

      // A center of mass at the origin needs no rotation, so only the translation is removed.
      if (_centerOfMass.RawIntX == 0 && _centerOfMass.RawIntY == 0 && _centerOfMass.RawIntZ == 0) {
        return;
      }

      FPQuaternion orientation = transform->Rotation;
      // With identity rotation the body-frame center of mass is already aligned with world axes.
      if (FPQuaternion.IsIdentity(orientation)) {
        position.X.RawValue -= _centerOfMass.RawIntX;
        position.Y.RawValue -= _centerOfMass.RawIntY;
        position.Z.RawValue -= _centerOfMass.RawIntZ;
      } else {
        // Doubled quaternion components for the standard rotation-matrix terms. Each block below
        // subtracts one matrix column scaled by one component of the center of mass. For example,
        // center of mass (1,0,0) with a 90° turn about Z (z = w ≈ 0.7071) subtracts about (0, 1,
        // 0).
        Int64 twoX = orientation.X.RawValue << 1;
        Int64 twoY = orientation.Y.RawValue << 1;
        Int64 twoZ = orientation.Z.RawValue << 1;

        // Zero components are skipped, so their column products are never computed.
        if (_centerOfMass.RawIntX != 0) {
          Int64 _vx = _centerOfMass.RawIntX;
          position.X.RawValue -=
            (((FP._1.RawValue - (((orientation.Y.RawValue * twoY + 32768) >> 16) +
                                 ((orientation.Z.RawValue * twoZ + 32768) >> 16))) * _vx + 32768) >> 16);
          position.Y.RawValue -=
            (((((orientation.X.RawValue * twoY + 32768) >> 16) +
               ((orientation.W.RawValue * twoZ + 32768) >> 16)) * _vx + 32768) >> 16);
          position.Z.RawValue -=
            (((((orientation.X.RawValue * twoZ + 32768) >> 16) -
               ((orientation.W.RawValue * twoY + 32768) >> 16)) * _vx + 32768) >> 16);
        }

        if (_centerOfMass.RawIntY != 0) {
          Int64 _vy = _centerOfMass.RawIntY;
          position.X.RawValue -=
            (((((orientation.X.RawValue * twoY + 32768) >> 16) -
               ((orientation.W.RawValue * twoZ + 32768) >> 16)) * _vy + 32768) >> 16);
          position.Y.RawValue -=
            (((FP._1.RawValue - (((orientation.X.RawValue * twoX + 32768) >> 16) +
                                 ((orientation.Z.RawValue * twoZ + 32768) >> 16))) * _vy + 32768) >> 16);
          position.Z.RawValue -=
            (((((orientation.Y.RawValue * twoZ + 32768) >> 16) +
               ((orientation.W.RawValue * twoX + 32768) >> 16)) * _vy + 32768) >> 16);
        }

        if (_centerOfMass.RawIntZ != 0) {
          Int64 _vz = _centerOfMass.RawIntZ;
          position.X.RawValue -=
            (((((orientation.X.RawValue * twoZ + 32768) >> 16) +
               ((orientation.W.RawValue * twoY + 32768) >> 16)) * _vz + 32768) >> 16);
          position.Y.RawValue -=
            (((((orientation.Y.RawValue * twoZ + 32768) >> 16) -
               ((orientation.W.RawValue * twoX + 32768) >> 16)) * _vz + 32768) >> 16);
          position.Z.RawValue -=
            (((FP._1.RawValue - (((orientation.X.RawValue * twoX + 32768) >> 16) +
                                 ((orientation.Y.RawValue * twoY + 32768) >> 16))) * _vz + 32768) >> 16);
        }
      }
    }

    /// <summary>
    /// The amount is added to the raw angular-impulse store as is; this method applies no inverse
    /// inertia.
    /// </summary>
    public void AddAngularImpulse(FPVector3 amount) {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      // Unlike AddLinearImpulse, the wake check comes before the store is updated; the result is
      // the same.
      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      // Each component is narrowed to 32 bits to match the raw-int store.
      _angularImpulse.RawIntX += (Int32)amount.X.RawValue;
      _angularImpulse.RawIntY += (Int32)amount.Y.RawValue;
      _angularImpulse.RawIntZ += (Int32)amount.Z.RawValue;
    }

    /// <summary>
    /// Leaves torque and angular impulse untouched; use ClearTorque for those.
    /// </summary>
    public void ClearForce() {
      _force = default;
    }

    /// <summary>
    /// Forces only build up here until something clears them; velocity does not change in this
    /// method. A relative point adds r × amount to the torque.
    /// </summary>
    public void AddForce(FPVector3 amount, FPVector3? relativePoint = default) {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      _force.X.RawValue += amount.X.RawValue;
      _force.Y.RawValue += amount.Y.RawValue;
      _force.Z.RawValue += amount.Z.RawValue;

      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      // The wake has already happened, so a force without a point still wakes the body.
      if (relativePoint == null) return;

      FPVector3 _relativePoint = relativePoint.Value;
      // Same rounded fixed-point cross product as in AddLinearImpulse, but written to the
      // full-width torque field.
      _torque.X.RawValue += ((_relativePoint.Y.RawValue * amount.Z.RawValue + 32768) >> 16) -
                            ((_relativePoint.Z.RawValue * amount.Y.RawValue + 32768) >> 16);
      _torque.Y.RawValue += ((_relativePoint.Z.RawValue * amount.X.RawValue + 32768) >> 16) -
                            ((_relativePoint.X.RawValue * amount.Z.RawValue + 32768) >> 16);
      _torque.Z.RawValue += ((_relativePoint.X.RawValue * amount.Y.RawValue + 32768) >> 16) -
                            ((_relativePoint.Y.RawValue * amount.X.RawValue + 32768) >> 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void AddForceAtPosition(FPVector3 force, FPVector3 position, Transform3D transform) {
      AddForceAtPosition(force, position, &transform);
    }

    /// <summary>
    /// Same flow as AddLinearImpulseAtPosition: convert the world point to a lever arm about the
    /// center of mass, then accumulate.
    /// </summary>
    public unsafe void AddForceAtPosition(FPVector3 force, FPVector3 position, Transform3D* transform) {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      ComputeCenterOfMassOffset(ref position, transform);
      AddForce(force, position);
    }

    /// <summary>
    /// Clears both the per-frame angular impulse and the accumulated torque.
    /// </summary>
    public void ClearTorque() {
      _angularImpulse = default;
      _torque = default;
    }

    /// <summary>
    /// The amount is added to torque without any lever arm.
    /// </summary>
    public void AddTorque(FPVector3 amount) {
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      _torque.X.RawValue += amount.X.RawValue;
      _torque.Y.RawValue += amount.Y.RawValue;
      _torque.Z.RawValue += amount.Z.RawValue;
    }

    /// <summary>
    /// Takes a world-space point and returns v + ω × r, where r runs from the world-space center of
    /// mass to the point.
    /// </summary>
    public unsafe FPVector3 GetPointVelocity(FPVector3 point, Transform3D* bodyTransform) {
      var relativePoint = bodyTransform->Position;

      relativePoint.X.RawValue = (point.X.RawValue - relativePoint.X.RawValue);
      relativePoint.Y.RawValue = (point.Y.RawValue - relativePoint.Y.RawValue);
      relativePoint.Z.RawValue = (point.Z.RawValue - relativePoint.Z.RawValue);

      // The rotated center-of-mass offset is needed only when it is nonzero. The point parameter
      // is reused here as scratch space.
      if ((CenterOfMass.X.RawValue != 0 || CenterOfMass.Y.RawValue != 0 || CenterOfMass.Z.RawValue != 0)) {
        point = bodyTransform->Rotation * CenterOfMass;
        relativePoint.X.RawValue -= point.X.RawValue;
        relativePoint.Y.RawValue -= point.Y.RawValue;
        relativePoint.Z.RawValue -= point.Z.RawValue;
      }

      FPVector3 result;
      // Fixed-point ω × r added to the linear velocity, each product rounded.
      result.X.RawValue = (Velocity.X.RawValue + ((AngularVelocity.Y.RawValue * relativePoint.Z.RawValue + 32768) >> 16) - ((AngularVelocity.Z.RawValue * relativePoint.Y.RawValue + 32768) >> 16));
      result.Y.RawValue = (Velocity.Y.RawValue + ((AngularVelocity.Z.RawValue * relativePoint.X.RawValue + 32768) >> 16) - ((AngularVelocity.X.RawValue * relativePoint.Z.RawValue + 32768) >> 16));
      result.Z.RawValue = (Velocity.Z.RawValue + ((AngularVelocity.X.RawValue * relativePoint.Y.RawValue + 32768) >> 16) - ((AngularVelocity.Y.RawValue * relativePoint.X.RawValue + 32768) >> 16));
      return result;
    }

    /// <summary>
    /// Takes a point in the body's local frame, measures it from the center of mass, and rotates it
    /// into world space before applying v + ω × r.
    /// </summary>
    public unsafe FPVector3 GetRelativePointVelocity(FPVector3 point, Transform3D* bodyTransform) {
      point.X.RawValue -= CenterOfMass.X.RawValue;
      point.Y.RawValue -= CenterOfMass.Y.RawValue;
      point.Z.RawValue -= CenterOfMass.Z.RawValue;

      // The rotation is applied after subtracting the center of mass, since both are in the body
      // frame.
      point = bodyTransform->Rotation * point;

      FPVector3 result;
      result.X.RawValue = (Velocity.X.RawValue + ((AngularVelocity.Y.RawValue * point.Z.RawValue + 32768) >> 16) - ((AngularVelocity.Z.RawValue * point.Y.RawValue + 32768) >> 16));
      result.Y.RawValue = (Velocity.Y.RawValue + ((AngularVelocity.Z.RawValue * point.X.RawValue + 32768) >> 16) - ((AngularVelocity.X.RawValue * point.Z.RawValue + 32768) >> 16));
      result.Z.RawValue = (Velocity.Z.RawValue + ((AngularVelocity.X.RawValue * point.Y.RawValue + 32768) >> 16) - ((AngularVelocity.Y.RawValue * point.X.RawValue + 32768) >> 16));
      return result;
    }

    // Calculate the inverse inertia tensor in global space
    internal void GetWorldInertiaTensorInverse(FPQuaternion q, out FPMatrix3x3 m) {
      // Builds the rotation matrix R from q, then returns R · diag(inverse inertia) · Rᵀ. The
      // stored local inverse inertia is treated as diagonal.
      Int64 tempX = q.X.RawValue << 1;
      Int64 tempY = q.Y.RawValue << 1;
      Int64 tempZ = q.Z.RawValue << 1;
      Int64 xsq2 = (q.X.RawValue * tempX + 32768) >> 16;
      Int64 ysq2 = (q.Y.RawValue * tempY + 32768) >> 16;
      Int64 zsq2 = (q.Z.RawValue * tempZ + 32768) >> 16;
      Int64 xy2  = (q.X.RawValue * tempY + 32768) >> 16;
      Int64 xz2  = (q.X.RawValue * tempZ + 32768) >> 16;
      Int64 yz2  = (q.Y.RawValue * tempZ + 32768) >> 16;
      Int64 wx2  = (q.W.RawValue * tempX + 32768) >> 16;
      Int64 wy2  = (q.W.RawValue * tempY + 32768) >> 16;
      Int64 wz2  = (q.W.RawValue * tempZ + 32768) >> 16;

      // The rotation matrix R representing the quaternion q is
      // R = | xsq2 + wsq2 - FP._1,        xy2 - wz2,           xz2 + wy2 |
      //     |    xy2 + wz2,        ysq2 + wsq2 - FP._1,        yz2 - wx2 |
      //     |    xz2 - wy2,           yz2 + wx2,        zsq2 + wsq2 - FP._1 |
      FPMatrix3x3 rotMat;
      // Diagonal terms use 1 minus the other two doubled squares, which equals the commented form
      // for a unit quaternion.
      rotMat.M00.RawValue = FP._1.RawValue - (ysq2 + zsq2);
      rotMat.M10.RawValue = (xy2 + wz2);
      rotMat.M20.RawValue = (xz2 - wy2);
      rotMat.M01.RawValue = (xy2 - wz2);
      rotMat.M11.RawValue = FP._1.RawValue - (xsq2 + zsq2);
      rotMat.M21.RawValue = (yz2 + wx2);
      rotMat.M02.RawValue = (xz2 + wy2);
      rotMat.M12.RawValue = (yz2 - wx2);
      rotMat.M22.RawValue = FP._1.RawValue - (xsq2 + ysq2);

      FPMatrix3x3 invInertiaLocal;
      // Scales column j of R by the inverse inertia on axis j, which gives R · D.
      invInertiaLocal.M00.RawValue = (((Int64)_inertiaTensorInverse.RawIntX * rotMat.M00.RawValue + 32768) >> 16);
      invInertiaLocal.M10.RawValue = (((Int64)_inertiaTensorInverse.RawIntX * rotMat.M10.RawValue + 32768) >> 16);
      invInertiaLocal.M20.RawValue = (((Int64)_inertiaTensorInverse.RawIntX * rotMat.M20.RawValue + 32768) >> 16);
      invInertiaLocal.M01.RawValue = (((Int64)_inertiaTensorInverse.RawIntY * rotMat.M01.RawValue + 32768) >> 16);
      invInertiaLocal.M11.RawValue = (((Int64)_inertiaTensorInverse.RawIntY * rotMat.M11.RawValue + 32768) >> 16);
      invInertiaLocal.M21.RawValue = (((Int64)_inertiaTensorInverse.RawIntY * rotMat.M21.RawValue + 32768) >> 16);
      invInertiaLocal.M02.RawValue = (((Int64)_inertiaTensorInverse.RawIntZ * rotMat.M02.RawValue + 32768) >> 16);
      invInertiaLocal.M12.RawValue = (((Int64)_inertiaTensorInverse.RawIntZ * rotMat.M12.RawValue + 32768) >> 16);
      invInertiaLocal.M22.RawValue = (((Int64)_inertiaTensorInverse.RawIntZ * rotMat.M22.RawValue + 32768) >> 16);

      // Each entry m[i][j] is the sum over k of R[i][k] · R[j][k] · D[k], so the result is
      // symmetric.
      m.M00.RawValue = (((rotMat.M00.RawValue * invInertiaLocal.M00.RawValue + 32768) >> 16) +
                        ((rotMat.M01.RawValue * invInertiaLocal.M01.RawValue + 32768) >> 16) +
                        ((rotMat.M02.RawValue * invInertiaLocal.M02.RawValue + 32768) >> 16));
      m.M01.RawValue = (((rotMat.M00.RawValue * invInertiaLocal.M10.RawValue + 32768) >> 16) +
                        ((rotMat.M01.RawValue * invInertiaLocal.M11.RawValue + 32768) >> 16) +
                        ((rotMat.M02.RawValue * invInertiaLocal.M12.RawValue + 32768) >> 16));
      m.M02.RawValue = (((rotMat.M00.RawValue * invInertiaLocal.M20.RawValue + 32768) >> 16) +
                        ((rotMat.M01.RawValue * invInertiaLocal.M21.RawValue + 32768) >> 16) +
                        ((rotMat.M02.RawValue * invInertiaLocal.M22.RawValue + 32768) >> 16));
      m.M10.RawValue = (((rotMat.M10.RawValue * invInertiaLocal.M00.RawValue + 32768) >> 16) +
                        ((rotMat.M11.RawValue * invInertiaLocal.M01.RawValue + 32768) >> 16) +
                        ((rotMat.M12.RawValue * invInertiaLocal.M02.RawValue + 32768) >> 16));
      m.M11.RawValue = (((rotMat.M10.RawValue * invInertiaLocal.M10.RawValue + 32768) >> 16) +
                        ((rotMat.M11.RawValue * invInertiaLocal.M11.RawValue + 32768) >> 16) +
                        ((rotMat.M12.RawValue * invInertiaLocal.M12.RawValue + 32768) >> 16));
      m.M12.RawValue = (((rotMat.M10.RawValue * invInertiaLocal.M20.RawValue + 32768) >> 16) +
                        ((rotMat.M11.RawValue * invInertiaLocal.M21.RawValue + 32768) >> 16) +
                        ((rotMat.M12.RawValue * invInertiaLocal.M22.RawValue + 32768) >> 16));
      m.M20.RawValue = (((rotMat.M20.RawValue * invInertiaLocal.M00.RawValue + 32768) >> 16) +
                        ((rotMat.M21.RawValue * invInertiaLocal.M01.RawValue + 32768) >> 16) +
                        ((rotMat.M22.RawValue * invInertiaLocal.M02.RawValue + 32768) >> 16));
      m.M21.RawValue = (((rotMat.M20.RawValue * invInertiaLocal.M10.RawValue + 32768) >> 16) +
                        ((rotMat.M21.RawValue * invInertiaLocal.M11.RawValue + 32768) >> 16) +
                        ((rotMat.M22.RawValue * invInertiaLocal.M12.RawValue + 32768) >> 16));
      m.M22.RawValue = (((rotMat.M20.RawValue * invInertiaLocal.M20.RawValue + 32768) >> 16) +
                        ((rotMat.M21.RawValue * invInertiaLocal.M21.RawValue + 32768) >> 16) +
                        ((rotMat.M22.RawValue * invInertiaLocal.M22.RawValue + 32768) >> 16));
    }

    /// <summary>
    /// Acts only on a sleeping body; a disabled body (None) stays disabled.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void WakeUpInternal() {
      if (Status == PhysicsCommon.PhysicsBodyStatus.Asleep) {
        Status          = PhysicsCommon.PhysicsBodyStatus.Active;
        _sleepTimeRawInt = 0;
      }
    }

    /// <summary>
    /// Resets the sleep timer even when the body is already active, which delays its next chance to
    /// fall asleep.
    /// </summary>
    public void WakeUp() {
      _sleepTimeRawInt = 0;
      WakeUpInternal();
    }

    /// <summary>
    /// Moves only an Active body to sleep; disabled bodies are left alone.
    /// </summary>
    public void Sleep() {
      if (Status == PhysicsCommon.PhysicsBodyStatus.Active) {
        Status = PhysicsCommon.PhysicsBodyStatus.Asleep;
      }
    }

    /// <summary>
    /// Called with a raw pointer to the component once it is on the entity. Both resets require a
    /// PhysicsCollider3D on the same entity.
    /// </summary>
    internal static unsafe void OnAdded(FrameBase f, EntityRef entity, void* component) {
      var body = (PhysicsBody3D*)component;
      // Runs before the inertia reset because ResetInertia reads CenterOfMass.
      if ((body->Config & ConfigFlags.ResetCenterOfMassOnAdded) == ConfigFlags.ResetCenterOfMassOnAdded) {
        body->ResetCenterOfMass(f, entity);
      }

      if ((body->Config & ConfigFlags.ResetInertiaOnAdded) == ConfigFlags.ResetInertiaOnAdded) {
        body->ResetInertia(f, entity);
      }
    }

    internal static unsafe void OnRemoved(FrameBase f, EntityRef entity, void* component) {
    }
  }
}
