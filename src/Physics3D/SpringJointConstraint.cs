/*
 * Stores the spring joint's solver values after the shared JointConstraint block, ending at 208 +
 * 24 = 232 bytes to match SIZE.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  partial struct SpringJointConstraint : IJointConstraint3D, IJointConstraintSolver3D<SpringJointConstraint>
  {
    public const Int32 SIZE = 232;

    [FieldOffset(0)]
    public JointConstraint JointConstraint;

    [FieldOffset(176)]
    public FP Gamma;
    [FieldOffset(184)]
    public FP Bias;
    [FieldOffset(192)]
    public FP AccumulatedImpulsesMag;
    [FieldOffset(200)]
    public FP ActiveMassInverse;
    [FieldOffset(208)]
    public FPVector3 Direction;

    /// <summary>
    /// The position pass for this constraint only marks it solved and leaves body positions
    /// unchanged; springCst is not read.
    /// </summary>
    public unsafe void SolvePositionConstraint(ConstraintData* cst, SpringJointConstraint* springCst)
    {
      cst->WasSolved = true;
    }
  }
}
