namespace Quantum {
  using System.Diagnostics;
  using Photon.Deterministic;

  //! Exposes debug drawing methods for 2d and 3d shapes.
  public static class Draw {
    // Handles for the debug drawing methods. If they remain as null the method calls do nothing.
    static System.Action<DebugRay> _drawRay;
    static System.Action<DebugLine> _drawLine;
    static System.Action<DebugCircle> _drawCircle;
    static System.Action<DebugSphere> _drawSphere;
    static System.Action<DebugRectangle> _drawRectangle;
    static System.Action<DebugBox> _drawBox;
    static System.Action<DebugCapsule> _drawCapsule;
    static System.Action _clear;

    public struct DebugRay {
      public FPVector3           Origin;
      public FPVector3           Direction;
      public ColorRGBA           Color;
    }

    public struct DebugLine {
      public FPVector3           Start;
      public FPVector3           End;
      public ColorRGBA           Color;
    }

    public struct DebugSphere {
      public FP                  Radius;
      public FPVector3           Center;
      public ColorRGBA           Color;
      public bool                Wire;
    }

    public struct DebugCircle {
      public FP                  Radius;
      public FPVector3           Center;
      public FPQuaternion        Rotation;
      public ColorRGBA           Color;
      public bool                Wire;
    }

    public struct DebugBox {
      public FPVector3           Size;
      public FPVector3           Center;
      public FPQuaternion        Rotation;
      public ColorRGBA           Color;
      public bool                Wire;
    }

    public struct DebugRectangle {
      public FPVector3           Size;
      public FPVector3           Center;
      public FPQuaternion        Rotation;
      public ColorRGBA           Color;
      public bool                Wire;
    }
    
    public struct DebugCapsule {
      public FPVector3           Center;
      public FPQuaternion        Rotation;
      public FP                  Extent;
      public FP                  Radius;
      public FP                  Height => (Extent + Radius) * 2;
      public FP                  Diameter => Radius + Radius;
      public ColorRGBA           Color;
      public bool                Wire;
      public bool                Is2D;
    }

    //! Called once by the view layer, stores the method pointers to the implementations.
    public static void Init(System.Action<DebugRay>       drawRay,
                            System.Action<DebugLine>      drawLine,
                            System.Action<DebugCircle>    drawCircle,
                            System.Action<DebugSphere>    drawSphere,
                            System.Action<DebugRectangle> drawRectangle,
                            System.Action<DebugBox>       drawBox, 
                            System.Action<DebugCapsule>   drawCapsule,
                            System.Action                 clear) {
      _drawRay = drawRay;
      _drawLine = drawLine;
      _drawCircle = drawCircle;
      _drawSphere = drawSphere;
      _drawRectangle = drawRectangle;
      _drawBox = drawBox;
      _drawCapsule = drawCapsule;
      _clear = clear;
    }

    //! Called once by the view layer, stores the method pointers to the implementations.
    [System.Obsolete("Use the Init method with the capsule drawer")]
    public static void Init(System.Action<DebugRay>       drawRay,
                            System.Action<DebugLine>      drawLine,
                            System.Action<DebugCircle>    drawCircle,
                            System.Action<DebugSphere>    drawSphere,
                            System.Action<DebugRectangle> drawRectangle,
                            System.Action<DebugBox>       drawBox,
                            System.Action                 clear) {
      _drawRay = drawRay;
      _drawLine = drawLine;
      _drawCircle = drawCircle;
      _drawSphere = drawSphere;
      _drawRectangle = drawRectangle;
      _drawBox = drawBox;
      // This overload has no capsule drawer, so capsule draws become no-ops.
      _drawCapsule = null;
      _clear = clear;
    }

    //! Sets all method pointers to null.
    public static void Reset() {
      _drawRay = null;
      _drawLine = null;
      _drawCircle = null;
      _drawSphere = null;
      _drawRectangle = null;
      _drawBox = null;
      _drawCapsule = null;
      _clear = null;
    }

    //! Not used by the Quantum core, but provided for completeness if the view layer should want to clear the debug draws.
    public static void Clear() {
      if (_clear == null) return;
      _clear();
    }

