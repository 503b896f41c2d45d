/*
 * Computes narrow-phase contact between two 2D collider shapes and stores it in
 * CollisionResultInfo2D, a fixed-size value holding a penetration depth, a normal and up to two
 * contact points. Each Check overload turns its transforms into narrow data or polygons. It then
 * fills a zeroed local result through a Scene2D native routine when isNative is true, or a
 * NarrowChecks routine otherwise, and copies that result to its out parameter. An overload that
 * mirrors another's shape order calls that twin and negates its normal. GetPoint and
 * UpdateHitWithResult reduce the stored contact points to one averaged point.
 */
using System;
using Photon.Deterministic;
using static Quantum.Shape2D;

namespace Quantum.Physics2D {

  public partial struct CollisionResultInfo2D {
    /// <summary>
    /// UpdateHitWithResult negates the normal it copies when this is set; the Check overloads below
    /// never set it and negate Normal themselves instead.
    /// </summary>
    internal QBoolean InvertNormal;
    /// <summary>
    /// Zero in a default value and raised by AddContactPoint; outside the struct it is read through
    /// ContactPointsCount only.
    /// </summary>
    private Int32 _cpCount;
    public Int32 ContactPointsCount { get => _cpCount; }
    public FP Penetration;
    public FPVector2 Normal;
    /// <summary>
    /// 2 * 2 * sizeof(long) is 32 bytes, room for two FPVector2 values of two 8-byte FP each, which
    /// matches MAX_CONTACT_POINTS; the size is written out apart from that constant, so both must
    /// change together.
    /// </summary>
    private unsafe fixed byte _contactPoints[2 * 2 * sizeof(long)];

    internal const Int32 MAX_CONTACT_POINTS = 2;

    /// <summary>
    /// The contact points as an array of ContactPointsCount FPVector2 values.
    /// </summary>
    internal static unsafe FPVector2* ContactPoints(CollisionResultInfo2D* result) {
      // Reinterprets the fixed buffer in place, so writes through the returned pointer land in the
      // result itself and are valid only while *result stays where it is.
      return (FPVector2*)result->_contactPoints;
    }

    /// <summary>
    /// Appends a contact point; a result holds at most MAX_CONTACT_POINTS.
    /// </summary>
    internal static unsafe void AddContactPoint(CollisionResultInfo2D* result, FPVector2 point) {
      // The assertion reports the current count when a third point would be written into the
      // two-point buffer.
      Assert.Check(result->_cpCount < MAX_CONTACT_POINTS, result->_cpCount);
      // Stores at the current count and then increments it, so points keep the order in which they
      // were added.
      ContactPoints(result)[result->_cpCount++] = point;
    }

    /// <summary>
    /// Returns the mean of the stored contact points. Example: (0, 0) and (2, 4) sum to (2, 4) and
    /// divide by 2 to give (1, 2).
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
    /// Copies normal and penetration into hit, writes the mean of the contact points as its point,
    /// and flips the normal if InvertNormal is set; hit is changed in place and the same value is
    /// also returned.
    /// </summary>
    public static unsafe Hit UpdateHitWithResult(CollisionResultInfo2D* result, ref Hit hit) {
      hit.Normal = result->Normal;
      hit.OverlapPenetration = result->Penetration;
      // Cleared first because the loop below accumulates into it.
      hit.Point = default;
      for (int i = 0; i < result->ContactPointsCount; i++) {
        hit.Point += ContactPoints(result)[i];
      }

      hit.Point /= result->ContactPointsCount;
      // Runs after the copy, so only the hit's normal is negated and result->Normal is unchanged.
      if (result->InvertNormal) hit.Normal = -hit.Normal;
      return hit;
    }
  }

