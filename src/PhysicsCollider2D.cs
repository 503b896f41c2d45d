using System.Runtime.InteropServices;
using Photon.Deterministic;
using System.Runtime.CompilerServices;
using Quantum.Core;

namespace Quantum {
  /// <summary>
  /// This component is used to set up colliders for dynamic physics entities into the simulation.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsCollider2D : IComponent {

    //-------------------Component-------------------------------------------

    public const int SIZE = 88;

    /// <summary>
    /// The offsets add up to SIZE 88: 16 bytes of fields come before Shape.
    /// </summary>
    [FieldOffset(0)] private Flags _flags;
    [FieldOffset(4)] private int   _layer;
    [FieldOffset(8)] private AssetRef<PhysicsMaterial> _material;
    [FieldOffset(16)] public Shape2D Shape;

    [System.Flags]
    internal enum Flags {
      IsTrigger  = (1 << 0),
      IsDisabled = (1 << 1)
    }

    /// <summary>
    /// Create a new Collider component.
    /// </summary>
    /// <param name="f">Frame used to access PhysicsConfig DefaultPhysicsMaterial</param>
    /// <param name="shape">Describes the shape of the collider</param>
    /// <param name="material">Physics Material containing general physics behavior parameters</param>
    /// <param name="isTrigger">If set to true, Collider will generate Trigger events, but won't resolve penetrations</param>
    /// <param name="layer">Collider layer, collider will only collide with other colliders that are within its LayerMask</param>
    public static PhysicsCollider2D Create(FrameBase f, Shape2D shape, PhysicsMaterial material = null, bool isTrigger = false, int layer = 0) {
      // With no material given, the collider uses the frame's default physics material from its
      // PhysicsConfig.
      var physicsCollider = new PhysicsCollider2D() {
        IsTrigger = isTrigger,
        Layer = layer,
        _material = new AssetRef<PhysicsMaterial>() { Id = material?.Guid ?? f.Context.PhysicsConfig.DefaultPhysicsMaterial.Id }
      };
      // A compound shape is copied into a new persistent compound, so the collider owns its own
      // copy. OnRemoved frees that copy.
      if (shape._type == Shape2DType.Compound) {
        physicsCollider.Shape = Shape2D.CreatePersistentCompound();
        physicsCollider.Shape.Compound.CopyFrom(f, ref shape);
      } else {
        physicsCollider.Shape = shape;
      }
      return physicsCollider;
    }

    //-------------------Collider Layer---------------------------------------

    public int Layer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _layer;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        // Debug builds assert on a layer outside [0, 32). The clamp still keeps the stored value
        // inside a 32-bit layer mask, so 40 becomes 31.
        Assert.Check(value >= 0 && value < 32, "Layer '{0}' is out of valid range: [0, {1})", value, 32);
        _layer = FPMath.Clamp(value, 0, 31);
      }
    }

    //-------------------Collider IsTrigger---------------------------------

    public bool IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.IsTrigger) == Flags.IsTrigger;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.IsTrigger : _flags & (~Flags.IsTrigger);
    }

    //-------------------Collider Physics Material--------------------------

    public AssetRef<PhysicsMaterial> Material {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _material;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set {
        // An invalid material is only logged; it is still stored.
        if (!value.Id.IsValid) {
          Log.DebugWarnPhysics2D($"Setting an invalid Physics Material: {value}");
        }
        _material = value;
      }
    }

    //-------------------Collider Disabled-----------------------------------

    public bool Enabled {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.IsDisabled) == 0;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = !value ? _flags | Flags.IsDisabled : (_flags & ~Flags.IsDisabled);
    }

    //------------------Event Handlers --------------------------------------

    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      Assert.Check(f.Has<Transform2D>(entity), "Adding a PhysicsCollider2D to {0}, but the entity does not have a Transform2D.", entity);
    }

    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var collider = (PhysicsCollider2D*)component;
      // Only compound shapes own heap memory. Other shape types need no cleanup on removal.
      if (collider->Shape._type == Shape2DType.Compound) {
        Assert.Check(collider->Shape.Compound.IsPersistent);
        collider->Shape.Compound.FreePersistent(f, true);
      }
    }
  }
}