    //! The entry point from Physics callbacks to draw shapes.
    [Conditional("DEBUG")]
    public static unsafe void Shape(Core.FrameBase f, ref Shape2D shape, FPVector2 center, FP? rotation = null, ColorRGBA? color = null, bool wire = false) {
      // Compound shapes skip the local transform here; each child applies its own when it
      // recurses, so the parent rotation is passed through unchanged.
      if (shape.Type != Shape2DType.Compound) {
        // Apply the shape local transform
        if (rotation == null) rotation = FP._0;
        // A missing rotation counts as zero radians, so the local offset and local rotation still
        // apply.
        var rot = (FP)rotation;

        if (shape.LocalTransform.Position != default) {
          // Rotate local transform position
          var cos = FPMath.Cos(rot);
          var sin = FPMath.Sin(rot);

          // Standard 2D rotation of the local offset by rot radians, e.g. offset (1,0) at rot =
          // pi/2 becomes (0,1) before it is added to the center.
          var position = new FPVector2(cos * shape.LocalTransform.Position.X - sin * shape.LocalTransform.Position.Y,
                                       sin * shape.LocalTransform.Position.X + cos * shape.LocalTransform.Position.Y);

          center += position;
        }

        // Rotation is additive in 2D, so the shape's local angle is simply added to the caller's
        // angle.
        rotation = shape.LocalTransform.Rotation + rot;
      }
      
        switch (shape.Type) {
          case Shape2DType.Circle:
            Circle(center, shape.Circle.Radius, color, wire);
            break;

          case Shape2DType.Polygon: {
              // Polygon vertices come from the asset's runtime buffer and are turned by the
              // rotation and moved to center; nothing is drawn when the asset is missing or its
              // runtime data is not valid.
              var data = f.FindAsset<PolygonCollider>(shape.Polygon.AssetRef.Id);
              if (!data.IsNull() && data.RuntimeData.IsValid) {
                var verts = data.RuntimeData.VerticesBuffer;
                FPMath.SinCos(rotation ?? FP._0, out var sin, out var cos);
                for (int i = 0; i < data.Vertices.Length; ++i) {
                  // The modulo wraps the last vertex back to the first, closing the outline.
                  Line(center + FPVector2.Rotate(verts[i], sin, cos), center + FPVector2.Rotate(verts[(i + 1) % data.Vertices.Length], sin, cos), color);
                }
              }
            }
            break;

          case Shape2DType.Box:
            // Box extents are half sizes; the rectangle takes the full size.
            Rectangle(center, shape.Box.Extents * 2, rotation ?? FP._0, color, wire);
            break;

          case Shape2DType.Edge: {
              var rot = rotation ?? FP._0;
              // Edges are drawn as a flat rectangle along their local X axis, twice the edge extent
              // long (the extent is half the length, like a box's extents); the rotation turns the
              // rectangle.
              var size = FPVector2.Right * shape.Edge.Extent * 2;
              Rectangle(center, size, rot, color, wire);
            }
            break;

          case Shape2DType.Compound: {
              if (shape.Compound.GetShapes(f, out var shapes, out var count)) {
                for (int i = 0; i < count; ++i) {
                  var child = shapes[i];
                  // Each child gets the parent center and rotation, then applies its own local
                  // transform in the recursive call.
                  Shape(f, ref child, center, rotation, color, wire);
                }
              }
            }
            break;

          case Shape2DType.Capsule:
            // 2D capsules are drawn in the XZ plane with the combined rotation turned into a yaw.
            Capsule(center, shape.Capsule, rotation, color, wire);
            break;

          case Shape2DType.None:
            Log.Warn("Trying to draw a shape with type None");
            break;
        }
    }

    //! The entry point from Physics callbacks to draw shapes.
    [Conditional("DEBUG")]
    public static unsafe void Shape(Core.FrameBase f, ref Shape3D shape, FPVector3 center, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (shape.Type != Shape3DType.Compound) {
        // Apply the shape local transform
        if (rotation == null) rotation = FPQuaternion.Identity;
        // A missing rotation counts as identity, so the local position and rotation still apply.
        var rot = (FPQuaternion)rotation;

        if (shape.LocalTransform.Position != default) {
          // Rotate local transform position
          center += rot * (shape.LocalTransform.Position);
        }

        // The local rotation is combined with the caller's rotation before drawing; quaternion
        // products are order dependent, so swapping the arguments changes the result.
        rotation = FPQuaternion.Product(shape.LocalTransform.Rotation, rot);
      }

      switch (shape.Type) {
        case Shape3DType.Sphere:
          Sphere(center, shape.Sphere.Radius, color, wire);
          break;

        case Shape3DType.Box:
          // Box extents are half sizes; Quad doubles them into a full size.
          Quad(center, shape.Box.Extents, rotation ?? FPQuaternion.Identity, color, wire);
          break;

        case Shape3DType.Capsule:
          // Extent and radius are passed separately; Capsule raises the extent to at least the
          // radius.
          Capsule(center, shape.Capsule.Extent, shape.Capsule.Radius, rotation, color, wire);
          break;

        case Shape3DType.Compound: {
            if (shape.Compound.GetShapes(f, out var shapes, out var count)) {
              for (int i = 0; i < count; ++i) {
                var child = shapes[i];
                // Children get the parent center and rotation unchanged and apply their own local
                // transforms when they recurse.
                Shape(f, ref child, center, rotation, color, wire);
              }
            }
          }
          break;

        case Shape3DType.Mesh: {
            Log.Warn("Mesh shapes are not supported by the debug draw system");
          }
          break;

        case Shape3DType.Terrain: {
            Log.Warn("Terrain shapes are not supported by the debug draw system");
          }
          break;

        case Shape3DType.None:
          Log.Warn("Trying to draw a shape with type None");
          break;
      }
    }

