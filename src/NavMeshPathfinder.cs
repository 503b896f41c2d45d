using Photon.Deterministic;
using Quantum.Collections;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Quantum {
  using Core;

  /// <summary>
  /// Represents the state of a pathfinder using a NavMesh.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = SIZE)]
  public unsafe partial struct NavMeshPathfinder : IComponent {
    /// <summary>
    /// The offsets below must fit in this size; _internalTarget at offset 80 is a 24-byte FPVector3
    /// and ends at 104.
    /// </summary>
    public const int SIZE = 104;

    [FieldOffset(0)]
    internal byte _active;
    [FieldOffset(1)]
    internal byte _waypointIndex;
    [FieldOffset(2)]
    internal byte _waypointCount;
    [FieldOffset(3)]
    internal byte _waypointCapacity;
    /// <summary>
    /// A single heap block holds three arrays, each sized by _waypointCapacity: the points (24
    /// bytes each), then the flags (1 byte each), then the links (a short each).
    /// </summary>
    [FieldOffset(4), FramePrinter.PtrBuffer(typeof(FPVector3), nameof(_waypointCount), CapacityFieldName = nameof(_waypointCapacity))]
    [FramePrinter.PtrBuffer(typeof(byte), nameof(_waypointCount), Label = "_waypointFlags", Order = 1, CapacityFieldName = nameof(_waypointCapacity))]
    [FramePrinter.PtrBuffer(typeof(short), nameof(_waypointCount), Label = "_waypointLinks", Order = 2)]
    private Ptr _waypoints;
    [FieldOffset(8)]
    internal FP _waypointDetectionDistanceSqr;
    [FieldOffset(16)]
    internal FP _ttl;
    [FieldOffset(24)]
    internal AssetGuid _configId;
    [FieldOffset(32)]
    internal AssetGuid _navMeshID;
    [FieldOffset(40)]
    public NavMeshRegionMask RegionMask;
    [FieldOffset(56)]
    internal FPVector3 _inputTarget;
    [FieldOffset(80)]
    internal FPVector3 _internalTarget;

    private struct WaypointList {
      public byte Count;
      public byte Capacity;
      public byte* Flags;
      public FPVector3* Points;
      public short* Links;
    }

    /// <summary>
    /// Gets the loaded agent configuration id.
    /// </summary>
    public AssetGuid ConfigId => _configId;
    
    /// <summary>
    /// Gets the target position clamped to the navmesh.
    /// </summary>
    public FPVector3 InternalTarget => _internalTarget;

    /// <summary>
    /// Gets whether the pathfinder is active.
    /// </summary>
    public bool IsActive {
      get => _active == 1;
      set => _active = value ? (byte)1: (byte)0;
    }
    /// <summary>
    /// Gets the target navmesh.
    /// </summary>
    public AssetGuid NavMeshGuid => _navMeshID;
    /// <summary>
    /// Gets the target position.
    /// </summary>
    public FPVector3 Target => _inputTarget;
    /// <summary>
    /// Gets the waypoint that this agent is trying to reach with the waypoints path. <see cref="WaypointCount"/>
    /// If application flows as expected, the counter will always be inferior or equal to <see cref="WaypointCount"/>
    /// </summary>
    public int WaypointIndex => _waypointIndex;
    /// <summary>
    /// Gets the number of waypoints in the path. Waypoints are buffered in memory and have a capacity bound, <see cref="WaypointMaxCount"/>.
    /// </summary>
    public int WaypointCount => _waypointCount;
    /// <summary>
    /// Gets the maximum number of waypoints that can be stored in the Path buffer. The number of waypoints maintained (the <see cref="WaypointCount"/>) will always be inferior
    /// of equal to the capacity.
    /// </summary>
    public int WaypointMaxCount => _waypointCapacity;
    /// <summary>
    /// Gets or sets the distance (Squared) that an agent will consider to be close enough to a waypoint to move onto the next one.
    /// </summary>
    public FP WaypointDetectionDistanceSqr {
      get => _waypointDetectionDistanceSqr;
      set => _waypointDetectionDistanceSqr = value;
    }

    /// <summary>
    /// Creates a new pathfinder instance.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="entity"></param>
    /// <param name="config"></param>
    public static NavMeshPathfinder Create(FrameBase f, EntityRef entity, NavMeshAgentConfig config) {
      // Both targets start at FP.UseableMin, so the first real SetTarget never matches the
      // same-target early exit.
      var navMeshPathfinder = new NavMeshPathfinder {
        _inputTarget = new FPVector3(FP.UseableMin, FP.UseableMin, FP.UseableMin),
        _internalTarget = new FPVector3(FP.UseableMin, FP.UseableMin, FP.UseableMin),
      };
      // SetConfig sizes the waypoint buffer from the config, so it has to run before any waypoint
      // is added.
      navMeshPathfinder.SetConfig(f, entity, config);
      navMeshPathfinder.RegionMask = NavMeshRegionMask.Default;
      return navMeshPathfinder;
    }

    /// <summary>
    /// Check if the pathfinder is currently on an off-mesh link.
    /// </summary>
    /// <param name="f"></param>
    public bool IsOnLink(FrameBase f) {
      return CurrentWaypointHasFlag(f, Navigation.WaypointFlag.LinkEnd);
    }
    /// <summary>
    /// Gets the current link being followed on the path, if any.
    /// </summary>
    /// <param name="f"></param>
    /// <returns></returns>
    public int CurrentLink(FrameBase f) {
      if (_active == 1 && _waypointIndex < _waypointCount) {
        return GetWaypointLink(f, _waypointIndex);
      }
      return -1;
    }
    /// <summary>
    /// Checks if the waypoint the agent is about to reach has a certain flag.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="waypointFlag"></param>
    public bool CurrentWaypointHasFlag(FrameBase f, Navigation.WaypointFlag waypointFlag) {
      return _active == 1 && _waypointIndex < _waypointCount && (GetWaypointFlags(f, _waypointIndex) & waypointFlag) > 0;
    }
    /// <summary>
    /// Gets the waypoint point in the internal path.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public FPVector3 GetWaypoint(FrameBase f, int index) {
      // Indices below capacity but at or above the count read as empty: a zero point, no flags, or
      // link -1.
      Assert.Check(index < _waypointCapacity);
      var wp = GetWaypoints(f);
      if (index < wp.Count) {
        return wp.Points[index];
      }
      return FPVector3.Zero;
    }
    /// <summary>
    /// Gets flags set on the waypoint.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public Navigation.WaypointFlag GetWaypointFlags(FrameBase f, int index) {
      Assert.Check(index < _waypointCapacity);
      var wp = GetWaypoints(f);
      if (index < wp.Count) {
        return (Navigation.WaypointFlag)wp.Flags[index];
      }
      return (Navigation.WaypointFlag)0;
    }
    /// <summary>
    /// Gets the link index on the waypoint.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public int GetWaypointLink(FrameBase f, int index) {
      Assert.Check(index < _waypointCapacity);
      var wp = GetWaypoints(f);
      if (index < wp.Count) {
        return wp.Links[index];
      }
      return -1;
    }

    /// <summary>
    /// Sets the internal pathfinding configuration. This does not affect speed and other properties in the <see cref="NavMeshSteeringAgent"/>
    /// and <see cref="NavMeshAvoidanceAgent"/> components. To act on those ones you must update the respectives components.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="entity"></param>
    /// <param name="config"></param>
    /// <param name="overwrite"></param>
    public void SetConfig(FrameBase f, EntityRef entity, NavMeshAgentConfig config, bool overwrite = true) {
      if (config.IsNull()) {
        config = f.FindAsset(f.Context.Navigation.NavigationConfig.DefaultNavMeshAgent);
        Assert.Always(config.IsNotNull(), "Default NavMeshAgentConfig was not found, check the SimulationConfig.Navigation.DefaultNavMeshAgent");
      }
      this._configId = config.Guid;
      // A change in capacity drops the stored waypoints, so the index is reset to match the count.
      if (SetWaypointsCapacity(f, config.CachedWaypointCount)) {
        _waypointIndex = 0;
      }
      if (f.Has<NavMeshSteeringAgent>(entity)) {
        f.Unsafe.GetPointer<NavMeshSteeringAgent>(entity)->SetConfig(f, config, overwrite);
      }

      if (f.Has<NavMeshAvoidanceAgent>(entity)) {
        f.Unsafe.GetPointer<NavMeshAvoidanceAgent>(entity)->SetConfig(f, config, overwrite);
      }
    }

    /// <summary>
    /// Sets the internal pathfinding configuration. Does not affect speed and other properties in the <see cref="NavMeshSteeringAgent"/>
    /// and <see cref="NavMeshAvoidanceAgent"/> components. To act on those ones you must update the respectives components.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="entity"></param>
    /// <param name="configAssetRef"></param>
    /// <param name="overwrite"></param>
    public void SetConfig(FrameBase f, EntityRef entity, AssetRef<NavMeshAgentConfig> configAssetRef, bool overwrite = true) {
      var config = f.FindAsset<NavMeshAgentConfig>(configAssetRef);
      SetConfig(f, entity, config, overwrite);
    }

    /// <summary>
    /// Sets a target for the navmesh agent. This will restart pathfinding.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="target"></param>
    /// <param name="navMesh"></param>
    public void SetTarget(FrameBase f, FPVector3 target, NavMesh navMesh) {

      // If the agent is moving towards the same target, we don't need to update
      if (_active == 1) {

        // Avoid AssetRef resolving
        if (target == _inputTarget) {
          _navMeshID = navMesh.Guid;
          return;
        }

        FPVector3 v;
        // Inlined vector3.SqrDistance for better perf
        v.X.RawValue = _inputTarget.X.RawValue - target.X.RawValue;
        v.Y.RawValue = _inputTarget.Y.RawValue - target.Y.RawValue;
        v.Z.RawValue = _inputTarget.Z.RawValue - target.Z.RawValue;

        // This is the squared distance in 16.16 fixed point. Each product is rounded and shifted
        // back by 16 bits; for example, a raw 2.0 (131072) squared gives 262144, which is raw 4.0.
        long distSqr = ((v.X.RawValue * v.X.RawValue + 0x8000) >> 16)
                      + ((v.Y.RawValue * v.Y.RawValue + 0x8000) >> 16)
                      + ((v.Z.RawValue * v.Z.RawValue + 0x8000) >> 16);

        // We only want to update the navmesh id instead of re-calculating the waypoints
        if (distSqr <= f.FindAsset<NavMeshAgentConfig>(_configId).StoppingDistanceSqrRaw) {
          _navMeshID = navMesh.Guid;
          return;
        }

      }

      _inputTarget = target;
      _internalTarget = target;

      // Make sure the agent is going to a point in the navmesh
      navMesh.ClampToGrid(ref _internalTarget);

      _navMeshID = navMesh.Guid;
      // The capacity is set again here in case the config asset changed; if it did, the count goes
      // back to zero.
      this.SetWaypointsCapacity(f, f.FindAsset<NavMeshAgentConfig>(this._configId).CachedWaypointCount);

      var waypoints = GetWaypoints(f);
      // If the agent is waiting on an off mesh link we want to change its end position, not stop it's navigation along the link
      if (CurrentWaypointHasFlag(f, Navigation.WaypointFlag.LinkEnd)) {
        waypoints.Flags[_waypointIndex] |= (byte)Navigation.WaypointFlag.LinkRecalculate;
        return;
      }

      // Clearing the waypoints while active leaves the path empty, so it is built again toward the
      // new target.
      ResetWaypoints(f);
      _active = 1;
    }

    /// <summary>
    /// Forces the recalculation of the pathfinder.
    /// </summary>
    /// <param name="f"></param>
    public void ForceRepath(FrameBase f) {
      ResetWaypoints(f);
    }

    /// <summary>
    /// Marks the pathfinder as inactive and resets the waypoints.
    /// Obstacle avoidance will not be automatically disabled.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="entity"></param>
    /// <param name="resetVelocity"></param>
    public unsafe void Stop(FrameBase f, EntityRef entity, bool resetVelocity = true) {
      _active = 0;
      ResetWaypoints(f);
      if (resetVelocity && f.Has<NavMeshSteeringAgent>(entity)) {
        f.Unsafe.GetPointer<NavMeshSteeringAgent>(entity)->Velocity = FPVector2.Zero;
      }
    }

    /// <summary>
    /// This keeps the heap buffer allocated and only rewinds the index and count.
    /// </summary>
    internal void ResetWaypoints(FrameBase f) {
      this._waypointIndex = 0;
      this._waypointCount = 0;
    }

    internal void AddWaypoint(FrameBase f, FPVector3 position, Navigation.WaypointFlag flags = 0, int link = -1) {
      var waypoints = this.GetWaypoints(f);
      // The caller must keep the count below capacity, since writes go straight into the fixed
      // buffer.
      Assert.Check(_waypointCount < _waypointCapacity);
      waypoints.Points[_waypointCount] = position;
      waypoints.Flags[_waypointCount] = (byte)flags;
      waypoints.Links[_waypointCount] = (short)link;
      _waypointCount++;
    }

    private WaypointList GetWaypoints(FrameBase f) {
      // With zero capacity there is no buffer, so all pointers are null and the count is zero.
      if (_waypointCapacity == 0) return default;
      var positions = (FPVector3*)f.Heap.Void(_waypoints);
      return new WaypointList {
        Links = (short*)((byte*)positions + _waypointCapacity * FPVector3.SIZE + _waypointCapacity),
        Flags = (byte*)positions + _waypointCapacity * FPVector3.SIZE,
        Points = positions,
        Capacity = _waypointCapacity,
        Count = _waypointCount
      };
    }

    /// <summary>
    /// This reallocates only when the capacity actually changes, frees any old block, and clears
    /// the new one. It returns true when the stored waypoints were discarded.
    /// </summary>
    private bool SetWaypointsCapacity(FrameBase f, byte newCapacity) {

      if (newCapacity != _waypointCapacity) {
        this._waypointCount = 0;
        this._waypointCapacity = newCapacity;
        if (_waypoints != default) {
          f.Heap.Free(_waypoints);
          _waypoints = default;
        }
        if (_waypointCapacity > 0) {
          var flagsSize = _waypointCapacity;
          var pointsSize = _waypointCapacity * FPVector3.SIZE;
          var linksSize = _waypointCapacity * sizeof(short);
          _waypoints = f.Heap.AllocateAndClearPtr(pointsSize + flagsSize + linksSize);
        }

        return true;
      }

      return false;
    }

    internal static unsafe void OnAdded(FrameBase f, EntityRef entity, void* component) {
    }

    internal static unsafe void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var agent = (NavMeshPathfinder*)component;
      // Setting the capacity to zero frees the waypoint heap block when the component is removed.
      agent->SetWaypointsCapacity(f, 0);
    }
  }
}
