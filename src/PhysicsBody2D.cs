/*
 * Defines a deterministic 2D rigid-body component whose fixed-point state is packed into an
 * explicit 120-byte layout. Inverse mass and gravity scale are kept as 32-bit raw ints and drag as
 * 16-bit values, exposed through properties that convert back to FP, and mass changes rescale the
 * stored inverse inertia. Factory methods run InitBody to set flags, mass, drag and gravity scale.
 * When the component is added, OnAdded reads the entity's PhysicsCollider2D to recompute the
 * center of mass and then the inertia, if the matching flags are set. Impulses change velocities
 * at once, while forces and torques only accumulate; all of them skip kinematic bodies and can
 * wake a sleeping one.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using Physics2D;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [StructLayout(LayoutKind.Explicit)]
  public partial struct PhysicsBody2D : IComponent {
    /// <summary>
    /// Total byte size of the explicit layout: the last field, CenterOfMass, starts at 104 and an
    /// FPVector2 takes 16 bytes, so the struct ends at 120.
    /// </summary>
    public const int SIZE = 120;
    private const int DRAG_PRECISION = 10;

    /// <summary>
    /// Bit flags packed into the one-byte Config field; the boolean properties below read and write
    /// these same bits.
    /// </summary>
    [Flags]
    public enum ConfigFlags : byte {
      /// <summary>
      /// Combines bits 2, 5, 4 and 6, so Default equals 4 + 32 + 16 + 64 = 116 and leaves
      /// IsKinematic, FreezeRotation, IsAwakenedByKinematics and continuous collision detection
      /// off.
      /// </summary>
      Default                        = IsAllowedToSleep | ResetCenterOfMassOnAdded | ResetInertiaOnAdded | IsAwakenedByForces,
      IsKinematic                    = 1 << 0,
      FreezeRotation                 = 1 << 1,
      IsAllowedToSleep               = 1 << 2,
      /// <summary>
      /// Addition binds tighter than shifting, so this is 1 &lt;&lt; 6 = 64 and does not collide
      /// with IsAwakenedByKinematics at bit 3.
      /// </summary>
      IsAwakenedByForces             = 1 << 3 + 3,
      IsAwakenedByKinematics         = 1 << 3,
      ResetInertiaOnAdded            = 1 << 4,
      ResetCenterOfMassOnAdded       = 1 << 5,
      UseContinuousCollisionDetection = 1 << 7
    }

    // PHYSICS STATE

    [FieldOffset(0)]  internal ConfigFlags                Config;
    /// <summary>
    /// None marks a disabled body, and Active and Asleep are the two enabled states used by the
    /// wake and sleep methods.
    /// </summary>
    [FieldOffset(1)]  internal PhysicsCommon.PhysicsBodyStatus               Status;
    [FieldOffset(2)]  private  short                            _padding;
    [FieldOffset(4)]  private  ushort                           _drag;
    [FieldOffset(6)]  private  ushort                           _angularDrag;

    // Raw ints used for dodging the 8-alignment normally needed by FPs
    [FieldOffset(8)]  internal int                             _massInverseRawInt;
    /// <summary>
    /// Holding the raw value in an int keeps only its low 32 bits, so gravity scales must fit in
    /// roughly plus or minus 32768 to read back unchanged.
    /// </summary>
    [FieldOffset(12)] internal int                             _gravityScaleRawInt;

    private const int FIRST_FP_OFFSET = 16;
    /// <summary>
    /// Zero here means infinite inertia, which is the value the mass setters and ResetInertia write
    /// for massless or kinematic bodies.
    /// </summary>
    [FieldOffset(16)] internal FP                              InertiaInverse;
    [FieldOffset(24)] public   FP                              AngularVelocity;
    [FieldOffset(32)] private  FP                              _torque;
    [FieldOffset(40)] internal FP                              SleepTime;
    [FieldOffset(48)] internal FP                              LastRotation;

    private const int FIRST_FPVECTOR2_OFFSET = 56;
    [FieldOffset(56)] public   FPVector2                       Velocity;
    [FieldOffset(72)] private  FPVector2                       _force;
    [FieldOffset(88)] internal FPVector2                       LastPosition;
    [FieldOffset(104)] public  FPVector2                       CenterOfMass;

    /// <summary>
    /// Force and Torque are read-only views; the accumulators change only through the Add and Clear
    /// methods below.
    /// </summary>
    public Photon.Deterministic.FPVector2 Force => _force;
    public Photon.Deterministic.FP Torque => _torque;
    /// <summary>
    /// Setting true always writes Active, so enabling a body that was asleep also wakes it.
    /// </summary>
    public Boolean Enabled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Status != PhysicsCommon.PhysicsBodyStatus.None;       [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Status = value ? PhysicsCommon.PhysicsBodyStatus.Active : PhysicsCommon.PhysicsBodyStatus.None; }
    /// <summary>
    /// The setters use raw bit positions (2 here, 3, 1 and 7 below) that must stay equal to the
    /// matching ConfigFlags values.
    /// </summary>
    public Boolean AllowSleeping { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Config & ConfigFlags.IsAllowedToSleep) == ConfigFlags.IsAllowedToSleep; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Config = (ConfigFlags)(value ? (byte)Config | 1 << 2 : (byte)Config & ~(1 << 2)); }
    public Boolean IsAwakenedByKinematics { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Config & ConfigFlags.IsAwakenedByKinematics) == ConfigFlags.IsAwakenedByKinematics; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Config = (ConfigFlags)(value ? (byte)Config | 1 << 3 : (byte)Config & ~(1 << 3)); }
    public Boolean IsSleeping => Status == PhysicsCommon.PhysicsBodyStatus.Asleep;
    /// <summary>
    /// Drag keeps only the top bits of the raw value: the setter drops the low 6 bits and the
    /// getter shifts them back as zeros, giving steps of 1/1024. For example, 0.5 has raw 32768,
    /// stores 512 and reads back as 32768. Because the field is a ushort, values of 64 or more, and
    /// negative values, do not round-trip.
    /// </summary>
    public FP Drag { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new FP { RawValue = (_drag << 6) }; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _drag = (ushort)(value.RawValue >> 6); }
    public FP AngularDrag { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new FP { RawValue = (_angularDrag << 6) }; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _angularDrag = (ushort)(value.RawValue >> 6); }
    public Boolean FreezeRotation { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Config & ConfigFlags.FreezeRotation) == ConfigFlags.FreezeRotation; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Config = (ConfigFlags)(value ? (byte)Config | 1 << 1 : (byte)Config & ~(1 << 1)); }
    public Boolean UseContinuousCollisionDetection { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Config & ConfigFlags.UseContinuousCollisionDetection) == ConfigFlags.UseContinuousCollisionDetection; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Config = (ConfigFlags)(value ? (byte)Config | 1 << 7 : (byte)Config & ~(1 << 7)); }

    public FP Mass {
      set {
        // This local constant shadows the field constant of the same name and acts as the 16-bit
        // fixed-point shift; (1 raw << 16) / raw gives the raw reciprocal.
        const int FIRST_FP_OFFSET = 16;

        if (value.RawValue > 0) {
          if (_massInverseRawInt > 0) {
            // Multiplies inverse inertia by old mass over new mass, keeping inertia proportional
            // to mass. Going from mass 1 to mass 2, the divisor is (65536 * 131072 + half) >> 16 =
            // 131072, so the inverse inertia halves.
            InertiaInverse.RawValue   = (InertiaInverse.RawValue << FIRST_FP_OFFSET) / ((((long)_massInverseRawInt * value.RawValue) + (FP._0_50.RawValue)) >> FIRST_FP_OFFSET);
          }

          // Example: mass 2 has raw 131072, and (65536 << 16) / 131072 = 32768, which is an
          // inverse mass of 0.5.
          _massInverseRawInt = (int)((FP._1.RawValue << FIRST_FP_OFFSET) / value.RawValue);
        }
        else {
          // A zero or negative mass is treated as infinite mass: both inverses become zero and the
          // body turns kinematic.
          _massInverseRawInt = 0;
          InertiaInverse.RawValue = 0;
          IsKinematic = true; // Setting the mass to zero will make the body static...
        }
      }
      get {
        const int FIRST_FP_OFFSET = 16;
        // Mass is not stored; it is recomputed from the inverse, so reading back a value just set
        // can differ in its last raw bits.
        return new FP() { RawValue = (_massInverseRawInt > 0 ? ((FP._1.RawValue << FIRST_FP_OFFSET) / _massInverseRawInt) : 0) };
      }
    }

    public FP MassInverse {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        const int FIRST_FP_OFFSET = 16;

        if (value.RawValue > 0) {
          if (_massInverseRawInt > 0) {
            // Scales inverse inertia by the ratio of the new inverse mass to the old one, which is
            // the same rule the Mass setter keeps.
            InertiaInverse.RawValue   = (InertiaInverse.RawValue * value.RawValue + FP._0_50.RawValue) / _massInverseRawInt;
          }

          // The raw value is cast to int, so an inverse mass whose raw value does not fit in 32
          // bits loses its high bits.
          _massInverseRawInt = (int)value.RawValue;
        }
        else {
          _massInverseRawInt = 0;
          InertiaInverse.RawValue = 0;
          IsKinematic = true; // Setting the mass to zero will make the body static...
        }
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return FP.FromRaw(_massInverseRawInt);
      }
    }

    public FP GravityScale {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => FP.FromRaw(_gravityScaleRawInt);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _gravityScaleRawInt = (int)value.RawValue;
    }
    public Boolean IsKinematic {
      get => (Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic;
      set {
        if (value) {
          Config |= ConfigFlags.IsKinematic;
          // WakeUpInternal only acts on an Asleep body, so this leaves a disabled (None) body
          // disabled.
          WakeUpInternal(); // Kinematics are awake by definition for the physics engine
          // Pending force and torque are dropped because the Add methods ignore kinematic bodies,
          // so they would otherwise stay stuck in the accumulators.
          _force = default;
          _torque = default;
        }
        else {
          // A body with zero inverse mass cannot become dynamic, so it stays kinematic.
          if (_massInverseRawInt != 0) {
            // The mask lists every defined flag except IsKinematic, so this clears only bit 0 and
            // keeps all other settings.
            Config &= ConfigFlags.IsAwakenedByForces | ConfigFlags.IsAwakenedByKinematics | ConfigFlags.IsAllowedToSleep | ConfigFlags.ResetCenterOfMassOnAdded | ConfigFlags.ResetInertiaOnAdded | ConfigFlags.FreezeRotation | 
                      ConfigFlags.UseContinuousCollisionDetection|
                      ConfigFlags.UseContinuousCollisionDetection;
          }
          else {
            // Same as mass==0
            Log.DebugWarnPhysics2D("Trying to set a body without mass as non-kinematic. The body config is unchanged.");
          }
        }
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public FP GetInertia() {
      const int FIRST_FP_OFFSET = 16;
      // A zero inverse inertia, as on kinematic or massless bodies, is reported as an inertia of
      // zero rather than infinity.
      return InertiaInverse.RawValue != 0 ? new FP() { RawValue = (FP._1.RawValue << FIRST_FP_OFFSET) / InertiaInverse.RawValue } : default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetInertia(FP inertia) {
      const int FIRST_FP_OFFSET = 16;
      // The divisor is the given inertia's raw value, so a zero inertia cannot be passed in; the
      // long division would divide by zero.
      InertiaInverse.RawValue = (FP._1.RawValue << FIRST_FP_OFFSET) / inertia.RawValue;
    }

    /// <summary>
    /// Unlike the Default flag set, this overload never sets IsAwakenedByForces, so forces and
    /// impulses will not wake bodies built through it.
    /// </summary>
    public static PhysicsBody2D CreateDynamic(FP mass, FP drag, FP angularDrag, Boolean allowSleeping, Boolean awakenByKinematics = false, Boolean freezeRotation = false, FPVector2? centerOfMass = default, NullableFP gravityScale = default) {
      ConfigFlags bodyConfig = ConfigFlags.ResetInertiaOnAdded | ConfigFlags.ResetCenterOfMassOnAdded;
      if (allowSleeping)
        bodyConfig |= ConfigFlags.IsAllowedToSleep;
      if (awakenByKinematics)
        bodyConfig |= ConfigFlags.IsAwakenedByKinematics;
      if (freezeRotation)
        bodyConfig |= ConfigFlags.FreezeRotation;

      PhysicsBody2D physicsBody = default;
      physicsBody.InitBody(mass, drag, angularDrag, bodyConfig, centerOfMass, gravityScale);
      return physicsBody;
    }

    public static PhysicsBody2D CreateDynamic(FP mass, FP drag = default, FP angularDrag = default, ConfigFlags bodyConfig = PhysicsBody2D.ConfigFlags.Default, FPVector2? centerOfMass = default, NullableFP gravityScale = default) {
      PhysicsBody2D body = default;
      body.InitBody(mass, drag, angularDrag, bodyConfig, centerOfMass, gravityScale);
      return body;
    }

    public static PhysicsBody2D CreateKinematic() {
      PhysicsBody2D body = default;
      // A zero mass sends InitBody down its kinematic branch, and an empty gravity scale makes it
      // fall back to 1.
      body.InitBody(default, default, default, ConfigFlags.IsKinematic, default, default);
      return body;
    }

    public void InitBody(FP bodyMass, FP drag, FP angularDrag, ConfigFlags bodyConfig, FPVector2? centerOfMass = default, NullableFP gravityScale = default) {
      const int FIRST_FP_OFFSET = 16;

      // Config must be written before the mass check, because the IsKinematic setter below ORs
      // into it and would otherwise be overwritten.
      Config                = bodyConfig;

      if (bodyMass.RawValue > 0) {
        // InertiaInverse is not computed here; for bodies from the factories it stays zero until
        // ResetInertia runs, for example through OnAdded when ResetInertiaOnAdded is set.
        _massInverseRawInt = (int)((FP._1.RawValue << FIRST_FP_OFFSET) / bodyMass.RawValue);
      }
      else {
        // Infinite mass (Kinematic) props
        _massInverseRawInt = 0;
        IsKinematic = true;
      }

      // Status is set after the IsKinematic call, so a kinematic body still ends up Active
      // whatever its previous status was.
      Status                = PhysicsCommon.PhysicsBodyStatus.Active;
      Drag                  = drag;
      AngularDrag           = angularDrag;
      LastRotation          = 0;
      SleepTime             = 0;

      CenterOfMass          = centerOfMass ?? default;
      // An empty gravity scale becomes FP 1, stored as a raw int like the mass inverse.
      _gravityScaleRawInt          = gravityScale.HasValue ? (int)gravityScale.Value.RawValue : (int)FP._1.RawValue;
    }

    /// <summary>
    /// Inertia is the mass times the shape's inertia factor about the current CenterOfMass, rounded
    /// at the 16-bit shift. The inverse is then stored, and zero is used when the inertia is not
    /// positive or the body has no finite mass. It uses the recomputed Mass, so setting the mass
    /// first matters.
    /// </summary>
    unsafe public void ResetInertia(FrameBase frame, EntityRef entity) {
      Assert.Check(frame.Has<PhysicsCollider2D>(entity), "Trying to reset body inertia, but {0} doesn't have a PhysicsCollider2D.", entity);
      if (_massInverseRawInt == 0) {
        InertiaInverse.RawValue = 0;
      }
      else {
        var collider = frame.Unsafe.GetPointer<PhysicsCollider2D>(entity);
        const int FIRST_FP_OFFSET = 16;
        FP fp = new FP() { RawValue = (((long)Mass.RawValue * collider->Shape.CalculateInertiaFactor(frame, CenterOfMass).RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET) };
        InertiaInverse.RawValue = fp.RawValue > 0 ? (FP._1.RawValue << FIRST_FP_OFFSET) / fp.RawValue : 0;
      }
    }

    unsafe public void ResetCenterOfMass(FrameBase f, EntityRef entity) {
      Assert.Check(f.Has<PhysicsCollider2D>(entity), "Trying to reset the body center of mass, but {0} doesn't have a PhysicsCollider2D.", entity);
      var collider = f.Unsafe.GetPointer<PhysicsCollider2D>(entity);
      // Copies the collider shape's centroid, so CenterOfMass is in the body's local frame.
      CenterOfMass = collider->Shape.Centroid;
    }

    public void AddLinearImpulse(FPVector2 amount, FPVector2? relativePoint = default) {
      const int FIRST_FP_OFFSET = 16;
      
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      // Adds the impulse times the inverse mass, rounding by adding half before the shift. With
      // mass 2 (inverse raw 32768) and an impulse of 1 (raw 65536), the result is (2^31 + 32768)
      // >> 16 = 32768, or 0.5 added to velocity.
      Velocity.X.RawValue += (amount.X.RawValue * _massInverseRawInt + FP._0_50.RawValue) >> FIRST_FP_OFFSET;
      Velocity.Y.RawValue += (amount.Y.RawValue * _massInverseRawInt + FP._0_50.RawValue) >> FIRST_FP_OFFSET;

      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      // Linear velocity has already changed at this point; rotation is skipped only when no lever
      // arm is given or rotation is frozen.
      if (relativePoint == null || (Config & ConfigFlags.FreezeRotation) == ConfigFlags.FreezeRotation) {
        return;
      }

      var relPoint = relativePoint.Value;
      // The 2D cross product rX * jY - rY * jX gives the angular impulse about the center of mass,
      // with the offset expressed in world orientation from the center of mass.
      long newImpulse = ((relPoint.X.RawValue * amount.Y.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET) - ((relPoint.Y.RawValue * amount.X.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET);
      AngularVelocity.RawValue += (InertiaInverse.RawValue * newImpulse + FP._0_50.RawValue) >> FIRST_FP_OFFSET;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public void AddLinearImpulseAtPosition(FPVector2 impulse, FPVector2 position, Transform2D transform) {
      // Takes the address of the by-value copy, which is valid only for the length of this call.
      AddLinearImpulseAtPosition(impulse, position, &transform);
    }
    unsafe public void AddLinearImpulseAtPosition(FPVector2 impulse, FPVector2 position, Transform2D* transform) {
      const int FIRST_FP_OFFSET = 16;
      
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      FPVector2 pos = transform->Position;

      // Turns the world position into an offset from the body origin, and then from the
      // world-space center of mass below.
      position.X.RawValue -= pos.X.RawValue;
      position.Y.RawValue -= pos.Y.RawValue;

      if (CenterOfMass.X.RawValue != 0 || CenterOfMass.Y.RawValue != 0) {
        FP angle = transform->Rotation;

        // The local CenterOfMass is rotated into world orientation, (cx cos - cy sin, cx sin + cy
        // cos); the trig call is skipped when the rotation is zero.
        if (angle.RawValue != 0) {
          FPMath.SinCosRaw(angle, out long sinRaw, out long cosRaw);
          position.X.RawValue -= (((CenterOfMass.X.RawValue * cosRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET) - ((CenterOfMass.Y.RawValue * sinRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET));
          position.Y.RawValue -= (((CenterOfMass.X.RawValue * sinRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET) + ((CenterOfMass.Y.RawValue * cosRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET));
        }
        else {
            position.X.RawValue -= CenterOfMass.X.RawValue;
            position.Y.RawValue -= CenterOfMass.Y.RawValue;
        }
      }

      AddLinearImpulse(impulse, position);
    }

    public void AddAngularImpulse(FP amount) {
      const int FIRST_FP_OFFSET = 16;

      if ((Config & (ConfigFlags.IsKinematic | ConfigFlags.FreezeRotation)) != 0) {
        return;
      }
      
      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      AngularVelocity.RawValue += (InertiaInverse.RawValue * amount.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearForce() {
      _force = FPVector2.Zero;
    }

    public void AddForce(FPVector2 amount, FPVector2? relativePoint = default) {
      const int FIRST_FP_OFFSET = 16;

      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      // The force is added even on a body with frozen rotation; only the torque from an off-center
      // point is skipped below.
      _force.X.RawValue += amount.X.RawValue;
      _force.Y.RawValue += amount.Y.RawValue;

      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      if (relativePoint == null || (Config & ConfigFlags.FreezeRotation) == ConfigFlags.FreezeRotation) {
        return;
      }

      var relPoint = relativePoint.Value;
      // Torque is r cross F in raw fixed point and is added without the inverse inertia, unlike
      // the impulse path.
      _torque.RawValue += ((relPoint.X.RawValue * amount.Y.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET) - ((relPoint.Y.RawValue * amount.X.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public void AddForceAtPosition(FPVector2 force, FPVector2 position, Transform2D transform) {
      AddForceAtPosition(force, position, &transform);
    }
    /// <summary>
    /// Works like AddLinearImpulseAtPosition: converts a world position into an offset from the
    /// rotated center of mass and then accumulates through AddForce.
    /// </summary>
    unsafe public void AddForceAtPosition(FPVector2 force, FPVector2 position, Transform2D* transform) {
      const int FIRST_FP_OFFSET = 16;
      
      if ((Config & ConfigFlags.IsKinematic) == ConfigFlags.IsKinematic) {
        return;
      }

      FPVector2 pos = transform->Position;

      position.X.RawValue -= pos.X.RawValue;
      position.Y.RawValue -= pos.Y.RawValue;

      if (CenterOfMass.X.RawValue != 0 || CenterOfMass.Y.RawValue != 0) {
        FP angle = transform->Rotation;

        if (angle.RawValue != 0) {
          FPMath.SinCosRaw(angle, out long sinRaw, out long cosRaw);
          position.X.RawValue -= (((CenterOfMass.X.RawValue * cosRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET) - ((CenterOfMass.Y.RawValue * sinRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET));
          position.Y.RawValue -= (((CenterOfMass.X.RawValue * sinRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET) + ((CenterOfMass.Y.RawValue * cosRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET));
        }
        else {
          position.X.RawValue -= CenterOfMass.X.RawValue;
          position.Y.RawValue -= CenterOfMass.Y.RawValue;
        }
      }
      
      AddForce(force, position);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ClearTorque() {
      _torque = default;
    }

    public void AddTorque(FP amount) {
      // Either flag blocks torque, so the test only needs some bit of the combined mask to be set.
      if ((Config & (ConfigFlags.IsKinematic | ConfigFlags.FreezeRotation)) != 0) {
        return;
      }

      if ((Config & ConfigFlags.IsAwakenedByForces) == ConfigFlags.IsAwakenedByForces) {
        WakeUpInternal();
      }

      // Torque accumulates unscaled; applying the inverse inertia is left to whatever consumes the
      // Torque value.
      _torque.RawValue += amount.RawValue;
    }

    /// <summary>
    /// The point is in world space; it becomes an offset r from the world-space center of mass, and
    /// the result is v + omega cross r = (vX - omega * rY, vY + omega * rX).
    /// </summary>
    unsafe public FPVector2 GetPointVelocity(FPVector2 point, Transform2D* bodyTransform) {
      const int FIRST_FP_OFFSET = 16;

      FPMath.SinCosRaw(bodyTransform->Rotation, out long sinRaw, out long cosRaw);
      point.X.RawValue -= bodyTransform->Position.X.RawValue + (((CenterOfMass.X.RawValue * cosRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET) - ((CenterOfMass.Y.RawValue * sinRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET));
      point.Y.RawValue -= bodyTransform->Position.Y.RawValue + (((CenterOfMass.X.RawValue * sinRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET) + ((CenterOfMass.Y.RawValue * cosRaw + FP._0_50.RawValue) >> FIRST_FP_OFFSET));

      FPVector2 answer = default;
      answer.X.RawValue = Velocity.X.RawValue + ((-AngularVelocity.RawValue * point.Y.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET);
      answer.Y.RawValue = Velocity.Y.RawValue + (( AngularVelocity.RawValue * point.X.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET);
      return answer;
    }

    /// <summary>
    /// The point is in body-local space: it is taken relative to CenterOfMass, rotated into world
    /// orientation, and then put through the same v + omega cross r formula as GetPointVelocity.
    /// </summary>
    unsafe public FPVector2 GetRelativePointVelocity(FPVector2 point, Transform2D* bodyTransform) {
      const int FIRST_FP_OFFSET = 16;

      point.X.RawValue -= CenterOfMass.X.RawValue;
      point.Y.RawValue -= CenterOfMass.Y.RawValue;

      FPVector2 worldPoint = default;
      FPMath.SinCosRaw(bodyTransform->Rotation, out long sinRaw, out long cosRaw);
      // Addition binds tighter than shifting, so each term here parses as (a * b + half) >> 16,
      // the same rounding used elsewhere.
      worldPoint.X.RawValue = (point.X.RawValue * cosRaw + FP._0_50.RawValue >> FIRST_FP_OFFSET) - (point.Y.RawValue * sinRaw + FP._0_50.RawValue >> FIRST_FP_OFFSET);
      worldPoint.Y.RawValue = (point.X.RawValue * sinRaw + FP._0_50.RawValue >> FIRST_FP_OFFSET) + (point.Y.RawValue * cosRaw + FP._0_50.RawValue >> FIRST_FP_OFFSET);

      var answer = default(FPVector2);
      answer.X.RawValue = Velocity.X.RawValue + ((-AngularVelocity.RawValue * worldPoint.Y.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET);
      answer.Y.RawValue = Velocity.Y.RawValue + (( AngularVelocity.RawValue * worldPoint.X.RawValue + FP._0_50.RawValue) >> FIRST_FP_OFFSET);
      return answer;
    }

    internal void WakeUpInternal() {
      // Only an Asleep body is woken, and its SleepTime is reset; a disabled body is left as it
      // is.
      if (Status == PhysicsCommon.PhysicsBodyStatus.Asleep) {
        Status    = PhysicsCommon.PhysicsBodyStatus.Active;
        SleepTime = default;
      }
    }

    public void WakeUp() {
      // SleepTime is cleared even when the body is already Active, which restarts its sleep timer.
      SleepTime = default;
      WakeUpInternal();
    }

    public void Sleep() {
      // Only an Active body goes to sleep, so calling this on a disabled body does not enable it.
      if (Status == PhysicsCommon.PhysicsBodyStatus.Active) {
        Status = PhysicsCommon.PhysicsBodyStatus.Asleep;
      }
    }

    /// <summary>
    /// The center of mass is reset before the inertia because ResetInertia computes the inertia
    /// factor about CenterOfMass; both steps need the entity to have a PhysicsCollider2D.
    /// </summary>
    internal unsafe static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      var body = (PhysicsBody2D*)component;

      if ((body->Config & ConfigFlags.ResetCenterOfMassOnAdded) == ConfigFlags.ResetCenterOfMassOnAdded) {
        body->ResetCenterOfMass(f, entity);
      }

      if ((body->Config & ConfigFlags.ResetInertiaOnAdded) == ConfigFlags.ResetInertiaOnAdded) {
        body->ResetInertia(f, entity);
      }
    }

    internal unsafe static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
    }
  }
}
