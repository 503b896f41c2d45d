/*
 * Entry2D holds one collider's physics record in a fixed 240-byte block: flag bits, indices,
 * pointers to its components, an integer AABB, and cached polygon and narrow-phase data.
 * GetSupportOffset finds the farthest point of the shape along a world direction, and can move
 * that point forward by the body's angular and linear velocity over a time step. IntegrateVelocity
 * advances the transform from the body's velocities and then damps them. ComputeEntryAabb builds
 * the bounds from the narrow position and rotation. Arithmetic is done on raw fixed-point values
 * with 16 fractional bits. Adding 32768 before a >> 16 rounds a product to nearest.
 */
namespace Quantum.Physics2D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Offsets are set by hand, so a new field needs a free range and the END_OF_FIELDS totals kept
  /// in step. Fields are grouped by size: 4-byte fields, then 8-byte fields, then 16-byte fields,
  /// then the larger structs.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  unsafe struct Entry2D {

    /// <summary>
    /// Total byte size of an entry. Narrow starts at 208, so this size leaves 32 bytes for it.
    /// </summary>
    public const Int32 SIZE     = 240;

    // --field offset table
    	[FieldOffset(0)]
	private Entry2D.Flags _flags;

    /// <summary>
    /// OffsetInCompound measures this index against CompoundRootIndex.
    /// </summary>
    [FieldOffset(4)]
    public Int32 Index;
    /// <summary>
    /// BucketStart inclusive, BucketEnd exclusive.
    /// </summary>
    [FieldOffset(8)]
    public Int32 BucketStart;
    /// <summary>
    /// BucketStart inclusive, BucketEnd exclusive.
    /// </summary>
    [FieldOffset(12)]
    public Int32 BucketEnd;
    [FieldOffset(16)]
    public Int32 BucketIncrement;
    [FieldOffset(20)]
    public Int32 StaticColliderIndex;
    [FieldOffset(24)]
    public Int32 JointSolverDataIndex;
    // Unset = 0, to support fast zeroing
    [FieldOffset(28)]
    Int32 _compoundRootIndexPlusOne;

    /// <summary>
    /// Eight 4-byte slots (the Flags enum is Int32-backed, plus seven ints) end at 32, where the
    /// first address field begins.
    /// </summary>
    const Int32 END_OF_FIELDS_4_BYTES = 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4;

		// --pointers
    [FieldOffset(32)]
    Int64 _transformAdr;
    /// <summary>
    /// Each pointer is kept as an Int64 address, so every slot takes 8 bytes whatever the process
    /// pointer size. The accessors below cast it back, and a zero address reads as a null pointer.
    /// </summary>
    [FieldOffset(40)]
    Int64 _transformVerticalAdr;
    [FieldOffset(48)]
    Int64 _colliderAdr;
    [FieldOffset(56)]
    Int64 _shapeAdr;
    [FieldOffset(64)]
    Int64 _bodyAdr;
		[FieldOffset(72)]
    Int64		_jointsAdr;
    [FieldOffset(80)]
    Int64 _callbacksAdr;
    [FieldOffset(88)]
    Int64 _islandAdr;
    [FieldOffset(96)]
    Int64 _compoundRootAdr;
    [FieldOffset(104)] internal Int64 SolverImpulsesAdr;
    [FieldOffset(112)]
    Int64 _physicsMaterialDataAdr;


		// --embedded struct Entity
    [FieldOffset(120)]
    public EntityRef Ref;


    /// <summary>
    /// Bits kept in _flags at offset 0. Each Boolean accessor below tests or sets exactly one of
    /// them and leaves the others as they are.
    /// </summary>
    [Flags]
    internal enum Flags {
			  Ignore = 1 << 0,
			  HasStaticTriggerCallbacks = 1 << 1,
			  HasDynamicTriggerCallbacks = 1 << 2,
			  HasDynamicBody = 1 << 3,
			  ShouldIntegrateVelocity = 1 << 4,
			  UseCCD = 1 << 5
		}

    /// <summary>
    /// Read through FirstTimeOfImpact, which sends entries in a compound to the root's value.
    /// </summary>
    [FieldOffset(128)]
    public FP _firstTimeOfImpact;

    /// <summary>
    /// Thirteen 8-byte slots: the eleven addresses from 32 to 112, then Ref at 120 and
    /// _firstTimeOfImpact at 128. So 32 + 104 = 136, the offset of AABB.
    /// </summary>
    const Int32 END_OF_FIELDS_8_BYTES = END_OF_FIELDS_4_BYTES + 13 * 8;

    /// <summary>
    /// Bounds are Int32 copies of raw fixed-point coordinates written by ComputeEntryAabb.
    /// </summary>
    [FieldOffset(136)]
    public IntAABB AABB;
    [FieldOffset(152)]
    public FPVector2 RotatedCenterOfMass;
    [FieldOffset(168)]
    public FPVector2 AccumulatedCorrection;

    /// <summary>
    /// AABB and the two vectors take 16 bytes each: 136 + 48 = 184, the offset of Polygon.
    /// </summary>
    const Int32 END_OF_FIELDS_16_BYTES = END_OF_FIELDS_8_BYTES + 16 + 16 + 16;

    /// <summary>
    /// PolygonData.SIZE is 24, so Polygon ends at 208, where Narrow begins.
    /// </summary>
    [FieldOffset(184)]
    public PolygonData Polygon;
    [FieldOffset(208)]
    public NarrowData2D Narrow;

