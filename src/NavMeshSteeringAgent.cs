using Photon.Deterministic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Quantum {
  using Core;

  /// <summary>
  /// Represents an agent that can steer towards a movement target and is subject to navmesh/world collisions.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  public unsafe partial struct NavMeshSteeringAgent : IComponent {
    public const int SIZE = 40;

    /// <summary>
    /// Nullable fields let SetConfig tell a value never set apart from an explicit zero; the
    /// getters return the default value when nothing is set.
    /// </summary>
    [FieldOffset(0)]
    internal NullableNonNegativeFP _maxSpeed;
    [FieldOffset(8)]
    internal NullableNonNegativeFP _acceleration;
    [FieldOffset(24)]
    internal FPVector2 _velocity;

    /// <summary>
    /// Gets/sets the acceleration of the agent.
    /// </summary>
    public FP Acceleration { 
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _acceleration.ValueOrDefault();
      set => _acceleration = (NullableNonNegativeFP)value;
    }
    /// <summary>
    /// Gets the current speed of the agent.
    /// </summary>
    public FP CurrentSpeed => FP.FromRaw(FPMath.SqrtRaw(
      ((_velocity.X.RawValue * _velocity.X.RawValue + 0x8000) >> 16) +
      ((_velocity.Y.RawValue * _velocity.Y.RawValue + 0x8000) >> 16)));
    /// <summary>
    /// Gets/sets the maximum speed of the agent.
    /// </summary>
    public FP MaxSpeed { 
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _maxSpeed.ValueOrDefault();
      set => _maxSpeed = (NullableNonNegativeFP)value;
    }
    /// <summary>
    /// Gets/sets the velocity of the agent.
    /// </summary>
    public FPVector2 Velocity { 
      get => _velocity; 
      set => _velocity = value;
    }

    internal void SetConfig(FrameBase f, NavMeshAgentConfig config, bool overwrite) {
      if (config.IsNull()) {
        config = f.FindAsset(f.Context.Navigation.NavigationConfig.DefaultNavMeshAgent);
        Assert.Always(config.IsNotNull(), "Default NavMeshAgentConfig was not found, check the SimulationConfig.Navigation.DefaultNavMeshAgent");
      }
      // Speed and acceleration come from the config only when they were never set, unless
      // overwrite is true.
      if (!_maxSpeed.HasValue || overwrite) {
        this.MaxSpeed = config.Speed;
      }
      if (!_acceleration.HasValue || overwrite) {
        this.Acceleration = config.Acceleration;
      }
    }

    /// <summary>
    /// Only the velocity is reset; max speed and acceleration are kept.
    /// </summary>
    internal void Clear(FrameBase f, Navigation.Entry* e) {
      this._velocity = default;
    }

    internal static unsafe void OnRemoved(FrameBase f, EntityRef entity, void* component) {
    }
  }
}
