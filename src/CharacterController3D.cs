/*
 * A kinematic character controller component that moves an entity with deterministic fixed-point
 * math and a 56-byte explicit memory layout. Move is the main path: ComputeRawMovement overlaps a
 * sphere around the offset position and sorts the contacts into a movement type, tangent, ground
 * normal and push-out correction. ComputeRawSteer then updates Velocity for that type, and Move
 * adds velocity times delta time plus the correction to the position. Jump, Move and
 * AddBroadPhaseQuery read the config through the reference stored by SetConfig. Jumped, set by
 * Jump, lasts until the next steer, which clears it. Each FrameBase overload casts to
 * FrameThreadSafe and forwards.
 */
namespace Quantum {
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Collections;
  using Quantum.Physics3D;
  using Quantum.Inspector;
  using Quantum.Profiling;
  using Quantum;
  using Quaternion = Photon.Deterministic.FPQuaternion;
  using Vector2 = Photon.Deterministic.FPVector2;
  using Vector3 = Photon.Deterministic.FPVector3;
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Byte = System.Byte;
  using Int16 = System.Int16;
  using Int32 = System.Int32;
  using Int64 = System.Int64;

  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct CharacterController3D : Quantum.IComponent {
    /// <summary>
    /// Matches the layout: Velocity starts at offset 32 and holds three 8-byte FP values, ending at
    /// 56.
    /// </summary>
    public const Int32 SIZE = 56;
    /// <summary>
    /// The flags are bytes, read and written through Grounded and Jumped, which store true as 1 and
    /// false as 0.
    /// </summary>
    [FieldOffset(0)]
    private Byte _grounded;
    [FieldOffset(1)]
    private Byte _jumped;
    [FieldOffset(2)]
    private Int16 _padding1;
    [FieldOffset(4)]
    private Int32 _padding2;
    [FieldOffset(8)]
    [Quantum.Core.FieldOverlap(8)]
    private Int64 _padding3;
    /// <summary>
    /// Shares offset 8 with _padding3; both are marked as overlapping 8 bytes.
    /// </summary>
    [FieldOffset(8)]
    [Quantum.Core.FieldOverlap(8)]
    public PhysicsQueryRef BroadPhaseQuery;
    [FieldOffset(16)]
    private AssetRef<CharacterController3DConfig> _config;
    /// <summary>
    /// Per-entity cap on horizontal speed, copied from the config on every SetConfig call.
    /// </summary>
    [FieldOffset(24)]
    public FP MaxSpeed;
    [FieldOffset(32)]
    public Vector3 Velocity;
    public AssetRef<CharacterController3DConfig> Config {
      get {
        return _config;
      }
    }
    public Boolean Grounded {
      get {
        // Any stored value other than 1 reads as false.
        return _grounded == 1;
      }
      set {
        _grounded = value ?(byte)1:(byte)0;
      }
    }
    public Boolean Jumped {
      get {
        return _jumped == 1;
      }
      set {
        _jumped = value ?(byte)1:(byte)0;
      }
    }
    [Obsolete("Use BroadPhaseQuery instead.")]
    public Int32 BroadPhaseQueryIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => BroadPhaseQuery.Index;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Init(Quantum.Core.FrameBase frame, CharacterController3DConfig config = null) {
      Init((FrameThreadSafe)frame, config);
    }
    public void Init(FrameThreadSafe frame, CharacterController3DConfig config = null) {
      // Jumped is left as it was; MaxSpeed comes from the config set below.
      Grounded = default;
      Velocity = default;
      SetConfig(frame, config);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetConfig(Quantum.Core.FrameBase frame, CharacterController3DConfig config = null) {
      SetConfig((FrameThreadSafe)frame, config);
    }
    public void SetConfig(FrameThreadSafe frame, CharacterController3DConfig config = null) {
      // A null config falls back to the default controller asset named by the physics config. Any
      // custom MaxSpeed is overwritten.
      if (AssetObjectUtils.IsNull(config)) {
        config = frame.FindAsset<CharacterController3DConfig>(frame.Context.PhysicsConfig.DefaultCharacterController3D.Id);
      }
      _config = config;
      MaxSpeed = config.MaxSpeed;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Jump(Quantum.Core.FrameBase frame, Boolean ignoreGrounded = false, FP? impulse = null) {
      Jump((FrameThreadSafe)frame, ignoreGrounded, impulse);
    }
    public void Jump(FrameThreadSafe frame, Boolean ignoreGrounded = false, FP? impulse = null) {
      // Replaces the vertical velocity instead of adding to it. Without an impulse it uses the
      // config's BaseJumpImpulse. Jumped stops the next steer from braking Y, so the impulse
      // survives a grounded frame.
      if (Grounded || ignoreGrounded) {
        Velocity.Y.RawValue = (impulse ?? frame.FindAsset<CharacterController3DConfig>(Config.Id).BaseJumpImpulse).RawValue;
        Jumped = true;
      }
    }
    public PhysicsQueryRef AddBroadPhaseQuery(Quantum.Core.FrameBase frame, EntityRef entity, Int32? layerMask = null) {
      Assert.Check(frame.Has<Transform3D>(entity));
      var config = frame.FindAsset<CharacterController3DConfig>(Config.Id);
      // Uses the same sphere, radius plus extent at position plus offset, as the fallback overlap
      // in ComputeRawMovement. The stored ref lets that method read this query's hits. The
      // position is the one held when the query is added.
      BroadPhaseQuery = frame.Physics3D.AddOverlapShapeQuery(frame.GetPointer<Transform3D>(entity)->Position + config.Offset, FPQuaternion.Identity, Shape3D.CreateSphere(config.Radius + config.Extent), layerMask ?? config.LayerMask, QueryOptions.ComputeDetailedInfo | QueryOptions.HitAll);
      return BroadPhaseQuery;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Move(Quantum.Core.FrameBase frame, EntityRef entity, Vector3 direction, IKCCCallbacks3D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null, FP? deltaTime = null) {
      Move((FrameThreadSafe)frame, entity, direction, callback, layerMask, useManifoldNormal, deltaTime);
    }
    public void Move(FrameThreadSafe frame, EntityRef entity, Vector3 direction, IKCCCallbacks3D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null, FP? deltaTime = null) {
      Assert.Check(frame.Has<Transform3D>(entity));
      var transform = frame.GetPointer<Transform3D>(entity);
      // An explicit deltaTime overrides the frame step.
      FP delta_time = deltaTime ?? frame.DeltaTime;
      CharacterController3DMovement movementPack;
      // Pins this struct so it can be passed as a pointer to the static ComputeRawMovement, which
      // only reads from it.
      fixed (CharacterController3D* kcc = &this) {
        movementPack = ComputeRawMovement(frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal);
      }
      ComputeRawSteer(frame, ref movementPack, delta_time);
      var toMove = Velocity * delta_time;
      // Corrections of 0.001 or less are ignored. Above MaxPenetration the full push-out is
      // applied; otherwise it is scaled by PenetrationCorrection, e.g. penetration 0.05 with
      // factor 0.25 applies a quarter.
      if (movementPack.Penetration > FP.EN3) {
        var conf = frame.FindAsset<CharacterController3DConfig>(Config.Id);
        if (movementPack.Penetration > conf.MaxPenetration) {
          toMove += movementPack.Correction;
        } else {
          toMove += movementPack.Correction * conf.PenetrationCorrection;
        }
      }
      transform->Position += toMove;
    }
    private void ComputeRawSteer(FrameThreadSafe f, ref CharacterController3DMovement movementPack, FP dt) {
      // Grounded is overwritten from the contact result on every step.
      Grounded = movementPack.Grounded;
      var conf = f.FindAsset<CharacterController3DConfig>(Config.Id);
      // Default vertical clamp is ±100; SlopeFall and None raise the lower bound.
      FP yFallingSpeedMin = -(100);
      FP yFallingSpeedMax = 100;
      switch (movementPack.Type) {
      case CharacterMovementType.FreeFall: {
          Velocity.Y -= conf.GravityStrength * dt;
          // Gravity always applies in free fall. Without air control or input, X and Z decay
          // toward zero with t = dt*Braking, e.g. dt 1/60 and Braking 10 give t≈0.167, so X = 6
          // becomes 5.
          if (!conf.AirControl || movementPack.Tangent == default) {
            Velocity.X = FPMath.Lerp(Velocity.X, 0, dt * conf.Braking);
            Velocity.Z = FPMath.Lerp(Velocity.Z, 0, dt * conf.Braking);
          } else {
            Velocity += movementPack.Tangent * conf.Acceleration * dt;
          }
          break;
        }
      case CharacterMovementType.Horizontal: {
          // Accelerates along the tangent, then brakes the part of the velocity off the tangent by
          // lerping toward its projection onto the tangent.
          Velocity += movementPack.Tangent * conf.Acceleration * dt;
          var velocityAlong = Vector3.Dot(Velocity, movementPack.Tangent);
          var idealVelocity = velocityAlong * movementPack.Tangent;
          var braking = conf.Braking * dt;
          Velocity.X = FPMath.Lerp(Velocity.X, idealVelocity.X, braking);
          Velocity.Z = FPMath.Lerp(Velocity.Z, idealVelocity.Z, braking);
          // While Jumped is set, Y is left alone so a jump impulse given on the ground is not
          // braked away.
          if (Jumped == false) {
            Velocity.Y = FPMath.Lerp(Velocity.Y, idealVelocity.Y, braking);
          }
          // Removes only the excess along the tangent, e.g. velocityAlong 7 with MaxSpeed 5
          // subtracts 2 times the tangent.
          var v_abs = FPMath.Abs(velocityAlong);
          if (v_abs > MaxSpeed) {
            Velocity -= FPMath.Sign(velocityAlong) * movementPack.Tangent * (v_abs - MaxSpeed);
          }
          break;
        }
      case CharacterMovementType.SlopeFall: {
          // No gravity is added here. Downward speed is bounded by MaxSlopeSpeed in the clamp
          // below.
          Velocity += movementPack.SlopeTangent * conf.Acceleration * dt;
          yFallingSpeedMin = -conf.MaxSlopeSpeed;
          break;
        }
      case CharacterMovementType.None: {
          // Each axis brakes toward zero and snaps to zero below 0.1, so the character comes to a
          // full stop.
          var braking = dt * conf.Braking;
          if (Velocity.X != 0) {
            Velocity.X = FPMath.Lerp(Velocity.X, 0, braking);
            if (FPMath.Abs(Velocity.X) < FP.EN1) {
              Velocity.X = 0;
            }
          }

          if (Velocity.Z != 0) {
            Velocity.Z = FPMath.Lerp(Velocity.Z, 0, braking);
            if (FPMath.Abs(Velocity.Z) < FP.EN1) {
              Velocity.Z = 0;
            }
          }

          if (Velocity.Y != 0 && Jumped == false) {
            Velocity.Y = FPMath.Lerp(Velocity.Y, 0, braking);

            if (FPMath.Abs(Velocity.Y) < FP.EN1) {
              Velocity.Y = 0;
            }
          }
          // A lower bound of 0 allows no downward velocity while standing.
          yFallingSpeedMin = 0;
          break;
        }
      }
      // Horizontal already capped speed along the tangent. Other types cap XZ magnitude, e.g.
      // (6,8) with MaxSpeed 5 becomes (3,4), and clamp Y.
      if (movementPack.Type != CharacterMovementType.Horizontal) {
        var vraw = Velocity.XZ;
        // crop horizontal velocity if needed
        if (vraw.SqrMagnitude > MaxSpeed * MaxSpeed) {
          vraw = vraw.Normalized * MaxSpeed;
        }
        Velocity.X = vraw.X;
        Velocity.Y = FPMath.Clamp(Velocity.Y, yFallingSpeedMin, yFallingSpeedMax);
        Velocity.Z = vraw.Y;
      }
      // Clearing Jumped here means it protects vertical velocity for one steer only.
      Jumped = false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CharacterController3DMovement ComputeRawMovement(Quantum.Core.FrameBase frame, EntityRef entity, Transform3D* transform, CharacterController3D* kcc, Vector3 direction, IKCCCallbacks3D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null) {
      return ComputeRawMovement((FrameThreadSafe)frame, entity, transform, kcc, direction, callback, layerMask, useManifoldNormal);
    }
    public static CharacterController3DMovement ComputeRawMovement(FrameThreadSafe frame, EntityRef entity, Transform3D* transform, CharacterController3D* kcc, Vector3 direction, IKCCCallbacks3D callback = null, Int32? layerMask = null, Boolean? useManifoldNormal = null) {
      var config = frame.FindAsset<CharacterController3DConfig>(kcc->Config.Id);
      // Stays FreeFall with the normalized input as tangent if there are no hits or no contact
      // qualifies.
      var result = new CharacterController3DMovement {
        Type = CharacterMovementType.FreeFall,
        Tangent = direction.Normalized
      };
      var pos_pred = transform->Position;
      pos_pred.X += config.Offset.X;
      pos_pred.Y += config.Offset.Y;
      pos_pred.Z += config.Offset.Z;
      var useNormal = useManifoldNormal ?? config.UseManifoldNormal;
      // Up direction, opposite to gravity, used for every slope-angle test.
      var gnorm = new FPVector3(-config.GravityNormalized.X, -config.GravityNormalized.Y, -config.GravityNormalized.Z);
      // get broadphase hits
      if (frame.Physics3D.TryGetQueryHits(kcc->BroadPhaseQuery, out var hits) == false) {
        // Runs when no scheduled query result exists for BroadPhaseQuery.
        hits = frame.Physics3D.OverlapShape(pos_pred, FPQuaternion.Identity, Shape3D.CreateSphere(config.Radius + config.Extent), layerMask ?? config.LayerMask, QueryOptions.ComputeDetailedInfo | QueryOptions.HitAll);
      }
      if (hits.Count > 0) {
        var checkLandedOnFloor = false;
        // sort using predicted position
        hits.Sort(pos_pred);
        // we hit something - so check all contacts
        var totalCheckCount = Math.Min(config.MaxContacts, hits.Count);  // actual number of contacts to check
        var i = 0;                                                       // contact counter
        // The check budget drops only for accepted body contacts and steep probe contacts. Skipped
        // own-entity hits, triggers and rejected collisions do not use it up.
        while (i < hits.Count && totalCheckCount > 0) {
          var hit = hits.HitsBuffer + i;
          if (entity.Raw == hit->Entity.Raw) {
            i++;
            continue;
          }

          // We have direction of motion and point to solid object. Let's get a normal to it.
          var delta_vec = pos_pred - hit->Point;
          Vector3 normal;
          FP dist;
          // dist is how far the hit lies inside the character radius; negative means it lies only
          // in the extent shell. The normal points away from the obstacle.
          if (useNormal) {
            normal = hit->Normal;
            dist = hit->OverlapPenetration - config.Extent;
          } else if (hit->IsDynamic == false && hit->GetStaticCollider(frame).ShapeType == Shape3DType.Mesh) {
            normal = Vector3.Normalize(delta_vec, out dist);
            dist = config.Radius - dist;
          } else {
            Assert.Check(hit->IsDynamic || hit->GetStaticCollider(frame).ShapeType != Shape3DType.Terrain);
            normal = Vector3.Normalize(delta_vec, out dist);
            var normal_N = hit->Normal;
            // If the center is behind the surface, the normal is flipped and the distance added,
            // e.g. radius 0.5 and depth 0.3 give dist 0.8 instead of 0.2.
            var angSin = Vector3.Dot(delta_vec, normal_N);
            if (angSin < 0) {
              normal.X = -normal.X;
              normal.Y = -normal.Y;
              normal.Z = -normal.Z;
            } else {
              dist = -dist;
            }

            dist += config.Radius;
          }

          // Triggers are reported only within the radius and never affect movement or the budget.
          if (hit->IsTrigger) {
            if (callback != null && dist >= 0) {
              callback.OnCharacterTrigger3D((Quantum.Core.FrameBase)frame, entity, *hit);
            }
            i++;
            continue;
          }

          if (dist < 0) {
            // contact with floor
            if (result.Grounded) {
              break;
            }
            if (Vector3.Angle(gnorm, normal) <= config.MaxSlope) {
              // check floor
              result.Grounded = true;
              result.GroundNormal = normal;
              break;
            } else {
              totalCheckCount--;
            }
          } else {
            // contact with body

            // notify callbacks here
            if (callback != null) {
              // Returning false makes the contact count as if it never existed.
              if (!callback.OnCharacterCollision3D((Quantum.Core.FrameBase)frame, entity, *hit)) {
                i++;
                continue;
              }
            }
            totalCheckCount--;

            // Only the first body contact sets NearestNormal, Penetration and the base Correction.
            if (checkLandedOnFloor == false) {
              result.NearestNormal = normal;
              result.Penetration = dist;
            }

            if (dist >= 0) {
              if (Vector3.Angle(gnorm, normal) <= config.MaxSlope) {
                if (checkLandedOnFloor == false || result.Grounded == false) {
                  // raw move
                  var dotMoveNormal = Vector3.Dot(direction, normal);
                  result.Tangent   = (direction - (normal * dotMoveNormal)).Normalized;
                  result.GroundNormal = normal;
                }

                result.Grounded = true;
                result.Type = (direction != default) ? CharacterMovementType.Horizontal : CharacterMovementType.None;
              } else {
                if (checkLandedOnFloor == false) {
                  FP dotnormalgravity = Vector3.Dot(gnorm, normal);
                  // For steep surfaces still facing up, the slope tangent points down the surface,
                  // e.g. normal (0.8,0.6,0) gives (0.6,-0.8,0).
                  if (dotnormalgravity > FP._0_01) {
                    result.SlopeTangent = Vector3.Normalize((normal * dotnormalgravity) - gnorm);
                    result.Type = CharacterMovementType.SlopeFall;
                  }
                }
              }
              result.Contacts++;
              // Push-out along the normal by the penetration depth.
              var correction = new FPVector3(normal.X * dist, normal.Y * dist, normal.Z * dist);
              if (checkLandedOnFloor == false) {
                result.Correction = correction;
              } else {
                // Later contacts extend the stacked correction. If the new normal lies mostly in a
                // direction perpendicular to it, the correction is moved along that direction
                // until its projection on the normal reaches dist. Otherwise it is lengthened by
                // dist minus its current length. Only positive displacements are applied.
                var normStack = Vector3.Normalize(result.Correction, out var normStackDist);
                var side = Vector3.Cross(normStack, normal);
                var up = Vector3.Cross(side, normStack);
                var normalOtherPlane = Vector3.Normalize(up);
                FP dirDot = Vector3.Dot(normalOtherPlane, normal);
                FP disp;
                if (dirDot > FP._0_50 || dirDot < -FP._0_50) {
                  var correctDot = Vector3.Dot(result.Correction, normal);
                  disp = (dist - correctDot) / dirDot;
                } else {
                  disp = dist - normStackDist;
                  normalOtherPlane = normStack;
                }

                if (disp > 0) {
                  result.Correction.X += normalOtherPlane.X * disp;
                  result.Correction.Y += normalOtherPlane.Y * disp;
                  result.Correction.Z += normalOtherPlane.Z * disp;
                }
              }
              // Sums the normals of body contacts inside the radius; the sum is averaged after the
              // loop when there is more than one.
              result.AvgNormal.X += normal.X;
              result.AvgNormal.Y += normal.Y;
              result.AvgNormal.Z += normal.Z;
            }

            checkLandedOnFloor = true;
          }
          i++;
        }
        if (result.Contacts > 1) {
          result.AvgNormal.X /= result.Contacts;
          result.AvgNormal.Y /= result.Contacts;
          result.AvgNormal.Z /= result.Contacts;
        }
      }
      return result;
    }
  }
}