    //! Draws a 2d ray in the XZ plane.
    [Conditional("DEBUG")]
    public static void Ray(FPVector2 origin, FPVector2 direction, ColorRGBA? color = null) {
      // Every draw method returns silently until Init has supplied a handler, and again after
      // Reset.
      if (_drawRay == null) return;
      // 2D vectors are lifted to 3D with Y = 0, so X maps to X and Y maps to Z.
      _drawRay(new DebugRay { Origin = origin.XOY, Direction = direction.XOY, Color = color ?? ColorRGBA.Cyan });
    }
    
    //! Draws a 3d ray.
    [Conditional("DEBUG")]
    public static void Ray(FPVector3 origin, FPVector3 direction, ColorRGBA? color = null) {
      if (_drawRay == null) return;
      _drawRay(new DebugRay { Origin = origin, Direction = direction, Color = color ?? ColorRGBA.Cyan });
    }

    //! Draws a 2d line.
    [Conditional("DEBUG")]
    public static void Line(FPVector2 start, FPVector2 end, ColorRGBA? color = null) {
      if (_drawLine == null) return;
      _drawLine(new DebugLine { Start = start.XOY, End = end.XOY, Color = color ?? ColorRGBA.Cyan });
    }
    
    //! Draws a 3d line.
    [Conditional("DEBUG")]
    public static void Line(FPVector3 start, FPVector3 end, ColorRGBA? color = null) {
      if (_drawLine == null) return;
      _drawLine(new DebugLine { Start = start, End = end, Color = color ?? ColorRGBA.Cyan });
    }

    //! Draws a 2d circle in the XZ plane.
    [Conditional("DEBUG")]
    public static void Circle(FPVector2 center, FP radius, ColorRGBA? color = null, bool wire = false) {
      if (_drawCircle == null) return;
      _drawCircle(new DebugCircle { Center = center.XOY, Radius = radius, Rotation = FPQuaternion.Identity, Color = color ?? ColorRGBA.Cyan, Wire = wire });
    }

    //! Draws a 3d circle.
    [Conditional("DEBUG")]
    public static void Circle(FPVector3 center, FP radius, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCircle == null) return;
      _drawCircle(new DebugCircle { Center = center, Radius = radius, Rotation = rotation ?? FPQuaternion.Identity, Color = color ?? ColorRGBA.Cyan, Wire = wire });
    }

    //! Draws a 3d sphere.
    [Conditional("DEBUG")]
    public static void Sphere(FPVector3 center, FP radius, ColorRGBA? color = null, bool wire = false) {
      if (_drawSphere == null) return;
      _drawSphere(new DebugSphere { Center = center, Radius = radius, Color = color ?? ColorRGBA.Cyan, Wire = wire });
    }

    //! Draws a rectangle in the XZ plane.
    [Conditional("DEBUG")]
    public static void Rectangle(FPVector2 center, FPVector2 size, FP rotation, ColorRGBA? color = null, bool wire = false) {
      if (_drawRectangle == null) return;
      // The angle is in radians and is converted to degrees for Euler, which turns it into a yaw
      // around the Y axis. Unlike the other methods, the default color here is yellow.
      _drawRectangle(new DebugRectangle { Center = new FPVector3(center.X, 0, center.Y), Size = new FPVector3(size.X, 0, size.Y), Rotation = FPQuaternion.Euler(0, rotation * FP.Rad2Deg, 0), Color = color ?? ColorRGBA.Yellow, Wire = wire });
    }

    //! Draws a 3d rectangle.
    [Conditional("DEBUG")]
    public static void Rectangle(FPVector3 center, FPVector2 size, FPQuaternion rotation, ColorRGBA? color = null, bool wire = false) {
      if (_drawRectangle == null) return;
      // The rectangle is flat in its local XY plane, so a size (2,3) becomes (2,3,0).
      _drawRectangle(new DebugRectangle { Center = center, Size = new FPVector3(size.X, size.Y, 0), Rotation = rotation, Color = color ?? ColorRGBA.Cyan, Wire = wire });
    }

