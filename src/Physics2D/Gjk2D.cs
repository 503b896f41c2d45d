/*
 * Holds the fixed-point parts of a GJK-style distance and time-of-impact query between two 2D
 * entries. GetSimplexVertex builds one point of the difference of the two shapes from one support
 * query on each entry. SimplexData2D and SimplexDataPointers2D store up to three such vertices
 * together with their Lambda values. SeparationFunction2D measures how far apart the entries are
 * along a stored axis after moving them by velocity and angular velocity over a time step.
 * ComputeTimeOfImpactDetailedInfo turns the final witness point into a contact in a
 * CollisionManifold2D. Each product of two raw values is shifted right by 16, so raw values carry
 * 16 fractional bits; adding 1 << 15 first rounds to the nearest step.
 */
namespace Quantum.Physics2D {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Core;
	using Photon.Deterministic;
	
	internal static unsafe partial class Gjk2D {
		[StructLayout(LayoutKind.Explicit)]
		public unsafe struct SimplexData2D {
			/// <summary>
			/// Three Lambda values of 8 bytes plus three vertices of 48 bytes: 24 + 144 = 168.
			/// </summary>
			public new const Int32 SIZE = 168;
			[FieldOffset(0)] public FP Lambda0;
			[FieldOffset(8)] public FP Lambda1;
			[FieldOffset(16)] public FP Lambda2;
			[FieldOffset(24)] public SimplexVertex2D Vertex0;
			[FieldOffset(72)] public SimplexVertex2D Vertex1;
			[FieldOffset(120)] public SimplexVertex2D Vertex2;
		}

		[StructLayout(LayoutKind.Explicit)]
		public unsafe struct SimplexVertex2D {
			public new const Int32 SIZE = 48;
			/// <summary>
			/// Point is SupportA minus SupportB and may be shifted left by GetSimplexVertex; that
			/// method leaves both supports unscaled.
			/// </summary>
			[FieldOffset(0)] public FPVector2 Point;
			[FieldOffset(16)] public FPVector2 SupportA;
			[FieldOffset(32)] public FPVector2 SupportB;
		}

		[StructLayout(LayoutKind.Explicit)]
		public partial struct SimplexDataPointers2D {
			public new const Int32 SIZE = 48;
			private const Int32 OFFSET_VERTEX_POINTERS = 16;
			private const Int32 OFFSET_LAMBDAS = 40;

			/// <summary>
			/// _padding aligns _dataAddr to 8 bytes. VertexPointers holds three 8-byte addresses in
			/// 24 bytes, which is why _lambdasAddr starts at 16 + 24 = 40.
			/// </summary>
			[FieldOffset(0)] public Int32 _usedCount;
			[FieldOffset(4)] private Int32 _padding;
			[FieldOffset(8)] public Int64 _dataAddr;
			[FieldOffset(OFFSET_VERTEX_POINTERS)] public fixed Byte VertexPointers[24];
			[FieldOffset(OFFSET_LAMBDAS)] public Int64 _lambdasAddr;

			public Int32 UsedCount {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _usedCount;
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				set => _usedCount = value;
			}
			
			public SimplexData2D* Data {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => (SimplexData2D*)_dataAddr;
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				set => _dataAddr = (Int64)value;
			}
			
			public FP* Lambdas {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => (FP*)_lambdasAddr;
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				set => _lambdasAddr = (Int64)value;
			}

			/// <summary>
			/// Takes this struct's own address inside a fixed block and passes it to ResetPointers
			/// together with simplex.
			/// </summary>
			public SimplexDataPointers2D(SimplexData2D* simplex) {
				fixed (SimplexDataPointers2D* thisPtr = &this) {
					ResetPointers(thisPtr, simplex);
				}
			}
		}

		public enum TimeOfImpactResult {
			Collision = 0,
			Ignore,
			Failed,
			Overlapping
		}

		private const Int64 AffineDependenceThreshold = 8;

