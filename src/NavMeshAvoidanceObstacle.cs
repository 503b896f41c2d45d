using Photon.Deterministic;
using System.Runtime.InteropServices;

namespace Quantum {
  using Core;

  /// <summary>
  /// Represents an stationary circular obstacle that can be avoided by moving agents.
  /// An entity can not have a NavMeshAvoidanceAgent and at the same time an obstacle.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  public unsafe partial struct NavMeshAvoidanceObstacle : IComponent {
    /// <summary>
    /// The offsets below must fit in this size; _velocity at offset 16 is two 8-byte FPs and ends
    /// at 32.
    /// </summary>
    public const int SIZE = 32;

    [FieldOffset(0)]
    internal byte _disabled;
    [FieldOffset(1)]
    internal byte _avoidanceLayer;
    
    [FieldOffset(8)]
    internal FP _radius;
    [FieldOffset(16)]
    internal FPVector2 _velocity;

    /// <summary>
    /// The field is stored inverted (0 means active), so a zero-initialized obstacle starts out
    /// active.
    /// </summary>
    public bool IsActive { 
      get => _disabled == 0; 
      set => _disabled = value ? (byte)0 : (byte)1; 
    }

    public byte AvoidanceLayer {
      get => _avoidanceLayer;
      set => _avoidanceLayer = value; 
    }

    public FP Radius { 
      get => _radius; 
      set => _radius = value; 
    }

    public FPVector2 Velocity { 
      get => _velocity; 
      set => _velocity = value; 
    }

    /// <summary>
    /// An entity may hold this obstacle or an avoidance agent, not both; adding an obstacle to an
    /// entity that already has an agent fails the assertion.
    /// </summary>
    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
      Assert.Always(!f.Has<NavMeshAvoidanceAgent>(entity),
       "An entity can only have a NavMeshAvoidanceObstacle or a NavMeshAvoidanceAgent component not both.");
    }

    internal static unsafe void OnRemoved(FrameBase f, EntityRef entity, void* component) {
    }
    
  }
}
