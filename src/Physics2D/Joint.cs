/*
 * Defines an 88-byte tagged union for one joint. An 8-byte header holds UserTag, the JointType tag
 * and a disabled flag, and from byte 8 the SpringJoint, DistanceJoint and HingeJoint views share
 * the same bytes. Anchor, ConnectedAnchor and ConnectedEntity sit at 8, 24 and 40, the same
 * addresses as DistanceJoint's fields at 0, 16 and 32, so they alias those fields.
 */
namespace Quantum.Physics2D {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Core;
	using Photon.Deterministic;
	
	[StructLayout(LayoutKind.Explicit)]
	public unsafe struct Joint {
		public new const Int32 SIZE = 88;
		
		[FieldOffset(0)] 
		public Int32 UserTag;
		[FieldOffset(4)] 
		internal JointType _type;
		[FieldOffset(6)] 
		private UInt16 _disabled;

		private const Int32 OverlapStart = 8;
		[FieldOffset(OverlapStart)] [FieldOverlap(OverlapStart)] 
		public FPVector2 Anchor;
		[FieldOffset(24), FieldOverlap(OverlapStart)]	
		public FPVector2 ConnectedAnchor;
		[FieldOffset(40), FieldOverlap(OverlapStart)] 
		public EntityRef ConnectedEntity;

		[FieldOffset(OverlapStart)] [FieldOverlap(OverlapStart)] 
		public SpringJoint SpringJoint;
		[FieldOffset(OverlapStart)] [FieldOverlap(OverlapStart)] 
		public DistanceJoint DistanceJoint;
		[FieldOffset(OverlapStart)] [FieldOverlap(OverlapStart)] 
		public HingeJoint HingeJoint;
		
		public JointType Type {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => _type;
		}
		
		public Boolean Enabled {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => _disabled == 0;
			// The flag is stored inverted, so a zero-initialised joint counts as enabled.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => _disabled = (UInt16)(value ? 0 : 1);
		}
		
		public override Int32 GetHashCode() {
			unchecked {
				var hashCode = 17;
				hashCode = hashCode * 31 + UserTag.GetHashCode();
				hashCode = hashCode * 31 + _disabled.GetHashCode();
				hashCode = hashCode * 31 + _type.GetHashCode();
				// Only the view selected by _type is hashed, because the other views overlay the
				// same bytes. A type not listed here hashes just the header.
				switch (_type) {
					case JointType.DistanceJoint:
						hashCode = hashCode * 31 + DistanceJoint.GetHashCode();
						break;
					case JointType.SpringJoint:
						hashCode = hashCode * 31 + SpringJoint.GetHashCode();
						break;
					case JointType.HingeJoint:
						hashCode = hashCode * 31 + HingeJoint.GetHashCode();
						break;
				}
				
				return hashCode;
			}
		}
	}
}
