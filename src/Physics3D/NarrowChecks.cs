/*
 * Decides whether two 3D collision shapes overlap, using deterministic fixed-point math. When
 * asked for detail, it also writes penetration depth, a normal and world-space contact points into
 * a CollisionResultInfo3D. Check routes a shape pair, or a shape and one counter-clockwise mesh
 * triangle, to a nested class for that pair. Each handler reads per-body data precomputed in
 * NarrowData3D (position, rotated axes, inverse rotation, box planes and edges), so that data must
 * match the pose being tested. Each mixed pair is handled in one order only, and
 * ShouldInvertShapes tells a caller when to swap the shapes first; LinecastBody separately casts a
 * segment at one sphere, box or capsule and fills a Hit3D.
 */
using Photon.Deterministic;

namespace Quantum.Physics3D
{
    using System;
    using System.Runtime.CompilerServices;

    internal partial class NarrowChecks
    {
        /// <summary>
        /// Builds one switch key from both type bytes, with A's in the low bits and B's shifted up
        /// by 16, so a pair and its reverse give different keys. The case that reads
        /// shapeA-&gt;Sphere and shapeB-&gt;Box has key 0x20001, while the same two shapes in the
        /// other order give 0x10002, which has no case. A caller holding the reverse order must
        /// swap the shapes first, and ShouldInvertShapes reports when to do so. The returned
        /// Boolean is the overlap answer; how much of result gets written depends on detailed and
        /// on the handler.
        /// </summary>
        public static unsafe Boolean Check(Shape3D* shapeA, Shape3D* shapeB, NarrowData3D* aNarrow, NarrowData3D* bNarrow, Boolean detailed, CollisionResultInfo3D* result)
        {
            // Casting each enum to Byte before combining keeps each type to eight bits, so the
            // shifted B byte cannot run into A's. The hex comment on each case spells out the key
            // it matches.
            switch ((Byte)shapeA->_type | ((Byte)shapeB->_type << 16))
            {
                case 65537: //0x10001
                    // Spheres need no orientation, so only the two radii and centre positions are
                    // passed; nothing else is read from aNarrow or bNarrow here.
                    return SphereSphere.Check(shapeA->Sphere.Radius, aNarrow->Position, shapeB->Sphere.Radius, bNarrow->Position, detailed, result);
                case 131073: //0x20001
                    // The sphere side needs only its centre. The box side gets its whole
                    // NarrowData3D because the box test reads the rotated axes as well as the
                    // position.
                    return SphereBox.Check(shapeA->Sphere.Radius, aNarrow->Position, shapeB->Box.Extents, bNarrow, detailed, result);
                case 131074: //0x20002
                    // Box-box needs both NarrowData3D records: the rotated axes and positions for
                    // the axis tests, and the precomputed rotated planes and edges for contact
                    // generation.
                    return BoxBox.Check(shapeA->Box.Extents, shapeB->Box.Extents, aNarrow, bNarrow, detailed, result);
                case 65568: //0x10020
                    // Capsule-sphere takes the capsule's radius before its extent. CapsuleCapsule
                    // and CapsuleBox take extent before radius, so argument order has to be
                    // checked per handler when these calls are edited.
                    return CapsuleSphere.Check(shapeA->Capsule.Radius, shapeA->Capsule.Extent, shapeB->Sphere.Radius, aNarrow, bNarrow->Position, detailed, result);
                case 2097184: //0x200020
                    // Each capsule is passed as extent then radius, and both NarrowData3D records
                    // supply position and rotation for building the two axis segments.
                    return CapsuleCapsule.Check(shapeA->Capsule.Extent, shapeA->Capsule.Radius, shapeB->Capsule.Extent, shapeB->Capsule.Radius, aNarrow, bNarrow, detailed, result);
                case 131104: //0x20020
                    return CapsuleBox.Check(shapeA->Capsule.Extent, shapeA->Capsule.Radius, shapeB->Box.Extents, aNarrow, bNarrow, detailed, result);
                default:
                    // Any key without a case trips the assert with both type values and then
                    // reports no collision. This includes a handled pair given in the reverse
                    // order.
                    Assert.Check(false, "Shape types '{0}' and '{1}' do not have a narrow collision check.", shapeA->_type, shapeB->_type);
                    return false;
            }
        }

        /// <summary>
        /// Mesh variant of the dispatch. The key is the single shape's type byte, since the other
        /// side is a triangle by signature. useSmoothSphereMeshCollision reaches only the sphere
        /// and capsule handlers, where it makes the contact the plane projection rather than the
        /// clamped nearest triangle point; the box handler takes no such flag.
        /// </summary>
        public static unsafe Boolean Check(Shape3D* shape, NarrowData3D* narrow, TriangleCCW* tri, Boolean detailed, Boolean useSmoothSphereMeshCollision, CollisionResultInfo3D* result)
        {
            switch ((Byte)shape->_type)
            {
                case (Byte)Shape3DType.Sphere:
                    return SphereTriangle.Check(shape->Sphere.Radius, narrow->Position, tri, detailed, useSmoothSphereMeshCollision, result);
                case (Byte)Shape3DType.Box:
                    return BoxTriangle.Check(shape->Box.Extents, narrow, tri, detailed, result);
                case (Byte)Shape3DType.Capsule:
                    return CapsuleTriangle.Check(shape->Capsule.Radius, shape->Capsule.Extent, narrow, tri, detailed, useSmoothSphereMeshCollision, result);
                default:
                    // A shape type without a triangle handler trips the assert and reports no
                    // collision.
                    Assert.Check(false, "Shape types '{0}' and mesh do not have a narrow collision check.", shape->_type);
                    return false;
            }
        }

        /// <summary>
        /// Tells whether a pair must be swapped before Check can handle it, using Check's key
        /// layout. It is true when B's byte has bit 0x20 (0x200000 in the key), when A's byte has
        /// bit 0x4, or for exactly 0x10002. Against Check's cases, 0x10002 is the reverse of the
        /// sphere-box key 0x20001, and each capsule case has 0x20 in A's byte, so 0x20 in B's byte
        /// marks a capsule on the B side. The capsule-capsule key 0x200020 matches too, and
        /// swapping it gives the same key.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe Boolean ShouldInvertShapes(Shape3D* shapeA, Shape3D* shapeB)
        {
            // The packing matches Check exactly, so the masks below test A's byte in the low half
            // and B's byte in the high half.
            var types = (Byte)shapeA->_type | ((Byte)shapeB->_type << 16);

            return ((0x200000 & types) == 0x200000
                 || (     0x4 & types) == 0x4)
                || (types == 0x10002);
        }

        /// <summary>
        /// Box-box test by separating axes, followed by contact generation. Work is done in world
        /// orientation with A's centre as the origin: B's precomputed planes and edges are shifted
        /// by the centre offset, while A's are used as stored. The axis tests decide early
        /// rejection and, when detailed, the penetration and normal. The clipping step decides the
        /// contact points and whether a collision is reported at all.
        /// </summary>
        public static class BoxBox
        {
            /// <summary>
            /// Threshold for the edge-cross axes. An axis pair is tested only when its entry in
            /// absPlus (|dot| plus 66 raw) is below this value. A larger entry means the two axes
            /// are nearly parallel, their cross product is nearly zero, and the test is skipped.
            /// </summary>
            static FP allowedDotDiff
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => FP.FromRaw(63570L);
            }

            /// <summary>
            /// Scale applied to box extents before the point-in-box checks of contact generation.
            /// It is slightly above one, so points that land on a face, or just past it through
            /// rounding, still count as inside.
            /// </summary>
            static FP extentsExpansionMultiplier
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get => FP.FromRaw(66847L);
            }

