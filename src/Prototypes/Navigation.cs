/*
 * Builds navigation components from prototype data: a pathfinder with an optional initial target,
 * a steering agent with optional speed overrides, an avoidance agent and an avoidance obstacle.
 * Each AddToEntity creates the component, fills it and sets it on the entity, and returns true
 * only for SetResult.ComponentAdded. The pathfinder's initial target needs a navmesh. That navmesh
 * is resolved first through the asset reference and otherwise by name from the frame's map.
 */
using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(NavMeshPathfinder))]
  public class NavMeshPathfinderPrototype : ComponentPrototype<NavMeshPathfinder> {
    public AssetRef<NavMeshAgentConfig> AgentConfig;

    [UnityEngine.Space]
    public NullableFPVector3 InitialTarget;
    public AssetRef<NavMesh> InitialTargetNavMesh;

    /// <summary>
    /// The name is editable only while the navmesh reference id equals 0; otherwise the inspector
    /// shows it read-only.
    /// </summary>
    [DrawIf(nameof(InitialTargetNavMesh)+".Id.Value", 0, CompareOperator.Equal, DrawIfMode.ReadOnly)]
    public string InitialTargetNavMeshName;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Create receives the entity and the agent config, so the pathfinder already exists before
      // Materialize may set a target on it.
      NavMeshPathfinder component = NavMeshPathfinder.Create(f, entity, f.FindAsset<NavMeshAgentConfig>(AgentConfig));
      Materialize(f, entity, ref component);

      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }

    public void Materialize(FrameBase frame, EntityRef entity, ref NavMeshPathfinder result) {
      // Without an initial target nothing is resolved, and the component keeps what Create
      // produced.
      if (InitialTarget.HasValue) {
        NavMesh mesh = null;

        // A valid asset reference takes precedence. The name is consulted only when the reference
        // id is not valid and the name is non-empty.
        if (InitialTargetNavMesh.Id.IsValid) {
          mesh = frame.FindAsset<NavMesh>(InitialTargetNavMesh);

          // A missing mesh is logged rather than thrown; mesh stays null, so the check below skips
          // the target.
          if (AssetObjectUtils.IsNull(mesh)) {
            Log.ErrorNavigation(String.Format("NavMesh with id {0} not found", InitialTargetNavMesh));
          }
        }
        else if (!String.IsNullOrEmpty(InitialTargetNavMeshName)) {
          mesh = frame.Map.GetNavMesh(InitialTargetNavMeshName);

          if (AssetObjectUtils.IsNull(mesh)) {
            Log.ErrorNavigation("NavMesh with name " + InitialTargetNavMeshName + " not found");
          }
        }

        // If neither source yields a mesh, no target is set. With no valid reference and an empty
        // name, nothing is logged either.
        if (AssetObjectUtils.IsNotNull(mesh)) {
          result.SetTarget(frame, InitialTarget.Value, mesh);
        }
      }
    }
  }

  [Serializable]
  [Prototype(typeof(NavMeshSteeringAgent))]
  public class NavMeshSteeringAgentPrototype : ComponentPrototype<NavMeshSteeringAgent> {
    public Boolean OverrideMaxSpeed;
    public Boolean OverrideAcceleration;

    public FP MaxSpeed;
    public FP Acceleration;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      // Values not overridden stay unset, so OnAdded or the pathfinder config fills them.
      var component = default(NavMeshSteeringAgent);
      PostMaterialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }

    /// <summary>
    /// Copies each value only when its override flag is set, so with both flags false the component
    /// stays at its default.
    /// </summary>
    private void PostMaterialize(FrameBase frame, ref NavMeshSteeringAgent result) {
      if (OverrideMaxSpeed) {
        result.MaxSpeed = MaxSpeed;
      }

      if (OverrideAcceleration) {
        result.Acceleration = Acceleration;
      }
    }
  }

  [Serializable]
  [Prototype(typeof(NavMeshAvoidanceAgent))]
  public class NavMeshAvoidanceAgentPrototype : ComponentPrototype<NavMeshAvoidanceAgent> {
    /// <summary>
    /// The avoidance agent carries no prototype data, so a default component is set directly.
    /// </summary>
    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var result = f.Set(entity, default(NavMeshAvoidanceAgent));
      return result == SetResult.ComponentAdded;
    }
  }

  [Serializable]
  [Prototype(typeof(NavMeshAvoidanceObstacle))]
  public class NavMeshAvoidanceObstaclePrototype : ComponentPrototype<NavMeshAvoidanceObstacle> {
    public FP Radius = FP._0_25;
    public Boolean IsActive = true;

    [Layer]
    public Byte AvoidanceLayer;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      NavMeshAvoidanceObstacle component = new NavMeshAvoidanceObstacle();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }

    /// <summary>
    /// Copies the three inspector values straight into the component without any asset lookup.
    /// </summary>
    public void Materialize(FrameBase frame, ref NavMeshAvoidanceObstacle result) {
      result.Radius = Radius;
      result.IsActive = IsActive;
      result.AvoidanceLayer = AvoidanceLayer;
    }
  }
}