		/// <summary>
		/// The support of A is taken along worldDir and the support of B along its negation, and
		/// each is added to its entry's Narrow.Position. worldDir is a value parameter, so negating
		/// it in place does not change the caller's copy. Only Point is scaled: a bitShift of 2
		/// multiplies the difference by 4.
		/// </summary>
		public static void GetSimplexVertex(Entry2D* entryA, Entry2D* entryB, FPVector2 worldDir, SimplexVertex2D* vertex, Int32 bitShift = 0, FP? deltaTime = null, Int32 dtShift = 0)
		{
			vertex->SupportA = entryA->Narrow.Position;
			vertex->SupportB = entryB->Narrow.Position;
			
			FPVector2 offsetA;
			Entry2D.GetSupportOffset(entryA, worldDir, out offsetA, deltaTime, dtShift);
			
			worldDir.X.RawValue = -worldDir.X.RawValue;
			worldDir.Y.RawValue = -worldDir.Y.RawValue;
			FPVector2 offsetB;
			Entry2D.GetSupportOffset(entryB, worldDir, out offsetB, deltaTime, dtShift);
			
			vertex->SupportA.X.RawValue += offsetA.X.RawValue;
			vertex->SupportA.Y.RawValue += offsetA.Y.RawValue;
			vertex->SupportB.X.RawValue += offsetB.X.RawValue;
			vertex->SupportB.Y.RawValue += offsetB.Y.RawValue;
			
			vertex->Point.X.RawValue = (vertex->SupportA.X.RawValue - vertex->SupportB.X.RawValue) << bitShift;
			vertex->Point.Y.RawValue = (vertex->SupportA.Y.RawValue - vertex->SupportB.Y.RawValue) << bitShift;
		}
		
		/// <summary>
		/// Stores a separating axis and one feature point on each entry, each point kept as a
		/// centre point plus an offset, so that the separation can be measured again for other time
		/// steps. _entry supplies a single support point. _edgeEntry is the side whose point turns
		/// with its body, and in PointEdge the axis turns with it too.
		/// </summary>
		private struct SeparationFunction2D {
			private enum ClosestFeatures {
				PointPoint,
				PointEdge
			}
			
			private ClosestFeatures _closestFeatures;
			private FPVector2 _separationAxis;
			private Entry2D* _entry;
			private Entry2D* _edgeEntry;
			private FPVector2 _comPoint;
			private FPVector2 _comOffsetPoint;
			private FPVector2 _edgeComPoint;
			private FPVector2 _edgeComOffsetPoint;
			
