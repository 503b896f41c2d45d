using System;
using Photon.Deterministic;
using UnityEngine;

namespace Quantum {
  using static Navigation;

  /// <summary>
  /// A deterministic agent configuration asset.
  /// </summary>
  [Migration.IgnoreInAssetObjectCheck]
  [System.Serializable]
  public class NavMeshAgentConfig : AssetObject {
    /// <summary>
    /// <para> Deprecated: Use the default asset that is set inside the QuantumEditorSettings. </para>
    /// </summary>
    [Obsolete("Use the default asset that is set inside the SimulationConfig.")]
    public const Int64 DEFAULT_ID = 2;
    
    /// <summary>
    /// Convenient way to update agent after a number of simulation frames
    /// </summary>
    [InlineHelp]
    public Int32 UpdateInterval = 1;

    /// <summary>
    /// This value determines how many waypoints are evaluated per update (default 3), set -1 to evaluate all 
    /// while keeping the path cache, applies to Path Quality in particular, when an obstacle changes
    /// Higher values will result in smoother path. Note that low values might cause the agent to stand still for small amount of time when they pass a waypoint.
    /// </summary>
    [Header("Path Finding")]
    [InlineHelp]
    public PathQuality PathQuality=PathQuality.Good;

    /// <summary>
    /// The agent caches the last number of waypoints it calculated. Recalculating the path is only necessary when waypoints have been used up. To few waypoints can cause CPU spikes, to many waypoints introduces additional memory.
    /// </summary>
    [InlineHelp]
    public Byte CachedWaypointCount = 6;
    
    /// <summary>
    /// The agent evaluates if the target is actually reachable (not outside the Navmesh) after a timeout.
    /// Max timeout is required to handle cases false positive cases
    /// </summary>
    [InlineHelp]
    public FP MaxRepathTimeout = FP._5;
    
    /// <summary>
    /// An approved waypoints remains the next waypoint if the agent is able to see it (raycast).
    /// Note that this features requires additional memory and computation. Use the Navmesh boundary baking, extended navmesh agents etc if possible.
    /// </summary>
    [InlineHelp]
    public Boolean LineOfSightFunneling = false;
    
    /// <summary>
    /// Use line of sight to skip waypoints in the path if the target is visible.
    /// </summary>
    [InlineHelp]
    public Boolean DynamicLineOfSight = false;
    
    /// <summary>
    /// Defines a range of waypoints to check for dynamic line of sight checks.
    /// The check doesn't happen if the destination is farther away than the selected number of waypoints.
    /// </summary>
    [InlineHelp]
    public FP DynamicLineOfSightWaypointRange = FP._0;

    /// <summary>
    /// Enable to use an approved waypoints even outside the Navmesh by shifting it using <see cref="Quantum.NavMeshQueryFilter.WaypointShiftRadius"/>.
    /// </summary>
    [InlineHelp]
    public Boolean AutomaticTargetCorrection = true;
    
    /// <summary>
    /// A point's agent id travels along navmesh boundaries by this amount to find the closest point within the Navmesh.
    /// </summary>
    [InlineHelp, DrawIf(nameof(AutomaticTargetCorrection), 1, CompareOperator.Equal, DrawIfMode.Hide)]
    public FP AutomaticTargetCorrectionRadius = FP._1;

    /// <summary>
    /// Detect intermediate waypoints crossing using a raycast to assign the next approved waypoint and handle navmesh ramps more accurately.
    /// Note that the Navmesh layer mask must not contain layers that the agent can walk on.
    /// </summary>
    [InlineHelp]
    public Boolean EnableWaypointDetectionAxis = false;

    /// <summary>
    /// This axis to detect intermediate waypoints crossings, should be larger than the agents height in most cases.
    /// </summary>
    [InlineHelp, DrawIf(nameof(EnableWaypointDetectionAxis), 1, CompareOperator.Equal, DrawIfMode.Hide)]
    public FP WaypointDetectionAxisExtend = FP._0_50;

    /// <summary>
    /// Offset of the detection axis along the agents direction, this can be used to make waypoint detection occur more towards the top or bottom of a agents cylinder shape.
    /// </summary>
    [InlineHelp, DrawIf(nameof(EnableWaypointDetectionAxis), 1, CompareOperator.Equal, DrawIfMode.Hide)]
    public FP WaypointDetectionAxisOffset = FP._0;
    
    /// <summary>
    /// Can be used to further distinguish movement precision and quality. The agent will switch back to the internal precision radius when the next waypoint is approved.
    /// </summary>
    [InlineHelp]
    public FP DefaultWaypointDetectionDistance = FP.EN2;

    /// <summary>
    /// Navmesh agent movement types, either taking over the position of the transform or requiring the user to move the transform himself.
    /// Note that the agent is no longer able to modify the transform position if in Script mode and gets "teleported" to its default value if the mode is set to Transform.
    /// </summary>
    [Header("Steering")]
    [InlineHelp]
    public MovementType MovementType = MovementType.Transform;
    
