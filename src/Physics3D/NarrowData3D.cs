/*
 * Caches the narrow-phase view of a posed shape: its world position, the rotation's three basis
 * vectors, its inverse quaternion, and box edge and plane data, both local and rotated.
 * InitBoxFromTransform fills the rotation data through InitRotation before InitBox reads the box
 * shape. The two rotate helpers then read that cached data, so the struct must be initialized
 * before either is called. Local-to-world goes through the basis vectors, and world-to-local goes
 * through the inverse quaternion.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Quantum;
  using Quantum.Collections;
  using Photon.Deterministic;
  using Quantum.Core;

  [StructLayoutAttribute(LayoutKind.Explicit)]
  unsafe partial struct NarrowData3D {
    /// <summary>
    /// Matches the layout: BoxPlanesRotated starts at 1616, and a CustomPlanesBox spans 336 bytes
    /// (704 to 1040), so the struct ends at 1952.
    /// </summary>
    public const Int32 SIZE = 1952;

    [FieldOffsetAttribute(0)]
    public FPVector3 Position;

    [FieldOffsetAttribute(24)]
    public FPVector3 RotatedRight;

    [FieldOffsetAttribute(48)]
    public FPVector3 RotatedUp;

    [FieldOffsetAttribute(72)]
    public FPVector3 RotatedForward;

    [FieldOffsetAttribute(96)]
    public FPQuaternion RotationInverse;

    [FieldOffsetAttribute(128)]
    public CustomEdgesBox BoxEdges;

    [FieldOffsetAttribute(704)]
    public CustomPlanesBox BoxPlanes;

    [FieldOffsetAttribute(1040)]
    public CustomEdgesBox BoxEdgesRotated;

    [FieldOffsetAttribute(1616)]
    public CustomPlanesBox BoxPlanesRotated;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void InitBoxFromTransform(NarrowData3D* narrow, Shape3D.BoxShape* shape, Transform3D* transform) {
      Assert.Check(shape != null);
      InitRotation(narrow, transform->Position, transform->Rotation);
      InitBox(narrow, shape);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void InitRotation(NarrowData3D* narrow, FPVector3 pos, FPQuaternion rot) {
      // A zero quaternion would make the squared norm below zero, and the division would fail.
      if (FPQuaternion.IsZero(rot)) {
        throw new AssertException("Trying to initialize a physics narrow data with a zeroed quaternion as rotation");
      }

      narrow->Position = pos;

      // Scale is 1/|q|² in raw 16.16 form: 2^32 divided by the rounded raw squared norm, so a unit
      // quaternion gives 65536.
      Int64 scale = 4294967296L / (
        (((rot.X.RawValue * rot.X.RawValue) + 32768L) >> 16) 
        + (((rot.Y.RawValue * rot.Y.RawValue) + 32768L) >> 16) 
        + (((rot.Z.RawValue * rot.Z.RawValue) + 32768L) >> 16) 
        + (((rot.W.RawValue * rot.W.RawValue) + 32768L) >> 16)
        );
      // The inverse is the conjugate times scale; for a unit quaternion, a raw X of 1000 becomes
      // -1000.
      narrow->RotationInverse.X.RawValue = ((-rot.X.RawValue * scale) + 32768L) >> 16;
      narrow->RotationInverse.Y.RawValue = ((-rot.Y.RawValue * scale) + 32768L) >> 16;
      narrow->RotationInverse.Z.RawValue = ((-rot.Z.RawValue * scale) + 32768L) >> 16;
      narrow->RotationInverse.W.RawValue = ((+rot.W.RawValue * scale) + 32768L) >> 16;

      // Doubling the components turns each product below into a 2xy-style term of the rotation
      // matrix.
      var xx = rot.X.RawValue << 1;
      var yy = rot.Y.RawValue << 1;
      var zz = rot.Z.RawValue << 1;

      FPVector3 rotatedRight = default;
      // This is the rotation matrix's first column for a unit quaternion: 1-2(y²+z²), 2(xy+wz),
      // 2(xz-wy), where 65536 is raw 1.
      rotatedRight.X.RawValue = 65536L - ((((rot.Y.RawValue * yy) + 32768L) >> 16) + (((rot.Z.RawValue * zz) + 32768L) >> 16));
      rotatedRight.Y.RawValue = (((rot.X.RawValue * yy) + 32768L) >> 16) + (((rot.W.RawValue * zz) + 32768L) >> 16);
      rotatedRight.Z.RawValue = (((rot.X.RawValue * zz) + 32768L) >> 16) - (((rot.W.RawValue * yy) + 32768L) >> 16);

      FPVector3 rotatedUp = default;
      rotatedUp.X.RawValue = (((rot.X.RawValue * yy) + 32768L) >> 16) - (((rot.W.RawValue * zz) + 32768L) >> 16);
      rotatedUp.Y.RawValue = 65536L - ((((rot.X.RawValue * xx) + 32768L) >> 16) + (((rot.Z.RawValue * zz) + 32768L) >> 16));
      rotatedUp.Z.RawValue = (((rot.Y.RawValue * zz) + 32768L) >> 16) + (((rot.W.RawValue * xx) + 32768L) >> 16);

      FPVector3 rotatedForward = default;
      rotatedForward.X.RawValue = (((rot.X.RawValue * zz) + 32768L) >> 16) + (((rot.W.RawValue * yy) + 32768L) >> 16);
      rotatedForward.Y.RawValue = (((rot.Y.RawValue * zz) + 32768L) >> 16) - (((rot.W.RawValue * xx) + 32768L) >> 16);
      rotatedForward.Z.RawValue = 65536L - ((((rot.X.RawValue * xx) + 32768L) >> 16) + (((rot.Y.RawValue * yy) + 32768L) >> 16));

      // The vectors are stored as matrix columns, so rotateFromLocalToWorld is a matrix-vector
      // product.
      narrow->RotatedRight = rotatedRight;
      narrow->RotatedUp = rotatedUp;
      narrow->RotatedForward = rotatedForward;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FPVector3 rotateFromLocalToWorld(ref NarrowData3D narrow, FPVector3 vector) {
      // Each local component weights one basis vector; local (1,0,0) returns RotatedRight.
      return new FPVector3() {
        X = narrow.RotatedRight.X * vector.X + narrow.RotatedUp.X * vector.Y + narrow.RotatedForward.X * vector.Z,
        Y = narrow.RotatedRight.Y * vector.X + narrow.RotatedUp.Y * vector.Y + narrow.RotatedForward.Y * vector.Z,
        Z = narrow.RotatedRight.Z  * vector.X + narrow.RotatedUp.Z * vector.Y + narrow.RotatedForward.Z * vector.Z
      };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FPVector3 rotateFromWorldToLocal(ref NarrowData3D narrow, FPVector3 vector) {
      // Uses the stored inverse quaternion rather than the basis vectors.
      return narrow.RotationInverse * vector;
    }
  }
}
