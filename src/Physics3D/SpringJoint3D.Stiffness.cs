using Photon.Deterministic;

namespace Quantum.Physics3D
{
  public unsafe partial struct SpringJoint3D
  {
    /// <summary>
    /// Converts an oscillation frequency (Hz) and a damping ratio into spring stiffness and damping
    /// coefficients for the effective mass of the two bodies: stiffness = m * w^2 and
    /// damping = 2 * m * dampingRatio * w, with w = 2 * Pi * frequency. A missing (null) or
    /// kinematic body counts as infinitely heavy, so the other body's mass alone is used; with no
    /// movable body both results are zero.
    /// </summary>
    public static void ComputeStiffness(FP frequency, FP dampingRatio, PhysicsBody3D* jointBody, PhysicsBody3D* connectedBody, out FP stiffness, out FP damping)
    {
      FP massA = jointBody != null && jointBody->IsKinematic == false ? jointBody->Mass : FP._0;
      FP massB = connectedBody != null && connectedBody->IsKinematic == false ? connectedBody->Mass : FP._0;
      PhysicsCommon.ComputeSpringStiffness(frequency, dampingRatio, massA, massB, out stiffness, out damping);
    }
  }
}