  /// <summary>
  /// Each Check returns the bool of the routine it picks and fills result from that routine's
  /// output.
  /// </summary>
  class CollisionChecks {
    internal static unsafe bool Check(CircleShape shapeA, CircleShape shapeB, 
      FPVector2 positionA, FPVector2 positionB, out CollisionResultInfo2D result, bool isNative = false) {
      // The routines write through a pointer, and a local's address can be taken directly while an
      // out parameter would need pinning, so the result is built here and copied out at the end.
      var info = default(CollisionResultInfo2D);
      // B goes in as the routine's first shape, so its first-to-second normal already runs from B
      // towards A and needs no negation.
      var collision = isNative 
        ? Scene2D.NativeCollision2DCircleCircle(shapeB.Radius, positionB, shapeA.Radius, positionA, 
          true, &info)
        : NarrowChecks.CircleCircle.Check(shapeB.Radius, positionB, shapeA.Radius, positionA, 
          true, &info);
      result = info;
      return collision;
    }

    // The overloads below follow the same convention as the circle-circle check: the reported
    // normal points from the second shape towards the first. Every narrow routine reports its
    // normal from its first shape (by routine name) towards its second, so a routine called in
    // the caller's order has its normal negated; an overload with the shapes swapped negates the
    // result of its twin.

    private static unsafe NarrowData2D CreateNarrow(Transform2D* transform) {
      // transform is dereferenced with no null check; Init gets the address of its Position and
      // its Rotation.
      var narrow = default(NarrowData2D);
      narrow.Init(&transform->Position, transform->Rotation);
      return narrow;
    }