            /// <summary>
            /// Runs fifteen axis tests in a fixed order: A's three face axes, B's three, then the
            /// nine cross products of one axis from each box. Each test forms d = A's half-size on
            /// the axis + B's half-size on the axis - |centre offset on the axis| and returns false
            /// as soon as d &lt;= 0. Even when detailed is false the method goes on to contact
            /// generation and reports overlap only if a contact point results, so narrowResult gets
            /// contact points in both modes.
            /// </summary>
            public static unsafe Boolean Check(FPVector3 aExtents, FPVector3 bExtents, NarrowData3D* aNarrow, NarrowData3D* bNarrow, Boolean detailed, CollisionResultInfo3D* narrowResult)
            {
                // rot[i][j] is the dot product of A's axis i with B's axis j, in the order right,
                // up, forward. This is B's orientation expressed in A's frame, so rows index A's
                // axes and columns index B's.
                var rot   = new RotationMatrix();
                rot.e_0_0 = FPVector3.Dot(aNarrow->RotatedRight, bNarrow->RotatedRight);
                rot.e_0_1 = FPVector3.Dot(aNarrow->RotatedRight, bNarrow->RotatedUp);
                rot.e_0_2 = FPVector3.Dot(aNarrow->RotatedRight, bNarrow->RotatedForward);
                rot.e_1_0 = FPVector3.Dot(aNarrow->RotatedUp, bNarrow->RotatedRight);
                rot.e_1_1 = FPVector3.Dot(aNarrow->RotatedUp, bNarrow->RotatedUp);
                rot.e_1_2 = FPVector3.Dot(aNarrow->RotatedUp, bNarrow->RotatedForward);
                rot.e_2_0 = FPVector3.Dot(aNarrow->RotatedForward, bNarrow->RotatedRight);
                rot.e_2_1 = FPVector3.Dot(aNarrow->RotatedForward, bNarrow->RotatedUp);
                rot.e_2_2 = FPVector3.Dot(aNarrow->RotatedForward, bNarrow->RotatedForward);

                // absPlus holds |rot| plus 66 raw in each entry. Half-sizes are projected with
                // these slightly enlarged values, so rounding cannot make a box look thinner than
                // it is. Near-parallel pairs also never collapse an edge-cross term to exactly
                // zero. Centre distances below still use the signed rot.
                var absPlus = new RotationMatrix();
                absPlus.e_0_0.RawValue = FPMath.Abs(rot.e_0_0).RawValue + 66;
                absPlus.e_0_1.RawValue = FPMath.Abs(rot.e_0_1).RawValue + 66;
                absPlus.e_0_2.RawValue = FPMath.Abs(rot.e_0_2).RawValue + 66;
                absPlus.e_1_0.RawValue = FPMath.Abs(rot.e_1_0).RawValue + 66;
                absPlus.e_1_1.RawValue = FPMath.Abs(rot.e_1_1).RawValue + 66;
                absPlus.e_1_2.RawValue = FPMath.Abs(rot.e_1_2).RawValue + 66;
                absPlus.e_2_0.RawValue = FPMath.Abs(rot.e_2_0).RawValue + 66;
                absPlus.e_2_1.RawValue = FPMath.Abs(rot.e_2_1).RawValue + 66;
                absPlus.e_2_2.RawValue = FPMath.Abs(rot.e_2_2).RawValue + 66;

                // penetration starts at the largest FP so the first overlapping axis always
                // replaces it. When detailed is false neither penetration nor normal is ever
                // updated.
                var  penetration = FP.MaxValue;
                FP   extents, radius, d;
                var  normal = FPVector3.Zero;
                // translation runs from A's centre to B's centre. t is that vector in A's local
                // axes, so t.X, t.Y and t.Z are the centre distances along A's right, up and
                // forward.
                var translation = (bNarrow->Position - aNarrow->Position);
                var t = new FPVector3(FPVector3.Dot(translation, aNarrow->RotatedRight), FPVector3.Dot(translation, aNarrow->RotatedUp),
                                      FPVector3.Dot(translation, aNarrow->RotatedForward));


                // Axis one is A's right. A contributes its X extent directly, and B contributes
                // each of its extents weighted by how much that B axis lines up with A's right.
                // Example: two unrotated boxes of extents (1,1,1) with B 1.5 along A's right give
                // radius about 1 and d = 1 + 1 - 1.5 = 0.5. That becomes the first penetration
                // with normal A's right.
                extents = aExtents.X;
                radius  = bExtents.X * absPlus.e_0_0 + bExtents.Y * absPlus.e_0_1 + bExtents.Z * absPlus.e_0_2;
                d       = extents + radius - FPMath.Abs(t.X);
                // A d of zero or less means the projections only touch or are apart; either way it
                // is a separating axis and the boxes do not collide.
                if (d <= 0) return false;
                // Only a strictly smaller overlap replaces the stored one. On ties the earlier
                // axis keeps the normal, so the order of these tests decides ties.
                if (detailed && d < penetration)
                {
                    penetration = d;
                    normal = aNarrow->RotatedRight;
                }

                // Axis two is A's up: A's Y extent against B's extents weighted by row 1 of
                // absPlus, with distance along t.Y.
                extents = aExtents.Y;
                radius  = bExtents.X * absPlus.e_1_0 + bExtents.Y * absPlus.e_1_1 + bExtents.Z * absPlus.e_1_2;
                d       = extents + radius - FPMath.Abs(t.Y);
                if (d <= 0) return false;
                if (detailed && d < penetration)
                {
                    penetration = d;
                    normal = aNarrow->RotatedUp;
                }

                // Axis three is A's forward, using row 2 of absPlus and t.Z. After it all three of
                // A's face axes have overlapped.
                extents = aExtents.Z;
                radius  = bExtents.X * absPlus.e_2_0 + bExtents.Y * absPlus.e_2_1 + bExtents.Z * absPlus.e_2_2;
                d       = extents + radius - FPMath.Abs(t.Z);
                if (d <= 0) return false;
                if (detailed && d < penetration)
                {
                    penetration = d;
                    normal = aNarrow->RotatedForward;
                }

                // Axes four to six are B's face axes. A's extents are weighted by column j of
                // absPlus, and the centre distance is t dotted with column j of rot, which is the
                // translation measured along B's axis j. Here j is B's right.
                extents = aExtents.X * absPlus.e_0_0 + aExtents.Y * absPlus.e_1_0 + aExtents.Z * absPlus.e_2_0;
                radius  = bExtents.X;
                d       = extents + radius - FPMath.Abs(t.X * rot.e_0_0 + t.Y * rot.e_1_0 + t.Z * rot.e_2_0);
                if (d <= 0) return false;
                if (detailed && d < penetration)
                {
                    penetration = d;
                    normal = bNarrow->RotatedRight;
                }

                // B's up axis: column 1 of absPlus for A's half-size and column 1 of rot for the
                // distance.
                extents = aExtents.X * absPlus.e_0_1 + aExtents.Y * absPlus.e_1_1 + aExtents.Z * absPlus.e_2_1;
                radius  = bExtents.Y;
                d       = extents + radius - FPMath.Abs(t.X * rot.e_0_1 + t.Y * rot.e_1_1 + t.Z * rot.e_2_1);
                if (d <= 0) return false;
                if (detailed && d < penetration)
                {
                    penetration = d;
                    normal = bNarrow->RotatedUp;
                }

                // B's forward axis, the last face axis. It uses column 2 of absPlus and rot.
                extents = aExtents.X * absPlus.e_0_2 + aExtents.Y * absPlus.e_1_2 + aExtents.Z * absPlus.e_2_2;
                radius  = bExtents.Z;
                d       = extents + radius - FPMath.Abs(t.X * rot.e_0_2 + t.Y * rot.e_1_2 + t.Z * rot.e_2_2);
                if (d <= 0) return false;
                if (detailed && d < penetration)
                {
                    penetration = d;
                    normal = bNarrow->RotatedForward;
                }

                // Edge-cross axes A_i × B_j follow, each tested only when absPlus[i][j] is below
                // allowedDotDiff. The half-size and distance terms project onto the cross product
                // written in A's frame without forming it. Here the axis is A right × B right,
                // which in A's frame is (0, -rot e_2_0, rot e_1_0); dotting t with it gives the
                // distance term below.
                if (absPlus.e_0_0 < allowedDotDiff)
                {
                    extents = aExtents.Y * absPlus.e_2_0 + aExtents.Z * absPlus.e_1_0;
                    radius  = bExtents.Y * absPlus.e_0_2 + bExtents.Z * absPlus.e_0_1;
                    d       = extents + radius - FPMath.Abs(t.Z * rot.e_1_0 - t.Y * rot.e_2_0);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        // The cross product is formed only when it could become the normal, and it
                        // stays unnormalised. Its length is the sine of the angle between the two
                        // axes, the same factor that scales d on this axis.
                        var edge = FPVector3.Cross(aNarrow->RotatedRight, bNarrow->RotatedRight);
                        // A cross product whose squared length is 66 raw or less is refused as a
                        // normal, and the previous axis stays. The axis still took part in the
                        // separation test above.
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // A right × B up, which is (0, -rot e_2_1, rot e_1_1) in A's frame. B's half-size
                // uses the X and Z extents because B's up contributes nothing along this axis.
                if (absPlus.e_0_1 < allowedDotDiff)
                {
                    extents = aExtents.Y * absPlus.e_2_1 + aExtents.Z * absPlus.e_1_1;
                    radius  = bExtents.X * absPlus.e_0_2 + bExtents.Z * absPlus.e_0_0;
                    d       = extents + radius - FPMath.Abs(t.Z * rot.e_1_1 - t.Y * rot.e_2_1);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedRight, bNarrow->RotatedUp);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // A right × B forward; B's half-size now uses the X and Y extents.
                if (absPlus.e_0_2 < allowedDotDiff)
                {
                    extents = aExtents.Y * absPlus.e_2_2 + aExtents.Z * absPlus.e_1_2;
                    radius  = bExtents.X * absPlus.e_0_1 + bExtents.Y * absPlus.e_0_0;
                    d       = extents + radius - FPMath.Abs(t.Z * rot.e_1_2 - t.Y * rot.e_2_2);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedRight, bNarrow->RotatedForward);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // A up × B right, which is (rot e_2_0, 0, -rot e_0_0) in A's frame. That is why
                // the distance term pairs t.X with e_2_0 and t.Z with e_0_0, and A's half-size
                // skips its Y extent.
                if (absPlus.e_1_0 < allowedDotDiff)
                {
                    extents = aExtents.X * absPlus.e_2_0 + aExtents.Z * absPlus.e_0_0;
                    radius  = bExtents.Y * absPlus.e_1_2 + bExtents.Z * absPlus.e_1_1;
                    d       = extents + radius - FPMath.Abs(t.X * rot.e_2_0 - t.Z * rot.e_0_0);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedUp, bNarrow->RotatedRight);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // A up × B up; A's half-size again skips its Y extent and B's skips its Y extent.
                if (absPlus.e_1_1 < allowedDotDiff)
                {
                    extents = aExtents.X * absPlus.e_2_1 + aExtents.Z * absPlus.e_0_1;
                    radius  = bExtents.X * absPlus.e_1_2 + bExtents.Z * absPlus.e_1_0;
                    d       = extents + radius - FPMath.Abs(t.X * rot.e_2_1 - t.Z * rot.e_0_1);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedUp, bNarrow->RotatedUp);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // A up × B forward; B's half-size uses X and Y because B's forward lies along its
                // own third axis.
                if (absPlus.e_1_2 < allowedDotDiff)
                {
                    extents = aExtents.X * absPlus.e_2_2 + aExtents.Z * absPlus.e_0_2;
                    radius  = bExtents.X * absPlus.e_1_1 + bExtents.Y * absPlus.e_1_0;
                    d       = extents + radius - FPMath.Abs(t.X * rot.e_2_2 - t.Z * rot.e_0_2);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedUp, bNarrow->RotatedForward);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // A forward × B right, which is (-rot e_1_0, rot e_0_0, 0) in A's frame, so only
                // t.X and t.Y enter the distance and A's Z extent drops out.
                if (absPlus.e_2_0 < allowedDotDiff)
                {
                    extents = aExtents.X * absPlus.e_1_0 + aExtents.Y * absPlus.e_0_0;
                    radius  = bExtents.Y * absPlus.e_2_2 + bExtents.Z * absPlus.e_2_1;
                    d       = extents + radius - FPMath.Abs(t.Y * rot.e_0_0 - t.X * rot.e_1_0);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedForward, bNarrow->RotatedRight);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // A forward × B up; the distance again uses only t.X and t.Y.
                if (absPlus.e_2_1 < allowedDotDiff)
                {
                    extents = aExtents.X * absPlus.e_1_1 + aExtents.Y * absPlus.e_0_1;
                    radius  = bExtents.X * absPlus.e_2_2 + bExtents.Z * absPlus.e_2_0;
                    d       = extents + radius - FPMath.Abs(t.Y * rot.e_0_1 - t.X * rot.e_1_1);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedForward, bNarrow->RotatedUp);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                // The last edge axis, A forward × B forward. If it also overlaps, no axis
                // separated the boxes and contact generation decides the outcome.
                if (absPlus.e_2_2 < allowedDotDiff)
                {
                    extents = aExtents.X * absPlus.e_1_2 + aExtents.Y * absPlus.e_0_2;
                    radius  = bExtents.X * absPlus.e_2_1 + bExtents.Y * absPlus.e_2_0;
                    d       = extents + radius - FPMath.Abs(t.Y * rot.e_0_2 - t.X * rot.e_1_2);
                    if (d <= 0) return false;
                    if (detailed && d < penetration)
                    {
                        var edge = FPVector3.Cross(aNarrow->RotatedForward, bNarrow->RotatedForward);
                        if (edge.SqrMagnitude.RawValue > 66)
                        {
                            normal = edge;
                            penetration = d;
                        }
                    }
                }

                //
                // general manifold generation

                var planesBRotated = GetPlanesBox(bNarrow->BoxPlanesRotated, ref translation);

                // B's edges get the same shift by translation as B's planes, which puts B's
                // geometry in A's centre-relative frame. A's rotated planes and edges are passed
                // as stored because A sits at that frame's origin.
                var edgesBRotated = GetEdgesBox(bNarrow->BoxEdgesRotated, ref translation);

                // Fills narrowResult directly. A non-detailed run stops at the first contact
                // point, and a detailed run stops once four are stored. If no edge crosses a face
                // it can fall back to one point when one box's tested corners all lie inside the
                // other.
                GetContactPoints(ref aNarrow->BoxPlanesRotated, ref planesBRotated, ref aNarrow->BoxEdgesRotated, ref edgesBRotated,
                                 aExtents, bExtents, aNarrow, bNarrow, ref translation, narrowResult, detailed);

                // Overlap on every axis with no resulting contact point is still reported as no
                // collision. The manifold has the final word, not the axis tests alone.
                if (narrowResult->ContactPointsCount == 0)
                {
                    return false;
                }
                else if (detailed)
                {
                    // Flips the normal to point from A toward B, the direction of translation.
                    // Face axes and cross products carry no sign of their own.
                    if (FPVector3.Dot(translation, normal) < 0) normal = -normal;

                    narrowResult->Penetration = penetration;
                    // Normalising here is what makes the stored edge-cross normals unit length.
                    // The face axes are used as given.
                    narrowResult->Normal = normal.Normalized;

                    Assert.Check(narrowResult->ContactPointsCount > 0);
                    Assert.Check(narrowResult->Penetration.RawValue >= 0);
                }

                return true;
            }

            /// <summary>
            /// Adds translation to both endpoints of all twelve edges e_00 to e_11 and returns the
            /// result. BoxBox.Check uses it to move B's edges into A's centre-relative frame before
            /// clipping.
            /// </summary>
            static CustomEdgesBox GetEdgesBox(CustomEdgesBox edges, ref FPVector3 translation)
            {
                edges.e_00.start.X += translation.X;
                edges.e_00.start.Y += translation.Y;
                edges.e_00.start.Z += translation.Z;

                edges.e_00.end.X += translation.X;
                edges.e_00.end.Y += translation.Y;
                edges.e_00.end.Z += translation.Z;

                edges.e_01.start.X += translation.X;
                edges.e_01.start.Y += translation.Y;
                edges.e_01.start.Z += translation.Z;

                edges.e_01.end.X += translation.X;
                edges.e_01.end.Y += translation.Y;
                edges.e_01.end.Z += translation.Z;

                edges.e_02.start.X += translation.X;
                edges.e_02.start.Y += translation.Y;
                edges.e_02.start.Z += translation.Z;

                edges.e_02.end.X += translation.X;
                edges.e_02.end.Y += translation.Y;
                edges.e_02.end.Z += translation.Z;

                edges.e_03.start.X += translation.X;
                edges.e_03.start.Y += translation.Y;
                edges.e_03.start.Z += translation.Z;

                edges.e_03.end.X += translation.X;
                edges.e_03.end.Y += translation.Y;
                edges.e_03.end.Z += translation.Z;

                edges.e_04.start.X += translation.X;
                edges.e_04.start.Y += translation.Y;
                edges.e_04.start.Z += translation.Z;

                edges.e_04.end.X += translation.X;
                edges.e_04.end.Y += translation.Y;
                edges.e_04.end.Z += translation.Z;

                edges.e_05.start.X += translation.X;
                edges.e_05.start.Y += translation.Y;
                edges.e_05.start.Z += translation.Z;

                edges.e_05.end.X += translation.X;
                edges.e_05.end.Y += translation.Y;
                edges.e_05.end.Z += translation.Z;

                edges.e_06.start.X += translation.X;
                edges.e_06.start.Y += translation.Y;
                edges.e_06.start.Z += translation.Z;

                edges.e_06.end.X += translation.X;
                edges.e_06.end.Y += translation.Y;
                edges.e_06.end.Z += translation.Z;

                edges.e_07.start.X += translation.X;
                edges.e_07.start.Y += translation.Y;
                edges.e_07.start.Z += translation.Z;

                edges.e_07.end.X += translation.X;
                edges.e_07.end.Y += translation.Y;
                edges.e_07.end.Z += translation.Z;

                edges.e_08.start.X += translation.X;
                edges.e_08.start.Y += translation.Y;
                edges.e_08.start.Z += translation.Z;

                edges.e_08.end.X += translation.X;
                edges.e_08.end.Y += translation.Y;
                edges.e_08.end.Z += translation.Z;

                edges.e_09.start.X += translation.X;
                edges.e_09.start.Y += translation.Y;
                edges.e_09.start.Z += translation.Z;

                edges.e_09.end.X += translation.X;
                edges.e_09.end.Y += translation.Y;
                edges.e_09.end.Z += translation.Z;

                edges.e_10.start.X += translation.X;
                edges.e_10.start.Y += translation.Y;
                edges.e_10.start.Z += translation.Z;

                edges.e_10.end.X += translation.X;
                edges.e_10.end.Y += translation.Y;
                edges.e_10.end.Z += translation.Z;

                edges.e_11.start.X += translation.X;
                edges.e_11.start.Y += translation.Y;
                edges.e_11.start.Z += translation.Z;

                edges.e_11.end.X += translation.X;
                edges.e_11.end.Y += translation.Y;
                edges.e_11.end.Z += translation.Z;

                return edges;
            }

            /// <summary>
            /// Only each plane's point is moved. The normals are directions and stay valid under a
            /// pure translation.
            /// </summary>
            static CustomPlanesBox GetPlanesBox(CustomPlanesBox planes, ref FPVector3 translation)
            {
                planes.p_0.pointOnPlane += translation;
                planes.p_1.pointOnPlane += translation;
                planes.p_2.pointOnPlane += translation;
                planes.p_3.pointOnPlane += translation;
                planes.p_4.pointOnPlane += translation;
                planes.p_5.pointOnPlane += translation;

                return planes;
            }

            /// <summary>
            /// Runs in two passes. First B's edges are clipped on A's planes, keeping points inside
            /// A. Then, if that found nothing or a detailed manifold has fewer than four points,
            /// A's edges are clipped on B's planes, keeping points inside B. Only if both passes
            /// come up empty does it test containment, reporting B's centre when B's tested corners
            /// all lie in A, else A's centre when A's lie in B.
            /// </summary>
            static unsafe void GetContactPoints(ref CustomPlanesBox planesA, ref CustomPlanesBox planesB, ref CustomEdgesBox edgesA, ref CustomEdgesBox edgesB,
                                                FPVector3 aExtents, FPVector3 bExtents, NarrowData3D* boxNarrowA, NarrowData3D* boxNarrowB, ref FPVector3 boxAToBoxBOffset,
                                                CollisionResultInfo3D* narrowResult, Boolean detailedManifold)
            {
                var point = FPVector3.Zero;

                // The first pass uses the zero vector point as the offset, because A's box is
                // centred at this frame's origin. Kept points are moved to world space by adding
                // A's position.
                GetContactPointPlaneEdge(ref planesA, ref edgesB, aExtents, boxNarrowA, ref point, ref boxNarrowA->Position, narrowResult, detailedManifold);

                // A non-detailed run that already has a point skips the second pass, since one
                // point is enough to report overlap. The second pass passes the A-to-B offset so
                // the inside test is made around B's centre. Its points are still shifted by A's
                // position, which is correct because both passes work relative to A's centre.
                if (narrowResult->ContactPointsCount == 0 || (detailedManifold && narrowResult->ContactPointsCount < 4))
                    GetContactPointPlaneEdge(ref planesB, ref edgesA, bExtents, boxNarrowB, ref boxAToBoxBOffset, ref boxNarrowA->Position, narrowResult, detailedManifold);

                // Any clipped point ends the method here. The containment fallback below runs only
                // when no edge crossed a face inside the other box.
                if (narrowResult->ContactPointsCount > 0) return;

                // If B's tested corners all lie inside A (offset zero), the single contact is B's
                // centre in world space, A's position plus the A-to-B offset.
                if (BoxInAABB(ref edgesB, aExtents, boxNarrowA, ref point))
                {
                    var pos = boxAToBoxBOffset + boxNarrowA->Position;

                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                }
                else if (BoxInAABB(ref edgesA, bExtents, boxNarrowB, ref boxAToBoxBOffset))
                {
                    // A's tested corners all lie inside B, so the contact is A's centre.
                    CollisionResultInfo3D.AddContactPoint(narrowResult, boxNarrowA->Position);
                }
            }

            /// <summary>
            /// Tests all 72 plane-edge pairs in a fixed order: plane p_0 with edges e_00 to e_11,
            /// then p_1, and so on to p_5. A crossing is kept only if it lies inside the box that
            /// owns the planes, after subtracting offset and applying that box's inverse rotation.
            /// Kept points get boxAPosition added to reach world space. A non-detailed run returns
            /// after the first point and a detailed one after the fourth, so this order decides
            /// which points survive.
            /// </summary>
            static unsafe void GetContactPointPlaneEdge(ref CustomPlanesBox planes, ref CustomEdgesBox edges, FPVector3 extents, NarrowData3D* boxNarrow, ref FPVector3 offset, ref FPVector3 boxAPosition, CollisionResultInfo3D* narrowResult, Boolean detailedManifold)
            {
                // Expanding the extents lets crossings that fall exactly on a face, or slightly
                // past it through rounding, pass the inside test.
                var extentsExpanded = extents*extentsExpansionMultiplier;

                // intersection is reused for every pair. ClipToPlane writes it only on success,
                // and the && skips the inside test when clipping failed, so a stale value is never
                // checked.
                var intersection = FPVector3.Zero;

                // A face plane extends past the face, so an edge can cross it well outside the
                // box. The inside test drops those crossings and keeps only points on the actual
                // face rectangle.
                if (ClipToPlane(ref planes.p_0, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    // Returns after one point in non-detailed mode, or once the count reaches four
                    // in detailed mode. This bounds the manifold built by these passes.
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref planes.p_0, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_0, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                // Second plane p_1 against all twelve edges, with the same keep-and-stop rule.
                // Points found on p_0 already count toward the limit of four.
                if (ClipToPlane(ref planes.p_1, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_1, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                // Third plane p_2. It can add points only if the first two planes left room below
                // the limit.
                if (ClipToPlane(ref planes.p_2, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_2, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                // Fourth plane p_3; the same twelve edges are clipped again in order e_00 to e_11.
                if (ClipToPlane(ref planes.p_3, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_3, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                // Fifth plane p_4. By here a detailed manifold usually has points from earlier
                // faces, and the early return limits what this plane adds.
                if (ClipToPlane(ref planes.p_4, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_4, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                // Sixth and last plane p_5. Once these twelve edges are done, the caller decides
                // whether to run the reverse pass.
                if (ClipToPlane(ref planes.p_5, ref edges.e_00, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_01, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_02, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_03, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_04, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_05, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_06, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_07, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_08, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_09, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref planes.p_5, ref edges.e_10, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
                // The last pair, p_5 with e_11. If the method gets past it, it returns with
                // whatever points it has, possibly none.
                if (ClipToPlane(ref planes.p_5, ref edges.e_11, ref intersection) && PointInAABB(intersection, boxNarrow->RotationInverse, ref extentsExpanded, ref offset))
                {
                    var pos = intersection + boxAPosition;
                    CollisionResultInfo3D.AddContactPoint(narrowResult, pos);
                    if (!detailedManifold || narrowResult->ContactPointsCount >= 4) return;
                }
            }

            /// <summary>
            /// Intersects segment start→end with the plane using s = dot(p0 - start, n) / dot(end -
            /// start, n), and returns the point only when 0 &lt;= s &lt;= 1. Segments within 66 raw
            /// of parallel are rejected, including ones lying in the plane. Example: start
            /// (0,-1,0), end (0,1,0), plane y = 0.5 with normal up gives denominator 2, numerator
            /// 1.5, s = 0.75 and point (0,0.5,0).
            /// </summary>
            static Boolean ClipToPlane(ref CustomPlane plane, ref CustomLine line, ref FPVector3 intersection)
            {
                FPVector3 lineEndToStart = line.end - line.start;
                FP toArg = FPVector3.Dot(lineEndToStart, plane.normal);
                if (FPMath.Abs(toArg).RawValue > 66)
                {
                    FP s = FPVector3.Dot(plane.pointOnPlane - line.start, plane.normal) / toArg;
                    if (s >= 0 && s <= FP._1)
                    {
                        intersection = line.start + lineEndToStart * s;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Checks eight points, the start and end of edges e_00, e_02, e_04 and e_06, against
            /// the box given by extents, its inverse rotation and offset. Extents are enlarged by
            /// the same factor as in clipping. The first point outside ends the test with false.
            /// </summary>
            static unsafe Boolean BoxInAABB(ref CustomEdgesBox edges, FPVector3 extents, NarrowData3D* boxNarrow, ref FPVector3 offset)
            {
                var extentsExpanded = extents*extentsExpansionMultiplier;

                if (!PointInAABB(edges.e_00.start, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;
                if (!PointInAABB(edges.e_02.start, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;
                if (!PointInAABB(edges.e_04.start, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;
                if (!PointInAABB(edges.e_06.start, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;


                if (!PointInAABB(edges.e_00.end, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;
                if (!PointInAABB(edges.e_02.end, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;
                if (!PointInAABB(edges.e_04.end, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;
                if (!PointInAABB(edges.e_06.end, boxNarrow->RotationInverse, ref extentsExpanded, ref offset)) return false;

                return true;
            }

            /// <summary>
            /// Moves point into the box's local frame by subtracting offset, the box centre
            /// relative to the frame origin, and rotating by the inverse rotation. It then compares
            /// each axis with ±extentsExpanded. A point exactly on a face counts as inside because
            /// both comparisons are strict.
            /// </summary>
            static Boolean PointInAABB(FPVector3 point, FPQuaternion rotationInverse, ref FPVector3 extentsExpanded, ref FPVector3 offset)
            {
                point = rotationInverse*(point - offset);

                var min = -extentsExpanded;
                var max = extentsExpanded;

                if (point.X < min.X || point.Y < min.Y || point.Z < min.Z) return false;
                if (point.X > max.X || point.Y > max.Y || point.Z > max.Z) return false;

                return true;
            }

            /// <summary>
            /// A plain 3×3 table of FP values named e_row_col. BoxBox.Check fills one with signed
            /// axis dot products and one with their biased absolute values.
            /// </summary>
            struct RotationMatrix
            {
                public FP e_0_0;
                public FP e_0_1;
                public FP e_0_2;

                public FP e_1_0;
                public FP e_1_1;
                public FP e_1_2;

                public FP e_2_0;
                public FP e_2_1;
                public FP e_2_2;
            }
        }

        /// <summary>
        /// Box against one mesh triangle, worked in the box's local frame so the box becomes the
        /// axis-aligned region ±boxExtents. The triangle is tested against the box's face axes,
        /// nine edge-cross axes and its own plane; any separating axis ends the check. The detailed
        /// path then takes the smallest overlap as penetration. It builds contacts from the
        /// triangle's vertices, or by clipping triangle edges on box faces and box edges on the
        /// triangle's plane.
        /// </summary>
        public static class BoxTriangle
        {
            public static unsafe Boolean Check(FPVector3 boxExtents, NarrowData3D* boxNarrow, TriangleCCW* tri, Boolean detailed, CollisionResultInfo3D* result)
            {
                Assert.Check(tri != null);

                var boxPosition         = boxNarrow->Position;
                var boxInvertedRotation = boxNarrow->RotationInverse;

                var triCenter = new FPVector3();

                // Vertex A relative to the box centre, in raw values; it becomes tmp.v_0 once
                // rotated. The two blocks below do the same for vertices B and C.
                triCenter.X.RawValue = tri->RawA.RawIntX - boxPosition.X.RawValue;
                triCenter.Y.RawValue = tri->RawA.RawIntY - boxPosition.Y.RawValue;
                triCenter.Z.RawValue = tri->RawA.RawIntZ - boxPosition.Z.RawValue;

                var triVertexB = new FPVector3();

                triVertexB.X.RawValue = tri->RawB.RawIntX - boxPosition.X.RawValue;
                triVertexB.Y.RawValue = tri->RawB.RawIntY - boxPosition.Y.RawValue;
                triVertexB.Z.RawValue = tri->RawB.RawIntZ - boxPosition.Z.RawValue;

                var triVertexC = new FPVector3();

                triVertexC.X.RawValue = tri->RawC.RawIntX - boxPosition.X.RawValue;
                triVertexC.Y.RawValue = tri->RawC.RawIntY - boxPosition.Y.RawValue;
                triVertexC.Z.RawValue = tri->RawC.RawIntZ - boxPosition.Z.RawValue;

                // After the inverse rotation the box is axis-aligned at the origin. Every test
                // that follows can then compare raw coordinates directly against ±boxExtents.
                var tmp = new CustomVertexTriangle
                {
                    v_0 = boxInvertedRotation * triCenter,
                    v_1 = boxInvertedRotation * triVertexB,
                    v_2 = boxInvertedRotation * triVertexC
                };

                Int64 boundsMin, boundsMax;
                Int64 boundsMinY, boundsMaxY;
                Int64 boundsMinZ, boundsMaxZ;
                // Non-detailed path: rejects when all three vertices lie beyond the same face.
                // This is the face-axis test without keeping the triangle's bounds, which only the
                // detailed path needs later.
                if (!detailed)
                {
                    Int64 bounds = boxExtents.X.RawValue;
                    if (tmp.v_0.X.RawValue > bounds && tmp.v_1.X.RawValue > bounds && tmp.v_2.X.RawValue > bounds)
                        return false;

                    bounds = -boxExtents.X.RawValue;
                    if (tmp.v_0.X.RawValue < bounds && tmp.v_1.X.RawValue < bounds && tmp.v_2.X.RawValue < bounds)
                        return false;

                    bounds = boxExtents.Y.RawValue;
                    if (tmp.v_0.Y.RawValue > bounds && tmp.v_1.Y.RawValue > bounds && tmp.v_2.Y.RawValue > bounds)
                        return false;

                    bounds = -boxExtents.Y.RawValue;
                    if (tmp.v_0.Y.RawValue < bounds && tmp.v_1.Y.RawValue < bounds && tmp.v_2.Y.RawValue < bounds)
                        return false;

                    bounds = boxExtents.Z.RawValue;
                    if (tmp.v_0.Z.RawValue > bounds && tmp.v_1.Z.RawValue > bounds && tmp.v_2.Z.RawValue > bounds)
                        return false;

                    bounds = -boxExtents.Z.RawValue;
                    if (tmp.v_0.Z.RawValue < bounds && tmp.v_1.Z.RawValue < bounds && tmp.v_2.Z.RawValue < bounds)
                        return false;

                    // Zeroed only so the variables are definitely assigned. This path returns at
                    // 'if (!detailed) return true' before the penetration step reads them.
                    boundsMin = boundsMinY = boundsMinZ = 0;
                    boundsMax = boundsMaxY = boundsMaxZ = 0;
                }
                else
                {
                    // Min and max per axis from three values: v_0 and v_1 are ordered first, so
                    // only v_2 needs comparing against each side. Example: X values 3, 1, 2 take
                    // the first branch, giving min(1,2) = 1 and max(3,2) = 3.
                    if (tmp.v_0.X.RawValue > tmp.v_1.X.RawValue)
                    {
                        boundsMin = tmp.v_1.X.RawValue < tmp.v_2.X.RawValue ? tmp.v_1.X.RawValue : tmp.v_2.X.RawValue;
                        boundsMax = tmp.v_0.X.RawValue > tmp.v_2.X.RawValue ? tmp.v_0.X.RawValue : tmp.v_2.X.RawValue;
                    }
                    else
                    {
                        boundsMin = tmp.v_0.X.RawValue < tmp.v_2.X.RawValue ? tmp.v_0.X.RawValue : tmp.v_2.X.RawValue;
                        boundsMax = tmp.v_1.X.RawValue > tmp.v_2.X.RawValue ? tmp.v_1.X.RawValue : tmp.v_2.X.RawValue;
                    }
                    // The triangle's X range [min, max] misses [-ext, ext], so the box's X face
                    // axis separates the shapes.
                    if (boundsMin > boxExtents.X.RawValue || boundsMax < -boxExtents.X.RawValue)
                        return false;

                    if (tmp.v_0.Y.RawValue > tmp.v_1.Y.RawValue)
                    {
                        boundsMinY = tmp.v_1.Y.RawValue < tmp.v_2.Y.RawValue ? tmp.v_1.Y.RawValue : tmp.v_2.Y.RawValue;
                        boundsMaxY = tmp.v_0.Y.RawValue > tmp.v_2.Y.RawValue ? tmp.v_0.Y.RawValue : tmp.v_2.Y.RawValue;
                    }
                    else
                    {
                        boundsMinY = tmp.v_0.Y.RawValue < tmp.v_2.Y.RawValue ? tmp.v_0.Y.RawValue : tmp.v_2.Y.RawValue;
                        boundsMaxY = tmp.v_1.Y.RawValue > tmp.v_2.Y.RawValue ? tmp.v_1.Y.RawValue : tmp.v_2.Y.RawValue;
                    }
                    if (boundsMinY > boxExtents.Y.RawValue || boundsMaxY < -boxExtents.Y.RawValue)
                        return false;

                    if (tmp.v_0.Z.RawValue > tmp.v_1.Z.RawValue)
                    {
                        boundsMinZ = tmp.v_1.Z.RawValue < tmp.v_2.Z.RawValue ? tmp.v_1.Z.RawValue : tmp.v_2.Z.RawValue;
                        boundsMaxZ = tmp.v_0.Z.RawValue > tmp.v_2.Z.RawValue ? tmp.v_0.Z.RawValue : tmp.v_2.Z.RawValue;
                    }
                    else
                    {
                        boundsMinZ = tmp.v_0.Z.RawValue < tmp.v_2.Z.RawValue ? tmp.v_0.Z.RawValue : tmp.v_2.Z.RawValue;
                        boundsMaxZ = tmp.v_1.Z.RawValue > tmp.v_2.Z.RawValue ? tmp.v_1.Z.RawValue : tmp.v_2.Z.RawValue;
                    }
                    if (boundsMinZ > boxExtents.Z.RawValue || boundsMaxZ < -boxExtents.Z.RawValue)
                        return false;
                }

                // penetrationRaw is lowered by every axis test that runs, including ones that
                // pass, so it ends as the smallest overlap seen. Starting at Int64.MaxValue lets
                // the first test set it.
                var penetrationRaw = Int64.MaxValue;

                // Test AB (4.7.2)
                var AB = tmp.v_1 - tmp.v_0;
                // These absolute components weight the box extents in the edge-cross tests. That
                // gives the box's half-size on a box axis crossed with AB without forming the
                // cross product.
                var absAB_x = FPMath.Abs(AB.X);
                var absAB_y = FPMath.Abs(AB.Y);
                var absAB_z = FPMath.Abs(AB.Z);

                // Edge AB = v_1 - v_0. On any axis perpendicular to AB, v_0 and v_1 project alike,
                // so each test needs only v_2 and one endpoint: X01 and Y02 project v_0 and v_2,
                // and Z12 projects v_1 and v_2. A true return is a separating axis; the || stops
                // there and the pair is rejected.
                if (AxisTestX01(ref tmp, ref boxExtents, ref AB, absAB_z, absAB_y, ref penetrationRaw) || AxisTestY02(ref tmp, ref boxExtents, ref AB, absAB_z, absAB_x, ref penetrationRaw) || AxisTestZ12(ref tmp, ref boxExtents, ref AB, absAB_y, absAB_x, ref penetrationRaw))
                    return false;

                // Test BC(4.7.2)
                var BC = tmp.v_2 - tmp.v_1;
                var absBC_x = FPMath.Abs(BC.X);
                var absBC_y = FPMath.Abs(BC.Y);
                var absBC_z = FPMath.Abs(BC.Z);
                // Edge BC = v_2 - v_1. Here v_0 is the vertex off the edge, so X01 and Y02 again
                // project v_0 and v_2, and Z0 projects v_0 and v_1.
                if (AxisTestX01(ref tmp, ref boxExtents, ref BC, absBC_z, absBC_y, ref penetrationRaw) || AxisTestY02(ref tmp, ref boxExtents, ref BC, absBC_z, absBC_x, ref penetrationRaw) || AxisTestZ0(ref tmp, ref boxExtents, ref BC, absBC_y, absBC_x, ref penetrationRaw))
                    return false;

                // Test CA (4.7.2)
                var CA = tmp.v_0 - tmp.v_2;
                var absCA_x = FPMath.Abs(CA.X);
                var absCA_y = FPMath.Abs(CA.Y);
                var absCA_z = FPMath.Abs(CA.Z);
                // Edge CA = v_0 - v_2. v_1 is the vertex off the edge, so X2 and Y1 project v_0
                // and v_1, and Z12 projects v_1 and v_2.
                if (AxisTestX2(ref tmp, ref boxExtents, ref CA, absCA_z, absCA_y, ref penetrationRaw) || AxisTestY1(ref tmp, ref boxExtents, ref CA, absCA_z, absCA_x, ref penetrationRaw) || AxisTestZ12(ref tmp, ref boxExtents, ref CA, absCA_y, absCA_x, ref penetrationRaw))
                    return false;

                // The triangle's inverse normal rotated into the box frame, used by the plane
                // test, the closest-point search and the penetration estimate. The normal written
                // to the result at the end is the unrotated world-space inverse normal.
                var invertedBoxSpaceTriangleNormal = boxInvertedRotation*(*tri).InverseNormal;

                // Rejects when the whole box lies on one side of the triangle's plane. It also
                // returns the box corner furthest along the inverse normal and, for detailed
                // calls, that corner's projection onto the plane.
                if (!PlaneBoxOverlaps(ref invertedBoxSpaceTriangleNormal, ref tmp, ref boxExtents, detailed, out var deepestBoxVertex, out var deepestBoxVertexProj))
                    return false;

                // A non-detailed call has passed every axis test and the plane test, so it reports
                // overlap without penetration or contacts.
                if (!detailed) return true;

                // For each box axis, the overlap is the smaller of ext - min and ext + max, the
                // shift needed to clear the box in either direction along that axis. Example: ext
                // 1 with the triangle's X range [0.5, 3] gives 1 - 0.5 = 0.5 against 1 + 3 = 4, so
                // the overlap is 0.5.
                var minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference =
                    boxExtents.X.RawValue - boundsMin;

                var maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference =
                    boxExtents.X.RawValue + boundsMax;

                if (minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference > maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference)
                    minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference = maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference;

                if (minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference < penetrationRaw)
                    penetrationRaw = minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference;

                // Same overlap for the box's Y axis, using the Y bounds from the detailed branch.
                minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference =
                    boxExtents.Y.RawValue - boundsMinY;

                maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference =
                    boxExtents.Y.RawValue + boundsMaxY;

                if (minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference > maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference)
                    minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference = maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference;

                if (minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference < penetrationRaw)
                    penetrationRaw = minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference;

                // Same overlap for the box's Z axis.
                minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference =
                    boxExtents.Z.RawValue - boundsMinZ;

                maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference =
                    boxExtents.Z.RawValue + boundsMaxZ;

                if (minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference > maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference)
                    minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference = maxDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference;

                if (minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference < penetrationRaw)
                    penetrationRaw = minDistanceBoundingBoxToTriangleConvexHullMinkowskiDifference;


                Int64 t;
                FPVector3 pointOnPlane;
                Boolean pointIsInsideTri;

                // Locates the deepest corner's projection relative to the triangle. Outside an
                // edge it returns the nearest point on that edge; otherwise it returns the
                // projection and sets pointIsInsideTri.
                pointOnPlane = ClosestPointOnTriangle(tri, ref deepestBoxVertexProj, ref tmp, ref invertedBoxSpaceTriangleNormal, out pointIsInsideTri);

                // Projection inside the triangle: depth is the distance from the deepest corner to
                // its projection on the plane.
                if (pointIsInsideTri)
                {
                    deepestBoxVertex.X.RawValue -= deepestBoxVertexProj.X.RawValue;
                    deepestBoxVertex.Y.RawValue -= deepestBoxVertexProj.Y.RawValue;
                    deepestBoxVertex.Z.RawValue -= deepestBoxVertexProj.Z.RawValue;

                    // Each square is rescaled with '+ 32768 >> 16' before summing, so the sum is a
                    // raw FP squared length that SqrtRaw turns into a raw length.
                    t = FPMath.SqrtRaw((deepestBoxVertex.X.RawValue*deepestBoxVertex.X.RawValue + 32768 >> 16) + (deepestBoxVertex.Y.RawValue*deepestBoxVertex.Y.RawValue + 32768 >> 16) + (deepestBoxVertex.Z.RawValue*deepestBoxVertex.Z.RawValue + 32768 >> 16));
                }
                else
                {
                    // Projection outside the triangle: depth is estimated from the nearest edge
                    // point to the box boundary along the inverted normal.
                    t = PointPenetrationRaw(ref pointOnPlane, ref invertedBoxSpaceTriangleNormal, ref boxExtents);
                }

                // The final penetration is the smallest of the edge-axis overlaps, the three
                // box-axis overlaps and this plane depth.
                if (t < penetrationRaw)
                    penetrationRaw = t;

                // A negative value can come from an edge-axis test that passed with t between -66
                // and 0. Such a pair is reported as no collision.
                if (penetrationRaw >= 0)
                {
                    result->Penetration.RawValue = penetrationRaw;

                    // Make sure the contact point result lies inside the box so that it stays behind the triangle
                    // in case the penetration is used to draw the remaining distance of a swept box hull cast.
                    var boxExtentsWithMargin = boxExtents;
                    // Adds 655 raw to each extent. The margin is used both for the containment
                    // test below and when keeping clipped triangle-edge points that sit on or just
                    // past a face.
                    boxExtentsWithMargin.X.RawValue += 655;
                    boxExtentsWithMargin.Y.RawValue += 655;
                    boxExtentsWithMargin.Z.RawValue += 655;

                    // If all three vertices lie inside the enlarged box, no triangle edge can
                    // cross a face. The contacts are then simply the triangle's three world-space
                    // vertices.
                    var triIsContainedInBox = PointInAabb(ref tmp.v_0, ref boxExtentsWithMargin) && PointInAabb(ref tmp.v_1, ref boxExtentsWithMargin) && PointInAabb(ref tmp.v_2, ref boxExtentsWithMargin);

                    // return contact points only if no edge clipping was applicable
                    if (triIsContainedInBox)
                    {
                        var multipleContactPoints0 = tri->A;
                        var multipleContactPoints1 = tri->B;
                        var multipleContactPoints2 = tri->C;

                        CollisionResultInfo3D.AddContactPoint(result, multipleContactPoints0);
                        CollisionResultInfo3D.AddContactPoint(result, multipleContactPoints1);
                        CollisionResultInfo3D.AddContactPoint(result, multipleContactPoints2);
                    }
                    else
                    {
                        // Triangle edges are clipped on the box faces first. Box edges are clipped
                        // on the triangle's plane only if that left fewer than four points.
                        ClipTriEdgesOnBoxPlanes(boxNarrow, ref tmp, ref boxExtentsWithMargin, result);

                        if (result->ContactPointsCount < 4)
                            ClipBoxEdgesOnTriPlane(boxNarrow, ref invertedBoxSpaceTriangleNormal, ref tmp, result);
                    }

                    // With no contact point the pair is reported as not colliding, even though
                    // penetration was already written to result.
                    if (result->ContactPointsCount == 0) return false;

                    // Each contact shares the triangle's world-space inverse normal as the
                    // collision normal.
                    result->Normal = (*tri).InverseNormal;
                    Assert.Check(result->ContactPointsCount > 0);
                    Assert.Check(result->Penetration.RawValue >= 0);
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// Tests the box X axis crossed with edge, which in the box frame is (0, -edge.Z,
            /// edge.Y) up to sign. v_0 and v_2 project as edge.Z·y - edge.Y·z. The box's half-size
            /// is fa·extY + fb·extZ, where the caller passes |edge.Z| and |edge.Y|. t is how far
            /// the box interval [-arg, arg] and the triangle interval [va, vb] overlap.
            /// </summary>
            private static Boolean AxisTestX01(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref Int64 penetrationRaw)
            {
                // An edge parallel to X makes this axis zero, and a zero axis cannot separate
                // anything. The test is skipped without touching penetrationRaw.
                if (edge.Z.RawValue == 0 && edge.Y.RawValue == 0)
                    return false;

                Int64 vaRaw;
                Int64 vbRaw;

                var v0 = (edge.Z.RawValue * tri.v_0.Y.RawValue + 32768 >> 16) - (edge.Y.RawValue * tri.v_0.Z.RawValue + 32768 >> 16);
                var v2 = (edge.Z.RawValue * tri.v_2.Y.RawValue + 32768 >> 16) - (edge.Y.RawValue * tri.v_2.Z.RawValue + 32768 >> 16);

                // Orders the two projections so [va, vb] is the triangle's interval on this axis.
                if (v0 < v2)
                {
                    vaRaw = v0;
                    vbRaw = v2;
                }
                else
                {
                    vaRaw = v2;
                    vbRaw = v0;
                }

                var arg = (fa.RawValue*extends.Y.RawValue + 32768 >> 16) + (fb.RawValue*extends.Z.RawValue + 32768 >> 16);
                // Branch-free absolute value: mask is -1 for a negative arg and 0 otherwise, and
                // (arg + mask) ^ mask negates negatives. Example: arg = -5 gives mask -1, and -6 ^
                // -1 = 5.
                var mask = arg >> 63;
                arg = (arg + mask) ^ mask;

                // If va > -vb the interval's midpoint is positive, so the overlap is arg - va;
                // otherwise it is arg + vb. Example: arg 2 and interval [1, 5] give 2 - 1 = 1, an
                // overlap of 1. Interval [3, 5] gives -1, which is separated.
                var t = (vaRaw > -vbRaw) ? arg - vaRaw : arg + vbRaw;

                if (t < penetrationRaw)
                    penetrationRaw = t;

                // Separation needs t at or below -66 raw, so intervals closer than that still
                // count as touching. A t between -66 and 0 still lowers penetrationRaw.
                return t <= -66;
            }

            /// <summary>
            /// The same X-axis cross test as AxisTestX01, but it projects v_0 and v_1. It serves
            /// edge CA, whose endpoints v_2 and v_0 project alike.
            /// </summary>
            private static Boolean AxisTestX2(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref Int64 penetrationRaw)
            {
                if (edge.Z.RawValue == 0 && edge.Y.RawValue == 0)
                    return false;

                Int64 vaRaw;
                Int64 vbRaw;

                var v0 = (edge.Z.RawValue * tri.v_0.Y.RawValue + 32768 >> 16) - (edge.Y.RawValue * tri.v_0.Z.RawValue + 32768 >> 16);

                var v2 = (edge.Z.RawValue * tri.v_1.Y.RawValue + 32768 >> 16) - (edge.Y.RawValue * tri.v_1.Z.RawValue + 32768 >> 16);

                if (v0 < v2)
                {
                    vaRaw = v0;
                    vbRaw = v2;
                }
                else
                {
                    vaRaw = v2;
                    vbRaw = v0;
                }
                var arg = (fa.RawValue * extends.Y.RawValue + 32768 >> 16) + (fb.RawValue * extends.Z.RawValue + 32768 >> 16);
                var mask = arg >> 63;
                arg = (arg + mask) ^ mask;

                var t = (vaRaw > -vbRaw) ? arg - vaRaw : arg + vbRaw;

                if (t < penetrationRaw)
                    penetrationRaw = t;

                return t <= -66;
            }

            /// <summary>
            /// Tests the box Y axis crossed with edge, (edge.Z, 0, -edge.X) up to sign. v_0 and v_2
            /// project as -edge.Z·x + edge.X·z, and the half-size uses extX and extZ. arg is used
            /// as computed here, with no absolute-value step.
            /// </summary>
            private static Boolean AxisTestY02(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref Int64 penetrationRaw)
            {
                if (edge.Z.RawValue == 0 && edge.X.RawValue == 0)
                    return false;

                Int64 vaRaw;
                Int64 vbRaw;

                var v0 = (-edge.Z.RawValue * tri.v_0.X.RawValue + 32768 >> 16) + (edge.X.RawValue * tri.v_0.Z.RawValue + 32768 >> 16);
                var v2 = (-edge.Z.RawValue * tri.v_2.X.RawValue + 32768 >> 16) + (edge.X.RawValue * tri.v_2.Z.RawValue + 32768 >> 16);

                if (v0 < v2)
                {
                    vaRaw = v0;
                    vbRaw = v2;
                }
                else
                {
                    vaRaw = v2;
                    vbRaw = v0;
                }

                var arg = (fa.RawValue*extends.X.RawValue + 32768 >> 16) + (fb.RawValue*extends.Z.RawValue + 32768 >> 16);
                var t = vaRaw > -vbRaw ? arg - vaRaw : arg + vbRaw;

                if (t < penetrationRaw)
                    penetrationRaw = t;

                return t <= -66;
            }

            /// <summary>
            /// The same Y-axis cross test, projecting v_0 and v_1, for edge CA.
            /// </summary>
            private static Boolean AxisTestY1(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref Int64 penetrationRaw)
            {
                if (edge.Z.RawValue == 0 && edge.X.RawValue == 0)
                    return false;

                Int64 vaRaw;
                Int64 vbRaw;

                var v0 = (-edge.Z.RawValue * tri.v_0.X.RawValue + 32768 >> 16) + (edge.X.RawValue * tri.v_0.Z.RawValue + 32768 >> 16);
                var v2 = (-edge.Z.RawValue * tri.v_1.X.RawValue + 32768 >> 16) + (edge.X.RawValue * tri.v_1.Z.RawValue + 32768 >> 16);

                if (v0 < v2)
                {
                    vaRaw = v0;
                    vbRaw = v2;
                }
                else
                {
                    vaRaw = v2;
                    vbRaw = v0;
                }

                var arg = (fa.RawValue*extends.X.RawValue + 32768 >> 16) + (fb.RawValue*extends.Z.RawValue + 32768 >> 16);
                var t = vaRaw > -vbRaw ? arg - vaRaw : arg + vbRaw;

                if (t < penetrationRaw)
                    penetrationRaw = t;

                return t <= -66;
            }

            /// <summary>
            /// Tests the box Z axis crossed with edge, projected as edge.Y·x - edge.X·y for v_1 and
            /// v_2; the half-size uses extX and extY. The ordering compares v2 with v0 first, but
            /// still leaves va &lt;= vb.
            /// </summary>
            private static Boolean AxisTestZ12(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref Int64 penetrationRaw)
            {
                if (edge.Y.RawValue == 0 && edge.X.RawValue == 0)
                    return false;

                Int64 vaRaw;
                Int64 vbRaw;

                Int64 v0 = (edge.Y.RawValue * tri.v_1.X.RawValue + 32768 >> 16) - (edge.X.RawValue * tri.v_1.Y.RawValue + 32768 >> 16);
                Int64 v2 = (edge.Y.RawValue * tri.v_2.X.RawValue + 32768 >> 16) - (edge.X.RawValue * tri.v_2.Y.RawValue + 32768 >> 16);

                if (v2 < v0)
                {
                    vaRaw = v2;
                    vbRaw = v0;
                }
                else
                {
                    vaRaw = v0;
                    vbRaw = v2;
                }

                var arg = (fa.RawValue*extends.X.RawValue + 32768 >> 16) + (fb.RawValue*extends.Y.RawValue + 32768 >> 16);
                var t = vaRaw > -vbRaw ? arg - vaRaw : arg + vbRaw;

                if (t < penetrationRaw)
                    penetrationRaw = t;

                return t <= -66;
            }

            /// <summary>
            /// The same Z-axis cross test projecting v_0 and v_1, used for edge BC where v_0 is the
            /// vertex off the edge.
            /// </summary>
            private static Boolean AxisTestZ0(ref CustomVertexTriangle tri, ref FPVector3 extends, ref FPVector3 edge, FP fa, FP fb, ref Int64 penetrationRaw)
            {
                if (edge.Y.RawValue == 0 && edge.X.RawValue == 0)
                    return false;

                Int64 vaRaw;
                Int64 vbRaw;

                var v0 = (edge.Y.RawValue * tri.v_0.X.RawValue + 32768 >> 16) - (edge.X.RawValue * tri.v_0.Y.RawValue + 32768 >> 16);
                var v2 = (edge.Y.RawValue * tri.v_1.X.RawValue + 32768 >> 16) - (edge.X.RawValue * tri.v_1.Y.RawValue + 32768 >> 16);

                if (v0 < v2)
                {
                    vaRaw = v0;
                    vbRaw = v2;
                }
                else
                {
                    vaRaw = v2;
                    vbRaw = v0;
                }

                var arg = (fa.RawValue*extends.X.RawValue + 32768 >> 16) + (fb.RawValue*extends.Y.RawValue + 32768 >> 16);
                var t = vaRaw > -vbRaw ? arg - vaRaw : arg + vbRaw;

                if (t < penetrationRaw)
                    penetrationRaw = t;

                return t <= -66;
            }

            /// <summary>
            /// Picks the corner furthest along the inverse normal by giving each extent the sign of
            /// the matching normal component; a zero component keeps the positive extent. It then
            /// checks that corner and its opposite against the plane through v_0. Example: normal
            /// (0, -1, 0) and extents (1, 2, 3) give deepest corner (1, -2, 3) and opposite corner
            /// (-1, 2, -3).
            /// </summary>
            private static Boolean PlaneBoxOverlaps(ref FPVector3 triInverseNormal, ref CustomVertexTriangle tri, ref FPVector3 extents, Boolean detailedManifold, out FPVector3 deepestBoxVertex, out FPVector3 deepestBoxVertexProj)
            {
                // Find the deepest point and its normal WITHOUT convex hull testing
                deepestBoxVertex = extents;
                deepestBoxVertexProj = new FPVector3();

                FPVector3 localV0 = tri.v_0;

                if (triInverseNormal.X.RawValue < 0) deepestBoxVertex.X.RawValue = -deepestBoxVertex.X.RawValue;
                if (triInverseNormal.Y.RawValue < 0) deepestBoxVertex.Y.RawValue = -deepestBoxVertex.Y.RawValue;
                if (triInverseNormal.Z.RawValue < 0) deepestBoxVertex.Z.RawValue = -deepestBoxVertex.Z.RawValue;

                var deepestBoxVertexMinusPoint = new FPVector3();

                deepestBoxVertexMinusPoint.X.RawValue = deepestBoxVertex.X.RawValue - localV0.X.RawValue;
                deepestBoxVertexMinusPoint.Y.RawValue = deepestBoxVertex.Y.RawValue - localV0.Y.RawValue;
                deepestBoxVertexMinusPoint.Z.RawValue = deepestBoxVertex.Z.RawValue - localV0.Z.RawValue;

                // Signed distance of the deepest corner from the plane, measured along the inverse
                // normal. It is kept for the projection below.
                var triVertexCurrentPlaneDistance = FPVector3.Dot(triInverseNormal, deepestBoxVertexMinusPoint).RawValue;
                if (triVertexCurrentPlaneDistance < 0) return false; // outside, plane is 'Deepest Point Plane'

                var invertTriInverseNormalMinusPoint = new FPVector3();

                invertTriInverseNormalMinusPoint.X.RawValue = -deepestBoxVertex.X.RawValue - localV0.X.RawValue;
                invertTriInverseNormalMinusPoint.Y.RawValue = -deepestBoxVertex.Y.RawValue - localV0.Y.RawValue;
                invertTriInverseNormalMinusPoint.Z.RawValue = -deepestBoxVertex.Z.RawValue - localV0.Z.RawValue;
                // The opposite corner is the one least far along the inverse normal. If even it
                // lies on the positive side, the whole box is past the plane and the shapes do not
                // meet.
                if (FPVector3.Dot(triInverseNormal, invertTriInverseNormalMinusPoint).RawValue > 0)
                    return false;

                // compute projection of deepest point onto plane
                if (detailedManifold)
                {
                    // Drops the deepest corner onto the plane by subtracting distance times
                    // normal, a formula that treats the normal as unit length. Non-detailed calls
                    // leave the projection at zero.
                    deepestBoxVertexProj.X.RawValue = deepestBoxVertex.X.RawValue - (triVertexCurrentPlaneDistance*triInverseNormal.X.RawValue + 32768 >> 16);
                    deepestBoxVertexProj.Y.RawValue = deepestBoxVertex.Y.RawValue - (triVertexCurrentPlaneDistance*triInverseNormal.Y.RawValue + 32768 >> 16);
                    deepestBoxVertexProj.Z.RawValue = deepestBoxVertex.Z.RawValue - (triVertexCurrentPlaneDistance*triInverseNormal.Z.RawValue + 32768 >> 16);
                }

                return true;
            }

            /// <summary>
            /// Intersects each triangle edge (v_0→v_1, v_1→v_2, v_2→v_0) with each of the box's six
            /// planes and keeps points inside the given extents. Kept points are rotated by the
            /// box's axes and moved by its position into world space. Since the triangle is in the
            /// box's local frame, the planes come from BoxPlanes rather than the rotated set BoxBox
            /// uses. The method returns once the result holds four points.
            /// </summary>
            private static unsafe void ClipTriEdgesOnBoxPlanes(NarrowData3D* boxNarrow, ref CustomVertexTriangle tri, ref FPVector3 boxExtents, CollisionResultInfo3D* m)
            {
                var boxPosition = boxNarrow->Position;
                var boxRight    = boxNarrow->RotatedRight;
                var boxUp       = boxNarrow->RotatedUp;
                var boxForward  = boxNarrow->RotatedForward;
                var intersection = new FPVector3();
                var intersectionInBoxSpace = new FPVector3();
                //prepare data
                var edges = new CustomEdgesTriangle
                {
                    e_0 = new CustomLine(ref tri.v_0, ref tri.v_1),
                    e_1 = new CustomLine(ref tri.v_1, ref tri.v_2),
                    e_2 = new CustomLine(ref tri.v_2, ref tri.v_0)
                };

                // First face plane p_0 against edge v_0→v_1. A plane crossing can lie outside the
                // face, so the inside test keeps only points on the box surface.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_0, ref edges.e_0, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        // Local to world: x, y and z are weighted by boxRight, boxUp and
                        // boxForward, and the box position is added below. This undoes the inverse
                        // rotation applied to the vertices earlier.
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        // Stops as soon as the result holds four or more points, so later edge and
                        // plane pairs are never tried.
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_0, ref edges.e_1, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_0, ref edges.e_2, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                // Second plane p_1 against the three triangle edges in the same order.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_1, ref edges.e_0, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_1, ref edges.e_1, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_1, ref edges.e_2, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
                // Third plane p_2; points from earlier planes already count toward the limit.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_2, ref edges.e_0, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_2, ref edges.e_1, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_2, ref edges.e_2, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
                // Fourth plane p_3, with the same clip, inside test and local-to-world step.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_3, ref edges.e_0, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_3, ref edges.e_1, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_3, ref edges.e_2, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                // Fifth plane p_4.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_4, ref edges.e_0, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_4, ref edges.e_1, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_4, ref edges.e_2, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
                // Sixth plane p_5 against the three edges. After these, the caller may try
                // clipping box edges on the triangle.
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_5, ref edges.e_0, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_5, ref edges.e_1, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }

                if (ClipToPlane(ref boxNarrow->BoxPlanes.p_5, ref edges.e_2, ref intersection))
                {
                    if (PointInAabb(ref intersection, ref boxExtents))
                    {
                        intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                        intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                        intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                        intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                        CollisionResultInfo3D.AddContactPoint(m, intersection);
                        if (m->ContactPointsCount >= 4) return;
                    }
                }
            }

            /// <summary>
            /// Raw-arithmetic form of the segment-plane intersection: s = dot(p0 - start, n) /
            /// dot(dir, n), kept when 0 &lt;= s &lt;= 65536 raw, which is 1.0. Segments are refused
            /// as parallel only when |dot(dir, n)| is 7 raw or less, a much smaller threshold than
            /// the 66 raw used by BoxBox's version.
            /// </summary>
            static Boolean ClipToPlane(ref CustomPlane plane, ref CustomLine line, ref FPVector3 intersection)
            {
                FPVector3 lineEndToStart = new FPVector3();

                lineEndToStart.X.RawValue = line.end.X.RawValue - line.start.X.RawValue;
                lineEndToStart.Y.RawValue = line.end.Y.RawValue - line.start.Y.RawValue;
                lineEndToStart.Z.RawValue = line.end.Z.RawValue - line.start.Z.RawValue;

                FP toArg;
                toArg.RawValue = (lineEndToStart.X.RawValue*plane.normal.X.RawValue + 32768 >> 16) + (lineEndToStart.Y.RawValue*plane.normal.Y.RawValue + 32768 >> 16) + (lineEndToStart.Z.RawValue*plane.normal.Z.RawValue + 32768 >> 16);

                FPVector3 a = new FPVector3();

                if (toArg.RawValue > 7 || toArg.RawValue < -7)
                {
                    a.X.RawValue = plane.pointOnPlane.X.RawValue - line.start.X.RawValue;
                    a.Y.RawValue = plane.pointOnPlane.Y.RawValue - line.start.Y.RawValue;
                    a.Z.RawValue = plane.pointOnPlane.Z.RawValue - line.start.Z.RawValue;

                    FP s;
                    // The numerator is shifted left by 16 before the raw division, so the quotient
                    // stays in the 16.16 scale.
                    s.RawValue = (((a.X.RawValue*plane.normal.X.RawValue + 32768 >> 16) + (a.Y.RawValue*plane.normal.Y.RawValue + 32768 >> 16) + (a.Z.RawValue*plane.normal.Z.RawValue + 32768 >> 16)) << 16) / toArg.RawValue;
                    if (s.RawValue >= 0 && s.RawValue <= 65536)
                    {
                        intersection.X.RawValue = line.start.X.RawValue + (lineEndToStart.X.RawValue * s.RawValue + 32768 >> 16);
                        intersection.Y.RawValue = line.start.Y.RawValue + (lineEndToStart.Y.RawValue * s.RawValue + 32768 >> 16);
                        intersection.Z.RawValue = line.start.Z.RawValue + (lineEndToStart.Z.RawValue * s.RawValue + 32768 >> 16);
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Inclusive test against ±extents in the box's local frame. All three axes must pass
            /// on both sides.
            /// </summary>
            static Boolean PointInAabb(ref FPVector3 point, ref FPVector3 extents)
            {
                if (point.X.RawValue <= extents.X.RawValue && point.Y.RawValue <= extents.Y.RawValue && point.Z.RawValue <= extents.Z.RawValue)
                {
                    if (point.X.RawValue >= -extents.X.RawValue && point.Y.RawValue >= -extents.Y.RawValue && point.Z.RawValue >= -extents.Z.RawValue)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Intersects each of the box's twelve local edges (BoxEdges) with the triangle's
            /// plane, built from the box-frame inverse normal and v_0. Crossings that
            /// PointInTriangle accepts are converted to world space like the triangle-edge clips
            /// and added. The method stops at four points.
            /// </summary>
            private static unsafe void ClipBoxEdgesOnTriPlane(NarrowData3D* boxNarrow, ref FPVector3 triNormal, ref CustomVertexTriangle triVertex, CollisionResultInfo3D* m)
            {
                var plane = new CustomPlane(ref triNormal, ref triVertex.v_0);

                var boxPosition = boxNarrow->Position;
                var boxRight    = boxNarrow->RotatedRight;
                var boxUp       = boxNarrow->RotatedUp;
                var boxForward  = boxNarrow->RotatedForward;
                var intersection = new FPVector3();
                var intersectionInBoxSpace = new FPVector3();


                // First box edge e_00. A crossing of the triangle's infinite plane counts only if
                // it lies within the triangle itself.
                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_00, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_01, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_02, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_03, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_04, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_05, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }
                // Edges e_06 onward follow the same pattern; they contribute only if the earlier
                // edges left the result below four points.
                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_06, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_07, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_08, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_09, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }
                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_10, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }

                // The last box edge e_11. After it the method returns with whatever contacts have
                // accumulated.
                if (ClipToPlane(ref plane, ref boxNarrow->BoxEdges.e_11, ref intersection) && PointInTriangle(ref intersection, ref triVertex))
                {
                    intersectionInBoxSpace.X.RawValue = (boxRight.X.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.X.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.X.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Y.RawValue = (boxRight.Y.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Y.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Y.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersectionInBoxSpace.Z.RawValue = (boxRight.Z.RawValue*intersection.X.RawValue + 32768 >> 16) + (boxUp.Z.RawValue*intersection.Y.RawValue + 32768 >> 16) + (boxForward.Z.RawValue*intersection.Z.RawValue + 32768 >> 16);
                    intersection.X.RawValue = boxPosition.X.RawValue + intersectionInBoxSpace.X.RawValue;
                    intersection.Y.RawValue = boxPosition.Y.RawValue + intersectionInBoxSpace.Y.RawValue;
                    intersection.Z.RawValue = boxPosition.Z.RawValue + intersectionInBoxSpace.Z.RawValue;
                    CollisionResultInfo3D.AddContactPoint(m, intersection);
                    if (m->ContactPointsCount >= 4) return;
                }
            }

            /// <summary>
            /// With a, b and c the vertices relative to p, the three cross products are normals of
            /// the sub-triangles PBC, PCA and PAB. p is inside, or on an edge, when all three point
            /// the same way. Example: p at the centroid gives three normals along the triangle's
            /// normal with positive dots. p beyond edge BC flips normPBC, and both dots turn
            /// negative.
            /// </summary>
            static Boolean PointInTriangle(ref FPVector3 p, ref CustomVertexTriangle tri)
            {
                var a = tri.v_0 - p;
                var b = tri.v_1 - p;
                var c = tri.v_2 - p;
                var normPBC = FPVector3.Cross(b, c); // Normal of PBC (u)
                var normPCA = FPVector3.Cross(c, a); // Normal of PCA (v)
                var normPAB = FPVector3.Cross(a, b); // Normal of PAB (w)

                if (FPVector3.Dot(normPBC, normPCA) < 0)
                    return false;

                if (FPVector3.Dot(normPBC, normPAB) < 0)
                    return false;

                return true;
            }

            /// <summary>
            /// Tries edges AB, BC and CA in that order; the first edge that p lies outside supplies
            /// the nearest point, clamped to the edge and possibly to a corner. Only when no edge
            /// claims p is it treated as inside. Edge lengths come from the world-space triangle,
            /// and moving into the box frame does not change lengths.
            /// </summary>
            static unsafe FPVector3 ClosestPointOnTriangle(TriangleCCW* tri, ref FPVector3 pointOnPlane, ref CustomVertexTriangle customTri, ref FPVector3 triInverseNormal, out Boolean pointIsInsideTri)
            {
                pointIsInsideTri = false;

                FPVector3 closestPoint;

                if (CheckForEdge(ref pointOnPlane, ref triInverseNormal, ref customTri.v_0, ref customTri.v_1, (*tri).RawLengthEdgeAB, out closestPoint))
                    return closestPoint;

                if (CheckForEdge(ref pointOnPlane, ref triInverseNormal, ref customTri.v_1, ref customTri.v_2, (*tri).RawLengthEdgeBC, out closestPoint))
                    return closestPoint;

                if (CheckForEdge(ref pointOnPlane, ref triInverseNormal, ref customTri.v_2, ref customTri.v_0, (*tri).RawLengthEdgeCA, out closestPoint))
                    return closestPoint;

                // fallback
                pointIsInsideTri = true;
                return pointOnPlane;
            }

            static Boolean CheckForEdge(ref FPVector3 pointOnPlane, ref FPVector3 triInverseNormal, ref FPVector3 vertexA, ref FPVector3 vertexB, Int64 rawEdgeMagnitude, out FPVector3 closestPoint)
            {
                var edgeDir = new FPVector3();

                edgeDir.X.RawValue = vertexB.X.RawValue - vertexA.X.RawValue;
                edgeDir.Y.RawValue = vertexB.Y.RawValue - vertexA.Y.RawValue;
                edgeDir.Z.RawValue = vertexB.Z.RawValue - vertexA.Z.RawValue;

                var pMinusB = new FPVector3();

                pMinusB.X.RawValue = pointOnPlane.X.RawValue - vertexB.X.RawValue;
                pMinusB.Y.RawValue = pointOnPlane.Y.RawValue - vertexB.Y.RawValue;
                pMinusB.Z.RawValue = pointOnPlane.Z.RawValue - vertexB.Z.RawValue;

                // (a, b, c) is (p - B) × (B - A). Dotting it with the normal below tells which
                // side of the edge p lies on.
                var a = (pMinusB.Y.RawValue*edgeDir.Z.RawValue + 32768 >> 16) - (pMinusB.Z.RawValue*edgeDir.Y.RawValue + 32768 >> 16);
                var b = (pMinusB.Z.RawValue*edgeDir.X.RawValue + 32768 >> 16) - (pMinusB.X.RawValue*edgeDir.Z.RawValue + 32768 >> 16);
                var c = (pMinusB.X.RawValue*edgeDir.Y.RawValue + 32768 >> 16) - (pMinusB.Y.RawValue*edgeDir.X.RawValue + 32768 >> 16);

                // A positive value puts p on the outer side of edge A→B for this winding and
                // normal, so the edge supplies the nearest point. Zero or negative hands the
                // search to the next edge.
                Int64 insideTest = (a*triInverseNormal.X.RawValue + 32768 >> 16) + (b*triInverseNormal.Y.RawValue + 32768 >> 16) + (c*triInverseNormal.Z.RawValue + 32768 >> 16);

                FPVector3 edgeDirRaw;
                // Are we pointed towards the edge?
                if (insideTest > 0)
                {
                    var pMinusA = new FPVector3();

                    pMinusA.X.RawValue = pointOnPlane.X.RawValue - vertexA.X.RawValue;
                    pMinusA.Y.RawValue = pointOnPlane.Y.RawValue - vertexA.Y.RawValue;
                    pMinusA.Z.RawValue = pointOnPlane.Z.RawValue - vertexA.Z.RawValue;

                    // Work out a direction for the edge
                    Int64 normFix = 4294967296L / rawEdgeMagnitude;
                    // normFix is 1/length in raw form, since 4294967296 is 65536 squared, so the
                    // edge times normFix is a unit direction. Example: an edge length of 2.0
                    // (131072 raw) gives normFix 32768, which is 0.5.
                    edgeDirRaw.X.RawValue = edgeDir.X.RawValue * normFix + 32768 >> 16;
                    edgeDirRaw.Y.RawValue = edgeDir.Y.RawValue * normFix + 32768 >> 16;
                    edgeDirRaw.Z.RawValue = edgeDir.Z.RawValue * normFix + 32768 >> 16;

                    // Distance of p's foot along the edge from A, compared below with the edge
                    // length to clamp the result to A, to B, or to a point between them.
                    Int64 distanceAlongEdge = (edgeDirRaw.X.RawValue * pMinusA.X.RawValue + 32768 >> 16) + (edgeDirRaw.Y.RawValue * pMinusA.Y.RawValue + 32768 >> 16) + (edgeDirRaw.Z.RawValue * pMinusA.Z.RawValue + 32768 >> 16);

                    if (distanceAlongEdge <= 0)
                        closestPoint = vertexA;

                    else if (distanceAlongEdge >= rawEdgeMagnitude)
                        closestPoint = vertexB;

                    // We are between A and B, work out the closest point
                    else
                    {
                        // Calculate point on the edge.
                        closestPoint.X.RawValue = vertexA.X.RawValue + (distanceAlongEdge * edgeDirRaw.X.RawValue + 32768 >> 16);
                        closestPoint.Y.RawValue = vertexA.Y.RawValue + (distanceAlongEdge * edgeDirRaw.Y.RawValue + 32768 >> 16);
                        closestPoint.Z.RawValue = vertexA.Z.RawValue + (distanceAlongEdge * edgeDirRaw.Z.RawValue + 32768 >> 16);
                    }

                    return true;
                }
                else
                {
                    closestPoint = default(FPVector3);
                    return false;
                }
            }

            /// <summary>
            /// Determines the distance penetration from a point to an axis-aligned bounding box
            /// </summary>
            private static Int64 PointPenetrationRaw(ref FPVector3 point, ref FPVector3 triInvertedNormal, ref FPVector3 boxExtents)
            {
                // For each non-zero normal component, a is the gap from the point to the box face
                // that component points toward. b = a / component is the distance along the normal
                // to reach that face, and res keeps the smallest b. Example: point x 0.5, extent 1
                // and normal x 0.5 give a = 0.5 and b = 1.0.
                Int64 a, b;
                Int64 res = Int64.MaxValue;

                if (triInvertedNormal.X.RawValue != 0)
                {
                    if (triInvertedNormal.X.RawValue > 0)
                        a = boxExtents.X.RawValue - point.X.RawValue;
                    else
                        a = -boxExtents.X.RawValue - point.X.RawValue;

                    b = (a << 16) / triInvertedNormal.X.RawValue;
                    // A negative b means the point is already past that face along the normal, and
                    // res drops to 0. No later axis can raise it again, because only smaller
                    // values replace res.
                    if (b < 0)
                        res = 0;
                    else if (b < res)
                        res = b;
                }

                if (triInvertedNormal.Y.RawValue != 0)
                {
                    if (triInvertedNormal.Y.RawValue > 0)
                        a = boxExtents.Y.RawValue - point.Y.RawValue;
                    else
                        a = -boxExtents.Y.RawValue - point.Y.RawValue;

                    b = (a << 16) / triInvertedNormal.Y.RawValue;
                    if (b < 0)
                        res = 0;
                    else if (b < res)
                        res = b;
                }

                if (triInvertedNormal.Z.RawValue != 0)
                {
                    if (triInvertedNormal.Z.RawValue > 0)
                        a = boxExtents.Z.RawValue - point.Z.RawValue;
                    else
                        a = -boxExtents.Z.RawValue - point.Z.RawValue;

                    b = (a << 16) / triInvertedNormal.Z.RawValue;
                    if (b < 0)
                        res = 0;
                    else if (b < res)
                        res = b;
                }

                // res stays at Int64.MaxValue only when all three normal components are zero.
                Assert.Check(res != Int64.MaxValue);

                return res;
            }
        }

        /// <summary>
        /// Each capsule's axis runs from position + R(up·extent) to position - R(up·extent). The
        /// capsules overlap when the chosen closest points on the two axes are within the sum of
        /// the radii; touching counts.
        /// </summary>
        public static class CapsuleCapsule
        {
            public static unsafe Boolean Check(FP extentA, FP radiusA, FP extentB, FP radiusB, NarrowData3D* aNarrow, NarrowData3D* bNarrow, Boolean detailed, CollisionResultInfo3D* result)
            {
                // For a unit quaternion the conjugate is the inverse, so conjugating the stored
                // inverse rotation gives back the body's rotation. Applying it to up·extent gives
                // the world-space half-axis.
                var tempA = (aNarrow->RotationInverse.Conjugated * (FPVector3.Up * extentA));
                var aStart = aNarrow->Position + tempA;
                var aEnd = aNarrow->Position - tempA;

                tempA = (bNarrow->RotationInverse.Conjugated * (FPVector3.Up * extentB));
                var bStart = bNarrow->Position + tempA;
                var bEnd = bNarrow->Position - tempA;

                // The distance test uses two points: closestBetweenSegments, and then its nearest
                // point on B's axis segment.
                FPVector3 closestBetweenSegments = FPCollision.ClosestPointBetweenSegments(aStart, aEnd, bStart, bEnd);
                FPVector3 closestInSegment = FPCollision.ClosestPointInSegment(closestBetweenSegments, bStart, bEnd);
                // distanceSqr holds FPVector3.Distance, a plain distance, and is compared directly
                // with radiusA + radiusB.
                var distanceSqr = FPVector3.Distance(closestBetweenSegments, closestInSegment);

                if (distanceSqr <= radiusA + radiusB)
                {
                    if (detailed)
                    {
                        // The normal points from A's axis point toward B's axis point. The contact
                        // lies radiusB back from B's axis point along that normal, on B's surface
                        // facing A.
                        FPVector3 norm = (closestInSegment - closestBetweenSegments).Normalized;
                        FPVector3 closestInCylinderSurface = closestInSegment - norm * radiusB;
                        CollisionResultInfo3D.AddContactPoint(result, closestInCylinderSurface);
                        result->Normal = norm;
                        // Penetration is the radius sum minus the same distance computed above.
                        result->Penetration = radiusA + radiusB - FPVector3.Distance(closestBetweenSegments, closestInSegment);
                    }

                    return true;
                }

                return false;
            }
        }

        public static class CapsuleSphere
        {
            public static unsafe Boolean Check(
                FP capsuleRadius, FP capsuleExtent, FP sphereRadius, NarrowData3D* capsuleNarrow, FPVector3 spherePosition,
                Boolean detailed, CollisionResultInfo3D* result)
            {
                var temp = (capsuleNarrow->RotationInverse.Conjugated * (FPVector3.Up* capsuleExtent));
                FPVector3 start = capsuleNarrow->Position + temp;
                FPVector3 end = capsuleNarrow->Position - temp;

                // The capsule axis is passed end-first here. The nearest point on a segment does
                // not depend on the order of its endpoints.
                FPVector3 closestInSegment = FPCollision.ClosestPointInSegment(spherePosition, end, start);
                FP distance = FPVector3.Distance(closestInSegment, spherePosition);
                // The normal is computed before the overlap test but read only on the detailed
                // path.
                FPVector3 normalAB = (spherePosition - closestInSegment).Normalized;

                if (distance <= capsuleRadius + sphereRadius)
                {
                    if (detailed)
                    {
                        // The contact lies on the capsule's surface, capsuleRadius from the axis
                        // toward the sphere's centre.
                        FPVector3 pointOnSurface = closestInSegment + (normalAB * capsuleRadius);

                        CollisionResultInfo3D.AddContactPoint(result, pointOnSurface);
                        result->Penetration = capsuleRadius + sphereRadius - distance;

                        // With the sphere's centre on the capsule axis the direction is undefined,
                        // so Right is reported as the normal. The contact point above was still
                        // built from normalAB.
                        if (distance < FP.Epsilon)
                           result->Normal = FPVector3.Right;
                        else
                           result->Normal = normalAB;
                    }

                    return true;
                }

                return false;
            }
        }

        public static class CapsuleTriangle
        {

            /// <summary>
            /// Reduces the capsule to one point on its axis, then runs the sphere-triangle
            /// nearest-point query with the capsule radius. The point is an axis end whose plane
            /// projection lies over the triangle, or the centre when both ends are nearly level.
            /// Failing both, it is the point of the axis closest to a triangle edge that lies
            /// within radius of the plane.
            /// </summary>
            public static unsafe Boolean Check(FP radius, FP extent, NarrowData3D* capsuleNarrow, TriangleCCW* tri, Boolean detailed, Boolean smoothSphereMeshCollision, CollisionResultInfo3D* result)
            {
                Assert.Check(tri != null);

                var temp = (capsuleNarrow->RotationInverse.Conjugated * (FPVector3.Up* extent));
                FPVector3 start = capsuleNarrow->Position + temp;
                FPVector3 end = capsuleNarrow->Position - temp;

                var pointToUse = FPVector3.Zero;
                var triCenter = new FPVector3();

                // The two blocks below give the offsets of start and end from the triangle centre.
                // Dotted with the triangle normal, they become signed plane distances: dot1 for
                // start and dot2 for end.
                triCenter.X.RawValue = start.X.RawValue - tri->RawCenter.RawIntX;
                triCenter.Y.RawValue = start.Y.RawValue - tri->RawCenter.RawIntY;
                triCenter.Z.RawValue = start.Z.RawValue - tri->RawCenter.RawIntZ;

                var triCenter2 = new FPVector3();

                triCenter2.X.RawValue = end.X.RawValue - tri->RawCenter.RawIntX;
                triCenter2.Y.RawValue = end.Y.RawValue - tri->RawCenter.RawIntY;
                triCenter2.Z.RawValue = end.Z.RawValue - tri->RawCenter.RawIntZ;

                FP dot1, dot2;

                dot1.RawValue = (tri->RawNormal.RawIntX * triCenter.X.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntY * triCenter.Y.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntZ * triCenter.Z.RawValue + 32768 >> 16);
                dot2.RawValue = (tri->RawNormal.RawIntX * triCenter2.X.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntY * triCenter2.Y.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntZ * triCenter2.Z.RawValue + 32768 >> 16);

                // This works out the projection of the center of the sphere
                // onto the normal. This is so if the sphere center it outside
                // the plane of the triangle we use the closer of the two points.
                var dotV1 = new FPVector3();

                // Normal times signed distance for each end. Subtracting it drops the end onto the
                // triangle's plane.
                dotV1.X.RawValue = (tri->RawNormal.RawIntX * dot1.RawValue + 32768 >> 16);
                dotV1.Y.RawValue = (tri->RawNormal.RawIntY * dot1.RawValue + 32768 >> 16);
                dotV1.Z.RawValue = (tri->RawNormal.RawIntZ * dot1.RawValue + 32768 >> 16);

                var dotV2 = new FPVector3();

                dotV2.X.RawValue = (tri->RawNormal.RawIntX * dot2.RawValue + 32768 >> 16);
                dotV2.Y.RawValue = (tri->RawNormal.RawIntY * dot2.RawValue + 32768 >> 16);
                dotV2.Z.RawValue = (tri->RawNormal.RawIntZ * dot2.RawValue + 32768 >> 16);

                var projectedCenter = start - dotV1;
                var projectedCenter2 = end - dotV2;

                Boolean pointIsInsideTri, point2IsInsideTri, capsuleLargerConvexMeshCollisionHack;
                FPVector3 nearestPoint, nearestPoint2;

                // simple cases - respective ending-point of the capsule is inside the triangle surface area
                pointIsInsideTri  = SphereTriangle.GetNearestPoint(tri, ref projectedCenter,  FP.EN2.RawValue, out nearestPoint,  out nearestPoint2);
                // Both ends are tested with radius FP.EN2 on points already on the plane. A true
                // result thus means the projection lies inside the triangle or within FP.EN2 of an
                // edge. The out arguments swap places on the second call, and both are overwritten
                // at the final query.
                point2IsInsideTri = SphereTriangle.GetNearestPoint(tri, ref projectedCenter2, FP.EN2.RawValue, out nearestPoint2, out nearestPoint);

                // Both ends lie over the triangle, so the end with the smaller signed distance is
                // used. When the two distances differ by less than FP.EN2 the capsule lies nearly
                // flat, and its centre is used instead.
                if (pointIsInsideTri && point2IsInsideTri)
                {
                    pointToUse = start;

                    if (FPMath.Abs(dot1 - dot2) < FP.EN2)
                        pointToUse = capsuleNarrow->Position;

                    else if (dot2 < dot1)
                        pointToUse = end;
                }
                else if (pointIsInsideTri && dot1 < dot2)
                {
                    // Only start lies over the triangle, and it is the end nearer the plane in
                    // signed terms.
                    pointToUse = start;

                    if (FPMath.Abs(dot1 - dot2) < FP.EN2)
                        pointToUse = capsuleNarrow->Position;
                }
                else if (point2IsInsideTri && dot2 < dot1)
                {
                    // Only end lies over the triangle, and it is the end nearer the plane.
                    pointToUse = end;

                    if (FPMath.Abs(dot1 - dot2) < FP.EN2)
                        pointToUse = capsuleNarrow->Position;
                }
                else // complex case - check if segment edges (= the capsules rounded sides) actually intersect with the triangle surface - perf intense
                {
                    // Neither end qualifies. The closest point of the capsule axis to each
                    // triangle edge is found, and its signed distance from the plane is measured.
                    FPVector3 closestPointABAB = FPCollision.ClosestPointBetweenSegments(start, end, tri->A, tri->B);
                    FPVector3 closestPointABBC = FPCollision.ClosestPointBetweenSegments(start, end, tri->B, tri->C);
                    FPVector3 closestPointABCA = FPCollision.ClosestPointBetweenSegments(start, end, tri->C, tri->A);

                    temp = closestPointABAB;
                    temp.X.RawValue -= tri->RawCenter.RawIntX;
                    temp.Y.RawValue -= tri->RawCenter.RawIntY;
                    temp.Z.RawValue -= tri->RawCenter.RawIntZ;

                    FP dotABAB, dotABBC, dotABCA;

                    dotABAB.RawValue = (tri->RawNormal.RawIntX * temp.X.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntY * temp.Y.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntZ * temp.Z.RawValue + 32768 >> 16);

                    temp = closestPointABBC;
                    temp.X.RawValue -= tri->RawCenter.RawIntX;
                    temp.Y.RawValue -= tri->RawCenter.RawIntY;
                    temp.Z.RawValue -= tri->RawCenter.RawIntZ;

                    dotABBC.RawValue = (tri->RawNormal.RawIntX * temp.X.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntY * temp.Y.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntZ * temp.Z.RawValue + 32768 >> 16);


                    temp = closestPointABCA;
                    temp.X.RawValue -= tri->RawCenter.RawIntX;
                    temp.Y.RawValue -= tri->RawCenter.RawIntY;
                    temp.Z.RawValue -= tri->RawCenter.RawIntZ;

                    dotABCA.RawValue = (tri->RawNormal.RawIntX * temp.X.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntY * temp.Y.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntZ * temp.Z.RawValue + 32768 >> 16);

                    var intersectionResult = new FPVector3();

                    Boolean anyResult = false;

                    // Selects among the three edge candidates by signed distance, counting only
                    // those at or below radius. Example: dots AB 0.3, BC 0.1 and CA 0.2 with
                    // radius 0.5. AB is taken first; BC beats AB and CA is not below BC, so BC;
                    // then CA is below AB, but BC is below CA, so BC stays.
                    if (dotABAB <= radius)
                    {
                        intersectionResult = closestPointABAB;
                        anyResult = true;
                    }

                    if (dotABBC < dotABAB && dotABBC <= radius)
                    {
                        if (dotABCA < dotABBC && dotABCA <= radius)
                            intersectionResult = closestPointABCA;
                        else
                            intersectionResult = closestPointABBC;

                        anyResult = true;
                    }

                    if (dotABCA < dotABAB && dotABCA <= radius)
                    {
                        if (dotABBC < dotABCA && dotABBC <= radius)
                            intersectionResult = closestPointABBC;
                        else
                            intersectionResult = closestPointABCA;

                        anyResult = true;
                    }

                    // No axis point near an edge lies within radius of the plane, so there is no
                    // contact.
                    if (!anyResult)
                        return false;

                    pointToUse = intersectionResult;
                }

                // Final test with the real radius: true when the chosen point is within radius of
                // both the plane and the nearest triangle point. nearestPoint is the clamped
                // triangle point and nearestPoint2 the plane projection.
                capsuleLargerConvexMeshCollisionHack = SphereTriangle.GetNearestPoint(tri, ref pointToUse, radius.RawValue, out nearestPoint, out nearestPoint2);

                if (capsuleLargerConvexMeshCollisionHack)
                {
                    if (detailed)
                    {
                        FPVector3 penetration = nearestPoint - pointToUse;
                        // Penetration is the radius minus the distance to the nearest triangle
                        // point. A negative value is reported as no collision.
                        result->Penetration = radius - penetration.Magnitude;
                        if (result->Penetration < 0) return false;
                        // Smooth mode reports the plane projection as the contact; otherwise the
                        // clamped point on the triangle is used.
                        if (smoothSphereMeshCollision)
                            CollisionResultInfo3D.AddContactPoint(result, nearestPoint2);
                        else
                            CollisionResultInfo3D.AddContactPoint(result, nearestPoint);
                        result->Normal = (*tri).InverseNormal;
                    }

                    return true;
                }

                return false;
            }
        }

        public static class LinecastBody
        {
            /// <summary>
            /// Casts segment start→end at one body, dispatching on its shape. On a hit it fills the
            /// collider identity, trigger flag, user tag and point. It also sets
            /// CastDistanceNormalized as a fraction of the segment, and the surface normal when
            /// computeNormal is set. A cast that starts inside reports distance 0 and counts only
            /// when detectOverlapsAtCastOrigin is set.
            /// </summary>
            public static unsafe Boolean Check(AssetGuid mapGuid, Entry3D* b, ref FPVector3 start, ref FPVector3 end, Boolean computeNormal, out Hit3D hit, Boolean detectOverlapsAtCastOrigin)
            {
                // Starting from a fresh Hit3D, so fields this call never writes keep default
                // values.
                hit = new Hit3D();

                var s = b->Shape;

                switch (s->_type)
                {
                    case Shape3DType.Sphere:

                        var coord = start;

                        // A start inside or on the sphere short-circuits the projection, leaving
                        // coord = start and distance 0 from the reset. RaySphereProjection rejects
                        // starts inside the sphere, so this first clause is what makes overlaps at
                        // the origin reachable.
                        if ((start - b->Narrow.Position).SqrMagnitude <= s->Sphere.Radius*s->Sphere.Radius ||
                           RaySphereProjection(ref b->Narrow.Position, s->Sphere.Radius, ref start, ref end, out coord, out hit.CastDistanceNormalized))
                        {
                            // Distance 0 means the cast began overlapping. It is dropped unless
                            // the caller asked for origin overlaps.
                            if (hit.CastDistanceNormalized == 0 && detectOverlapsAtCastOrigin == false)
                                return false;

                            // A negative static collider index marks a dynamic body, identified by
                            // its entity. Otherwise the map guid together with the index
                            // identifies the static collider.
                            hit._staticColliderIndex = b->StaticColliderIndex;
                            if (hit._staticColliderIndex < 0)
                                hit._entity = b->Ref;
                            else
                                hit._mapGuid = mapGuid;

                            hit.ShapeUserTag = s->UserTag;
                            hit.IsTrigger    = b->Collider3D->IsTrigger;
                            hit.Point        = coord;
                            if (computeNormal)
                            {
                                // The sphere normal runs from the centre to the hit point. For an
                                // overlap at the origin that is start minus centre.
                                hit.Normal.X.RawValue = hit.Point.X.RawValue - b->Narrow.Position.X.RawValue;
                                hit.Normal.Y.RawValue = hit.Point.Y.RawValue - b->Narrow.Position.Y.RawValue;
                                hit.Normal.Z.RawValue = hit.Point.Z.RawValue - b->Narrow.Position.Z.RawValue;
                                hit.Normal = FPVector3.Normalize(hit.Normal);
                            }
                            return true;
                        }
                        break;
                    case Shape3DType.Box:
                        // Box branch: start and direction are expressed in the box frame by
                        // dotting with its rotated axes and tested against the axis-aligned box
                        // ±extents. The hit point and normal are then turned back to world space.
                        var ext = s->Box.Extents;
                        var min = new FPVector3();

                        min.X.RawValue = -ext.X.RawValue;
                        min.Y.RawValue = -ext.Y.RawValue;
                        min.Z.RawValue = -ext.Z.RawValue;

                        var minB = min;
                        var maxB = ext;
                        var right = b->Narrow.RotatedRight;
                        var up = b->Narrow.RotatedUp;
                        var forward = b->Narrow.RotatedForward;

                        var dir = new FPVector3();

                        dir.X.RawValue = end.X.RawValue - start.X.RawValue;
                        dir.Y.RawValue = end.Y.RawValue - start.Y.RawValue;
                        dir.Z.RawValue = end.Z.RawValue - start.Z.RawValue;

                        var translation = new FPVector3();

                        translation.X.RawValue = start.X.RawValue - b->Narrow.Position.X.RawValue;
                        translation.Y.RawValue = start.Y.RawValue - b->Narrow.Position.Y.RawValue;
                        translation.Z.RawValue = start.Z.RawValue - b->Narrow.Position.Z.RawValue;

                        var invOrigin = new FPVector3();

                        // Dotting the start offset with right, up and forward applies the box's
                        // inverse rotation, giving the start in box coordinates.
                        invOrigin.X.RawValue = (right.X.RawValue*translation.X.RawValue + 32768 >> 16) + (right.Y.RawValue*translation.Y.RawValue + 32768 >> 16) + (right.Z.RawValue*translation.Z.RawValue + 32768 >> 16);
                        invOrigin.Y.RawValue = (up.X.RawValue*translation.X.RawValue + 32768 >> 16) + (up.Y.RawValue*translation.Y.RawValue + 32768 >> 16) + (up.Z.RawValue*translation.Z.RawValue + 32768 >> 16);
                        invOrigin.Z.RawValue = (forward.X.RawValue*translation.X.RawValue + 32768 >> 16) + (forward.Y.RawValue*translation.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue*translation.Z.RawValue + 32768 >> 16);

                        FP lengthRaw = default;   // safe(!) raw conversion

                        // Normalize returns the unit direction and gives the segment length
                        // through lengthRaw. HitBoundingBox uses that length as the largest
                        // allowed hit distance. A unit direction makes its parameter a distance.
                        var normDir = FPVector3.Normalize(dir, out lengthRaw);

                        var invDirection = new FPVector3();

                        // The direction in box coordinates, formed the same way as the origin. A
                        // rotation keeps it unit length.
                        invDirection.X.RawValue = (right.X.RawValue*normDir.X.RawValue + 32768 >> 16) + (right.Y.RawValue*normDir.Y.RawValue + 32768 >> 16) + (right.Z.RawValue*normDir.Z.RawValue + 32768 >> 16);
                        invDirection.Y.RawValue = (up.X.RawValue*normDir.X.RawValue + 32768 >> 16) + (up.Y.RawValue*normDir.Y.RawValue + 32768 >> 16) + (up.Z.RawValue*normDir.Z.RawValue + 32768 >> 16);
                        invDirection.Z.RawValue = (forward.X.RawValue*normDir.X.RawValue + 32768 >> 16) + (forward.Y.RawValue*normDir.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue*normDir.Z.RawValue + 32768 >> 16);


                        FPVector3 nor;
                        FPVector3 invCoord;

                        if (HitBoundingBox(ref minB, ref maxB, ref invOrigin, ref invDirection, out invCoord, lengthRaw.RawValue, out nor, out hit.CastDistanceNormalized, detectOverlapsAtCastOrigin))
                        {
                            hit._staticColliderIndex = b->StaticColliderIndex;

                            if (hit._staticColliderIndex < 0)
                                hit._entity = b->Ref;
                            else
                                hit._mapGuid = mapGuid;

                            hit.ShapeUserTag = s->UserTag;
                            hit.IsTrigger    = b->Collider3D->IsTrigger;

                            // Local hit point back to world: the local coordinates weight the box
                            // axes, and the box position is added. This reverses the projection
                            // made above.
                            hit.Point.X.RawValue = b->Narrow.Position.X.RawValue + (right.X.RawValue*invCoord.X.RawValue + 32768 >> 16) + (up.X.RawValue*invCoord.Y.RawValue + 32768 >> 16) + (forward.X.RawValue*invCoord.Z.RawValue + 32768 >> 16);
                            hit.Point.Y.RawValue = b->Narrow.Position.Y.RawValue + (right.Y.RawValue*invCoord.X.RawValue + 32768 >> 16) + (up.Y.RawValue*invCoord.Y.RawValue + 32768 >> 16) + (forward.Y.RawValue*invCoord.Z.RawValue + 32768 >> 16);
                            hit.Point.Z.RawValue = b->Narrow.Position.Z.RawValue + (right.Z.RawValue*invCoord.X.RawValue + 32768 >> 16) + (up.Z.RawValue*invCoord.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue*invCoord.Z.RawValue + 32768 >> 16);

                            if (computeNormal)
                            {
                                // The local face normal (±X, ±Y or ±Z) is turned into world space
                                // through the same axis weighting, without adding any position.
                                hit.Normal.X.RawValue = (right.X.RawValue*nor.X.RawValue + 32768 >> 16) + (up.X.RawValue*nor.Y.RawValue + 32768 >> 16) + (forward.X.RawValue*nor.Z.RawValue + 32768 >> 16);
                                hit.Normal.Y.RawValue = (right.Y.RawValue*nor.X.RawValue + 32768 >> 16) + (up.Y.RawValue*nor.Y.RawValue + 32768 >> 16) + (forward.Y.RawValue*nor.Z.RawValue + 32768 >> 16);
                                hit.Normal.Z.RawValue = (right.Z.RawValue*nor.X.RawValue + 32768 >> 16) + (up.Z.RawValue*nor.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue*nor.Z.RawValue + 32768 >> 16);
                            }
                            return true;
                        }
                        break;
                    case Shape3DType.Capsule:

                        // Capsule branch: finds the point of the capsule axis nearest the segment,
                        // then casts against a sphere of the capsule radius centred there.
                        Shape3D.CapsuleShape capsule = b->Shape->Capsule;
                        FPVector3 pos = b->Narrow.Position;
                        FPQuaternion invRot = (b->Narrow.RotationInverse.Conjugated);
                        FP extent = capsule.Extent;
                        FP radius = capsule.Radius;
                        FPVector3 temp = invRot * (FPVector3.Up * extent);

                        var capsuleStart = pos + temp;
                        var capsuleEnd = pos - temp;

                        // The closest point between segment and axis is clamped onto the axis. The
                        // result becomes the centre of the sphere cast below.
                        var segmentClosestPointOnCapsuleOrientation = FPCollision.ClosestPointBetweenSegments(start, end, capsuleStart, capsuleEnd);
                        segmentClosestPointOnCapsuleOrientation = FPCollision.ClosestPointInSegment(segmentClosestPointOnCapsuleOrientation, capsuleStart, capsuleEnd);

                        coord = start;
                        // The inside check measures from the body position, the capsule centre,
                        // while the projection uses the axis point found above.
                        if ((start - b->Narrow.Position).SqrMagnitude <= s->Capsule.Radius * s->Capsule.Radius ||
                            RaySphereProjection(ref segmentClosestPointOnCapsuleOrientation, radius, ref start, ref end, out coord, out hit.CastDistanceNormalized))
                        {
                            if (hit.CastDistanceNormalized == 0 && detectOverlapsAtCastOrigin == false)
                                return false;

                            hit._staticColliderIndex = b->StaticColliderIndex;
                            if (hit._staticColliderIndex < 0)
                                hit._entity = b->Ref;
                            else
                                hit._mapGuid = mapGuid;

                            hit.ShapeUserTag = s->UserTag;
                            hit.IsTrigger    = b->Collider3D->IsTrigger;

                            // The hit point is start when the cast began overlapping.
                            if(hit.CastDistanceNormalized == 0)
                                hit.Point = start;
                            else
                                hit.Point = coord;

                            if (computeNormal)
                            {
                                // The normal points from the axis point towards the hit.
                                hit.Normal = (hit.Point - segmentClosestPointOnCapsuleOrientation).Normalized;
                            }
                            return true;
                        }
                        break;
                }
                return false;
            }

            /// <summary>
            /// Solves |start + t·d - center| = radius for the entry t in 0..1, with d = end -
            /// start, in raw arithmetic. It rejects starts inside the sphere, zero-length segments,
            /// spheres behind the start, lines whose closest approach misses, and entries beyond
            /// end.
            /// </summary>
            public static Boolean RaySphereProjection(ref FPVector3 center, FP radius, ref FPVector3 start, ref FPVector3 end, out FPVector3 intersection, out FP normalizedDist)
            {
                FP radSqr;
                // Squaring in 16.16 needs '+ 32768 >> 16' to round and rescale. Example: radius
                // 2.0 is 131072 raw; its product is 2^34, which rescales to 262144 raw, or 4.0.
                radSqr.RawValue = radius.RawValue * radius.RawValue + 32768 >> 16;

                // Vector from ray start to sphere
                FPVector3 m = new FPVector3();

                m.X.RawValue = start.X.RawValue - center.X.RawValue;
                m.Y.RawValue = start.Y.RawValue - center.Y.RawValue;
                m.Z.RawValue = start.Z.RawValue - center.Z.RawValue;

                FP c;
                c.RawValue = (m.X.RawValue * m.X.RawValue + 32768 >> 16) + (m.Y.RawValue * m.Y.RawValue + 32768 >> 16) + (m.Z.RawValue * m.Z.RawValue + 32768 >> 16);
                // A start strictly inside has no entry point. Both callers here test containment
                // themselves before calling.
                if (c.RawValue < radSqr.RawValue)
                {
                    intersection = new FPVector3();
                    normalizedDist = new FP();
                    return false;
                }

                // Project ray direction on vector from ray start to sphere
                FPVector3 direction = new FPVector3();
                direction.X.RawValue = end.X.RawValue - start.X.RawValue;
                direction.Y.RawValue = end.Y.RawValue - start.Y.RawValue;
                direction.Z.RawValue = end.Z.RawValue - start.Z.RawValue;

                FP a;
                a.RawValue = (direction.X.RawValue * direction.X.RawValue + 32768 >> 16) + (direction.Y.RawValue * direction.Y.RawValue + 32768 >> 16) + (direction.Z.RawValue * direction.Z.RawValue + 32768 >> 16);
                if (a.RawValue == 0)
                {
                    // ray direction too small
                    intersection = new FPVector3();
                    normalizedDist = new FP();
                    return false;
                }

                FP projDirOnHitVec;
                // The projection of (center - start) on d, written as dot(m, -d). A negative value
                // means the centre lies behind the start.
                projDirOnHitVec.RawValue = (m.X.RawValue * -direction.X.RawValue + 32768 >> 16) + (m.Y.RawValue * -direction.Y.RawValue + 32768 >> 16) + (m.Z.RawValue * -direction.Z.RawValue + 32768 >> 16);
                if (projDirOnHitVec.RawValue < 0)
                {
                    // sphere behind ray
                    intersection = new FPVector3();
                    normalizedDist = new FP();
                    return false;
                }

                // Absolute hit time
                FP t;
                // t is the parameter of closest approach, dot(center - start, d) / |d|². q is the
                // point on the line nearest the centre.
                t.RawValue = (projDirOnHitVec.RawValue << 16) / a.RawValue;

                // Hit point
                FPVector3 q = new FPVector3();

                q.X.RawValue = start.X.RawValue + (direction.X.RawValue * t.RawValue + 32768 >> 16);
                q.Y.RawValue = start.Y.RawValue + (direction.Y.RawValue * t.RawValue + 32768 >> 16);
                q.Z.RawValue = start.Z.RawValue + (direction.Z.RawValue * t.RawValue + 32768 >> 16);


                FPVector3 diff = new FPVector3();

                diff.X.RawValue = center.X.RawValue - q.X.RawValue;
                diff.Y.RawValue = center.Y.RawValue - q.Y.RawValue;
                diff.Z.RawValue = center.Z.RawValue - q.Z.RawValue;

                FP magSqr;
                magSqr.RawValue = (diff.X.RawValue * diff.X.RawValue + 32768 >> 16) + (diff.Y.RawValue * diff.Y.RawValue + 32768 >> 16) + (diff.Z.RawValue * diff.Z.RawValue + 32768 >> 16);
                // The line's nearest point is farther than the radius, so the line misses the
                // sphere.
                if (magSqr.RawValue > radSqr.RawValue)
                {
                    intersection = new FPVector3();
                    normalizedDist = new FP();
                    return false;
                }

                FP x;
                // Half-chord x = sqrt((r² - dist²)·|d|²), so (proj - x) / |d|² is the entry
                // parameter. Example: start (0,0,0), end (10,0,0), centre (5,0,0), r 1 give a =
                // 100, proj = 50, magSqr 0 and x = 10. The entry is (50 - 10)/100 = 0.4, which is
                // the point (4,0,0).
                x.RawValue = FPMath.SqrtRaw((radSqr.RawValue - magSqr.RawValue) * a.RawValue + (1 << 15) >> 16);
                normalizedDist.RawValue = (projDirOnHitVec.RawValue - x.RawValue << 16) / a.RawValue;
                // An entry parameter above 65536 raw, which is 1.0, lies past end and counts as a
                // miss.
                if (normalizedDist.RawValue > 65536) // Max value
                {
                    intersection = new FPVector3();
                    normalizedDist = new FP();
                    return false;
                }


                intersection.X.RawValue = start.X.RawValue + (direction.X.RawValue * normalizedDist.RawValue + 32768 >> 16);
                intersection.Y.RawValue = start.Y.RawValue + (direction.Y.RawValue * normalizedDist.RawValue + 32768 >> 16);
                intersection.Z.RawValue = start.Z.RawValue + (direction.Z.RawValue * normalizedDist.RawValue + 32768 >> 16);
                return true;
            }

            /// <summary>
            /// Ray-box test in the box frame with a unit direction. For each axis on which the
            /// origin lies outside, the near face becomes a candidate, and its distance along the
            /// ray is maxT. The largest maxT picks the face entered. The hit is then checked to lie
            /// on the box and within maxDistanceRaw of the origin.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static bool HitBoundingBox(ref FPVector3 minB, ref FPVector3 maxB, ref FPVector3 origin, ref FPVector3 dir, out FPVector3 coord, Int64 maxDistanceRaw, out FPVector3 normal, out FP normalizedDist, Boolean detectOverlapsAtCastOrigin)
            {

                bool inside = false;
                bool inside2 = false;
                bool inside3 = false;
                FPVector3 maxT = new FPVector3();
                FPVector3 candidatePlane = new FPVector3();
                FPVector3 rotatedPlaneNormal = new FPVector3();


                // An origin below min makes the min face the candidate, and one above max makes
                // the max face the candidate. Otherwise that axis is marked inside and offers no
                // entry face.
                if (origin.X.RawValue < minB.X.RawValue)
                    candidatePlane.X = minB.X;
                else if (origin.X.RawValue > maxB.X.RawValue)
                    candidatePlane.X = maxB.X;
                else
                    inside = true;

                if (origin.Y.RawValue < minB.Y.RawValue)
                    candidatePlane.Y = minB.Y;
                else if (origin.Y.RawValue > maxB.Y.RawValue)
                    candidatePlane.Y = maxB.Y;
                else
                    inside2 = true;

                if (origin.Z.RawValue < minB.Z.RawValue)
                    candidatePlane.Z = minB.Z;
                else if (origin.Z.RawValue > maxB.Z.RawValue)
                    candidatePlane.Z = maxB.Z;
                else
                    inside3 = true;

                // Origin inside on all three axes: the hit is the origin at distance 0, reported
                // only when overlaps at the cast origin are wanted.
                if (inside && inside2 && inside3)
                {
                    coord = origin;
                    normalizedDist = new FP();
                    if(!detectOverlapsAtCastOrigin)
                    {
                        normal = new FPVector3();
                        return false;
                    }
                    else
                    {
                        // Inside-origin normal: start along ±X. Switch to ±Y when origin.Y is
                        // above origin.X or below -origin.X, then to ±Z on the same test of Z
                        // against Y. Example: origin (0.1, 0.5, 0.2) switches to Y since 0.5 >
                        // 0.1, and stays there because 0.2 lies within ±0.5, giving (0, 1, 0).
                        rotatedPlaneNormal.X = (FP)((origin.X.RawValue > 0)?1:-1);
                        if (origin.Y.RawValue > origin.X.RawValue || origin.Y.RawValue < -origin.X.RawValue)
                        {
                            rotatedPlaneNormal.X.RawValue = 0;
                            rotatedPlaneNormal.Y = (FP)((origin.Y.RawValue > 0)?1:-1);
                        }
                        if (origin.Z.RawValue > origin.Y.RawValue || origin.Z.RawValue < -origin.Y.RawValue)
                        {
                            rotatedPlaneNormal.Y.RawValue = 0;
                            rotatedPlaneNormal.Z = (FP)((origin.Z.RawValue > 0)?1:-1);
                        }
                        normal = rotatedPlaneNormal.Normalized;
                        return true;
                    }
                }
                else
                {
                    // maxT per axis is (plane - origin) / dir, the distance to the candidate face.
                    // Axes where the origin lies between the faces, or where the direction
                    // component is zero, get -1.0, so they cannot be picked over a real candidate.
                    maxT.X.RawValue = (!inside && dir.X.RawValue != 0) ? (candidatePlane.X.RawValue - origin.X.RawValue << 16) / dir.X.RawValue : -65536; // -1.0
                    maxT.Y.RawValue = (!inside2 && dir.Y.RawValue != 0) ? (candidatePlane.Y.RawValue - origin.Y.RawValue << 16) / dir.Y.RawValue : -65536; // -1.0
                    maxT.Z.RawValue = (!inside3 && dir.Z.RawValue != 0) ? (candidatePlane.Z.RawValue - origin.Z.RawValue << 16) / dir.Z.RawValue : -65536; // -1.0


                    // The largest maxT belongs to the last face plane crossed before entering,
                    // which is the face hit. Ties keep the earlier axis.
                    int whichPlane = 0;
                    FP maxT2 = maxT.X;
                    if (maxT2.RawValue < maxT.Y.RawValue)
                    {
                        whichPlane = 1;
                        maxT2 = maxT.Y;
                    }
                    if(maxT2.RawValue < maxT.Z.RawValue)
                    {
                        whichPlane = 2;
                        maxT2 = maxT.Z;
                    }


                    // A negative largest maxT means the box lies behind the origin.
                    if (maxT2.RawValue < 0)
                    {
                        coord = new FPVector3();
                        normal = new FPVector3();
                        normalizedDist = new FP();
                        return false;
                    }

                    // On the chosen axis the coordinate is set exactly to the face plane. The
                    // other two come from origin + maxT·dir and must then fall within the box.
                    coord.X.RawValue = (whichPlane != 0) ? origin.X.RawValue + (maxT2.RawValue * dir.X.RawValue + 32768 >> 16) : candidatePlane.X.RawValue;
                    coord.Y.RawValue = (whichPlane != 1) ? origin.Y.RawValue + (maxT2.RawValue * dir.Y.RawValue + 32768 >> 16) : candidatePlane.Y.RawValue;
                    coord.Z.RawValue = (whichPlane != 2) ? origin.Z.RawValue + (maxT2.RawValue * dir.Z.RawValue + 32768 >> 16) : candidatePlane.Z.RawValue;
                    if (coord.X.RawValue >= minB.X.RawValue && coord.X.RawValue <= maxB.X.RawValue && coord.Y.RawValue >= minB.Y.RawValue && coord.Y.RawValue <= maxB.Y.RawValue && coord.Z.RawValue >= minB.Z.RawValue && coord.Z.RawValue <= maxB.Z.RawValue)
                    {
                        FPVector3 temp = new FPVector3();

                        temp.X.RawValue = origin.X.RawValue - coord.X.RawValue;
                        temp.Y.RawValue = origin.Y.RawValue - coord.Y.RawValue;
                        temp.Z.RawValue = origin.Z.RawValue - coord.Z.RawValue;

                        FP distRaw;
                        distRaw.RawValue = (temp.X.RawValue * temp.X.RawValue + 32768 >> 16) + (temp.Y.RawValue * temp.Y.RawValue + 32768 >> 16) + (temp.Z.RawValue *  temp.Z.RawValue + 32768 >> 16);

                        // Compares the squared hit distance with the squared segment length, both
                        // in raw units, so hits past end are rejected.
                        if (distRaw.RawValue <= (maxDistanceRaw * maxDistanceRaw + 32768 >> 16))
                        {
                            switch (whichPlane)
                            {
                                // The normal faces the side the ray came from: an origin above the
                                // hit on the chosen axis gives the positive axis.
                                case 0: normal = (origin.X.RawValue > coord.X.RawValue) ? FPVector3.Right : FPVector3.Left; break;
                                case 1: normal = (origin.Y.RawValue > coord.Y.RawValue) ? FPVector3.Up : FPVector3.Down; break;
                                case 2: normal = (origin.Z.RawValue > coord.Z.RawValue) ? FPVector3.Forward : FPVector3.Back; break;
                                default: throw new ArgumentOutOfRangeException();
                            }
                            // The normalized distance is maxT divided by the segment length; with
                            // a unit direction, maxT is a distance. Example: a face 3 along a
                            // 10-long segment gives 0.3.
                            normalizedDist.RawValue = (maxT2.RawValue << 16) / maxDistanceRaw;
                            return true;
                        }
                        else
                        {
                            coord = new FPVector3();
                            normal = new FPVector3();
                            normalizedDist = new FP();
                            return false;
                        }
                    }
                    else
                    {
                        coord = new FPVector3();
                        normal = new FPVector3();
                        normalizedDist = new FP();
                        return false;
                    }
                }
            }
        }

        public static class SphereBox
        {
            /// <summary>
            /// Moves the sphere's centre into the box frame and clamps it to the box to find the
            /// nearest box point. It then compares that point's distance with the radius; touching
            /// counts. A centre inside the box is handled separately through the nearest face, so
            /// the sphere is always pushed out through a face.
            /// </summary>
            public static unsafe Boolean Check(
                FP sphereRadius, FPVector3 aPos, FPVector3 boxExtents, NarrowData3D* boxNarrow,
                Boolean detailed, CollisionResultInfo3D* result)
            {
                var ra = sphereRadius.RawValue;
                var extents = boxExtents;

                var right   = boxNarrow->RotatedRight;
                var rotUp   = boxNarrow->RotatedUp;
                var forward = boxNarrow->RotatedForward;

                var boxPos = boxNarrow->Position;

                // Get center of sphere in local space of box
                FPVector3 dif = new FPVector3();
                dif.X.RawValue     = aPos.X.RawValue - boxPos.X.RawValue;
                dif.Y.RawValue     = aPos.Y.RawValue - boxPos.Y.RawValue;
                dif.Z.RawValue     = aPos.Z.RawValue - boxPos.Z.RawValue;
                var centerLocalBox = new FPVector3();
                // Dotting the offset with the box's rotated axes gives the sphere's centre in box
                // coordinates.
                centerLocalBox.X   = FPVector3.Dot(right,   dif);
                centerLocalBox.Y   = FPVector3.Dot(rotUp,   dif);
                centerLocalBox.Z   = FPVector3.Dot(forward, dif);

                // Determine closest point to center of sphere
                // Point considered to be inside.
                var   inside                      = true;
                var   closestPointBox             = centerLocalBox;
                var   diff                        = new FPVector3();

                Int64 distanceClosestPointBoxRaw  = 0;

                // Each axis clamps the coordinate to ±extent and adds the squared gap. diff keeps
                // box-minus-centre gaps and stays zero on axes already inside. Example: extents
                // (1,1,1) and local centre (3, 0.5, 0) clamp X to 1, giving diff.X = -2, a squared
                // sum of 4 and a distance of 2.
                if (centerLocalBox.X.RawValue < -extents.X.RawValue)
                {
                    closestPointBox.X.RawValue = -extents.X.RawValue;

                    diff.X.RawValue = closestPointBox.X.RawValue - centerLocalBox.X.RawValue;
                    distanceClosestPointBoxRaw += (diff.X.RawValue*diff.X.RawValue + 32768 >> 16);

                    inside = false;
                }
                else if (centerLocalBox.X.RawValue > extents.X.RawValue)
                {
                    closestPointBox.X.RawValue = extents.X.RawValue;

                    diff.X.RawValue = closestPointBox.X.RawValue - centerLocalBox.X.RawValue;
                    distanceClosestPointBoxRaw += (diff.X.RawValue*diff.X.RawValue + 32768 >> 16);

                    inside = false;
                }

                if (centerLocalBox.Y.RawValue < -extents.Y.RawValue)
                {
                    closestPointBox.Y.RawValue = -extents.Y.RawValue;

                    diff.Y.RawValue     = closestPointBox.Y.RawValue - centerLocalBox.Y.RawValue;
                    distanceClosestPointBoxRaw += (diff.Y.RawValue*diff.Y.RawValue + 32768 >> 16);

                    inside              = false;
                }
                else if (centerLocalBox.Y.RawValue > extents.Y.RawValue)
                {
                    closestPointBox.Y.RawValue = extents.Y.RawValue;

                    diff.Y.RawValue     = closestPointBox.Y.RawValue - centerLocalBox.Y.RawValue;
                    distanceClosestPointBoxRaw += (diff.Y.RawValue*diff.Y.RawValue + 32768 >> 16);

                    inside              = false;
                }

                if (centerLocalBox.Z.RawValue < -extents.Z.RawValue)
                {
                    closestPointBox.Z.RawValue = -extents.Z.RawValue;

                    diff.Z.RawValue     = closestPointBox.Z.RawValue - centerLocalBox.Z.RawValue;
                    distanceClosestPointBoxRaw += (diff.Z.RawValue*diff.Z.RawValue + 32768 >> 16);

                    inside              = false;
                }
                else if (centerLocalBox.Z.RawValue > extents.Z.RawValue)
                {
                    closestPointBox.Z.RawValue = extents.Z.RawValue;

                    diff.Z.RawValue     = closestPointBox.Z.RawValue - centerLocalBox.Z.RawValue;
                    distanceClosestPointBoxRaw += (diff.Z.RawValue*diff.Z.RawValue + 32768 >> 16);

                    inside              = false;
                }
                // Check if local center inside box
                if (inside)
                {
                    // Centre inside the box: penetration is the distance to the nearest face plus
                    // the radius, enough to push the whole sphere out through that face.
                    if (detailed)
                    {
                        // Get closest face
                        var   xDifToExtent = new FPVector3();
                        // Gaps to the positive faces, extent - c. The block below holds gaps to
                        // the negative faces, c + extent. The smallest of the six picks the face.
                        xDifToExtent.X.RawValue = extents.X.RawValue - closestPointBox.X.RawValue;
                        xDifToExtent.Y.RawValue = extents.Y.RawValue - closestPointBox.Y.RawValue;
                        xDifToExtent.Z.RawValue = extents.Z.RawValue - closestPointBox.Z.RawValue;

                        var        xDifPlusExtent  = new FPVector3();
                        xDifPlusExtent.X.RawValue = closestPointBox.X.RawValue + extents.X.RawValue;
                        xDifPlusExtent.Y.RawValue = closestPointBox.Y.RawValue + extents.Y.RawValue;
                        xDifPlusExtent.Z.RawValue = closestPointBox.Z.RawValue + extents.Z.RawValue;

                        // The search starts at +Y, then checks +X, +Z, -X, -Y and -Z in that
                        // order, replacing only on strictly smaller gaps. Example: extents (1,1,1)
                        // and centre (0.8, 0, 0) give +X gap 0.2, so the face is +X with
                        // penetration 0.2 + radius.
                        Int64 shortestDist      = xDifToExtent.Y.RawValue;
                        var   axis              = &rotUp;
                        var   hitOnPositiveAxis = true;

                        if (xDifToExtent.X.RawValue < shortestDist)
                        {
                            shortestDist = xDifToExtent.X.RawValue;
                            axis         = &right;
                        }

                        if (xDifToExtent.Z.RawValue < shortestDist)
                        {
                            shortestDist = xDifToExtent.Z.RawValue;
                            axis         = &forward;
                        }

                        if (xDifPlusExtent.X.RawValue < shortestDist)
                        {
                            shortestDist     = xDifPlusExtent.X.RawValue;
                            axis             = &right;
                            hitOnPositiveAxis = false;
                        }

                        if (xDifPlusExtent.Y.RawValue < shortestDist)
                        {
                            shortestDist     = xDifPlusExtent.Y.RawValue;
                            axis             = &rotUp;
                            hitOnPositiveAxis = false;
                        }

                        if (xDifPlusExtent.Z.RawValue < shortestDist)
                        {
                            shortestDist     = xDifPlusExtent.Z.RawValue;
                            axis             = &forward;
                            hitOnPositiveAxis = false;
                        }

                        // For a positive face the normal is the negated axis, and for a negative
                        // face the axis as stored. It thus points from the sphere into the box,
                        // the A-to-B direction SphereSphere also uses.
                        var norm = *axis;
                        if (hitOnPositiveAxis)
                        {
                           norm.X.RawValue = -norm.X.RawValue;
                           norm.Y.RawValue = -norm.Y.RawValue;
                           norm.Z.RawValue = -norm.Z.RawValue;
                        }

                        result->Normal.X.RawValue = norm.X.RawValue;
                        result->Normal.Y.RawValue = norm.Y.RawValue;
                        result->Normal.Z.RawValue = norm.Z.RawValue;
                        result->Penetration.RawValue    = shortestDist + ra;

                        var pos = new FPVector3();
                        // The contact is the sphere's centre nudged along the normal by the raw
                        // normal shifted right 8 bits, 1/256 of it.
                        pos.X.RawValue = (aPos.X.RawValue + (norm.X.RawValue >> 8));
                        pos.Y.RawValue = (aPos.Y.RawValue + (norm.Y.RawValue >> 8));
                        pos.Z.RawValue = (aPos.Z.RawValue + (norm.Z.RawValue >> 8));

                        CollisionResultInfo3D.AddContactPoint(result, pos);
                    }

                    return true;
                }

                if (distanceClosestPointBoxRaw < 0)
                {
                       Assert.Fail(
                           $"SqrDistance has to be positive. Raw: {distanceClosestPointBoxRaw}, " +
                           $"Sphere Radius: {ra}, Sphere Narrow Pos: {ra}, " +
                           $"Sphere Center Local: {centerLocalBox}, " +
                           $"Box Extents: {extents}, Box Narrow Pos: {ra}, " +
                           $"Box Transform Rotation: {ra}, " +
                           $"Box Rotated Up: {rotUp}, " +
                           $"Box Rotated Right: {right}, " +
                           $"Box Rotated Forward: {forward}.");
                }

                // From here the variable holds the distance to the nearest box point, not its
                // square.
                distanceClosestPointBoxRaw = FPMath.SqrtRaw(distanceClosestPointBoxRaw);

                if (distanceClosestPointBoxRaw <= ra)
                {
                    if (detailed)
                    {
                        // Get closest point in world space
                        var tmp1 = new FPVector3();

                        // The clamped local point is turned back to world by weighting the box
                        // axes and adding the box position. That gives the contact on the box
                        // surface.
                        tmp1.X.RawValue = (right.X.RawValue*closestPointBox.X.RawValue + 32768 >> 16) + (rotUp.X.RawValue*closestPointBox.Y.RawValue + 32768 >> 16) + (forward.X.RawValue*closestPointBox.Z.RawValue + 32768 >> 16);
                        tmp1.Y.RawValue = (right.Y.RawValue*closestPointBox.X.RawValue + 32768 >> 16) + (rotUp.Y.RawValue*closestPointBox.Y.RawValue + 32768 >> 16) + (forward.Y.RawValue*closestPointBox.Z.RawValue + 32768 >> 16);
                        tmp1.Z.RawValue = (right.Z.RawValue*closestPointBox.X.RawValue + 32768 >> 16) + (rotUp.Z.RawValue*closestPointBox.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue*closestPointBox.Z.RawValue + 32768 >> 16);

                        var pointBox = new FPVector3();

                        pointBox.X.RawValue = boxPos.X.RawValue + tmp1.X.RawValue;
                        pointBox.Y.RawValue = boxPos.Y.RawValue + tmp1.Y.RawValue;
                        pointBox.Z.RawValue = boxPos.Z.RawValue + tmp1.Z.RawValue;

                        CollisionResultInfo3D.AddContactPoint(result, pointBox);
                        result->Penetration.RawValue = ra - distanceClosestPointBoxRaw;

                        // diff runs from the sphere's centre to the box surface in local axes.
                        // Normalised and turned to world space, it is the normal from the sphere
                        // (A) toward the box (B).
                        diff = diff.Normalized;

                        var norm = new FPVector3();

                        norm.X.RawValue = (right.X.RawValue*diff.X.RawValue + 32768 >> 16) + (rotUp.X.RawValue*diff.Y.RawValue + 32768 >> 16) + (forward.X.RawValue*diff.Z.RawValue + 32768 >> 16);
                        norm.Y.RawValue = (right.Y.RawValue*diff.X.RawValue + 32768 >> 16) + (rotUp.Y.RawValue*diff.Y.RawValue + 32768 >> 16) + (forward.Y.RawValue*diff.Z.RawValue + 32768 >> 16);
                        norm.Z.RawValue = (right.Z.RawValue*diff.X.RawValue + 32768 >> 16) + (rotUp.Z.RawValue*diff.Y.RawValue + 32768 >> 16) + (forward.Z.RawValue*diff.Z.RawValue + 32768 >> 16);

                        result->Normal  = norm;

                        Assert.Check(result->ContactPointsCount > 0);
                        Assert.Check(result->Penetration.RawValue >= 0);
                    }

                    return true;
                }

                return false;
            }
        }

        public static class SphereSphere
        {
            /// <summary>
            /// Compares the squared distance between centres with the squared radius sum in raw
            /// form. Only a detailed hit pays for the square root.
            /// </summary>
            public static unsafe Boolean Check(FP radiusA, FPVector3 aPos, FP radiusB, FPVector3 bPos, Boolean detailed, CollisionResultInfo3D* result)
            {

                var dif     = new FPVector3();
                dif.X.RawValue = bPos.X.RawValue - aPos.X.RawValue;
                dif.Y.RawValue = bPos.Y.RawValue - aPos.Y.RawValue;
                dif.Z.RawValue = bPos.Z.RawValue - aPos.Z.RawValue;

                Int64 distanceRaw = (dif.X.RawValue * dif.X.RawValue + 32768 >> 16) + (dif.Y.RawValue * dif.Y.RawValue + 32768 >> 16) + (dif.Z.RawValue * dif.Z.RawValue + 32768 >> 16);

                Int64 ra = radiusA.RawValue;
                Int64 rb = radiusB.RawValue;
                Int64 radiusRaw = ra + rb;

                // A strict comparison, so spheres that exactly touch are not reported. Example:
                // radii 1 and 1 with centres 2 apart give 4 < 4, which is false.
                if (distanceRaw < radiusRaw * radiusRaw + 32768 >> 16)
                {
                    if (!detailed)
                        return true;

                    // The actual centre distance, taken from the squared value already in raw
                    // form.
                    var distance = FPMath.SqrtRaw(distanceRaw);

                    // Coincident centres leave the direction undefined. Right is used, penetration
                    // is set to A's radius, and the contact is A's centre.
                    if (distance <= FP.Epsilon.RawValue)
                    {
                        result->Penetration.RawValue = ra;
                        result->Normal      = FPVector3.Right;
                        CollisionResultInfo3D.AddContactPoint(result, aPos);
                    }
                    else
                    {
                        result->Penetration.RawValue = radiusRaw - distance;
                        // Normal = dif / distance, with the numerator shifted 16 to stay in 16.16;
                        // it points from A toward B. Example: dif (3,0,4) and distance 5 give
                        // (0.6, 0, 0.8).
                        result->Normal.X.RawValue = (dif.X.RawValue << 16) / distance;
                        result->Normal.Y.RawValue = (dif.Y.RawValue << 16) / distance;
                        result->Normal.Z.RawValue = (dif.Z.RawValue << 16) / distance;
                        var pos = new FPVector3();
                        // The contact lies on A's surface, radius ra along the normal from A's
                        // centre.
                        pos.X.RawValue = (result->Normal.X.RawValue * ra + 32768 >> 16) + aPos.X.RawValue;
                        pos.Y.RawValue = (result->Normal.Y.RawValue * ra + 32768 >> 16) + aPos.Y.RawValue;
                        pos.Z.RawValue = (result->Normal.Z.RawValue * ra + 32768 >> 16) + aPos.Z.RawValue;

                        CollisionResultInfo3D.AddContactPoint(result, pos);
                    }

                    Assert.Check(result->ContactPointsCount > 0);
                    Assert.Check(result->Penetration.RawValue >= 0);

                    return true;
                }

                return false;
            }
        }

        public static class SphereTriangle
        {
            /// <summary>
            /// Sphere against one triangle: GetNearestPoint decides overlap, and the detailed path
            /// turns its two points into penetration, contact and the triangle's inverse normal.
            /// </summary>
            public static unsafe Boolean Check(FP sphereRadius, FPVector3 center, TriangleCCW* tri, Boolean detailed, Boolean smoothSphereMeshCollision, CollisionResultInfo3D* result)
            {
                Assert.Check(tri != null);

                var radiusRaw = sphereRadius.RawValue;

                FPVector3 nearestPoint;
                FPVector3 planePoint;
                FPVector3 sub = default(FPVector3);

                // Returns early when the centre is farther than the radius from the plane, or from
                // the nearest edge point when its projection falls outside the triangle.
                if (!GetNearestPoint(tri, ref center, radiusRaw, out nearestPoint, out planePoint))
                    return false;

                if (detailed)
                {
                    sub.X.RawValue = nearestPoint.X.RawValue - center.X.RawValue;
                    sub.Y.RawValue = nearestPoint.Y.RawValue - center.Y.RawValue;
                    sub.Z.RawValue = nearestPoint.Z.RawValue - center.Z.RawValue;

                    // Penetration is the radius minus the distance to the nearest triangle point.
                    // A negative value is reported as no collision.
                    result->Penetration.RawValue = radiusRaw - sub.Magnitude.RawValue;

                    if (result->Penetration.RawValue < 0)
                        return false;

                    // Smooth mode reports the centre's projection on the plane as the contact;
                    // otherwise the clamped nearest point on the triangle is used.
                    if (smoothSphereMeshCollision)
                        CollisionResultInfo3D.AddContactPoint(result, planePoint);
                    else
                        CollisionResultInfo3D.AddContactPoint(result, nearestPoint);

                    result->Normal = (*tri).InverseNormal;

                    Assert.Check(result->ContactPointsCount > 0);
                    Assert.Check(result->Penetration.RawValue >= 0);
                }

                return true;
            }

            /// <returns>False if the triangle is further away than the sphere radius.</returns>
            internal static unsafe Boolean GetNearestPoint(TriangleCCW* tri, ref FPVector3 center, Int64 radiusRaw, out FPVector3 nearestPoint, out FPVector3 pointOnPlane)
            {
                // Projects the centre onto the triangle's plane, then lets CheckForVertex try
                // edges AB, BC and CA in order. The first edge the projection lies outside returns
                // its clamped point and whether that point is within radius. If no edge claims it,
                // the projection lies inside and is itself the nearest point.
                var centerToCenterPoint = new FPVector3();

                centerToCenterPoint.X.RawValue = center.X.RawValue - tri->RawCenter.RawIntX;
                centerToCenterPoint.Y.RawValue = center.Y.RawValue - tri->RawCenter.RawIntY;
                centerToCenterPoint.Z.RawValue = center.Z.RawValue - tri->RawCenter.RawIntZ;

                // Signed plane distance of the centre from the triangle centre along RawNormal.
                // Its absolute value, taken with the mask trick, is compared with the radius.
                var dist = (tri->RawNormal.RawIntX * centerToCenterPoint.X.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntY * centerToCenterPoint.Y.RawValue + 32768 >> 16) + (tri->RawNormal.RawIntZ * centerToCenterPoint.Z.RawValue + 32768 >> 16);
                var mask = dist >> 63;
                var n = dist + mask ^ mask;

                if (n > radiusRaw)
                {
                    nearestPoint = default(FPVector3);
                    pointOnPlane = default(FPVector3);
                    return false;
                }

                // Drops the centre onto the plane by subtracting the signed distance times the
                // normal.
                pointOnPlane.X.RawValue  = center.X.RawValue - (dist * tri->RawNormal.RawIntX + 32768 >> 16);
                pointOnPlane.Y.RawValue  = center.Y.RawValue - (dist * tri->RawNormal.RawIntY + 32768 >> 16);
                pointOnPlane.Z.RawValue  = center.Z.RawValue - (dist * tri->RawNormal.RawIntZ + 32768 >> 16);

                // The squared radius in raw form, which CheckForVertex compares with squared
                // distances.
                Int64 rRaw = (radiusRaw * radiusRaw + 32768 >> 16);

                var edgeResult = CheckForVertex(tri, ref pointOnPlane, ref tri->RawA, ref tri->RawB, ref tri->RawDirectionAB, tri->RawLengthEdgeAB, ref center, rRaw, out nearestPoint);
                // null means the projection is not outside this edge, so the next edge is tried. A
                // true or false result ends the search.
                if (edgeResult != null)
                    return (Boolean) edgeResult;

                edgeResult = CheckForVertex(tri, ref pointOnPlane, ref tri->RawB, ref tri->RawC, ref tri->RawDirectionBC, tri->RawLengthEdgeBC, ref center, rRaw, out nearestPoint);
                if (edgeResult != null)
                    return (Boolean) edgeResult;

                edgeResult = CheckForVertex(tri, ref pointOnPlane, ref tri->RawC, ref tri->RawA, ref tri->RawDirectionCA, tri->RawLengthEdgeCA, ref center, rRaw, out nearestPoint);
                if (edgeResult != null)
                    return (Boolean) edgeResult;

                nearestPoint = pointOnPlane;
                return true;
            }

            /// <summary>
            /// The cross product of the edge direction with (projection - B), dotted with the
            /// triangle normal, is positive when the projection lies outside this edge. In that
            /// case the projection is clamped onto the edge. The clamped point is within radius if
            /// its squared distance to the original centre p, not the projection, is at most
            /// radiusSqr.
            /// </summary>
            private static unsafe Boolean? CheckForVertex(TriangleCCW* tri, ref FPVector3 projected, ref FPVector3RawInt rawA, ref FPVector3RawInt rawB, ref FPVector3RawInt rawDir, Int64 rawLength,ref FPVector3 p, Int64 radiusSqr, out FPVector3 nearestPoint)
            {
                var a = projected.X.RawValue - rawB.RawIntX;
                var b = projected.Y.RawValue - rawB.RawIntY;
                var c = projected.Z.RawValue - rawB.RawIntZ;

                var cx = (rawDir.RawIntY * c + 32768 >> 16) - (rawDir.RawIntZ * b + 32768 >> 16);
                var cy = (rawDir.RawIntZ * a + 32768 >> 16) - (rawDir.RawIntX * c + 32768 >> 16);
                var cz = (rawDir.RawIntX * b + 32768 >> 16) - (rawDir.RawIntY * a + 32768 >> 16);

                var dot = (cx * (*tri).RawNormal.RawIntX + 32768 >> 16) + (cy * (*tri).RawNormal.RawIntY + 32768 >> 16) + (cz * (*tri).RawNormal.RawIntZ + 32768 >> 16);
                if (dot > 0)
                {
                    a = projected.X.RawValue - rawA.RawIntX;
                    b = projected.Y.RawValue - rawA.RawIntY;
                    c = projected.Z.RawValue - rawA.RawIntZ;

                    // Distance of the projection's foot from A along the edge, treating rawDir as
                    // unit length since it is compared with rawLength. Zero or less clamps to A,
                    // the edge length or more clamps to B, and anything between lands on the edge.
                    var d = (rawDir.RawIntX * a + 32768 >> 16) + (rawDir.RawIntY * b + 32768 >> 16) + (rawDir.RawIntZ * c + 32768 >> 16);
                    if (d <= 0)
                        nearestPoint = (FPVector3)rawA;

                    else if (d >= rawLength)
                        nearestPoint = (FPVector3)rawB;

                    else
                    {
                        nearestPoint.X.RawValue = rawA.RawIntX + (d*rawDir.RawIntX + 32768 >> 16);
                        nearestPoint.Y.RawValue = rawA.RawIntY + (d*rawDir.RawIntY + 32768 >> 16);
                        nearestPoint.Z.RawValue = rawA.RawIntZ + (d*rawDir.RawIntZ + 32768 >> 16);
                    }

                    a = nearestPoint.X.RawValue - p.X.RawValue;
                    b = nearestPoint.Y.RawValue - p.Y.RawValue;
                    c = nearestPoint.Z.RawValue - p.Z.RawValue;

                    var dist = (a * a + 32768 >> 16) + (b * b + 32768 >> 16) + (c * c + 32768 >> 16);
                    return (dist <= radiusSqr);
                }
                else
                {
                    nearestPoint = default(FPVector3);
                    return null;
                }
            }
        }
    }
}
