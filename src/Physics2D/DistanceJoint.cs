/*
 * Describes a joint that keeps the distance between two anchor points between a minimum and a
 * maximum, both stored as fixed-point values. The constructor and both property setters keep the
 * rule MinDistance <= MaxDistance. CreateJoint wraps the result in a Joint tagged as
 * DistanceJoint.
 */
namespace Quantum.Physics2D {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Core;
	using Photon.Deterministic;

	[StructLayout(LayoutKind.Explicit)]
	public struct DistanceJoint {
		public new const Int32 SIZE = 56;
		
		[FieldOffset(0)] 
		public FPVector2 Anchor;
		[FieldOffset(16)]	
		public FPVector2 ConnectedAnchor;
		[FieldOffset(32)] 
		public EntityRef ConnectedEntity;
		
		[FieldOffset(40)]
		internal FP _minDistance;
		[FieldOffset(48)]
		internal FP _maxDistance;
		
		public FP MinDistance {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => _minDistance;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set {
				// Comparing the raw integers gives the same order as comparing the fixed-point
				// values. Raising the minimum above the maximum drags the maximum up with it: with
				// a maximum of 2, setting MinDistance to 5 leaves both bounds at 5.
				if (_maxDistance.RawValue < value.RawValue) {
					_maxDistance = value;
				}

				_minDistance = value;
			}
		}

		public FP MaxDistance {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => _maxDistance;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set {
				// This mirrors the MinDistance setter: lowering the maximum below the minimum
				// pulls the minimum down to the same value.
				if (_minDistance.RawValue > value.RawValue) {
					_minDistance = value;
				}

				_maxDistance = value;
			}
		}
		
		public DistanceJoint(FP minDistance, FP maxDistance, EntityRef connectedEntity, FPVector2 anchor, FPVector2 connectedAnchor) {
			Anchor           = anchor;
			ConnectedAnchor = connectedAnchor;
			ConnectedEntity  = connectedEntity;
			// The arguments may come in either order and are sorted here, so (3, 1) gives a
			// minimum of 1 and a maximum of 3.
			_minDistance = FPMath.Min(minDistance, maxDistance);
			_maxDistance = FPMath.Max(minDistance, maxDistance);
		}
		
		public static Joint CreateJoint(FP minDistance, FP maxDistance, EntityRef connectedEntity = default, FPVector2 anchor = default, FPVector2 connectedAnchor = default) {
			return new Joint {
				_type  = JointType.DistanceJoint,
				DistanceJoint = new DistanceJoint(minDistance, maxDistance, connectedEntity, anchor, connectedAnchor)
			};
		}

		/// <summary>
		/// Starts at 17 and folds in each field times 31; unchecked lets the sum wrap on overflow
		/// instead of throwing.
		/// </summary>
		public override Int32 GetHashCode() {
			unchecked {
				Int32 hashCode = 17;
				hashCode = hashCode * 31 + Anchor.GetHashCode();
				hashCode = hashCode * 31 + ConnectedAnchor.GetHashCode();
				hashCode = hashCode * 31 + ConnectedEntity.GetHashCode();
				hashCode = hashCode * 31 + _minDistance.GetHashCode();
				hashCode = hashCode * 31 + _maxDistance.GetHashCode();
				return hashCode;
			}
		}
	}
}
