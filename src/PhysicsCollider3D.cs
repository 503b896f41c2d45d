namespace Quantum {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Core;
  using Photon.Deterministic;
  using Physics3D;

  /// <summary>
  /// Represents a 3D physics collider for simulating physical interactions.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsCollider3D : IComponent {
    /// <summary>
    /// Fixed 120-byte explicit layout; the shape starts at offset 16 after the flags, layer and
    /// material reference.
    /// </summary>
    public const int SIZE = 120;

    [FieldOffset(0)]
    private Flags            _flags;
    [FieldOffset(4)]
    private int              _layer;
    [FieldOffset(8)]
    public  AssetRef<PhysicsMaterial> _material;
    [FieldOffset(16)]
    public  Shape3D          Shape;

    /// <summary>
    /// Collision layer (collider layer) used for filtering collider pairs. The minimum value is zero. The maximum value is 31.
    /// </summary>
    /// <example>
    /// <code>
    /// PhysicsCollider3D collider;
    /// collider.Layer = 0;
    /// </code>
    /// </example>
    public int Layer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _layer;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        Assert.Check(value >= 0 && value < 32, "Layer '{0}' is out of valid range: [0, {1})", value, 32);
        // The assert only fires in checked builds, so the clamp still keeps the layer within 0 to
        // 31 in other builds; 40 becomes 31 and -2 becomes 0.
        _layer = FPMath.Clamp(value, 0, 31);
      }
    }

    /// <summary>
    /// Trigger colliders get collision notifications but do not participate in contact generation.
    /// </summary>
    /// <example>
    /// <code>
    /// PhysicsCollider3D collider;
    /// collider.IsTrigger = true;
    /// </code>
    /// </example>
    public bool IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.IsTrigger) == Flags.IsTrigger;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = (_flags & ~Flags.IsTrigger) | (value ? Flags.IsTrigger : 0);
    }

    /// <summary>
    /// Physics material asset reference. Setting an invalid reference logs a warning.
    /// </summary>
    public AssetRef<PhysicsMaterial> Material {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _material;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        if (value.Id.IsValid == false) {
          Log.DebugWarnPhysics3D($"Setting an invalid Physics Material: {value}");
        }
        _material = value;
      }
    }

    /// <summary>
    /// Entities with this component are disabled (collision detection and solving skipped).
    /// </summary>
    public bool Enabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.IsDisabled) == 0;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = (_flags & ~Flags.IsDisabled) | (value ? 0 : Flags.IsDisabled);
    }

    /// <summary>
    /// Create a new collider
    /// </summary>
    /// <param name="f">Frame Accessor</param>
    /// <param name="shape">Shape</param>
    /// <param name="material">Physics Material, or null to use the default physics material</param>
    /// <param name="isTrigger">Is this a trigger</param>
    /// <param name="layer">Layer</param>
    /// <returns>New Collider</returns>
    public static PhysicsCollider3D Create(FrameBase f, Shape3D shape, PhysicsMaterial material = null, bool isTrigger = false, int layer = 0) {
      var ret = new PhysicsCollider3D() {
        IsTrigger = isTrigger,
        Layer = layer,
        _material = new AssetRef<PhysicsMaterial>() { Id = material?.Guid ?? f.Context.PhysicsConfig.DefaultPhysicsMaterial.Id }
      };

      // A compound shape is copied into a persistent compound so that the component owns its own
      // child shapes; OnRemoved frees them.
      if (shape._type == Shape3DType.Compound) {
        ret.Shape = Shape3D.CreatePersistentCompound();
        ret.Shape.Compound.CopyFrom(f, ref shape);
      } else {
        ret.Shape = shape;
      }

      return ret;
    }

    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      Assert.Check(f.Has<Transform3D>(entity), "Adding a PhysicsCollider3D to {0}, but the entity does not have a Transform3D.", entity);
    }

    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var c = (PhysicsCollider3D*)component;
      // Only compound shapes own heap memory, and Create made them persistent, so they are freed
      // here with the component.
      if (c->Shape._type == Shape3DType.Compound) {
        Assert.Check(c->Shape.Compound._isPersistent == 1);
        c->Shape.Compound.FreePersistent(f, true);
      }
    }

    [System.Flags]
    internal enum Flags {
      IsTrigger  = 1 << 0,
      IsDisabled = 1 << 1
    }
  }
}
