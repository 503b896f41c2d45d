namespace Quantum.Physics3D {
  using System;

  public unsafe partial class PhysicsEngine3D {
    /// <summary>
    /// Overlap of <paramref name="shapeA"/> at <paramref name="transformA"/> with the object a
    /// previous query hit: the hit's physics entry gives the other shape and its transform (for a
    /// compound child hit, the child shape), and a mesh or terrain hit gives the triangle
    /// <see cref="Hit3D.TriangleIndex"/> of the scene mesh. The hit is also the template of the
    /// overlap hits added to <paramref name="hits"/>, so they keep its entity or static collider.
    /// Returns whether the collection holds any hits; a hit whose object no longer exists in the
    /// physics scene adds nothing.
    /// </summary>
    Boolean CheckOverlap(FrameThreadSafe frame, HitCollection3D* hits, Shape3D* shapeA, Transform3D* transformA, Hit3D* hit) {
      if (hit->TryGetPhysicsEntry((Core.FrameBase)frame, out Entry3D* entryB) == false || entryB->Shape == null) {
        return hits->Count > 0;
      }

      var typeB = entryB->Shape->_type;
      if (typeB == Shape3DType.Mesh || typeB == Shape3DType.Terrain) {
        if (hit->TriangleIndex < 0) {
          return hits->Count > 0;
        }

        return CheckOverlap(frame, hits, shapeA, transformA, _sceneMesh.GetTriangle(hit->TriangleIndex), hit);
      }

      return CheckOverlap(frame, hits, shapeA, transformA, entryB->Shape, entryB->Transform3D, hit);
    }
  }
}
