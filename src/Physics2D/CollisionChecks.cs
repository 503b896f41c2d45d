using System;
using Photon.Deterministic;
using static Quantum.Physics2D.Shape2D;

namespace Quantum.Physics2D {

  public partial struct CollisionResultInfo2D {
    internal QBoolean InvertNormal;
    private Int32 _cpCount;
    public Int32 ContactPointsCount { get => _cpCount; }
    public FP Penetration;
    public FPVector2 Normal;
    /// <summary>
    /// Room for two FPVector2 points of two long components each, 32 bytes.
    /// </summary>
    private unsafe fixed byte _contactPoints[2 * 2 * sizeof(long)];
    /// <summary>
    /// Averages the contact points; one point is returned as is. With a count of zero the division
    /// by ContactPointsCount is reached.
    /// </summary>
    public static unsafe FPVector2 GetPoint(CollisionResultInfo2D* result) {
      var points = ContactPoints(result);
      if (result->ContactPointsCount == 1)
        return *points;
      FPVector2 point = default;
      for (int i = 0; i < result->ContactPointsCount; i++) {
        point += points[i];
      }
      point /= result->ContactPointsCount;
      return point;
    }

    /// <summary>
    /// Hit.Point becomes the mean contact point, and the normal is flipped when InvertNormal is set
    /// so it points the way the caller expects.
    /// </summary>
    public static unsafe Hit UpdateHitWithResult(CollisionResultInfo2D* result, ref Hit hit) {
      hit.Normal = result->Normal;
      hit.OverlapPenetration = result->Penetration;
      hit.Point = default;
      for (int i = 0; i < result->ContactPointsCount; i++) {
        hit.Point += ContactPoints(result)[i];
      }

      hit.Point /= result->ContactPointsCount;
      if (result->InvertNormal) hit.Normal = -hit.Normal;
      return hit;
    }
  }

  class CollisionChecks {
    internal static unsafe bool Check(CircleShape shapeA, CircleShape shapeB, 
      FPVector2 positionA, FPVector2 positionB, out CollisionResultInfo2D result, bool isNative = false) {
      var info = default(CollisionResultInfo2D);
      // Shapes are passed in B, A order, which sets the direction of the reported normal; both the
      // native and managed paths take the same argument order.
      var collision = isNative 
        ? Scene2D.NativeCollision2DCircleCircle(shapeB.Radius, positionB, shapeA.Radius, positionA, 
          true, &info)
        : NarrowChecks.CircleCircle.Check(shapeB.Radius, positionB, shapeA.Radius, positionA, 
          true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CircleShape circleShape, ref PolygonCollider polygonAsset,
      FPVector2 circlePosition, Transform2D* polygonTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var p = default(NarrowChecks.PolygonPolygon.Polygon);
      p.Set(ref polygonAsset, polygonTransform);
      var info = default(CollisionResultInfo2D);
      var collision = isNative
        ? Scene2D.NativeCollision2DCirclePolygon(circleShape.Radius, circlePosition, &p, true, &info)
        : NarrowChecks.CirclePolygon.Check(circleShape.Radius, circlePosition, &p, true, &info);
      // The circle-polygon test yields a normal facing the other way from what callers of this
      // overload use, so it is negated after either path.
      info.Normal = -info.Normal;
      result = info;
      return collision;
    }

    internal static unsafe bool Check(FrameThreadSafe frame, BoxShape boxShape, 
      ref PolygonCollider polygonAsset, Transform2D* boxTransform, Transform2D* polygonTransform,
      out CollisionResultInfo2D result, bool isNative = false) {
      var b = default(NarrowChecks.PolygonPolygon.Polygon);
      var p = default(NarrowChecks.PolygonPolygon.Polygon);
      b.Set(frame, boxShape, boxTransform);
      p.Set(ref polygonAsset, polygonTransform);
      var info = default(CollisionResultInfo2D);
      var collision = isNative
        ? Scene2D.NativeCollision2DPolygonPolygon(&b, &p, true, &info)
        : NarrowChecks.PolygonPolygon.Check(&b, &p, true, &info);
      // Negated for the same reason as in the circle-polygon check, after either path.
      info.Normal = -info.Normal;
      result = info;
      return collision;
    }

    internal static unsafe bool Check(ref PolygonCollider polygonAssetA, ref PolygonCollider polygonAssetB, 
      Transform2D* polygonTransformA, Transform2D* polygonTransformB, out CollisionResultInfo2D result, 
      bool isNative = false) {
      var a = default(NarrowChecks.PolygonPolygon.Polygon);
      var b = default(NarrowChecks.PolygonPolygon.Polygon);
      a.Set(ref polygonAssetA, polygonTransformA);
      b.Set(ref polygonAssetB, polygonTransformB);
      var info = default(CollisionResultInfo2D);
      // The polygons are passed as b then a, which sets the normal's direction; unlike the other
      // polygon checks, the normal is not negated here.
      var collision = isNative
        ? Scene2D.NativeCollision2DPolygonPolygon(&b, &a, true, &info)
        : NarrowChecks.PolygonPolygon.Check(&b, &a, true, &info);
      result = info;
      return collision;
    }
  }
}
