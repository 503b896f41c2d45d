/*
 * Moves a 2D kinematic character in two stages. First, ComputeRawMovement inspects the nearby
 * colliders and classifies the motion as free fall, walking, slope fall or standing still. It also
 * finds the ground and builds a push-out correction. ComputeRawSteer then turns that result into
 * the stored Velocity. Move chains the two stages and writes the result into the entity's
 * Transform2D. AddBroadPhaseQuery stores a query reference in BroadPhaseQuery; when the physics
 * step has produced its hits, ComputeRawMovement reads them instead of running its own overlap.
 * Jump sets Jumped, which shields the vertical velocity during the next steer only, so it must be
 * called before Move in the same tick.
 */
namespace Quantum {
  using System;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Physics2D;
  using Math = System.Math;
  using Hit = Quantum.Physics2D.Hit;
  using Debug = UnityEngine.Debug;
  using static Photon.Deterministic.FPMath;

  public unsafe partial struct CharacterController2D
  {
    /// <summary>
    /// Updates Velocity from the movement classification without touching the transform. For
    /// example, in FreeFall with GravityStrength 20 and dt 1/60, Velocity.Y drops by 1/3 each call.
    /// </summary>
    private void ComputeRawSteer(FrameThreadSafe f, ref CharacterController2DMovement movementPack, FP dt) {
      // Stores the ground state found this tick, so a later Jump call can check it.
      this.Grounded = movementPack.Grounded;

      var config = f.FindAsset<CharacterController2DConfig>(Config.Id);

      // Default vertical limits of ±100. SlopeFall and None lower the negative limit, and
      // Horizontal skips clamping entirely.
      var posLimit = FP._100;
      var negLimit = -posLimit;

      switch (movementPack.Type) {
        case CharacterMovementType.FreeFall:
          this.Velocity.Y -= config.GravityStrength * dt;
          
          if (config.AirControl && movementPack.Tangent != FPVector2.Zero) {
            this.Velocity.X += movementPack.Tangent.X * config.Acceleration * dt;
          } else {
            // Without air control or input, X decays toward zero by the fraction dt * Braking each
            // tick.
            this.Velocity.X = FPMath.Lerp(this.Velocity.X, FP._0, dt * config.Braking);
          }
          break;
        
        case CharacterMovementType.Horizontal:
          // Accelerates along the surface tangent. The lerp below then pulls velocity toward its
          // projection on that tangent, which bleeds off motion into or away from the surface. For
          // example, Velocity (3,4) with tangent (1,0) gives walkDir 3 and desiredVel (3,0).
          this.Velocity += movementPack.Tangent * config.Acceleration * dt;
        
          // Braking (towards rect)
          var walkDir = FPVector2.Dot(this.Velocity, movementPack.Tangent);

          var desiredVel = walkDir * movementPack.Tangent;
          var lerpFactor = config.Braking * dt;
          this.Velocity.X = FPMath.Lerp(this.Velocity.X, desiredVel.X, lerpFactor);
          // Y is left untouched after a jump, so the impulse is not damped back onto the ground
          // line.
          if (!this.Jumped)
          {
            this.Velocity.Y = FPMath.Lerp(this.Velocity.Y, desiredVel.Y, lerpFactor);
          }
          // Speed limit
          var dirMag = Abs(walkDir);
          // Removes only the excess along the tangent. For example, walkDir -7 with MaxSpeed 5
          // adds 2 * Tangent, so the tangent component becomes -5.
          if (dirMag > MaxSpeed) {
            this.Velocity -= Sign(walkDir) * movementPack.Tangent * (dirMag - MaxSpeed);
          }

          break;

        case CharacterMovementType.SlopeFall:
          // Slides along the downhill slope direction. Capping negative Y at MaxSlopeSpeed limits
          // how fast the character falls down a steep surface.
          this.Velocity += movementPack.SlopeTangent * config.Acceleration * dt;
          negLimit = -config.MaxSlopeSpeed;
          break;

        case CharacterMovementType.None:

          // Zero components are skipped, and small ones snap to zero once under 0.1, so velocity
          // settles instead of shrinking forever.
          var slowDown = dt * config.Braking;

          if (Velocity.X.RawValue != 0) {
            Velocity.X = FPMath.Lerp(Velocity.X, FP._0, slowDown);
            if (Abs(Velocity.X) < FP.EN1) {
              Velocity.X.RawValue = 0;
            }
          }

          if (Velocity.Y.RawValue != 0 && !this.Jumped) {
            Velocity.Y = FPMath.Lerp(Velocity.Y, FP._0, slowDown);
            if (Abs(Velocity.Y) < FP.EN1) {
              Velocity.Y.RawValue = 0;
            }
          }
          // While standing, Y is clamped to at least zero, so no downward velocity remains.
          negLimit = FP._0;
          break;
      }

      // Horizontal already enforced MaxSpeed along the tangent. Clamping X here as well would
      // wrongly cut diagonal slope speed.
      if (movementPack.Type != CharacterMovementType.Horizontal) {
        this.Velocity.Y = FPMath.Clamp(this.Velocity.Y, negLimit, posLimit);
        this.Velocity.X = FPMath.Clamp(this.Velocity.X, -MaxSpeed, MaxSpeed);
      }
      
      // Cleared every steer, so a jump protects Y for exactly one update.
      this.Jumped = false;
    }
    
