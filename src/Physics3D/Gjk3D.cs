/*
 * Supplies fixed-point building blocks for a simplex search over the Minkowski difference of two
 * Entry3D shapes, and the state used to measure separation over time. GetSimplexVertex turns a
 * search direction into one difference vertex, using triangle data in place of any mesh entry.
 * IsOriginOutsidePlane tests a simplex triangle against the origin and yields a weight for the
 * opposite vertex. SeparationFunction3D keeps an axis and two anchor points: GetMinimumSeparation
 * records support offsets with motion removed, and GetSeparation re-applies each body's linear and
 * angular motion for a given time. The explicit-layout structs fix the byte layout of simplex
 * vertices, simplex data and the packed pointers into it.
 */
using Photon.Deterministic;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum.Physics3D
{
    internal static partial class Gjk3D
    {
        private const long AffineDependenceThreshold = 8L;
        #region Contacts

        /// <summary>
        /// Computes the support vertex of the Minkowski difference of two entries along a direction.
        /// </summary>
        public static unsafe void GetSimplexVertex(
            Entry3D* entryA, Entry3D* entryB, TriangleCCW* tri, FPVector3 worldDir, SimplexVertex3D* vertex, int bitShift = 0, FP? deltaTime = null, int dtShift = 0)
        {
            // Support on A is taken along worldDir and support on B along the negated direction,
            // so Point = SupportA - SupportB is the Minkowski-difference support along worldDir.
            // deltaTime and dtShift reach only Entry3D.GetSupportOffset; the triangle branch
            // ignores them.
            FPVector3 comOffsetA, comOffsetB;
            var shapeA = entryA->Shape;
            var shapeB = entryB->Shape;

            // For a mesh entry the shared triangle stands in for the whole shape, so tri must be
            // valid whenever either entry is a mesh.
            if (shapeA->_type == Shape3DType.Mesh)
            {
                // Mesh centers are the com
                vertex->SupportA = tri->Center;

                // Has to be from center of the convex for support func
                tri->GetSupportOffset(worldDir, out comOffsetA);
            }
            else
            {
                // convex/sphere centers are the com
                vertex->SupportA = entryA->Narrow.Position;

                // Has to be from center of the convex for support func
                Entry3D.GetSupportOffset(entryA, worldDir, out comOffsetA, deltaTime, dtShift);
            }

            // worldDir is a by-value copy, so flipping it here only affects the B-side query
            // below.
            worldDir.X = -worldDir.X;
            worldDir.Y = -worldDir.Y;
            worldDir.Z = -worldDir.Z;

            if (shapeB->_type == Shape3DType.Mesh)
            {
                // Mesh centers are the com
                vertex->SupportB = tri->Center;

                // Has to be from center of the convex for support func
                tri->GetSupportOffset(worldDir, out comOffsetB);
            }
            else
            {
                // convex/sphere centers are the com
                vertex->SupportB = entryB->Narrow.Position;

                // Has to be from center of the convex for support func
                Entry3D.GetSupportOffset(entryB, worldDir, out comOffsetB, deltaTime, dtShift);
            }

            // Support world points from com
            vertex->SupportA.X += comOffsetA.X;
            vertex->SupportA.Y += comOffsetA.Y;
            vertex->SupportA.Z += comOffsetA.Z;
            vertex->SupportB.X += comOffsetB.X;
            vertex->SupportB.Y += comOffsetB.Y;
            vertex->SupportB.Z += comOffsetB.Z;

            // bitShift scales the difference by 2^bitShift in raw units, e.g. bitShift 2 turns a
            // raw difference of 100 into 400; SupportA and SupportB stay unscaled.
            vertex->Point.X.RawValue = (vertex->SupportA.X - vertex->SupportB.X).RawValue << bitShift;
            vertex->Point.Y.RawValue = (vertex->SupportA.Y - vertex->SupportB.Y).RawValue << bitShift;
            vertex->Point.Z.RawValue = (vertex->SupportA.Z - vertex->SupportB.Z).RawValue << bitShift;
        }

        /// <summary>
        /// Determines if the origin is outside the plane of a triangle.
        /// </summary>
        private static bool IsOriginOutsidePlane(
            ref FPVector3 vA, ref FPVector3 vB, ref FPVector3 vC, ref FPVector3 oppositeV,
            ref bool isDegenerate, out FP oppositeBarycentricCoord)
        {
            // Normal n is (vB - vA) x (vC - vA); the locals reuse the names ab and ac, with ab
            // holding vC - vA and ac holding vB - vA.
            FPVector3 ab, ac, ao, n = default;

            ab.X = vC.X - vA.X;
            ab.Y = vC.Y - vA.Y;
            ab.Z = vC.Z - vA.Z;

            ac.X = vB.X - vA.X;
            ac.Y = vB.Y - vA.Y;
            ac.Z = vB.Z - vA.Z;

            // Each product of raw values has 32 fractional bits; adding FP._0_50.RawValue before
            // shifting right by 16 rounds it to the nearest 16-bit fixed-point value instead of
            // truncating.
            n.X.RawValue = (((ac.Y.RawValue * ab.Z.RawValue) + FP._0_50.RawValue) >> 16) - 
                           (((ac.Z.RawValue * ab.Y.RawValue) + FP._0_50.RawValue) >> 16);
            n.Y.RawValue = (((ac.Z.RawValue * ab.X.RawValue) + FP._0_50.RawValue) >> 16) - 
                           (((ac.X.RawValue * ab.Z.RawValue) + FP._0_50.RawValue) >> 16);
            n.Z.RawValue = (((ac.X.RawValue * ab.Y.RawValue) + FP._0_50.RawValue) >> 16) - 
                           (((ac.Y.RawValue * ab.X.RawValue) + FP._0_50.RawValue) >> 16);

            ao.X = oppositeV.X - vA.X;
            ao.Y = oppositeV.Y - vA.Y;
            ao.Z = oppositeV.Z - vA.Z;

            // ab.X is reused to hold (oppositeV - vA)·n, the signed height of the opposite vertex
            // above the triangle's plane.
            ab.X.RawValue = (((ao.X.RawValue * n.X.RawValue) + FP._0_50.RawValue) >> 16) + (((ao.Y.RawValue * n.Y.RawValue) + FP._0_50.RawValue) >> 16) + (((ao.Z.RawValue * n.Z.RawValue) + FP._0_50.RawValue) >> 16);
            // A zero height means the four points are coplanar at this precision, so the caller is
            // told the simplex is degenerate and that the origin does not count as outside.
            if (ab.X.RawValue == 0)
            {
                oppositeBarycentricCoord = default;
                isDegenerate = true;
                return false;
            }

            // ab.Y is vA·n; the origin's own signed height is -(vA·n).
            ab.Y.RawValue = (((vA.X.RawValue * n.X.RawValue) + FP._0_50.RawValue) >> 16) + (((vA.Y.RawValue * n.Y.RawValue) + FP._0_50.RawValue) >> 16) + (((vA.Z.RawValue * n.Z.RawValue) + FP._0_50.RawValue) >> 16);
            // A positive product of the opposite vertex's height and vA·n means the origin and the
            // opposite vertex lie on different sides of the plane, which is the "outside" case.
            if ((((ab.X.RawValue * ab.Y.RawValue) + FP._0_50.RawValue) >> 16) > 0L)
            {
                oppositeBarycentricCoord = default;
                return true;
            }

            // Weight = -(vA·n) / height, the origin's height as a fraction of the opposite
            // vertex's height. Example: vA·n = -1 and height 4 give 0.25, i.e. the origin sits a
            // quarter of the way from the plane toward oppositeV.
            oppositeBarycentricCoord.RawValue = (ab.Y.RawValue << 16) / -ab.X.RawValue;
            return false;
        }

        /// <summary>
        /// Holds one separation axis and two anchor points. Each point is a centre point plus an
        /// offset, so positions at other times are rebuilt by translating the centre and rotating
        /// the offset.
        /// </summary>
        private struct SeparationFunction3D
        {
            private enum ClosestFeatures
            {
                PointPoint,
                PointEdge,
                PointFace
            }

            [Flags]
            private enum EntriesDynamicState : byte
            {
                PointEntryHasLinearMotion = 1 << 0,
                PointEntryHasAngularMotion = 1 << 1,
                FaceEntryHasLinearMotion = 1 << 2,
                FaceEntryHasAngularMotion = 1 << 3
            }

            /// <summary>
            /// Chooses how GetMinimumSeparation finds the points: PointPoint searches the Minkowski
            /// difference along the axis, while PointEdge and PointFace keep the face point and
            /// re-query only the point entry.
            /// </summary>
            private ClosestFeatures _closestFeatures;
            /// <summary>
            /// Bit flags; each motion term below is applied only when its flag is set, so a body
            /// without a flag is treated as static.
            /// </summary>
            private EntriesDynamicState _dynamicState;

            /// <summary>
            /// For PointEdge and PointFace the axis is rotated with the face entry's angular
            /// motion; for PointPoint it stays fixed in world space.
            /// </summary>
            private FPVector3 _separationAxis;
            private CollisionManifoldInfo3D _mInfo;

            // This convex
            private unsafe Entry3D* _entry;
            // Other covnex or triangle
            private unsafe Entry3D* _faceEntry;

            // Separation between this convex and the other
            private FPVector3 _comPoint;
            /// <summary>
            /// Stored with the point entry's motion removed, so GetSeparation can add that motion
            /// back for any time.
            /// </summary>
            private FPVector3 _comOffsetPoint;

            // Separation between the face and the point (if mesh, face must be the triangle)
            private FPVector3 _faceComPoint;
            /// <summary>
            /// Same convention as _comOffsetPoint, but for the face entry.
            /// </summary>
            private FPVector3 _faceComOffsetPoint;

            /// <summary>
            /// Aginst point separation finding method given a separation axis in time.
            /// This method should only be used to determine the minimum seperation distance
            /// between convex-convex or point-face to find the shortest distance to Impact in TOI.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public unsafe FP GetMinimumSeparation(FP deltaTime, int dtBitshift)
            {
                // Velocity × deltaTime has 32 fractional bits; shifting by 16 restores FP scale
                // and the extra dtBitshift divides by 2^dtBitshift, e.g. dtBitshift 1 halves each
                // displacement.
                var dtDiscard = (16 + dtBitshift);

                FP minSeparation;
                var pA = _entry->Body3D;
                var pB = _faceEntry->Body3D;

                switch (_closestFeatures)
                {
                    case ClosestFeatures.PointPoint:
                        {
                            Assert.Check(_mInfo.EntryA->Index == _entry->Index && _mInfo.EntryB->Index == _faceEntry->Index);

                            // Negating the axis makes GetSimplexVertex pick the supports of A and
                            // B that lie against the axis direction.
                            var dir = _separationAxis;
                            dir.X = -dir.X;
                            dir.Y = -dir.Y;
                            dir.Z = -dir.Z;

                            SimplexVertex3D simplex;
                            GetSimplexVertex(
                                _entry, _faceEntry, _mInfo.Tri, dir,
                                &simplex, 0, deltaTime, dtBitshift);

                            // Offsets are taken from the stored centre points, not from each
                            // entry's current position.
                            _comOffsetPoint.X = simplex.SupportA.X - _comPoint.X;
                            _comOffsetPoint.Y = simplex.SupportA.Y - _comPoint.Y;
                            _comOffsetPoint.Z = simplex.SupportA.Z - _comPoint.Z;

                            _faceComOffsetPoint.X = simplex.SupportB.X - _faceComPoint.X;
                            _faceComOffsetPoint.Y = simplex.SupportB.Y - _faceComPoint.Y;
                            _faceComOffsetPoint.Z = simplex.SupportB.Z - _faceComPoint.Z;

                            // Subtracting v·dt here and applying the inverse rotation below undoes
                            // what GetSeparation applies: it builds centre + v·dt + R·offset, and
                            // with offset = R⁻¹(support - centre - v·dt) that gives back the
                            // support point exactly, apart from rounding, at the same deltaTime.
                            if ((_dynamicState & EntriesDynamicState.PointEntryHasLinearMotion) == EntriesDynamicState.PointEntryHasLinearMotion)
                            {
                                _comOffsetPoint.X.RawValue -= pA->Velocity.X.RawValue * deltaTime.RawValue >> dtDiscard;
                                _comOffsetPoint.Y.RawValue -= pA->Velocity.Y.RawValue * deltaTime.RawValue >> dtDiscard;
                                _comOffsetPoint.Z.RawValue -= pA->Velocity.Z.RawValue * deltaTime.RawValue >> dtDiscard;
                            }
                            if ((_dynamicState & EntriesDynamicState.PointEntryHasAngularMotion) == EntriesDynamicState.PointEntryHasAngularMotion)
                            {
                                FPVector3 dAngles = pA->AngularVelocity;
                                dAngles.X.RawValue = (dAngles.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Y.RawValue = (dAngles.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Z.RawValue = (dAngles.Z.RawValue * deltaTime.RawValue) >> dtDiscard;

                                // The angle deltas are passed as yaw = Y, pitch = X, roll = Z;
                                // GetSeparation uses the same order without Inverted, so the two
                                // rotations cancel.
                                FPQuaternion rot = FPQuaternion.CreateFromYawPitchRoll(dAngles.Y, dAngles.X, dAngles.Z).Inverted;

                                _comOffsetPoint = (rot * _comOffsetPoint);
                            }

                            if ((_dynamicState & EntriesDynamicState.FaceEntryHasLinearMotion) == EntriesDynamicState.FaceEntryHasLinearMotion)
                            {
                                _faceComOffsetPoint.X.RawValue -= pB->Velocity.X.RawValue * deltaTime.RawValue >> dtDiscard;
                                _faceComOffsetPoint.Y.RawValue -= pB->Velocity.Y.RawValue * deltaTime.RawValue >> dtDiscard;
                                _faceComOffsetPoint.Z.RawValue -= pB->Velocity.Z.RawValue * deltaTime.RawValue >> dtDiscard;
                            }
                            if ((_dynamicState & EntriesDynamicState.FaceEntryHasAngularMotion) == EntriesDynamicState.FaceEntryHasAngularMotion)
                            {
                                FPVector3 dAngles = pB->AngularVelocity;
                                dAngles.X.RawValue = (dAngles.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Y.RawValue = (dAngles.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Z.RawValue = (dAngles.Z.RawValue * deltaTime.RawValue) >> dtDiscard;

                                FPQuaternion rot = FPQuaternion.CreateFromYawPitchRoll(dAngles.Y, dAngles.X, dAngles.Z).Inverted;

                                _faceComOffsetPoint = (rot * _faceComOffsetPoint);
                            }

                            // Separation is the Minkowski-difference support point projected on
                            // the axis; the shift is 0, so Point is at normal scale.
                            minSeparation.RawValue = ((simplex.Point.X.RawValue * _separationAxis.X.RawValue + FP._0_50.RawValue) >> 16) +
                                                     ((simplex.Point.Y.RawValue * _separationAxis.Y.RawValue + FP._0_50.RawValue) >> 16) +
                                                     ((simplex.Point.Z.RawValue * _separationAxis.Z.RawValue + FP._0_50.RawValue) >> 16);
                        }
                        break;
                    case ClosestFeatures.PointEdge:
                    case ClosestFeatures.PointFace:
                        {
                            // Copies are used so the stored axis and face offset stay untouched;
                            // only _comOffsetPoint is rewritten in this branch.
                            var axis = _separationAxis;
                            var faceComPoint = _faceComOffsetPoint;

                            // Unlike the point entry, the face motion is applied forward (rotation
                            // not inverted, displacement added) to find where the face point sits
                            // at deltaTime.
                            if ((_dynamicState & EntriesDynamicState.FaceEntryHasAngularMotion) == EntriesDynamicState.FaceEntryHasAngularMotion)
                            {
                                FPVector3 dAngles = pB->AngularVelocity;
                                dAngles.X.RawValue = (dAngles.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Y.RawValue = (dAngles.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Z.RawValue = (dAngles.Z.RawValue * deltaTime.RawValue) >> dtDiscard;

                                FPQuaternion rot = FPQuaternion.CreateFromYawPitchRoll(dAngles.Y, dAngles.X, dAngles.Z);

                                axis = (rot * axis);
                                faceComPoint = (rot * _faceComOffsetPoint);
                            }
                            if ((_dynamicState & EntriesDynamicState.FaceEntryHasLinearMotion) == EntriesDynamicState.FaceEntryHasLinearMotion)
                            {
                                // The face displacement is added to the offset copy rather than
                                // the centre, which gives the same world point once the two are
                                // summed below.
                                faceComPoint.X.RawValue += (pB->Velocity.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                                faceComPoint.Y.RawValue += (pB->Velocity.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                                faceComPoint.Z.RawValue += (pB->Velocity.Z.RawValue * deltaTime.RawValue) >> dtDiscard;
                            }

                            // The point entry's support is searched against the moved face axis.
                            axis.X = -axis.X;
                            axis.Y = -axis.Y;
                            axis.Z = -axis.Z;

                            var closestFaceWorldPoint = _faceComPoint;
                            closestFaceWorldPoint.X += faceComPoint.X;
                            closestFaceWorldPoint.Y += faceComPoint.Y;
                            closestFaceWorldPoint.Z += faceComPoint.Z;

                            var shapeA = _entry->Shape;
                            FPVector3 pointEntryClosestPoint = default;
                            // For a mesh the triangle's raw centre is added to the support offset
                            // raw value by raw value, with no deltaTime applied.
                            if (shapeA->_type == Shape3DType.Mesh)
                            {
                                // Mesh centers are the com
                                _mInfo.Tri->GetSupportOffset(axis, out FPVector3 supportA);

                                pointEntryClosestPoint.X.RawValue = _mInfo.Tri->RawCenter.RawIntX + supportA.X.RawValue;
                                pointEntryClosestPoint.Y.RawValue = _mInfo.Tri->RawCenter.RawIntY + supportA.Y.RawValue;
                                pointEntryClosestPoint.Z.RawValue = _mInfo.Tri->RawCenter.RawIntZ + supportA.Z.RawValue;
                            }
                            else
                            {
                                // Narrow point entry is the com
                                pointEntryClosestPoint = _entry->Narrow.Position;

                                // Has to be from center of the convex for support func
                                Entry3D.GetSupportOffset(_entry, axis, out FPVector3 supportA, deltaTime, dtBitshift);
                                pointEntryClosestPoint.X += supportA.X;
                                pointEntryClosestPoint.Y += supportA.Y;
                                pointEntryClosestPoint.Z += supportA.Z;
                            }

                            // Motion is then removed as in the PointPoint case, so GetSeparation
                            // reproduces pointEntryClosestPoint at this deltaTime.
                            _comOffsetPoint = pointEntryClosestPoint;
                            _comOffsetPoint.X -= _comPoint.X;
                            _comOffsetPoint.Y -= _comPoint.Y;
                            _comOffsetPoint.Z -= _comPoint.Z;

                            if ((_dynamicState & EntriesDynamicState.PointEntryHasLinearMotion) == EntriesDynamicState.PointEntryHasLinearMotion)
                            {
                                _comOffsetPoint.X.RawValue -= (pA->Velocity.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                                _comOffsetPoint.Y.RawValue -= (pA->Velocity.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                                _comOffsetPoint.Z.RawValue -= (pA->Velocity.Z.RawValue * deltaTime.RawValue) >> dtDiscard;
                            }
                            if ((_dynamicState & EntriesDynamicState.PointEntryHasAngularMotion) == EntriesDynamicState.PointEntryHasAngularMotion)
                            {
                                FPVector3 dAngles = pA->AngularVelocity;
                                dAngles.X.RawValue = (dAngles.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Y.RawValue = (dAngles.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                                dAngles.Z.RawValue = (dAngles.Z.RawValue * deltaTime.RawValue) >> dtDiscard;

                                FPQuaternion rot = FPQuaternion.CreateFromYawPitchRoll(dAngles.Y, dAngles.X, dAngles.Z).Inverted;

                                _comOffsetPoint = (rot * _comOffsetPoint);
                            }

                            FPVector3 ab = default;

                            ab.X.RawValue = closestFaceWorldPoint.X.RawValue - pointEntryClosestPoint.X.RawValue;
                            ab.Y.RawValue = closestFaceWorldPoint.Y.RawValue - pointEntryClosestPoint.Y.RawValue;
                            ab.Z.RawValue = closestFaceWorldPoint.Z.RawValue - pointEntryClosestPoint.Z.RawValue;

                            // Distance from the point entry's support to the face point, measured
                            // along the negated moved axis.
                            minSeparation.RawValue = (((ab.X.RawValue * axis.X.RawValue + FP._0_50.RawValue) >> 16) +
                                                      ((ab.Y.RawValue * axis.Y.RawValue + FP._0_50.RawValue) >> 16) +
                                                      ((ab.Z.RawValue * axis.Z.RawValue + FP._0_50.RawValue) >> 16));
                            break;
                        }
                    default:
                        // Only the three listed feature kinds are handled; any other value aborts
                        // the query.
                        throw new ArgumentOutOfRangeException();
                }

                // Min separation, normal
                return minSeparation;
            }

            /// <summary>
            /// The normal points from entry A ("this") to entry B
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public unsafe FP GetSeparation(FP deltaTime, int dtBitshift)
            {
                // Rebuilds both anchor points at deltaTime and returns the distance between them
                // along the axis, negated the same way as in GetMinimumSeparation. All motion
                // terms use the same fixed-point scaling as GetMinimumSeparation.
                var dtDiscard = 16 + dtBitshift;

                var sep = _separationAxis;
                var localPoint = _comPoint;
                var localPointOffset = _comOffsetPoint;
                var pA = _entry->Body3D;
                var pB = _faceEntry->Body3D;

                #region Point offsets

                // The point's linear motion moves the centre; the offset is moved only by rotation
                // below.
                if ((_dynamicState & EntriesDynamicState.PointEntryHasLinearMotion) == EntriesDynamicState.PointEntryHasLinearMotion)
                {
                    localPoint.X.RawValue += (pA->Velocity.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                    localPoint.Y.RawValue += (pA->Velocity.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                    localPoint.Z.RawValue += (pA->Velocity.Z.RawValue * deltaTime.RawValue) >> dtDiscard;
                }
                if ((_dynamicState & EntriesDynamicState.PointEntryHasAngularMotion) == EntriesDynamicState.PointEntryHasAngularMotion)
                {
                    FPVector3 dAngles = pA->AngularVelocity;
                    dAngles.X.RawValue = (dAngles.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                    dAngles.Y.RawValue = (dAngles.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                    dAngles.Z.RawValue = (dAngles.Z.RawValue * deltaTime.RawValue) >> dtDiscard;

                    // Forward rotation, matching the inverse applied when the offset was stored.
                    FPQuaternion rot = FPQuaternion.CreateFromYawPitchRoll(dAngles.Y, dAngles.X, dAngles.Z);

                    localPointOffset = (rot * localPointOffset);
                }

                // Rotate/translate local point position to face space
                var globalPoint = localPoint;
                globalPoint.X += localPointOffset.X;
                globalPoint.Y += localPointOffset.Y;
                globalPoint.Z += localPointOffset.Z;

                #endregion

                #region Face offsets

                var faceComPoint = _faceComPoint;
                var faceComOffsetPoint = _faceComOffsetPoint;

                // Account for linear velocity in time
                if ((_dynamicState & EntriesDynamicState.FaceEntryHasLinearMotion) == EntriesDynamicState.FaceEntryHasLinearMotion)
                {
                    faceComPoint.X.RawValue += (pB->Velocity.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                    faceComPoint.Y.RawValue += (pB->Velocity.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                    faceComPoint.Z.RawValue += (pB->Velocity.Z.RawValue * deltaTime.RawValue) >> dtDiscard;
                }

                if ((_dynamicState & EntriesDynamicState.FaceEntryHasAngularMotion) == EntriesDynamicState.FaceEntryHasAngularMotion)
                {
                    // Account for angular velocity in time
                    FPVector3 dAngles = pB->AngularVelocity;
                    dAngles.X.RawValue = (dAngles.X.RawValue * deltaTime.RawValue) >> dtDiscard;
                    dAngles.Y.RawValue = (dAngles.Y.RawValue * deltaTime.RawValue) >> dtDiscard;
                    dAngles.Z.RawValue = (dAngles.Z.RawValue * deltaTime.RawValue) >> dtDiscard;

                    FPQuaternion rot = FPQuaternion.CreateFromYawPitchRoll(dAngles.Y, dAngles.X, dAngles.Z);
                    faceComOffsetPoint = (rot * faceComOffsetPoint);

                    // Only PointEdge and PointFace carry the axis with the face body; a PointPoint
                    // axis stays fixed in world space.
                    if (_closestFeatures != ClosestFeatures.PointPoint)
                    {
                        sep = (rot * sep);
                    }
                }

                // Rotate/translate local face com point to point space com
                var globalFacePoint = faceComPoint;
                globalFacePoint.X += faceComOffsetPoint.X;
                globalFacePoint.Y += faceComOffsetPoint.Y;
                globalFacePoint.Z += faceComOffsetPoint.Z;

                #endregion

                // Negated as in GetMinimumSeparation, so both methods share one sign convention
                // for a given state and time.
                sep.X = -sep.X;
                sep.Y = -sep.Y;
                sep.Z = -sep.Z;

                var ab = globalFacePoint;
                ab.X -= globalPoint.X;
                ab.Y -= globalPoint.Y;
                ab.Z -= globalPoint.Z;

                // Distance along axis from point
                FP separation;
                // Projection of face point minus point onto the negated axis, rounded per term
                // like the other fixed-point dot products.
                separation.RawValue = (((ab.X.RawValue * sep.X.RawValue + FP._0_50.RawValue) >> 16) +
                                       ((ab.Y.RawValue * sep.Y.RawValue + FP._0_50.RawValue) >> 16) +
                                       ((ab.Z.RawValue * sep.Z.RawValue + FP._0_50.RawValue) >> 16));
                return separation;
            }
        }

        #endregion

        #region TOI

        public enum TimeOfImpactResult
        {
            Collision,
            Ignore,
            Failed,
            Overlapping
        }

        #region Internal State

        /// <summary>
        /// Explicit offsets pin each FPVector3 to 24 bytes (three 8-byte FP values), giving 3 × 24
        /// = 72 = SIZE.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct SimplexVertex3D
        {
            public const int SIZE = 72;

            [FieldOffset(0)]
            public FPVector3 Point;
            [FieldOffset(24)]
            public FPVector3 SupportA;
            [FieldOffset(48)]
            public FPVector3 SupportB;
        }

        /// <summary>
        /// Four 8-byte lambdas fill bytes 0–31, then four 72-byte vertices start at 32, 104, 176
        /// and 248, ending at 320 = SIZE.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct SimplexData3D
        {
            public const int SIZE = 320;
            [FieldOffset(0)]
            public FP Lambda0;
            [FieldOffset(8)]
            public FP Lambda1;
            [FieldOffset(16)]
            public FP Lambda2;
            [FieldOffset(24)]
            public FP Lambda3;
            [FieldOffset(32)]
            public SimplexVertex3D Vertex0;
            [FieldOffset(104)]
            public SimplexVertex3D Vertex1;
            [FieldOffset(176)]
            public SimplexVertex3D Vertex2;
            [FieldOffset(248)]
            public SimplexVertex3D Vertex3;
        }

        [StructLayout(LayoutKind.Explicit)]
        public partial struct SimplexDataPointers3D
        {
            /// <summary>
            /// 4-byte count + 4-byte padding + six 8-byte addresses = 56 bytes.
            /// </summary>
            public const int SIZE = 56;

            [FieldOffset(0)]
            public int UsedCount;
            [FieldOffset(4)]
            private int _padding; // Only reason this exists is to keep the _addr 8 bytes long so the struct has aligned memory and we can fixed() and point to 
            // Manually packed pointers
            private const int OFFSET_ADDR = 8;
            /// <summary>
            /// Addresses are stored as longs so each slot is 8 bytes on any platform; they are raw
            /// addresses, so the SimplexData3D they point into must not move while they are used.
            /// </summary>
            [FieldOffset(OFFSET_ADDR)]
            private long _simplexAddr;
            [FieldOffset(16)]
            private long _lambdasAddr;

            private const int OFFSET_VERTEX_PTR = 24;
            [FieldOffset(OFFSET_VERTEX_PTR)]
            private long _vertexPtr0;
            [FieldOffset(32)]
            private long _vertexPtr1;
            [FieldOffset(40)]
            private long _vertexPtr2;
            [FieldOffset(48)]
            private long _vertexPtr3;

            /// <summary>
            /// Pins this struct so ResetPointers receives a stable address for both this struct and
            /// simplex.
            /// </summary>
            public unsafe SimplexDataPointers3D(SimplexData3D* simplex)
            {
                fixed (SimplexDataPointers3D* ptrs = &this)
                {
                    ResetPointers(ptrs, simplex);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static unsafe FP* GetLambdasPtr(SimplexDataPointers3D* ptrs)
            {
                // Reinterprets the stored address as a pointer to the four lambda values; it is
                // only meaningful after the pointers were set.
                return (FP*)ptrs->_lambdasAddr;
            }
        }

        #endregion
        #endregion
    }
}