    internal static unsafe bool Check(BoxShape boxShapeA, BoxShape boxShapeB,
      Transform2D* transformA, Transform2D* transformB, out CollisionResultInfo2D result, bool isNative = false) {
      var a = CreateNarrow(transformA);
      var b = CreateNarrow(transformB);
      var info = default(CollisionResultInfo2D);
      var collision = isNative
        ? Scene2D.NativeCollision2DBoxBox(boxShapeB.Extents, &b, boxShapeA.Extents, &a, true, &info)
        : NarrowChecks.BoxBox.Check(boxShapeB.Extents, &b, boxShapeA.Extents, &a, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CircleShape circleShape, BoxShape boxShape,
      FPVector2 circlePosition, Transform2D* boxTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var box = CreateNarrow(boxTransform);
      var info = default(CollisionResultInfo2D);
      // The native routine takes the box's extents and narrow data before the circle, while the
      // managed one takes both sizes first and then the box data and circle position; each call
      // must follow its own parameter order.
      var collision = isNative
        ? Scene2D.NativeCollision2DBoxCircle(boxShape.Extents, &box, circleShape.Radius, circlePosition, true, &info)
        : NarrowChecks.BoxCircle.Check(boxShape.Extents, circleShape.Radius, &box, circlePosition, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(BoxShape boxShape, CircleShape circleShape,
      Transform2D* boxTransform, FPVector2 circlePosition, out CollisionResultInfo2D result, bool isNative = false) {
      var collision = Check(circleShape, boxShape, circlePosition, boxTransform, out result, isNative);
      // Worked through: the circle-first twin reports box towards circle; negated, that becomes
      // circle towards box, from this overload's second shape to its first. Penetration and
      // contact points pass through unchanged.
      result.Normal = -result.Normal;
      return collision;
    }

    internal static unsafe bool Check(BoxShape boxShape, EdgeShape edgeShape,
      Transform2D* boxTransform, Transform2D* edgeTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var collision = Check(edgeShape, boxShape, edgeTransform, boxTransform, out result, isNative);
      result.Normal = -result.Normal;
      return collision;
    }

    internal static unsafe bool Check(EdgeShape edgeShape, BoxShape boxShape,
      Transform2D* edgeTransform, Transform2D* boxTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var box = CreateNarrow(boxTransform);
      var edge = CreateNarrow(edgeTransform);
      var info = default(CollisionResultInfo2D);
      // Called box then edge, the reverse of this overload's edge-then-box order, which yields the
      // second-to-first normal without negation.
      var collision = isNative
        ? Scene2D.NativeCollision2DBoxEdge(boxShape.Extents, &box, edgeShape.Extent, &edge, true, &info)
        : NarrowChecks.BoxEdge.Check(boxShape.Extents, edgeShape.Extent, &box, &edge, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CapsuleShape capsuleShape, BoxShape boxShape,
      Transform2D* capsuleTransform, Transform2D* boxTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var collision = Check(boxShape, capsuleShape, boxTransform, capsuleTransform, out result, isNative);
      result.Normal = -result.Normal;
      return collision;
    }

    internal static unsafe bool Check(BoxShape boxShape, CapsuleShape capsuleShape,
      Transform2D* boxTransform, Transform2D* capsuleTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var capsule = CreateNarrow(capsuleTransform);
      var box = CreateNarrow(boxTransform);
      var info = default(CollisionResultInfo2D);
      // The native routine takes the capsule's extent before its radius and the managed one radius
      // before extent; the other capsule calls use radius first on both paths, so a swapped pair
      // here would pass a radius as an extent.
      var collision = isNative
        ? Scene2D.NativeCollision2DCapsuleBox(capsuleShape.Extent, capsuleShape.Radius, &capsule, boxShape.Extents, &box, true, &info)
        : NarrowChecks.CapsuleBox.Check(capsuleShape.Radius, capsuleShape.Extent, boxShape.Extents, &capsule, &box, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CapsuleShape capsuleShapeA, CapsuleShape capsuleShapeB,
      Transform2D* capsuleTransformA, Transform2D* capsuleTransformB, out CollisionResultInfo2D result, bool isNative = false) {
      var a = CreateNarrow(capsuleTransformA);
      var b = CreateNarrow(capsuleTransformB);
      var info = default(CollisionResultInfo2D);
      var collision = isNative
        ? Scene2D.NativeCollision2DCapsuleCapsule(capsuleShapeB.Radius, capsuleShapeB.Extent, &b, capsuleShapeA.Radius, capsuleShapeA.Extent, &a, true, &info)
        : NarrowChecks.CapsuleCapsule.Check(capsuleShapeB.Radius, capsuleShapeB.Extent, &b, capsuleShapeA.Radius, capsuleShapeA.Extent, &a, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CapsuleShape capsuleShape, CircleShape circleShape,
      Transform2D* capsuleTransform, FPVector2 circlePosition, out CollisionResultInfo2D result, bool isNative = false) {
      var collision = Check(circleShape, capsuleShape, circlePosition, capsuleTransform, out result, isNative);
      result.Normal = -result.Normal;
      return collision;
    }

    internal static unsafe bool Check(CircleShape circleShape, CapsuleShape capsuleShape,
      FPVector2 circlePosition, Transform2D* capsuleTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var capsule = CreateNarrow(capsuleTransform);
      var info = default(CollisionResultInfo2D);
      // The routine takes the capsule first, reversing this overload's circle-then-capsule order,
      // so no negation follows.
      var collision = isNative
        ? Scene2D.NativeCollision2DCapsuleCircle(capsuleShape.Radius, capsuleShape.Extent, &capsule, circleShape.Radius, circlePosition, true, &info)
        : NarrowChecks.CapsuleCircle.Check(capsuleShape.Radius, capsuleShape.Extent, &capsule, circleShape.Radius, circlePosition, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CapsuleShape capsuleShape, EdgeShape edgeShape,
      Transform2D* capsuleTransform, Transform2D* edgeTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var collision = Check(edgeShape, capsuleShape, edgeTransform, capsuleTransform, out result, isNative);
      result.Normal = -result.Normal;
      return collision;
    }

    internal static unsafe bool Check(EdgeShape edgeShape, CapsuleShape capsuleShape,
      Transform2D* edgeTransform, Transform2D* capsuleTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var capsule = CreateNarrow(capsuleTransform);
      var edge = CreateNarrow(edgeTransform);
      var info = default(CollisionResultInfo2D);
      var collision = isNative
        ? Scene2D.NativeCollision2DCapsuleEdge(capsuleShape.Radius, capsuleShape.Extent, &capsule, edgeShape.Extent, &edge, true, &info)
        : NarrowChecks.CapsuleEdge.Check(capsuleShape.Radius, capsuleShape.Extent, &capsule, edgeShape.Extent, &edge, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CircleShape circleShape, EdgeShape edgeShape,
      FPVector2 circlePosition, Transform2D* edgeTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var collision = Check(edgeShape, circleShape, edgeTransform, circlePosition, out result, isNative);
      result.Normal = -result.Normal;
      return collision;
    }

    internal static unsafe bool Check(EdgeShape edgeShape, CircleShape circleShape,
      Transform2D* edgeTransform, FPVector2 circlePosition, out CollisionResultInfo2D result, bool isNative = false) {
      var edge = CreateNarrow(edgeTransform);
      var info = default(CollisionResultInfo2D);
      var collision = isNative
        ? Scene2D.NativeCollision2DCircleEdge(circleShape.Radius, circlePosition, edgeShape.Extent, &edge, true, &info)
        : NarrowChecks.CircleEdge.Check(circleShape.Radius, circlePosition, edgeShape.Extent, &edge, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(EdgeShape edgeShapeA, EdgeShape edgeShapeB,
      Transform2D* edgeTransformA, Transform2D* edgeTransformB, out CollisionResultInfo2D result, bool isNative = false) {
      var a = CreateNarrow(edgeTransformA);
      var b = CreateNarrow(edgeTransformB);
      var info = default(CollisionResultInfo2D);
      // B is the reference edge and A the incident one, as in the circle-circle order.
      var collision = isNative
        ? Scene2D.NativeCollision2DEdgeEdge(edgeShapeB.Extent, &b, edgeShapeA.Extent, &a, true, &info)
        : NarrowChecks.EdgeEdge.Check(edgeShapeB.Extent, edgeShapeA.Extent, &b, &a, true, &info);
      result = info;
      return collision;
    }

    internal static unsafe bool Check(CapsuleShape capsuleShape, ref PolygonCollider polygonAsset,
      Transform2D* capsuleTransform, Transform2D* polygonTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var capsule = CreateNarrow(capsuleTransform);
      var p = default(NarrowChecks.PolygonPolygon.Polygon);
      // Set builds the polygon from the asset and its transform, and the routine then works on
      // that built polygon rather than on the asset.
      p.Set(ref polygonAsset, polygonTransform);
      var info = default(CollisionResultInfo2D);
      var collision = isNative
        ? Scene2D.NativeCollision2DCapsulePolygon(capsuleShape.Radius, capsuleShape.Extent, &capsule, &p, true, &info)
        : NarrowChecks.CapsulePolygon.Check(capsuleShape.Radius, capsuleShape.Extent, &capsule, &p, true, &info);
      // The capsule-polygon routine gets the shapes in this overload's own order, so its
      // capsule-to-polygon normal is negated to polygon-to-capsule.
      info.Normal = -info.Normal;
      result = info;
      return collision;
    }

    internal static unsafe bool Check(EdgeShape edgeShape, ref PolygonCollider polygonAsset,
      Transform2D* edgeTransform, Transform2D* polygonTransform, out CollisionResultInfo2D result, bool isNative = false) {
      var edge = CreateNarrow(edgeTransform);
      var p = default(NarrowChecks.PolygonPolygon.Polygon);
      p.Set(ref polygonAsset, polygonTransform);
      var info = default(CollisionResultInfo2D);
      // The polygon-edge routine reports its normal from the polygon towards the edge already.
      var collision = isNative
        ? Scene2D.NativeCollision2DPolygonEdge(edgeShape.Extent, &edge, &p, true, &info)
        : NarrowChecks.PolygonEdge.Check(edgeShape.Extent, &edge, &p, true, &info);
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
      // As in the capsule case, the routine's circle-to-polygon normal is negated to
      // polygon-to-circle.
      info.Normal = -info.Normal;
      result = info;
      return collision;
    }

    /// <summary>
    /// The box is also converted into a Polygon, through the Set overload that takes the frame, so
    /// this pair runs through the general polygon-polygon routine; frame is used only for that
    /// conversion.
    /// </summary>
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
      // b is the routine's first polygon, matching the box-first order of this overload, hence the
      // negation.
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
      // Passing b before a makes the second polygon the routine's first, so the B-to-A normal
      // needs no negation, unlike the box-polygon overload above.
      var collision = isNative
        ? Scene2D.NativeCollision2DPolygonPolygon(&b, &a, true, &info)
        : NarrowChecks.PolygonPolygon.Check(&b, &a, true, &info);
      result = info;
      return collision;
    }
  }
}
