/*
 * Defines a fixed-size, explicitly laid out 3D collision shape in which one tag byte picks which
 * overlapping view of the shared bytes is valid: sphere, box, capsule, mesh, terrain, or a
 * compound that holds further shapes in a frame-heap buffer. Factory methods fill in the type, the
 * shape data and a local transform. GetLocalSupport, GetVolume and CalculateInertiaTensorFactor
 * switch on the type and recurse into compound children through CompoundShape3D.GetShapes.
 * CompoundShape3D owns a growable heap array of child shapes and keeps centroid, volume and broad
 * radius either updated on each AddShape or rebuilt by ResetCompoundMeta. Most math works on raw
 * fixed-point integers: a raw product is rounded back by adding 32768 and shifting right by 16.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Quantum.FramePrinter;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct Shape3D {
    /// <summary>
    /// The size a Shape3D instance in memory.
    /// </summary>
    public const int                 SIZE = 104;
    
    /// <summary>
    /// 3D Shape types.
    /// For compound shape, use Shape3D.Compound, and for non-compound, others.
    /// </summary>
    [FieldOffset(0)] internal Shape3DType _type;

    /// <summary>
    /// Keeps UserTag two-byte aligned at offset 2.
    /// </summary>
    [FieldOffset(1)] private byte _padding1;

    /// <summary>
    /// User tag: collision filter label for custom filtering.
    /// </summary>
    [FieldOffset(2)] public ushort UserTag;

    /// <summary>
    /// Pads to offset 8 so every overlapping view below starts on an 8-byte boundary.
    /// </summary>
    [FieldOffset(4)] private int  _padding2;

    /// <summary>
    /// LocalTransform, Centroid and Compound share the bytes from offset 8, so only the view that
    /// matches _type holds meaningful data.
    /// </summary>
    [FieldOffset(8), FieldOverlap(8)]
    public Transform3D LocalTransform;
    
    /// <summary>
    /// For a compound this reads CompoundShape3D._centroid, which sits at offset 0 of Compound and
    /// so at offset 8 here.
    /// </summary>
    [FieldOffset(8), FieldOverlap(8)]
    public FPVector3 Centroid;

    /// <summary>
    /// Compound is 96 bytes, so it spans offsets 8 to 104 and also covers the shape-data area at
    /// 72.
    /// </summary>
    [FieldOffset(8), FieldOverlap(8), PrintIf(nameof(_type), Shape3DType.Compound)]
    public CompoundShape3D Compound;

    /// <summary>
    /// Matches the FieldOffset used by every shape-specific view below.
    /// </summary>
    internal const Int32 SHAPE_DATA  = 72;
    
    /// <summary>
    /// Shares offset 72 with the first field of each view: Sphere.Radius, Box._broadRadius,
    /// Capsule._broadRadiusVal, and Compound._broadRadius (8 + 64). A sphere's broad radius is
    /// therefore its radius.
    /// </summary>
    [FieldOffset(72)]
    [FieldOverlap(8)]
    public FP BroadRadius;
    
    [FieldOffset(72), 
     FieldOverlap(8), PrintIf(nameof(_type), Shape3DType.Mesh)]
    public MeshShape Mesh;
    
    [FieldOffset(72), 
     FieldOverlap(8), PrintIf(nameof(_type), Shape3DType.Sphere)]
    public SphereShape Sphere;

    [FieldOffset(72),
     FieldOverlap(8), PrintIf(nameof(_type), Shape3DType.Box)]
    public BoxShape Box;
    
    [FieldOffset(72),
     PrintIf(nameof(_type), Shape3DType.Capsule),
     FieldOverlap(8)]
    public CapsuleShape Capsule;
    
    [FieldOffset(72)]
    [FieldOverlap(8)]
    [PrintIf(nameof(_type), Shape3DType.Terrain)]
    public TerrainShape Terrain;

    /// <summary>
    /// Read-only access to the tag, so outside code cannot change the type without changing the
    /// matching data.
    /// </summary>
    public Shape3DType Type => _type;

    /// <summary>
    /// A sphere needs no separate broad-radius field, because its Radius already sits at offset 72.
    /// </summary>
    public static Shape3D CreateSphere(FP radius, FPVector3? posOffset = null) =>
      new Shape3D {
        _type          = Shape3DType.Sphere,
        Sphere = new SphereShape {
          Radius     = radius
        },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = FPQuaternion.Identity,
        },
      };

    /// <summary>
    /// The broad radius is the length of the extents vector. For extents (1, 2, 2) that gives 3,
    /// the distance from the centre to a corner.
    /// </summary>
    public static Shape3D CreateBox(FPVector3 extents, FPVector3? posOffset = null, FPQuaternion? rotOffset = null) =>
      new Shape3D {
        _type          = Shape3DType.Box,
        Box = new BoxShape {
          _extents    = extents,
          _broadRadius = extents.Magnitude
        },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = rotOffset ?? FPQuaternion.Identity,
        },
      };

    /// <summary>
    /// The broad radius is radius plus extent. Radius and Extent themselves are clamped to zero or
    /// more.
    /// </summary>
    public static Shape3D CreateCapsule(FP radius, FP extent, FPVector3? posOffset  = null, FPQuaternion? rotOffset = null) =>
      new Shape3D {
        _type          = Shape3DType.Capsule,
        Capsule        = new CapsuleShape {
          _broadRadiusVal = radius + extent,
          Radius          = FPMath.Max(radius, FP._0),
          Extent          = FPMath.Max(extent, FP._0)
        },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = rotOffset ?? FPQuaternion.Identity,
        },
      };

    /// <summary>
    /// No LocalTransform is set, so it keeps the zeroed default bytes.
    /// </summary>
    internal static Shape3D CreateTerrain(TerrainCollider asset) => new Shape3D {
      _type = Shape3DType.Terrain,
      Terrain = new TerrainShape {
        TerrainCollider = asset
      }
    };

    /// <summary>
    /// Only the mesh index is stored here. The mesh data is looked up elsewhere by that index.
    /// </summary>
    internal static Shape3D CreateMesh(int meshIndex, FPVector3? posOffset = null, FPQuaternion? rotOffset = null) =>
      new Shape3D {
        _type          = Shape3DType.Mesh,
        Mesh = new MeshShape {
          MeshIndex = meshIndex
        },
        LocalTransform = new Transform3D {
          Position = posOffset ?? FPVector3.Zero,
          Rotation = rotOffset ?? FPQuaternion.Identity,
        },
      };
    
    /// <summary>
    /// Create a persistent compound (i.e. one that can be stored on an entity prototype).
    /// </summary>
    public static Shape3D CreatePersistentCompound() =>
      new Shape3D {
        _type    = Shape3DType.Compound,
        Compound = new CompoundShape3D {
          _isPersistent = 1
        },
      };
    
    /// <summary>
    /// Returns the furthest point of the shape in the local shape space given a local space direction (normalized).
    /// </summary>
    public FPVector3 GetLocalSupport(FrameBase f, FPVector3 localDir, bool skipNormalize = false) {
      // A compound has no transform of its own here. Its support point is the child support with
      // the largest projection onto localDir.
      if (_type == Shape3DType.Compound) {
        // handle compounds by looping over all children

        FPVector3 res = default;
        
        // manual compare instead of FPVector3.Compare since localDir is already normalized
        long best = long.MinValue;
        
        // With no children, res stays default, so an empty compound returns the zero vector.
        if (Compound.GetShapes(f, out var ptr, out int count)) {
          for (int i = 0; i < count; ++i, ++ptr) {
            var itr = ptr->GetLocalSupport(f, localDir, skipNormalize);
            // Raw fixed-point dot product of the child support with localDir, each term rounded
            // back by 16 bits. It avoids FP operators because it only needs to compare values.
            long val = (itr.X.RawValue * localDir.X.RawValue + 32768L >> 16) + (itr.Y.RawValue * localDir.Y.RawValue + 32768L >> 16) + (itr.Z.RawValue * localDir.Z.RawValue + 32768L >> 16);
            // The strict comparison keeps the first child on ties.
            if (val > best) {
              best = val;
              res = itr;
            }
          }
        }
        
        return res;
      } else {
        // The identity check skips two quaternion multiplies for unrotated shapes.
        bool rotated = !FPQuaternion.IsIdentity(LocalTransform.Rotation);
        if (rotated) {
          localDir = LocalTransform.Rotation.Conjugated * localDir;
        }

        // Left unassigned until the switch fills it. The default case returns early, so it is
        // never read unset.
        FPVector3 localOffset;
        switch (_type) {
          case Shape3DType.Sphere:
            // Raw radius, used directly in the products below.
            long r = Sphere.Radius.RawValue;
            // Callers that already pass a unit vector can skip the normalization.
            if (skipNormalize == false) {
              localDir = localDir.Normalized;
            }

            // Scales the unit direction by the radius. For direction (1, 0, 0) and radius 2, raw
            // 65536 * 131072 + 32768 >> 16 gives 131072, which is x = 2.
            localOffset.X.RawValue = localDir.X.RawValue * r + 32768L >> 16;
            localOffset.Y.RawValue = localDir.Y.RawValue * r + 32768L >> 16;
            localOffset.Z.RawValue = localDir.Z.RawValue * r + 32768L >> 16;
            break;

          // A box's support is the corner whose signs follow the direction. A zero component picks
          // the positive extent.
          case Shape3DType.Box:
            localOffset.X.RawValue = localDir.X.RawValue < 0 ? -Box._extents.X.RawValue : Box._extents.X.RawValue;
            localOffset.Y.RawValue = localDir.Y.RawValue < 0 ? -Box._extents.Y.RawValue : Box._extents.Y.RawValue;
            localOffset.Z.RawValue = localDir.Z.RawValue < 0 ? -Box._extents.Z.RawValue : Box._extents.Z.RawValue;
            break;

          // Capsules, meshes and terrains are not handled here and yield the zero vector.
          default:
            Log.DebugWarnPhysics3D($"Shape type not supported: {_type}");
            return default;
        }

        // Moves the shape-space offset into compound or body space by rotating it and then adding
        // the local position.
        return LocalTransform.Position + LocalTransform.Rotation * localOffset;
      }
    }

    /// <summary>
    /// Compound children are summed through this method for centroid weighting and inertia
    /// averaging. Types it does not handle log and return zero.
    /// </summary>
    private FP GetVolume() {
      switch (_type) {
        case Shape3DType.Sphere:
          // The radius is cubed with two rounded multiplies, then scaled by a raw constant.
          return new FP { RawValue = ((Sphere.Radius.RawValue * Sphere.Radius.RawValue + 32768L >> 16) * Sphere.Radius.RawValue + 32768L >> 16) * 274517L + 32768L >> 16 };
        case Shape3DType.Box:
          // Shifting by 13 instead of 16 multiplies by 8, turning half-extents into full edge
          // lengths. For extents (1, 1, 1), (65536 * 65536 >> 16) * 65536 >> 13 gives 524288,
          // which is 8.
          return new FP { RawValue = ((Box._extents.X.RawValue * Box._extents.Y.RawValue + 32768L >> 16) * Box._extents.Z.RawValue) >> 13 };
        case Shape3DType.Capsule:

          FP r2;
          // r squared, reused by both parts of the capsule.
          r2.RawValue = Capsule.Radius.RawValue * Capsule.Radius.RawValue + 32768L >> 16;

          FP vSphere;
          vSphere.RawValue = (274517L * r2.RawValue + 32768L >> 16) * Capsule.Radius.RawValue + 32768L >> 16;

          FP vCylinder;
          // The cylinder part scales with r squared times Extent, so a capsule with zero extent
          // only has the sphere part.
          vCylinder.RawValue = (411775L * r2.RawValue + 32768L >> 16) * Capsule.Extent.RawValue + 32768L >> 16;

          return new FP { RawValue = vSphere.RawValue + vCylinder.RawValue };
        // Returns the cached total, which is only as current as the last AddShape or
        // ResetCompoundMeta.
        case Shape3DType.Compound:
          return Compound._volume;
      }

      Log.DebugErrorPhysics3D($"Shape type {_type} doesn't have a volume.");
      return default;
    }

    /// <summary>
    /// Returns per-axis inertia factors with volume not applied. The compound case weights each
    /// child by its volume itself.
    /// </summary>
    internal FPVector3 CalculateInertiaTensorFactor(FrameBase f, FPVector3 com) {
      // For types this method does not handle, the log at the end returns zero instead.
      FPVector3 result = FPVector3.Zero;

      FPVector3 d;
      // Offset from the body's centre of mass to this shape's Centroid. It is squared per axis and
      // then summed as a parallel-axis style term.
      d.X.RawValue = com.X.RawValue - Centroid.X.RawValue;
      d.Y.RawValue = com.Y.RawValue - Centroid.Y.RawValue;
      d.Z.RawValue = com.Z.RawValue - Centroid.Z.RawValue;
      d.X.RawValue = d.X.RawValue * d.X.RawValue + 32768L >> 16;
      d.Y.RawValue = d.Y.RawValue * d.Y.RawValue + 32768L >> 16;
      d.Z.RawValue = d.Z.RawValue * d.Z.RawValue + 32768L >> 16;
      // Each axis gets the squared distances along the other two axes. For d = (1, 2, 0) that
      // gives (4, 1, 5).
      result.X.RawValue = d.Y.RawValue + d.Z.RawValue;
      result.Y.RawValue = d.X.RawValue + d.Z.RawValue;
      result.Z.RawValue = d.X.RawValue + d.Y.RawValue;

      switch (_type) {
        case Shape3DType.Capsule: {
          // https://physics.stackexchange.com/questions/283102/capsule-collider-moment-of-inertia-tensor
          
          FP r = FP._10 + FP._2;
          // The capsule terms mix the cylinder and end-cap parts, weighted by h and h2, the
          // heights derived from Extent and Radius. X and Z are equal, and Y is the capsule's own
          // axis.
          FP r2 = Capsule.Radius * Capsule.Radius;
          FP e2 = Capsule.Extent * Capsule.Extent;
          FP h = FP._3 * Capsule.Extent;
          FP h2 = FP._2 * Capsule.Radius;

          FP coneRatio = h / (h + h2);
          FP sphRatio = h2 / (h + h2);

          result.X = coneRatio * ((e2 + FP._3 * r2) / r) + FP._2 * sphRatio * (FP._2 * r2 / FP._5 + e2 / FP._2 + h * Capsule.Radius / FP._8);
          result.Y = coneRatio * (r2 / FP._2) + FP._2 * sphRatio * (FP._2 * r2 / FP._5);
          result.Z = result.X;

          return result;
        }
        case Shape3DType.Sphere: {
          // we assume here a uniformly distributed physical object

          d.X.RawValue = Sphere.Radius.RawValue * Sphere.Radius.RawValue << 1;
          // 327680 equals 5 * 65536, so this removes the extra fractional bits of the raw square
          // and also divides by 5. A radius of 1 gives 2^33 / 327680, which is raw 26214, about
          // 0.4, added to each axis.
          d.X.RawValue /= 327680L;
          result.X.RawValue += d.X.RawValue;
          result.Y.RawValue += d.X.RawValue;
          result.Z.RawValue += d.X.RawValue;

          return result;
        }

        case Shape3DType.Box: {
          // https://physics.stackexchange.com/questions/13919/deriving-moment-of-inertia-of-a-box
          d.X.RawValue = Box.Extents.X.RawValue * Box.Extents.X.RawValue + 32768L >> 16;
          d.Y.RawValue = Box.Extents.Y.RawValue * Box.Extents.Y.RawValue + 32768L >> 16;
          d.Z.RawValue = Box.Extents.Z.RawValue * Box.Extents.Z.RawValue + 32768L >> 16;
          // For extents (1, 1, 1), (65536 + 65536) * 21845 + 32768 >> 16 gives raw 43690, about
          // 0.667, added to X.
          result.X.RawValue += (d.Y.RawValue + d.Z.RawValue) * 21845L + 32768L >> 16;
          result.Y.RawValue += (d.X.RawValue + d.Z.RawValue) * 21845L + 32768L >> 16;
          result.Z.RawValue += (d.X.RawValue + d.Y.RawValue) * 21845L + 32768L >> 16;

          return result;
        }
        case Shape3DType.Compound: {
          if (Compound.GetShapes(f, out var ptr, out int count)) {
            // GetShapes only returns true when the count is above zero, so this check restates
            // that.
            Assert.Check(count > 0, count);

            // A single child needs no weighting, so its factor is returned as is.
            if (count == 1) {
              return ptr->CalculateInertiaTensorFactor(f, com);
            }

            var p0 = FPVector3.Zero;

            for (int i = 0; i < count; ++i, ++ptr) {
              // Each child's factor is weighted by its own volume before averaging.
              var volume = ptr->GetVolume();
              var tensorFactor = ptr->CalculateInertiaTensorFactor(f, com);

              p0.X.RawValue += volume.RawValue * tensorFactor.X.RawValue + 32768L >> 16;
              p0.Y.RawValue += volume.RawValue * tensorFactor.Y.RawValue + 32768L >> 16;
              p0.Z.RawValue += volume.RawValue * tensorFactor.Z.RawValue + 32768L >> 16;
            }

            // 2^32 divided by the raw volume gives the raw fixed-point reciprocal, so the
            // multiplies below divide by the total. Compound._volume must be nonzero here, because
            // long division by zero throws.
            var invTotalvolume = 4294967296L / Compound._volume.RawValue; 
            
            result.X.RawValue = p0.X.RawValue * invTotalvolume + 32768L >> 16;
            result.Y.RawValue = p0.Y.RawValue * invTotalvolume + 32768L >> 16;
            result.Z.RawValue = p0.Z.RawValue * invTotalvolume + 32768L >> 16;

            return result;
          }

          // An empty compound contributes no inertia.
          return default;
        }
      }

      Log.ErrorPhysics3D($"Can't compute the inertia factor of shape type {_type}.");
      return FPVector3.Zero;
    }

    /// <summary>
    /// Mixes fields with the usual 17/31 scheme inside unchecked, so overflow wraps instead of
    /// throwing.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 17;
        hashCode = hashCode * 31 + _type.GetHashCode();
        hashCode = hashCode * 31 + UserTag.GetHashCode();
        if (_type == Shape3DType.Compound) {
          hashCode = hashCode * 31 + Compound.GetHashCode();
        } else {
          // For non-compound types, the Box fields read the bytes at offsets 72 to 104 whatever
          // the type, so the shape data is hashed through the box view.
          hashCode = hashCode * 31 + LocalTransform.GetHashCode();
          hashCode = hashCode * 31 + Box._broadRadius.GetHashCode();
          hashCode = hashCode * 31 + Box._extents.GetHashCode();
        }
        return hashCode;
      }
    }
    
    [StructLayout(LayoutKind.Explicit)]
    public partial struct CompoundShape3D {
      /// <summary>
      /// This size plus the 8-byte offset in Shape3D gives Shape3D.SIZE of 104.
      /// </summary>
      public const int SIZE = 96;

      /// <summary>
      /// The smallest buffer allocated on the first add, so the first four children need no
      /// reallocation.
      /// </summary>
      private const int DEFAULT_CAPACITY = 4;

      [FieldOffset(0)] internal FPVector3 _centroid;
      /// <summary>
      /// Offset 64 plus the compound's offset 8 lands on 72, so Shape3D.BroadRadius reads this
      /// value.
      /// </summary>
      [FieldOffset(64)] internal FP _broadRadius;
      [FieldOffset(72)] internal FP _volume;
      /// <summary>
      /// Heap handle to an array of Shape3D values. It is resolved with f.Heap.Void each time it is
      /// used, and offset 0 means no buffer has been allocated.
      /// </summary>
      [FieldOffset(80), FramePrinter.Ptr(typeof(Shape3D))]
      internal Ptr _shapesBuffer;

      /// <summary>
      /// Number of used slots. The rest, up to _capacity, are cleared memory.
      /// </summary>
      [FieldOffset(84)]
      internal UInt16 _count;

      [FieldOffset(86)]
      internal UInt16 _capacity;

      /// <summary>
      /// Only persistent compounds free their buffer in FreePersistent.
      /// </summary>
      [FieldOffset(88)]
      internal Byte _isPersistent;

      [FieldOffset(92)]
      private int _padding;

      /// <summary>
      /// Gets a flag that whether this compound shape is persistent. 
      /// </summary>
      public Boolean IsPersistent => _isPersistent == 1;

      /// <summary>
      /// Gets the number of nested shapes in this compound shape.
      /// </summary>
      public int Count => _count;

      /// <summary>
      /// Add a shape to this compound.
      /// <param name="f">frame</param>
      /// <param name="shape">shape to be added</param> 
      /// <param name="updateCompoundMeta">
      ///   Enabling this will update the compound meta data. It's usually done
      ///   in a single call after all incremental Add()s are done.
      ///   This parameter is mostly for internal use. 
      /// </param>
      /// </summary>
      public void AddShape(FrameBase f, ref Shape3D shape, bool updateCompoundMeta = true) {
        // Both checks run before anything is added, so these types never enter the buffer when
        // assertions are active.
        Assert.Check(shape._type != Shape3DType.Mesh, "Mesh shapes cannot be added to compound shapes");
        Assert.Check(shape._type != Shape3DType.Terrain, "Terrain shapes cannot be added to compound shapes");
        
        // simple reference check to prevent endless loops
        if ((shape._type == Shape3DType.Compound) && (shape.Compound._count > 0)) {
          // Debug-only walk that reports a child compound whose buffer is already used somewhere
          // in this hierarchy.
          AssertExistingReference(f, shape.Compound._shapesBuffer);
        }

        // May reallocate the buffer, so any earlier pointer into it is no longer valid.
        var buffer = EnsureCapacity(f);
        // Stores a copy of the struct. Later changes to the caller's shape do not reach the
        // buffer.
        buffer[_count++] = shape;

        // Batch callers skip the metadata and later call ResetCompoundMeta once, or set it
        // directly as CopyFrom does.
        if (updateCompoundMeta == false) {
          return;
        }

        // m1 is the old centroid weighted by the old total volume, and m2 is the new child's
        // share. Their sum divided by the new total is the new centroid. For example, x 0 with
        // volume 8 plus a child at x 2 with volume 8 gives 16 / 16 = 1.
        FPVector3 m1;
        m1.X.RawValue = _centroid.X.RawValue * _volume.RawValue + 32768L >> 16;
        m1.Y.RawValue = _centroid.Y.RawValue * _volume.RawValue + 32768L >> 16;
        m1.Z.RawValue = _centroid.Z.RawValue * _volume.RawValue + 32768L >> 16;
        FP vol      = shape.GetVolume();
        FPVector3 m2;
        m2.X.RawValue = shape.Centroid.X.RawValue * vol.RawValue + 32768L >> 16;
        m2.Y.RawValue = shape.Centroid.Y.RawValue * vol.RawValue + 32768L >> 16;
        m2.Z.RawValue = shape.Centroid.Z.RawValue * vol.RawValue + 32768L >> 16;

        _volume.RawValue += vol.RawValue;
        // If every shape so far has zero volume, the centroid is set to zero instead of dividing
        // by zero.
        if (_volume.RawValue == 0) {
          _centroid = FPVector3.Zero;
        } else {
          _centroid.X.RawValue = (m1.X.RawValue + m2.X.RawValue << 16) / _volume.RawValue;
          _centroid.Y.RawValue = (m1.Y.RawValue + m2.Y.RawValue << 16) / _volume.RawValue;
          _centroid.Z.RawValue = (m1.Z.RawValue + m2.Z.RawValue << 16) / _volume.RawValue;
        }

        // The child's reach from the compound origin is its broad radius plus the length of its
        // position offset. Extents of (1, 2, 2) with an offset of (0, 4, 0) give 3 + 4 = 7.
        var r = shape.BroadRadius.RawValue;
        
        if (shape._type != Shape3DType.Compound) {
          // local transform added in, will be zero for a nested compound shape
          if (shape.LocalTransform.Position.X.RawValue != 0L || shape.LocalTransform.Position.Y.RawValue != 0L || shape.LocalTransform.Position.Z.RawValue != 0L) {
            r += shape.LocalTransform.Position.Magnitude.RawValue;
          }
        }

        // The broad radius only grows here. Removing a child does not shrink it unless the
        // metadata is reset.
        if (r > _broadRadius.RawValue) {
          _broadRadius.RawValue = r;
        }
      }

      /// <summary>
      /// Removes all shapes in this compound shape.
      /// </summary>
      /// <param name="f">frame</param>
      /// <param name="userTag">removes shapes with the specific user tag value</param>
      /// <param name="resetCompoundMeta">update compound meta data after removal</param>
      /// <param name="removeFromNested">recursively removes shapes from nested compound shapes</param>
      /// <returns>true if any shapes have been removed</returns>
      public bool RemoveShapes(FrameBase f, int? userTag = null, bool resetCompoundMeta = true, bool removeFromNested = true) {
        // An empty compound reports no removal, whatever the arguments.
        if (_count == 0) {
          return false;
        }

        var buffer  = (Shape3D*)f.Heap.Void(_shapesBuffer);
        var removed = false;
        if (userTag.HasValue) {
          // remove specific
          var tag = userTag.Value;
          var i   = 0;
          // Removal swaps the last child into slot i and does not advance, so the moved child is
          // checked on the next pass.
          while (i < _count) {
            var shape = buffer + i;
            
            // Nested compounds are cleaned first, so their own metadata is reset before this level
            // rebuilds its metadata from them.
            if (shape->_type == Shape3DType.Compound & removeFromNested) {
              removed |= shape->Compound.RemoveShapes(f, userTag, resetCompoundMeta, true);
            }
            
            if (shape->UserTag == tag) {
              _count--;
              removed = true;
              if (i < _count) {
                (*shape) = buffer[_count];
              }
            } else {
              ++i;
            }
          }

          // The non-short-circuit & evaluates both flags. The rebuild only runs when something was
          // removed and a reset was asked for.
          if (removed & resetCompoundMeta) {
            ResetCompoundMeta(f);
          }
        } else {
          // remove all
          for (var i = 0; i < _count; ++i) {
            var shape = buffer + i;
            if (shape->_type == Shape3DType.Compound) {
              shape->Compound.FreePersistent(f);
            }
          }

          _count = 0;
          removed = true;
          if (resetCompoundMeta) {
            _broadRadius = FP._0;
            _volume      = FP._0;
            _centroid    = default;
          }
        }

        return removed;
      }

      /// <summary>
      /// Gets the shape buffer and shape count.
      /// Shape struct are either stored directly in entity components, or allocated on the frame heap.
      /// The pointer returned is only valid in the current simulation local tick, don't keep it around.
      /// </summary>
      /// <returns>true if shape buffer exist</returns>
      public bool GetShapes(FrameBase f, out Shape3D* shapesBuffer, out int count) {
        // count is set even on the empty path, so callers can always read it.
        count = _count;
        if (_count > 0) {
          shapesBuffer = (Shape3D*)f.Heap.Void(_shapesBuffer);
          return true;
        }

        shapesBuffer = null;
        return false;
      }

      /// <summary>
      /// Rebuilds centroid, volume and broad radius from scratch over all current children, using
      /// the same rules as the incremental update in AddShape.
      /// </summary>
      public void ResetCompoundMeta(FrameBase f) {
        _centroid = default;
        _volume = FP._0;
        _broadRadius = FP._0;

        if (_count > 0) {
          var buffer = (Shape3D*)f.Heap.Void(_shapesBuffer);
          var c0 = FPVector3.Zero; // centroid scaled by volume
          
          for (int i = 0; i < _count; ++i) {
            var shape = buffer + i;
            var vol = shape->GetVolume();
            _volume.RawValue += vol.RawValue;

            var d = shape->Centroid;
            
            c0.X.RawValue += d.X.RawValue * vol.RawValue + 32768L >> 16;
            c0.Y.RawValue += d.Y.RawValue * vol.RawValue + 32768L >> 16;
            c0.Z.RawValue += d.Z.RawValue * vol.RawValue + 32768L >> 16;

            var r = shape->BroadRadius.RawValue;
            if (shape->_type != Shape3DType.Compound) {
              // local transform added in, will be zero for a nested compound shape
              if (shape->LocalTransform.Position.X.RawValue != 0L || shape->LocalTransform.Position.Y.RawValue != 0L || shape->LocalTransform.Position.Z.RawValue != 0L) {
                r += shape->LocalTransform.Position.Magnitude.RawValue;
              }
            }

            if (r > _broadRadius.RawValue) {
              _broadRadius.RawValue = r;
            }
          }

          // Dividing the volume-weighted sum by the total volume gives the centroid. When every
          // child has zero volume, the centroid stays zero rather than dividing by zero.
          if (_volume.RawValue != 0) {
            _centroid.X.RawValue = (c0.X.RawValue << 16) / _volume.RawValue;
            _centroid.Y.RawValue = (c0.Y.RawValue << 16) / _volume.RawValue;
            _centroid.Z.RawValue = (c0.Z.RawValue << 16) / _volume.RawValue;
          }
        }
      }

      /// <summary>
      /// Safe way to free persistent shapes
      /// </summary>
      public void FreePersistent(FrameBase f, bool freeNestedPersistent = true) {
        // free persistent shape buffer
        if (_shapesBuffer.Offset != 0) {
          // resolve nested persistent compound and free shape buffer
          if (freeNestedPersistent) {
            GetShapes(f, out var ptr, out int count);
            for (int i = 0; i < count; ++i) {
              var shape = ptr + i;
              if (shape->_type == Shape3DType.Compound) {
                shape->Compound.FreePersistent(f);
              }
            }
          }
          
          // only free when persistent
          if (_isPersistent == 1) {
            // After freeing, all fields are reset so the compound reads as empty and unallocated.
            // A non-persistent compound keeps its buffer and counts.
            f.Heap.Free(_shapesBuffer);
            _shapesBuffer = default;
            _count = 0;
            _capacity = 0;
            _broadRadius = default;
            _volume = default;
            _centroid = default;
          }
        }
      }
      
      /// <summary>
      /// Reserves enough space for the specified <paramref name="capacity"/>.
      /// </summary>
      /// <param name="f">Frame.</param>
      public void ReserveCapacity(FrameBase f, int capacity) {
        // Lets callers allocate once before a run of AddShape calls.
        EnsureCapacity(f, capacity);
      }

      /// <summary>
      /// Fills this empty compound with deep copies of the children of the compound
      /// <paramref name="other"/> and takes over its meta data (centroid, volume, broad radius).
      /// Nested compounds are copied into new persistent compounds, so this compound owns every
      /// buffer it refers to.
      /// </summary>
      /// <param name="f">frame</param>
      /// <param name="other">compound shape to copy the children from</param>
      public void CopyFrom(FrameBase f, ref Shape3D other) {
        Assert.Check(other._type == Shape3DType.Compound, "Can only copy from a compound shape, got {0}", other._type);
        Assert.Check(_count == 0, "Can only copy into an empty compound shape, it has {0} shapes", _count);

        // An empty source leaves this compound empty with unchanged metadata.
        if (other.Compound.GetShapes(f, out var source, out int count) == false) {
          return;
        }

        // Allocates room for all children up front, so the loop below does not reallocate.
        EnsureCapacity(f, count);

        for (int i = 0; i < count; ++i) {
          // A copy of the child, so replacing it below does not touch the source buffer.
          var child = source[i];
          if (child._type == Shape3DType.Compound) {
            // The nested compound gets its own persistent buffer through a recursive copy. Its
            // UserTag is kept, so tag-based removal still matches it.
            var nested = CreatePersistentCompound();
            nested.UserTag = child.UserTag;
            nested.Compound.CopyFrom(f, ref child);
            child = nested;
          }

          AddShape(f, ref child, updateCompoundMeta: false);
        }

        _centroid    = other.Compound._centroid;
        _volume      = other.Compound._volume;
        _broadRadius = other.Compound._broadRadius;
      }

      /// <summary>
      /// Returns the current buffer pointer after growing. The default target is one more than the
      /// count, which is what AddShape needs.
      /// </summary>
      private Shape3D* EnsureCapacity(FrameBase f, int? capacity = null) {
        var cap = capacity ?? (_count + 1);

        // The buffer only ever grows, and capacity never shrinks here.
        if (_capacity < cap) {
          if (_shapesBuffer.Offset != 0) {
            Assert.Check(_count > 0);
            Assert.Check(_capacity > 0);

            var source = (Shape3D*)f.Heap.Void(_shapesBuffer);

            // next array size
            var  newCapacity = Math.Max(_capacity * 2, cap);
            
            f.FrameMetaData->TrackAllocationInternal(f, _shapesBuffer);

            var  dest        = (Shape3D*)f.Heap.AllocateAndClear(sizeof(Shape3D) * newCapacity);

            // Copies the whole old capacity. Unused slots are already cleared, so the cleared tail
            // stays consistent.
            Native.Utils.Copy(dest, source, sizeof(Shape3D) * _capacity);

            source         = dest;
            // Capacity is stored as UInt16, so the count is limited to that range.
            _capacity      = (UInt16)newCapacity;
            _shapesBuffer  = f.Heap.Void(source);
          } else {
            Assert.Check(_count == 0);
            Assert.Check(_capacity == 0);
            // The first allocation is at least DEFAULT_CAPACITY, or larger if a bigger reservation
            // was asked for.
            var newCapacity = Math.Max(DEFAULT_CAPACITY, cap);

            _shapesBuffer = f.Heap.AllocateAndClearPtr(Shape3D.SIZE * newCapacity);
            _capacity     = (UInt16)newCapacity;
          }
        }

        Assert.Check(_capacity >= cap);
        return (Shape3D*)f.Heap.Void(_shapesBuffer);
      }

      /// <summary>
      /// Compiled out unless DEBUG is defined, so release builds do no hierarchy walk.
      /// </summary>
      [Conditional("DEBUG")]
      private void AssertExistingReference(FrameBase f, Ptr ptr) {
        if (_count == 0) return;

        // Two compounds sharing one buffer would make edits or frees on one affect the other, and
        // a self-reference would recurse without end.
        if (_shapesBuffer.Offset == ptr.Offset) {
          Log.ErrorPhysics3D($"Another reference to the same shapes buffer was found in the compound shape hierarchy.");
          return;
        }

        var buffer = (Shape3D*)f.Heap.Void(_shapesBuffer);
        for (int i = 0; i < _count; ++i) {
          var shape = buffer + i;
          if (shape->_type == Shape3DType.Compound) {
            shape->Compound.AssertExistingReference(f, ptr);
          }
        }
      }

      /// <summary>
      /// Hashes the buffer handle, not the child data, so equal children in different buffers give
      /// different hashes.
      /// </summary>
      public override Int32 GetHashCode() {
        unchecked {
          var hashCode = 17;
          hashCode = hashCode * 31 + _isPersistent.GetHashCode();
          hashCode = hashCode * 31 + _centroid.GetHashCode();
          hashCode = hashCode * 31 + _volume.GetHashCode();
          hashCode = hashCode * 31 + _broadRadius.GetHashCode();
          hashCode = hashCode * 31 + _count.GetHashCode();
          hashCode = hashCode * 31 + _capacity.GetHashCode();
          hashCode = hashCode * 31 + _shapesBuffer.GetHashCode();
          return hashCode;
        }
      }
    }
    
    [StructLayout(LayoutKind.Explicit)]
    public struct BoxShape {
      /// <summary>
      /// The broad radius plus three FP components, at 8 bytes each.
      /// </summary>
      public const int SIZE = 32;

      [FieldOffset(0)]
      internal FP _broadRadius;

      [FieldOffset(8)]
      internal FPVector3 _extents;

      /// <summary>
      /// The setter keeps _broadRadius equal to the length of the extents, matching what CreateBox
      /// computes.
      /// </summary>
      public FPVector3 Extents {
        get => _extents;
        set {
          _broadRadius = value.Magnitude;
          _extents = value;
        }
      }
    }
    
    [StructLayout(LayoutKind.Explicit)]
    public struct CapsuleShape {
      public const int SIZE = FP.SIZE + FP.SIZE + FP.SIZE; // _broadRadius, Radius, Extent

      [FieldOffset(0)]
      internal FP _broadRadiusVal;

      [FieldOffset(8)]
      public FP Radius;

      [FieldOffset(16)]
      public FP Extent;

      /// <summary>
      /// Full width across the capsule.
      /// </summary>
      public FP Diameter => Radius * 2;
      /// <summary>
      /// Full length including both caps. Radius 1 and extent 2 give (2 + 1) * 2 = 6.
      /// </summary>
      public FP Height => (Extent + Radius) * 2;

      /// <summary>
      /// Kept as an alias for _broadRadiusVal, which shares offset 72 with Shape3D.BroadRadius.
      /// </summary>
      [System.Obsolete("Use Shape3D.BroadRadius instead.")]
      public FP _broadRadius {
        get => _broadRadiusVal;
        set => _broadRadiusVal = value;
      }
    }
    
    [StructLayout(LayoutKind.Explicit)]
    public struct MeshShape {
      /// <summary>
      /// MeshIndex sits at offset 12 inside the view, which is offset 84 in Shape3D.
      /// </summary>
      public const int SIZE = 4 + 8 + 4; // _broadRadius, MeshIndex

      [FieldOffset(12)] public int MeshIndex;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct SphereShape {
      public const int SIZE = FP.SIZE;

      [FieldOffset(0)]
      public FP Radius;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct TerrainShape {
      /// <summary>
      /// The asset reference sits at offset 8 inside the view, leaving offset 72 of Shape3D to the
      /// BroadRadius overlap.
      /// </summary>
      public const int SIZE = 8 + 8; // TerrainCollider Asset Ref
      
      [FieldOffset(8)]
      public AssetRef<TerrainCollider> TerrainCollider;
    }
  }
}
