using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum.Physics3D
{
  public unsafe partial struct CollisionResultInfo3D
  {
    /// <summary>
    /// Number of contact points the buffer holds (96 bytes of 24-byte vectors).
    /// </summary>
    public const int MAX_CONTACT_POINTS = 4;

    /// <summary>
    /// The contact point buffer of the result; only the first ContactPointsCount entries are valid.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FPVector3* ContactPoints(CollisionResultInfo3D* result)
    {
      return (FPVector3*)result->_contactPoints;
    }

    /// <summary>
    /// Appends a contact point. Once the buffer is full (four points) further points are dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void AddContactPoint(CollisionResultInfo3D* result, FPVector3 point)
    {
      if (result->_cpCount >= MAX_CONTACT_POINTS)
      {
        return;
      }

      ContactPoints(result)[result->_cpCount] = point;
      result->_cpCount++;
    }
  }
}
