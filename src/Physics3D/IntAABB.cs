/*
 * Stores an axis-aligned box as raw integer bounds in a fixed 24-byte layout, and derives the
 * radius of the sphere around its center that encloses it.
 */
namespace Quantum.Physics3D {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  [StructLayoutAttribute(LayoutKind.Explicit)]
  struct IntAABB {
    public const int SIZE = 24;

    [FieldOffsetAttribute(0)] public int MinX;
    [FieldOffsetAttribute(4)] public int MaxX;
    [FieldOffsetAttribute(8)] public int MinY;
    [FieldOffsetAttribute(12)] public int MaxY;
    [FieldOffsetAttribute(16)] public int MinZ;
    [FieldOffsetAttribute(20)] public int MaxZ;

    public long GetBroadRadiusRaw() {
      long halfX = (MaxX - MinX) >> 1;
      long halfY = (MaxY - MinY) >> 1;
      long halfZ = (MaxZ - MinZ) >> 1;
      // Each squared half extent is rescaled by 2^16 with rounding so it stays raw; for example,
      // halfX = 65536 gives 65536.
      long sqrMagnitude = (((halfX * halfX) + 32768L) >> 16) + (((halfY * halfY) + 32768L) >> 16) + (((halfZ * halfZ) + 32768L) >> 16);
      return FPMath.SqrtRaw(sqrMagnitude);
    }
  }
}
