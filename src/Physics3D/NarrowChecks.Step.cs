using Photon.Deterministic;

namespace Quantum.Physics3D
{
    using System;

    internal partial class NarrowChecks
    {
        /// <summary>
        /// Narrow check of the pair (or shape and triangle) of a manifold; fills the manifold when
        /// <paramref name="detailed"/> is set. The entries of a pair are swapped first when the
        /// shape routines expect the other order (the manifold's normal then still points from its
        /// entry A to its entry B). A manifold that uses CCD and does not overlap now is swept over
        /// the step; if the shapes meet, its time of impact is when they first touch.
        /// </summary>
        public static unsafe Boolean Check(FrameThreadSafe frame, Scene3D* scene, CollisionManifoldInfo3D* info, Boolean detailed)
        {
            var manifold = info->Manifold;
            var result   = default(CollisionResultInfo3D);
            Boolean collided;

            if (info->Tri != null)
            {
                Assert.Check(info->EntryB->Shape->_type == Shape3DType.Mesh);
                collided = Check(info->EntryA->Shape, &info->EntryA->Narrow, info->Tri, detailed, info->EntryB->UseSmoothSphereMeshCollision, &result);
            }
            else
            {
                if (ShouldInvertShapes(info->EntryA->Shape, info->EntryB->Shape))
                {
                    info->InvertEntries(scene);
                }

                collided = Check(info->EntryA->Shape, info->EntryB->Shape, &info->EntryA->Narrow, &info->EntryB->Narrow, detailed, &result);
            }

            manifold->TimeOfImpact = default;
            if (collided == false && manifold->UsesCcd && scene->CachedSettings.CCDSettings.AllowCCD)
            {
                if (Gjk3D.TimeOfImpact(scene, info, detailed, &result, out var timeOfImpact) == Gjk3D.TimeOfImpactResult.Collision)
                {
                    collided = true;
                    manifold->TimeOfImpact = timeOfImpact;
                }
            }

            if (collided && detailed)
            {
                CollisionManifold3D.SetContacts(manifold, &result);
            }

            return collided;
        }

        public static class CapsuleBox
        {
            /// <summary>
            /// Iterations of the search of the capsule axis point closest to the box.
            /// </summary>
            private const int CLOSEST_POINT_ITERATIONS = 24;

            /// <summary>
            /// A capsule end that is this close (cosine of the angle) to the closest direction
            /// touches the same face, so the capsule rests on two points.
            /// </summary>
            private static FP SameFaceCos => FP.FromRaw(64880);

