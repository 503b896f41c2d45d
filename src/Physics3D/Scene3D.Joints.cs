namespace Quantum.Physics3D {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Task;

  // The 3D joint constraints. Entry A is the entity that has the joint, entry B its connected
  // entity (none: the connected anchor is a world position). Anchors are local to their entities.
  //
  // Velocity: each joint computes the impulse that cancels the relative velocity it constrains
  // (distance: along the anchors' line while at a bound; spring: a soft constraint with the spring
  // and damper; hinge: the anchors' relative velocity, the relative rotation off the hinge axis,
  // the motor and the angle limits, solved one after the other within the joint).
  // Position: after integration the distance and hinge joints correct the drift of their anchors
  // (and of the hinge axes) by moving and turning the bodies, a fraction (PenetrationCorrection)
  // per position iteration.
  internal partial struct Scene3D {

    private static unsafe void GetJointBodies(ConstraintData* cst, bool useRotation, out Entry3D* entryA, out Entry3D* entryB, out FPMatrix3x3 inertiaA, out FPMatrix3x3 inertiaB) {
      entryA = (Entry3D*)cst->JointCst.EntryAAdr;
      entryB = (Entry3D*)cst->JointCst.EntryBAdr;
      inertiaA = default;
      inertiaB = default;
      if (useRotation && cst->HasDynamicBodyA) {
        inertiaA = entryA->WorldInertiaTensorInverse;
      }
      if (useRotation && cst->HasDynamicBodyB) {
        inertiaB = entryB->WorldInertiaTensorInverse;
      }
    }

    /// <summary>
    /// World anchors of the joint from the current transforms; Ra and Rb become their offsets from
    /// the centers of mass.
    /// </summary>
    private static unsafe void UpdateJointAnchors(ConstraintData* cst, out FPVector3 anchorA, out FPVector3 anchorB) {
      var jc     = &cst->JointCst;
      var entryA = (Entry3D*)jc->EntryAAdr;
      var entryB = (Entry3D*)jc->EntryBAdr;

      var transformA = entryA->Transform3D;
      anchorA = transformA->Position + transformA->Rotation * jc->LocalAnchorA;
      jc->Ra  = anchorA - GetCenterOfMass(entryA);

      if (entryB != null) {
        var transformB = entryB->Transform3D;
        anchorB = transformB->Position + transformB->Rotation * jc->LocalAnchorB;
        jc->Rb  = anchorB - GetCenterOfMass(entryB);
      } else {
        anchorB = jc->LocalAnchorB;
        jc->Rb  = default;
      }
    }

    private static unsafe void GetBodyVelocities(Entry3D* entry, out FPVector3 v, out FPVector3 w) {
      if (entry == null || entry->Body3D == null || entry->Body3D->Enabled == false) {
        v = default;
        w = default;
        return;
      }

      v = entry->Body3D->Velocity;
      w = entry->Body3D->AngularVelocity;
    }

    /// <summary>
    /// Inverse effective mass of the joint along <paramref name="dir"/> at its anchors.
    /// </summary>
    private static unsafe FP GetJointInverseMass(ConstraintData* cst, FPVector3 dir, ref FPMatrix3x3 inertiaA, ref FPMatrix3x3 inertiaB) {
      var jc = &cst->JointCst;
      var ra = FPVector3.Cross(jc->Ra, dir);
      var rb = FPVector3.Cross(jc->Rb, dir);
      return jc->MassInverseA + jc->MassInverseB +
             FPVector3.Dot(ra, MultiplyInertia(ref inertiaA, ra)) +
             FPVector3.Dot(rb, MultiplyInertia(ref inertiaB, rb));
    }

    /// <summary>
    /// Prepares the joint constraints of the step (anchors, masses and the per joint data);
    /// threads claim slices of the joints.
    /// </summary>
    private static unsafe void Task_JointVelocitySolverInit(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var joints      = scene->_jointConstraintData.GetBuffer();
      var jointsCount = scene->_jointConstraintData.Count;
      if (jointsCount == 0) {
        return;
      }

      var f           = (FrameBase)frame;
      var dt          = scene->_deltaTime;
      var useRotation = scene->CachedSettings.UseAngularVelocity;

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerJointVelocitySolverInit, jointsCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var cst = joints + i;
          if (cst->IgnoreVelocitySolver) {
            continue;
          }

          var island = ((Entry3D*)cst->JointCst.EntryAAdr)->Island;
          if (island == null && cst->JointCst.EntryBAdr != 0) {
            island = ((Entry3D*)cst->JointCst.EntryBAdr)->Island;
          }
          if (island == null || island->Ignore) {
            cst->IgnoreVelocitySolver = true;
            cst->IgnorePositionSolver = true;
            continue;
          }

          InitJoint(f, cst, dt, useRotation);
        }
      }
    }

    private static unsafe void InitJoint(FrameBase f, ConstraintData* cst, FP dt, bool useRotation) {
      var jc = &cst->JointCst;
      GetJointBodies(cst, useRotation, out var entryA, out var entryB, out var inertiaA, out var inertiaB);

      jc->MassInverseA = cst->HasDynamicBodyA ? GetInverseMass(entryA) : default;
      jc->MassInverseB = cst->HasDynamicBodyB ? GetInverseMass(entryB) : default;

      UpdateJointAnchors(cst, out var anchorA, out var anchorB);

      var joint = (Joint3D*)jc->JointAdr;
      switch (jc->Type) {
        case JointType3D.DistanceJoint: {
          var d   = &cst->DistanceJointCst;
          var dir = FPVector3.Normalize(anchorB - anchorA, out var length);
          if (length.RawValue == 0) {
            dir = FPVector3.Up;
          }

          d->Direction         = dir;
          d->ActiveMassInverse = GetJointInverseMass(cst, dir, ref inertiaA, ref inertiaB);
          d->LowerVelBounds    = length.RawValue <= joint->DistanceJoint._minDistance.RawValue ? FP._0 : -FP.UseableMax;
          d->UpperVelBounds    = length.RawValue >= joint->DistanceJoint._maxDistance.RawValue ? FP._0 : FP.UseableMax;
          if (d->LowerVelBounds != FP._0 && d->UpperVelBounds != FP._0) {
            // between the two distances the joint is slack
            cst->IgnoreVelocitySolver = true;
          }
          break;
        }

        case JointType3D.SpringJoint: {
          var s      = &cst->SpringJointCst;
          var spring = &joint->SpringJoint;
          var dir    = FPVector3.Normalize(anchorB - anchorA, out var length);
          if (length.RawValue == 0) {
            dir = FPVector3.Up;
          }

          var stiffness = FPMath.Max(spring->Spring, FP._0);
          var damping   = FPMath.Max(spring->Damper, FP._0);
          var soft      = dt * (damping + dt * stiffness);
          if (soft.RawValue <= 0) {
            cst->IgnoreVelocitySolver = true;
            break;
          }

          s->Direction              = dir;
          s->Gamma                  = FP._1 / soft;
          s->Bias                   = (length - spring->Distance) * dt * stiffness * s->Gamma;
          s->ActiveMassInverse      = GetJointInverseMass(cst, dir, ref inertiaA, ref inertiaB) + s->Gamma;
          s->AccumulatedImpulsesMag = default;
          break;
        }

        case JointType3D.HingeJoint:
          cst->HingeJointCst.Init(cst, &joint->HingeJoint, dt, useRotation, ref inertiaA, ref inertiaB);
          break;

        default:
          cst->IgnoreVelocitySolver = true;
          cst->IgnorePositionSolver = true;
          break;
      }
    }

    /// <summary>
    /// The impulses of one joint from the current velocities, stored in the constraint; the joint
    /// is solved (no impulse) when it constrains nothing right now.
    /// </summary>
    private static unsafe void ComputeJointImpulses(Scene3D* scene, ConstraintData* cst) {
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var jc          = &cst->JointCst;
      GetJointBodies(cst, useRotation, out var entryA, out var entryB, out var inertiaA, out var inertiaB);
      GetBodyVelocities(entryA, out var vA, out var wA);
      GetBodyVelocities(entryB, out var vB, out var wB);

      var linear   = default(FPVector3);
      var angularA = default(FPVector3);
      var angularB = default(FPVector3);

      switch (jc->Type) {
        case JointType3D.DistanceJoint: {
          var d    = &cst->DistanceJointCst;
          var cdot = FPVector3.Dot(d->Direction, vB + FPVector3.Cross(wB, jc->Rb) - vA - FPVector3.Cross(wA, jc->Ra));
          FP lambda = default;
          if (cdot > d->UpperVelBounds) {
            lambda = (d->UpperVelBounds - cdot) / d->ActiveMassInverse;
          } else if (cdot < d->LowerVelBounds) {
            lambda = (d->LowerVelBounds - cdot) / d->ActiveMassInverse;
          }

          if (lambda.RawValue != 0 && d->ActiveMassInverse.RawValue > 0) {
            linear   = d->Direction * lambda;
            angularB = FPVector3.Cross(jc->Rb, linear);
            angularA = -FPVector3.Cross(jc->Ra, linear);
          }
          break;
        }

        case JointType3D.SpringJoint: {
          var s    = &cst->SpringJointCst;
          var cdot = FPVector3.Dot(s->Direction, vB + FPVector3.Cross(wB, jc->Rb) - vA - FPVector3.Cross(wA, jc->Ra));
          var lambda = -(cdot + s->Bias + s->Gamma * s->AccumulatedImpulsesMag) / s->ActiveMassInverse;
          s->AccumulatedImpulsesMag += lambda;

          linear   = s->Direction * lambda;
          angularB = FPVector3.Cross(jc->Rb, linear);
          angularA = -FPVector3.Cross(jc->Ra, linear);
          break;
        }

        case JointType3D.HingeJoint:
          cst->HingeJointCst.ComputeImpulses(cst, useRotation, ref inertiaA, ref inertiaB, vA, wA, vB, wB, out linear, out angularA, out angularB);
          break;
      }

      if (useRotation == false) {
        angularA = default;
        angularB = default;
      }

      cst->WasSolved = linear == FPVector3.Zero && angularA == FPVector3.Zero && angularB == FPVector3.Zero;
      cst->ImpulsesA.Linear  = -linear;
      cst->ImpulsesA.Angular = angularA;
      cst->ImpulsesB.Linear  = linear;
      cst->ImpulsesB.Angular = angularB;
    }

    /// <summary>
    /// One velocity pass over the joints (all of them, in order), from the same velocities as the
    /// contacts of the iteration.
    /// </summary>
    private static unsafe void Task_JointVelocitySolverCompute(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = (Scene3D*)arg;
      var joints      = scene->_jointConstraintData.GetBuffer();
      var jointsCount = scene->_jointConstraintData.Count;

      for (var i = 0; i < jointsCount; ++i) {
        var cst = joints + i;
        if (cst->IgnoreVelocitySolver) {
          continue;
        }

        ComputeJointImpulses(scene, cst);
      }
    }

    // ---------------------------------------------------------------------------------------------
    // Position iterations

    /// <summary>
    /// Position corrections of the joints from the current transforms, stored in the constraints
    /// like impulses (a linear one moves a body by it times the inverse mass, an angular one turns
    /// it by it times the inverse inertia). Threads claim slices of the joints; arg is the indexer.
    /// </summary>
    private static unsafe void Task_PositionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = frame.Context.Physics3D._scene3D;
      var joints      = scene->_jointConstraintData.GetBuffer();
      var jointsCount = scene->_jointConstraintData.Count;
      if (jointsCount == 0) {
        return;
      }

      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var factor      = scene->CachedSettings.PenetrationCorrection;

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)arg, jointsCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var cst = joints + i;
          if (cst->IgnorePositionSolver) {
            continue;
          }

          ComputeJointPositionCorrection(cst, useRotation, factor);
        }
      }
    }

    private static unsafe void ComputeJointPositionCorrection(ConstraintData* cst, bool useRotation, FP factor) {
      var jc = &cst->JointCst;
      GetJointBodies(cst, useRotation, out var entryA, out var entryB, out var inertiaA, out var inertiaB);
      UpdateJointAnchors(cst, out var anchorA, out var anchorB);

      var linear   = default(FPVector3);
      var angularA = default(FPVector3);
      var angularB = default(FPVector3);

      switch (jc->Type) {
        case JointType3D.DistanceJoint: {
          var joint = (Joint3D*)jc->JointAdr;
          var dir   = FPVector3.Normalize(anchorB - anchorA, out var length);
          if (length.RawValue == 0) {
            break;
          }

          var target = FPMath.Clamp(length, joint->DistanceJoint._minDistance, joint->DistanceJoint._maxDistance);
          var error  = length - target;
          var inverseMass = GetJointInverseMass(cst, dir, ref inertiaA, ref inertiaB);
          if (error.RawValue == 0 || inverseMass.RawValue <= 0) {
            break;
          }

          linear   = dir * (-error * factor / inverseMass);
          angularB = FPVector3.Cross(jc->Rb, linear);
          angularA = -FPVector3.Cross(jc->Ra, linear);
          break;
        }

        case JointType3D.SpringJoint:
          cst->SpringJointCst.SolvePositionConstraint(cst, &cst->SpringJointCst);
          break;

        case JointType3D.HingeJoint:
          cst->HingeJointCst.ComputePositionCorrection(cst, (Joint3D*)jc->JointAdr, anchorA, anchorB, useRotation, factor, ref inertiaA, ref inertiaB, out linear, out angularA, out angularB);
          break;
      }

      if (useRotation == false) {
        angularA = default;
        angularB = default;
      }

      cst->WasSolved = linear == FPVector3.Zero && angularA == FPVector3.Zero && angularB == FPVector3.Zero;
      cst->ImpulsesA.Linear  = -linear;
      cst->ImpulsesA.Angular = angularA;
      cst->ImpulsesB.Linear  = linear;
      cst->ImpulsesB.Angular = angularB;
    }

    /// <summary>
    /// Sums the position corrections of each island's joints per body; threads claim islands, arg
    /// is the indexer.
    /// </summary>
    private static unsafe void Task_PositionSolverAggregate(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene   = frame.Context.Physics3D._scene3D;
      var indexer = (AtomicInt*)arg;
      var islands = scene->_islands.GetBuffer();

      for (;;) {
        var islandIndex = indexer->IncrementPost();
        if (islandIndex >= scene->_islands.Count) {
          break;
        }

        var island = islands + islandIndex;
        if (island->Ignore) {
          continue;
        }

        for (var cst = (ConstraintData*)island->JointConstraintHeadAdr; cst != null; cst = (ConstraintData*)cst->NextInIslandAdr) {
          if (cst->IgnorePositionSolver || cst->WasSolved) {
            continue;
          }

          AccumulateSolverImpulses(scene, (Entry3D*)cst->JointCst.EntryAAdr, (Entry3D*)cst->JointCst.EntryBAdr, cst);
        }
      }
    }

    /// <summary>
    /// Moves and turns the solver bodies by their (averaged) position corrections; threads claim
    /// slices of the solver entries, arg is the indexer.
    /// </summary>
    private static unsafe void Task_PositionSolverApply(FrameThreadSafe frame, int start, int count, void* arg) {
      var scene       = frame.Context.Physics3D._scene3D;
      var useRotation = scene->CachedSettings.UseAngularVelocity;
      var entries     = scene->_solverEntries.GetBuffer(out var entriesCount);
      if (entriesCount == 0) {
        return;
      }

      var slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
      var slicer = frame.Context.TaskContext.SlicePerThread((AtomicInt*)arg, entriesCount, slices);
      while (slicer.Next(out var slice)) {
        for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
          var entry = entries[i];
          if (TakeSolverImpulse((EntrySolverImpulses*)entry->SolverImpulsesAdr, out var linear, out var angular) == false) {
            continue;
          }

          var body      = entry->Body3D;
          var transform = entry->Transform3D;
          transform->Position += linear * GetInverseMass(entry);

          if (useRotation && angular != FPVector3.Zero) {
            var turn  = FreezeRotation(body, MultiplyInertia(ref entry->WorldInertiaTensorInverse, angular));
            var delta = FPQuaternion.CreateFromYawPitchRoll(turn.Y, turn.X, turn.Z);

            // the body turns about its center of mass
            var offset = entry->RotatedCenterOfMass;
            if (offset != FPVector3.Zero) {
              transform->Position += offset - delta * offset;
            }

            transform->Rotation = FPQuaternion.Product(delta, transform->Rotation).Normalized;
            Entry3D.CalculateWorldBodySettings(entry, transform->Rotation);
          }

        }
      }
    }
  }

  unsafe partial struct HingeJointConstraint {
    /// <summary>
    /// World axes, the inverse point and rotation Jacobians, and the motor and limit state of the
    /// step.
    /// </summary>
    internal void Init(ConstraintData* cst, HingeJoint3D* hinge, FP dt, bool useRotation, ref FPMatrix3x3 inertiaA, ref FPMatrix3x3 inertiaB) {
      var jc     = &cst->JointCst;
      var entryA = (Entry3D*)jc->EntryAAdr;
      var entryB = (Entry3D*)jc->EntryBAdr;

      // point constraint: K = (mA + mB) I - [ra] IA [ra] - [rb] IB [rb]
      var mass = jc->MassInverseA + jc->MassInverseB;
      var k = default(FPMatrix3x3);
      k.M00 = mass;
      k.M11 = mass;
      k.M22 = mass;
      SubtractSkewInertia(ref k, jc->Ra, ref inertiaA);
      SubtractSkewInertia(ref k, jc->Rb, ref inertiaB);
      ComputeTranslationJacobianInverse(ref k, out JacobianTranslation);

      var rotationA = entryA->Transform3D->Rotation;
      var rotationB = entryB != null ? entryB->Transform3D->Rotation : FPQuaternion.Identity;

      HingeAxisWorld = (rotationA * hinge->Axis).Normalized;

      ConnectedOrthoCrossHinge1 = GetOrthogonalAxisNormalized(HingeAxisWorld);
      ConnectedOrthoCrossHinge2 = FPVector3.Cross(HingeAxisWorld, ConnectedOrthoCrossHinge1).Normalized;

      var inertia = Add(ref inertiaA, ref inertiaB);
      var b1 = ConnectedOrthoCrossHinge1;
      var b2 = ConnectedOrthoCrossHinge2;
      var rotationJacobian = default(FPMatrix2x2);
      rotationJacobian.M00 = FPVector3.Dot(b1, Scene3D.MultiplyInertia(ref inertia, b1));
      rotationJacobian.M01 = FPVector3.Dot(b1, Scene3D.MultiplyInertia(ref inertia, b2));
      rotationJacobian.M10 = FPVector3.Dot(b2, Scene3D.MultiplyInertia(ref inertia, b1));
      rotationJacobian.M11 = FPVector3.Dot(b2, Scene3D.MultiplyInertia(ref inertia, b2));
      ComputeRotationJacobianInverse(ref rotationJacobian, out JacobianRotation);

      ActiveInertiaInv = FPVector3.Dot(HingeAxisWorld, Scene3D.MultiplyInertia(ref inertia, HingeAxisWorld));

      SolveMotor      = hinge->UseMotor && useRotation && ActiveInertiaInv.RawValue > 0 ? 1 : 0;
      MaxMotorImpulse = hinge->MaxMotorTorque.RawValue >= FP.UseableMax.RawValue / 2 ? FP.UseableMax : FPMath.Max(FP._0, hinge->MaxMotorTorque * dt);
      AccMotorImpulse = default;

      SolveAngleLimits  = 0;
      LowerAngVelBounds = -FP.UseableMax;
      UpperAngVelBounds = FP.UseableMax;
      if (hinge->UseAngleLimits && useRotation && ActiveInertiaInv.RawValue > 0) {
        var angle = ComputeCurrentHingeRelAngle(hinge, rotationA, rotationB);
        if (angle <= hinge->LowerLimitRad) {
          SolveAngleLimits  = 1;
          LowerAngVelBounds = FP._0;
        }
        if (angle >= hinge->UpperLimitRad) {
          SolveAngleLimits  = 1;
          UpperAngVelBounds = FP._0;
        }
      }
    }

    /// <summary>
    /// The hinge's impulses from the given velocities: the point constraint, then the rotation off
    /// the axis, the motor and the limits, each one seeing the velocities the previous ones leave.
    /// The linear impulse is the one on B (A gets its opposite).
    /// </summary>
    internal void ComputeImpulses(ConstraintData* cst, bool useRotation, ref FPMatrix3x3 inertiaA, ref FPMatrix3x3 inertiaB,
                                  FPVector3 vA, FPVector3 wA, FPVector3 vB, FPVector3 wB,
                                  out FPVector3 linear, out FPVector3 angularA, out FPVector3 angularB) {
      var jc = &cst->JointCst;
      var ra = jc->Ra;
      var rb = jc->Rb;

      // point
      var cdot   = vB + FPVector3.Cross(wB, rb) - vA - FPVector3.Cross(wA, ra);
      var lambda = -Scene3D.MultiplyInertia(ref JacobianTranslation, cdot);
      linear   = lambda;
      angularB = FPVector3.Cross(rb, lambda);
      angularA = -FPVector3.Cross(ra, lambda);

      if (useRotation == false) {
        return;
      }

      vB += lambda * jc->MassInverseB;
      vA -= lambda * jc->MassInverseA;
      wB += Scene3D.MultiplyInertia(ref inertiaB, FPVector3.Cross(rb, lambda));
      wA -= Scene3D.MultiplyInertia(ref inertiaA, FPVector3.Cross(ra, lambda));

      // rotation off the hinge axis
      var b1 = ConnectedOrthoCrossHinge1;
      var b2 = ConnectedOrthoCrossHinge2;
      var relative = wB - wA;
      var c1 = FPVector3.Dot(b1, relative);
      var c2 = FPVector3.Dot(b2, relative);
      var l1 = -(JacobianRotation.M00 * c1 + JacobianRotation.M01 * c2);
      var l2 = -(JacobianRotation.M10 * c1 + JacobianRotation.M11 * c2);
      var turn = b1 * l1 + b2 * l2;
      AddAngular(ref turn, ref inertiaA, ref inertiaB, ref wA, ref wB, ref angularA, ref angularB);

      if (ActiveInertiaInv.RawValue <= 0) {
        return;
      }

      var axis = HingeAxisWorld;

      // motor, with the torque limit on the impulse it builds up over the step
      if (SolveMotor != 0) {
        var speed   = FPVector3.Dot(axis, wB - wA);
        var impulse = -(speed - ((Joint3D*)jc->JointAdr)->HingeJoint.MotorSpeed) / ActiveInertiaInv;
        var total   = FPMath.Clamp(AccMotorImpulse + impulse, -MaxMotorImpulse, MaxMotorImpulse);
        impulse         = total - AccMotorImpulse;
        AccMotorImpulse = total;

        var motor = axis * impulse;
        AddAngular(ref motor, ref inertiaA, ref inertiaB, ref wA, ref wB, ref angularA, ref angularB);
      }

      // limits: at a limit the hinge only turns away from it
      if (SolveAngleLimits != 0) {
        var speed = FPVector3.Dot(axis, wB - wA);
        FP impulse = default;
        if (speed < LowerAngVelBounds) {
          impulse = (LowerAngVelBounds - speed) / ActiveInertiaInv;
        } else if (speed > UpperAngVelBounds) {
          impulse = (UpperAngVelBounds - speed) / ActiveInertiaInv;
        }

        if (impulse.RawValue != 0) {
          var limit = axis * impulse;
          AddAngular(ref limit, ref inertiaA, ref inertiaB, ref wA, ref wB, ref angularA, ref angularB);
        }
      }
    }

    /// <summary>
    /// Drift correction: the anchors back together and the hinge axes back in line.
    /// </summary>
    internal void ComputePositionCorrection(ConstraintData* cst, Joint3D* joint, FPVector3 anchorA, FPVector3 anchorB, bool useRotation, FP factor, ref FPMatrix3x3 inertiaA, ref FPMatrix3x3 inertiaB,
                                            out FPVector3 linear, out FPVector3 angularA, out FPVector3 angularB) {
      var jc = &cst->JointCst;
      var error = anchorB - anchorA;

      linear   = -Scene3D.MultiplyInertia(ref JacobianTranslation, error) * factor;
      angularB = FPVector3.Cross(jc->Rb, linear);
      angularA = -FPVector3.Cross(jc->Ra, linear);

      if (useRotation == false) {
        return;
      }

      var entryA    = (Entry3D*)jc->EntryAAdr;
      var entryB    = (Entry3D*)jc->EntryBAdr;
      var rotationA = entryA->Transform3D->Rotation;
      var rotationB = entryB != null ? entryB->Transform3D->Rotation : FPQuaternion.Identity;
      var axisA     = (rotationA * joint->HingeJoint.Axis).Normalized;
      var axisB     = (rotationB * (FPVector3)joint->HingeJoint._connectedAxisRawInt).Normalized;

      // turning A about axisA x axisB brings its axis towards B's, and B's the other way
      var misalignment = FPVector3.Cross(axisA, axisB);
      if (misalignment == FPVector3.Zero) {
        return;
      }

      var inertia = Add(ref inertiaA, ref inertiaB);
      var b1 = GetOrthogonalAxisNormalized(axisA);
      var b2 = FPVector3.Cross(axisA, b1).Normalized;
      var scale = (FPVector3.Dot(b1, Scene3D.MultiplyInertia(ref inertia, b1)) + FPVector3.Dot(b2, Scene3D.MultiplyInertia(ref inertia, b2))) / 2;
      if (scale.RawValue <= 0) {
        return;
      }

      var turn = misalignment * (factor / scale);
      angularA += turn;
      angularB -= turn;
    }

    private static void AddAngular(ref FPVector3 impulse, ref FPMatrix3x3 inertiaA, ref FPMatrix3x3 inertiaB, ref FPVector3 wA, ref FPVector3 wB, ref FPVector3 angularA, ref FPVector3 angularB) {
      wB += Scene3D.MultiplyInertia(ref inertiaB, impulse);
      wA -= Scene3D.MultiplyInertia(ref inertiaA, impulse);
      angularB += impulse;
      angularA -= impulse;
    }

    /// <summary>
    /// k -= [r] I [r], column by column: [r] v is r x v.
    /// </summary>
    private static void SubtractSkewInertia(ref FPMatrix3x3 k, FPVector3 r, ref FPMatrix3x3 inertia) {
      var c0 = FPVector3.Cross(r, Scene3D.MultiplyInertia(ref inertia, FPVector3.Cross(r, FPVector3.Right)));
      var c1 = FPVector3.Cross(r, Scene3D.MultiplyInertia(ref inertia, FPVector3.Cross(r, FPVector3.Up)));
      var c2 = FPVector3.Cross(r, Scene3D.MultiplyInertia(ref inertia, FPVector3.Cross(r, FPVector3.Forward)));
      k.M00 -= c0.X; k.M10 -= c0.Y; k.M20 -= c0.Z;
      k.M01 -= c1.X; k.M11 -= c1.Y; k.M21 -= c1.Z;
      k.M02 -= c2.X; k.M12 -= c2.Y; k.M22 -= c2.Z;
    }

    private static FPMatrix3x3 Add(ref FPMatrix3x3 a, ref FPMatrix3x3 b) {
      FPMatrix3x3 r;
      r.M00 = a.M00 + b.M00; r.M01 = a.M01 + b.M01; r.M02 = a.M02 + b.M02;
      r.M10 = a.M10 + b.M10; r.M11 = a.M11 + b.M11; r.M12 = a.M12 + b.M12;
      r.M20 = a.M20 + b.M20; r.M21 = a.M21 + b.M21; r.M22 = a.M22 + b.M22;
      return r;
    }
  }
}