			/// <summary>
			/// Queries fresh support points for the current axis at deltaTime and rewrites
			/// _comOffsetPoint (and, in PointPoint, also _edgeComOffsetPoint) as offsets in the
			/// pose before the motion, then returns the separation. GetSeparation reads these
			/// offsets, so calling it after this method measures the newly found points.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public FP GetMinimumSeparation(FP deltaTime, Int32 dtBitshift)
			{
				// The product of two raw values has 32 fractional bits, so shifting by 16 restores
				// FP scale. The extra dtBitshift divides the displacement by 2^dtBitshift, so a
				// dtBitshift of 1 halves it.
				Int32 shift = 16 + dtBitshift;
				FP sep;
				if (_closestFeatures == ClosestFeatures.PointPoint) {
						FPVector2 enPoint = _entry->Narrow.Position;
						FPVector2 edEdPoint = _edgeEntry->Narrow.Position;
						FPVector2 negAxis;
						negAxis.X = -_separationAxis.X;
						negAxis.Y = -_separationAxis.Y;
						FPVector2 normalAxis = _separationAxis;
						FPVector2 offsetEn;
						FPVector2 offsetEdEd;
						// The support of entry is taken against the axis and the support of
						// edgeEntry along it, which gives the two points that face each other
						// across the axis.
						Entry2D.GetSupportOffset(_entry, negAxis, out offsetEn, deltaTime, dtBitshift);
						Entry2D.GetSupportOffset(_edgeEntry, normalAxis, out offsetEdEd, deltaTime, dtBitshift);

						enPoint.X.RawValue += offsetEn.X.RawValue;
						enPoint.Y.RawValue += offsetEn.Y.RawValue;
						edEdPoint.X.RawValue += offsetEdEd.X.RawValue;
						edEdPoint.Y.RawValue += offsetEdEd.Y.RawValue;

						_comOffsetPoint = enPoint;
						_comOffsetPoint.X.RawValue -= _comPoint.X.RawValue;
						_comOffsetPoint.Y.RawValue -= _comPoint.Y.RawValue;
						
						_edgeComOffsetPoint = edEdPoint;
						_edgeComOffsetPoint.X.RawValue -= _edgeComPoint.X.RawValue;
						_edgeComOffsetPoint.Y.RawValue -= _edgeComPoint.Y.RawValue;
						
						// Subtracting velocity times deltaTime gives the offset from the centre
						// point after it moved over the step. Rotating by the negated angle then
						// turns the offset back to the orientation before the step. GetSeparation
						// later applies the same motion forward.
						if (_entry->HasDynamicBody) {
							_comOffsetPoint.X.RawValue -= (_entry->Body->Velocity.X.RawValue * deltaTime.RawValue) >> shift;
							_comOffsetPoint.Y.RawValue -= (_entry->Body->Velocity.Y.RawValue * deltaTime.RawValue) >> shift;
							
							if (_entry->Body->AngularVelocity.RawValue != 0) {
								FP angularVelocity;
								angularVelocity.RawValue = (_entry->Body->AngularVelocity.RawValue * -deltaTime.RawValue) >> shift;
								FPMath.SinCosRaw(angularVelocity, out Int64 sin, out Int64 cos);
								FPVector2 v = _comOffsetPoint;
								// Rotates by the angle whose raw sine and cosine were just
								// computed: x' = x·cos − y·sin and y' = x·sin + y·cos, with each
								// product rounded. A raw product of 98304 (1.5) becomes (98304 +
								// 32768) >> 16 = 2.
								_comOffsetPoint.X.RawValue = ((v.X.RawValue * cos + (1L << 15)) >> 16) - ((v.Y.RawValue * sin + (1L << 15)) >> 16);
								_comOffsetPoint.Y.RawValue = ((v.X.RawValue * sin + (1L << 15)) >> 16) + ((v.Y.RawValue * cos + (1L << 15)) >> 16);
							}
						}
						
						if (_edgeEntry->HasDynamicBody) {
							_edgeComOffsetPoint.X.RawValue -= (_edgeEntry->Body->Velocity.X.RawValue * deltaTime.RawValue) >> shift;
							_edgeComOffsetPoint.Y.RawValue -= (_edgeEntry->Body->Velocity.Y.RawValue * deltaTime.RawValue) >> shift;
							
							if (_edgeEntry->Body->AngularVelocity.RawValue != 0) {
								FP angularVelocity;
								angularVelocity.RawValue = (_edgeEntry->Body->AngularVelocity.RawValue * -deltaTime.RawValue) >> shift;
								FPMath.SinCosRaw(angularVelocity, out Int64 sin, out Int64 cos);
								FPVector2 v = _edgeComOffsetPoint;
								_edgeComOffsetPoint.X.RawValue = ((v.X.RawValue * cos + (1L << 15)) >> 16) - ((v.Y.RawValue * sin + (1L << 15)) >> 16);
								_edgeComOffsetPoint.Y.RawValue = ((v.X.RawValue * sin + (1L << 15)) >> 16) + ((v.Y.RawValue * cos + (1L << 15)) >> 16);
							}
						}
						
						FPVector2 relativePos;
						relativePos.X.RawValue = (enPoint.X.RawValue - edEdPoint.X.RawValue);
						relativePos.Y.RawValue = (enPoint.Y.RawValue - edEdPoint.Y.RawValue);
						// Dot product of the gap between the two support points with the axis. It
						// is positive when entry's point lies further along the axis than
						// edgeEntry's.
						sep.RawValue = ((relativePos.X.RawValue * _separationAxis.X.RawValue + (1L << 15)) >> 16) + ((relativePos.Y.RawValue * _separationAxis.Y.RawValue + (1L << 15)) >> 16);
				} else {
						// PointEdge is the only other kind, and the assertion checks for it.
						Assert.Check(_closestFeatures == ClosestFeatures.PointEdge);
						FPVector2 toEdge;
						toEdge.X = -_separationAxis.X;
						toEdge.Y = -_separationAxis.Y;
						
						FPVector2 point = _edgeComOffsetPoint;

						// This branch only moves the edge side forward: the stored edge offset and
						// the direction toward the edge are rotated by angularVelocity times
						// deltaTime, and the velocity displacement is added. _edgeComOffsetPoint
						// itself is left unchanged.
						if (_edgeEntry->HasDynamicBody) {
							if (_edgeEntry->Body->AngularVelocity.RawValue != 0) {
								FP angularVelocity;
								angularVelocity.RawValue = (_edgeEntry->Body->AngularVelocity.RawValue * deltaTime.RawValue) >> shift;
								FPMath.SinCosRaw(angularVelocity, out Int64 sin, out Int64 cos);
								toEdge.X.RawValue   = ((-_separationAxis.X.RawValue * cos + (1L << 15)) >> 16) - ((-_separationAxis.Y.RawValue * sin + (1L << 15)) >> 16);
								toEdge.Y.RawValue   = ((-_separationAxis.X.RawValue * sin + (1L << 15)) >> 16) + ((-_separationAxis.Y.RawValue * cos + (1L << 15)) >> 16);
								point.X.RawValue      = ((_edgeComOffsetPoint.X.RawValue * cos + (1L << 15)) >> 16) - ((_edgeComOffsetPoint.Y.RawValue * sin + (1L << 15)) >> 16);
								point.Y.RawValue      = ((_edgeComOffsetPoint.X.RawValue * sin + (1L << 15)) >> 16) + ((_edgeComOffsetPoint.Y.RawValue * cos + (1L << 15)) >> 16);
							}
							
							point.X.RawValue += (_edgeEntry->Body->Velocity.X.RawValue * deltaTime.RawValue) >> shift;
							point.Y.RawValue += (_edgeEntry->Body->Velocity.Y.RawValue * deltaTime.RawValue) >> shift;
						}
						
						FPVector2 edPoint = _edgeComPoint;
						edPoint.X.RawValue += point.X.RawValue;
						edPoint.Y.RawValue += point.Y.RawValue;
						
						FPVector2 enPoint = _entry->Narrow.Position;
						FPVector2 offsetPoint;
						Entry2D.GetSupportOffset(_entry, toEdge, out offsetPoint, deltaTime, dtBitshift);
						enPoint.X.RawValue += offsetPoint.X.RawValue;
						enPoint.Y.RawValue += offsetPoint.Y.RawValue;
						
						_comOffsetPoint = enPoint;
						_comOffsetPoint.X.RawValue -= _comPoint.X.RawValue;
						_comOffsetPoint.Y.RawValue -= _comPoint.Y.RawValue;

						if (_entry->HasDynamicBody) {
							_comOffsetPoint.X.RawValue -= (_entry->Body->Velocity.X.RawValue * deltaTime.RawValue) >> shift;
							_comOffsetPoint.Y.RawValue -= (_entry->Body->Velocity.Y.RawValue * deltaTime.RawValue) >> shift;
							if (_entry->Body->AngularVelocity.RawValue != 0) {
								FP angularVelocity;
								angularVelocity.RawValue = (_entry->Body->AngularVelocity.RawValue * -deltaTime.RawValue) >> shift;
								FPMath.SinCosRaw(angularVelocity, out Int64 sin, out Int64 cos);
								FPVector2 v = _comOffsetPoint;
								_comOffsetPoint.X.RawValue = ((v.X.RawValue * cos + (1L << 15)) >> 16) - ((v.Y.RawValue * sin + (1L << 15)) >> 16);
								_comOffsetPoint.Y.RawValue = ((v.X.RawValue * sin + (1L << 15)) >> 16) + ((v.Y.RawValue * cos + (1L << 15)) >> 16);
							}
						}
						
						FPVector2 axis;
						axis.X.RawValue = edPoint.X.RawValue - enPoint.X.RawValue;
						axis.Y.RawValue = edPoint.Y.RawValue - enPoint.Y.RawValue;
						// Measured from entry's point to the moved edge point along toEdge. With
						// no rotation, toEdge is the negated axis, so the sign matches the
						// PointPoint result.
						sep.RawValue = ((axis.X.RawValue * toEdge.X.RawValue + (1L << 15)) >> 16) + ((axis.Y.RawValue * toEdge.Y.RawValue + (1L << 15)) >> 16);
				}
				
				return sep;
			}
			
