namespace Quantum.Physics3D {
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  unsafe partial struct NarrowData3D {

    /// <summary>
    /// Fills the narrow data of a shape placed at <paramref name="pos"/> with rotation
    /// <paramref name="rot"/>. The shape's own local transform (its offset inside a collider or a
    /// compound) is applied on top, and a box also gets its edges and planes.
    /// A zeroed local rotation counts as identity, so shapes built without a LocalTransform work.
    /// </summary>
    public static void InitFromTransform(NarrowData3D* narrow, Shape3D* shape, FPVector3 pos, FPQuaternion rot) {
      Assert.Check(shape != null);

      // A compound overlaps LocalTransform with its own data, so only leaf shapes carry an offset.
      if (shape->_type != Shape3DType.Compound) {
        var local = shape->LocalTransform;

        if (local.Position.X.RawValue != 0 || local.Position.Y.RawValue != 0 || local.Position.Z.RawValue != 0) {
          pos += rot * local.Position;
        }

        if (FPQuaternion.IsZero(local.Rotation) == false && FPQuaternion.IsIdentity(local.Rotation) == false) {
          rot = rot * local.Rotation;
        }
      }

      InitRotation(narrow, pos, rot);

      if (shape->_type == Shape3DType.Box) {
        InitBox(narrow, &shape->Box);
      }
    }

    /// <summary>
    /// Computes the box edges and face planes around the box centre, once in the box's local space
    /// (BoxEdges, BoxPlanes) and once turned by the rotation that <see cref="InitRotation"/> stored
    /// (BoxEdgesRotated, BoxPlanesRotated). InitRotation has to run first.
    /// </summary>
    public static void InitBox(NarrowData3D* narrow, Shape3D.BoxShape* shape) {
      Assert.Check(shape != null);

      var e = shape->_extents;

      // the eight corners: bottom (y = -e) then top (y = +e), counter-clockwise seen from above
      var c0 = new FPVector3(-e.X, -e.Y, -e.Z);
      var c1 = new FPVector3( e.X, -e.Y, -e.Z);
      var c2 = new FPVector3( e.X, -e.Y,  e.Z);
      var c3 = new FPVector3(-e.X, -e.Y,  e.Z);
      var c4 = new FPVector3(-e.X,  e.Y, -e.Z);
      var c5 = new FPVector3( e.X,  e.Y, -e.Z);
      var c6 = new FPVector3( e.X,  e.Y,  e.Z);
      var c7 = new FPVector3(-e.X,  e.Y,  e.Z);

      InitEdges(ref narrow->BoxEdges, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, ref c7);
      InitPlanes(ref narrow->BoxPlanes, ref e, FPVector3.Right, FPVector3.Up, FPVector3.Forward);

      c0 = rotateFromLocalToWorld(ref *narrow, c0);
      c1 = rotateFromLocalToWorld(ref *narrow, c1);
      c2 = rotateFromLocalToWorld(ref *narrow, c2);
      c3 = rotateFromLocalToWorld(ref *narrow, c3);
      c4 = rotateFromLocalToWorld(ref *narrow, c4);
      c5 = rotateFromLocalToWorld(ref *narrow, c5);
      c6 = rotateFromLocalToWorld(ref *narrow, c6);
      c7 = rotateFromLocalToWorld(ref *narrow, c7);

      InitEdges(ref narrow->BoxEdgesRotated, ref c0, ref c1, ref c2, ref c3, ref c4, ref c5, ref c6, ref c7);
      InitPlanes(ref narrow->BoxPlanesRotated, ref e, narrow->RotatedRight, narrow->RotatedUp, narrow->RotatedForward);
    }

    static void InitEdges(ref CustomEdgesBox edges,
                          ref FPVector3 c0, ref FPVector3 c1, ref FPVector3 c2, ref FPVector3 c3,
                          ref FPVector3 c4, ref FPVector3 c5, ref FPVector3 c6, ref FPVector3 c7) {
      // bottom ring
      edges.e_00 = new CustomLine(ref c0, ref c1);
      edges.e_01 = new CustomLine(ref c1, ref c2);
      edges.e_02 = new CustomLine(ref c2, ref c3);
      edges.e_03 = new CustomLine(ref c3, ref c0);
      // top ring
      edges.e_04 = new CustomLine(ref c4, ref c5);
      edges.e_05 = new CustomLine(ref c5, ref c6);
      edges.e_06 = new CustomLine(ref c6, ref c7);
      edges.e_07 = new CustomLine(ref c7, ref c4);
      // verticals
      edges.e_08 = new CustomLine(ref c0, ref c4);
      edges.e_09 = new CustomLine(ref c1, ref c5);
      edges.e_10 = new CustomLine(ref c2, ref c6);
      edges.e_11 = new CustomLine(ref c3, ref c7);
    }

    static void InitPlanes(ref CustomPlanesBox planes, ref FPVector3 extents, FPVector3 right, FPVector3 up, FPVector3 forward) {
      planes.p_0 = CreateFacePlane(right, extents.X);
      planes.p_1 = CreateFacePlane(-right, extents.X);
      planes.p_2 = CreateFacePlane(up, extents.Y);
      planes.p_3 = CreateFacePlane(-up, extents.Y);
      planes.p_4 = CreateFacePlane(forward, extents.Z);
      planes.p_5 = CreateFacePlane(-forward, extents.Z);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static CustomPlane CreateFacePlane(FPVector3 normal, FP extent) {
      var point = normal * extent;
      var plane = new CustomPlane(ref normal, ref point);
      plane.distance = extent;
      return plane;
    }
  }
}
