/*
 * Holds per-hinge solver state at fixed offsets after the shared JointConstraint block, plus
 * fixed-point helpers: inverses of the 2x2 rotation and 3x3 translation Jacobians, an axis
 * orthogonal to a vector, and the signed hinge angle. The inverses work on raw 16.16 FP values,
 * where 1.0 is 65536. They round every product by adding 32768 before shifting right by 16 and
 * form a reciprocal as 2^32 / det. The angle helper reads HingeAxisWorld, so that field must be
 * set before it is called.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics3D {
  [StructLayout(LayoutKind.Explicit)]
  partial struct HingeJointConstraint : IJointConstraint3D, IJointConstraintSolver3D<HingeJointConstraint>
  {
    /// <summary>
    /// JacobianTranslation at 352 takes 72 bytes (nine 8-byte FP values), so the struct ends at 352
    /// + 72 = 424.
    /// </summary>
    public const Int32 SIZE = 424;

    [FieldOffset(0)]
    public JointConstraint JointConstraint;

    /// <summary>
    /// JointConstraint occupies bytes 0 to 175, and the hinge-specific fields start right after it.
    /// </summary>
    [FieldOffset(176)]
    public Int32 SolveMotor;
    [FieldOffset(180)]
    public Int32 SolveAngleLimits;
    [FieldOffset(184)]
    public FP ActiveInertiaInv;
    [FieldOffset(192)]
    public FP LowerAngVelBounds;
    [FieldOffset(200)]
    public FP UpperAngVelBounds;
    [FieldOffset(208)]
    public FP MaxMotorImpulse;
    [FieldOffset(216)]
    public FP AccMotorImpulse;
    [FieldOffset(224)]
    public FPVector3 HingeAxisWorld;
    [FieldOffset(248)]
    public FPVector3 ConnectedAxisWorld;
    [FieldOffset(272)]
    public FPVector3 ConnectedOrthoCrossHinge1;
    [FieldOffset(296)]
    public FPVector3 ConnectedOrthoCrossHinge2;
    [FieldOffset(320)]
    public FPMatrix2x2 JacobianRotation;
    [FieldOffset(352)]
    public FPMatrix3x3 JacobianTranslation;

    /// <summary>
    /// Inverts a 2x2 matrix as its adjugate divided by the determinant. For the identity (diagonal
    /// raw 65536): det is 65536, the reciprocal is 2^32 / 65536 = 65536, and M00 = (65536*65536 +
    /// 32768) &gt;&gt; 16 = 65536, so the identity comes back.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static private void ComputeRotationJacobianInverse(ref FPMatrix2x2 jacobian, out FPMatrix2x2 result)
    {
      Int32 coeff = 16;
      FP det = jacobian.Determinant;
      // A determinant whose raw value lies strictly between -66 and 66 carries few significant
      // bits, so it is recomputed from unshifted products at 2^32 scale. The reciprocal 2^32 / det
      // then already gives 16.16 products, hence coeff 0.
      if (det.RawValue < 66L && det.RawValue > -66L) {
        det.RawValue = ( jacobian.M00.RawValue * jacobian.M11.RawValue + 32768L ) - ( jacobian.M10.RawValue * jacobian.M01.RawValue + 32768L );
        coeff = 0;
      }

      // A zero determinant yields the zero matrix instead of dividing by zero.
      if (det.RawValue == 0) {
        result = FPMatrix2x2.Zero;
      } else {
        det.RawValue = 4294967296L / det.RawValue;

        // The diagonal entries swap places and the off-diagonal entries are negated, each scaled
        // by the reciprocal determinant.
        result.M00.RawValue =  ( jacobian.M11.RawValue * det.RawValue + 32768L ) >> coeff;
        result.M01.RawValue = -( ( jacobian.M01.RawValue * det.RawValue + 32768L ) >> coeff );
        result.M10.RawValue = -( ( jacobian.M10.RawValue * det.RawValue + 32768L ) >> coeff );
        result.M11.RawValue =  ( jacobian.M00.RawValue * det.RawValue + 32768L ) >> coeff;
      }
    }

    /// <summary>
    /// Inverts a 3x3 matrix by cofactors: the row-0 minors give the determinant, and the transposed
    /// cofactors times 1/det give the result. It uses the same small-determinant fallback and
    /// zero-matrix result as the 2x2 case.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static private void ComputeTranslationJacobianInverse(ref FPMatrix3x3 jacobian, out FPMatrix3x3 result)
    {
      Int32 coeff = 16;

      // These are the minors of the row-0 elements, built from rows 1 and 2, with each product
      // rounded back to 16.16. They serve both the determinant and the first column of the result.
      Int64 m12m21 = ( ( jacobian.M11.RawValue * jacobian.M22.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M12.RawValue * jacobian.M21.RawValue + 32768L ) >> 16 );
      Int64 m02m20 = ( ( jacobian.M10.RawValue * jacobian.M22.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M12.RawValue * jacobian.M20.RawValue + 32768L ) >> 16 );
      Int64 m01m10 = ( ( jacobian.M10.RawValue * jacobian.M21.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M11.RawValue * jacobian.M20.RawValue + 32768L ) >> 16 );

      // det0 to det2 keep their products unshifted at 2^32 scale, so the fallback below can sum
      // them without the per-term rounding of the shifted sum.
      Int64 det0 = jacobian.M00.RawValue * m12m21 + 32768L;
      Int64 det1 = jacobian.M01.RawValue * m02m20 + 32768L;
      Int64 det2 = jacobian.M02.RawValue * m01m10 + 32768L;

      Int64 det = ( det0 >> 16 ) - ( det1 >> 16 ) + ( det2 >> 16 );

      if (det < 66L && det > -66L) {
        det = det0 - det1 + det2;
        coeff = 0;
      }

      if (det == 0) {
        result = FPMatrix3x3.Zero;
      } else {
        det = 4294967296L / det;

        // Column 0 comes from the row-0 minors with alternating signs. The other six entries
        // compute their own minors inline, transposed, with signs following the checkerboard
        // pattern.
        result.M00.RawValue =  ( m12m21 * det + 32768L ) >> coeff;
        result.M10.RawValue = -( ( m02m20 * det + 32768L ) >> coeff );
        result.M20.RawValue =  ( m01m10 * det + 32768L ) >> coeff;

        result.M01.RawValue = -( ( ( ( ( jacobian.M01.RawValue * jacobian.M22.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M02.RawValue * jacobian.M21.RawValue + 32768L ) >> 16 ) ) * det + 32768L) >> coeff );
        result.M11.RawValue =  ( ( ( ( jacobian.M00.RawValue * jacobian.M22.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M02.RawValue * jacobian.M20.RawValue + 32768L ) >> 16 ) ) * det + 32768L) >> coeff;
        result.M21.RawValue = -( ( ( ( ( jacobian.M00.RawValue * jacobian.M21.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M01.RawValue * jacobian.M20.RawValue + 32768L ) >> 16 ) ) * det + 32768L) >> coeff );

        result.M02.RawValue =  ( ( ( ( jacobian.M01.RawValue * jacobian.M12.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M02.RawValue * jacobian.M11.RawValue + 32768L ) >> 16 ) ) * det + 32768L) >> coeff;
        result.M12.RawValue = -( ( ( ( ( jacobian.M00.RawValue * jacobian.M12.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M02.RawValue * jacobian.M10.RawValue + 32768L ) >> 16 ) ) * det + 32768L) >> coeff );
        result.M22.RawValue =  ( ( ( ( jacobian.M00.RawValue * jacobian.M11.RawValue + 32768L ) >> 16 ) - ( ( jacobian.M01.RawValue * jacobian.M10.RawValue + 32768L ) >> 16 ) ) * det + 32768L) >> coeff;
      }
    }

    /// <summary>
    /// Evaluates an arbitrary axis orthogonal to v, and normalizes it
    /// In Quantum the axis is chosen via the cross product of v with the up vector. 
    /// If v is perpendicular to the up vector, it falls back in using the forward vector instead
    /// </summary>
    /// <param name="v">The vector to which to compute an orthogonal axis</param>
    /// <returns>A normalized axis orthogonal to v</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private FPVector3 GetOrthogonalAxisNormalized(FPVector3 v)
    {
      // Normalize reports the length before normalizing through magnitude, which is zero when v is
      // parallel to Up or is itself zero.
      FPVector3 cross = FPVector3.Cross(a: v, b: FPVector3.Up);
      cross = FPVector3.Normalize(cross, out FP magnitude);
      if (magnitude.RawValue != 0) {
        return cross;
      }
      cross = FPVector3.Cross(a: v, b: FPVector3.Forward).Normalized;
      // No nonzero v is parallel to both Up and Forward, so a zero v is what makes this check
      // fail.
      Assert.Check(condition: cross.SqrMagnitude.RawValue != 0);
      return cross;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe FP ComputeCurrentHingeRelAngle(HingeJoint3D* hingeJoint, FPQuaternion rotJoint, FPQuaternion rotConnectedAnchor)
    {
      // Multiplying by _relRotRefInv makes relRot measure the rotation between the two bodies
      // relative to the stored reference.
      FPQuaternion rotHinge = rotConnectedAnchor * rotJoint.Inverted;
      FPQuaternion relRot = rotHinge * hingeJoint->_relRotRefInv;
      FPVector3 vecPart = new FPVector3(relRot.X, relRot.Y, relRot.Z);
      FP vecMag = vecPart.Magnitude;
      FP relW = relRot.W;
      // The sign of the vector part's projection on HingeAxisWorld multiplies w, so the angle is
      // signed around the hinge axis. At 90 degrees the vector part is 0.707 along the axis and w
      // is 0.707, so 2*atan2(0.707, 0.707) = pi/2. The same rotation about the opposite axis gives
      // 2*atan2(0.707, -0.707) = 3pi/2, which the wrap turns into -pi/2.
      FP currRelAngle = 2 * FPMath.Atan2(vecMag, FPMath.Sign(FPVector3.Dot(vecPart, HingeAxisWorld)) * relW);

      // Normalize the angle into the range [-Pi, Pi]
      if (currRelAngle < -FP.Pi) {
        currRelAngle += FP.PiTimes2;
      } else if (currRelAngle > FP.Pi) {
        // For a result in (pi, 2pi], one subtraction of 2pi brings it into range.
        currRelAngle -= FP.PiTimes2;
      }
      return currRelAngle;
    }
  }
}
