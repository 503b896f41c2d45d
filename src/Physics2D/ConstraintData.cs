/*
 * Defines a 288-byte explicit-layout record for one solver constraint. It holds a flag word, the
 * address of the next constraint in the same island stored as Int64, and two impulse blocks, one
 * per entry. From byte 80 onward is a union in which every constraint view starts at the same
 * address, so writing one view overwrites the others. Each of the three bool properties reads,
 * sets or clears one ConstraintFlags bit and leaves the other bits as they were.
 */
namespace Quantum.Physics2D {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Core;
	[StructLayout(LayoutKind.Explicit)]
	internal unsafe struct ConstraintData {
		/// <summary>
		/// 288 minus OverlapStart leaves 208 bytes for the overlapping views, and the largest of
		/// them has to fit in that space.
		/// </summary>
		public new const Int32 SIZE = 288;
		
		[FieldOffset(0)] 
		public ConstraintFlags Flags;
		
		[FieldOffset(8)]
#pragma warning disable 109
		public new Int64 NextInIslandAdr;
#pragma warning restore 109
		
		[FieldOffset(16)] 
		public EntrySolverImpulses ImpulsesA;
		/// <summary>
		/// ImpulsesA starts at 16 and ImpulsesB at 48, so each EntrySolverImpulses block has at
		/// most 32 bytes.
		/// </summary>
		[FieldOffset(48)] 
		public EntrySolverImpulses ImpulsesB;
		
		internal const Int32 OverlapStart = 80;
		
		[FieldOffset(80)][FieldOverlap(80)] public CollisionConstraintData CollisionCst;
		[FieldOffset(80)][FieldOverlap(80)] public JointConstraint JointCst;  
		[FieldOffset(80)][FieldOverlap(80)] public DistanceJointConstraint DistanceJointCst;
		[FieldOffset(80)][FieldOverlap(80)] public SpringJointConstraint SpringJointCst;
		[FieldOffset(80)][FieldOverlap(80)] public HingeJointConstraint HingeJointCst;

		public bool IgnoreVelocitySolver {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Flags & ConstraintFlags.IgnoreVelocitySolver) == ConstraintFlags.IgnoreVelocitySolver;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => Flags = (ConstraintFlags)(value ? (Int32)Flags | (Int32)ConstraintFlags.IgnoreVelocitySolver : (Int32)Flags & ~(Int32)ConstraintFlags.IgnoreVelocitySolver);
		}
		
		public bool IgnorePositionSolver {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Flags & ConstraintFlags.IgnorePositionSolver) == ConstraintFlags.IgnorePositionSolver;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => Flags = (ConstraintFlags)(value ? (Int32)Flags | (Int32)ConstraintFlags.IgnorePositionSolver : (Int32)Flags & ~(Int32)ConstraintFlags.IgnorePositionSolver);
		}
		
		public bool WasSolved {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Flags & ConstraintFlags.WasSolved) == ConstraintFlags.WasSolved;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => Flags = (ConstraintFlags)(value ? (Int32)Flags | (Int32)ConstraintFlags.WasSolved : (Int32)Flags & ~(Int32)ConstraintFlags.WasSolved);
		}
	}
}