			/// <summary>
			/// Measures the stored points at deltaTime without new support queries. Each offset is
			/// rotated forward by its body's angularVelocity times deltaTime, and each centre point
			/// is moved by velocity times deltaTime. An entry without a dynamic body stays where it
			/// is.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public FP GetSeparation(FP deltaTime, Int32 dtBitshift) {
				Int32 shift = 16 + dtBitshift;
				FPVector2 axis = _separationAxis;
				FPVector2 comPoint = _comPoint;
				FPVector2 comOffsetPoint = _comOffsetPoint;
				if (_entry->HasDynamicBody) {
					if (_entry->Body->AngularVelocity.RawValue != 0) {
						FP angularVelocity;
						angularVelocity.RawValue = (_entry->Body->AngularVelocity.RawValue * deltaTime.RawValue) >> shift;
						FPMath.SinCosRaw(angularVelocity, out Int64 sin, out Int64 cos);
						comOffsetPoint.X.RawValue = ((_comOffsetPoint.X.RawValue * cos + (1 << 15)) >> 16) - ((_comOffsetPoint.Y.RawValue * sin + (1 << 15)) >> 16);
						comOffsetPoint.Y.RawValue = ((_comOffsetPoint.X.RawValue * sin + (1 << 15)) >> 16) + ((_comOffsetPoint.Y.RawValue * cos + (1 << 15)) >> 16);
					}
					comPoint.X.RawValue += (_entry->Body->Velocity.X.RawValue * deltaTime.RawValue) >> shift;
					comPoint.Y.RawValue += (_entry->Body->Velocity.Y.RawValue * deltaTime.RawValue) >> shift;
				}
				
