/*
 * Keeps one collider's solver record in a fixed byte layout. The record holds flags, indices,
 * 8-byte slots with the addresses of the entity's transform, collider, shape, body, joints,
 * callbacks, island, compound root and material, and world-space AABB, center-of-mass, inertia and
 * narrow-phase data. Init turns the stored compound root index into a pointer into the scene's
 * entries, after which compound children read the root's CCD flag and time of impact.
 * CalculateWorldBodySettings rotates the body's local center of mass and diagonal inverse inertia
 * into world space, and IntegrateVelocity later reads that rotated center of mass to turn the body
 * about it. GetSupportOffset and ComputeEntryAabb use the position and rotated axes kept in
 * Narrow. Most arithmetic works directly on raw 16.16 fixed-point integers.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum;

  /// <summary>
  /// The Intermediate Structure Used By the Solver.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal unsafe partial struct Entry3D {

    public const Int32 SIZE = 2224;

    /// <summary>
    /// Raw FP values carry 16 fractional bits, so raw 65536 is 1.0. A product of two raws is
    /// shifted right by this count, and adding 1 &lt;&lt; 15 first rounds it to nearest. For
    /// example, 1.5 (98304) times 2.0 (131072) is 12884901888; adding 32768 and shifting by 16
    /// gives 196608, which is 3.0.
    /// </summary>
    private const Int32 FRACTIONAL_BITS = 16;

    /// <summary>
    /// Each member takes its own bit in _flags, so the boolean accessors below can set and clear
    /// them independently.
    /// </summary>
    [Flags]
    internal enum Flags {
      Ignore                       = (Int32)(1 << 0),
      HasStaticTriggerCallbacks    = (Int32)(1 << 1),
      HasDynamicTriggerCallbacks   = (Int32)(1 << 2),
      HasDynamicBody               = (Int32)(1 << 3),
      ShouldIntegrateVelocity      = (Int32)(1 << 4),
      UseCCD                       = (Int32)(1 << 5),
      UseSmoothSphereMeshCollision = (Int32)(1 << 6),
    }

    /****************************** BEGIN STRUCT LAYOUT ******************************/

    [FieldOffset(0)]  private  Flags     _flags;
    /// <summary>
    /// Position of this entry in the scene's entry storage; OffsetInCompound subtracts the root's
    /// index from it.
    /// </summary>
    [FieldOffset(4)]  public   Int32     Index;
    [FieldOffset(8)]  public   Int32     BucketStart;
    [FieldOffset(12)] public   Int32     BucketEnd;
    [FieldOffset(16)] public   Int32     BucketIncrement;
    [FieldOffset(20)] public   Int32     StaticColliderIndex;
    [FieldOffset(24)] public   Int32     JointSolverDataIndex;
    /// <summary>
    /// Stores the root index plus one, so a zeroed entry reads as index -1, meaning no compound
    /// root, without any explicit setup. A root at index 0 is stored as 1.
    /// </summary>
    [FieldOffset(28)] private  Int32     _compoundRootIndexPlusOne;
    /// <summary>
    /// Each END_OF_FIELDS constant marks where a size group ends. The 4-byte fields fill 0–31, the
    /// 8-byte fields 32–127, and the 24-byte vectors and AABB 128–199. Each group's first offset
    /// equals the previous constant, so adding or moving a field means shifting every later offset.
    /// </summary>
    private const int END_OF_FIELDS_4_BYTES = 32;

    /// <summary>
    /// Addresses are kept as Int64 rather than as pointer-typed fields, so each takes a fixed
    /// 8-byte slot at its offset; the accessors below cast them back to typed pointers.
    /// </summary>
    [FieldOffset(32)] private  Int64     _transformAdr;
    [FieldOffset(40)] private  Int64     _colliderAdr;
    [FieldOffset(48)] private  Int64     _shapeAdr;
    [FieldOffset(56)] private  Int64     _bodyAdr;
    [FieldOffset(64)] private  Int64     _jointsAdr;
    [FieldOffset(72)] private  Int64     _callbacksAdr;
    [FieldOffset(80)] private  Int64     _islandAdr;
    [FieldOffset(88)] private  Int64     _compoundRootAdr;
    [FieldOffset(96)]          internal long SolverImpulsesAdr; // for dynamic bodies only
    [FieldOffset(104)]private  Int64     _physicsMaterialDataAdr;
    /// <summary>
    /// IsDynamic treats a zero raw value here as "not dynamic".
    /// </summary>
    [FieldOffset(112)]         public EntityRef Ref;
    /// <summary>
    /// Read through FirstTimeOfImpact, which returns the root's value instead of this one for
    /// compound children.
    /// </summary>
    [FieldOffset(120)]         public FP     _firstTimeOfImpact;
    private const int END_OF_FIELDS_8_BYTES = 128;

    /// <summary>
    /// Integer box in raw fixed-point units, filled by ComputeEntryAabb as the center plus or minus
    /// a half-size, truncated to Int32.
    /// </summary>
    [FieldOffset(128)] public IntAABB  AABB;
    /// <summary>
    /// The body's local center of mass rotated into world orientation, written by
    /// CalculateWorldBodySettings. It is zero when the local center of mass is zero.
    /// </summary>
    [FieldOffset(152)] public FPVector3 RotatedCenterOfMass;
    [FieldOffset(176)] public FPVector3 AccumulatedCorrection;
    private const int END_OF_FIELDS_24_BYTES = 200;

    /// <summary>
    /// World-space inverse inertia R·diag·Rᵀ, written by CalculateWorldBodySettings.
    /// </summary>
    [FieldOffset(200)] public FPMatrix3x3 WorldInertiaTensorInverse;

    /// <summary>
    /// The code here reads its Position, rotated axes, inverse rotation and rotated box edges.
    /// </summary>
    [FieldOffset(272)] public NarrowData3D Narrow;

    /****************************** Accessors ******************************/

    // Flags
    public Boolean Ignore { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.Ignore) == Flags.Ignore; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (_flags | Flags.Ignore) : (_flags & ~Flags.Ignore); }
    /// <summary>
    /// Each flag accessor tests its bit with a mask comparison, sets it with OR and clears it with
    /// AND of the complement, so only its own bit changes.
    /// </summary>
    public Boolean HasStaticTriggerCallbacks { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.HasStaticTriggerCallbacks) == Flags.HasStaticTriggerCallbacks; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (_flags | Flags.HasStaticTriggerCallbacks) : (_flags & ~Flags.HasStaticTriggerCallbacks); }
    public Boolean HasDynamicTriggerCallbacks { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.HasDynamicTriggerCallbacks) == Flags.HasDynamicTriggerCallbacks; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (_flags | Flags.HasDynamicTriggerCallbacks) : (_flags & ~Flags.HasDynamicTriggerCallbacks); }
    public Boolean ShouldIntegrateVelocity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.ShouldIntegrateVelocity) == Flags.ShouldIntegrateVelocity; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (_flags | Flags.ShouldIntegrateVelocity) : (_flags & ~Flags.ShouldIntegrateVelocity); }
    public Boolean HasDynamicBody { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.HasDynamicBody) == Flags.HasDynamicBody; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (_flags | Flags.HasDynamicBody) : (_flags & ~Flags.HasDynamicBody); }
    public Boolean UseCCD { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.UseCCD) == Flags.UseCCD; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (_flags | Flags.UseCCD) : (_flags & ~Flags.UseCCD); }
    public Boolean UseSmoothSphereMeshCollision { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.UseSmoothSphereMeshCollision) == Flags.UseSmoothSphereMeshCollision; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (_flags | Flags.UseSmoothSphereMeshCollision) : (_flags & ~Flags.UseSmoothSphereMeshCollision); }

    // pointers
    public PhysicsCollider3D* Collider3D { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (PhysicsCollider3D*)_colliderAdr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _colliderAdr   = (Int64)value; }
    /// <summary>
    /// Each pointer accessor reinterprets its Int64 slot as a typed pointer; a zero slot gives a
    /// null pointer, and nothing is checked on read.
    /// </summary>
    public Shape3D*           Shape      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Shape3D*)_shapeAdr;           [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _shapeAdr      = (Int64)value; }
    public PhysicsBody3D*     Body3D     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (PhysicsBody3D*)_bodyAdr;     [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _bodyAdr       = (Int64)value; }
    public Transform3D*       Transform3D{ [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Transform3D*)_transformAdr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _transformAdr  = (Int64)value; }
    public PhysicsJoints3D*   Joints     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (PhysicsJoints3D*)_jointsAdr;   [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _jointsAdr     = (Int64)value; }
    public PhysicsCallbacks3D* Callbacks { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (PhysicsCallbacks3D*)_callbacksAdr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _callbacksAdr = (Int64)value; }
    public Island3D*          Island     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Island3D*)_islandAdr;         [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _islandAdr     = (Int64)value; }

    // computed
    public Boolean IsDynamic { get => Ref.Raw != 0; }
    /// <summary>
    /// The getter follows CompoundRoot when the entry belongs to a compound, so children share the
    /// root's CCD setting, but the setter always writes this entry's own flag. Reading it on a
    /// child needs CompoundRoot to have been resolved by Init first.
    /// </summary>
    public Boolean UsesCcd { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasCompoundRoot ? CompoundRoot->UseCCD : UseCCD; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => UseCCD = value; }
    /// <summary>
    /// Same split as UsesCcd: compound children read the root's time of impact, while writes go
    /// only to this entry's field.
    /// </summary>
    public FP      FirstTimeOfImpact { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasCompoundRoot ? CompoundRoot->_firstTimeOfImpact : _firstTimeOfImpact; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _firstTimeOfImpact = value; }
    /// <summary>
    /// Converts between the external index and the stored plus-one form; setting -1 stores 0 and
    /// ends compound membership.
    /// </summary>
    public Int32   CompoundRootIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _compoundRootIndexPlusOne - 1; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _compoundRootIndexPlusOne = value + 1; }
    public Boolean HasCompoundRoot { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => CompoundRootIndex >= 0; }
    /// <summary>
    /// Offset from the root's index, e.g. Index 7 with root index 5 gives 2; -1 when there is no
    /// root.
    /// </summary>
    public Int32   OffsetInCompound { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasCompoundRoot ? Index - CompoundRootIndex : -1; }
    public Entry3D* CompoundRoot {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Entry3D*)_compoundRootAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        // The assertion passes only when the pointer is null exactly when there is no root index.
        // CompoundRootIndex must therefore be updated before this pointer in both directions: set
        // the index before assigning a root, and clear it before assigning null.
        Assert.Check((value == (Entry3D*)0) ^ HasCompoundRoot, "Root: {0}, Root Index: {1}", value == null ? -1 : value->Index, CompoundRootIndex);
        _compoundRootAdr = (Int64)value;
      }
    }

    public PhysicsMaterialData *Material { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (PhysicsMaterialData*)_physicsMaterialDataAdr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _physicsMaterialDataAdr = (Int64)value; }

    /////////////////////////////////////////////////////////////////////////////////////

    public void Init(Scene3D* scene) {
      // Only entries with a root index get a pointer, looked up in the scene by index, so the root
      // entry must already sit at that index when this runs.
      if (HasCompoundRoot) {
        CompoundRoot = scene->GetEntryUnchecked(CompoundRootIndex);
      }
    }

    /// <summary>
    /// Calculates the support offset of an entry along a world direction. For dynamic bodies and a given time step,
    /// the offset also accounts for the spin and the linear motion of the body over that step.
    /// </summary>
    public static void GetSupportOffset(Entry3D* entry, FPVector3 worldDir, out FPVector3 supportOffset, FP? deltaTime = null, Int32 dtShift = 0) {
      // The body is dereferenced below only after deltaTime and HasDynamicBody have both been
      // checked.
      Shape3D* shape = entry->Shape;
      PhysicsBody3D* body = entry->Body3D;

      // Each case gives the offset of the shape's support point along worldDir from the shape
      // center. With deltaTime, dynamic bodies also get the motion expected over deltaTime divided
      // by 2^dtShift. The sphere case adds no geometric offset, only motion.
      switch (shape->_type) {
        case Shape3DType.Sphere: {
          FPVector3 rcc = entry->RotatedCenterOfMass;// Relative to body AABB center.
          // A sphere's center moves under spin only when its rotated center of mass is off center;
          // otherwise the geometric offset is zero.
          if (deltaTime != null && entry->HasDynamicBody && (rcc.X != 0 || rcc.Y != 0 || rcc.Z != 0)) {// Spinning sphere support.
            FPVector3 spin = body->AngularVelocity;
            // The turn angle is angular velocity times deltaTime, shifted by 16 + dtShift, and
            // truncated without the rounding term. For example, 2 rad/s (131072) times raw 1092
            // (about 1/60 s) is 143130624; shifted by 16 that is 2184 (about 0.033 rad), or 1092
            // with dtShift 1.
            spin.X.RawValue = (spin.X.RawValue * deltaTime.Value.RawValue) >> (16 + dtShift);
            spin.Y.RawValue = (spin.Y.RawValue * deltaTime.Value.RawValue) >> (16 + dtShift);
            spin.Z.RawValue = (spin.Z.RawValue * deltaTime.Value.RawValue) >> (16 + dtShift);
            // Angles are passed as yaw from Y, pitch from X and roll from Z, the same order
            // IntegrateVelocity uses.
            FPQuaternion spinRotation = FPQuaternion.CreateFromYawPitchRoll(spin.Y, spin.X, spin.Z);

            // rcc minus R·rcc is how far the shape center moves when the body turns by R about its
            // center of mass.
            supportOffset = spinRotation * rcc;// This offset will be the support offset that creates spin.
            supportOffset.X = rcc.X - supportOffset.X;// Subtract that offset from "zero" support offset.
            supportOffset.Y = rcc.Y - supportOffset.Y;
            supportOffset.Z = rcc.Z - supportOffset.Z;
          }
          else {
            supportOffset = default;
          }
          break;
        }

        case Shape3DType.Box: {
          FPVector3 extents = entry->Shape->Box._extents;
          FPVector3 up = entry->Narrow.RotatedUp;
          FPVector3 right = entry->Narrow.RotatedRight;
          FPVector3 fwd = entry->Narrow.RotatedForward;
          FPVector3 deltaSupport = default(FPVector3);
          FPQuaternion spinRotation = default;
          // The box counts as spinning only with a non-zero deltaTime, a dynamic body and at least
          // one non-zero angular velocity component; otherwise its current orientation is used.
          Boolean spinning = deltaTime != null && deltaTime.Value.RawValue != 0 && entry->HasDynamicBody && (body->AngularVelocity.X != 0 || body->AngularVelocity.Y != 0 || body->AngularVelocity.Z != 0);

          if (spinning) { // Spinning box support accounting for both total spin, which simulates what the next frame
            FPVector3 spin = body->AngularVelocity;// may result in, and the delta spin, which holds the support offset
            long ndt = deltaTime.Value.RawValue;   // to its necessary value by the solver.
            spin.X.RawValue = (spin.X.RawValue * ndt) >> (16 + dtShift);
            spin.Y.RawValue = (spin.Y.RawValue * ndt) >> (16 + dtShift);
            spin.Z.RawValue = (spin.Z.RawValue * ndt) >> (16 + dtShift);
            spinRotation = FPQuaternion.CreateFromYawPitchRoll(spin.Y, spin.X, spin.Z);

            // Turning worldDir by the inverse spin here, and the found corner by the spin at the
            // end, gives the support of the box as oriented after the step without rotating its
            // axes.
            worldDir = FPQuaternion.Inverse(spinRotation) * worldDir;
            Transform3D* transform = entry->Transform3D;
            FPVector3 rotatedCenterOfMass = entry->RotatedCenterOfMass;
            // Adding the transform position minus Narrow.Position expresses the center of mass
            // relative to the shape center used by the narrow phase.
            rotatedCenterOfMass.X.RawValue += transform->Position.X.RawValue - entry->Narrow.Position.X.RawValue;
            rotatedCenterOfMass.Y.RawValue += transform->Position.Y.RawValue - entry->Narrow.Position.Y.RawValue;
            rotatedCenterOfMass.Z.RawValue += transform->Position.Z.RawValue - entry->Narrow.Position.Z.RawValue;

            // With no center-of-mass offset the box turns in place and deltaSupport stays zero.
            if (rotatedCenterOfMass.X != 0 || rotatedCenterOfMass.Y != 0 || rotatedCenterOfMass.Z != 0) {
              deltaSupport = spinRotation * rotatedCenterOfMass;
              deltaSupport.X = rotatedCenterOfMass.X - deltaSupport.X;// Unlike the sphere, boxes don't spin generally,
              deltaSupport.Y = rotatedCenterOfMass.Y - deltaSupport.Y;// unless there is a local center of mass, and even
              deltaSupport.Z = rotatedCenterOfMass.Z - deltaSupport.Z;// then, the generated a priori support is much smaller,
                                                                      // than the support caused by the worldDir argument above.
            }
          }

          // Projects worldDir onto the rotated right, up and forward axes to get it in box-local
          // coordinates; each product is rounded separately before summing.
          supportOffset.X.RawValue = (right.X.RawValue * worldDir.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)
                                   + (right.Y.RawValue * worldDir.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)
                                   + (right.Z.RawValue * worldDir.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

        supportOffset.Y.RawValue = (up.X.RawValue * worldDir.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)
                                 + (up.Y.RawValue * worldDir.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                 + (up.Z.RawValue * worldDir.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

        supportOffset.Z.RawValue = (fwd.X.RawValue * worldDir.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                 + (fwd.Y.RawValue * worldDir.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)
                                 + (fwd.Z.RawValue * worldDir.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

        FPVector3 tempOffset = default;
          // Picks the corner whose local signs match the direction, with zero counting as
          // positive. For example, extents (1,2,3) and local direction (−1,0,1) give corner
          // (−1,2,3).
          tempOffset.X = supportOffset.X >= 0 ? extents.X : -extents.X;
          tempOffset.Y = supportOffset.Y >= 0 ? extents.Y : -extents.Y;
          tempOffset.Z = supportOffset.Z >= 0 ? extents.Z : -extents.Z;

          // Maps the local corner back to world space as right·x + up·y + forward·z.
          supportOffset.X.RawValue = (right.X.RawValue * tempOffset.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                   + (up.X.RawValue    * tempOffset.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                   + (fwd.X.RawValue   * tempOffset.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

          supportOffset.Y.RawValue = (right.Y.RawValue * tempOffset.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                   + (up.Y.RawValue    * tempOffset.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                   + (fwd.Y.RawValue   * tempOffset.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

          supportOffset.Z.RawValue = (right.Z.RawValue * tempOffset.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                   + (up.Z.RawValue    * tempOffset.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) 
                                   + (fwd.Z.RawValue   * tempOffset.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

          // Turns the corner into the post-spin orientation and adds the center shift from
          // spinning about the center of mass.
          if (spinning) {
            supportOffset = spinRotation * supportOffset;
            supportOffset.X += deltaSupport.X;
            supportOffset.Y += deltaSupport.Y;
            supportOffset.Z += deltaSupport.Z;
          }
          break;
        }

        case Shape3DType.Capsule: {
          // Same spinning test as the box, written as a vector comparison.
          Boolean spinning = deltaTime != null && deltaTime.Value.RawValue != 0 && entry->HasDynamicBody && body->AngularVelocity != FPVector3.Zero;

          FPQuaternion spinRotation = default;
          FPVector3 deltaSupport = default;

          // The segment half-axis is Up scaled by Extent, put into world orientation by the
          // conjugate of the stored inverse rotation. Only the segment endpoint is offset here;
          // the radius is not part of this value.
          FPVector3 localUp = FPVector3.Up * entry->Shape->Capsule.Extent;
          FPVector3 rotatedLocalUp = entry->Narrow.RotationInverse.Conjugated * localUp;

          if (spinning) {
            FPVector3 spin = body->AngularVelocity;
            spin.X.RawValue = (spin.X.RawValue * deltaTime.Value.RawValue) >> (16 + dtShift);
            spin.Y.RawValue = (spin.Y.RawValue * deltaTime.Value.RawValue) >> (16 + dtShift);
            spin.Z.RawValue = (spin.Z.RawValue * deltaTime.Value.RawValue) >> (16 + dtShift);
            spinRotation = FPQuaternion.CreateFromYawPitchRoll(spin.Y, spin.X, spin.Z);

            FPVector3 rcMass = entry->RotatedCenterOfMass;
            Transform3D* transform = entry->Transform3D;
            rcMass += transform->Position - entry->Narrow.Position;


            if (rcMass != FPVector3.Zero) {
              deltaSupport = spinRotation * rcMass;
              deltaSupport = rcMass - deltaSupport;
            }

            // Unlike the box case, the capsule axis is turned forward by the spin directly instead
            // of turning worldDir back.
            FPVector3 newSupport = spinRotation * rotatedLocalUp;

            // Chooses the segment end on the side of worldDir. A perpendicular direction (dot
            // exactly zero) gives the segment middle, so the geometric offset is zero.
            FP dot = FPVector3.Dot(newSupport, worldDir);
            if (dot > 0) {
              supportOffset = newSupport;
            }
            else if (dot < 0) {
              supportOffset = -newSupport;
            }
            else {
              supportOffset = default;
            }

            supportOffset = supportOffset + deltaSupport;
          }
          else { // non-dynamic capsule support offset
            // Same endpoint choice as the spinning branch, using the current axis without spin or
            // center shift.
            FP dot = FPVector3.Dot(rotatedLocalUp, worldDir);
            if (dot > 0) {
              supportOffset = rotatedLocalUp;
            }
            else if (dot < 0) {
              supportOffset = -rotatedLocalUp;
            }
            else {
              supportOffset = default;
            }
          }
          break;
        }

        default:
          // Any shape type other than sphere, box and capsule throws.
          throw new ArgumentOutOfRangeException();
      }

      // Linear motion is added for every dynamic body whenever deltaTime is given, on top of any
      // spin term. For example, velocity 3 (196608) times raw 1092, shifted by 16, adds 3276 raw,
      // about 0.05 units.
      if (deltaTime != null && entry->HasDynamicBody) {
        Int64 dt = deltaTime.Value.RawValue;
        FPVector3 linearVelocity = body->Velocity;
        supportOffset.X.RawValue += (linearVelocity.X.RawValue * dt) >> (16 + dtShift);
        supportOffset.Y.RawValue += (linearVelocity.Y.RawValue * dt) >> (16 + dtShift);
        supportOffset.Z.RawValue += (linearVelocity.Z.RawValue * dt) >> (16 + dtShift);
      }
    }


    /// <summary>
    /// Rotates the body's local center of mass and local inverse inertia into world space and
    /// stores them on the entry. It uses the given rotation, or the Narrow axes when rotation is
    /// null.
    /// </summary>
    public static void CalculateWorldBodySettings(Entry3D* entry, FPQuaternion? rotation) {
      PhysicsBody3D* body = entry->Body3D;
      // Entries without a body and kinematic bodies fail this assertion.
      Assert.Check(body != null && (body->Config & PhysicsBody3D.ConfigFlags.IsKinematic) == 0);


      FPVector3 right, up, forward;

      if (rotation == null) {
        right   = entry->Narrow.RotatedRight;
        up      = entry->Narrow.RotatedUp;
        forward = entry->Narrow.RotatedForward;
      }
      else {
        FPQuaternion q = rotation.Value;

        // Doubling the raw components here means q.Y times y2, shifted by 16, is 2y². The lines
        // below are then the columns of the standard quaternion rotation matrix, e.g. right =
        // (1−2(y²+z²), 2(xy+wz), 2(xz−wy)). The identity (0,0,0,1) gives right (1,0,0), up (0,1,0)
        // and forward (0,0,1).
        Int64 x2 = q.X.RawValue * 2;
        Int64 y2 = q.Y.RawValue * 2;
        Int64 z2 = q.Z.RawValue * 2;

        right.X = FP.FromRaw(FP._1.RawValue - ((q.Y.RawValue * y2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (q.Z.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)));
        right.Y = FP.FromRaw((q.X.RawValue * y2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (q.W.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        right.Z = FP.FromRaw((q.X.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) - (q.W.RawValue * y2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

        up.X   = FP.FromRaw((q.X.RawValue * y2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) - (q.W.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        up.Y   = FP.FromRaw(FP._1.RawValue - ((q.X.RawValue * x2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (q.Z.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)));
        up.Z   = FP.FromRaw((q.Y.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (q.W.RawValue * x2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

        forward.X = FP.FromRaw((q.X.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (q.W.RawValue * y2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        forward.Y = FP.FromRaw((q.Y.RawValue * z2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) - (q.W.RawValue * x2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        forward.Z = FP.FromRaw(FP._1.RawValue - ((q.X.RawValue * x2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (q.Y.RawValue * y2 + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)));
      }

      {
        FPVector3RawInt startingCom = body->_centerOfMass;
        // The OR of the three raws is zero only when all are zero, and then the rotation is
        // skipped.
        if ((startingCom.RawIntX | startingCom.RawIntY | startingCom.RawIntZ) == 0) {
          // No translational inertia.
          entry->RotatedCenterOfMass = FPVector3.Zero;
        }
        else {
          // Widened to Int64 so each product with a 16.16 axis component is computed in 64 bits.
          Int64 wocmX = startingCom.RawIntX, wocmY = startingCom.RawIntY, wocmZ = startingCom.RawIntZ;
          FPVector3 comWorld;

          // World offset = right·cx + up·cy + forward·cz, which is the rotation matrix applied to
          // the local center of mass.
          comWorld.X = FP.FromRaw(((right.X.RawValue * wocmX + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.X.RawValue * wocmY + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.X.RawValue * wocmZ + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)));
          comWorld.Y = FP.FromRaw(((right.Y.RawValue * wocmX + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Y.RawValue * wocmY + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Y.RawValue * wocmZ + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)));
          comWorld.Z = FP.FromRaw(((right.Z.RawValue * wocmX + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Z.RawValue * wocmY + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Z.RawValue * wocmZ + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS)));

          entry->RotatedCenterOfMass = comWorld;
        }
      }

      FP x, y, z;
      {
        // The local inverse inertia is three diagonal values, so the world tensor is
        // R·diag(ix,iy,iz)·Rᵀ. Each block below builds one column: x, y and z scale the diagonal
        // by one row of R, then every row of R is dotted with them.
        FPVector3RawInt s = body->_inertiaTensorInverse;

        Int64 
          iinvLocalX = s.RawIntX,
          iinvLocalY = s.RawIntY,
          iinvLocalZ = s.RawIntZ;

        x = FP.FromRaw((iinvLocalX * right.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        y = FP.FromRaw((iinvLocalY * up.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        z = FP.FromRaw((iinvLocalZ * forward.X.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

        // Column 0: M_i0 = Σ_k R_ik·I_k·R_0k. With the identity rotation this gives (ix, 0, 0).
        entry->WorldInertiaTensorInverse.M00 = FP.FromRaw((right.X.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.X.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.X.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        entry->WorldInertiaTensorInverse.M10 = FP.FromRaw((right.Y.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Y.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Y.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        entry->WorldInertiaTensorInverse.M20 = FP.FromRaw((right.Z.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Z.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Z.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

        // Column 1 uses the Y components of the axes; the result mirrors column 0, so M01 equals
        // M10 up to rounding.
        x = FP.FromRaw((iinvLocalX * right.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        y = FP.FromRaw((iinvLocalY * up.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        z = FP.FromRaw((iinvLocalZ * forward.Y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

        entry->WorldInertiaTensorInverse.M01 = FP.FromRaw((right.X.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.X.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.X.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        entry->WorldInertiaTensorInverse.M11 = FP.FromRaw((right.Y.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Y.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Y.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        entry->WorldInertiaTensorInverse.M21 = FP.FromRaw((right.Z.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Z.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Z.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

        // Column 2 uses the Z components, completing the matrix.
        x = FP.FromRaw((iinvLocalX * right.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        y = FP.FromRaw((iinvLocalY * up.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        z = FP.FromRaw((iinvLocalZ * forward.Z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

        entry->WorldInertiaTensorInverse.M02 = FP.FromRaw((right.X.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.X.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.X.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        entry->WorldInertiaTensorInverse.M12 = FP.FromRaw((right.Y.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Y.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Y.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
        entry->WorldInertiaTensorInverse.M22 = FP.FromRaw((right.Z.RawValue * x.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (up.Z.RawValue * y.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS) + (forward.Z.RawValue * z.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
      }
    }

    /// <summary>
    /// Advances the transform by one explicit step. Position moves by the current velocity and
    /// velocity is then damped; rotation turns by angular velocity times dt about the center of
    /// mass, using RotatedCenterOfMass as last stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void IntegrateVelocity(FP dt, PhysicsSceneSettings* settings, Boolean applyMinVelThreshold = true, Boolean integrateAngVel = true) {
      Assert.Check(HasDynamicBody);

      // Small components are zeroed on the body before it is read below, so they neither move the
      // body this step nor carry into the next.
      if (applyMinVelThreshold) {
        ApplyMinVelocityIntegration(settings);
      }

      // Pull out fields
      Transform3D* transform = Transform3D;
      PhysicsBody3D* body = Body3D;

      FPVector3 position = transform->Position;
      FPQuaternion rotation = transform->Rotation;
      FPVector3 linearVelocity = body->Velocity;
      FPVector3 angularVelocity = body->AngularVelocity;

      // Linear
      position.X.RawValue = position.X.RawValue + (linearVelocity.X.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);
      position.Y.RawValue = position.Y.RawValue + (linearVelocity.Y.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);
      position.Z.RawValue = position.Z.RawValue + (linearVelocity.Z.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

      // The damping factor is 1 − dt·drag. For example, drag 0.5 (32768) with raw dt 1092 gives a
      // rounded product of 546 and a factor of 64990, about 0.9917.
      Int64 linDragCoeff = FP._1.RawValue - (dt.RawValue * body->Drag.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);
      linearVelocity.X.RawValue = linearVelocity.X.RawValue * linDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
      linearVelocity.Y.RawValue = linearVelocity.Y.RawValue * linDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
      linearVelocity.Z.RawValue = linearVelocity.Z.RawValue * linDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;

      // Angular
      if (integrateAngVel) {
        FP xRot, yRot, zRot;

        // Fast path when no freeze bit is set; otherwise each frozen axis contributes zero
        // rotation this step.
        if ((body->RotationFreeze & RotationFreezeFlags.FreezeAll) == 0) {
          xRot.RawValue = angularVelocity.X.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
          yRot.RawValue = angularVelocity.Y.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
          zRot.RawValue = angularVelocity.Z.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
        }
        else {
          xRot.RawValue = (body->RotationFreeze & RotationFreezeFlags.FreezeX) == 0 ?
                          angularVelocity.X.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS :
                          0;
          yRot.RawValue = (body->RotationFreeze & RotationFreezeFlags.FreezeY) == 0 ?
                          angularVelocity.Y.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS :
                          0;
          zRot.RawValue = (body->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0 ?
                          angularVelocity.Z.RawValue * dt.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS :
                          0;
        }

        // Create rotation
        FPQuaternion orientation = FPQuaternion.CreateFromYawPitchRoll(yRot, xRot, zRot);

        // If there is an offset center of mass, apply offset
        FPVector3RawInt startingCom = body->_centerOfMass;
        // True when any component is non-zero. Turning about the center of mass c instead of the
        // transform origin shifts position by c − R·c; RotatedCenterOfMass itself is not updated
        // here.
        if (!(startingCom.RawIntX == 0 && startingCom.RawIntY == 0) || startingCom.RawIntZ != 0) {
          FPVector3 newCOMWorld = orientation * RotatedCenterOfMass;
          position.X.RawValue += RotatedCenterOfMass.X.RawValue - newCOMWorld.X.RawValue;
          position.Y.RawValue += RotatedCenterOfMass.Y.RawValue - newCOMWorld.Y.RawValue;
          position.Z.RawValue += RotatedCenterOfMass.Z.RawValue - newCOMWorld.Z.RawValue;
        }

        // Apply rotation
        rotation = FPQuaternion.Product(orientation, rotation).Normalized;

        // Same 1 − dt·drag form as the linear factor, using AngularDrag.
        Int64 angDragCoeff = FP._1.RawValue - (dt.RawValue * body->AngularDrag.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

        // Frozen axes keep their angular velocity without damping.
        if ((body->RotationFreeze & RotationFreezeFlags.FreezeAll) == 0) {
          angularVelocity.X.RawValue = angularVelocity.X.RawValue * angDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
          angularVelocity.Y.RawValue = angularVelocity.Y.RawValue * angDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
          angularVelocity.Z.RawValue = angularVelocity.Z.RawValue * angDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
        }
        else {
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeX) == 0)
            angularVelocity.X.RawValue = angularVelocity.X.RawValue * angDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeY) == 0)
            angularVelocity.Y.RawValue = angularVelocity.Y.RawValue * angDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
          if ((body->RotationFreeze & RotationFreezeFlags.FreezeZ) == 0)
            angularVelocity.Z.RawValue = angularVelocity.Z.RawValue * angDragCoeff + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS;
        }
      }

      // Replace fields
      transform->Position = position;
      // The locals are written back only at the end, so everything above reads the values as they
      // were after the optional threshold step.
      transform->Rotation = rotation;
      body->Velocity = linearVelocity;
      body->AngularVelocity = angularVelocity;
    }

    /// <summary>
    /// Zeroes each component strictly inside (−min, min), with separate limits for linear and
    /// angular velocity. For example, with min 0.01 (raw 655), raw 600 becomes 0 but raw −655
    /// stays. Writes go straight into the body, so the change persists.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ApplyMinVelocityIntegration(PhysicsSceneSettings* settings) {
      Assert.Check(HasDynamicBody);
      PhysicsBody3D* body = Body3D;

      Int64 minLinIntegration = settings->MinLinearIntegration.RawValue;
      Int64 minAngIntegration = settings->MinAngularIntegration.RawValue;
      FPVector3 linVel = body->Velocity;
      FPVector3 angVel = body->AngularVelocity;

      if (linVel.X.RawValue < minLinIntegration && linVel.X.RawValue > -minLinIntegration) {
        body->Velocity.X = 0;
      }
      if (linVel.Y.RawValue < minLinIntegration && linVel.Y.RawValue > -minLinIntegration) {
        body->Velocity.Y = 0;
      }
      if (linVel.Z.RawValue < minLinIntegration && linVel.Z.RawValue > -minLinIntegration) {
        body->Velocity.Z = 0;
      }

      if (angVel.X.RawValue < minAngIntegration && angVel.X.RawValue > -minAngIntegration) {
        body->AngularVelocity.X = 0;
      }
      if (angVel.Y.RawValue < minAngIntegration && angVel.Y.RawValue > -minAngIntegration) {
        body->AngularVelocity.Y = 0;
      }
      if (angVel.Z.RawValue < minAngIntegration && angVel.Z.RawValue > -minAngIntegration) {
        body->AngularVelocity.Z = 0;
      }
    }

   /// <summary>
   /// Builds the integer AABB around Narrow.Position with a per-shape half-size. The Int32 casts
   /// keep raw units, so the result is exact only while each coordinate fits in an Int32 raw value,
   /// about ±32768 units.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ComputeEntryAabb(Shape3D* shape, NarrowData3D* narrow, IntAABB* aabb) {
      FPVector3 position = narrow->Position;

      switch (shape->_type) {
        case Shape3DType.Box: {
          FPVector3 edgesRotated_e_03 = narrow->BoxEdgesRotated.e_00.start;
          FPVector3 edgesRotated_e_01 = narrow->BoxEdgesRotated.e_01.start;
          FPVector3 edgesRotated_e_15 = narrow->BoxEdgesRotated.e_02.start;
          FPVector3 edgesRotated_e_17 = narrow->BoxEdgesRotated.e_03.start;

          Int64 mask;
          // Branch-free absolute value: mask is 0 for non-negative values and −1 for negative
          // ones, so (v + mask) ^ mask is |v|. For example, −5 gives (−6) ^ −1 = 5.
          mask = edgesRotated_e_03.X.RawValue >> 63;
          edgesRotated_e_03.X.RawValue = (edgesRotated_e_03.X.RawValue + mask) ^ mask;
          mask = edgesRotated_e_03.Y.RawValue >> 63;
          edgesRotated_e_03.Y.RawValue = (edgesRotated_e_03.Y.RawValue + mask) ^ mask;
          mask = edgesRotated_e_03.Z.RawValue >> 63;
          edgesRotated_e_03.Z.RawValue = (edgesRotated_e_03.Z.RawValue + mask) ^ mask;

          mask = edgesRotated_e_01.X.RawValue >> 63;
          edgesRotated_e_01.X.RawValue = (edgesRotated_e_01.X.RawValue + mask) ^ mask;
          mask = edgesRotated_e_01.Y.RawValue >> 63;
          edgesRotated_e_01.Y.RawValue = (edgesRotated_e_01.Y.RawValue + mask) ^ mask;
          mask = edgesRotated_e_01.Z.RawValue >> 63;
          edgesRotated_e_01.Z.RawValue = (edgesRotated_e_01.Z.RawValue + mask) ^ mask;

          mask = edgesRotated_e_15.X.RawValue >> 63;
          edgesRotated_e_15.X.RawValue = (edgesRotated_e_15.X.RawValue + mask) ^ mask;
          mask = edgesRotated_e_15.Y.RawValue >> 63;
          edgesRotated_e_15.Y.RawValue = (edgesRotated_e_15.Y.RawValue + mask) ^ mask;
          mask = edgesRotated_e_15.Z.RawValue >> 63;
          edgesRotated_e_15.Z.RawValue = (edgesRotated_e_15.Z.RawValue + mask) ^ mask;

          mask = edgesRotated_e_17.X.RawValue >> 63;
          edgesRotated_e_17.X.RawValue = (edgesRotated_e_17.X.RawValue + mask) ^ mask;
          mask = edgesRotated_e_17.Y.RawValue >> 63;
          edgesRotated_e_17.Y.RawValue = (edgesRotated_e_17.Y.RawValue + mask) ^ mask;
          mask = edgesRotated_e_17.Z.RawValue >> 63;
          edgesRotated_e_17.Z.RawValue = (edgesRotated_e_17.Z.RawValue + mask) ^ mask;

          Int64 newX, newY, newZ;
          // Each axis half-size is the largest absolute coordinate among the four rotated edge
          // start points.
          newX  = edgesRotated_e_03.X.RawValue > edgesRotated_e_01.X.RawValue ? edgesRotated_e_03.X.RawValue : edgesRotated_e_01.X.RawValue;
          if (edgesRotated_e_15.X.RawValue > newX) newX = edgesRotated_e_15.X.RawValue;
          if (edgesRotated_e_17.X.RawValue > newX) newX = edgesRotated_e_17.X.RawValue;

          newY  = edgesRotated_e_03.Y.RawValue > edgesRotated_e_01.Y.RawValue ? edgesRotated_e_03.Y.RawValue : edgesRotated_e_01.Y.RawValue;
          if (edgesRotated_e_15.Y.RawValue > newY) newY = edgesRotated_e_15.Y.RawValue;
          if (edgesRotated_e_17.Y.RawValue > newY) newY = edgesRotated_e_17.Y.RawValue;

          newZ  = edgesRotated_e_03.Z.RawValue > edgesRotated_e_01.Z.RawValue ? edgesRotated_e_03.Z.RawValue : edgesRotated_e_01.Z.RawValue;
          if (edgesRotated_e_15.Z.RawValue > newZ) newZ = edgesRotated_e_15.Z.RawValue;
          if (edgesRotated_e_17.Z.RawValue > newZ) newZ = edgesRotated_e_17.Z.RawValue;

          // The box is centered on the position and symmetric on every axis.
          aabb->MinX = (Int32)(position.X.RawValue - newX);
          aabb->MinY = (Int32)(position.Y.RawValue - newY);
          aabb->MinZ = (Int32)(position.Z.RawValue - newZ);

          aabb->MaxX = (Int32)(position.X.RawValue + newX);
          aabb->MaxY = (Int32)(position.Y.RawValue + newY);
          aabb->MaxZ = (Int32)(position.Z.RawValue + newZ);
          break;
        }

        case Shape3DType.Capsule: {
          Int64 ext = shape->Capsule.Extent.RawValue;
          Int64 rad = shape->Capsule.Radius.RawValue;

          // Half-size per axis is |RotatedUp·Extent| plus the radius. For example, axis (1,0,0),
          // extent 2 and radius 0.5 give (2.5, 0.5, 0.5).
          Int64 newX = ((narrow->RotatedUp.X.RawValue * ext + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
          Int64 newY = ((narrow->RotatedUp.Y.RawValue * ext + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));
          Int64 newZ = ((narrow->RotatedUp.Z.RawValue * ext + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS));

          Int64 mask;
          mask = newX >> 63;
          newX = (newX + mask) ^ mask;
          mask = newY >> 63;
          newY = (newY + mask) ^ mask;
          mask = newZ >> 63;
          newZ = (newZ + mask) ^ mask;

          newX += rad;
          newY += rad;
          newZ += rad;

          aabb->MinX = (Int32)(position.X.RawValue - newX);
          aabb->MaxX = (Int32)(position.X.RawValue + newX);

          aabb->MinY = (Int32)(position.Y.RawValue - newY);
          aabb->MaxY = (Int32)(position.Y.RawValue + newY);

          aabb->MinZ = (Int32)(position.Z.RawValue - newZ);
          aabb->MaxZ = (Int32)(position.Z.RawValue + newZ);
          break;
        }

        default: {
          // Any other shape gets a cube of BroadRadius around the position on every axis.
          Int64 bR = shape->BroadRadius.RawValue;

          aabb->MinX = (Int32)(position.X.RawValue - bR);
          aabb->MaxX = (Int32)(position.X.RawValue + bR);

          aabb->MinY = (Int32)(position.Y.RawValue - bR);
          aabb->MaxY = (Int32)(position.Y.RawValue + bR);

          aabb->MinZ = (Int32)(position.Z.RawValue - bR);
          aabb->MaxZ = (Int32)(position.Z.RawValue + bR);
          break;
        }
      }
    }
  }
}
