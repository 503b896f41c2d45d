using Photon.Deterministic;
using System.Runtime.InteropServices;

namespace Quantum {
  using Core;

  /// <summary>
  /// Represents the state of a Navigation Avoidance Agent.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  public partial struct NavMeshAvoidanceAgent : IComponent {
    /// <summary>
    /// The explicit offsets below must stay within this size; _desiredSpeed at offset 32 is an
    /// 8-byte FP and ends exactly at 40.
    /// </summary>
    public const int SIZE = 40;

    [FieldOffset(0)]
    internal byte _priority;
    [FieldOffset(1)]
    internal byte _avoidanceLayer;
    [FieldOffset(2)]
    internal byte _membersInitialized;

    [FieldOffset(4)]
    internal int _avoidanceMask;
    [FieldOffset(16)]
    internal FPVector2 _desiredDirection;
    [FieldOffset(32)]
    internal FP _desiredSpeed;

    /// <summary>
    /// Bit flags stored in _membersInitialized, recording which fields were set explicitly so that
    /// SetConfig without overwrite leaves them alone.
    /// </summary>
    private enum Members {
      Priority = 1,
      AvoidanceLayer = 2,
      AvoidanceMask = 4,
    }

    /// <summary>
    /// Gets or sets the avoidance mask of the agent, used to select which obstacles the agent should avoid.
    /// </summary>
    public int AvoidanceMask { 
      get => _avoidanceMask;
      set {
        _avoidanceMask = value;
        // Setting the property marks the field as user-set, including when it is set from
        // SetConfig, so later non-overwriting config loads skip it.
        _membersInitialized |= (byte)Members.AvoidanceMask;
      }
    }
    /// <summary>
    /// Gets or sets the avoidance Layer of the agent, used to select which agents will consider the agent when avoiding.
    /// </summary>
    public byte AvoidanceLayer { 
      get => _avoidanceLayer;
      set {
        _avoidanceLayer = value;
        _membersInitialized |= (byte)Members.AvoidanceLayer;
      }
    }
    /// <summary>
    /// Gets or sets the priority of the agent.
    /// </summary>
    public byte Priority { 
      get => _priority;
      set {
        _priority = value;
        _membersInitialized |= (byte)Members.Priority;
      }
    }

    /// <summary>
    /// A null config falls back to the simulation's default agent config; each field is copied only
    /// if it was never set or if overwrite is true.
    /// </summary>
    internal void SetConfig(FrameBase f, NavMeshAgentConfig config, bool overwrite) {
      if (config.IsNull()) {
        config = f.FindAsset(f.Context.Navigation.NavigationConfig.DefaultNavMeshAgent);
        Assert.Always(config.IsNotNull(), "Default NavMeshAgentConfig was not found, check the SimulationConfig.Navigation.DefaultNavMeshAgent");
      }
      if ((_membersInitialized & (byte)Members.Priority) == 0 || overwrite) {
        Priority = config.Priority;
      }
      if ((_membersInitialized & (byte)Members.AvoidanceLayer) == 0 || overwrite) {
        AvoidanceLayer = (byte)config.AvoidanceLayer;
      }
      if ((_membersInitialized & (byte)Members.AvoidanceMask) == 0 || overwrite) {
        AvoidanceMask = config.AvoidanceMask.BitMask;
      }
    }

    internal static unsafe void OnRemoved(FrameBase f, EntityRef entity, void* component) {

    }
  }
}
