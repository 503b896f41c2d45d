/*
 * Holds a collision manifold (penetration, normal and a fixed-size set of contact points) and
 * reduces it to one averaged point for a Hit3D.
 */
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum.Physics3D
{
  /// <summary>
  /// Additional infos about collisions (builts a manifold).
  /// </summary>
  public unsafe partial struct CollisionResultInfo3D
  {
    //additional handling of normal
    internal QBoolean InvertNormal;

    #region Members

    private int _cpCount;

    public int ContactPointsCount
    {
      get { return _cpCount; }
    }

    public FP Penetration;

    public FPVector3 Normal;

    /// <summary>
    /// 96 bytes, room for four FPVector3 values of 24 bytes each.
    /// </summary>
    private fixed byte _contactPoints[96];

    public static FPVector3 GetPoint(CollisionResultInfo3D* result)
    {
      var point = new FPVector3();
      for (int idx = 0; idx < result->ContactPointsCount; idx++)
      {
        point += ContactPoints(result)[idx];
      }
      // Mean of the contact points, which assumes at least one contact.
      point /= result->ContactPointsCount;
      return point;
    }

    #endregion

    #region Methods

    public static Hit3D UpdateHitWithResult(CollisionResultInfo3D* result, ref Hit3D hit)
    {
      hit.Normal = result->Normal;
      hit.OverlapPenetration = result->Penetration;
      hit.Point = default;
      for (int idx = 0; idx < result->ContactPointsCount; idx++)
      {
        hit.Point += ContactPoints(result)[idx];
      }
      hit.Point /= result->ContactPointsCount;
      // InvertNormal flips only the hit's normal; the result's own Normal is left as is.
      if (result->InvertNormal)
      {
        hit.Normal = -hit.Normal;
      }
      return hit;
    }

    #endregion
  }
}