    //! Draws a 3d quad.
    [Conditional("DEBUG")]
    public static void Quad(FPVector3 center, FPVector3 extents, FPQuaternion rotation, ColorRGBA? color = null, bool wire = false) {
      if (_drawBox == null) return;
      // A 3D box with extents (1,2,3) is sent to the handler with size (2,4,6).
      _drawBox(new DebugBox { Center = center, Size = extents * 2, Rotation = rotation, Color = color ?? ColorRGBA.Cyan, Wire = wire });
    }

    //! Draws a 2d capsule.
    [Conditional("DEBUG")]
    public static void Capsule(FPVector2 center, FP extent, FP radius, FP? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule {
        Center = center.XOY,
        Extent = extent > radius ? extent : radius,
        Radius = radius,
        Rotation = rotation.HasValue ? FPQuaternion.Euler(0, rotation.Value * FP.Rad2Deg, 0) : FPQuaternion.Identity,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire,
        Is2D = true
      });
    }

    //! Draws a 2d capsule.
    [Conditional("DEBUG")]
    public static void Capsule(FPVector2 center, Shape2D.CapsuleShape capsule, FP? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule {
        Center = center.XOY,
        Extent = capsule.Extent > capsule.Radius ? capsule.Extent : capsule.Radius,
        Radius = capsule.Radius,
        Rotation = rotation.HasValue ? FPQuaternion.Euler(0, rotation.Value * FP.Rad2Deg, 0) : FPQuaternion.Identity,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire,
        Is2D = true
      });
    }

    //! Draws a 3d capsule.
    [Conditional("DEBUG")]
    public static void Capsule(FPVector3 center, FP extent, FP radius, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule {
        Center = center,
        Extent = extent > radius ? extent : radius,
        Radius = radius,
        Rotation = rotation ?? FPQuaternion.Identity,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire
      });
    }

    //! Draws a 3d capsule.
    [Conditional("DEBUG")]
    public static void Capsule(FPVector3 center, Shape3D.CapsuleShape capsule, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      if (_drawCapsule == null) return;
      _drawCapsule(new DebugCapsule {
        Center = center,
        Extent = capsule.Extent > capsule.Radius ? capsule.Extent : capsule.Radius,
        Radius = capsule.Radius,
        Rotation = rotation ?? FPQuaternion.Identity,
        Color = color ?? ColorRGBA.Cyan,
        Wire = wire
      });
    }

    //! Draws a 3d box as a wired frame.
    // OBSOLETE
    [Conditional("DEBUG")]
    [System.Obsolete("Use Quad(FPVector3 center, FPVector3 extents, wire: true)")]
    public static void WireBox(FPVector3 center, FPVector3 extents, FPQuaternion? rotation = null, ColorRGBA? color = null) {
      Box(center, extents, rotation, color, wire: true);
    }

    //! Draws a 3d box.
    // OBSOLETE
    [Conditional("DEBUG")]
    [System.Obsolete("Use Quad(FPVector3 center, FPVector3 extents)")]
    public static void Box(FPVector3 center, FPVector3 extents, FPQuaternion? rotation = null, ColorRGBA? color = null, bool wire = false) {
      Quad(center, extents, rotation ?? FPQuaternion.Identity, color, wire);
    }

    // OBSOLETE
    //! Draws a 3d quad.
    [Conditional("DEBUG")]
    [System.Obsolete("Use Rectangle(FPVector3 center, FPVector2 size, FPQuaternion rotation) or Rectangle(FPVector2 center, FPVector2 size, FP rotation)")]
    public static void Rectangle(FPVector3 center, FPVector2 size, FP rotation, ColorRGBA? color = null, bool wire = false) {
      // The angle is passed to Euler as is, with no radian-to-degree conversion.
      Rectangle(center, size, FPQuaternion.Euler(0, rotation, 0), color, wire);
    }

    // OBSOLETE
    //! Draws a 3d circle.
    [Conditional("DEBUG")]
    [System.Obsolete("Use Circle(FPVector3 center, FP radius, FPQuaternion rotation))")]
    public static void Circle(FPVector3 center, FP radius, ColorRGBA? color = null, bool wire = false) {
      // The cast picks the overload that takes a rotation, so this call does not resolve back to
      // itself.
      Circle(center, radius, (FPQuaternion?)null, color, wire);
    }
  }
}