				FPVector2 enPoint = comPoint;
				enPoint.X.RawValue += comOffsetPoint.X.RawValue;
				enPoint.Y.RawValue += comOffsetPoint.Y.RawValue;
				
				FPVector2 edComPoint = _edgeComPoint;
				FPVector2 edComOffsetPoint = _edgeComOffsetPoint;
				if (_edgeEntry->HasDynamicBody) {
					if (_edgeEntry->Body->AngularVelocity.RawValue != 0) {
						FP angularVelocity;
						angularVelocity.RawValue = (_edgeEntry->Body->AngularVelocity.RawValue * deltaTime.RawValue) >> shift;
						FPMath.SinCosRaw(angularVelocity, out Int64 sin, out Int64 cos);
						edComOffsetPoint.X.RawValue = ((_edgeComOffsetPoint.X.RawValue * cos + (1 << 15)) >> 16) - ((_edgeComOffsetPoint.Y.RawValue * sin + (1 << 15)) >> 16);
						edComOffsetPoint.Y.RawValue = ((_edgeComOffsetPoint.X.RawValue * sin + (1 << 15)) >> 16) + ((_edgeComOffsetPoint.Y.RawValue * cos + (1 << 15)) >> 16);
						// In PointEdge the axis belongs to the edge side, so it turns with that
						// body; in PointPoint the axis stays fixed.
						if (_closestFeatures == ClosestFeatures.PointEdge) {
							axis.X.RawValue = ((_separationAxis.X.RawValue * cos + (1 << 15)) >> 16) - ((_separationAxis.Y.RawValue * sin + (1 << 15)) >> 16);
							axis.Y.RawValue = ((_separationAxis.X.RawValue * sin + (1 << 15)) >> 16) + ((_separationAxis.Y.RawValue * cos + (1 << 15)) >> 16);
						}
					}
					edComPoint.X.RawValue += (_edgeEntry->Body->Velocity.X.RawValue * deltaTime.RawValue) >> shift;
					edComPoint.Y.RawValue += (_edgeEntry->Body->Velocity.Y.RawValue * deltaTime.RawValue) >> shift;
				}
				