#region PropertyAccessors
    /// <summary>
    /// Getter masks the bit. Setter ORs it in for true and ANDs with its complement for false.
    /// </summary>
    public Boolean Ignore                       { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.Ignore) == Flags.Ignore; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.Ignore : _flags & ~Flags.Ignore; }
    public Boolean HasStaticTriggerCallbacks    { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.HasStaticTriggerCallbacks) == Flags.HasStaticTriggerCallbacks; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.HasStaticTriggerCallbacks : _flags & ~Flags.HasStaticTriggerCallbacks; }
    public Boolean HasDynamicTriggerCallbacks   { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.HasDynamicTriggerCallbacks) == Flags.HasDynamicTriggerCallbacks; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.HasDynamicTriggerCallbacks : _flags & ~Flags.HasDynamicTriggerCallbacks; }
    public Boolean ShouldIntegrateVelocity      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.ShouldIntegrateVelocity) == Flags.ShouldIntegrateVelocity; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.ShouldIntegrateVelocity : _flags & ~Flags.ShouldIntegrateVelocity; }
    public Boolean HasDynamicBody               { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.HasDynamicBody) == Flags.HasDynamicBody; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? _flags | Flags.HasDynamicBody : _flags & ~Flags.HasDynamicBody; }

    /// <summary>
    /// These setters store the raw address; a later read casts the stored address back to a
    /// pointer.
    /// </summary>
    public unsafe PhysicsCollider2D* Collider { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (PhysicsCollider2D*)(void*)_colliderAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _colliderAdr = (Int64)value; }}
    public unsafe Shape2D* Shape { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (Shape2D*)(void*)_shapeAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _shapeAdr = (Int64)value; }}
    public unsafe PhysicsBody2D* Body { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (PhysicsBody2D*)(void*)_bodyAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _bodyAdr = (Int64)value; }}
    public unsafe Transform2D* Transform2D { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (Transform2D*)(void*)_transformAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _transformAdr = (Int64)value; }}
    public unsafe Transform2DVertical* Transform2DVertical { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (Transform2DVertical*)(void*)_transformVerticalAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _transformVerticalAdr = (Int64)value; }}
    public unsafe PhysicsJoints2D* Joints { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (PhysicsJoints2D*)(void*)_jointsAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _jointsAdr = (Int64)value; }}
    public unsafe PhysicsCallbacks2D* Callbacks { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (PhysicsCallbacks2D*)(void*)_callbacksAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _callbacksAdr = (Int64)value; }}

    public unsafe Island2D*         Island      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (Island2D*)(void*)_islandAdr; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _islandAdr = (Int64)value;  }}

    /// <summary>
    /// Depends only on whether Ref's raw value is non-zero, not on HasDynamicBody.
    /// </summary>
    public Boolean IsDynamic                { get => Ref.Raw != 0; }

    /// <summary>
    /// For a compound child this reads the root's flag through the CompoundRoot pointer, which Init
    /// must have set. The setter always writes this entry's own bit.
    /// </summary>
    public unsafe Boolean UsesCcd           {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => HasCompoundRoot ? CompoundRoot->UseCCD : UseCCD;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => UseCCD = value;
    }

    public Boolean UseCCD {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (_flags & Flags.UseCCD) == Flags.UseCCD; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { _flags = value ? _flags | Flags.UseCCD : _flags & ~Flags.UseCCD; }
    }

    /// <summary>
    /// Same redirection as UsesCcd: compound children report the root's time of impact, while the
    /// setter writes only this entry's field.
    /// </summary>
    public unsafe FP FirstTimeOfImpact  {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => HasCompoundRoot ? CompoundRoot->_firstTimeOfImpact : _firstTimeOfImpact;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _firstTimeOfImpact = value;
    }

    /// <summary>
    /// The index of the root entry in the <see cref="Scene2D.Entries"/> auto-resizing array.
    /// </summary>
    public Int32        CompoundRootIndex       {
      // Stored as index plus one, so a zero-filled entry reads -1 (no root). Setting 5 stores 6,
      // and a raw 0 reads back as -1.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _compoundRootIndexPlusOne - 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { _compoundRootIndexPlusOne = value + 1; }
    }
    /// <summary>
    /// Index 0 is a valid root, so only -1 means none.
    /// </summary>
    public Boolean      HasCompoundRoot         { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => CompoundRootIndex >= 0; }

    /// <summary>
    /// Distance from the root's slot, e.g. Index 7 with root index 5 gives 2. Entries without a
    /// root give -1.
    /// </summary>
    public Int32        OffsetInCompound        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasCompoundRoot ? Index - CompoundRootIndex : -1; }

    public unsafe Entry2D*      CompoundRoot
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Entry2D*)(void*)_compoundRootAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        // The assert passes only when exactly one of these is true: the value is null, or a root
        // index is set. So CompoundRootIndex must be set before assigning a non-null root, and
        // cleared before assigning null.
        var rootPlusOneEmpty = value == null;
        Assert.Check(rootPlusOneEmpty ^ HasCompoundRoot, "Root: {0}, Root Index: {1}", rootPlusOneEmpty ? -1 : value->Index, CompoundRootIndex);
        _compoundRootAdr = (Int64)value;
      }
    }

    public unsafe PhysicsMaterialData* Material {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (PhysicsMaterialData*)(void*)_physicsMaterialDataAdr;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _physicsMaterialDataAdr = (Int64)value;
    }