            /// <summary>
            /// Capsule against box. The capsule axis goes into the box's frame; when the axis stays
            /// outside the box the contact is between the axis point closest to the box and the
            /// box (plus the other end of the capsule when it lies along the same face), otherwise
            /// the capsule is pushed out along the box axis it penetrates least. The normal points
            /// from the capsule to the box.
            /// </summary>
            public static unsafe Boolean Check(FP capsuleExtent, FP capsuleRadius, FPVector3 boxExtents, NarrowData3D* capsuleNarrow, NarrowData3D* boxNarrow, Boolean detailed, CollisionResultInfo3D* result)
            {
                var up     = capsuleNarrow->RotatedUp * capsuleExtent;
                var center = capsuleNarrow->Position;

                var a = ToBox(boxNarrow, center + up);
                var b = ToBox(boxNarrow, center - up);
                var ab = b - a;

                // the squared distance to the box is convex along the axis: ternary search
                FP lo = FP._0, hi = FP._1;
                for (var i = 0; i < CLOSEST_POINT_ITERATIONS; ++i)
                {
                    var third = (hi - lo) / 3;
                    var t1    = lo + third;
                    var t2    = hi - third;
                    if (DistanceSquared(a + ab * t1, boxExtents) <= DistanceSquared(a + ab * t2, boxExtents))
                    {
                        hi = t2;
                    }
                    else
                    {
                        lo = t1;
                    }
                }

                var t       = (lo + hi) / 2;
                var closest = a + ab * t;
                var onBox   = Clamp(closest, boxExtents);
                var dist2   = (onBox - closest).SqrMagnitude;
                var radius2 = capsuleRadius * capsuleRadius;

                if (dist2 > radius2)
                {
                    return false;
                }

                if (detailed == false)
                {
                    return true;
                }

                if (dist2.RawValue > 0)
                {
                    var localNormal = FPVector3.Normalize(onBox - closest, out var distance);
                    var normal      = NarrowData3D.rotateFromLocalToWorld(ref *boxNarrow, localNormal);

                    result->Penetration = capsuleRadius - distance;
                    result->Normal      = normal;

                    // a capsule lying along a face touches it with both ends
                    var ends = 0;
                    for (var e = 0; e < 2; ++e)
                    {
                        var end   = e == 0 ? a : b;
                        var endOn = Clamp(end, boxExtents);
                        var dir   = FPVector3.Normalize(endOn - end, out var endDistance);
                        if (endDistance.RawValue > 0 && endDistance <= capsuleRadius && FPVector3.Dot(dir, localNormal) >= SameFaceCos)
                        {
                            ++ends;
                        }
                    }

                    if (ends == 2)
                    {
                        CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, a) + normal * capsuleRadius);
                        CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, b) + normal * capsuleRadius);
                    }
                    else
                    {
                        CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, closest) + normal * capsuleRadius);
                    }
                }
                else
                {
                    // the axis is inside the box: separate along the box axis of least penetration
                    var axis     = 0;
                    var sign     = 1;
                    var minDepth = FP.UseableMax;
                    for (var i = 0; i < 3; ++i)
                    {
                        var min = FPMath.Min(Get(a, i), Get(b, i)) - capsuleRadius;
                        var max = FPMath.Max(Get(a, i), Get(b, i)) + capsuleRadius;
                        var extent = Get(boxExtents, i);

                        var outPositive = extent - min;
                        if (outPositive < minDepth)
                        {
                            minDepth = outPositive;
                            axis     = i;
                            sign     = 1;
                        }

                        var outNegative = max + extent;
                        if (outNegative < minDepth)
                        {
                            minDepth = outNegative;
                            axis     = i;
                            sign     = -1;
                        }
                    }

                    // the capsule moves along push to get out, so the box lies the other way
                    var localPush = default(FPVector3);
                    Set(ref localPush, axis, sign);
                    var push = NarrowData3D.rotateFromLocalToWorld(ref *boxNarrow, localPush);

                    result->Penetration = minDepth;
                    result->Normal      = -push;

                    // the deeper end, or both when the capsule lies parallel to that face
                    var depthA = -Get(a, axis) * sign;
                    var depthB = -Get(b, axis) * sign;
                    if (FPMath.Abs(depthA - depthB) <= capsuleRadius / 4)
                    {
                        CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, a) - push * capsuleRadius);
                        CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, b) - push * capsuleRadius);
                    }
                    else
                    {
                        CollisionResultInfo3D.AddContactPoint(result, ToWorld(boxNarrow, depthA > depthB ? a : b) - push * capsuleRadius);
                    }
                }

                Assert.Check(result->ContactPointsCount > 0);
                Assert.Check(result->Penetration.RawValue >= 0);
                return true;
            }

            private static unsafe FPVector3 ToBox(NarrowData3D* box, FPVector3 point)
            {
                var d = point - box->Position;
                return new FPVector3(FPVector3.Dot(box->RotatedRight, d), FPVector3.Dot(box->RotatedUp, d), FPVector3.Dot(box->RotatedForward, d));
            }

            private static unsafe FPVector3 ToWorld(NarrowData3D* box, FPVector3 v)
            {
                return box->Position + NarrowData3D.rotateFromLocalToWorld(ref *box, v);
            }

            private static FPVector3 Clamp(FPVector3 p, FPVector3 extents)
            {
                return new FPVector3(FPMath.Clamp(p.X, -extents.X, extents.X), FPMath.Clamp(p.Y, -extents.Y, extents.Y), FPMath.Clamp(p.Z, -extents.Z, extents.Z));
            }

            private static FP DistanceSquared(FPVector3 p, FPVector3 extents)
            {
                return (Clamp(p, extents) - p).SqrMagnitude;
            }

            private static FP Get(FPVector3 v, int axis)
            {
                return axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
            }

            private static void Set(ref FPVector3 v, int axis, FP value)
            {
                if (axis == 0) v.X = value; else if (axis == 1) v.Y = value; else v.Z = value;
            }
        }
    }
}
