/*
 * Finds when two shapes that do not overlap now would first touch during the step, with continuous
 * collision detection for fast bodies. TimeOfImpact samples the relative linear motion at evenly
 * spaced times, then bisects between the last clear sample and the first overlapping one. Overlaps
 * moves copies of each entry's narrow data along its velocity and runs the narrow checks at each
 * tested time, so the scene entries are never changed. Rotation is ignored, and a triangle of a
 * mesh counts as static.
 */
using Photon.Deterministic;
using System;

namespace Quantum.Physics3D
{
    internal static partial class Gjk3D
    {
        /// <summary>
        /// Time of impact of a manifold's pair over the step (the shapes do not overlap now): the
        /// shapes move with the linear velocities of their simulated bodies, sampled at steps
        /// shorter than half the smaller shape (at most MaxTimeOfImpactIterations samples), and
        /// the first overlapping sample is narrowed down by bisection (MaxRootFindingIterations
        /// halvings, or until the interval is within CCDDistanceTolerance of travel). On a
        /// collision <paramref name="result"/> holds the contact at the time of impact.
        /// </summary>
        public static unsafe TimeOfImpactResult TimeOfImpact(Scene3D* scene, CollisionManifoldInfo3D* info, Boolean detailed, CollisionResultInfo3D* result, out FP timeOfImpact)
        {
            // Set first so every Ignore return still leaves the out value defined.
            timeOfImpact = default;

            var settings = &scene->CachedSettings.CCDSettings;
            var dt       = scene->DeltaTime;
            var entryA   = info->EntryA;
            var entryB   = info->EntryB;
            var tri      = info->Tri;

            var velocityA = GetLinearVelocity(entryA);
            // A mesh triangle has no body, so B gets zero velocity and only A travels.
            var velocityB = tri != null ? default : GetLinearVelocity(entryB);
            var travel    = ((velocityA - velocityB) * dt).Magnitude;
            if (travel.RawValue <= 0 || dt.RawValue <= 0)
            {
                return TimeOfImpactResult.Ignore;
            }

            var size = GetCoreSize(entryA->Shape);
            if (tri == null)
            {
                size = FPMath.Min(size, GetCoreSize(entryB->Shape));
            }
            // The tolerance and the one-raw-unit floor keep the step above zero, which the
            // division below relies on. Example: a sphere of radius 1 with tolerance 0.01 gives a
            // step of 0.5.
            var step = FPMath.Max(size / 2, FPMath.Max(settings->CCDDistanceTolerance, FP.FromRaw(1)));

            // Continuing the example, a travel of 3 gives CeilToInt(6) = 6 samples, capped by
            // MaxTimeOfImpactIterations and never below 1.
            var samples = Math.Max(1, Math.Min(Math.Max(1, settings->MaxTimeOfImpactIterations), FPMath.CeilToInt(travel / step)));

            var low = FP._0;
            for (var k = 1; k <= samples; ++k)
            {
                // The last sample, where k equals samples, lands exactly on dt.
                var t = dt * k / samples;
                if (Overlaps(info, velocityA, velocityB, t, false, null) == false)
                {
                    // Advancing low keeps the bracket at the last clear time and the first
                    // overlapping time.
                    low = t;
                    continue;
                }

                var high = t;
                for (var i = 0; i < settings->MaxRootFindingIterations; ++i)
                {
                    // Converts the time interval into the distance travelled, so the stop test is
                    // in world units.
                    if ((high - low) * travel / dt <= settings->CCDDistanceTolerance)
                    {
                        break;
                    }

                    var mid = (low + high) / 2;
                    if (Overlaps(info, velocityA, velocityB, mid, false, null))
                    {
                        // High always stays at an overlapping time, so the reported time has a
                        // real contact.
                        high = mid;
                    }
                    else
                    {
                        low = mid;
                    }
                }

                if (detailed)
                {
                    *result = default;
                    Overlaps(info, velocityA, velocityB, high, true, result);
                }

                timeOfImpact = high;
                return TimeOfImpactResult.Collision;
            }

            return TimeOfImpactResult.Ignore;
        }

        private static unsafe FPVector3 GetLinearVelocity(Entry3D* entry)
        {
            var body = entry->Body3D;
            if (entry->HasDynamicBody == false || body->Status != PhysicsCommon.PhysicsBodyStatus.Active)
            {
                // Bodies that are not dynamic or not active count as stationary.
                return default;
            }

            return body->Velocity;
        }

        private static unsafe FP GetCoreSize(Shape3D* shape)
        {
            switch (shape->_type)
            {
                case Shape3DType.Sphere:
                    return shape->Sphere.Radius;
                case Shape3DType.Box:
                    var e = shape->Box._extents;
                    return FPMath.Min(e.X, FPMath.Min(e.Y, e.Z));
                case Shape3DType.Capsule:
                    return shape->Capsule.Radius;
                default:
                    // Shapes without a listed size return the largest value so they never shorten
                    // the step. If both shapes do this, only one sample is taken.
                    return FP.UseableMax;
            }
        }

        private static unsafe Boolean Overlaps(CollisionManifoldInfo3D* info, FPVector3 velocityA, FPVector3 velocityB, FP t, Boolean detailed, CollisionResultInfo3D* result)
        {
            var local = default(CollisionResultInfo3D);
            if (result == null)
            {
                result = &local;
            }

            // Works on copies of the narrow data, so moving them to time t leaves the entries
            // untouched.
            var narrowA = info->EntryA->Narrow;
            narrowA.Position += velocityA * t;

            if (info->Tri != null)
            {
                return NarrowChecks.Check(info->EntryA->Shape, &narrowA, info->Tri, detailed, info->EntryB->UseSmoothSphereMeshCollision, result);
            }

            var narrowB = info->EntryB->Narrow;
            narrowB.Position += velocityB * t;
            return NarrowChecks.Check(info->EntryA->Shape, info->EntryB->Shape, &narrowA, &narrowB, detailed, result);
        }
    }
}
