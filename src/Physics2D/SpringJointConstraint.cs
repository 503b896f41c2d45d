/*
 * Spring joint solver data: a 128-byte JointConstraint followed by spring scalars and a direction,
 * 176 bytes in total, stored in ConstraintData's overlap region.
 */
namespace Quantum.Physics2D {
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Core;
	using Photon.Deterministic;
	
	[StructLayout(LayoutKind.Explicit)]
	internal unsafe partial struct SpringJointConstraint : IJointConstraint, IJointConstraintSolver<SpringJointConstraint> {
		public new const Int32 SIZE = 176;
		
		[FieldOffset(0)]
		public JointConstraint JointConstraint;
		[FieldOffset(128)] 
		public FP Gamma;
		[FieldOffset(136)] 
		public FP Bias;
		[FieldOffset(144)] 
		public FP AccumulatedImpulsesMag;
		[FieldOffset(152)] 
		public FP ActiveMassInverse;
		[FieldOffset(160)]
		public FPVector2 Direction;
		
		/// <summary>
		/// Applies no positional correction and only sets the WasSolved flag on cst.
		/// </summary>
		public void SolvePositionConstraint(ConstraintData* cst, SpringJointConstraint* springCst) {
			cst->WasSolved = true;
		}
	}
}