    /// <summary>
    /// <para> Type of vertical positioning of the agent, defaults to Navmesh, offering three choices: </para>
    /// <para> - Navmesh: Uses two raycasts on the vertical axis to snap the position to the Navmesh. During lerping, the transform will be set to its approved waypoints y value. </para>
    /// <para> - Transform: Behaviour does not apply any y axis movement. This allows for external scripts to control the y-axis.</para>
    /// <para> - Motor: The agent will follow the vertical axis of its velocity without checking the Navmesh height.</para>
    /// </summary>
    [InlineHelp, DrawIf(nameof(MovementType), (Int32)Navigation.MovementType.Transform, CompareOperator.Equal, DrawIfMode.Hide)]
    public VerticalPositioningType VerticalPositioning = VerticalPositioningType.Navmesh;
    
    /// <summary>
    /// Max movement speed, agents will stop once the required movement of a path has been completed.
    /// </summary>
    [InlineHelp]
    public FP Speed = FP.FromFloat_UNSAFE(3.5f);
    
    /// <summary>
    /// Max angular speed, practically makes the entity roam the navmesh slower (more natural looking).
    /// </summary>
    [InlineHelp]
    public FP AngularSpeed = (FP)20;
    
    /// <summary>
    /// Max acceleration, how fast the entity increases its speed towards max speed.
    /// </summary>
    [InlineHelp]
    public FP Acceleration = (FP)20;

    /// <summary>
    /// During movement, when the computed 2d distance is below the StoppingDistance the agents NavMeshSteeringAgent.HasArrived flipflops from false to true (round trip).
    /// The flipflop Frame can be used to synchronize external logic, i.e. attacking. Note that Constants.MIN_STOPPING_DISTANCE is a hardcoded minimum.
    /// </summary>
    [InlineHelp]
    public FP StoppingDistance = FP.EN2;
    
    /// <summary>
    /// Enabling auto braking attempts to slow the agents speed frame by frame to make it coming to stop more smoothly towards the destination.
    /// </summary>
    [InlineHelp]
    public Boolean AutoBraking = false;
    
    /// <summary>
    /// If auto braking is enabled the AutoBrakeDistance defines how far the agent starts slowing down.
    /// </summary>
    [InlineHelp, DrawIf(nameof(AutoBraking), 1, CompareOperator.Equal, DrawIfMode.Hide)]
    public FP AutoBrakingDistance = FP._0_50;
    
    /// <summary>
    /// Corrects the agent position from the transform back to the Navmesh and updates aheads and thereon corresponding nextWaypoint prior evaluation.
    /// </summary>
    [InlineHelp, DrawIf(nameof(MovementType), (Int32)Navigation.MovementType.Transform, CompareOperator.Equal, DrawIfMode.Hide)]
    public Boolean ClampAgentToNavmesh = false;
    
    /// <summary>
    /// Corrects the agent position from the transform back to the Navmesh by the defined amount and updates aheads and thereon corresponding nextWaypoint prior evaluation.
    /// </summary>
    [InlineHelp, DrawIf(nameof(MovementType), (Int32)Navigation.MovementType.Transform, CompareOperator.Equal, DrawIfMode.Hide), DrawIf(nameof(ClampAgentToNavmesh), 1, CompareOperator.Equal, DrawIfMode.Hide)]
    public FP ClampAgentToNavmeshCorrection = FP._0_25;

    /// <summary>
    /// Quantum implements two avoidance types, the internal Rvo which flips priority of two agents based on the frame number, thus avoiding simulation asymmetry.
    /// Custom types may be implemented by the user using the QuantumGame.OnAvoidance() callback.
    /// </summary>
    [Header("Avoidance")]
    [InlineHelp]
    public AvoidanceType AvoidanceType = AvoidanceType.Internal;
    
    /// <summary>
    /// Settings this to true reduces agent speed if its predicted to cross a waypoint while colliding with another agent. If false it keeps its velocity and continues exploring the path further.
    /// </summary>
    [InlineHelp, DrawIf(nameof(AvoidanceType), (Int32)Navigation.AvoidanceType.None, CompareOperator.Greater, DrawIfMode.Hide)]
    public AvoidanceQuality AvoidanceQuality=AvoidanceQuality.Good;
    
    /// <summary>
    /// [0 - 100]
    /// Agents with a lower number will always be processed first during avoidance and therefore will have a higher priority during calculations.
    /// </summary>
    [InlineHelp]
    public Byte Priority = 50;
    
    /// <summary>
    /// This radius defines when two agents start steering away and anticipating to other agents. This should be set at least twice as large as the max radius of all agents.
    /// </summary>
    [InlineHelp]
    public FP AvoidanceRadius = FP._0_50;
    
    /// <summary>
    /// This layer is assigned to an agent and allows for external setups to avoid/seek specific agents only.
    /// </summary>
    [InlineHelp, Layer]
    public Int32 AvoidanceLayer;
    
    /// <summary>
    /// This layer mask defines which agent layers are evaluated during avoidance and steering.
    /// </summary>
    [InlineHelp]
    public LayerMask AvoidanceMask = (LayerMask)(-1);
    