    /// <summary>
    ///   Reset the character controller to its initial state.
    ///   Grounded flag, internal velocity and configuration are reset.
    /// </summary>
    /// <remarks>
    ///   A <see cref="CharacterController2DConfig"/> can be passed to replace the current one.
    ///   The <c>MaxSpeed</c> is set accordingly.
    /// </remarks>
    /// <param name="frame"></param>
    /// <param name="config">An optional new configuration.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Init(FrameBase frame, CharacterController2DConfig config = default) {
      Init((FrameThreadSafe)frame, config);
    }
    
    /// <inheritdoc cref="Init(FrameBase, CharacterController2DConfig)"/>
    public void Init(FrameThreadSafe frame, CharacterController2DConfig config = default) {
      // Clears ground state and velocity. Jumped and BroadPhaseQuery are not reset here.
      this.Grounded = default;
      this.Velocity = default;
      this.SetConfig(frame, config);
    }

    /// <summary>
    /// Apply a new configuration to the character controller.
    /// </summary>
    /// <remarks>
    ///   The <c>MaxSpeed</c> is set accordingly.
    /// </remarks>
    /// <param name="frame"></param>
    /// <param name="config"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetConfig(FrameBase frame, CharacterController2DConfig config = default) {
      SetConfig((FrameThreadSafe)frame, config);
    }

    /// <inheritdoc cref="SetConfig(FrameBase, CharacterController2DConfig)"/>
    public void SetConfig(FrameThreadSafe frame, CharacterController2DConfig config = default) {
      // A null config falls back to the default controller config from the physics settings.
      // MaxSpeed is copied, so a change made to it at runtime lasts until the next SetConfig.
      if (AssetObjectUtils.IsNull(config)) {
        config = frame.FindAsset<CharacterController2DConfig>(frame.Context.PhysicsConfig.DefaultCharacterController2D.Id);
      }
      this._config = config;
      this.MaxSpeed = config.MaxSpeed;
    }


    /// <summary>
    /// Apply an impulse on the y axis to simulate a Jump. 
    /// </summary>
    /// <param name="frame"></param>
    /// <param name="ignoreGrounded">By default, the <see cref="CharacterController2D.Grounded"/> flag will be checked according to config.GroundedCheck;
    /// set this to true to ignore that check and force the jump, if desired.</param>
    /// <param name="impulse">A jump impulse to apply. If null, the configuration.BaseJumpImpulse will be used.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Jump(FrameBase frame, bool ignoreGrounded = false, FP? impulse = null) {
      Jump((FrameThreadSafe)frame, ignoreGrounded, impulse);
    }
    
    /// <inheritdoc cref="Jump"/>
    public void Jump(FrameThreadSafe frame, bool ignoreGrounded = false, FP? impulse = null) {
      // Grounded reflects the last Move. The impulse replaces Y rather than adding to it, and
      // Jumped keeps the next steer from damping it.
      if (this.Grounded || ignoreGrounded) { 
        this.Velocity.Y = impulse ?? frame.FindAsset<CharacterController2DConfig>(this.Config.Id).BaseJumpImpulse;
        this.Jumped = true;
      }
    }

    
    /// <summary>
    /// Add an overlap query to the BroadPhase step of the Physics engine.
    /// This query will encapsulate most of the interactable shapes that this KCC should care about.
    /// </summary>
    /// <param name="frame"></param>
    /// <param name="entity"></param>
    /// <param name="layerMask"></param>
    /// <returns></returns>
    public PhysicsQueryRef AddBroadPhaseQuery(FrameBase frame, EntityRef entity, int? layerMask = null) {

      // Requires a Transform2D, because the query centre comes from it.
      Assert.Check(frame.Has<Transform2D>(entity));

      var config = frame.FindAsset<CharacterController2DConfig>(this.Config.Id);

      var position = FP._0;
      var height = FP._0;

      var verticalTransform = (Transform2DVertical*) null;
      if (frame.TryGetPointer(entity, out verticalTransform)) {
        position = verticalTransform->Position;
        height = verticalTransform->Height;
      }

      // Uses the same circle (Radius + Extent at the Offset position) as the fallback overlap in
      // ComputeRawMovement. The returned reference is kept, so Move can read the hits after the
      // physics broadphase runs. Without a Transform2DVertical, the vertical position and height
      // stay zero.
      return this.BroadPhaseQuery = frame.Physics2D.AddOverlapShapeQuery(
        frame.GetPointer<Transform2D>(entity)->Position + config.Offset,
        FP._0,
        Shape2D.CreateCircle(config.Radius + config.Extent), 
        layerMask ?? (int)config.LayerMask,
        QueryOptions.HitDynamics | QueryOptions.HitKinematics | QueryOptions.HitStatics | QueryOptions.HitTriggers | QueryOptions.ComputeDetailedInfo,
        position, height);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Move(FrameBase frame, EntityRef entity, FPVector2 direction, IKCCCallbacks2D callback = null,
      int? layerMask = null, bool? useManifoldNormal = null, FP? deltaTime = null) {
      Move((FrameThreadSafe)frame, entity, direction, callback, layerMask, useManifoldNormal, deltaTime);
    }

    public void Move(FrameThreadSafe frame, EntityRef entity, FPVector2 direction, IKCCCallbacks2D callback = null,
      int? layerMask = null, bool? useManifoldNormal = null, FP? deltaTime = null) {
      
      Assert.Check(frame.Has<Transform2D>(entity));
      
      var transform = frame.GetPointer<Transform2D>(entity);
      
      // An explicit deltaTime overrides the frame's step, for example for sub-stepping.
      var dt = deltaTime ?? frame.DeltaTime;

      var position = FP._0;
      var height = FP._0;

      var verticalTransform = (Transform2DVertical*) null;
      if (frame.TryGetPointer(entity, out verticalTransform)) {
        position = verticalTransform->Position;
        height = verticalTransform->Height;
      }
      
      CharacterController2DMovement movementPack;
        
      // Pinning this struct yields the pointer that ComputeRawMovement reads Config and
      // BroadPhaseQuery through.
      fixed (CharacterController2D* kccPtr = &this) {
        movementPack = ComputeRawMovement(frame, entity, transform, kccPtr, direction, callback, layerMask,
            useManifoldNormal,
            position,
            height);
      }

      ComputeRawSteer(frame, ref movementPack, dt);
      
      // Converts velocity into this tick's displacement before the overlap correction is added.
      var finalVelocity = this.Velocity * dt;
      
      // Depths up to 0.001 are ignored. Beyond MaxPenetration, the whole correction is applied at
      // once; otherwise, only the PenetrationCorrection fraction is applied, so the character
      // eases out over several ticks.
      if (movementPack.Penetration > FP.EN3) { // Is Previous step overlaping with something?
        var config = frame.FindAsset<CharacterController2DConfig>(this.Config.Id);

        if (movementPack.Penetration > config.MaxPenetration) {
          finalVelocity += movementPack.Correction; // Precise fix: undo movement performed too deep
        } else {
          finalVelocity += movementPack.Correction * config.PenetrationCorrection;   // Slow fix: start moving out before hit
        }
      }

      transform->Position += finalVelocity;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CharacterController2DMovement ComputeRawMovement(FrameBase frame, EntityRef entity,
      Transform2D* transform, CharacterController2D* kcc, FPVector2 direction, IKCCCallbacks2D callback = null,
      int? layerMask = null, bool? useManifoldNormal = null, FP verticalPosition = default, FP verticalHeight = default) {
      return ComputeRawMovement((FrameThreadSafe)frame, entity, transform, kcc, direction,
        callback, layerMask, useManifoldNormal, verticalPosition, verticalHeight);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CharacterController2DMovement ComputeRawMovement(FrameBase frame, EntityRef entity,
      Transform2D* transform, Transform2DVertical* tVertical, CharacterController2D* kcc,
      FPVector2 direction, IKCCCallbacks2D callback = null,
      int? layerMask = null, bool? useManifoldNormal = null) {
      return ComputeRawMovement((FrameThreadSafe)frame, entity, transform, kcc, direction,
        callback, layerMask, useManifoldNormal, tVertical->Position, tVertical->Height);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CharacterController2DMovement ComputeRawMovement(FrameThreadSafe frame, EntityRef entity,
      Transform2D* transform, Transform2DVertical* tVertical, CharacterController2D* kcc,
      FPVector2 direction, IKCCCallbacks2D callback = null,
      int? layerMask = null, bool? useManifoldNormal = null) {
      return ComputeRawMovement(frame, entity, transform, kcc, direction,
        callback, layerMask, useManifoldNormal, tVertical->Position, tVertical->Height);
    }
    
    public static CharacterController2DMovement ComputeRawMovement(
      FrameThreadSafe frame, EntityRef entity, Transform2D* transform, CharacterController2D* kcc,
      FPVector2 direction, IKCCCallbacks2D callback = null,
      int? layerMask = null, bool? useManifoldNormal = null, FP verticalPosition = default, FP verticalHeight = default) {
      var config = frame.FindAsset<CharacterController2DConfig>(kcc->Config.Id);
      // Starts as free fall, with the normalized input as tangent. Contacts found below can change
      // the type.
      var movementPack = new CharacterController2DMovement() { Type = CharacterMovementType.FreeFall, Tangent = direction.Normalized };
      
      FPVector2 offsetPosition = transform->Position;
      offsetPosition.X += config.Offset.X;
      offsetPosition.Y += config.Offset.Y;
      
      var useManifoldNormalValue = useManifoldNormal ?? config.UseManifoldNormal;

      // Forward points against gravity, and slope angles are measured from it.
      var forward = new FPVector2 {
        X = -config.GravityNormalized.X,
        Y = -config.GravityNormalized.Y
      };
    
      // Prefers the results of the query registered by AddBroadPhaseQuery. If there are none, it
      // runs an immediate overlap with the same shape and options.
      var hits = frame.Physics2D.TryGetQueryHits(kcc->BroadPhaseQuery, out HitCollection queryHits)
        ? queryHits
        : frame.Physics2D.OverlapShape(offsetPosition, FP._0, Shape2D.CreateCircle(config.Radius + config.Extent), layerMask ?? (int)config.LayerMask, QueryOptions.ComputeDetailedInfo | QueryOptions.HitDynamics | QueryOptions.HitKinematics | QueryOptions.HitStatics | QueryOptions.HitTriggers, verticalPosition, verticalHeight);
    
      if (hits.Count > 0) //has anything been hit
      {
        var passAllTriggers = false;
        // Sorting by distance makes the nearest contacts come first, which the first-contact logic
        // below relies on.
        hits.Sort(offsetPosition);
  
        // n is a budget of solid contacts. Ignored collisions and triggers do not consume it.
        int n = Math.Min(config.MaxContacts, hits.Count);
        
        
        for (int i = 0; i < hits.Count && n > 0; ++i) {
          var hit = hits.HitsBuffer + i;
          if (entity.Raw == hit->Entity.Raw) {
            // Never collide with yourself
            continue;
          }
          
          var point = hit->Point;
          var normal = hit->Normal;
          var diff = offsetPosition - point;
          FP mag;
    
          var dot = FPVector2.Dot(diff, normal);
          FPVector2 finalNormal;
          // With the manifold normal, mag is the overlap depth minus Extent. Otherwise, mag is
          // Radius minus the distance from the centre to the hit point, with the normal flipped to
          // face the centre. For example, at distance 0.3 with Radius 0.5, mag is 0.2 and the body
          // overlaps. At distance 0.7, mag is -0.2, so the hit lies only in the Extent band.
          if (useManifoldNormalValue) {
            finalNormal = normal;
            mag = hit->OverlapPenetration - config.Extent;
          } else {
            finalNormal = FPVector2.Normalize(diff, out mag);
            if (dot < 0) {
              finalNormal.X = -finalNormal.X;
              finalNormal.Y = -finalNormal.Y;
            } else {
              mag = -mag;
            }
            mag += config.Radius;
          }
          
          if (hit->IsTrigger) {
            // Triggers in the Extent band only are not reported.
            if (callback != null && mag >= 0) {
              callback.OnCharacterTrigger2D((FrameBase)frame, entity, *hit);
            }
          } else if (mag < 0) // Overlap?
          {
            // A walkable surface in the Extent band marks the character grounded and ends the
            // scan, because nearer contacts were already handled.
            if (movementPack.Grounded) // If already has a grounded overlap, use only that one and stop
              break;
            if (FPVector2.Angle(forward, finalNormal) <= config.MaxSlope) {
              movementPack.Grounded = true;
              movementPack.GroundNormal = finalNormal;
              break;
            }
      
            // A non-walkable hit in the Extent band still consumes the budget.
            n--;
          } else {
            if (callback != null) {
              // Returning false ignores this collision entirely, and the budget is not consumed.
              if (!callback.OnCharacterCollision2D((FrameBase)frame, entity, *hit))
                continue;
            }
              
            n--;

            // passAllTriggers becomes true after the first solid collision, so only the nearest
            // one sets NearestNormal and Penetration.
            if (!passAllTriggers) {
              movementPack.NearestNormal = finalNormal;
              movementPack.Penetration = mag;
            }
    
            if (mag >= 0) // Hit region
            {
              // A walkable surface projects the input onto the surface. For example, direction
              // (1,0) and normal (0.6,0.8) give predot 0.6 and tangent (0.8,-0.6).
              if (FPVector2.Angle(forward, finalNormal) <= config.MaxSlope) {
                if (!passAllTriggers || !movementPack.Grounded) {
                  var predot = FPVector2.Dot(direction, finalNormal);
                  movementPack.Tangent = (direction - (finalNormal * predot)).Normalized;
                  
                  movementPack.GroundNormal = finalNormal;
                }
    
                movementPack.Grounded = true;
                movementPack.Type = (direction.X == FP._0 && direction.Y == FP._0) ? CharacterMovementType.None : CharacterMovementType.Horizontal;
              } else {
                // On too steep a surface, SlopeTangent points downhill. For example, normal
                // (0.8,0.6) gives predot 0.6 and SlopeTangent (0.6,-0.8). Near-vertical walls,
                // with predot up to 0.01, leave the type unchanged.
                if (!passAllTriggers) {
                  var predot = FPVector2.Dot(forward, finalNormal);
                  if (predot > FP._0_01) {
                    movementPack.SlopeTangent = (finalNormal * predot - forward).Normalized;
                    movementPack.Type = CharacterMovementType.SlopeFall;
                  }
                }
              }
    
              ++movementPack.Contacts;
    
              // The first contact sets the correction directly. Later contacts extend it without
              // undoing the push already accumulated.
              var current = finalNormal * mag;
              if (!passAllTriggers)
                movementPack.Correction = current;
              else {
                // A is the current correction direction and projDotInv its length. The shift gives
                // sign 0 or -1, and (x + sign) ^ sign negates x when sign is -1, so b is the
                // perpendicular to A on the side of the new normal.
                var A = FPVector2.Normalize(movementPack.Correction, out var projDotInv);
                var sign = ((finalNormal.X * A.Y) - (finalNormal.Y * A.X)).RawValue >> 63;
                  //long is required, or after compile the math will break
                var b = new FPVector2(FP.FromRaw(A.Y.RawValue + sign ^ sign), FP.FromRaw(-A.X.RawValue + sign ^ sign));
                var projDot = FPVector2.Dot(b, finalNormal);
                FP delta;
                // If b leans enough toward the new normal, slide along b until the correction's
                // depth along that normal reaches mag. Otherwise, lengthen along A by however much
                // mag exceeds the current length.
                if (projDot > FP._0_50 || projDot < -FP._0_50) {
                  var dot2 = FPVector2.Dot(movementPack.Correction, finalNormal);
                  delta = (mag - dot2) / projDot;
                } else {
                  delta = mag - projDotInv;
                  b = A;
                }
    
                if (delta > FP._0) {
                  movementPack.Correction += b * delta;
                }
              }
              // Summed over the hits counted in Contacts, then averaged after the loop.
              movementPack.AvgNormal += finalNormal;
            }
            passAllTriggers = true;
          }
        }

        if (movementPack.Contacts > 1) {
          movementPack.AvgNormal.X /= movementPack.Contacts;
          movementPack.AvgNormal.Y /= movementPack.Contacts;
        }
      }
    
      // Move reads Type, Tangent, SlopeTangent and Grounded through ComputeRawSteer, and reads
      // Penetration and Correction directly.
      return movementPack;
    }
  }
}  