#endregion

    /// <summary>
    /// Rebuilds the root pointer from the stored index, so it follows wherever the scene now keeps
    /// the root entry in its auto-resizing array. Entries without a root are left as they are.
    /// </summary>
    public unsafe void Init(Scene2D* scene) {
      if (HasCompoundRoot) {
        CompoundRoot = scene->GetEntryUnchecked(CompoundRootIndex);
      }
    }

    /// <summary>
    /// Writes the world-space offset of the shape's farthest point along worldDir, measured from
    /// its narrow position. With deltaTime the point is moved by rotation and velocity over
    /// deltaTime shifted right by dtShift. For example, dtShift 1 uses half the step.
    /// </summary>
    public static unsafe void GetSupportOffset(Entry2D* entry, FPVector2 worldDir, out FPVector2 supportOffset, FP? deltaTime = null, int dtShift = 0) {
      var shape = entry->Shape;

      switch (shape->_type) {
        // A circle gets no radius term here. Its result is only the displacement of the center
        // caused by rotation about the center of mass, or zero.
        case Shape2DType.Circle:
          var centroid = entry->RotatedCenterOfMass;
          if (deltaTime.HasValue && entry->HasDynamicBody && (centroid.X.RawValue | centroid.Y.RawValue) != 0) {
            FP deltaRot;
            // Fixed-point multiply of angular velocity by time, with the extra dtShift dividing by
            // 2^dtShift. The result is truncated rather than rounded.
            deltaRot.RawValue = entry->Body->AngularVelocity.RawValue * deltaTime.Value.RawValue >> (16 + dtShift);
            FPMath.SinCosRaw(deltaRot, out var sinR, out var cosR);
            // Rotates the centroid offset c by the angle step, then takes c - R·c. For example,
            // with c = (1,0) and a 90° step (sin raw 65536, cos raw 0), R·c = (0,1) and the offset
            // is (1,-1).
            supportOffset.X.RawValue = (centroid.X.RawValue * cosR + 32768L >> 16) - (centroid.Y.RawValue * sinR + 32768L >> 16);
            supportOffset.Y.RawValue = (centroid.X.RawValue * sinR + 32768L >> 16) + (centroid.Y.RawValue * cosR + 32768L >> 16);
            supportOffset.X.RawValue = centroid.X.RawValue - supportOffset.X.RawValue;
            supportOffset.Y.RawValue = centroid.Y.RawValue - supportOffset.Y.RawValue;
          }
          else {
            supportOffset = FPVector2.Zero;
          }
          break;

        case Shape2DType.Box:
          var b = shape->Box._extents;
          var boxSin = entry->Narrow.RotSin.RawValue;
          var boxCos = entry->Narrow.RotCos.RawValue;
          FPVector2 boxCentroidOffset;
          // Turns worldDir into the box's local frame. When the body spins, boxSin and boxCos come
          // back advanced to the end-of-step rotation.
          entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref boxSin, ref boxCos, out supportOffset, out boxCentroidOffset, deltaTime, dtShift);
          // The sign of each local direction component picks the corner. A local direction of (-3,
          // 2) selects corner (-ex, +ey).
          if (supportOffset.X.RawValue < 0) b.X.RawValue = -b.X.RawValue;
          if (supportOffset.Y.RawValue < 0) b.Y.RawValue = -b.Y.RawValue;
          // Rotates the chosen corner back to world space with the possibly advanced rotation,
          // then adds the rotation-induced centroid shift.
          supportOffset.X.RawValue = boxCentroidOffset.X.RawValue + (b.X.RawValue * boxCos + 32768L >> 16) - (b.Y.RawValue * boxSin + 32768L >> 16);
          supportOffset.Y.RawValue = boxCentroidOffset.Y.RawValue + (b.X.RawValue * boxSin + 32768L >> 16) + (b.Y.RawValue * boxCos + 32768L >> 16);
          break;

        case Shape2DType.Edge:
          var edgeExtent = shape->Edge.Extent;
          var edgeSin = entry->Narrow.RotSin.RawValue;
          var edgeCos = entry->Narrow.RotCos.RawValue;
          FPVector2 edgeCentroidOffset;
          entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref edgeSin, ref edgeCos, out supportOffset, out edgeCentroidOffset, deltaTime, dtShift);
          // An edge lies along its local X axis, so only the sign of the local X component picks
          // which end is farthest.
          if (supportOffset.X.RawValue < 0) edgeExtent.RawValue = -edgeExtent.RawValue;
          supportOffset.X.RawValue = edgeCentroidOffset.X.RawValue + (edgeExtent.RawValue * edgeCos + 32768L >> 16);
          supportOffset.Y.RawValue = edgeCentroidOffset.Y.RawValue + (edgeExtent.RawValue * edgeSin + 32768L >> 16);
          break;

        case Shape2DType.Capsule:
          var capsuleExtent = shape->Capsule.Extent;
          var capsuleSin = entry->Narrow.RotSin.RawValue;
          var capsuleCos = entry->Narrow.RotCos.RawValue;
          FPVector2 capsuleCentroidOffset;
          entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref capsuleSin, ref capsuleCos, out supportOffset, out capsuleCentroidOffset, deltaTime, dtShift);
          // A capsule's segment lies along its local Y axis. Rotating (0, e) gives (-e·sin,
          // e·cos), and the radius is not added here.
          if (supportOffset.Y.RawValue < 0) capsuleExtent.RawValue = -capsuleExtent.RawValue;
          supportOffset.X.RawValue = capsuleCentroidOffset.X.RawValue - (capsuleExtent.RawValue * capsuleSin + 32768L >> 16);
          supportOffset.Y.RawValue = capsuleCentroidOffset.Y.RawValue + (capsuleExtent.RawValue * capsuleCos + 32768L >> 16);
          break;

        case Shape2DType.Polygon:
          var polygonSin = entry->Narrow.RotSin.RawValue;
          var polygonCos = entry->Narrow.RotCos.RawValue;
          FPVector2 polygonCentroidOffset;
          entry->ComputeLocalDirectionAndCentroidOffset(ref worldDir, ref polygonSin, ref polygonCos, out var polygonLocalDir, out polygonCentroidOffset, deltaTime, dtShift);
          // The returned local vector replaces the direction. It is then rotated to world space
          // the same way as the box corner.
          polygonLocalDir = FPVector2.CalculatePolygonLocalSupport(entry->Polygon.Vertices, entry->Polygon.VerticesCount, ref polygonLocalDir);
          supportOffset.X.RawValue = polygonCentroidOffset.X.RawValue + (
            (polygonLocalDir.X.RawValue * polygonCos + 32768L >> 16)
            - (polygonLocalDir.Y.RawValue * polygonSin + 32768L >> 16));
          supportOffset.Y.RawValue = polygonCentroidOffset.Y.RawValue + (
            (polygonLocalDir.X.RawValue * polygonSin + 32768L >> 16)
            + (polygonLocalDir.Y.RawValue * polygonCos + 32768L >> 16));
          break;

        default:
          // Any shape type not handled above throws.
          throw new ArgumentOutOfRangeException();
      }

      // Adds linear travel, velocity × deltaTime >> (16 + dtShift), after the shape-specific part.
      // Every shape is therefore shifted by the same amount.
      if (deltaTime != null && entry->HasDynamicBody) {
        var raw = deltaTime.Value.RawValue;
        var vel = entry->Body->Velocity;
        supportOffset.X.RawValue += vel.X.RawValue * raw >> (16 + dtShift);
        supportOffset.Y.RawValue += vel.Y.RawValue * raw >> (16 + dtShift);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe void ComputeLocalDirectionAndCentroidOffset(ref FPVector2 worldDir, ref Int64 sinRaw, ref Int64 cosRaw, out FPVector2 localDir, out FPVector2 centroidOffset, FP? deltaTime = null, int dtShift = 0) {
      centroidOffset = FPVector2.Zero;
      if (deltaTime != null && deltaTime.Value.RawValue != 0 && HasDynamicBody) {
        var angVel = Body->AngularVelocity;
        if (angVel.RawValue != 0) {
          FP deltaRot;
          deltaRot.RawValue = angVel.RawValue * deltaTime.Value.RawValue >> (16 + dtShift);
          FPMath.SinCosRaw(deltaRot, out var deltaSinRaw, out var deltaCosRaw);

          FPVector2 rotCentroidLocal;
          // The pivot vector runs from the narrow position to the world center of mass: rotated
          // center of mass plus transform position, minus narrow position.
          rotCentroidLocal.X.RawValue = RotatedCenterOfMass.X.RawValue + this.Transform2D->Position.X.RawValue - Narrow.Position.X.RawValue;
          rotCentroidLocal.Y.RawValue = RotatedCenterOfMass.Y.RawValue + this.Transform2D->Position.Y.RawValue - Narrow.Position.Y.RawValue;
          // A zero pivot means the center does not move, so centroidOffset stays zero.
          if ((rotCentroidLocal.X.RawValue | rotCentroidLocal.Y.RawValue) != 0) {
            centroidOffset.X.RawValue = (rotCentroidLocal.X.RawValue * deltaCosRaw + 32768L >> 16) - (rotCentroidLocal.Y.RawValue * deltaSinRaw + 32768L >> 16);
            centroidOffset.Y.RawValue = (rotCentroidLocal.X.RawValue * deltaSinRaw + 32768L >> 16) + (rotCentroidLocal.Y.RawValue * deltaCosRaw + 32768L >> 16);
            centroidOffset.X.RawValue = rotCentroidLocal.X.RawValue - centroidOffset.X.RawValue;
            centroidOffset.Y.RawValue = rotCentroidLocal.Y.RawValue - centroidOffset.Y.RawValue;
          }

          var oldRotSin = sinRaw;
          var oldRotCos = cosRaw;
          // Angle-sum formulas: sin(a+b) = sin a·cos b + cos a·sin b, and cos(a+b) = cos a·cos b -
          // sin a·sin b. Callers then use the advanced rotation for their shape.
          sinRaw = (oldRotSin * deltaCosRaw + 32768L >> 16) + (oldRotCos * deltaSinRaw + 32768L >> 16);
          cosRaw = (oldRotCos * deltaCosRaw + 32768L >> 16) - (oldRotSin * deltaSinRaw + 32768L >> 16);
        }
      }

      // Inverse rotation, x' = x·cos + y·sin and y' = y·cos - x·sin. At 90°, world (1,0) maps to
      // local (0,-1).
      localDir.X.RawValue = (worldDir.X.RawValue * cosRaw + 32768L >> 16) + (worldDir.Y.RawValue * sinRaw + 32768L >> 16);
      localDir.Y.RawValue = (worldDir.Y.RawValue * cosRaw + 32768L >> 16) - (worldDir.X.RawValue * sinRaw + 32768L >> 16);
    }

    /// <summary>
    /// Rotates the body's local center of mass by overrideRot, or by the cached narrow rotation
    /// when that is null. A zero center of mass returns early and leaves RotatedCenterOfMass
    /// untouched. The assert requires a non-kinematic body.
    /// </summary>
    public static unsafe void CalculateRotatedCenterOfMass(Entry2D* entry, FP? overrideRot) {
      Assert.Check(entry->Body != null && (entry->Body->Config & PhysicsBody2D.ConfigFlags.IsKinematic) == 0);
      var centerOfMass = entry->Body->CenterOfMass;
      if ((centerOfMass.X.RawValue | centerOfMass.Y.RawValue) == 0) {
        return;
      }

      Int64 sin, cos;
      if (overrideRot != null) {
        FPMath.SinCosRaw(overrideRot.Value, out sin, out cos);
      }
      else {
        sin = entry->Narrow.RotSin.RawValue;
        cos = entry->Narrow.RotCos.RawValue;
      }
      entry->RotatedCenterOfMass.X.RawValue = (centerOfMass.X.RawValue * cos + 32768L >> 16) - (centerOfMass.Y.RawValue * sin + 32768L >> 16);
      entry->RotatedCenterOfMass.Y.RawValue = (centerOfMass.X.RawValue * sin + 32768L >> 16) + (centerOfMass.Y.RawValue * cos + 32768L >> 16);
    }

    // 'Semi-implicit Euler integration': `v(t + dt) = v(t) + F(t) * dt / m; x(t + dt) = x(t) + v(t + dt) * dt` 
    // Note that this function equals `v(t + dt) = v(t); x(t + dt) = x(t) + v(t + dt) * dt`, it is slightly modified
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe void IntegrateVelocity(FP dt, PhysicsSceneSettings* settings, Boolean applyMinVelThreshold = true, Boolean integrateAngVel = true) {
      Assert.Check(HasDynamicBody);

      // Thresholding runs before the position update, so velocities zeroed here do not move the
      // body in this step.
      if (applyMinVelThreshold)
        ApplyMinVelocityIntegration(settings);

      // Each axis adds velocity × dt with rounding. This uses the velocity before damping, so this
      // step moves at the undamped speed.
      Transform2D->Position.X.RawValue += (Body->Velocity.X.RawValue * dt.RawValue + 32768L >> 16);
      Transform2D->Position.Y.RawValue += (Body->Velocity.Y.RawValue * dt.RawValue + 32768L >> 16);

      // Rotation is skipped when the caller turns off angular integration or the body has
      // FreezeRotation set. In that case angular damping is skipped as well.
      if (integrateAngVel && (Body->Config & PhysicsBody2D.ConfigFlags.FreezeRotation) == 0) {
        Transform2D->Rotation.RawValue += (Body->AngularVelocity.RawValue * dt.RawValue + 32768L >> 16);

        var centerOfMass = Body->CenterOfMass;
        if ((centerOfMass.X.RawValue | centerOfMass.Y.RawValue) != 0) {
          FPMath.SinCosRaw(Transform2D->Rotation, out var rotSin, out var rotCos);
          // Adds the old rotated center of mass and subtracts the new one, so the world center of
          // mass stays put while the body turns. For example, with center of mass (1,0) rotating
          // from 0° to 90°, the position moves by (1,0) - (0,1) = (1,-1).
          Transform2D->Position.X.RawValue += RotatedCenterOfMass.X.RawValue;
          Transform2D->Position.Y.RawValue += RotatedCenterOfMass.Y.RawValue;
          RotatedCenterOfMass.X.RawValue = (centerOfMass.X.RawValue * rotCos + 32768L >> 16) - (centerOfMass.Y.RawValue * rotSin + 32768L >> 16);
          RotatedCenterOfMass.Y.RawValue = (centerOfMass.X.RawValue * rotSin + 32768L >> 16) + (centerOfMass.Y.RawValue * rotCos + 32768L >> 16);
          Transform2D->Position.X.RawValue -= RotatedCenterOfMass.X.RawValue;
          Transform2D->Position.Y.RawValue -= RotatedCenterOfMass.Y.RawValue;
        }

        // angular damping (Body)
        var angdamp = FP._1.RawValue - (dt.RawValue * Body->AngularDrag.RawValue + 32768L >> 16);
        // The factor is 1 - dt·AngularDrag. With dt raw 1092 (about 1/60) and drag 1 it is raw
        // 64444, so an angular velocity of 10 becomes about 9.83.
        Body->AngularVelocity.RawValue = (Body->AngularVelocity.RawValue * angdamp + 32768L >> 16);
      }

      // linear damping (Body)
      var lindamp = FP._1.RawValue - (dt.RawValue * Body->Drag.RawValue + 32768L >> 16);
      // Linear damping uses the same 1 - dt·Drag factor, applied to each axis.
      Body->Velocity.X.RawValue = (Body->Velocity.X.RawValue * lindamp + 32768L >> 16);
      Body->Velocity.Y.RawValue = (Body->Velocity.Y.RawValue * lindamp + 32768L >> 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe void ApplyMinVelocityIntegration(PhysicsSceneSettings* settings) {
      Assert.Check(HasDynamicBody);
      var minLinear = settings->MinLinearIntegration.RawValue;
      var minAngular = settings->MinAngularIntegration.RawValue;

      var velocity = Body->Velocity;
      var angularVelocity = Body->AngularVelocity;
      if (velocity.X.RawValue < minLinear && velocity.X.RawValue > -minLinear)
        Body->Velocity.X.RawValue = 0;

      if (velocity.Y.RawValue < minLinear && velocity.Y.RawValue > -minLinear)
        Body->Velocity.Y.RawValue = 0;

      if (angularVelocity.RawValue < minAngular && angularVelocity.RawValue > -minAngular)
        Body->AngularVelocity.RawValue = 0;
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe void ComputeEntryAabb(Shape2D* shape, NarrowData2D* narrow, IntAABB* aabb, in PolygonVertices polyCollider, Boolean optimizePolyAabb = false) {
			var pos = narrow->Position;
      var rotSin = narrow->RotSin.RawValue;
      var rotCos = narrow->RotCos.RawValue;
      switch (shape->_type) {
        case Shape2DType.Box: {
          var v = shape->Box.Extents;
          var r00 = (v.X.RawValue * rotCos + 32768L >> 16);
          var r01 = (v.X.RawValue * rotSin + 32768L >> 16);
          var r10 = (v.Y.RawValue * rotCos + 32768L >> 16);
          var r11 = (v.Y.RawValue * rotSin + 32768L >> 16);
          // The rotated box half-extent on X is the larger magnitude of ex·cos ∓ ey·sin, and on Y
          // the larger magnitude of ex·sin ± ey·cos.
          var _r00 = r00 - r11;
          var r00_= r00 + r11;
          var r01_= r01 + r10;
          var r01__= r01 - r10;
          // Branchless absolute value: x >> 63 is -1 for negatives and 0 otherwise, and (x + m) ^
          // m yields |x|. For x = -5, (-6) ^ -1 = 5.
          r00 = _r00 >> 63;
          _r00 = (_r00 + r00) ^ r00;
          r01 = r00_ >> 63;
          r00_ = (r00_ + r01) ^ r01;
          r10 = r01_ >> 63;
          r01_ = (r01_ + r10) ^ r10;
          r11 = r01__ >> 63;
          r01__ = (r01__ + r11) ^ r11;
          var extX = _r00 > r00_ ? _r00 : r00_;
          var extY = r01_ > r01__ ? r01_ : r01__;
          aabb->MinX = (Int32)(pos.X.RawValue - extX);
          aabb->MaxX = (Int32)(pos.X.RawValue + extX);
          aabb->MinY = (Int32)(pos.Y.RawValue - extY);
          aabb->MaxY = (Int32)(pos.Y.RawValue + extY);
          break;
        }

        case Shape2DType.Edge: {
          var extent = shape->Edge.Extent.RawValue;
          // An edge's half-extent on each axis is the absolute projection of its half-length,
          // |e·cos| and |e·sin|.
          var extX = (extent * rotCos + 32768L >> 16);
          var extY = (extent * rotSin + 32768L >> 16);
          var extXNeg = extX >> 63;
          var extYNeg = extY >> 63;
          extX = (extX + extXNeg) ^ extXNeg;
          extY = (extY + extYNeg) ^ extYNeg;
          aabb->MinX = (Int32)(pos.X.RawValue - extX);
          aabb->MaxX = (Int32)(pos.X.RawValue + extX);
          aabb->MinY = (Int32)(pos.Y.RawValue - extY);
          aabb->MaxY = (Int32)(pos.Y.RawValue + extY);
          break;
        }

        case Shape2DType.Polygon: {
            // Rotates every vertex and tracks the min and max. The bounds start at the opposite
            // Int32 extremes, so the first vertex sets all four. The position is added after the
            // loop.
            if (optimizePolyAabb) {
              aabb->MinX = Int32.MaxValue;
              aabb->MaxX = Int32.MinValue;
              aabb->MinY = Int32.MaxValue;
              aabb->MaxY = Int32.MinValue;
              Assert.Check(polyCollider.IsValid);
              var v = polyCollider.VerticesBuffer;
              for (int i = 0; i < polyCollider.VertexCount; ++i, ++v) {
                
                FPVector2 extent;
                extent.X.RawValue = (v->X.RawValue * rotCos + 32768L >> 16) - (v->Y.RawValue * rotSin + 32768L >> 16);
                extent.Y.RawValue = (v->X.RawValue * rotSin + 32768L >> 16) + (v->Y.RawValue * rotCos + 32768L >> 16);
                if (extent.X.RawValue > aabb->MaxX) { aabb->MaxX = (Int32) extent.X.RawValue; }
                if (extent.X.RawValue < aabb->MinX) { aabb->MinX = (Int32) extent.X.RawValue; }
                if (extent.Y.RawValue > aabb->MaxY) { aabb->MaxY = (Int32) extent.Y.RawValue; }
                if (extent.Y.RawValue < aabb->MinY) { aabb->MinY = (Int32) extent.Y.RawValue; }
              }

              aabb->MinX += (Int32)pos.X.RawValue;
              aabb->MaxX += (Int32)pos.X.RawValue;
              aabb->MinY += (Int32)pos.Y.RawValue;
              aabb->MaxY += (Int32)pos.Y.RawValue;
            }
            else {
              // Without the per-vertex pass, a square of BroadRadius around the position bounds
              // the polygon at any rotation.
              var broadRadius = shape->BroadRadius.RawValue;
              aabb->MinX = (Int32) (pos.X.RawValue - broadRadius);
              aabb->MaxX = (Int32) (pos.X.RawValue + broadRadius);
              aabb->MinY = (Int32) (pos.Y.RawValue - broadRadius);
              aabb->MaxY = (Int32) (pos.Y.RawValue + broadRadius);
            }

            break;
        }

        case Shape2DType.Capsule: {
          var extent = shape->Capsule.Extent.RawValue;
          var radius = shape->Capsule.Radius.RawValue;
          // The segment endpoint (0, e) rotates to (-e·sin, e·cos). Its absolute components plus
          // the radius give the half-extents.
          var extX = (narrow->RotSin.RawValue * -extent + 32768L >> 16);
          var extY = (narrow->RotCos.RawValue * extent + 32768L >> 16);
          var extXNeg = extX >> 63;
          var extYNeg = extY >> 63;
          extX = ((extX + extXNeg) ^ extXNeg) + radius;
          extY = ((extY + extYNeg) ^ extYNeg) + radius;
          aabb->MinX = (Int32)(pos.X.RawValue - extX);
          aabb->MaxX = (Int32)(pos.X.RawValue + extX);
          aabb->MinY = (Int32)(pos.Y.RawValue - extY);
          aabb->MaxY = (Int32)(pos.Y.RawValue + extY);
          break;
        }

        default: {
          var broadRadius = shape->BroadRadius.RawValue;
          aabb->MinX = (Int32)(pos.X.RawValue - broadRadius);
          aabb->MaxX = (Int32)(pos.X.RawValue + broadRadius);
          aabb->MinY = (Int32)(pos.Y.RawValue - broadRadius);
          aabb->MaxY = (Int32)(pos.Y.RawValue + broadRadius);
          break;
        }
      }
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct PolygonData {
      public const int SIZE = 4 + 4 + 8 + 8;
      
      [FieldOffset(0)]  public int VerticesCount;
      [FieldOffset(4)]  public int NormalsCount;
      [FieldOffset(8)] Int64 _vertices;
      [FieldOffset(16)] Int64 _normals;

      /// <summary>
      /// Takes its buffer pointers from the collider's runtime data and its counts from the lengths
      /// of the Vertices and Normals arrays.
      /// </summary>
      public void Init(PolygonCollider polygonCollider) {
        Vertices       = polygonCollider.RuntimeData.VerticesBuffer;
        Normals        = polygonCollider.RuntimeData.NormalsBuffer;
        VerticesCount = polygonCollider.Vertices.Length;
        NormalsCount = polygonCollider.Normals.Length;
      }

      /// <summary>
      /// Same copy as the PolygonCollider overload, taken from static map polygon data.
      /// </summary>
      public void Init(MapStaticCollider2DPolygonData polygonCollider) {
        Vertices       = polygonCollider.RuntimeData.VerticesBuffer;
        Normals        = polygonCollider.RuntimeData.NormalsBuffer;
        VerticesCount = polygonCollider.Vertices.Length;
        NormalsCount = polygonCollider.Normals.Length;
      }

      /// <summary>
      /// Vertices holds VerticesCount points, and GetSupportOffset passes them to the polygon
      /// support search.
      /// </summary>
      public FPVector2* Vertices                { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (FPVector2*)(void*)_vertices; } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _vertices = (Int64)value; } }
      public FPVector2* Normals                 { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (FPVector2*)(void*)_normals;  } [MethodImpl(MethodImplOptions.AggressiveInlining)] set { _normals = (Int64)value;  } }
    }
  }
}
