namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using UnityEngine;

  /// <summary>
  /// Configuration class for a Shape3D
  /// </summary>
  [Serializable]
  public class Shape3DConfig {
    /// <summary>
    /// Box, Sphere, Capsule or Compound
    /// </summary>
    [WarnIf("ShapeType", 0, "No shape type selected.", CompareOperator.Equal)]
    [ErrorIf("ShapeType", (long)Shape3DType.Array, "Shape type not supported for dynamic colliders/entities.", CompareOperator.Equal)]
    [ErrorIf("ShapeType", (long)Shape3DType.ReferenceTable, "Shape type not supported for dynamic colliders/entities.", CompareOperator.Equal)]
    public Shape3DType ShapeType;

    /// <summary>
    /// The persistent flag is always <c>true</c> at the moment; compound shapes are always created as persistent.
    /// </summary>
    [ReadOnly]
    [Tooltip("As for now, only persistent compound shapes are supported on the editor.")]
    [DrawIf("ShapeType", (long)Shape3DType.Compound, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public bool IsPersistent = true;


    /// <summary>
    /// Half height of the capsule without the top and bottom radii.
    /// </summary>
    public FP CapsuleExtent => CapsuleHeight / FP._2 - CapsuleRadius;

    /// <summary>
    /// Create a Shape3D instance based on this config data.
    /// </summary>
    public Shape3D CreateShape(Quantum.Core.FrameBase f) {
      if (ShapeType == Shape3DType.Compound) {
        Shape3D compoundShape = Shape3D.CreatePersistentCompound();
        compoundShape.UserTag = UserTag;
        // A null array yields an empty persistent compound.
        if (CompoundShapes != null) {
          // Capacity for all sub-shapes is reserved before any are added.
          compoundShape.Compound.ReserveCapacity(f, CompoundShapes.Length);

          foreach (var shapeData in CompoundShapes) {
            var shape = shapeData.CreateShape(f);
            compoundShape.Compound.AddShape(f, ref shape, true);
          }
        }
        return compoundShape;
      }
      // Non-compound shapes reuse the struct's creation path, with IsSetFromSourceCollider left
      // false.
      CompoundShapeData3D data = new CompoundShapeData3D(this);
      return data.CreateShape(f);
    }

    public static bool Copy(Shape3DConfig from, Shape3DConfig to) {
      // A null source returns false and leaves the target unchanged. A null target is not checked
      // and throws on the first assignment.
      if (from == null) {
        return false;
      }

      to.ShapeType = from.ShapeType;
      to.SphereRadius = from.SphereRadius;
      to.CapsuleRadius = from.CapsuleRadius;
      to.CapsuleHeight = from.CapsuleHeight;
      to.PositionOffset = from.PositionOffset;
      to.BoxExtents = from.BoxExtents;
      to.RotationOffset = from.RotationOffset;
      to.UserTag = from.UserTag;

      to.IsPersistent = from.IsPersistent;

      if (from.CompoundShapes == null) {
        to.CompoundShapes = null;
      }
      else {
        // The existing target array is reused only when its length matches. Otherwise a new array
        // replaces it.
        if (to.CompoundShapes == null || to.CompoundShapes.Length != from.CompoundShapes.Length) {
          to.CompoundShapes = new CompoundShapeData3D[from.CompoundShapes.Length];
        }

        for (int i = 0; i < from.CompoundShapes.Length; i++) {
          // The elements are structs, so each one is copied by value, and the two configs do not
          // share sub-shape data.
          to.CompoundShapes[i] = from.CompoundShapes[i];
        }
      }

      return true;
    }


    /// <summary>
    /// Radius of the sphere.
    /// </summary>
    [DisplayName("Radius")]
    [DrawIf("ShapeType", (long)Shape3DType.Sphere, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP SphereRadius;

    /// <summary>
    /// Radius of the capsule. The capsule extends in the direction specified by the <c>FPQuaternion RotationOffset</c>.
    /// </summary>
    [DisplayName("Radius")]
    [DrawIf("ShapeType", (long)Shape3DType.Capsule, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP CapsuleRadius;

    /// <summary>
    /// Height of the capsule, including the half spheres at the top and bottom.
    /// </summary>
    [DisplayName("Height")]
    [DrawIf("ShapeType", (long)Shape3DType.Capsule, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FP CapsuleHeight;


    /// <summary>
    /// The (local space) offset position for this shape.
    /// </summary>
    [DisplayName("Center")]
    [DrawIf("ShapeType", (long)(Shape3DType.Sphere | Shape3DType.Box | Shape3DType.Capsule), CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.BitwiseAndNotEqualZero, Hide = true)]
    public FPVector3 PositionOffset;

    
    /// <summary>
    /// Dimensions of the box, <c>X</c> specifies width, <c>Y</c> specifies height, <c>Z</c> specifies depth.
    /// </summary>
    [DisplayName("Extents")]
    [DrawIf("ShapeType", (long)Shape3DType.Box, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FPVector3 BoxExtents;


    /// <summary>
    /// Local-space rotation angles (in degrees) for the Box and Capsule shapes.
    /// </summary>
    [Unit(Units.Degrees)]
    [DisplayName("Rotation")]
    [DrawIf("ShapeType", (long)(Shape3DType.Box | Shape3DType.Capsule), CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public FPVector3 RotationOffset;

    /// <summary>
    /// Optional uint16 identifier of the shape.
    /// </summary>
    [DrawIf("ShapeType", (long)(Shape3DType.Sphere | Shape3DType.Box | Shape3DType.Capsule), CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.BitwiseAndNotEqualZero, Hide = true)]
    public ushort UserTag;

    /// <summary>
    /// (Sub-)Shapes in a compond shape. Can be null to create an empty persistent compound.
    /// </summary>
    [DisplayName("Shapes")]
    [DrawIf("ShapeType", (long)Shape3DType.Compound, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
    public CompoundShapeData3D[] CompoundShapes;
    
    /// <summary>
    /// This data structure is a subset of the <c>Shape3DConfig</c> for creation of (sub-)shapes.
    /// The <c>Compound</c> type is not supported for nested shapes.
    /// </summary>
    [Serializable]
    public struct CompoundShapeData3D {
      /// <summary>
      /// Box, Sphere, Capsule or Compound
      /// </summary>
      [WarnIf("ShapeType", 0, "No shape type selected.", CompareOperator.Equal)]
      [ErrorIf("ShapeType", (long)Shape3DType.Compound, "Nested compound shapes cannot be configured in the Editor.", CompareOperator.Equal)]
      [ErrorIf("ShapeType", (long)Shape3DType.Array, "Shape type not supported for dynamic colliders/entities.", CompareOperator.Equal)]
      [ErrorIf("ShapeType", (long)Shape3DType.ReferenceTable, "Shape type not supported for dynamic colliders/entities.", CompareOperator.Equal)]
      public Shape3DType ShapeType;
      /// <summary>
      /// Hide inspector field, is used if this shape was created from a different collider's shape.
      /// </summary>
      [HideInInspector]
      public bool IsSetFromSourceCollider;

      /// <summary>
      /// Radius of the sphere.
      /// </summary>
      [DisplayName("Radius")]
      [DrawIf("ShapeType", (long)Shape3DType.Sphere, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
      public FP SphereRadius;
      
      /// <summary>
      /// Radius of the capsule. The capsule extends in the direction specified by the <c>FPQuaternion RotationOffset</c>.
      /// </summary>
      [DisplayName("Radius")]
      [DrawIf("ShapeType", (long)Shape3DType.Capsule, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
      public FP CapsuleRadius;

      /// <summary>
      /// Height of the capsule, including the half spheres at the top and bottom.
      /// </summary>
      [DisplayName("Height")]
      [DrawIf("ShapeType", (long)Shape3DType.Capsule, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
      public FP CapsuleHeight;

      /// <summary>
      /// Half height of the capsule without the top and bottom radii.
      /// </summary>
      public FP CapsuleExtent => CapsuleHeight / FP._2 - CapsuleRadius;

      /// <summary>
      /// The (local space) offset position for this shape.
      /// </summary>
      [DisplayName("Center")]
      [DrawIf("ShapeType", (long)(Shape3DType.Sphere | Shape3DType.Box | Shape3DType.Capsule), CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.BitwiseAndNotEqualZero, Hide = true)]
      public FPVector3 PositionOffset;


      /// <summary>
      /// Dimensions of the box, <c>X</c> specifies width, <c>Y</c> specifies height, <c>Z</c> specifies depth.
      /// </summary>
      [DisplayName("Extents")]
      [DrawIf("ShapeType", (long)Shape3DType.Box, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
      public FPVector3 BoxExtents;


      /// <summary>
      /// Local-space rotation angles (in degrees) for the Box and Capsule shapes.
      /// </summary>
      [DisplayName("Rotation")]
      [DrawIf("ShapeType", (long)(Shape3DType.Box | Shape3DType.Capsule), CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
      [Unit(Units.Degrees)]
      public FPVector3 RotationOffset;

      /// <summary>
      /// Optional uint16 identifier of the shape.
      /// </summary>
      [DrawIf("ShapeType", (long)(Shape3DType.Sphere | Shape3DType.Box | Shape3DType.Capsule), CompareOperator.Equal, DrawIfMode.ReadOnly, Compare = CompareOperator.BitwiseAndNotEqualZero, Hide = true)]
      public ushort UserTag;


      /// <summary>
      /// Only the single-shape fields are copied. CompoundShapes and IsPersistent have no
      /// counterpart in this struct.
      /// </summary>
      public CompoundShapeData3D(Shape3DConfig fromConfig) {
        IsSetFromSourceCollider = false;
        
        ShapeType           = fromConfig.ShapeType;
        SphereRadius        = fromConfig.SphereRadius;
        CapsuleRadius       = fromConfig.CapsuleRadius;
        CapsuleHeight       = fromConfig.CapsuleHeight;
        PositionOffset      = fromConfig.PositionOffset;
        BoxExtents          = fromConfig.BoxExtents;
        RotationOffset      = fromConfig.RotationOffset;
        UserTag             = fromConfig.UserTag;
      }

      public Shape3D CreateShape(Quantum.Core.FrameBase f) {
        Shape3D shape;

        // A zero rotation skips the Euler conversion and uses Identity directly. Any non-zero raw
        // magnitude goes through Euler with degrees.
        FPQuaternion rotation = (RotationOffset.Magnitude.RawValue != 0
          ? FPQuaternion.Euler(RotationOffset)
          : FPQuaternion.Identity);

        switch (ShapeType) {
          case Shape3DType.Box:
            shape = Shape3D.CreateBox(BoxExtents, PositionOffset, rotation);
            break;
          case Shape3DType.Sphere:
            shape = Shape3D.CreateSphere(SphereRadius, PositionOffset);
            break;
          case Shape3DType.Capsule:
            // CapsuleExtent is half the height minus the radius. For example, height 2 and radius
            // 0.5 give 0.5. A height below twice the radius gives a negative extent.
            shape = Shape3D.CreateCapsule(CapsuleRadius, CapsuleExtent, PositionOffset, rotation);
            break;
          // Unsupported types, including None and Compound in a nested shape, produce a default
          // Shape3D. The tag is still applied to it below.
          default:
            shape = new Shape3D();
            break;
        }

        // The tag is set after the switch so it applies to every shape type, including the default
        // case.
        shape.UserTag = UserTag;
        return shape;
      }
    }
  }


  /// <summary>
  /// Information about a 3D trigger contact, passed to trigger callbacks.
  /// </summary>
  public struct TriggerInfo3D {
    private Map          _map;
    private bool         _isStatic;
    private bool         _isInverse;
    private unsafe Physics3D.ManifoldData3D* _manifold;
    private unsafe Physics3D.Entry3D* _entryA;
    private unsafe Physics3D.Entry3D* _entryB;

    /// <summary>
    /// Set this <c>bool</c> property to <c>true</c> to ignore the trigger event in the triggers list at the end of this frame.
    /// </summary>
    public unsafe bool IgnoreTrigger {
      // The flag is written straight into the shared manifold, so it affects that contact for
      // everyone reading it this frame.
      set => _manifold->Ignore = value;
      get => _manifold->Ignore;
    }

    /// <summary>
    /// Whether the other object is a static collider.
    /// </summary>
    public bool IsStatic => _isStatic;

    /// <summary>
    /// The Entity's <c>EntityRef</c> that was involved in the collision.
    /// </summary>
    public unsafe EntityRef Entity => _isInverse ? _entryB->Ref : _entryA->Ref;

    /// <summary>
    /// Either the other Entity's <c>EntityRef</c> or <c>EntityRef.None</c> if no Entity (but a static collider) is involved.
    /// </summary>
    public unsafe EntityRef Other {
      get {
        // No Other entity exists when a static collider is involved, so EntityRef.None is returned
        // without touching entry data.
        if (_isStatic) {
          return EntityRef.None;
        }

        return _isInverse ? _entryA->Ref : _entryB->Ref;
      }
    }

    /// <summary>
    /// The user tag of the shape of the currently processed Entity.
    /// </summary>
    public unsafe ushort EntityShapeUserTag => _isInverse ? _entryB->Shape->UserTag : _entryA->Shape->UserTag;

    /// <summary>
    /// The user tag of the other Entity's shape, or <c>0</c> if it is a static collider.
    /// </summary>
    public unsafe ushort OtherShapeUserTag {
      get {
        // Static colliders report tag 0, even if the static shape has a tag.
        if (_isStatic) {
          return 0;
        }

        return _isInverse ? _entryA->Shape->UserTag : _entryB->Shape->UserTag;
      }
    }

    /// <summary>
    /// Get the data of the static collider or <c>default</c>, if no static collider is involved.
    /// </summary>
    public unsafe StaticColliderData StaticData {
      get {
        // This checks the entries' IsDynamic flags rather than _isStatic, so either entry A or
        // entry B can be the static one.
        if (!_entryA->IsDynamic) {
          // The static collider index is used to look up the map's 3D static collider list.
          return _map.StaticColliders3D[_entryA->StaticColliderIndex].StaticData;
        }
        
        if (!_entryB->IsDynamic) {
          return _map.StaticColliders3D[_entryB->StaticColliderIndex].StaticData;
        }

        return default;
      }
    }

    /// <summary>
    /// The struct stores raw pointers into physics data. They must remain valid for as long as any
    /// property is read.
    /// </summary>
    internal unsafe TriggerInfo3D(Physics3D.ManifoldData3D* manifold, Physics3D.Entry3D* entryA, Physics3D.Entry3D* entryB, Map map, bool isStatic, bool invertedEntries) {
      _map       = map;
      _manifold  = manifold;
      _entryA    = entryA;
      _entryB    = entryB;
      _isStatic  = isStatic;
      _isInverse = invertedEntries;
    }
  }

  /// <summary>
  /// Continuous collision detection settings, initialized from a <c>PhysicsCommon.Config</c>.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct CCDSettings {
    /// <summary>
    /// Size in bytes of this type, C-style.
    /// </summary>
    public const int SIZE = 40;

    /// <summary>
    /// The layout offsets and the SIZE of 40 must stay in step. The FP fields take 8 bytes each,
    /// starting at 16.
    /// </summary>
    [FieldOffset( 0)] private int _allowCCD;
    /// <summary>
    /// Maximum number of time of impact iterations.
    /// </summary>
    [FieldOffset( 4)] public int MaxTimeOfImpactIterations;
    /// <summary>
    /// Maximum nested iterations for root finding algorithms.
    /// </summary>
    [FieldOffset( 8)] public int MaxRootFindingIterations;
    /// <summary>
    /// These 4 bytes align the first FP field to an 8-byte boundary at offset 16.
    /// </summary>
    [FieldOffset(12)] private int _padding;
    /// <summary>
    /// Distance tolerance used by continuous collision detection.
    /// </summary>
    [FieldOffset(16)] public FP CCDDistanceTolerance;
    /// <summary>
    /// Squared linear velocity threshold.
    /// </summary>
    [FieldOffset(24)] internal FP _linearVelocityThresholdSqr;
    /// <summary>
    /// Squared angular velocity threshold.
    /// </summary>
    [FieldOffset(32)] internal FP _angularVelocityThresholdSqr;

    public CCDSettings(PhysicsCommon.Config config) {
      // Both squared fields must be assigned before the property setters run, because a struct
      // constructor cannot call members until every field is assigned.
      _linearVelocityThresholdSqr  = default;
      _angularVelocityThresholdSqr = default;
      // The flag is stored as an int of 1 or 0 so the explicit layout keeps a fixed 4-byte slot.
      // The getter treats only the value 1 as true.
      _allowCCD                    = config.AllowCCD ? 1 : 0;
      MaxTimeOfImpactIterations    = config.MaxTimeOfImpactIterations;
      MaxRootFindingIterations     = config.MaxRootFindingIterations;
      CCDDistanceTolerance         = config.CCDDistanceTolerance;
      // The padding is zeroed so the 40 bytes of the struct have a defined content.
      _padding                     = 0;
      LinearVelocityThreshold      = config.CCDLinearVelocityThreshold;
      AngularVelocityThreshold     = config.CCDAngularVelocityThreshold;
    }

    public bool AllowCCD {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _allowCCD == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _allowCCD = value ? 1 : 0;
    }

    public FP LinearVelocityThreshold {
      // The threshold is recovered by a square root of the rounded square, so reading it back can
      // differ from the assigned value in the lowest raw bits.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => FPMath.Sqrt(_linearVelocityThresholdSqr);
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set {
        // Negative thresholds are clamped to zero. This keeps the stored square consistent with a
        // non-negative threshold, and the getter's square root has a valid input.
        _linearVelocityThresholdSqr.RawValue = Math.Max(0, value.RawValue);
        // The square is taken in raw fixed-point units with 16 fraction bits: multiply the raw
        // values, add half of 65536, then shift right by 16 to round. For example, 2.0 has raw
        // 131072; 131072 * 131072 + 32768 >> 16 gives 262144, which is 4.0. A raw value above
        // about 3.04e9 (a threshold near 46341) overflows the long product.
        _linearVelocityThresholdSqr.RawValue = (_linearVelocityThresholdSqr.RawValue * _linearVelocityThresholdSqr.RawValue + 32768) >> 16;
      }
    }

    public FP AngularVelocityThreshold {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => FPMath.Sqrt(_angularVelocityThresholdSqr);
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set {
        _angularVelocityThresholdSqr.RawValue = Math.Max(0, value.RawValue);
        // This squares the value the same way as the linear threshold: raw * raw plus 32768,
        // shifted right by 16 with rounding. For example, 0.5 (raw 32768) is stored as raw 16384,
        // which is 0.25.
        _angularVelocityThresholdSqr.RawValue = (_angularVelocityThresholdSqr.RawValue * _angularVelocityThresholdSqr.RawValue + 32768) >> 16;
      }
    }
  }

  /// <summary>
  /// GJK simplex and shape cast settings, initialized from a <c>PhysicsCommon.Config</c>.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct GJKSettings {
    /// <summary>
    /// Size in bytes of this type, C-style.
    /// </summary>
    public const int SIZE = 24;

    /// <summary>
    /// Two shorts share the first 4 bytes, which makes SIZE 24.
    /// </summary>
    [FieldOffset( 0)] internal short _simplexMinBitShift;
    [FieldOffset( 2)] internal short _simplexMaxBitShift;
    [FieldOffset( 4)] private int _shapeCastMaxIterations;
    /// <summary>
    /// Hard tolerance of shape casts, at least 7 in raw FP units.
    /// </summary>
    [FieldOffset( 8)] internal FP _shapeCastHardTolerance;
    /// <summary>
    /// Soft tolerance of shape casts, never below the hard tolerance.
    /// </summary>
    [FieldOffset(16)] internal FP _shapeCastSoftTolerance;

    public GJKSettings(PhysicsCommon.Config config) {
      // Every field must be assigned before the property setters can be used in this struct
      // constructor. These defaults also serve as the comparison baselines for the later clamps.
      _shapeCastMaxIterations   = default;
      _shapeCastHardTolerance   = default;
      _shapeCastSoftTolerance   = default;
      _simplexMinBitShift       = default;
      _simplexMaxBitShift       = default;
      ShapeCastMaxIterations    = config.ShapeCastMaxIterations;
      // The hard tolerance must be set before the soft tolerance, because the soft setter raises
      // its value to at least the current hard tolerance.
      ShapeCastHardTolerance    = config.ShapeCastHardTolerance;
      ShapeCastSoftTolerance    = config.ShapeCastSoftTolerance;
      // The minimum must be set before the maximum, because the maximum setter clamps against the
      // current minimum.
      SimplexMinBitShift        = config.SimplexMinBitShift;
      SimplexMaxBitShift        = config.SimplexMaxBitShift;
    }

    public int SimplexMinBitShift {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _simplexMinBitShift;
      // Negative shifts are clamped to zero, and the value is then truncated to short.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _simplexMinBitShift = (short)Math.Max(value, 0);
    }

    public int SimplexMaxBitShift {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _simplexMaxBitShift;
      // The value is truncated to short before the comparison, so a value outside the short range
      // wraps before the clamp is applied. The result is never below SimplexMinBitShift at the
      // time of assignment. A later increase of the minimum does not raise it again.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _simplexMaxBitShift = Math.Max((short)value, _simplexMinBitShift);
    }

    public int ShapeCastMaxIterations {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _shapeCastMaxIterations;
      // Fewer than 4 iterations are raised to 4.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _shapeCastMaxIterations = Math.Max(4, value);
    }

    public FP ShapeCastHardTolerance {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _shapeCastHardTolerance;
      // The raw value is floored at 7, so zero or negative tolerances become 7 raw units.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _shapeCastHardTolerance.RawValue = Math.Max(7L, value.RawValue);
    }

    public FP ShapeCastSoftTolerance {
      [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _shapeCastSoftTolerance;
      // Values below the hard tolerance are raised to it. Lowering the hard tolerance later does
      // not change the soft tolerance.
      [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _shapeCastSoftTolerance.RawValue = Math.Max(_shapeCastHardTolerance.RawValue, value.RawValue);
    }
  }
}
