using Photon.Deterministic;
using Quantum.Core;
using System;

namespace Quantum {
  /// <summary>
  /// Implement to execute custom logic when an entity prototype is being materialized.
  /// This callback will slow down replays, do not use if order of object creation is predictable!
  /// </summary>
  public interface IEntityPrototypeMaterializedListener {
    /// <summary>
    /// Is called by QuantumGame after a prototype has been materialized as an entity,
    /// use <see cref="FrameBase.GetComponentAddresses"/> to obtain a pointer to the materialized components.
    /// The addition of new components or removal of components on the newly created entity is not allowed.
    /// Do not cache the pointer as it will be invalidated after methods like <see cref="FrameBase.AddComponent{T}(EntityRef)"/>.
    /// </summary>
    /// <param name="f">Current simulation frame.</param>
    /// <param name="entity">The entity instance.</param>
    /// <param name="prototypeRef">The prototype from which the entity was constructed.</param>
    void OnEntityPrototypeMaterialized(FrameBase f, EntityRef entity, EntityPrototypeRef prototypeRef);
  }

  /// <summary>
  /// Implement to receive callbacks from the CharacterController2D.
  /// </summary>
  public interface IKCCCallbacks2D{
    /// <summary>
    /// Called from the CharacterController2D when a static or dynamic collider is hit.
    /// </summary>
    /// <param name="frame"></param>
    /// <param name="character"></param>
    /// <param name="hit"></param>
    bool OnCharacterCollision2D(FrameBase frame, EntityRef character, Quantum.Physics2D.Hit hit);
    /// <summary>
    /// Called from the CharacterController2D when a static or dynamic trigger is hit.
    /// </summary>
    /// <param name="frame"></param>
    /// <param name="character"></param>
    /// <param name="hit"></param>
    void OnCharacterTrigger2D(FrameBase frame, EntityRef character, Quantum.Physics2D.Hit hit);
  }

  /// <summary>
  /// Implement to receive callbacks from the CharacterController3D.
  /// </summary>
  public interface IKCCCallbacks3D{
    /// <summary>
    /// Called from the CharacterController3D when a static or dynamic collider is hit.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="character"></param>
    /// <param name="hit"></param>
    Boolean OnCharacterCollision3D(FrameBase f, EntityRef character, Physics3D.Hit3D hit);
    /// <summary>
    /// Called from the CharacterController3D when a static or dynamic trigger is hit.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="character"></param>
    /// <param name="hit"></param>
    void OnCharacterTrigger3D(FrameBase f, EntityRef character, Physics3D.Hit3D hit);
  }

  /// <summary>
  /// Callback dispatcher.
  /// </summary>
  public interface ICallbackDispatcher {
    /// <summary>
    /// Is called by QuantumGame when a callback should be published
    /// </summary>
    /// <param name="e"></param>
    /// <returns>False if the callback was not published successfully according to dispatcher</returns>
    Boolean Publish(CallbackBase e);
  }

  /// <summary>
  /// Special callback for <see cref="NavMeshAgent"/>  used by the navigation engine to provided control callbacks.
  /// </summary>
  public interface INavigationCallbacks {
    /// <summary>
    /// Reports the reaching of a waypoint and if it is the end of the path.. This method is called from the FixedUpdate&lt;3D|2D&gt; method.
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="waypoint"></param>
    /// <param name="waypointFlags"></param>
    /// <param name="resetAgent"></param>
    void OnWaypointReached(EntityRef entity, FPVector3 waypoint, Navigation.WaypointFlag waypointFlags, ref Boolean resetAgent);
    /// <summary>
    /// Reports a failing search for a path to the desired location. This method is called from the FixedUpdate&lt;3D|2D&gt; method.
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="resetAgent"></param>
    void OnSearchFailed(EntityRef entity, ref Boolean resetAgent);
    /// <summary>
    /// NavMesh wants to move the agent by given desired direction. This method is called from the FixedUpdate&lt;3D|2D&gt; method.
    /// Request this to be executed before the CharacterController move. <sample>filter.Navigation->MoveAgent(filter.Entity, filter.NavMeshAgent->DesiredDirection);</sample>
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="desiredDirection"></param>
    void OnMoveAgent(EntityRef entity, FPVector2 desiredDirection);
  }
}

namespace Quantum.Core {
  /// <summary>
  /// Special callback implemented in the physics engine to get notified about collisions.
  /// </summary>
  public interface ICollisionCallbacks2D {
    /// <summary>
    /// Called on track and solve for every contact of two collisions with collision flags set to query collision events. They are persistent.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnCollision2D(FrameBase f, CollisionInfo2D info);

    /// <summary>
    /// Call on broadphase phase just before checking the tree for a particular layer and label combination.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnCollisionEnter2D(FrameBase f, CollisionInfo2D info);
    /// <summary>
    /// Called when two collisions do no longer collide as reported by the broad phase
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnCollisionExit2D(FrameBase f, ExitInfo2D info);
    /// <summary>
    /// Called on track and solve for every trigger contact of two collisions with collision flags set to query collision events. They are persistent.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnTrigger2D(FrameBase f, TriggerInfo2D info);
    /// <summary>
    /// Called on broadphase phase just before checking the tree for a particular layer and label combination.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnTriggerEnter2D(FrameBase f, TriggerInfo2D info);
    /// <summary>
    /// Called when two collisions do no longer collide as reported by the broad phase.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnTriggerExit2D(FrameBase f, ExitInfo2D info);
  }

  /// <summary>
  /// Special callback implemented in the physics engine to get notified about collisions.
  /// </summary>
  public interface ICollisionCallbacks3D {
    /// <summary>
    /// Called on track and solve for every contact of two collisions with collision flags set to query collision events. They are persistent.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnCollision3D(FrameBase f, CollisionInfo3D info);
    /// <summary>
    /// Call on broadphase phase just before checking the tree for a particular layer and label combination.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnCollisionEnter3D(FrameBase f, CollisionInfo3D info);
    /// <summary>
    /// Called when two collisions do no longer collide as reported by the broad phase
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnCollisionExit3D(FrameBase f, ExitInfo3D info);
    /// <summary>
    /// Called on track and solve for every trigger contact of two collisions with collision flags set to query collision events. They are persistent.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnTrigger3D(FrameBase f, TriggerInfo3D info);
    /// <summary>
    /// Called on broadphase phase just before checking the tree for a particular layer and label combination.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnTriggerEnter3D(FrameBase f, TriggerInfo3D info);
    /// <summary>
    /// Called when two collisions do no longer collide as reported by the broad phase.
    /// </summary>
    /// <param name="f"></param>
    /// <param name="info"></param>
    void OnTriggerExit3D(FrameBase f, ExitInfo3D info);
  }
}
