namespace Quantum.Physics2D
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Threading;
	using Photon.Deterministic;
	using Quantum.Core;
	using Quantum.Task;
	using static PhysicsCommon;
	using Allocator = Photon.Deterministic.Native.Allocator;

	/// <summary>
	/// Islands, the contact and joint solvers, velocity integration, position correction and
	/// sleep detection of one physics step.
	/// </summary>
	/// <remarks>
	/// The velocity solver is a sequential impulse (Gauss-Seidel) solver with accumulated,
	/// clamped impulses: every iteration visits the contacts and then the joints of an island in
	/// a fixed order and changes the body velocities at once. Islands share no movable body, so
	/// they are solved in parallel. Positions are corrected afterwards by linear projection:
	/// penetrations beyond PenetrationAllowance and joint errors are reduced by the
	/// PenetrationCorrection fraction, split by inverse mass.
	/// </remarks>
	internal unsafe partial struct Scene2D
	{
		/// <summary>
		/// Approach speed below which a contact does not bounce.
		/// </summary>
		private static readonly FP RestitutionVelocityThreshold = FP._1;

		/// <summary>
		/// Sliding speed below which a contact uses the static friction coefficient.
		/// </summary>
		private static readonly FP StaticFrictionVelocityThreshold = FP._0_10;

		/// <summary>
		/// Solver state of one contact point. It lives in the union part of the contact's
		/// ConstraintData, right after the CollisionConstraintData it extends.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct ContactConstraint
		{
			public const int SIZE = CollisionConstraintData.SIZE + 4 * 8;

			[FieldOffset(0)] public CollisionConstraintData Data;
			[FieldOffset(CollisionConstraintData.SIZE + 0)] public FP NormalImpulse;
			[FieldOffset(CollisionConstraintData.SIZE + 8)] public FP TangentImpulse;
			[FieldOffset(CollisionConstraintData.SIZE + 16)] public FP VelocityBias;
			[FieldOffset(CollisionConstraintData.SIZE + 24)] public FP Friction;
		}

		/// <summary>
		/// Velocity and inverse mass of one side of a constraint. Only a body the solver moves
		/// (awake and not kinematic) has a writable pointer and non-zero inverse masses; a
		/// kinematic body contributes its velocity, a static or body-less one nothing.
		/// </summary>
		private struct SolverBody
		{
			public PhysicsBody2D* Writable;
			public FPVector2 Velocity;
			public FP AngularVelocity;
			public FP MassInverse;
			public FP InertiaInverse;
			public FPVector2 CenterOfMass;
		}

		private static void LoadSolverBody(Scene2D* scene, Entry2D* entry, bool useAngular, out SolverBody solverBody)
		{
			solverBody = default;
			if (entry == null)
			{
				return;
			}

			Entry2D* root = GetRootEntry(scene, entry);
			solverBody.CenterOfMass = root->Transform2D->Position + root->RotatedCenterOfMass;

			PhysicsBody2D* body = root->Body;
			if (body == null || body->Status == PhysicsBodyStatus.None)
			{
				return;
			}

			solverBody.Velocity = body->Velocity;
			solverBody.AngularVelocity = useAngular ? body->AngularVelocity : default;

			if (IsSolverBody(body) && body->Status == PhysicsBodyStatus.Active)
			{
				solverBody.Writable = body;
				solverBody.MassInverse = body->MassInverse;
				solverBody.InertiaInverse = useAngular && body->FreezeRotation == false ? body->InertiaInverse : default;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void ReloadVelocity(ref SolverBody solverBody, bool useAngular)
		{
			if (solverBody.Writable != null)
			{
				solverBody.Velocity = solverBody.Writable->Velocity;
				solverBody.AngularVelocity = useAngular ? solverBody.Writable->AngularVelocity : default;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static FPVector2 Cross(FP w, FPVector2 r)
		{
			return new FPVector2(-w * r.Y, w * r.X);
		}

		/// <summary>
		/// Velocity of B's point rb relative to A's point ra.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static FPVector2 RelativeVelocity(ref SolverBody a, ref SolverBody b, FPVector2 ra, FPVector2 rb)
		{
			return b.Velocity + Cross(b.AngularVelocity, rb) - a.Velocity - Cross(a.AngularVelocity, ra);
		}

		/// <summary>
		/// Applies impulse to B at rb and its opposite to A at ra.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void ApplyImpulse(ref SolverBody a, ref SolverBody b, FPVector2 ra, FPVector2 rb, FPVector2 impulse, bool useAngular)
		{
			if (a.Writable != null)
			{
				a.Writable->Velocity -= impulse * a.MassInverse;
				if (useAngular)
				{
					a.Writable->AngularVelocity -= a.InertiaInverse * FPVector2.Determinant(ra, impulse);
				}
			}

			if (b.Writable != null)
			{
				b.Writable->Velocity += impulse * b.MassInverse;
				if (useAngular)
				{
					b.Writable->AngularVelocity += b.InertiaInverse * FPVector2.Determinant(rb, impulse);
				}
			}
		}

		/// <summary>
		/// mA + mB + iA (ra x dir)^2 + iB (rb x dir)^2, clamped from below by
		/// MinContactInverseMass; zero when neither side moves.
		/// </summary>
		private static FP ComputeMassInverse(Scene2D* scene, Entry2D* entryA, Entry2D* entryB, ref SolverBody a, ref SolverBody b,
		                                     FPVector2 ra, FPVector2 rb, FPVector2 direction, bool isNormalMass)
		{
			FP rnA = FPVector2.Determinant(ra, direction);
			FP rnB = FPVector2.Determinant(rb, direction);
			FP massInverse = a.MassInverse + b.MassInverse + a.InertiaInverse * rnA * rnA + b.InertiaInverse * rnB * rnB;
			if (massInverse.RawValue <= 0)
			{
				return default;
			}

			long raw = massInverse.RawValue;
			EnsurePerceivedMassInverseRawIsWithinRange(&scene->CachedSettings, entryA, entryB, ref raw, isNormalMass);
			return FP.FromRaw(raw);
		}

		/// <summary>
		/// The mass the impulse along direction sees: 1 / ComputeMassInverse, or zero.
		/// </summary>
		private static FP ComputeEffectiveMass(Scene2D* scene, Entry2D* entryA, Entry2D* entryB, ref SolverBody a, ref SolverBody b,
		                                       FPVector2 ra, FPVector2 rb, FPVector2 direction, bool isNormalMass)
		{
			FP massInverse = ComputeMassInverse(scene, entryA, entryB, ref a, ref b, ra, rb, direction, isNormalMass);
			return massInverse.RawValue > 0 ? FP._1 / massInverse : default;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static ContactConstraint* GetContactConstraint(ConstraintData* constraint)
		{
			return (ContactConstraint*) &constraint->CollisionCst;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static FPVector2 GetTangent(FPVector2 normal)
		{
			return new FPVector2(-normal.Y, normal.X);
		}

		// Contacts -----------------------------------------------------------------------------------

		/// <summary>
		/// Prepares the constraints of a manifold's contact points: lever arms, normal and tangent
		/// masses, the bounce target of an approaching contact and its friction coefficient. The
		/// contact i uses the constraint at ConstraintDataIndex + i.
		/// </summary>
		private static void InitManifoldConstraints(Scene2D* scene, CollisionManifold2D* manifold)
		{
			Assert.Check(ConstraintData.OverlapStart + ContactConstraint.SIZE <= ConstraintData.SIZE);

			bool useAngular = scene->CachedSettings.UseAngularVelocity;
			Entry2D* entryA = manifold->GetEntryA(scene);
			Entry2D* entryB = manifold->GetEntryB(scene);
			LoadSolverBody(scene, entryA, useAngular, out SolverBody a);
			LoadSolverBody(scene, entryB, useAngular, out SolverBody b);

			FPVector2 normal = manifold->Normal;
			FPVector2 tangent = GetTangent(normal);
			ConstraintData* constraints = scene->_collisionSolverData.GetBuffer() + manifold->ConstraintDataIndex;

			for (int contactIdx = 0; contactIdx < manifold->ContactPointsCount; ++contactIdx)
			{
				ConstraintData* constraint = constraints + contactIdx;
				*constraint = default;

				ContactConstraint* contact = GetContactConstraint(constraint);
				FPVector2 point = CollisionManifold2D.GetContactPoint(manifold, contactIdx);
				contact->Data.Ra = point - a.CenterOfMass;
				contact->Data.Rb = point - b.CenterOfMass;
				contact->Data.NormalMass = ComputeEffectiveMass(scene, entryA, entryB, ref a, ref b, contact->Data.Ra, contact->Data.Rb, normal, true);
				contact->Data.TangentMass = ComputeEffectiveMass(scene, entryA, entryB, ref a, ref b, contact->Data.Ra, contact->Data.Rb, tangent, false);

				FPVector2 relativeVelocity = RelativeVelocity(ref a, ref b, contact->Data.Ra, contact->Data.Rb);
				FP normalVelocity = FPVector2.Dot(relativeVelocity, normal);
				contact->VelocityBias = normalVelocity < -RestitutionVelocityThreshold ? -manifold->CombinedRestitution * normalVelocity : default;

				FP tangentVelocity = FPVector2.Dot(relativeVelocity, tangent);
				contact->Friction = FPMath.Abs(tangentVelocity) <= StaticFrictionVelocityThreshold
					? manifold->CombinedStaticFriction
					: manifold->CombinedDynamicFriction;
			}
		}

		/// <summary>
		/// One Gauss-Seidel pass over the contact points of a manifold. With a supporting side (1
		/// for A, 2 for B) that side is treated as immovable.
		/// </summary>
		private static void SolveManifold(Scene2D* scene, CollisionManifold2D* manifold, bool useAngular, int supportingSide = 0)
		{
			Entry2D* entryA = manifold->GetEntryA(scene);
			Entry2D* entryB = manifold->GetEntryB(scene);
			LoadSolverBody(scene, entryA, useAngular, out SolverBody a);
			LoadSolverBody(scene, entryB, useAngular, out SolverBody b);
			if (supportingSide == 1)
			{
				MakeImmovable(ref a);
			}
			else if (supportingSide == 2)
			{
				MakeImmovable(ref b);
			}

			FPVector2 normal = manifold->Normal;
			FPVector2 tangent = GetTangent(normal);
			ConstraintData* constraints = scene->_collisionSolverData.GetBuffer() + manifold->ConstraintDataIndex;
			int contactsCount = manifold->ContactPointsCount;

			// friction first, bounded by the coefficient times the normal impulse so far
			for (int contactIdx = 0; contactIdx < contactsCount; ++contactIdx)
			{
				ContactConstraint* contact = GetContactConstraint(constraints + contactIdx);
				FPVector2 ra = contact->Data.Ra;
				FPVector2 rb = contact->Data.Rb;

				ReloadVelocity(ref a, useAngular);
				ReloadVelocity(ref b, useAngular);
				FP tangentVelocity = FPVector2.Dot(RelativeVelocity(ref a, ref b, ra, rb), tangent);
				FP maxFriction = contact->Friction * contact->NormalImpulse;
				FP tangentMass = supportingSide == 0
					? contact->Data.TangentMass
					: ComputeEffectiveMass(scene, entryA, entryB, ref a, ref b, ra, rb, tangent, false);
				FP lambda = -tangentMass * tangentVelocity;
				FP accumulated = FPMath.Clamp(contact->TangentImpulse + lambda, -maxFriction, maxFriction);
				lambda = accumulated - contact->TangentImpulse;
				contact->TangentImpulse = accumulated;
				if (lambda.RawValue != 0)
				{
					ApplyImpulse(ref a, ref b, ra, rb, tangent * lambda, useAngular);
				}
			}

			// then the normal impulses: two contact points are solved together when their system is
			// well conditioned, else one after the other
			if (contactsCount == 2 &&
			    SolveNormalPair(ref a, ref b, GetContactConstraint(constraints), GetContactConstraint(constraints + 1), normal, useAngular))
			{
				return;
			}

			for (int contactIdx = 0; contactIdx < contactsCount; ++contactIdx)
			{
				ContactConstraint* contact = GetContactConstraint(constraints + contactIdx);
				FPVector2 ra = contact->Data.Ra;
				FPVector2 rb = contact->Data.Rb;

				// the contact may only push: the accumulated impulse stays positive
				ReloadVelocity(ref a, useAngular);
				ReloadVelocity(ref b, useAngular);
				FP normalVelocity = FPVector2.Dot(RelativeVelocity(ref a, ref b, ra, rb), normal);
				FP normalMass = supportingSide == 0
					? contact->Data.NormalMass
					: ComputeEffectiveMass(scene, entryA, entryB, ref a, ref b, ra, rb, normal, true);
				FP lambda = normalMass * (contact->VelocityBias - normalVelocity);
				FP accumulated = FPMath.Max(contact->NormalImpulse + lambda, FP._0);
				lambda = accumulated - contact->NormalImpulse;
				contact->NormalImpulse = accumulated;
				if (lambda.RawValue != 0)
				{
					ApplyImpulse(ref a, ref b, ra, rb, normal * lambda, useAngular);
				}
			}
		}

		/// <summary>
		/// Solves the normal impulses of two contact points together (a 2x2 linear complementarity
		/// problem, by trying each set of active contacts in turn): afterwards neither point
		/// approaches faster than its bounce target allows, and no impulse pulls. Returns false,
		/// leaving everything unchanged, when the two points are too close to tell apart.
		/// </summary>
		private static bool SolveNormalPair(ref SolverBody a, ref SolverBody b, ContactConstraint* first, ContactConstraint* second,
		                                    FPVector2 normal, bool useAngular)
		{
			FPVector2 ra1 = first->Data.Ra;
			FPVector2 rb1 = first->Data.Rb;
			FPVector2 ra2 = second->Data.Ra;
			FPVector2 rb2 = second->Data.Rb;

			FP rn1A = FPVector2.Determinant(ra1, normal);
			FP rn1B = FPVector2.Determinant(rb1, normal);
			FP rn2A = FPVector2.Determinant(ra2, normal);
			FP rn2B = FPVector2.Determinant(rb2, normal);
			FP massInverse = a.MassInverse + b.MassInverse;
			FP k11 = massInverse + a.InertiaInverse * rn1A * rn1A + b.InertiaInverse * rn1B * rn1B;
			FP k22 = massInverse + a.InertiaInverse * rn2A * rn2A + b.InertiaInverse * rn2B * rn2B;
			FP k12 = massInverse + a.InertiaInverse * rn1A * rn2A + b.InertiaInverse * rn1B * rn2B;
			FP determinant = k11 * k22 - k12 * k12;
			if (determinant.RawValue <= 0 || k11 * k11 >= determinant * 1000)
			{
				return false;
			}

			ReloadVelocity(ref a, useAngular);
			ReloadVelocity(ref b, useAngular);
			FP normalVelocity1 = FPVector2.Dot(RelativeVelocity(ref a, ref b, ra1, rb1), normal);
			FP normalVelocity2 = FPVector2.Dot(RelativeVelocity(ref a, ref b, ra2, rb2), normal);

			FP previous1 = first->NormalImpulse;
			FP previous2 = second->NormalImpulse;
			// velocities (minus targets) the impulses x1, x2 give: k * x + (b1, b2)
			FP b1 = normalVelocity1 - first->VelocityBias - (k11 * previous1 + k12 * previous2);
			FP b2 = normalVelocity2 - second->VelocityBias - (k12 * previous1 + k22 * previous2);

			FP x1, x2;
			// both points pushing
			x1 = -(k22 * b1 - k12 * b2) / determinant;
			x2 = -(k11 * b2 - k12 * b1) / determinant;
			if (x1.RawValue < 0 || x2.RawValue < 0)
			{
				// only the first pushing
				x1 = -b1 / k11;
				x2 = FP._0;
				if (x1.RawValue < 0 || (k12 * x1 + b2).RawValue < 0)
				{
					// only the second pushing
					x1 = FP._0;
					x2 = -b2 / k22;
					if (x2.RawValue < 0 || (k12 * x2 + b1).RawValue < 0)
					{
						// none pushing
						x1 = FP._0;
						x2 = FP._0;
						if (b1.RawValue < 0 || b2.RawValue < 0)
						{
							// no consistent set (rounding): keep the impulses so far
							return true;
						}
					}
				}
			}

			first->NormalImpulse = x1;
			second->NormalImpulse = x2;
			ApplyImpulse(ref a, ref b, ra1, rb1, normal * (x1 - previous1), useAngular);
			ReloadVelocity(ref a, useAngular);
			ReloadVelocity(ref b, useAngular);
			ApplyImpulse(ref a, ref b, ra2, rb2, normal * (x2 - previous2), useAngular);
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void MakeImmovable(ref SolverBody solverBody)
		{
			solverBody.Writable = null;
			solverBody.MassInverse = default;
			solverBody.InertiaInverse = default;
		}

		/// <summary>
		/// The final pass over an island's contacts, in the order of OrderIslandManifolds: each
		/// contact treats its side closer to the immovable bodies as immovable, so the support of
		/// the ground reaches the top of a stack and no resting contact is left approaching after
		/// the few iterations of a step.
		/// </summary>
		private static void PropagateSupport(Scene2D* scene, Island2D* island, int* levels, bool useAngular)
		{
			ComputeIslandLevels(scene, island, levels);

			CollisionManifold2D** manifolds = island->CollisionManifolds.GetBuffer(out int manifoldsCount);
			for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
			{
				CollisionManifold2D* manifold = manifolds[manifoldIdx];
				Entry2D* rootA = GetRootEntry(scene, manifold->GetEntryA(scene));
				Entry2D* rootB = GetRootEntry(scene, manifold->GetEntryB(scene));

				int supportingSide = 0;
				if (rootA->Island != null && rootB->Island != null)
				{
					int levelA = levels[rootA->Index];
					int levelB = levels[rootB->Index];
					supportingSide = levelA < levelB ? 1 : levelB < levelA ? 2 : 0;
				}

				SolveManifold(scene, manifold, useAngular, supportingSide);
			}
		}

		private static void SolveIslandContacts(Scene2D* scene, Island2D* island, bool useAngular)
		{
			CollisionManifold2D** manifolds = island->CollisionManifolds.GetBuffer(out int manifoldsCount);
			for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
			{
				SolveManifold(scene, manifolds[manifoldIdx], useAngular);
			}
		}

		// Joints -------------------------------------------------------------------------------------

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static Entry2D* GetJointEntryA(JointConstraint* joint)
		{
			return (Entry2D*) joint->EntryAAdr;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static Entry2D* GetJointEntryB(JointConstraint* joint)
		{
			return (Entry2D*) joint->EntryBAdr;
		}

		/// <summary>
		/// World anchors of a joint: A's local anchor through A's transform, B's through B's
		/// transform, or B's anchor as a world point when the joint holds to the world.
		/// </summary>
		private static void GetJointAnchors(JointConstraint* joint, out FPVector2 anchorA, out FPVector2 anchorB)
		{
			Transform2D* transformA = GetJointEntryA(joint)->Transform2D;
			anchorA = transformA->Position + FPVector2.Rotate(joint->LocalAnchorA, transformA->Rotation);

			Entry2D* entryB = GetJointEntryB(joint);
			if (entryB != null)
			{
				anchorB = entryB->Transform2D->Position + FPVector2.Rotate(joint->LocalAnchorB, entryB->Transform2D->Rotation);
			}
			else
			{
				anchorB = joint->LocalAnchorB;
			}
		}

		private static void LoadJointBodies(Scene2D* scene, JointConstraint* joint, bool useAngular, out SolverBody a, out SolverBody b)
		{
			LoadSolverBody(scene, GetJointEntryA(joint), useAngular, out a);
			LoadSolverBody(scene, GetJointEntryB(joint), useAngular, out b);
		}

		/// <summary>
		/// Length and direction from anchorA to anchorB; a zero length uses the up direction.
		/// </summary>
		private static FPVector2 GetJointDirection(FPVector2 anchorA, FPVector2 anchorB, out FP length)
		{
			FPVector2 direction = FPVector2.Normalize(anchorB - anchorA, out length);
			if (length.RawValue == 0)
			{
				direction = FPVector2.Up;
			}
			return direction;
		}

		/// <summary>
		/// Prepares a joint constraint for the velocity solver: lever arms, inverse masses and the
		/// joint's effective masses, bounds and spring terms for this step.
		/// </summary>
		private static void InitJointConstraint(Scene2D* scene, ConstraintData* constraint)
		{
			bool useAngular = scene->CachedSettings.UseAngularVelocity;
			FP dt = scene->_deltaTime;
			JointConstraint* joint = &constraint->JointCst;
			Joint* source = (Joint*) joint->JointAdr;

			constraint->Flags = default;
			LoadJointBodies(scene, joint, useAngular, out SolverBody a, out SolverBody b);
			GetJointAnchors(joint, out FPVector2 anchorA, out FPVector2 anchorB);

			joint->Ra = anchorA - a.CenterOfMass;
			joint->Rb = GetJointEntryB(joint) != null ? anchorB - b.CenterOfMass : default;
			joint->MassInverseA = a.MassInverse;
			joint->MassInverseB = b.MassInverse;

			if ((a.MassInverse + b.MassInverse + a.InertiaInverse + b.InertiaInverse).RawValue == 0)
			{
				constraint->IgnoreVelocitySolver = true;
				constraint->IgnorePositionSolver = true;
				return;
			}

			Entry2D* entryA = GetJointEntryA(joint);
			Entry2D* entryB = GetJointEntryB(joint);

			switch (joint->Type)
			{
				case JointType.DistanceJoint:
				{
					DistanceJointConstraint* distance = &constraint->DistanceJointCst;
					FPVector2 direction = GetJointDirection(anchorA, anchorB, out FP length);
					FP massInverse = ComputeMassInverse(scene, entryA, entryB, ref a, ref b, joint->Ra, joint->Rb, direction, false);
					distance->Direction = direction;
					distance->ActiveMassInverse = massInverse;
					// At or below the minimum the anchors may only separate, at or beyond the maximum
					// only approach; in between the joint is slack.
					distance->LowerVelBounds = length <= source->DistanceJoint._minDistance ? FP._0 : FP.UseableMin;
					distance->UpperVelBounds = length >= source->DistanceJoint._maxDistance ? FP._0 : FP.UseableMax;
					constraint->IgnoreVelocitySolver = massInverse.RawValue == 0;
					break;
				}

				case JointType.SpringJoint:
				{
					// Soft constraint: the spring and damper set how much of the length error and
					// of the approach speed is removed in one step.
					SpringJointConstraint* spring = &constraint->SpringJointCst;
					FPVector2 direction = GetJointDirection(anchorA, anchorB, out FP length);
					FP massInverse = ComputeMassInverse(scene, entryA, entryB, ref a, ref b, joint->Ra, joint->Rb, direction, false);
					FP stiffness = source->SpringJoint.Spring;
					FP damping = source->SpringJoint.Damper;
					FP softness = dt * (damping + dt * stiffness);
					if (massInverse.RawValue == 0 || softness.RawValue <= 0)
					{
						constraint->IgnoreVelocitySolver = true;
						break;
					}

					FP error = length - source->SpringJoint.Distance;
					spring->Gamma = FP._1 / softness;
					spring->Bias = error * dt * stiffness * spring->Gamma;
					spring->AccumulatedImpulsesMag = default;
					spring->ActiveMassInverse = massInverse + spring->Gamma;
					spring->Direction = direction;
					break;
				}

				case JointType.HingeJoint:
				{
					HingeJointConstraint* hinge = &constraint->HingeJointCst;
					FPVector2 ra = joint->Ra;
					FPVector2 rb = joint->Rb;
					FP massInverse = a.MassInverse + b.MassInverse;
					hinge->K.M00 = massInverse + a.InertiaInverse * ra.Y * ra.Y + b.InertiaInverse * rb.Y * rb.Y;
					hinge->K.M01 = -a.InertiaInverse * ra.X * ra.Y - b.InertiaInverse * rb.X * rb.Y;
					hinge->K.M10 = hinge->K.M01;
					hinge->K.M11 = massInverse + a.InertiaInverse * ra.X * ra.X + b.InertiaInverse * rb.X * rb.X;
					hinge->ActiveInertiaInv = a.InertiaInverse + b.InertiaInverse;

					bool canTurn = hinge->ActiveInertiaInv.RawValue > 0;
					hinge->SolveMotor = source->HingeJoint.UseMotor && canTurn ? 1 : 0;
					hinge->MaxMotorImpulse = source->HingeJoint.MaxMotorTorque * dt;
					hinge->AccMotorImpulse = default;

					// The joint angle is A's rotation relative to B (or to the world).
					FP angle = entryA->Transform2D->Rotation - (entryB != null ? entryB->Transform2D->Rotation : FP._0);
					hinge->SolveAngleLimits = source->HingeJoint.UseAngleLimits && canTurn ? 1 : 0;
					hinge->LowerAngVelBounds = angle <= source->HingeJoint.LowerLimitRad ? FP._0 : FP.UseableMin;
					hinge->UpperAngVelBounds = angle >= source->HingeJoint.UpperLimitRad ? FP._0 : FP.UseableMax;
					break;
				}

				default:
					constraint->IgnoreVelocitySolver = true;
					constraint->IgnorePositionSolver = true;
					break;
			}
		}

		/// <summary>
		/// One Gauss-Seidel pass over a joint constraint.
		/// </summary>
		private static void SolveJointConstraint(Scene2D* scene, ConstraintData* constraint, bool useAngular)
		{
			if (constraint->IgnoreVelocitySolver)
			{
				return;
			}

			JointConstraint* joint = &constraint->JointCst;
			LoadJointBodies(scene, joint, useAngular, out SolverBody a, out SolverBody b);
			FPVector2 ra = joint->Ra;
			FPVector2 rb = joint->Rb;

			switch (joint->Type)
			{
				case JointType.DistanceJoint:
				{
					DistanceJointConstraint* distance = &constraint->DistanceJointCst;
					FP speed = FPVector2.Dot(RelativeVelocity(ref a, ref b, ra, rb), distance->Direction);
					FP target = FPMath.Clamp(speed, distance->LowerVelBounds, distance->UpperVelBounds);
					if (target.RawValue != speed.RawValue)
					{
						FP lambda = (target - speed) / distance->ActiveMassInverse;
						ApplyImpulse(ref a, ref b, ra, rb, distance->Direction * lambda, useAngular);
					}
					break;
				}

				case JointType.SpringJoint:
				{
					SpringJointConstraint* spring = &constraint->SpringJointCst;
					FP speed = FPVector2.Dot(RelativeVelocity(ref a, ref b, ra, rb), spring->Direction);
					FP lambda = -(speed + spring->Bias + spring->Gamma * spring->AccumulatedImpulsesMag) / spring->ActiveMassInverse;
					spring->AccumulatedImpulsesMag += lambda;
					ApplyImpulse(ref a, ref b, ra, rb, spring->Direction * lambda, useAngular);
					break;
				}

				case JointType.HingeJoint:
				{
					HingeJointConstraint* hinge = &constraint->HingeJointCst;
					Joint* source = (Joint*) joint->JointAdr;

					if (hinge->SolveMotor != 0)
					{
						FP relative = a.AngularVelocity - b.AngularVelocity - source->HingeJoint.MotorSpeed;
						FP lambda = -relative / hinge->ActiveInertiaInv;
						FP previous = hinge->AccMotorImpulse;
						hinge->AccMotorImpulse = FPMath.Clamp(previous + lambda, -hinge->MaxMotorImpulse, hinge->MaxMotorImpulse);
						ApplyAngularImpulse(ref a, ref b, hinge->AccMotorImpulse - previous);
						ReloadVelocity(ref a, useAngular);
						ReloadVelocity(ref b, useAngular);
					}

					if (hinge->SolveAngleLimits != 0)
					{
						FP relative = a.AngularVelocity - b.AngularVelocity;
						FP target = FPMath.Clamp(relative, hinge->LowerAngVelBounds, hinge->UpperAngVelBounds);
						if (target.RawValue != relative.RawValue)
						{
							ApplyAngularImpulse(ref a, ref b, (target - relative) / hinge->ActiveInertiaInv);
							ReloadVelocity(ref a, useAngular);
							ReloadVelocity(ref b, useAngular);
						}
					}

					// point constraint: the anchors move together, K * impulse = -relative velocity
					FPVector2 velocity = RelativeVelocity(ref a, ref b, ra, rb);
					FP determinant = hinge->K.Determinant;
					if (determinant.RawValue != 0)
					{
						FPVector2 impulse;
						impulse.X = -(hinge->K.M11 * velocity.X - hinge->K.M01 * velocity.Y) / determinant;
						impulse.Y = -(hinge->K.M00 * velocity.Y - hinge->K.M10 * velocity.X) / determinant;
						ApplyImpulse(ref a, ref b, ra, rb, impulse, useAngular);
					}
					break;
				}
			}
		}

		/// <summary>
		/// Turns A by impulse and B by its opposite.
		/// </summary>
		private static void ApplyAngularImpulse(ref SolverBody a, ref SolverBody b, FP impulse)
		{
			if (a.Writable != null)
			{
				a.Writable->AngularVelocity += a.InertiaInverse * impulse;
			}

			if (b.Writable != null)
			{
				b.Writable->AngularVelocity -= b.InertiaInverse * impulse;
			}
		}

		private static void SolveIslandJoints(Scene2D* scene, Island2D* island, bool useAngular)
		{
			for (ConstraintData* constraint = (ConstraintData*) island->JointConstraintHeadAdr;
			     constraint != null;
			     constraint = (ConstraintData*) constraint->NextInIslandAdr)
			{
				SolveJointConstraint(scene, constraint, useAngular);
			}
		}

		/// <summary>
		/// Ends the island's velocity solve: the support pass (PropagateSupport), then the island's
		/// manifolds are marked solved. levels is scratch space for one int per entry.
		/// </summary>
		private static void AggregateIslandVelocities(Scene2D* scene, Island2D* island, int* levels)
		{
			PropagateSupport(scene, island, levels, scene->CachedSettings.UseAngularVelocity);

			CollisionManifold2D** manifolds = island->CollisionManifolds.GetBuffer(out int manifoldsCount);
			for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
			{
				manifolds[manifoldIdx]->Solved = true;
			}
		}

		// Tasks: joints and islands --------------------------------------------------------------------

		/// <summary>
		/// Creates one joint constraint per enabled joint of the dynamic entries, bound to the joint
		/// owner (A) and to the connected entity's entry (B) or to a world anchor.
		/// </summary>
		private static void Task_JointsCacheEntries(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Allocator allocator = frame.Context.Allocator;
			FrameBase f = frame;

			scene->_jointConstraintData.Reset();

			int firstDynamicIdx = scene->_staticComponentsCount + scene->_queriesCount - 1;
			for (int entryIdx = firstDynamicIdx; entryIdx < scene->_entriesCount; ++entryIdx)
			{
				Entry2D* entry = scene->_entries + entryIdx;
				if (entry->HasCompoundRoot || entry->Ignore || entry->Joints == null || entry->HasDynamicBody == false)
				{
					continue;
				}

				if (entry->Joints->TryGetJoints(f, out Joint* joints, out int jointsCount) == false)
				{
					continue;
				}

				for (int jointIdx = 0; jointIdx < jointsCount; ++jointIdx)
				{
					Joint* joint = joints + jointIdx;
					if (joint->Enabled == false || joint->Type == JointType.None)
					{
						continue;
					}

					ConstraintData* constraint = scene->_jointConstraintData.GetNextEntry(allocator, out int _);
					*constraint = default;

					JointConstraint* jointConstraint = &constraint->JointCst;
					jointConstraint->Type = joint->Type;
					jointConstraint->JointAdr = (long) joint;
					jointConstraint->EntryAAdr = (long) entry;
					jointConstraint->LocalAnchorA = joint->Anchor;
					jointConstraint->LocalAnchorB = joint->ConnectedAnchor;

					EntityRef connected = joint->ConnectedEntity;
					if (connected.IsValid && scene->TryGetDynamicEntry(connected, out Entry2D* connectedEntry) && connectedEntry->Ignore == false)
					{
						jointConstraint->EntryBAdr = (long) connectedEntry;
					}
					else if (connected.IsValid && frame.TryGetPointer(connected, out Transform2D* connectedTransform))
					{
						// a connected entity without collider: its anchor is a fixed world point
						jointConstraint->LocalAnchorB = connectedTransform->Position + FPVector2.Rotate(joint->ConnectedAnchor, connectedTransform->Rotation);
					}
				}
			}
		}

		/// <summary>
		/// Groups the bodies the solver moves into islands of bodies linked by contacts and joints.
		/// An island with one awake body wakes all of its bodies (a sleeping body hit by a kinematic
		/// one wakes if it is awakened by kinematics); islands that stay asleep are not solved.
		/// </summary>
		private static void Task_BuildIslands(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Allocator allocator = frame.Context.Allocator;
			int entriesCount = scene->_entriesCount;
			int firstDynamicIdx = scene->_staticComponentsCount + scene->_queriesCount - 1;
			Bucket* buckets = scene->_buckets.GetBuffer();
			int bucketCount = scene->_mapPhysicsData.BucketCount;

			int* parents = (int*) allocator.AllocAndClear(sizeof(int) * Math.Max(1, entriesCount) * 3);
			int* islandIndices = parents + entriesCount;
			int* awake = islandIndices + entriesCount;
			for (int entryIdx = 0; entryIdx < entriesCount; ++entryIdx)
			{
				parents[entryIdx] = entryIdx;
				islandIndices[entryIdx] = -1;
			}

			// union the bodies of every contact and joint
			for (int bucketIdx = 0; bucketIdx < bucketCount; ++bucketIdx)
			{
				Bucket* bucket = buckets + bucketIdx;
				CollisionManifold2D** manifolds = bucket->SolverManifolds;
				for (int manifoldIdx = 0; manifoldIdx < bucket->SolverManifoldsBuffer.Count; ++manifoldIdx)
				{
					Entry2D* rootA = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryA(scene));
					Entry2D* rootB = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryB(scene));
					if (IsSolverBody(rootA->Body) && IsSolverBody(rootB->Body))
					{
						UniteIslandNodes(parents, rootA->Index, rootB->Index);
					}
				}
			}

			ConstraintData* joints = scene->_jointConstraintData.GetBuffer(out int jointsCount);
			for (int jointIdx = 0; jointIdx < jointsCount; ++jointIdx)
			{
				Entry2D* entryA = GetJointEntryA(&joints[jointIdx].JointCst);
				Entry2D* entryB = GetJointEntryB(&joints[jointIdx].JointCst);
				if (entryB != null && IsSolverBody(entryA->Body) && IsSolverBody(entryB->Body))
				{
					UniteIslandNodes(parents, entryA->Index, entryB->Index);
				}
			}

			// which groups hold an awake body
			for (int entryIdx = firstDynamicIdx; entryIdx < entriesCount; ++entryIdx)
			{
				Entry2D* entry = scene->_entries + entryIdx;
				if (entry->HasCompoundRoot == false && entry->Ignore == false && IsSolverBody(entry->Body) &&
				    entry->Body->Status == PhysicsBodyStatus.Active)
				{
					awake[FindIslandRoot(parents, entryIdx)] = 1;
				}
			}

			for (int bucketIdx = 0; bucketIdx < bucketCount; ++bucketIdx)
			{
				Bucket* bucket = buckets + bucketIdx;
				CollisionManifold2D** manifolds = bucket->SolverManifolds;
				for (int manifoldIdx = 0; manifoldIdx < bucket->SolverManifoldsBuffer.Count; ++manifoldIdx)
				{
					Entry2D* rootA = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryA(scene));
					Entry2D* rootB = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryB(scene));
					if (IsKinematicBody(rootA->Body) && IsSolverBody(rootB->Body) && rootB->Body->IsAwakenedByKinematics)
					{
						awake[FindIslandRoot(parents, rootB->Index)] = 1;
					}
					else if (IsKinematicBody(rootB->Body) && IsSolverBody(rootA->Body) && rootA->Body->IsAwakenedByKinematics)
					{
						awake[FindIslandRoot(parents, rootA->Index)] = 1;
					}
				}
			}

			// wake the awake groups and give each an island
			for (int entryIdx = firstDynamicIdx; entryIdx < entriesCount; ++entryIdx)
			{
				Entry2D* entry = scene->_entries + entryIdx;
				if (entry->HasCompoundRoot || entry->Ignore || IsSolverBody(entry->Body) == false)
				{
					continue;
				}

				int group = FindIslandRoot(parents, entryIdx);
				if (awake[group] == 0)
				{
					continue;
				}

				entry->Body->WakeUpInternal();
				entry->ShouldIntegrateVelocity = true;
				if (islandIndices[group] < 0)
				{
					islandIndices[group] = scene->_islands.Count;
					GetNextIsland(allocator, &scene->_islands);
				}
			}

			// the islands buffer no longer moves: fill the islands
			Island2D* islands = scene->_islands.GetBuffer();
			for (int entryIdx = firstDynamicIdx; entryIdx < entriesCount; ++entryIdx)
			{
				Entry2D* entry = scene->_entries + entryIdx;
				if (entry->HasCompoundRoot || entry->Ignore || IsSolverBody(entry->Body) == false)
				{
					continue;
				}

				int islandIdx = islandIndices[FindIslandRoot(parents, entryIdx)];
				if (islandIdx < 0)
				{
					continue;
				}

				Island2D* island = islands + islandIdx;
				island->Entries.Add(allocator, entry);
				entry->Island = island;
				scene->_solverEntries.Add(allocator, entry);
			}

			// A contact belongs to the island of its moving side; a contact with no awake side is
			// dropped from the solver.
			for (int bucketIdx = 0; bucketIdx < bucketCount; ++bucketIdx)
			{
				Bucket* bucket = buckets + bucketIdx;
				CollisionManifold2D** manifolds = bucket->SolverManifolds;
				int kept = 0;
				for (int manifoldIdx = 0; manifoldIdx < bucket->SolverManifoldsBuffer.Count; ++manifoldIdx)
				{
					CollisionManifold2D* manifold = manifolds[manifoldIdx];
					Island2D* island = GetRootEntry(scene, manifold->GetEntryA(scene))->Island;
					if (island == null)
					{
						island = GetRootEntry(scene, manifold->GetEntryB(scene))->Island;
					}

					if (island == null)
					{
						manifold->Ignore = true;
						continue;
					}

					island->CollisionManifolds.Add(allocator, manifold);
					manifolds[kept++] = manifold;
				}
				bucket->SolverManifoldsBuffer.Count = kept;
			}

			// the groups are final, their awake flags are no longer needed: reuse them as levels
			int* levels = awake;
			for (int islandIdx = 0; islandIdx < scene->_islands.Count; ++islandIdx)
			{
				OrderIslandManifolds(allocator, scene, islands + islandIdx, levels);
			}

			allocator.Free(parents);
		}

		/// <summary>
		/// The distance, in contacts, of each body of the island from the immovable bodies it rests
		/// on (int.MaxValue for a body resting on nothing), by entry index.
		/// </summary>
		private static void ComputeIslandLevels(Scene2D* scene, Island2D* island, int* levels)
		{
			CollisionManifold2D** manifolds = island->CollisionManifolds.GetBuffer(out int manifoldsCount);
			Entry2D** entries = island->Entries.GetBuffer(out int entriesCount);
			for (int entryIdx = 0; entryIdx < entriesCount; ++entryIdx)
			{
				levels[entries[entryIdx]->Index] = int.MaxValue;
			}

			for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
			{
				Entry2D* rootA = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryA(scene));
				Entry2D* rootB = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryB(scene));
				if (rootA->Island == null)
				{
					levels[rootB->Index] = 0;
				}
				else if (rootB->Island == null)
				{
					levels[rootA->Index] = 0;
				}
			}

			// relax the levels along the contacts between moving bodies
			bool changed = true;
			for (int pass = 0; changed && pass < manifoldsCount; ++pass)
			{
				changed = false;
				for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
				{
					Entry2D* rootA = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryA(scene));
					Entry2D* rootB = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryB(scene));
					if (rootA->Island == null || rootB->Island == null)
					{
						continue;
					}

					int levelA = levels[rootA->Index];
					int levelB = levels[rootB->Index];
					if (levelA != int.MaxValue && levelA + 1 < levelB)
					{
						levels[rootB->Index] = levelA + 1;
						changed = true;
					}
					else if (levelB != int.MaxValue && levelB + 1 < levelA)
					{
						levels[rootA->Index] = levelB + 1;
						changed = true;
					}
				}
			}
		}

		/// <summary>
		/// Orders an island's contacts by their distance, in contacts, from the immovable bodies
		/// (statics, kinematics, colliders without body): first the contacts with an immovable
		/// side, then those of the bodies resting on them, and so on. A Gauss-Seidel pass in this
		/// order carries the support of the ground up a stack at once. Contacts of bodies that do
		/// not rest on anything come last; equal distances keep their order.
		/// </summary>
		private static void OrderIslandManifolds(Allocator allocator, Scene2D* scene, Island2D* island, int* levels)
		{
			CollisionManifold2D** manifolds = island->CollisionManifolds.GetBuffer(out int manifoldsCount);
			if (manifoldsCount < 2)
			{
				return;
			}

			ComputeIslandLevels(scene, island, levels);

			// sort keys: level in the high bits, the current position in the low bits
			long* keys = (long*) allocator.Alloc(sizeof(long) * manifoldsCount * 2, sizeof(long));
			CollisionManifold2D** ordered = (CollisionManifold2D**) (keys + manifoldsCount);
			for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
			{
				Entry2D* rootA = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryA(scene));
				Entry2D* rootB = GetRootEntry(scene, manifolds[manifoldIdx]->GetEntryB(scene));
				long level = rootA->Island == null || rootB->Island == null
					? 0
					: 1L + Math.Min(levels[rootA->Index], levels[rootB->Index]);
				keys[manifoldIdx] = (level << 32) | (uint) manifoldIdx;
			}

			new Span<long>(keys, manifoldsCount).Sort();
			for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
			{
				ordered[manifoldIdx] = manifolds[(int) (keys[manifoldIdx] & 0xFFFFFFFFL)];
			}
			Photon.Deterministic.Native.Utils.Copy(manifolds, ordered, sizeof(CollisionManifold2D*) * manifoldsCount);

			allocator.Free(keys);
		}

		/// <summary>
		/// Adds every joint constraint to the island of its bodies; joints of sleeping islands are
		/// left out.
		/// </summary>
		private static void Task_BuildJointIslands(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			ConstraintData* joints = scene->_jointConstraintData.GetBuffer(out int jointsCount);

			// added backwards, so the island lists (built by pushing at the head) keep creation order
			for (int jointIdx = jointsCount - 1; jointIdx >= 0; --jointIdx)
			{
				ConstraintData* constraint = joints + jointIdx;
				Island2D* island = GetJointEntryA(&constraint->JointCst)->Island;
				Entry2D* entryB = GetJointEntryB(&constraint->JointCst);
				if (island == null && entryB != null)
				{
					island = entryB->Island;
				}

				if (island != null)
				{
					island->AddJointConstraint(constraint);
				}
			}
		}

		// Tasks: velocity solver ------------------------------------------------------------------------

		/// <summary>
		/// Gauss-Seidel velocity solver of the legacy solver type: each island prepares and solves
		/// its contacts and joints for all the iterations in one go.
		/// </summary>
		private static void Task_VelocitySolverLegacyGS(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = frame.Context.Physics2D._scene;
			AtomicInt* indexer = (AtomicInt*) arg;
			bool useAngular = scene->CachedSettings.UseAngularVelocity;
			int iterations = scene->CachedSettings.SolverIterations;
			Island2D* islands = scene->_islands.GetBuffer();
			Allocator allocator = frame.Context.Allocator;
			int* levels = (int*) allocator.Alloc(sizeof(int) * Math.Max(1, scene->_entriesCount), sizeof(int));

			while (true)
			{
				int islandIdx = indexer->IncrementPost();
				if (islandIdx >= scene->_islands.Count) break;

				Island2D* island = islands + islandIdx;
				if (island->Ignore) continue;

				CollisionManifold2D** manifolds = island->CollisionManifolds.GetBuffer(out int manifoldsCount);
				for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
				{
					InitManifoldConstraints(scene, manifolds[manifoldIdx]);
				}

				for (ConstraintData* constraint = (ConstraintData*) island->JointConstraintHeadAdr;
				     constraint != null;
				     constraint = (ConstraintData*) constraint->NextInIslandAdr)
				{
					InitJointConstraint(scene, constraint);
				}

				for (int iteration = 0; iteration < iterations; ++iteration)
				{
					SolveIslandContacts(scene, island, useAngular);
					SolveIslandJoints(scene, island, useAngular);
				}

				AggregateIslandVelocities(scene, island, levels);
			}

			allocator.Free(levels);
		}

		/// <summary>
		/// Prepares the contact constraints of the solver manifolds.
		/// </summary>
		private static void Task_CollisionSolverInit(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			CollisionManifold2D** manifolds = scene->_collisionSolverManifolds.GetBuffer(out int manifoldsCount);

			TaskSlice* slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
			TaskSlicer slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerInitCollisionSolver, manifoldsCount, slices);
			while (slicer.Next(out TaskSlice slice))
			{
				for (int manifoldIdx = slice.StartInclusive; manifoldIdx < slice.EndExclusive; ++manifoldIdx)
				{
					InitManifoldConstraints(scene, manifolds[manifoldIdx]);
				}
			}
		}

		/// <summary>
		/// One velocity iteration over the contacts of every island; arg is the iteration's island
		/// indexer.
		/// </summary>
		private static void Task_CollisionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = frame.Context.Physics2D._scene;
			AtomicInt* indexer = (AtomicInt*) arg;
			bool useAngular = scene->CachedSettings.UseAngularVelocity;
			Island2D* islands = scene->_islands.GetBuffer();

			while (true)
			{
				int islandIdx = indexer->IncrementPost();
				if (islandIdx >= scene->_islands.Count) break;

				if (islands[islandIdx].Ignore == false)
				{
					SolveIslandContacts(scene, islands + islandIdx, useAngular);
				}
			}
		}

		/// <summary>
		/// Prepares the joint constraints.
		/// </summary>
		private static void Task_JointVelocitySolverInit(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			ConstraintData* joints = scene->_jointConstraintData.GetBuffer(out int jointsCount);

			TaskSlice* slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
			TaskSlicer slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerJointVelocitySolverInit, jointsCount, slices);
			while (slicer.Next(out TaskSlice slice))
			{
				for (int jointIdx = slice.StartInclusive; jointIdx < slice.EndExclusive; ++jointIdx)
				{
					InitJointConstraint(scene, joints + jointIdx);
				}
			}
		}

		/// <summary>
		/// One velocity iteration over the joints of every island; arg is the iteration's island
		/// indexer.
		/// </summary>
		private static void Task_JointVelocitySolverCompute(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = frame.Context.Physics2D._scene;
			AtomicInt* indexer = (AtomicInt*) arg;
			bool useAngular = scene->CachedSettings.UseAngularVelocity;
			Island2D* islands = scene->_islands.GetBuffer();

			while (true)
			{
				int islandIdx = indexer->IncrementPost();
				if (islandIdx >= scene->_islands.Count) break;

				if (islands[islandIdx].Ignore == false)
				{
					SolveIslandJoints(scene, islands + islandIdx, useAngular);
				}
			}
		}

		/// <summary>
		/// After the iterations: the support pass and the solved state of each island (see
		/// AggregateIslandVelocities).
		/// </summary>
		private static void Task_VelocitySolverAggregate(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Island2D* islands = scene->_islands.GetBuffer();
			int stride = GetThreadedSliceCount(frame);
			if (start >= scene->_islands.Count)
			{
				return;
			}

			Allocator allocator = frame.Context.Allocator;
			int* levels = (int*) allocator.Alloc(sizeof(int) * Math.Max(1, scene->_entriesCount), sizeof(int));
			for (int islandIdx = start; islandIdx < scene->_islands.Count; islandIdx += stride)
			{
				if (islands[islandIdx].Ignore == false)
				{
					AggregateIslandVelocities(scene, islands + islandIdx, levels);
				}
			}
			allocator.Free(levels);
		}

		/// <summary>
		/// Hands the solved bodies to the velocity integration, with their velocities kept in the
		/// range the fixed-point integration can use.
		/// </summary>
		private static void Task_VelocitySolverApply(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Entry2D** solverEntries = scene->_solverEntries.GetBuffer(out int solverEntriesCount);
			int stride = GetThreadedSliceCount(frame);

			for (int entryIdx = start; entryIdx < solverEntriesCount; entryIdx += stride)
			{
				Entry2D* entry = solverEntries[entryIdx];
				ClampPositionUsableSpace(&entry->Body->Velocity);
				entry->ShouldIntegrateVelocity = true;
			}
		}

		// Tasks: integration and position correction -------------------------------------------------

		/// <summary>
		/// Moves every awake body by its velocity (semi-implicit Euler) and applies its damping. A
		/// CCD body already moved to its first time of impact integrates the rest of the step.
		/// </summary>
		private static void Task_IntegrateVelocity(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Entry2D* entries = scene->DynamicEntries;
			int entriesCount = scene->DynamicEntriesCount;
			FP dt = scene->_deltaTime;
			bool useAngular = scene->CachedSettings.UseAngularVelocity;

			TaskSlice* slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
			TaskSlicer slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerIntegrateVelocity, entriesCount, slices);
			while (slicer.Next(out TaskSlice slice))
			{
				for (int offset = slice.StartInclusive; offset < slice.EndExclusive; ++offset)
				{
					Entry2D* entry = entries + offset;
					if (entry->HasCompoundRoot || entry->Ignore || entry->ShouldIntegrateVelocity == false || entry->Body == null ||
					    entry->Body->Status != PhysicsBodyStatus.Active)
					{
						continue;
					}

					FP entryDt = dt;
					if (entry->UseCCD && entry->FirstTimeOfImpact < FP._1)
					{
						entryDt = dt * (FP._1 - entry->FirstTimeOfImpact);
					}

					entry->IntegrateVelocity(entryDt, &scene->CachedSettings, true, useAngular);
					ClampPositionUsableSpace(&entry->Transform2D->Position);
				}
			}
		}

		/// <summary>
		/// Moves the bodies of each island out of the penetrations its contacts measured, by the
		/// PenetrationCorrection fraction of the depth beyond PenetrationAllowance, split by inverse
		/// mass.
		/// </summary>
		private static void Task_PenetrationCorrection(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Island2D* islands = scene->_islands.GetBuffer();
			FP allowance = scene->CachedSettings.PenetrationAllowance;
			FP correction = scene->CachedSettings.PenetrationCorrection;

			while (true)
			{
				int islandIdx = Interlocked.Increment(ref scene->_islandsProcessedCorrection) - 1;
				if (islandIdx >= scene->_islands.Count) break;

				Island2D* island = islands + islandIdx;
				if (island->Ignore) continue;

				CollisionManifold2D** manifolds = island->CollisionManifolds.GetBuffer(out int manifoldsCount);
				for (int manifoldIdx = 0; manifoldIdx < manifoldsCount; ++manifoldIdx)
				{
					CollisionManifold2D* manifold = manifolds[manifoldIdx];
					FP depth = manifold->Penetration - allowance;
					if (depth.RawValue <= 0)
					{
						continue;
					}

					Entry2D* rootA = GetRootEntry(scene, manifold->GetEntryA(scene));
					Entry2D* rootB = GetRootEntry(scene, manifold->GetEntryB(scene));
					FP massInverseA = rootA->Island != null ? rootA->Body->MassInverse : FP._0;
					FP massInverseB = rootB->Island != null ? rootB->Body->MassInverse : FP._0;
					FP massInverseSum = massInverseA + massInverseB;
					if (massInverseSum.RawValue <= 0)
					{
						continue;
					}

					FPVector2 push = manifold->Normal * (depth * correction / massInverseSum);
					if (massInverseA.RawValue > 0)
					{
						rootA->AccumulatedCorrection -= push * massInverseA;
					}
					if (massInverseB.RawValue > 0)
					{
						rootB->AccumulatedCorrection += push * massInverseB;
					}
				}

				ApplyIslandCorrections(island);
			}
		}

		private static void ApplyIslandCorrections(Island2D* island)
		{
			Entry2D** entries = island->Entries.GetBuffer(out int entriesCount);
			for (int entryIdx = 0; entryIdx < entriesCount; ++entryIdx)
			{
				ApplyCorrection(entries[entryIdx]);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void ApplyCorrection(Entry2D* entry)
		{
			if ((entry->AccumulatedCorrection.X.RawValue | entry->AccumulatedCorrection.Y.RawValue) != 0)
			{
				entry->Transform2D->Position += entry->AccumulatedCorrection;
				entry->AccumulatedCorrection = default;
				ClampPositionUsableSpace(&entry->Transform2D->Position);
			}
		}

		/// <summary>
		/// One position iteration, first part: each joint of an island computes how far its bodies
		/// must move to undo the PenetrationCorrection fraction of its error (split by inverse mass)
		/// and keeps the moves in ImpulsesA/ImpulsesB.Linear. arg is the iteration's island indexer.
		/// </summary>
		private static void Task_PositionSolverCompute(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = frame.Context.Physics2D._scene;
			AtomicInt* indexer = (AtomicInt*) arg;
			Island2D* islands = scene->_islands.GetBuffer();

			while (true)
			{
				int islandIdx = indexer->IncrementPost();
				if (islandIdx >= scene->_islands.Count) break;

				Island2D* island = islands + islandIdx;
				if (island->Ignore) continue;

				for (ConstraintData* constraint = (ConstraintData*) island->JointConstraintHeadAdr;
				     constraint != null;
				     constraint = (ConstraintData*) constraint->NextInIslandAdr)
				{
					ComputeJointPositionCorrection(scene, constraint);
				}
			}
		}

		private static void ComputeJointPositionCorrection(Scene2D* scene, ConstraintData* constraint)
		{
			constraint->ImpulsesA.Linear = default;
			constraint->ImpulsesB.Linear = default;

			JointConstraint* joint = &constraint->JointCst;
			FP weightSum = joint->MassInverseA + joint->MassInverseB;
			if (constraint->IgnorePositionSolver || weightSum.RawValue <= 0)
			{
				return;
			}

			FP allowance = scene->CachedSettings.PenetrationAllowance;
			FP correction = scene->CachedSettings.PenetrationCorrection;
			GetJointAnchors(joint, out FPVector2 anchorA, out FPVector2 anchorB);
			Joint* source = (Joint*) joint->JointAdr;

			// the move of B towards A that undoes the error; A moves the other way
			FPVector2 error;
			switch (joint->Type)
			{
				case JointType.DistanceJoint:
				{
					FPVector2 direction = GetJointDirection(anchorA, anchorB, out FP length);
					FP excess = default;
					if (length > source->DistanceJoint._maxDistance)
					{
						excess = length - source->DistanceJoint._maxDistance;
					}
					else if (length < source->DistanceJoint._minDistance)
					{
						excess = length - source->DistanceJoint._minDistance;
					}
					error = direction * excess;
					break;
				}

				case JointType.HingeJoint:
					error = anchorB - anchorA;
					break;

				case JointType.SpringJoint:
					constraint->SpringJointCst.SolvePositionConstraint(constraint, &constraint->SpringJointCst);
					return;

				default:
					return;
			}

			if (FPMath.Abs(error.X) <= allowance && FPMath.Abs(error.Y) <= allowance)
			{
				return;
			}

			FPVector2 move = error * (correction / weightSum);
			constraint->ImpulsesA.Linear = move * joint->MassInverseA;
			constraint->ImpulsesB.Linear = -move * joint->MassInverseB;
		}

		/// <summary>
		/// One position iteration, second part: sums the moves of each island's joints per body.
		/// </summary>
		private static void Task_PositionSolverAggregate(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = frame.Context.Physics2D._scene;
			AtomicInt* indexer = (AtomicInt*) arg;
			Island2D* islands = scene->_islands.GetBuffer();

			while (true)
			{
				int islandIdx = indexer->IncrementPost();
				if (islandIdx >= scene->_islands.Count) break;

				Island2D* island = islands + islandIdx;
				if (island->Ignore) continue;

				for (ConstraintData* constraint = (ConstraintData*) island->JointConstraintHeadAdr;
				     constraint != null;
				     constraint = (ConstraintData*) constraint->NextInIslandAdr)
				{
					JointConstraint* joint = &constraint->JointCst;
					if (joint->MassInverseA.RawValue > 0)
					{
						GetJointEntryA(joint)->AccumulatedCorrection += constraint->ImpulsesA.Linear;
					}

					Entry2D* entryB = GetJointEntryB(joint);
					if (entryB != null && joint->MassInverseB.RawValue > 0)
					{
						entryB->AccumulatedCorrection += constraint->ImpulsesB.Linear;
					}
				}
			}
		}

		/// <summary>
		/// One position iteration, last part: moves each solved body by its summed correction.
		/// </summary>
		private static void Task_PositionSolverApply(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = frame.Context.Physics2D._scene;
			Entry2D** solverEntries = scene->_solverEntries.GetBuffer(out int solverEntriesCount);
			int stride = GetThreadedSliceCount(frame);

			for (int entryIdx = start; entryIdx < solverEntriesCount; entryIdx += stride)
			{
				ApplyCorrection(solverEntries[entryIdx]);
			}
		}

		// Tasks: sleep ---------------------------------------------------------------------------------

		/// <summary>
		/// Counts for how long each awake body has moved slower than the sleep tolerances; a body
		/// not allowed to sleep keeps a zero count.
		/// </summary>
		private static void Task_SleepDetectionEntries(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Entry2D** solverEntries = scene->_solverEntries.GetBuffer(out int solverEntriesCount);
			FP dt = scene->_deltaTime;
			FP linearTolerance = scene->CachedSettings.LinearSleepTolerance;
			FP linearToleranceSqr = linearTolerance * linearTolerance;
			FP angularTolerance = scene->CachedSettings.AngularSleepToleranceInRad;

			TaskSlice* slices = stackalloc TaskSlice[frame.Context.TaskContext.SlicePerThreadMaxCount];
			TaskSlicer slicer = frame.Context.TaskContext.SlicePerThread(&scene->_taskData.IndexerSleepDetection, solverEntriesCount, slices);
			while (slicer.Next(out TaskSlice slice))
			{
				for (int entryIdx = slice.StartInclusive; entryIdx < slice.EndExclusive; ++entryIdx)
				{
					PhysicsBody2D* body = solverEntries[entryIdx]->Body;
					bool still = body->AllowSleeping &&
					             body->Velocity.SqrMagnitude <= linearToleranceSqr &&
					             FPMath.Abs(body->AngularVelocity) <= angularTolerance;
					body->SleepTime = still ? body->SleepTime + dt : FP._0;
				}
			}
		}

		/// <summary>
		/// Puts an island to sleep when all its bodies have been still for SleepTimeSec.
		/// </summary>
		private static void Task_SleepDetectionIslands(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Island2D* islands = scene->_islands.GetBuffer();
			FP sleepTime = scene->CachedSettings.SleepTimeSec;

			while (true)
			{
				int islandIdx = Interlocked.Increment(ref scene->_islandsProcessedSleepDetection) - 1;
				if (islandIdx >= scene->_islands.Count) break;

				Island2D* island = islands + islandIdx;
				if (island->Ignore) continue;

				Entry2D** entries = island->Entries.GetBuffer(out int entriesCount);
				FP minSleepTime = FP.UseableMax;
				for (int entryIdx = 0; entryIdx < entriesCount; ++entryIdx)
				{
					minSleepTime = FPMath.Min(minSleepTime, entries[entryIdx]->Body->SleepTime);
				}

				if (entriesCount == 0 || minSleepTime < sleepTime)
				{
					continue;
				}

				for (int entryIdx = 0; entryIdx < entriesCount; ++entryIdx)
				{
					PhysicsBody2D* body = entries[entryIdx]->Body;
					body->Sleep();
					body->SleepTime = FP._0;
					body->Velocity = default;
					body->AngularVelocity = default;
				}
			}
		}
	}
}
