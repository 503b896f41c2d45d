/*
 * Narrow-phase collision tests for pairs of 3D shapes. Each Check overload handles one pair of
 * shape kinds and builds the NarrowData3D the routine needs: boxes through InitBoxFromTransform,
 * capsules through InitRotation from position and rotation. It then calls either the Scene3D
 * native entry point or the managed NarrowChecks routine, chosen by isNative, with the same
 * arguments in the same order. The routine fills a zeroed local CollisionResultInfo3D through its
 * pointer, and that local is copied to the out parameter after any normal flip. Each mixed pair
 * has overloads for both argument orders, so a caller picks the one matching the order of its own
 * shapes.
 */
using Photon.Deterministic;

namespace Quantum.Physics3D
{
  internal class CollisionChecks
  {
    #region Private Methods

    #region Sphere
    /// <summary>
    /// Shape B is passed before shape A. Every overload keeps one normal convention relative to its
    /// caller's first and second shape. Where the routine gets the shapes in the reverse of the
    /// caller's order, as here and in Box-Box and Capsule-Capsule, its normal is used as returned.
    /// Where it gets them in the caller's order, the normal is negated afterwards.
    /// </summary>
    internal static unsafe bool Check(Shape3D.SphereShape shapeA, Shape3D.SphereShape shapeB,
                                      FPVector3 positionA, FPVector3 positionB,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      // Zeroed, so any field the routine does not write reads as default in the out result.
      var res = default(CollisionResultInfo3D);
      var col = false;
      // The trailing true is passed unchanged to whichever path runs.
      if (isNative)
        col = Scene3D.NativeCollision3DSphereSphere(shapeB.Radius, positionB, shapeA.Radius, positionA, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.SphereSphere.Check(shapeB.Radius, positionB, shapeA.Radius, positionA, true, &res);

      // The out parameter is assigned on every path, whether or not the shapes touch.
      result = res;
      return col;
    }

    /// <summary>
    /// Sphere then box is the same order the SphereBox routine takes, so the normal is negated. The
    /// Box-Sphere overload below runs the same test without the flip, so the two return opposite
    /// normals for the same pair.
    /// </summary>
    internal static unsafe bool Check(Shape3D.SphereShape sphereShape, Shape3D.BoxShape boxShape,
                                      FPVector3 spherePosition, Transform3D* boxTransform,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);
      // The shape parameter is a by-value copy, so this pointer refers to that local copy,
      // combined with the box's transform.
      NarrowData3D.InitBoxFromTransform(&data, &boxShape, boxTransform);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DSphereBox(sphereShape.Radius, spherePosition, boxShape.Extents, &data, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.SphereBox.Check(sphereShape.Radius, spherePosition, boxShape.Extents, &data, true, &res);

      res.Normal = -res.Normal;
      result = res;
      return col;
    }

    /// <summary>
    /// Box first is the reverse of the routine's sphere-then-box order, so its normal is kept.
    /// </summary>
    internal static unsafe bool Check(Shape3D.BoxShape boxShape, Shape3D.SphereShape sphereShape,
                                      Transform3D* boxTransform, FPVector3 spherePosition,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);
      NarrowData3D.InitBoxFromTransform(&data, &boxShape, boxTransform);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DSphereBox(sphereShape.Radius, spherePosition, boxShape.Extents, &data, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.SphereBox.Check(sphereShape.Radius, spherePosition, boxShape.Extents, &data, true, &res);

      result = res;
      return col;
    }

    /// <summary>
    /// The CapsuleSphere routine takes the capsule first, the reverse of this overload, so no flip
    /// is applied. Capsule data holds only position and rotation, while radius and extent travel as
    /// separate arguments.
    /// </summary>
    internal static unsafe bool Check(Shape3D.SphereShape sphereShape, Shape3D.CapsuleShape capsuleShape,
                                      FPVector3 sphereposition, Transform3D* capsuleTransform,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);

      NarrowData3D.InitRotation(&data, capsuleTransform->Position, capsuleTransform->Rotation);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DCapsuleSphere(capsuleShape.Radius, capsuleShape.Extent, sphereShape.Radius, &data, sphereposition, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.CapsuleSphere.Check(capsuleShape.Radius, capsuleShape.Extent, sphereShape.Radius, &data, sphereposition, true, &res);

      result = res;
      return col;
    }

    internal static unsafe bool Check(Shape3D.CapsuleShape capsuleShape, Shape3D.SphereShape sphereShape,
                                      Transform3D* capsuleTransform, FPVector3 sphereposition,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);

      NarrowData3D.InitRotation(&data, capsuleTransform->Position, capsuleTransform->Rotation);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DCapsuleSphere(capsuleShape.Radius, capsuleShape.Extent, sphereShape.Radius, &data, sphereposition, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.CapsuleSphere.Check(capsuleShape.Radius, capsuleShape.Extent, sphereShape.Radius, &data, sphereposition, true, &res);

      // Capsule first matches the routine's order, so the normal is negated to keep the shared
      // convention.
      res.Normal = -res.Normal;
      result = res;
      return col;
    }
    #endregion

    #region Sphere - Triangle
    /// <summary>
    /// The triangle is read in place through its pointer, and smoothSphereMeshCollision is
    /// forwarded unchanged. Sphere then triangle matches the routine's order, hence the negation
    /// below.
    /// </summary>
    internal static unsafe bool Check(Shape3D.SphereShape sphereShape, TriangleCCW* tri, FPVector3 spherePosition, bool smoothSphereMeshCollision,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DSphereTriangle(sphereShape.Radius, spherePosition, tri, true, smoothSphereMeshCollision, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.SphereTriangle.Check(sphereShape.Radius, spherePosition, tri, true, smoothSphereMeshCollision, &res);

      res.Normal = -res.Normal;
      result = res;
      return col;
    }
    #endregion

    #region Box - Box
    internal static unsafe bool Check(Shape3D.BoxShape boxShapeA, Shape3D.BoxShape boxShapeB,
                                      Transform3D* transformA, Transform3D* transformB,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      // Each box gets its own NarrowData3D. B's extents and data go first, reversed from the
      // caller, so the normal is not flipped.
      var data = default(NarrowData3D);
      NarrowData3D.InitBoxFromTransform(&data, &boxShapeA, transformA);
      var data2 = default(NarrowData3D);
      NarrowData3D.InitBoxFromTransform(&data2, &boxShapeB, transformB);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DBoxBox(boxShapeB.Extents, boxShapeA.Extents, &data2, &data, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.BoxBox.Check(boxShapeB.Extents, boxShapeA.Extents, &data2, &data, true, &res);

      result = res;
      return col;
    }
    #endregion

    #region Box - Capsule
    /// <summary>
    /// The CapsuleBox routine takes the capsule's extent, radius and data before the box's, so box
    /// first here is the reverse and the normal is kept. The capsule arguments come as extent then
    /// radius, unlike the capsule-sphere routines, which take radius then extent.
    /// </summary>
    internal static unsafe bool Check(Shape3D.BoxShape boxShape, Shape3D.CapsuleShape capsuleShape,
                                      Transform3D* boxTransform, Transform3D* capsuleTransform,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);
      NarrowData3D.InitBoxFromTransform(&data, &boxShape, boxTransform);
      var data2 = default(NarrowData3D);
      NarrowData3D.InitRotation(&data2, capsuleTransform->Position, capsuleTransform->Rotation);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DCapsuleBox(capsuleShape.Extent, capsuleShape.Radius, boxShape.Extents, &data2, &data, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.CapsuleBox.Check(capsuleShape.Extent, capsuleShape.Radius, boxShape.Extents, &data2, &data, true, &res);

      result = res;
      return col;
    }

    internal static unsafe bool Check(Shape3D.CapsuleShape capsuleShape, Shape3D.BoxShape boxShape,
                                      Transform3D* capsuleTransform, Transform3D* boxTransform,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);
      NarrowData3D.InitBoxFromTransform(&data, &boxShape, boxTransform);
      var data2 = default(NarrowData3D);
      NarrowData3D.InitRotation(&data2, capsuleTransform->Position, capsuleTransform->Rotation);

      var res = default(CollisionResultInfo3D);
      var col = false;

      if (isNative)
        col = Scene3D.NativeCollision3DCapsuleBox(capsuleShape.Extent, capsuleShape.Radius, boxShape.Extents, &data2, &data, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.CapsuleBox.Check(capsuleShape.Extent, capsuleShape.Radius, boxShape.Extents, &data2, &data, true, &res);

      // Capsule first matches the routine, so the normal is negated, giving the opposite of the
      // Box-Capsule overload's normal for the same pair.
      res.Normal = -res.Normal;
      result = res;
      return col;
    }

    #endregion

    #region Box - Triangle
    /// <summary>
    /// Box then triangle matches the BoxTriangle routine's order, so the normal is negated below.
    /// This overload takes no smoothing flag.
    /// </summary>
    internal static unsafe bool Check(Shape3D.BoxShape boxShape, Transform3D* boxTransform, TriangleCCW* tri,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);
      NarrowData3D.InitBoxFromTransform(&data, &boxShape, boxTransform);

      var res = default(CollisionResultInfo3D);
      var col = false;

      if (isNative)
        col = Scene3D.NativeCollision3DBoxTriangle(boxShape.Extents, &data, tri, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.BoxTriangle.Check(boxShape.Extents, &data, tri, true, &res);

      res.Normal = -res.Normal;
      result = res;
      return col;
    }
    #endregion

    #region Capsule - Capsule
    /// <summary>
    /// Each capsule gets its own NarrowData3D. Capsule B's extent, radius and data go first,
    /// reversed from the caller, so there is no flip.
    /// </summary>
    internal static unsafe bool Check(Shape3D.CapsuleShape capsuleShapeA, Shape3D.CapsuleShape capsuleShapeB,
                                      Transform3D* capsuleTransformA, Transform3D* capsuleTransformB,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);
      NarrowData3D.InitRotation(&data, capsuleTransformA->Position, capsuleTransformA->Rotation);
      var data2 = default(NarrowData3D);
      NarrowData3D.InitRotation(&data2, capsuleTransformB->Position, capsuleTransformB->Rotation);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DCapsuleCapsule(capsuleShapeB.Extent, capsuleShapeB.Radius, capsuleShapeA.Extent, capsuleShapeA.Radius, &data2, &data, true, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.CapsuleCapsule.Check(capsuleShapeB.Extent, capsuleShapeB.Radius, capsuleShapeA.Extent, capsuleShapeA.Radius, &data2, &data, true, &res);

      result = res;
      return col;
    }
    #endregion

    #region Capsule - Triangle
    /// <summary>
    /// Radius comes before extent here, then data, triangle and the smoothing flag. Capsule then
    /// triangle matches this overload's order, so the normal is negated.
    /// </summary>
    internal static unsafe bool Check(Shape3D.CapsuleShape capsuleShape, Transform3D* cpasuleTransform, TriangleCCW* tri, bool smoothSphereMeshCollision,
                                      out CollisionResultInfo3D result, bool isNative = false)
    {
      var data = default(NarrowData3D);
      NarrowData3D.InitRotation(&data, cpasuleTransform->Position, cpasuleTransform->Rotation);

      var res = default(CollisionResultInfo3D);
      var col = false;
      if (isNative)
        col = Scene3D.NativeCollision3DCapsuleTriangle(capsuleShape.Radius, capsuleShape.Extent, &data, tri, true, smoothSphereMeshCollision, &res);
      else
        col = Quantum.Physics3D.NarrowChecks.CapsuleTriangle.Check(capsuleShape.Radius, capsuleShape.Extent, &data, tri, true, smoothSphereMeshCollision, &res);

      res.Normal = -res.Normal;
      result = res;
      return col;
    }
    #endregion
  }

  #endregion
}