				FPVector2 edPoint = edComPoint;
				edPoint.X.RawValue += edComOffsetPoint.X.RawValue;
				edPoint.Y.RawValue += edComOffsetPoint.Y.RawValue;

				FPVector2 relativePos;
				relativePos.X.RawValue = enPoint.X.RawValue - edPoint.X.RawValue;
				relativePos.Y.RawValue = enPoint.Y.RawValue - edPoint.Y.RawValue;
				FP sep;
				sep.RawValue = ((relativePos.X.RawValue * axis.X.RawValue + (1L << 15)) >> 16) + ((relativePos.Y.RawValue * axis.Y.RawValue + (1L << 15)) >> 16);
				return sep;
			}
		}
		
		/// <summary>
		/// Places the contact for a hit. The witness point on B is pushed out by B's radius for
		/// circles and capsules and added to m. The normal is then flipped, and a negative distance
		/// becomes a positive penetration. When distance is zero or more, Penetration keeps its
		/// earlier value. Every path returns Collision.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static TimeOfImpactResult ComputeTimeOfImpactDetailedInfo(SimplexDataPointers2D* ptrs, CollisionManifold2D* m, Entry2D* entryA, Entry2D* entryB, FP distance) {
			FPVector2 ptB;
			GetWitnessPointB(ptrs, out ptB);

			// With no normal yet, the velocity of B relative to A is used instead. An entry
			// without a dynamic body adds zero velocity.
			if (m->Normal.X.RawValue == 0 && m->Normal.Y.RawValue == 0) {
				if (entryB->HasDynamicBody) {
					m->Normal = entryB->Body->Velocity;
				}
				
				if (entryA->HasDynamicBody) {
					m->Normal.X.RawValue -= entryA->Body->Velocity.X.RawValue;
					m->Normal.Y.RawValue -= entryA->Body->Velocity.Y.RawValue;
				}
				
				m->Normal = FPVector2.Normalize(m->Normal);
			}

			switch (entryB->Shape->_type) {
				case Shape2DType.Circle:
					FP circleRadius = entryB->Shape->Circle.Radius;
					// Pushes ptB along the normal by the radius. A normal X of 1 (raw 65536) and a
					// radius of 0.5 (raw 32768) give (2^31 + 32768) >> 16 = 32768, which adds 0.5.
					// Other shape types keep ptB as it was returned.
					ptB.X.RawValue += ((m->Normal.X.RawValue * circleRadius.RawValue) + (1 << 15)) >> 16;
					ptB.Y.RawValue += ((m->Normal.Y.RawValue * circleRadius.RawValue) + (1 << 15)) >> 16;
					break;
					
				case Shape2DType.Capsule:
					FP capsuleRadius = entryB->Shape->Capsule.Radius;
					ptB.X.RawValue += ((m->Normal.X.RawValue * capsuleRadius.RawValue) + (1 << 15)) >> 16;
					ptB.Y.RawValue += ((m->Normal.Y.RawValue * capsuleRadius.RawValue) + (1 << 15)) >> 16;
					break;
			}

			CollisionManifold2D.AddContactPoint(m, ref ptB);
			// The normal is negated only after the contact point has been offset along it.
			m->Normal.X.RawValue = -m->Normal.X.RawValue;
			m->Normal.Y.RawValue = -m->Normal.Y.RawValue;
			if (distance.RawValue < 0) {
				m->Penetration.RawValue = -distance.RawValue;
			}

			return TimeOfImpactResult.Collision;
		}
	}
}