    /// <summary>
    /// This number needs to be increased if the amount of shapes within the radius of the agent exceeds this number.
    /// </summary>
    [InlineHelp, DrawIf(nameof(AvoidanceType), (Int32)Navigation.AvoidanceType.Rvo2, CompareOperator.Equal, DrawIfMode.Hide)]
    public Int32 MaxAvoidanceCandidates = 0x40;
    
    /// <summary>
    /// Shorthand for reducing the agents RVO radius to reduce oscillation and allow close proximity to waypoints.
    /// </summary>
    [InlineHelp, DrawIf(nameof(AvoidanceType), (Int32)Navigation.AvoidanceType.None, CompareOperator.NotEqual, DrawIfMode.Hide)]
    public Boolean ReduceAvoidanceAtWaypoints = false;
    
    /// <summary>
    /// Defines the amount the radius, weight and projected position should be updated.
    /// </summary>
    [InlineHelp, DrawIf(nameof(ReduceAvoidanceAtWaypoints), 1, CompareOperator.Equal, DrawIfMode.Hide), DrawIf(nameof(AvoidanceType), (Int32)Navigation.AvoidanceType.None, CompareOperator.NotEqual, DrawIfMode.Hide)]
    public FP ReduceAvoidanceFactor = FP._4;

    /// <summary>
    /// Setting this to false here instantiates a ReciprocalVelocityObstacle with CanReduceVelocity Callbacks.
    /// </summary>
    [InlineHelp]
    public Boolean AvoidanceCanReduceSpeed = false;

    /// <summary>
    /// Draws some shapes and debug ui that shows avoidance data
    /// </summary>
    [InlineHelp]
    public Boolean ShowDebugAvoidance = false;

    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMeshAgentConfig Settings => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject AssetObject => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMeshAgentConfig AssetObjectT => this;
  
    /// <summary>
    /// <para> @Obsolete: Use the Setting property instead. </para>
    /// </summary>
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMeshAgentConfig GetUnityAsset() { return this; }

    /// <summary>
    /// Creates a new instance of the <see cref="NavMeshAgentConfig"/> asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMeshAgentConfig Create() {
      // This forwards to the generic factory. The overload below also runs the initializer before
      // Loaded.
      return AssetObject.Create<NavMeshAgentConfig>();
    }
  
    /// <summary>
    /// Creates a new instance of the <see cref="NavMeshAgentConfig"/> asset and runs the initializer before <see cref="NavMeshAgentConfig.Loaded"/> is invoked on the asset.
    /// </summary>
    /// <returns>The asset.</returns>
    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMeshAgentConfig Create(Action<NavMeshAgentConfig> initializer) {
      // The initializer runs before Loaded, so clamps and derived squares reflect the values it
      // sets.
      return AssetObject.Create(initializer);
    }

    /// <inheritdoc cref="AssetObject.Loaded"/>
    public override void Loaded(IResourceManager assets, Native.Allocator allocator) {
      // The clamped value is kept local, so the serialized StoppingDistance stays as authored
      // while the cached square never falls below Navigation.Constants.MinStoppingDistance.
      var stoppingDistance = StoppingDistance;
      if (stoppingDistance < Navigation.Constants.MinStoppingDistance) {
        stoppingDistance = Navigation.Constants.MinStoppingDistance;
      }
      // FP is 16.16 fixed point, so the product of two raw values carries 32 fraction bits; adding
      // half of 2^16 before the shift rounds to nearest. For example, 0.5 has raw 32768, and
      // (32768*32768 + 32768) >> 16 gives 16384, which is raw 0.25.
      StoppingDistanceSqrRaw = (stoppingDistance.RawValue * stoppingDistance.RawValue + (1 << 15)) >> 16;

      // This uses the same rounded 16.16 squaring as the stopping distance, but without a lower
      // clamp, so a zero braking distance yields zero.
      AutoBrakingDistanceSqrRaw = (AutoBrakingDistance.RawValue * AutoBrakingDistance.RawValue + (1 << 15)) >> 16;

      // Fewer than three cached waypoints is raised to three here, so a runtime-created asset that
      // never ran OnValidate still gets the floor.
      if (CachedWaypointCount < 3) {
        CachedWaypointCount = 3;
      }

      // The upper clamp is applied only at load time; OnValidate does not cap the value, so the
      // inspector can show a larger count than the one used at runtime.
      if (CachedWaypointCount > Navigation.Constants.MaxWaypoints) {
        CachedWaypointCount = Navigation.Constants.MaxWaypoints;
      }
    }

    /// <summary>
    /// This is the Unity editor hook. Unlike Loaded, it writes the clamped value back into the
    /// serialized fields and applies no upper waypoint limit.
    /// </summary>
    private void OnValidate() {
      if (StoppingDistance < Navigation.Constants.MinStoppingDistance) {
        StoppingDistance = Navigation.Constants.MinStoppingDistance;
      }

      if (CachedWaypointCount < 3) {
        CachedWaypointCount = 3;
      }
    }

    /// <summary>
    /// These caches are valid only after Loaded has run, and they are not serialized through the
    /// inspector.
    /// </summary>
    internal Int64 StoppingDistanceSqrRaw;
    internal Int64 AutoBrakingDistanceSqrRaw;
  }
}
